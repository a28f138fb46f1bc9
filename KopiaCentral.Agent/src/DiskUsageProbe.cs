/*
 * Measures the on-disk size of the folders an agent backs up or writes to, plus free and total
 * space on their volumes, and caches the result for five minutes. Measure builds one
 * StorageFolderDto per distinct path, each directory walk capped by a 2.5-second budget. It then
 * picks a destination volume, sums bytes by kind, and separately walks the Kopia repository while
 * skipping MySQL and disk-image folders inside it. _gate guards only the cached snapshot:
 * measuring runs outside the lock, so concurrent callers may each measure. The cache stores, and
 * serves, deep copies.
 */
using KopiaCentral.Contracts;
using Microsoft.Extensions.Logging;

namespace KopiaCentral.Agent;

/// <summary>Misura spazio cartelle (repository Kopia, MySQL, disk-image, cache agent) con cache ~5 minuti.</summary>
public sealed class DiskUsageProbe
{
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Every walk starts its own stopwatch, so the budget applies per folder and to the repository
    /// walk, not to a whole Measure call.
    /// </summary>
    private static readonly TimeSpan WalkBudget = TimeSpan.FromSeconds(2.5);
    private readonly object _gate = new();
    private readonly ILogger<DiskUsageProbe> _logger;
    private StorageUsageDto? _cache;
    private DateTimeOffset _cacheUtc = DateTimeOffset.MinValue;

    public DiskUsageProbe(ILogger<DiskUsageProbe> logger) => _logger = logger;

    public StorageUsageDto Measure(
        IEnumerable<string> sourcePaths,
        string? mysqlOutputDirectory,
        string? diskImageDirectory,
        string kopiaConfigFile,
        string? kopiaRepoRoot = null)
    {
        lock (_gate)
        {
            // A hit needs an entry younger than CacheTtl and a repository root equal to the cached
            // destination path. Source paths, the config file and the MySQL and disk-image
            // arguments are not compared.
            if (_cache is not null && DateTimeOffset.UtcNow - _cacheUtc < CacheTtl &&
                PathsMatchCache(kopiaRepoRoot, mysqlOutputDirectory, diskImageDirectory))
                return Clone(_cache);
        }

        var folders = new List<StorageFolderDto>();
        // seen holds the full paths already added, so a folder named under two kinds is kept once,
        // under the first kind. The order below (repo, mysql, disk-image, sources, cache, config)
        // sets that priority: for example, a MySQL output folder also listed as a source counts as
        // mysql.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (!string.IsNullOrWhiteSpace(kopiaRepoRoot))
            AddFolder(folders, seen, kopiaRepoRoot.Trim(), "kopia-repo", walkContents: false);
        if (!string.IsNullOrWhiteSpace(mysqlOutputDirectory))
            AddFolder(folders, seen, mysqlOutputDirectory.Trim(), "mysql");
        if (!string.IsNullOrWhiteSpace(diskImageDirectory))
            AddFolder(folders, seen, diskImageDirectory.Trim(), "disk-image");
        foreach (var p in sourcePaths.Where(static p => !string.IsNullOrWhiteSpace(p)))
            AddFolder(folders, seen, p.Trim(), "source");

        // Cache/config Kopia (tipicamente il volume di sistema)
        var kopiaCache = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "kopia");
        if (Directory.Exists(kopiaCache))
            AddFolder(folders, seen, kopiaCache, "kopia-cache");
        if (!string.IsNullOrWhiteSpace(kopiaConfigFile))
        {
            try
            {
                var cfgDir = Path.GetDirectoryName(Path.GetFullPath(kopiaConfigFile));
                if (!string.IsNullOrWhiteSpace(cfgDir) && Directory.Exists(cfgDir))
                    AddFolder(folders, seen, cfgDir, "kopia-config");
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Path config Kopia non misurabile");
            }
        }

        // The destination is the first kopia-repo folder whose volume reported a size, otherwise
        // the first mysql or disk-image folder with one. If none qualifies, the destination fields
        // stay null.
        var dest = folders.FirstOrDefault(f =>
            string.Equals(f.Kind, "kopia-repo", StringComparison.OrdinalIgnoreCase) && f.VolumeTotalBytes > 0) ??
            folders.FirstOrDefault(f =>
                DestinationKinds.Contains(f.Kind ?? "") && f.VolumeTotalBytes > 0);

        var dto = new StorageUsageDto
        {
            MeasuredUtc = DateTimeOffset.UtcNow,
            Folders = folders,
            TotalBytes = folders.Where(f => f.Error is null).Sum(f => f.Bytes),
            DestinationPath = dest?.Path,
            DestinationVolumeFreeBytes = dest?.VolumeFreeBytes,
            DestinationVolumeTotalBytes = dest?.VolumeTotalBytes
        };
        dto.MySqlBytes = SumKindBytes(folders, "mysql");
        dto.DiskImageBytes = SumKindBytes(folders, "disk-image");

