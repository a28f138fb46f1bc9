/*
 * Finds the root folder of a Kopia repository stored on the filesystem by reading
 * repository.config candidates, and builds backup output folders under it. The candidates are the
 * ConfigFile from the options first, then the KopiaInstallPaths list. The first config that names
 * filesystem storage with a non-blank path wins, and it is read again on every call.
 * ResolveUnderRepo lets an explicit override win without looking at the repository, and throws if
 * no repository root can be found.
 */
using KopiaCentral.KopiaClient;
using Microsoft.Extensions.Options;

namespace KopiaCentral.Agent;

/// <summary>Determina il disco del repository Kopia (filesystem) e la cartella output backup.</summary>
public sealed class KopiaRepoLocator(
    IOptions<KopiaServerOptions> kopiaOptions,
    ILogger<KopiaRepoLocator> logger)
{
    public string? ResolveRepoRoot()
    {
        foreach (var configPath in CandidateConfigPaths())
        {
            var root = TryReadFilesystemPath(configPath);
            if (!string.IsNullOrWhiteSpace(root))
            {
                logger.LogDebug("Repo Kopia filesystem da {Config}: {Root}", configPath, root);
                return root;
            }
        }

        return null;
    }

    /// <summary>
    /// Output backup: da richiesta → cartella relativa nel repo Kopia (disco repository).
    /// Legacy: C:\KopiaCentral\MySqlBackups non è più un default.
    /// </summary>
    public string ResolveOutputDirectory(DiskImageOptions opt)
    {
        return ResolveUnderRepo(
            opt.OutputDirectoryOverride,
            opt.RelativeSubfolder,
            @"KopiaCentral\DiskImages");
    }

    public string ResolveOutputDirectory(MySqlBackupOptions opt)
    {
        // The MySQL output folder is picked in this order: OutputDirectoryOverride, then
        // OutputDirectory, then the repository. Example: OutputDirectory
        // "D:\KopiaCentral\MySqlBackups\" is treated as the legacy default, so it becomes null and
        // the folder goes under the repository.
        var overrideDir = !string.IsNullOrWhiteSpace(opt.OutputDirectoryOverride)
            ? opt.OutputDirectoryOverride
            : IsLegacyMySqlDefault(opt.OutputDirectory) ? null : opt.OutputDirectory;

        return ResolveUnderRepo(
            overrideDir,
            opt.RelativeSubfolder,
            @"KopiaCentral\MySqlBackups");
    }

    public string ResolveUnderRepo(string? outputDirectoryOverride, string? relativeSubfolder, string defaultSubfolder)
    {
        if (!string.IsNullOrWhiteSpace(outputDirectoryOverride))
            return Path.GetFullPath(outputDirectoryOverride.Trim());

        var repoRoot = ResolveRepoRoot()
            ?? throw new InvalidOperationException(
                "Impossibile determinare il disco del repository Kopia (storage filesystem). Verifica repository.config.");

        // Leading slashes are stripped so Path.Combine does not treat the subfolder as rooted and
        // drop repoRoot. Example: repoRoot "E:\Repo" and "/dumps" give "E:\Repo\dumps".
        var sub = string.IsNullOrWhiteSpace(relativeSubfolder)
            ? defaultSubfolder
            : relativeSubfolder.Trim().TrimStart('\\', '/');

        return Path.GetFullPath(Path.Combine(repoRoot, sub));
    }

    private static bool IsLegacyMySqlDefault(string? path)
    {
        // A blank OutputDirectory counts as the legacy default, so it also falls through to the
        // repository.
        if (string.IsNullOrWhiteSpace(path)) return true;
        var n = path.Trim().TrimEnd('\\', '/');
        // A path counts as legacy if it ends in KopiaCentral\MySqlBackups under any root, with
        // either kind of slash.
        return n.Equals(@"C:\KopiaCentral\MySqlBackups", StringComparison.OrdinalIgnoreCase)
            || n.EndsWith(@"KopiaCentral\MySqlBackups", StringComparison.OrdinalIgnoreCase)
            || n.EndsWith(@"KopiaCentral/MySqlBackups", StringComparison.OrdinalIgnoreCase);
    }

    private IEnumerable<string> CandidateConfigPaths()
    {
        var configured = kopiaOptions.Value.ConfigFile;
        if (!string.IsNullOrWhiteSpace(configured))
            yield return configured;

        foreach (var p in KopiaInstallPaths.EnumerateRepositoryConfigCandidates())
            yield return p;
    }

    /// <summary>
    /// Expects JSON with storage.type "filesystem" and storage.config.path. Any other shape, or a
    /// read or parse error, gives null, so the caller tries the next candidate.
    /// </summary>
    private static string? TryReadFilesystemPath(string configPath)
    {
        if (!File.Exists(configPath)) return null;
        try
        {
            var json = File.ReadAllText(configPath);
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("storage", out var storage)) return null;
            var type = storage.TryGetProperty("type", out var typeEl) ? typeEl.GetString() : null;
            if (!string.Equals(type, "filesystem", StringComparison.OrdinalIgnoreCase)) return null;
            if (!storage.TryGetProperty("config", out var cfg)) return null;
            if (!cfg.TryGetProperty("path", out var pathEl)) return null;
            var path = pathEl.GetString();
            if (string.IsNullOrWhiteSpace(path)) return null;
            // A relative path in the config is resolved against the process's current directory.
            return Path.GetFullPath(path);
        }
        catch
        {
            return null;
        }
    }
}
