/*
 * Holds the disk image settings that the panel can edit. A JSON file overrides the appsettings
 * defaults, which are copied once at construction. GetEffective loads the file into a cache on
 * first use, falling back to the defaults. Save validates a payload, normalizes each field onto
 * the current file contents, writes the file and refreshes the cache. Everything runs under one
 * lock, and callers always receive copies.
 */
using Microsoft.Extensions.Hosting;
using System.Text.Json;
using KopiaCentral.Contracts;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;

namespace KopiaCentral.Agent;

/// <summary>Configurazione immagini disco modificabile dal pannello (file + valori appsettings default).</summary>
public sealed class DiskImageConfigStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _path;
    private readonly DiskImageOptions _defaults;
    private readonly object _gate = new();
    private DiskImageOptions? _cached;

    public DiskImageConfigStore(IOptions<DiskImageOptions> defaults, IHostEnvironment env)
    {
        _defaults = Clone(defaults.Value);
        var root = OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "KopiaCentral")
            : Path.Combine(env.ContentRootPath, "state");
        Directory.CreateDirectory(root);
        _path = Path.Combine(root, "disk-image.json");
    }

    public DiskImageOptions GetEffective()
    {
        lock (_gate)
        {
            // The cache is filled only once, so edits made to the file outside Save are not seen
            // until the process restarts.
            _cached ??= LoadUnlocked() ?? Clone(_defaults);
            return Clone(_cached);
        }
    }

    public DiskImageOptions Save(DiskImageConfigurePayload payload)
    {
        lock (_gate)
        {
            var dest = payload.OutputDirectoryOverride?.Trim();
            // The destination must be fully qualified, such as "D:\Images" or
            // "\\server\share\img". A relative or blank path throws before anything is written.
            if (string.IsNullOrWhiteSpace(dest) || !Path.IsPathFullyQualified(dest))
                throw new InvalidOperationException(
                    "La destinazione immagini disco deve essere un percorso assoluto indipendente dal repository Kopia.");

            // Reads from the file rather than the cache. Any settings not taken from the payload
            // keep their file or default values.
            var current = LoadUnlocked() ?? Clone(_defaults);
            current.Enabled = payload.Enabled;
            current.Volumes = NormalizeVolumes(payload.Volumes);
            current.ScheduleTime = MySqlBackupConfigStore.NormalizeSchedule(payload.ScheduleTime);
            current.ScheduleEveryDays = payload.ScheduleEveryDays <= 0 ? 7 : payload.ScheduleEveryDays;
            current.KeepCount = DiskImageStatusDto.ClampKeepCount(payload.KeepCount);
            // 0 stays 0, meaning no limit. Any other value is clamped, so -5 becomes 1 and 5000
            // becomes 1000.
            current.RobocopyLimitMbps = payload.RobocopyLimitMbps == 0
                ? 0
                : Math.Clamp(payload.RobocopyLimitMbps, 1, 1000);
            current.RelativeSubfolder = string.IsNullOrWhiteSpace(payload.RelativeSubfolder)
                ? @"KopiaCentral\DiskImages"
                : payload.RelativeSubfolder.Trim();
            current.OutputDirectoryOverride = dest;
            current.SmbUserName = string.IsNullOrWhiteSpace(payload.SmbUserName) ? null : payload.SmbUserName.Trim();

            File.WriteAllText(_path, JsonSerializer.Serialize(current, JsonOptions));
            _cached = Clone(current);
            return Clone(current);
        }
    }

    public static List<string> NormalizeVolumes(IEnumerable<string>? volumes)
    {
        // Volumes are normalized before duplicates are removed ignoring case. For example, ["c",
        // "C:\", "d:/"] becomes ["C:", "D:"].
        var list = (volumes ?? Array.Empty<string>())
            .Select(NormalizeVolume)
            .Where(v => v is not null)
            .Cast<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // An empty or all-blank list falls back to ["C:"].
        return list.Count > 0 ? list : ["C:"];
    }

    public static string? NormalizeVolume(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return null;
        // Trailing slashes are removed. A bare letter, or anything that starts with a letter and a
        // colon, is reduced to an uppercase drive, so "d:\foo" gives "D:". Any other text is
        // returned trimmed.
        var t = v.Trim().TrimEnd('\\', '/');
        if (t.Length == 1 && char.IsLetter(t[0]))
            return char.ToUpperInvariant(t[0]) + ":";
        if (t.Length >= 2 && char.IsLetter(t[0]) && t[1] == ':')
            return char.ToUpperInvariant(t[0]) + ":";
        return t;
    }

    private DiskImageOptions? LoadUnlocked()
    {
        if (!File.Exists(_path)) return null;
        try
        {
            return JsonSerializer.Deserialize<DiskImageOptions>(File.ReadAllText(_path), JsonOptions);
        }
        catch
        {
            // A file that cannot be read or parsed is treated like a missing file, so the defaults
            // are used instead.
            return null;
        }
    }

    /// <summary>
    /// Cloning also repairs values. Null volumes become ["C:"], a non-positive day interval becomes
    /// 7, a negative robocopy limit becomes 12, and KeepCount is clamped.
    /// </summary>
    private static DiskImageOptions Clone(DiskImageOptions o) => new()
    {
        Enabled = o.Enabled,
        Volumes = o.Volumes?.ToList() ?? ["C:"],
        ScheduleTime = o.ScheduleTime,
        ScheduleEveryDays = o.ScheduleEveryDays <= 0 ? 7 : o.ScheduleEveryDays,
        KeepCount = DiskImageStatusDto.ClampKeepCount(o.KeepCount),
        RobocopyLimitMbps = o.RobocopyLimitMbps < 0 ? 12 : o.RobocopyLimitMbps,
        RelativeSubfolder = o.RelativeSubfolder,
        OutputDirectoryOverride = o.OutputDirectoryOverride,
        SmbUserName = o.SmbUserName,
    };
}
