/*
 * Stores the Kopia repository password in a plain text file, under
 * CommonApplicationData\KopiaCentral on Windows or the agent's state folder elsewhere. Resolve
 * prefers a password from configuration and reads the file only when that is blank. Save trims the
 * password, locks down the file's permissions, and only then writes the text.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace KopiaCentral.Agent;

/// <summary>Password repository Kopia configurabile dalla toolbar (supplementare a appsettings / utente RDP).</summary>
internal static class KopiaRepositoryPasswordStore
{
    private static readonly string PasswordFilePath = Path.Combine(
        OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "KopiaCentral")
            : Path.Combine(AppContext.BaseDirectory, "state"),
        "kopia-repository-password.txt");

    public static bool IsConfigured(string? configuredPassword) =>
        !string.IsNullOrWhiteSpace(Resolve(configuredPassword));

    /// <summary>
    /// Both sources are trimmed. A whitespace-only file or a read error gives null, the same as
    /// having no password.
    /// </summary>
    public static string? Resolve(string? configuredPassword)
    {
        if (!string.IsNullOrWhiteSpace(configuredPassword))
            return configuredPassword.Trim();

        if (!File.Exists(PasswordFilePath))
            return null;

        try
        {
            var text = File.ReadAllText(PasswordFilePath).Trim();
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }
        catch
        {
            return null;
        }
    }

    public static void Save(string password)
    {
        var trimmed = password.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
            throw new InvalidOperationException("Password repository vuota.");

        Directory.CreateDirectory(Path.GetDirectoryName(PasswordFilePath)!);

        // The restricted permissions are set before the write, so the password goes into a file
        // that already has them.
        RestrictToAdministrators(PasswordFilePath);

        File.WriteAllText(PasswordFilePath, trimmed);
    }

    /// <summary>
    /// Cuts a file that will hold secrets down to SYSTEM, Administrators and the current account,
    /// before any content is written to it. Off Windows the state folder's own permissions apply.
    /// </summary>
    internal static void RestrictToAdministrators(string path)
    {
        if (!OperatingSystem.IsWindows())
            return;
        var file = new FileInfo(path);
        var security = CreatePasswordFileSecurity();
        if (!file.Exists)
        {
            // CreateNew makes an empty file with the security descriptor already set. Disposing
            // closes the handle so WriteAllText can open the file.
            file.Create(FileMode.CreateNew, FileSystemRights.WriteData, FileShare.None, 4096, FileOptions.None, security)
                .Dispose();
        }
        else
        {
            // The permissions of an existing file are replaced with the same restricted set.
            file.SetAccessControl(security);
        }
    }

    [SupportedOSPlatform("windows")]
    private static FileSecurity CreatePasswordFileSecurity()
    {
        var security = new FileSecurity();
        // Protection turns off inherited permission rules, so only the rules added below give
        // access.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            FileSystemRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            FileSystemRights.FullControl, AccessControlType.Allow));
        // The running account is added so the agent can still read the file back when it runs as
        // neither SYSTEM nor an administrator.
        var current = WindowsIdentity.GetCurrent().User;
        if (current is not null)
            security.AddAccessRule(new FileSystemAccessRule(current, FileSystemRights.FullControl, AccessControlType.Allow));
        return security;
    }

    public static string PasswordFileHint => PasswordFilePath;
}
