/*
 * Turns backup error paths, taken from a snapshot's error list or from free-text log output, into
 * ignore pattern lines, then merges them into fewer, broader lines. FromSnapshot passes each error
 * through FromError, which only keeps entries whose message reads as an access or lock failure or
 * whose path hits a known system folder or file. FromErrorLog splits the log into pieces, strips
 * list prefixes and guesses the root from marker text. Both paths deduplicate case-insensitively
 * and finish in Collapse, which widens rules around cache folders and lock files, folds sibling
 * files into their directory and drops rules nested under a kept directory.
 */
using System.Linq;

namespace KopiaCentral.Contracts;

/// <summary>
/// Builds Kopia ignore pattern lines from error paths / logs for pasting into Policy editor Ignore.
/// </summary>
public static class KopiaIgnoreRuleSuggestions
{
    /// <summary>Start the collapsed rule at this folder name (first match wins).</summary>
    private static readonly string[] CollapseFolderNames =
    [
        "Temp", "Packages", "WebCache", "SharedWebView", "Notifications",
        "INetCache", "Cache", "Cache_Data", "Code Cache", "GPUCache",
        "DawnGraphiteCache", "DawnWebGPUCache", "ShaderCache", "GrShaderCache",
    ];

    /// <summary>System files suggested by bare name rather than as a full path.</summary>
    private static readonly string[] PerFolderSystemFiles = [".DS_Store", "Thumbs.db"];

    /// <summary>
    /// The snapshot's own path serves as the root, so each rule is made relative to it.
    /// </summary>
    public static IReadOnlyList<string> FromSnapshot(SnapshotInfoDto snap)
    {
        var rules = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var err in snap.Errors)
        {
            var rule = FromError(err.Path, err.Error, snap.Path);
            if (!string.IsNullOrWhiteSpace(rule) && seen.Add(rule))
                rules.Add(rule);
        }

