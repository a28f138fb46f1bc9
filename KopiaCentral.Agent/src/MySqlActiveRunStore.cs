using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace KopiaCentral.Agent;

/// <summary>
/// Persists MySQL dump progress so an interrupted run can resume from the output folder.
/// </summary>
public sealed class MySqlActiveRunStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _path;
    private readonly ILogger<MySqlActiveRunStore> _logger;
    private readonly object _gate = new();

    /// <summary>
    /// State lives under CommonApplicationData\KopiaCentral on Windows and under the content root's
    /// state folder elsewhere. The folder is created here.
    /// </summary>
    public MySqlActiveRunStore(IHostEnvironment env, ILogger<MySqlActiveRunStore> logger)
    {
        _logger = logger;
        var dir = OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "KopiaCentral")
            : Path.Combine(env.ContentRootPath, "state");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "mysql-active.json");
    }

    public MySqlActiveRun? Load()
    {
        // Shares the gate with Save and Clear, so this instance never reads a file it is still
        // writing.
        lock (_gate)
        {
            return JsonStateFile.Read<MySqlActiveRun>(_path, JsonOptions, _logger);
        }
    }

    public void Save(MySqlActiveRun run)
    {
        // The atomic write leaves the previous file or a stray .tmp after an interruption, never a
        // half-written JSON at the real path.
        lock (_gate)
            JsonStateFile.Write(_path, run, JsonOptions);
    }

    public void Clear()
    {
        lock (_gate)
        {
            // Clearing when no run is stored does nothing.
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }
    }
}

public sealed class MySqlActiveRun
{
    public string Trigger { get; set; } = "manual";
    public string Stamp { get; set; } = "";
    public DateTimeOffset StartedUtc { get; set; }
    public string OutputDirectory { get; set; } = "";
    public List<string> Databases { get; set; } = new();
    // Filled into the instance above, so the comparer survives a reload.
    [System.Text.Json.Serialization.JsonObjectCreationHandling(System.Text.Json.Serialization.JsonObjectCreationHandling.Populate)]
    public Dictionary<string, string> CompletedZips { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public int ResumeCount { get; set; }
    public DateTimeOffset? LastFailureUtc { get; set; }
}
