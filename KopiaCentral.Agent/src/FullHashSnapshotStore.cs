/*
 * Keeps the full re-read switch, interval and per-source results in full-hash.json. Every Read and
 * Update reloads the file under one lock. Update is load, caller mutation, then an atomic write
 * through JsonStateFile, so two Updates on this instance cannot interleave. A missing or
 * unreadable file yields a default state: disabled, 30 days, no sources.
 */
using System.Text.Json;

namespace KopiaCentral.Agent;

/// <summary>Switch, interval and per-source history of the full re-read snapshots (full-hash.json).</summary>
public sealed class FullHashSnapshotStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _path;
    private readonly ILogger<FullHashSnapshotStore> _logger;
    private readonly object _gate = new();

    public FullHashSnapshotStore(IHostEnvironment env, ILogger<FullHashSnapshotStore> logger)
    {
        _logger = logger;
        // On Windows the file sits under CommonApplicationData\KopiaCentral, elsewhere under the
        // content root's "state" folder. The folder is created here so the first write finds it.
        var dir = OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "KopiaCentral")
            : Path.Combine(env.ContentRootPath, "state");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "full-hash.json");
    }

    public FullHashState Read()
    {
        lock (_gate)
            return Load();
    }

    public void Update(Action<FullHashState> change)
    {
        lock (_gate)
        {
            var state = Load();
            change(state);
            JsonStateFile.Write(_path, state, JsonOptions);
        }
    }

    private FullHashState Load()
    {
        var state = JsonStateFile.Read<FullHashState>(_path, JsonOptions, _logger) ?? new FullHashState();
        // Deserialized dictionaries use the default case-sensitive comparer, so the entries are
        // copied into a case-insensitive one. "C:\Data" and "c:\data" then share one entry.
        state.Sources = new Dictionary<string, FullHashSourceState>(state.Sources, StringComparer.OrdinalIgnoreCase);
        return state;
    }
}

public sealed class FullHashState
{
    public bool Enabled { get; set; }
    /// <summary>
    /// Applies when the file omits the value or no file exists yet.
    /// </summary>
    public int IntervalDays { get; set; } = 30;

    /// <summary>When the hub last switched the job on: sources never re-read are due from then.</summary>
    public DateTimeOffset EnabledSinceUtc { get; set; }
    public Dictionary<string, FullHashSourceState> Sources { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class FullHashSourceState
{
    public DateTimeOffset? LastSuccessUtc { get; set; }
    public DateTimeOffset? LastAttemptUtc { get; set; }
    public string? Error { get; set; }
}