        // Dedup Kopia: spazio reale nel repository (bubble), esclusi sorgenti/dump self-contained
        if (!string.IsNullOrWhiteSpace(kopiaRepoRoot))
        {
            string? repoFull = null;
            try
            {
                repoFull = Path.GetFullPath(kopiaRepoRoot.Trim());
            }
            catch
            {
            }
            if (repoFull is not null && Directory.Exists(repoFull))
            {
                var exclude = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // MySQL and disk-image folders measured without error are excluded from the
                // repository walk, so their bytes are not counted again when they sit inside the
                // repository.
                foreach (var f in folders.Where(f =>
                    f.Kind is "mysql" or "disk-image" && f.Error is null))
                {
                    try
                    {
                        exclude.Add(Path.GetFullPath(f.Path));
                    }
                    catch
                    {
                        exclude.Add(f.Path);
                    }
                }

                var sw = System.Diagnostics.Stopwatch.StartNew();
                dto.KopiaBackupBytes = MeasureDirectoryExcluding(repoFull, exclude, sw);
                // This flag is true when the walk reached the budget, so KopiaBackupBytes is then
                // only the amount summed before stopping.
                dto.KopiaBackupPartial = sw.Elapsed >= WalkBudget;
            }
        }

        lock (_gate)
        {
            // A copy is cached while dto itself is returned, so changes the caller makes later
            // cannot alter what the next cache hit returns.
            _cache = Clone(dto);
            _cacheUtc = DateTimeOffset.UtcNow;
        }