        return Collapse(rules);
    }

    /// <summary>
    /// The root is guessed once for the whole log and applied to every piece.
    /// </summary>
    public static IReadOnlyList<string> FromErrorLog(string? log)
    {
        if (string.IsNullOrWhiteSpace(log))
            return [];

        var root = GuessSnapshotRoot(log);
        var rules = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var piece in SplitLogPieces(log))
        {
            var rule = RuleFromLogPiece(piece, root);
            if (!string.IsNullOrWhiteSpace(rule) && seen.Add(rule))
                rules.Add(rule);
        }

        return Collapse(rules);
    }

    public static string FormatForPaste(IEnumerable<string> rules) =>
        string.Join(Environment.NewLine, rules.Where(r => !string.IsNullOrWhiteSpace(r)));

    /// <summary>
    /// Either test is enough, so a known system folder becomes a rule even when the message is
    /// empty.
    /// </summary>
    public static string? FromError(string? errorPath, string? error, string? snapshotRoot = null)
    {
        if (!LooksLikeBlocked(error) && !LooksLikeProtectedFolder(errorPath))
            return null;

        return FromPath(errorPath, snapshotRoot);
    }

    public static bool LooksLikeBlocked(string? error)
    {
        if (string.IsNullOrWhiteSpace(error))
            return false;

        // Plain case-insensitive substring matching, so any message that merely contains "locked"
        // counts as blocked.
        return ContainsAny(
            error,
            "accesso negato",
            "access is denied",
            "permission denied",
            "in uso da",
            "being used by another process",
            "sharing violation",
            "the process cannot access",
            "unable to read directory",
            "cannot create iterator",
            "unable to open",
            "locked",
            "file in errore");
    }

    /// <summary>Semplifica regole: una per cartella protetta, file .DAT sotto quella cartella, ecc.</summary>
    public static IReadOnlyList<string> Collapse(IEnumerable<string> rules)
    {
        var raw = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rule in rules)
        {
            var trimmed = (rule ?? "").Trim();
            if (trimmed.Length == 0)
                continue;

            // normalized loses any trailing slash; the directory-or-file choice at the end still
            // reads it from trimmed. An escaped "/\$" is unescaped first, so its backslash is not
            // read as a separator; the Format methods escape it again.
            var normalized = trimmed.Replace("/\\$", "/$").Replace('\\', '/').Trim('/');
            if (normalized.Length == 0)
                continue;

            // Rules are split after unescaping, so "$" segments compare by their plain names.
            var parts = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var collapseAt = -1;
            for (var i = 0; i < parts.Length; i++)
            {
                // The first listed folder nearest the root wins, e.g.
                // "Users/a/AppData/Local/Temp/x/y.tmp" becomes "Users/a/AppData/Local/Temp/".
                if (CollapseFolderNames.Any(f => f.Equals(parts[i], StringComparison.OrdinalIgnoreCase)))
                {
                    collapseAt = i;
                    break;
                }
            }

            if (collapseAt >= 0)
            {
                raw.Add(FormatDirectory(string.Join('/', parts.Take(collapseAt + 1))));
                continue;
            }

            var leaf = parts[^1];
            // Hive files are tested before lock files and always stay exact file rules.
            if (LooksLikeHiveFile(leaf))
            {
                raw.Add(FormatFile(normalized));
                continue;
            }

            // A lock-like leaf widens to its parent, e.g. "Profile/parent.lock" becomes
            // "Profile/". A lone lock file with no parent falls through to a file rule.
            if (LooksLikeLockFile(leaf) && parts.Length >= 2)
            {
                raw.Add(FormatDirectory(string.Join('/', parts.Take(parts.Length - 1))));
                continue;
            }

            raw.Add(trimmed.EndsWith('/') || trimmed.EndsWith('\\') ? FormatDirectory(normalized) : FormatFile(normalized));
        }

        var directories = raw.Where(r => r.EndsWith('/')).ToList();
        var dirParents = directories.ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Two or more files directly under the same directory collapse to that directory.
        var fileParents = raw
            .Where(r => !r.EndsWith('/'))
            .GroupBy(ParentDirectory, StringComparer.OrdinalIgnoreCase);

        // Files at the top level have no parent key, so they are never grouped. Two rules
        // "a/b.dat" and "a/c.dat" add "a/".
        foreach (var group in fileParents.Where(g => !string.IsNullOrWhiteSpace(g.Key) && g.Count() >= 2))
            dirParents.Add(FormatDirectory(group.Key!));

        // Drops every file whose parent now has a directory rule, including a single file under a
        // directory that was already listed.
        var extra = raw
            .Where(r => !r.EndsWith('/'))
            .Where(f =>
            {
                var parent = ParentDirectory(f);
                return string.IsNullOrWhiteSpace(parent) || !dirParents.Contains(FormatDirectory(parent));
            });

        // Removes rules nested under a shorter directory rule, then sorts case-insensitively for
        // stable output.
        return RemoveCovered(dirParents.Concat(extra))
            .OrderBy(r => r, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Checks run in order: known system names, then a leaf named after a Windows security
    /// identifier, then the directory-or-file guess.
    /// </summary>
    private static string? FromPath(string? errorPath, string? snapshotRoot)
    {
        var relative = ToRelativeForwardSlash(errorPath, snapshotRoot);
        if (string.IsNullOrWhiteSpace(relative))
            return null;

        var known = MatchKnownFolder(relative);
        if (known != null)
            return known;

        var parts = relative.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return null;

        if (parts.Length >= 2 && parts[^1].StartsWith("S-1-5-", StringComparison.OrdinalIgnoreCase))
            return FormatDirectory(string.Join('/', parts.Take(parts.Length - 1)));

        // A leaf without a dot, or starting with '$', is treated as a folder: "Users/a/Documents"
        // becomes "Users/a/Documents/".
        if (LooksLikeDirectoryPath(relative))
            return FormatDirectory(relative);

        return FormatFile(relative);
    }

    /// <summary>
    /// Order matters: bare system file names first, then text that already reads as a rule, then
    /// real paths. Prose without any slash yields null.
    /// </summary>
    private static string? RuleFromLogPiece(string piece, string? root)
    {
        var text = piece.Trim();
        if (text.Length == 0)
            return null;

        text = StripLogPrefix(text);
        if (text.Length == 0)
            return null;

        var pinned = PerFolderSystemFileRule(text);
        if (pinned != null)
            return pinned;

        // Text already shaped like a rule is passed through, with only its slashes flipped (an
        // escaped "/\$" unescaped, for Collapse to escape again), and is not made relative.
        if (LooksLikeIgnoreRule(text))
            return text.Replace("/\\$", "/$").Replace('\\', '/');

        // Any text with '/' that lacks a drive letter was already passed through above. So only
        // drive-letter paths or backslash paths reach FromPath here.
        if (LooksLikeWindowsPath(text) || text.Contains('/') || text.Contains('\\'))
            return FromPath(text, root);

        return null;
    }

    private static IEnumerable<string> SplitLogPieces(string log)
    {
        // Middle-dot separators and "Policy:" labels become line breaks. The longer "Policy:
        // aggiungi" is replaced first, so its trailing word does not remain as a piece.
        var normalized = log
            .Replace(" · ", "\n", StringComparison.Ordinal)
            .Replace("Policy: aggiungi", "\n", StringComparison.OrdinalIgnoreCase)
            .Replace("Policy:", "\n", StringComparison.OrdinalIgnoreCase);

        foreach (var line in normalized.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Lines that open with an arrow are skipped entirely.
            if (line.StartsWith("→", StringComparison.Ordinal) || line.StartsWith("->", StringComparison.Ordinal))
                continue;
            yield return line;
        }
    }

    private static string StripLogPrefix(string text)
    {
        var result = text.Trim();
        // A piece starting "Ultimo:" becomes empty and is dropped by the caller.
        if (result.StartsWith("Ultimo:", StringComparison.OrdinalIgnoreCase))
            return "";

        // Removes a numbered list prefix: "3. C:\Data" becomes "C:\Data". Leading digits without a
        // following '.' are kept.
        var numberMark = 0;
        while (numberMark < result.Length && char.IsDigit(result[numberMark]))
            numberMark++;
        if (numberMark > 0 && numberMark < result.Length && result[numberMark] == '.')
            result = result[(numberMark + 1)..].Trim();

        if (result.StartsWith("Path source:", StringComparison.OrdinalIgnoreCase))
            result = result["Path source:".Length..].Trim();

        return result.Trim().TrimStart('→', '-', ' ');
    }

    private static bool LooksLikeIgnoreRule(string text)
    {
        // A drive-letter start marks a real path, not a rule.
        if (text.Contains(':') && text.Length >= 2 && char.IsLetter(text[0]) && text[1] == ':')
            return false;

        // Text with spaces but no '/' is treated as prose.
        if (text.Contains(' ') && !text.Contains('/'))
            return false;

        // Otherwise any '/', a ".dat" mention or "lockfile" counts as a rule, so a bare
        // "NTUSER.DAT" passes through as is.
        return text.Contains('/')
               || text.EndsWith(".DAT", StringComparison.OrdinalIgnoreCase)
               || text.Contains(".dat", StringComparison.OrdinalIgnoreCase)
               || text.Contains("lockfile", StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLikeWindowsPath(string text) =>
        text.Length >= 3 && char.IsLetter(text[0]) && text[1] == ':' && (text[2] == '/' || text[2] == '\\');

    private static string? GuessSnapshotRoot(string log)
    {
        // Text after this marker, up to a line end or '·', is accepted only when it starts with a
        // drive letter. The "Path source:" fallback below accepts any non-empty text.
        const string markerErrors = "file in errore — ";
        var idx = log.IndexOf(markerErrors, StringComparison.OrdinalIgnoreCase);
        if (idx >= 0)
        {
            var tail = log[(idx + markerErrors.Length)..];
            var end = tail.IndexOfAny(['\n', '\r', '·']);
            var candidate = (end < 0 ? tail : tail[..end]).Trim();
            if (LooksLikeWindowsPath(candidate))
                return candidate;
        }

        const string markerPath = "Path source:";
        idx = log.IndexOf(markerPath, StringComparison.OrdinalIgnoreCase);
        if (idx >= 0)
        {
            var tail = log[(idx + markerPath.Length)..];
            var end = tail.IndexOfAny(['\n', '\r']);
            var candidate = (end < 0 ? tail : tail[..end]).Trim();
            if (candidate.Length > 0)
                return candidate;
        }

        return null;
    }

    private static bool LooksLikeProtectedFolder(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        // No root is given, so a known segment anywhere in the path counts, after any UNC server
        // and share are removed.
        return MatchKnownFolder(ToRelativeForwardSlash(path, null)) != null;
    }

    /// <summary>
    /// A match on a segment anywhere yields a root-level rule: "x/$Recycle.Bin/y" becomes
    /// "\$RECYCLE.BIN/". Swap and hibernation files match by leaf name only.
    /// </summary>
    private static string? MatchKnownFolder(string relative)
    {
        if (HasSegment(relative, "$recycle.bin"))
            return "\\$RECYCLE.BIN/";

        if (HasSegment(relative, "system volume information"))
            return "System Volume Information/";

        if (HasSegment(relative, "config.msi"))
            return "Config.Msi/";

        var leaf = relative.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";
        if (leaf.Equals("pagefile.sys", StringComparison.OrdinalIgnoreCase)
            || leaf.Equals("hiberfil.sys", StringComparison.OrdinalIgnoreCase)
            || leaf.Equals("swapfile.sys", StringComparison.OrdinalIgnoreCase)
            || leaf.Equals("dumpstack.log.tmp", StringComparison.OrdinalIgnoreCase))
            return FormatFile(leaf);

        return PerFolderSystemFileRule(leaf);
    }

    /// <summary>Bare .DS_Store / Thumbs.db rule when the leaf name is one of them.</summary>
    private static string? PerFolderSystemFileRule(string pathOrName)
    {
        // Only the last segment counts, after slashes are unified and a trailing slash is dropped.
        var leaf = pathOrName.Replace('\\', '/').TrimEnd('/').Split('/').LastOrDefault()?.Trim() ?? "";
        foreach (var name in PerFolderSystemFiles)
        {
            if (leaf.Equals(name, StringComparison.OrdinalIgnoreCase))
                return name;
        }

        return null;
    }

    private static bool LooksLikeDirectoryPath(string relative)
    {
        var leaf = relative.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";
        return leaf.StartsWith('$') || !leaf.Contains('.');
    }

    /// <summary>
    /// The prefix checks also catch companions such as "ntuser.dat.LOG1".
    /// </summary>
    private static bool LooksLikeHiveFile(string name) =>
        name.Equals("NTUSER.DAT", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("ntuser.dat", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("UsrClass.dat", StringComparison.OrdinalIgnoreCase);

    private static bool LooksLikeLockFile(string name) =>
        name.Equals("lockfile", StringComparison.OrdinalIgnoreCase)
        || name.Equals("parent.lock", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith("-journal", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
        || name.Equals("WebCacheLock.dat", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns a root-relative path with '/' separators and no outer slashes. Blank input, or a UNC
    /// path missing its share part, gives "".
    /// </summary>
    private static string ToRelativeForwardSlash(string? path, string? snapshotRoot)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "";

        var p = path.Trim().Replace('\\', '/');

        var root = (snapshotRoot ?? "").Trim().Replace('\\', '/').TrimEnd('/');
        // '/' is appended to both sides so that root "C:/Data" matches "C:/Data/x" but not
        // "C:/Database".
        if (root.Length > 0 && (p + "/").StartsWith(root + "/", StringComparison.OrdinalIgnoreCase))
            p = p[root.Length..].TrimStart('/');
        else
        {
            // Strips "//server/share/" prefixes, repeating while one remains.
            while (p.StartsWith("//", StringComparison.Ordinal))
            {
                var serverEnd = p.IndexOf('/', 2);
                if (serverEnd < 0)
                    return "";
                var shareEnd = p.IndexOf('/', serverEnd + 1);
                if (shareEnd < 0)
                    return "";
                p = p[(shareEnd + 1)..];
            }
        }

        return p.Trim('/');
    }

    private static string FormatDirectory(string relative)
    {
        var clean = EscapeSpecial(relative.Trim('/'));
        return clean.EndsWith('/') ? clean : clean + "/";
    }

    private static string FormatFile(string relative) => EscapeSpecial(relative.Trim('/'));

    /// <summary>
    /// Escapes a leading '$' and every "/$" segment start, e.g. "a/$Extend" becomes "a/\$Extend".
    /// </summary>
    private static string EscapeSpecial(string pattern)
    {
        if (pattern.StartsWith('$'))
            return "\\" + pattern;

        return pattern.Replace("/$", "/\\$");
    }

    /// <summary>Directory rule that contains this file, e.g. .../Packages/foo for .../Packages/foo/bar.dat.</summary>
    private static string? ParentDirectory(string rule)
    {
        // Undoes the escape and flips slashes so that parents compare as plain paths. Returns null
        // when there is no '/' after the first character.
        var trimmed = rule.Trim().Replace("/\\$", "/$").Replace('\\', '/').Trim('/');
        var i = trimmed.LastIndexOf('/');
        if (i <= 0)
            return null;
        return trimmed[..i];
    }

    private static List<string> RemoveCovered(IEnumerable<string> rules)
    {
        var list = rules.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Sorted shortest first, so a rule is tested against its outermost candidate directory
        // before any deeper one.
        var dirs = list
            .Where(r => r.EndsWith('/'))
            .Select(r => r.TrimEnd('/'))
            .OrderBy(r => r.Length)
            .ToList();

        bool CoveredByDir(string rule)
        {
            var trimmed = rule.TrimEnd('/');
            foreach (var dir in dirs)
            {
                // A rule identical to a directory rule is that directory itself, so it is kept.
                // Given "a/", "a/b/" and "a/c.dat", only "a/" remains.
                if (trimmed.Equals(dir, StringComparison.OrdinalIgnoreCase))
                    return false;
                if (trimmed.StartsWith(dir + "/", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        return list.Where(r => !CoveredByDir(r)).ToList();
    }

    /// <summary>
    /// Matches whole segments only, so "config.msi.bak" does not count as "config.msi".
    /// </summary>
    private static bool HasSegment(string relative, string segment)
    {
        foreach (var part in relative.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part.Equals(segment, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static bool ContainsAny(string? text, params string[] needles)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        foreach (var needle in needles)
        {
            if (text.Contains(needle, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}
