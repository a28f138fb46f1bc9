/*
 * Lists the subfolders of one directory on the agent machine, or the available roots when no path
 * is given, for a folder-picker dialog. Browse normalizes the typed path, resolves it, enumerates
 * only direct subdirectories and sorts them by name. Any exception becomes an Error in the result
 * instead of propagating. On Windows, ListRoots probes each drive with a short timeout, so drives
 * that are slow, not ready or fail to answer are left out.
 */
using KopiaCentral.Contracts;
using Microsoft.Extensions.Logging;

namespace KopiaCentral.Agent;

/// <summary>Sfoglia il filesystem del PC agent (dialogo "Aggiungi sorgente").</summary>
public sealed class FilesystemBrowser
{
    /// <summary>
    /// System folders and reparse points such as junctions and symbolic links are hidden,
    /// inaccessible entries are skipped silently, and only one level is listed.
    /// </summary>
    private static readonly EnumerationOptions FolderEnum = new()
    {
        IgnoreInaccessible = true,
        RecurseSubdirectories = false,
        AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint
    };

    private readonly ILogger<FilesystemBrowser> _logger;

    public FilesystemBrowser(ILogger<FilesystemBrowser> logger) => _logger = logger;

    public FilesystemBrowseResult Browse(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path))
                return ListRoots();

            var trimmed = NormalizeInputPath(path);
            // A relative entry resolves against the process's current directory.
            var fullPath = Path.GetFullPath(trimmed);
            if (!Directory.Exists(fullPath))
                return new FilesystemBrowseResult { CurrentPath = fullPath, Error = "Cartella non trovata o non accessibile." };

            // The parent is null at a drive or filesystem root, which tells the caller there is no
            // level above.
            var parent = Directory.GetParent(fullPath)?.FullName;
            var entries = new List<FilesystemEntryDto>();
            foreach (var dir in Directory.EnumerateDirectories(fullPath, "*", FolderEnum))
            {
                try
                {
                    entries.Add(new FilesystemEntryDto
                    {
                        Name = Path.GetFileName(dir),
                        Path = dir,
                        IsDirectory = true
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Cartella saltata in browse: {Dir}", dir);
                }
            }

            // Sorts names ordinally, ignoring case, so the order does not depend on the current
            // culture.
            entries.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

            return new FilesystemBrowseResult
            {
                CurrentPath = fullPath,
                ParentPath = parent,
                Entries = entries
            };
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Browse fallito per {Path}", path);
            // The raw input is echoed back as CurrentPath, since the failure may have happened
            // before it could be resolved.
            return new FilesystemBrowseResult { CurrentPath = path, Error = ex.Message };
        }
    }

    /// <summary>Normalizza path da textbox (Enter / Su) senza perdere segmenti intermedi.</summary>
    public static string NormalizeInputPath(string path)
    {
        // Examples: "C:\Users\" becomes "C:\Users", and "D:" becomes "D:\" so that it means the
        // drive root rather than that drive's current directory. Input made only of separators,
        // such as "\\", keeps just its first character.
        var trimmed = path.Trim();
        var withoutTrailing = trimmed.TrimEnd('\\', '/');
        if (withoutTrailing.Length == 0)
            return trimmed.Length > 0 ? trimmed[..1] : trimmed;

        // Drive Windows: D: -> D:\ (D:\ è ok per GetFullPath)
        if (withoutTrailing.Length == 2 && withoutTrailing[1] == ':' && char.IsLetter(withoutTrailing[0]))
            return withoutTrailing + Path.DirectorySeparatorChar;

        return withoutTrailing;
    }

    private static FilesystemBrowseResult ListRoots()
    {
        var entries = new List<FilesystemEntryDto>();
        if (OperatingSystem.IsWindows())
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (TryDescribeDrive(drive, out var entry))
                    entries.Add(entry!);
            }
        }
        else
        {
            // Non-Windows machines get a single root entry for "/".
            entries.Add(new FilesystemEntryDto { Name = "/", Path = "/", IsDirectory = true });
        }

        return new FilesystemBrowseResult { Entries = entries };
    }

    /// <summary>Salta drive non pronti (rete, CD vuoto) che possono bloccare la UI.</summary>
    private static bool TryDescribeDrive(DriveInfo drive, out FilesystemEntryDto? entry)
    {
        entry = null;
        try
        {
            var task = Task.Run(() =>
            {
                try
                {
                    if (!drive.IsReady)
                        return null;
                    var label = drive.VolumeLabel;
                    return new FilesystemEntryDto
                    {
                        Name = string.IsNullOrWhiteSpace(label) ? drive.Name : $"{drive.Name} ({label})",
                        Path = drive.Name,
                        IsDirectory = true
                    };
                }
                catch
                {
                    return null;
                }
            });

            // A drive that answers within 400 ms is listed. One that does not is skipped, and its
            // probe task is left to finish on its own.
            if (!task.Wait(TimeSpan.FromMilliseconds(400)))
                return false;

            entry = task.Result;
            return entry is not null;
        }
        catch
        {
            return false;
        }
    }
}
