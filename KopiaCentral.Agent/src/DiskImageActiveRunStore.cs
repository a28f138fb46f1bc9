/*
 * Persists the disk image run in progress as one indented JSON checkpoint file, so the run can be
 * reloaded after a restart. The constructor picks the state folder and creates it:
 * CommonApplicationData\KopiaCentral on Windows, otherwise "state" under the content root. Load,
 * Save and Clear are serialized by one lock and read or write through JsonStateFile.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;

namespace KopiaCentral.Agent;

/// <summary>Stato persistente del run immagine disco in corso (checkpoint per resume dopo crash/riavvio).</summary>
public sealed class DiskImageActiveRunStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _path;
    private readonly ILogger<DiskImageActiveRunStore> _logger;
    private readonly object _gate = new();

    public DiskImageActiveRunStore(IHostEnvironment env, ILogger<DiskImageActiveRunStore> logger)
    {
        _logger = logger;
        var root = OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "KopiaCentral")
            : Path.Combine(env.ContentRootPath, "state");
        Directory.CreateDirectory(root);
        _path = Path.Combine(root, "disk-image-active.json");
        // This class only computes the cleanup file path beside the checkpoint file; it never
        // reads or writes that file.
        CleanupFilePath = Path.Combine(root, "disk-image-cleanup.txt");
    }

    public string CleanupFilePath { get; }

    public DiskImageActiveRun? Load()
    {
        lock (_gate)
            return JsonStateFile.Read<DiskImageActiveRun>(_path, JsonOptions, _logger);
    }

    public void Save(DiskImageActiveRun run)
    {
        // The atomic write means a crash mid-write leaves the previous checkpoint whole instead of
        // truncated JSON.
        lock (_gate)
            JsonStateFile.Write(_path, run, JsonOptions);
    }

    public void Clear()
    {
        lock (_gate)
        {
            // Clearing when no checkpoint exists does nothing.
            if (File.Exists(_path)) File.Delete(_path);
        }
    }
}

public sealed class DiskImageActiveRun
{
    public string Trigger { get; set; } = "manual";
    public DateTimeOffset StartedUtc { get; set; }
    public List<string> Volumes { get; set; } = new();
    public List<DiskImageSkippedVolume> SkippedVolumes { get; set; } = new();
    public List<string> ImageFiles { get; set; } = new();
    public List<string> CompletedFiles { get; set; } = new();
    public int ResumeCount { get; set; }
}

public sealed class DiskImageSkippedVolume
{
    public string Volume { get; set; } = "";
    public long NeededGb { get; set; }
    public bool Missing { get; set; }
}