        return dto;
    }

    /// <summary>Misura sincrona di una cartella.</summary>
    public long MeasureFolderBytes(string? path)
    {
        // Blank, unresolvable and missing paths give 0. The same budget applies, and a cut-short
        // total is returned with no indication.
        if (string.IsNullOrWhiteSpace(path)) return 0;
        string full;
        try
        {
            full = Path.GetFullPath(path.Trim());
        }
        catch
        {
            return 0;
        }
        if (!Directory.Exists(full)) return 0;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        return MeasureDirectory(full, sw);
    }

    private bool PathsMatchCache(string? repo, string? mysql, string? disk)
    {
        if (_cache is null) return false;
        var dest = _cache.DestinationPath;
        // Both sides go through Normalize, so two blank values compare equal as null, and relative
        // paths resolve against the current directory.
        if (!string.Equals(Normalize(repo), Normalize(dest), StringComparison.OrdinalIgnoreCase))
            return false;
        // MySQL e immagine disco usano per forza la repo Kopia come destinazione logica
        return true;
    }

    private static string? Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            return Path.GetFullPath(path.Trim());
        }
        catch
        {
            // If GetFullPath rejects the path, the trimmed text is still returned so the
            // comparison can proceed.
            return path.Trim();
        }
    }

    private void AddFolder(List<StorageFolderDto> folders, HashSet<string> seen, string path, string? kind, bool walkContents = true)
    {
        string full;
        try
        {
            full = Path.GetFullPath(path);
        }
        catch
        {
            // Unresolvable paths are recorded before the seen check, so they are never
            // deduplicated.
            folders.Add(new StorageFolderDto { Path = path, Kind = kind, Error = "Path non valido" });
            return;
        }
        if (!seen.Add(full))
            return;
        var dto = new StorageFolderDto { Path = full, Kind = kind };
        try
        {
            // Volume data is attached before the existence check, so a missing folder can still
            // report its drive's space.
            AttachVolume(dto, full);
            if (!Directory.Exists(full) && !File.Exists(full))
            {
                dto.Error = "Non trovato";
            }
            else if (File.Exists(full))
            {
                // A path that names a file counts as that file's length.
                dto.Bytes = new FileInfo(full).Length;
            }
            else if (walkContents)
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                dto.Bytes = MeasureDirectory(full, sw);
                // Reaching the budget sets an error, which also drops the folder's bytes from
                // TotalBytes and the per-kind sums.
                if (sw.Elapsed >= WalkBudget)
                    dto.Error = "Misura parziale (cartella grande)";
            }
        }
        catch (Exception ex)
        {
            dto.Error = ex.Message;
            _logger.LogDebug(ex, "Misura fallita per {Path}", full);
        }
        folders.Add(dto);
    }

    /// <summary>
    /// These are the kinds that may provide the destination volume when no kopia-repo folder
    /// reported a volume size.
    /// </summary>
    private static readonly HashSet<string> DestinationKinds = new(StringComparer.OrdinalIgnoreCase)
    {
        "kopia-repo", "mysql", "disk-image"
    };

    private static long SumKindBytes(IEnumerable<StorageFolderDto> folders, string kind) =>
        folders.Where(f => string.Equals(f.Kind, kind, StringComparison.OrdinalIgnoreCase) && f.Error is null)
            .Sum(f => f.Bytes);

    /// <summary>
    /// Walks depth-first with an explicit stack instead of recursion. The budget is checked before
    /// each directory, file and subdirectory, so the walk stops promptly and returns what it has
    /// summed so far. Unreadable files and directories are skipped without being reported.
    /// </summary>
    private static long MeasureDirectory(string root, System.Diagnostics.Stopwatch sw)
    {
        long total = 0;
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            if (sw.Elapsed >= WalkBudget) break;
            var dir = stack.Pop();
            try
            {
                foreach (var file in Directory.EnumerateFiles(dir))
                {
                    if (sw.Elapsed >= WalkBudget) break;
                    try
                    {
                        total += new FileInfo(file).Length;
                    }
                    catch
                    {
                        // file bloccato
                    }
                }

                foreach (var sub in Directory.EnumerateDirectories(dir))
                {
                    if (sw.Elapsed >= WalkBudget) break;
                    stack.Push(sub);
                }
            }
            catch
            {
                // cartella non accessibile
            }
        }

        return total;
    }

    /// <summary>
    /// Example: with the root D:\repo\mysql, both D:\repo\mysql and D:\repo\mysql\x are excluded.
    /// D:\repo\mysql-old is not, because the prefix test appends a backslash. Matching ignores case
    /// and expects backslash separators.
    /// </summary>
    private static bool IsExcludedPath(string dir, HashSet<string> excludeRoots)
    {
        foreach (var ex in excludeRoots)
        {
            if (dir.Equals(ex, StringComparison.OrdinalIgnoreCase))
                return true;
            if (dir.StartsWith(ex.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Works like MeasureDirectory, but excluded roots are tested both before pushing and after
    /// popping, so an excluded subtree is never entered, even when it is the root.
    /// </summary>
    private static long MeasureDirectoryExcluding(string root, HashSet<string> excludeRoots, System.Diagnostics.Stopwatch sw)
    {
        long total = 0;
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            if (sw.Elapsed >= WalkBudget) break;
            var dir = stack.Pop();
            if (IsExcludedPath(dir, excludeRoots))
                continue;
            try
            {
                foreach (var file in Directory.EnumerateFiles(dir))
                {
                    if (sw.Elapsed >= WalkBudget) break;
                    try { total += new FileInfo(file).Length; } catch { }
                }
                foreach (var sub in Directory.EnumerateDirectories(dir))
                {
                    if (sw.Elapsed >= WalkBudget) break;
                    if (!IsExcludedPath(sub, excludeRoots))
                        stack.Push(sub);
                }
            }
            catch { }
        }
        return total;
    }

    /// <summary>
    /// The volume fields stay unset when the path has no root, the drive is not ready, or the query
    /// throws.
    /// </summary>
    private static void AttachVolume(StorageFolderDto dto, string path)
    {
        try
        {
            var root = Path.GetPathRoot(path);
            if (string.IsNullOrWhiteSpace(root))
                return;
            var di = new DriveInfo(root);
            if (!di.IsReady)
                return;
            dto.VolumeFreeBytes = di.AvailableFreeSpace;
            dto.VolumeTotalBytes = di.TotalSize;
        }
        catch
        {
            // ignora
        }
    }

    /// <summary>
    /// Each folder entry is copied too, so the cached list and the returned list share no objects.
    /// </summary>
    private static StorageUsageDto Clone(StorageUsageDto src) => new()
    {
        TotalBytes = src.TotalBytes,
        MeasuredUtc = src.MeasuredUtc,
        DestinationPath = src.DestinationPath,
        DestinationVolumeFreeBytes = src.DestinationVolumeFreeBytes,
        DestinationVolumeTotalBytes = src.DestinationVolumeTotalBytes,
        MySqlBytes = src.MySqlBytes,
        DiskImageBytes = src.DiskImageBytes,
        KopiaBackupBytes = src.KopiaBackupBytes,
        KopiaBackupPartial = src.KopiaBackupPartial,
        Folders = src.Folders.Select(f => new StorageFolderDto
        {
            Path = f.Path,
            Kind = f.Kind,
            Bytes = f.Bytes,
            VolumeFreeBytes = f.VolumeFreeBytes,
            VolumeTotalBytes = f.VolumeTotalBytes,
            Error = f.Error
        }).ToList()
    };
}
