using System.Text.Json;
using KopiaCentral.Contracts;
using KopiaCentral.KopiaClient;

namespace KopiaCentral.Agent;

/// <summary>
/// Keeps a copy of the schedule of each policy the agent wrote, so a source still shows its
/// interval and times when Kopia's policy cannot be read or comes back without a schedule.
/// </summary>
public sealed class SourceScheduleStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _path;
    private readonly ILogger<SourceScheduleStore> _logger;
    private readonly object _gate = new();

    public SourceScheduleStore(IHostEnvironment env, ILogger<SourceScheduleStore> logger)
    {
        _logger = logger;
        var dir = OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "KopiaCentral")
            : Path.Combine(env.ContentRootPath, "state");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "source-schedules.json");
    }

    public void Remember(string path, string userName, string host, KopiaPolicy policy)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        Update(entries => entries[path] = new SavedSchedule { UserName = userName, Host = host, Scheduling = policy.Scheduling });
    }

    public void Forget(string path) => Update(entries => entries.Remove(path));

    /// <summary>Fills interval, times and manual flag from the saved copy when the source has none.</summary>
    public void ApplyIfMissing(SourceStatusDto source)
    {
        if (source.SnapshotScheduleManual || source.SnapshotIntervalSeconds is > 0 ||
            !string.IsNullOrWhiteSpace(source.SnapshotScheduleTimes))
            return;
        SavedSchedule? saved;
        lock (_gate)
            Load().TryGetValue(source.Path, out saved);
        if (saved?.Scheduling is not null)
            KopiaPolicyMerger.ApplySchedulingToSource(source, saved.Scheduling);
    }

    private void Update(Action<Dictionary<string, SavedSchedule>> change)
    {
        lock (_gate)
        {
            var entries = Load();
            change(entries);
            JsonStateFile.Write(_path, entries, JsonOptions);
        }
    }

    private Dictionary<string, SavedSchedule> Load()
    {
        var loaded = JsonStateFile.Read<Dictionary<string, SavedSchedule>>(_path, JsonOptions, _logger);
        return new Dictionary<string, SavedSchedule>(loaded ?? [], StringComparer.OrdinalIgnoreCase);
    }

    private sealed class SavedSchedule
    {
        public string? UserName { get; set; }
        public string? Host { get; set; }
        public KopiaSchedulingPolicy? Scheduling { get; set; }
    }
}
