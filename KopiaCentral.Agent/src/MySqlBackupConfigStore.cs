/*
 * Keeps the agent's MySQL backup settings in a JSON file and serves copies of them under a single
 * lock. Injected options supply the defaults, which apply only while the file is missing or
 * unreadable. GetEffective loads the settings once and caches them. Save merges an incoming
 * payload into the saved file, validates and normalizes fields, writes the file and refreshes the
 * cache. Every value handed out or cached is a fresh clone, so callers cannot change the shared
 * state.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using KopiaCentral.Contracts;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace KopiaCentral.Agent;

/// <summary>Effective MySQL backup settings: local JSON from UI/API; env defaults on first run.</summary>
public sealed class MySqlBackupConfigStore
{
    /// <summary>
    /// The same options are used for writing and reading; indentation only affects the output.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _path;
    private readonly MySqlBackupOptions _defaults;
    /// <summary>
    /// Stays null until the first GetEffective or Save, then holds the last loaded or saved
    /// settings.
    /// </summary>
    private MySqlBackupOptions? _cached;
    /// <summary>
    /// Guards both the cache and the file, so a read never sees a half-written save.
    /// </summary>
    private readonly object _gate = new();

    public MySqlBackupConfigStore(IOptions<MySqlBackupOptions> defaults, IHostEnvironment env)
    {
        // Cloned so that later changes to the options instance cannot alter the fallback.
        _defaults = Clone(defaults.Value);
        // Windows stores the file under the machine-wide program-data folder, other systems under
        // the content root's state folder.
        var root = OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "KopiaCentral")
            : Path.Combine(env.ContentRootPath, "state");
        Directory.CreateDirectory(root);
        _path = Path.Combine(root, "mysql-backup.json");
    }

    public string FilePath => _path;

    public MySqlBackupOptions GetEffective()
    {
        lock (_gate)
        {
            // A missing or unparseable file caches the defaults, and they stay cached until a
            // successful Save.
            _cached ??= LoadUnlocked() ?? Clone(_defaults);
            return Clone(_cached);
        }
    }

    public MySqlBackupOptions Save(MySqlConfigurePayload payload, bool updatePassword)
    {
        lock (_gate)
        {
            var baseDir = payload.OutputDirectoryOverride?.Trim();
            // Blank or relative paths are rejected before anything is changed.
            if (string.IsNullOrWhiteSpace(baseDir) || !Path.IsPathFullyQualified(baseDir))
                throw new InvalidOperationException("La destinazione MySQL deve essere un percorso assoluto indipendente dal repository Kopia.");

            // Starts from the file on disk rather than the cache, so fields the payload leaves
            // alone keep their saved values. A file that exists but cannot be read refuses the
            // save rather than being replaced by the defaults.
            var current = LoadUnlocked()
                ?? (File.Exists(_path) ? throw new InvalidOperationException($"Config MySQL non leggibile: {_path}") : Clone(_defaults));
            current.Enabled = payload.Enabled;
            current.Host = string.IsNullOrWhiteSpace(payload.Host) ? current.Host : payload.Host.Trim();
            // Zero or negative ports fall back to 3306.
            current.Port = payload.Port <= 0 ? 3306 : payload.Port;
            current.User = string.IsNullOrWhiteSpace(payload.User) ? current.User : payload.User.Trim();
            // Without the flag the stored password is kept, and a null payload password clears it
            // to an empty string.
            if (updatePassword)
                current.Password = payload.Password ?? "";
            current.RelativeSubfolder = string.IsNullOrWhiteSpace(payload.RelativeSubfolder)
                ? "KopiaCentral\\MySqlBackups"
                : payload.RelativeSubfolder.Trim();
            current.OutputDirectoryOverride = baseDir;
            if (current.OutputDirectoryOverride is null
                && !string.IsNullOrWhiteSpace(payload.OutputDirectory)
                && !IsLegacyDefault(payload.OutputDirectory))
            {
                current.OutputDirectoryOverride = payload.OutputDirectory.Trim();
            }
            // The legacy full-folder field is always cleared, leaving the override as the base
            // path.
            current.OutputDirectory = "";
            // Names are trimmed, blanks are dropped and duplicates are removed case-insensitively,
            // so [" db1", "DB1", ""] becomes ["db1"].
            current.Databases = (payload.Databases ?? [])
                .Select(d => d.Trim())
                .Where(d => d.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // A negative value keeps the saved retention, while 0 is stored as given.
            current.KeepZipDays = payload.KeepZipDays < 0 ? current.KeepZipDays : payload.KeepZipDays;
            current.ExcludeSystemDatabases = payload.ExcludeSystemDatabases;
            // An unparseable time stores null, which clears the schedule.
            current.ScheduleTime = NormalizeSchedule(payload.ScheduleTime);
            if (payload.ResumeMaxAgeDays.HasValue)
                current.ResumeMaxAgeDays = Math.Clamp(payload.ResumeMaxAgeDays.Value, 1, 30);
            // Null leaves the saved path alone, while a blank string clears it.
            if (payload.MysqlDumpPath is not null)
                current.MysqlDumpPath = string.IsNullOrWhiteSpace(payload.MysqlDumpPath) ? null : payload.MysqlDumpPath.Trim();
            if (payload.MysqlClientPath is not null)
                current.MysqlClientPath = string.IsNullOrWhiteSpace(payload.MysqlClientPath) ? null : payload.MysqlClientPath.Trim();

            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(current, JsonOptions));
            // The cache is updated only after the write succeeds, so a failed write leaves the old
            // cache in place.
            _cached = Clone(current);
            return Clone(current);
        }
    }

    public static string? NormalizeSchedule(string? value)
    {
        if (!KcTime.TryParseClock(value, out var ts))
            return null;
        // Gives zero-padded 24-hour text, so a parsed 3:30 becomes "03:30".
        return $"{ts.Hours:00}:{ts.Minutes:00}";
    }

    private static bool IsLegacyDefault(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return true;
        // Trailing separators are removed first, so "D:\Data\KopiaCentral\MySqlBackups\" still
        // matches.
        var t = path.Trim().TrimEnd('\\', '/');
        return t.Equals(@"C:\KopiaCentral\MySqlBackups", StringComparison.OrdinalIgnoreCase)
               || t.EndsWith(@"KopiaCentral\MySqlBackups", StringComparison.OrdinalIgnoreCase)
               || t.EndsWith("KopiaCentral/MySqlBackups", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Must be called with the gate held. It returns null for a missing file, for JSON that
    /// deserializes to null and for any read or parse exception.
    /// </summary>
    private MySqlBackupOptions? LoadUnlocked()
    {
        if (!File.Exists(_path)) return null;
        try
        {
            return JsonSerializer.Deserialize<MySqlBackupOptions>(File.ReadAllText(_path), JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Copies the database list rather than sharing it, and repairs a blank subfolder and a
    /// non-positive resume age (which becomes 2).
    /// </summary>
    private static MySqlBackupOptions Clone(MySqlBackupOptions o) =>
        new()
        {
            Enabled = o.Enabled,
            Host = o.Host,
            Port = o.Port,
            User = o.User,
            Password = o.Password,
            Databases = [.. o.Databases ?? []],
            OutputDirectory = o.OutputDirectory,
            RelativeSubfolder = string.IsNullOrWhiteSpace(o.RelativeSubfolder) ? "KopiaCentral\\MySqlBackups" : o.RelativeSubfolder,
            OutputDirectoryOverride = o.OutputDirectoryOverride,
            MysqlDumpPath = o.MysqlDumpPath,
            MysqlClientPath = o.MysqlClientPath,
            KeepZipDays = o.KeepZipDays,
            ExcludeSystemDatabases = o.ExcludeSystemDatabases,
            ScheduleTime = o.ScheduleTime,
            ResumeMaxAgeDays = o.ResumeMaxAgeDays <= 0 ? 2 : o.ResumeMaxAgeDays,
        };
}
