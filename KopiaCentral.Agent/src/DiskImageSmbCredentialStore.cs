/*
 * Persists one SMB user name and password for the disk-image destination, serialized as JSON and
 * encrypted with Windows DPAPI at machine scope plus fixed entropy. Save writes the encrypted blob
 * through a temporary file, and TryLoad reverses that, returning null on any problem. IsConfigured
 * reports whether TryLoad would succeed, and Clear deletes the file. On other platforms nothing
 * ever loads and Save throws.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;

namespace KopiaCentral.Agent;

/// <summary>Credenziali SMB per destinazione disk-image (file DPAPI LocalMachine su Windows).</summary>
public sealed record DiskImageSmbCredential(string UserName, string Password);

/// <summary>
/// One credential per machine, kept in a single file encrypted with DPAPI LocalMachine scope. Only
/// SYSTEM, Administrators and the agent's account may read the file; no other machine can decrypt it.
/// </summary>
public sealed class DiskImageSmbCredentialStore
{
    /// <summary>
    /// Protect and Unprotect must use identical entropy bytes. Changing them makes any existing
    /// file undecryptable, which TryLoad reports as null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("KopiaCentral.DiskImage.Smb.v1");
    private readonly string _path;

    public DiskImageSmbCredentialStore(IHostEnvironment env)
    {
        // On Windows the file goes under the machine-wide application data folder. Elsewhere it
        // goes under a state folder of the host's content root.
        var root = OperatingSystem.IsWindows()
            ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
            : Path.Combine(env.ContentRootPath, "state");
        _path = Path.Combine(root, "KopiaCentral", "disk-image-smb.dat");
    }

    public bool IsConfigured(string? expectedUserName = null) =>
        TryLoad(expectedUserName) is not null;

    public DiskImageSmbCredential? TryLoad(string? expectedUserName = null)
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(_path))
            return null;
        try
        {
            var protectedBytes = File.ReadAllBytes(_path);
            var json = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.LocalMachine);
            var cred = JsonSerializer.Deserialize<DiskImageSmbCredential>(json);
            if (cred is null || string.IsNullOrWhiteSpace(cred.UserName) || string.IsNullOrWhiteSpace(cred.Password))
                return null;
            // When a user name is expected, the stored one must match it, trimmed and ignoring
            // case; otherwise the result is null, as if nothing were saved.
            if (!string.IsNullOrWhiteSpace(expectedUserName) &&
                !string.Equals(cred.UserName, expectedUserName.Trim(), StringComparison.OrdinalIgnoreCase))
                return null;
            return cred;
        }
        catch
        {
            // Denied access, corrupt data, data protected on another machine and bad JSON all end
            // here and read as not configured.
            return null;
        }
    }

    public void Save(string userName, string password)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Le credenziali SMB protette sono supportate solo su Windows.");
        if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(password))
            throw new InvalidOperationException("Utente e password SMB sono obbligatori.");

        // Only the user name is trimmed; the password is stored exactly as given.
        var json = JsonSerializer.SerializeToUtf8Bytes(new DiskImageSmbCredential(userName.Trim(), password));
        var protectedBytes = ProtectedData.Protect(json, Entropy, DataProtectionScope.LocalMachine);

        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var tmp = _path + ".tmp";
        // The move keeps the temp file's access list.
        KopiaRepositoryPasswordStore.RestrictToAdministrators(tmp);
        File.WriteAllBytes(tmp, protectedBytes);
        // Writing a temporary file and then moving it over the target replaces the file in one
        // step, so a failed write leaves the previous credential readable.
        File.Move(tmp, _path, overwrite: true);
    }

    public void Clear()
    {
        // Delete failures are swallowed, so Clear does not throw on I/O errors.
        try
        {
            if (File.Exists(_path))
                File.Delete(_path);
        }
        catch
        {
            // best effort
        }
    }
}
