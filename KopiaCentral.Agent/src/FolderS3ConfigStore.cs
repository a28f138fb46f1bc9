/*
 * Keeps the folder-to-S3 settings and each folder's last result in one indented JSON file in a
 * machine-wide state directory. Every writer holds one lock while it reloads the file, applies its
 * change, rewrites the whole file and refreshes an in-memory copy. GetEffective hands out clones
 * of that copy. Folder paths go through the same normalization for the configured list and for the
 * statistics keys, and status lookups depend on that match. A missing or unreadable file yields
 * default settings instead of an error.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using KopiaCentral.Contracts;
using Microsoft.Extensions.Hosting;

namespace KopiaCentral.Agent;

public sealed class FolderS3ConfigStore
{
    private readonly string _path;
    private readonly object _gate = new();
    /// <summary>
    /// Null until the first GetEffective or write. Writers never start from it: they reload the
    /// file and then replace it.
    /// </summary>
    private FolderS3Persisted? _cached;

    public FolderS3ConfigStore(IHostEnvironment env)
    {
        var dir = OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "KopiaCentral")
            : Path.Combine(env.ContentRootPath, "state");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "folder-s3.json");
    }

    public FolderS3Persisted GetEffective()
    {
        lock (_gate)
        {
            // Reads the file only once. Later calls are served from the copy that each writer
            // refreshes.
            _cached ??= LoadUnlocked();
            return Clone(_cached);
        }
    }

    public FolderS3Persisted Save(FolderS3ConfigurePayload payload)
    {
        lock (_gate)
        {
            // Starts from the stored state, not the cache, so statistics and timestamps that the
            // payload does not carry survive the save.
            var current = LoadUnlocked();
            current.Enabled = payload.Enabled;
            current.Folders = NormalizeFolders(payload.Folders);
            current.ScheduleTime = MySqlBackupConfigStore.NormalizeSchedule(payload.ScheduleTime);
            // An interval of 0 or below is stored as 7 days.
            current.ScheduleEveryDays = payload.ScheduleEveryDays <= 0 ? 7 : payload.ScheduleEveryDays;
            current.SmbUserName = string.IsNullOrWhiteSpace(payload.SmbUserName) ? null : payload.SmbUserName.Trim();
            File.WriteAllText(_path, JsonSerializer.Serialize(current, JsonOptions));
            _cached = Clone(current);
            return Clone(current);
        }
    }

    public void RememberUpload(string folder, DateTimeOffset when, int files, long bytes, string? error)
    {
        lock (_gate)
        {
            var current = LoadUnlocked();
            var stats = current.FolderStats;
            // The key is the normalized path, so "C:\Data\" and "c:\data" share one entry, while
            // Path keeps the text as it was passed in.
            var key = Normalize(folder);
            // Replaces any previous entry. A non-blank error leaves LastUploadUtc null, so a
            // folder with skipped files shows no last upload time.
            stats[key] = new FolderS3FolderDto
            {
                Path = folder,
                LastUploadUtc = string.IsNullOrWhiteSpace(error) ? when : null,
                LastError = error,
                LastFileCount = files,
                LastSizeBytes = bytes,
            };
            File.WriteAllText(_path, JsonSerializer.Serialize(current, JsonOptions));
            _cached = Clone(current);
        }
    }

    public void RememberAttempt(DateTimeOffset whenUtc)
    {
        Update(c => c.LastAttemptUtc = whenUtc);
    }

    public void RememberSuccess(DateTimeOffset whenUtc)
    {
        Update(c => c.LastSuccessUtc = whenUtc);
    }

    /// <summary>
    /// Shared by the timestamp writers: reload, apply the change, rewrite the file, refresh the
    /// cache.
    /// </summary>
    private void Update(Action<FolderS3Persisted> change)
    {
        lock (_gate)
        {
            var current = LoadUnlocked();
            change(current);
            File.WriteAllText(_path, JsonSerializer.Serialize(current, JsonOptions));
            _cached = Clone(current);
        }
    }

    /// <summary>
    /// Null gives an empty list and blank entries drop out. Entries that differ only in case or
    /// trailing separators collapse to the first one, e.g. ["D:\Docs\", "d:\docs", " "] becomes
    /// ["D:\Docs"].
    /// </summary>
    public static List<string> NormalizeFolders(IEnumerable<string>? folders) =>
        (folders ?? Array.Empty<string>())
            .Select(Normalize)
            .Where(p => p.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Trims whitespace first, then trailing slashes and backslashes. A path made only of
    /// separators becomes empty.
    /// </summary>
    private static string Normalize(string path) => string.IsNullOrWhiteSpace(path) ? "" : path.Trim().TrimEnd('\\', '/');

    /// <summary>
    /// The caller must hold _gate. A missing file, a JSON null and any read or parse exception all
    /// give a fresh default instance.
    /// </summary>
    private FolderS3Persisted LoadUnlocked()
    {
        if (!File.Exists(_path))
        {
            return new FolderS3Persisted();
        }

        try
        {
            return JsonSerializer.Deserialize<FolderS3Persisted>(File.ReadAllText(_path), JsonOptions) ?? new FolderS3Persisted();
        }
        catch
        {
            return new FolderS3Persisted();
        }
    }

    /// <summary>
    /// New list and dictionary instances keep the copy from sharing collections with the source.
    /// The dictionary is rebuilt with the case-insensitive comparer that lookups rely on, and a
    /// non-positive interval becomes 7 again.
    /// </summary>
    private static FolderS3Persisted Clone(FolderS3Persisted src) => new()
    {
        Enabled = src.Enabled,
        ScheduleTime = src.ScheduleTime,
        ScheduleEveryDays = src.ScheduleEveryDays <= 0 ? 7 : src.ScheduleEveryDays,
        SmbUserName = src.SmbUserName,
        Folders = src.Folders.ToList(),
        LastUploadUtc = src.LastUploadUtc,
        LastSuccessUtc = src.LastSuccessUtc,
        LastAttemptUtc = src.LastAttemptUtc,
        FolderStats = src.FolderStats.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase),
    };

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
}

public sealed class FolderS3Persisted
{
    public bool Enabled { get; set; }
    public string? ScheduleTime { get; set; }
    public int ScheduleEveryDays { get; set; } = 7;
    public string? SmbUserName { get; set; }
    public List<string> Folders { get; set; } = new();
    public DateTimeOffset? LastUploadUtc { get; set; }
    public DateTimeOffset? LastSuccessUtc { get; set; }
    public DateTimeOffset? LastAttemptUtc { get; set; }

    /// <summary>
    /// Not stored in the file. Falls back to LastUploadUtc when no LastSuccessUtc has been
    /// recorded.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public DateTimeOffset? EffectiveLastSuccessUtc => LastSuccessUtc ?? LastUploadUtc;

    [System.Text.Json.Serialization.JsonIgnore]
    public DateTimeOffset? EffectiveLastAttemptUtc =>
        ScheduledRun.Latest(LastAttemptUtc, LastUploadUtc);

    /// <summary>
    /// Case-insensitive, matching the key form Normalize produces. Filled into this instance on
    /// load, so the comparer survives a reload.
    /// </summary>
    [System.Text.Json.Serialization.JsonObjectCreationHandling(System.Text.Json.Serialization.JsonObjectCreationHandling.Populate)]
    public Dictionary<string, FolderS3FolderDto> FolderStats { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}
