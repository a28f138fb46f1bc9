/*
 * Finds the Kopia executable and repository.config files on the machine, and can copy the
 * executable's folder to a fixed machine-wide location. FindKopiaExecutable checks candidates in a
 * fixed order: the configured path, the machine-wide copy, PATH, and then known KopiaUI install
 * folders, including one in each user profile. On Windows a profile's executable is accepted only
 * if SYSTEM or Administrators owns it. EnsureMachineWideRuntime uses FindKopiaExecutable as its
 * default source, so after a successful copy later lookups stop at the machine-wide copy.
 * FindRepositoryConfig searches a separate list of config paths in the same first-existing-file
 * way, and the lazy enumerators stop at that first hit.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace KopiaCentral.Agent;

/// <summary>
/// Installazione Kopia tipo KopiaUI: la cartella server di solito NON è sotto filesystem-root.
/// Struttura: .../KopiaUI/resources/server/kopia.exe
/// </summary>
internal static class KopiaInstallPaths
{
    public static string MachineWideKopiaDir => OperatingSystem.IsWindows()
        ? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "KopiaCentral", "Kopia")
        : Path.Combine(AppContext.BaseDirectory, "state", "Kopia");

    /// <summary>
    /// The file name depends on the OS, and the folder comes from MachineWideKopiaDir, so both
    /// properties always agree.
    /// </summary>
    public static string MachineWideKopiaExe => Path.Combine(MachineWideKopiaDir, OperatingSystem.IsWindows() ? "kopia.exe" : "kopia");

    public static string? FindKopiaExecutable(string? configuredPath = null)
    {
        // A configured path that does not exist is ignored without any message, and the search
        // goes on.
        if (!string.IsNullOrWhiteSpace(configuredPath) && File.Exists(configuredPath))
            return configuredPath;

        if (File.Exists(MachineWideKopiaExe))
            return MachineWideKopiaExe;

        // Each name scans the whole PATH, and "kopia.exe" is tried everywhere before "kopia".
        var onPath = FindOnPath("kopia.exe") ?? FindOnPath("kopia");
        if (onPath is not null) return onPath;

        foreach (var candidate in EnumerateKopiaExecutableCandidates())
        {
            if (File.Exists(candidate)) return candidate;
        }

        return null;
    }

    /// <summary>Copia kopia.exe nella cartella MachineWide (utilizzabile senza utente in sessione).</summary>
    public static string? EnsureMachineWideRuntime(string? sourceExe = null)
    {
        // An existing machine-wide copy is returned as it is, even if the source has changed since
        // it was copied.
        if (File.Exists(MachineWideKopiaExe))
            return MachineWideKopiaExe;

        sourceExe ??= FindKopiaExecutable();
        if (sourceExe is null || !File.Exists(sourceExe))
            return null;

        // If the source already is the machine-wide exe, there is nothing to copy. The paths are
        // compared case-insensitively after GetFullPath.
        if (Path.GetFullPath(sourceExe).Equals(Path.GetFullPath(MachineWideKopiaExe), StringComparison.OrdinalIgnoreCase))
            return sourceExe;

        try
        {
            Directory.CreateDirectory(MachineWideKopiaDir);
            var dir = Path.GetDirectoryName(sourceExe)!;
            // Every top-level file next to the source exe is copied, so files that kopia.exe keeps
            // beside it come along. Subfolders are not copied. Existing files are overwritten.
            foreach (var file in Directory.EnumerateFiles(dir))
            {
                var name = Path.GetFileName(file);
                File.Copy(file, Path.Combine(MachineWideKopiaDir, name), overwrite: true);
            }

            // On failure the caller still gets a runnable exe, the original. The copied exe is
            // removed, so the next call copies the whole folder again.
            return File.Exists(MachineWideKopiaExe) ? MachineWideKopiaExe : sourceExe;
        }
        catch
        {
            try { File.Delete(MachineWideKopiaExe); } catch { }
            return sourceExe;
        }
    }

    public static string? FindRepositoryConfig(string? configuredPath = null)
    {
        if (!string.IsNullOrWhiteSpace(configuredPath) && File.Exists(configuredPath))
            return configuredPath;

        foreach (var candidate in EnumerateRepositoryConfigCandidates())
        {
            if (File.Exists(candidate)) return candidate;
        }

        return null;
    }

    public static IEnumerable<string> EnumerateKopiaExecutableCandidates()
    {
        yield return MachineWideKopiaExe;

        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "KopiaUI", "resources", "server", "kopia.exe");

        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "KopiaUI", "resources", "server", "kopia.exe");

        // If ProgramFiles(x86) is unset, the empty prefix leaves a relative path, which is checked
        // against the current directory.
        yield return Path.Combine(
            Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? "",
            "KopiaUI", "resources", "server", "kopia.exe");

        // Every fixed candidate is yielded before this point, so a missing Users folder only drops
        // the per-profile candidates.
        var users = Path.Combine(Environment.GetEnvironmentVariable("SystemDrive") ?? "C:", "Users");
        if (!Directory.Exists(users))
            yield break;

        foreach (var userDir in Directory.EnumerateDirectories(users))
        {
            var name = Path.GetFileName(userDir);
            // Shared and template profiles are skipped because they are not real users' installs.
            if (name is "Public" or "Default" or "Default User" or "All Users")
                continue;

            var candidate = Path.Combine(userDir, "AppData", "Local", "Programs", "KopiaUI", "resources", "server", "kopia.exe");
            // A profile's files are its user's to change, and the agent copies and runs the
            // executable for the whole machine: only one owned by SYSTEM or Administrators is taken.
            if (OperatingSystem.IsWindows() && !IsOwnedByAdministrators(candidate))
                continue;
            yield return candidate;
        }
    }

    [SupportedOSPlatform("windows")]
    private static bool IsOwnedByAdministrators(string file)
    {
        try
        {
            // Any failure here gives false, for example a missing file or access denied, so a
            // candidate that does not exist is skipped too.
            var owner = new FileInfo(file).GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            return owner is not null
                   && (owner.IsWellKnown(WellKnownSidType.LocalSystemSid) || owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid));
        }
        catch
        {
            return false;
        }
    }

    public static IEnumerable<string> EnumerateRepositoryConfigCandidates()
    {
        // Candidate order: the agent's own config, then the current account's roaming kopia
        // folder, then the LocalSystem profile, then each user profile.
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "KopiaCentral", "repository.config");

        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "kopia", "repository.config");

        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            "System32", "config", "systemprofile", "AppData", "Roaming", "kopia", "repository.config");

        var users = Path.Combine(Environment.GetEnvironmentVariable("SystemDrive") ?? "C:", "Users");
        if (!Directory.Exists(users))
            yield break;

        foreach (var userDir in Directory.EnumerateDirectories(users))
        {
            var name = Path.GetFileName(userDir);
            if (name is "Public" or "Default" or "Default User" or "All Users")
                continue;

            // Unlike executables, profile config files are not filtered by owner.
            yield return Path.Combine(userDir, "AppData", "Roaming", "kopia", "repository.config");
        }
    }

    private static string? FindOnPath(string name)
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Entries are trimmed and empty ones dropped. Path.Combine or File.Exists can throw on a
        // malformed entry, and catching each entry on its own lets the scan go on.
        foreach (var part in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            try
            {
                var candidate = Path.Combine(part, name);
                if (File.Exists(candidate)) return candidate;
            }
            catch
            {
                // ignore
            }
        }

        return null;
    }
}
