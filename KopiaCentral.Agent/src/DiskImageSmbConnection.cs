/*
 * Opens a temporary Windows network connection to the share root of a UNC path using stored
 * credentials, and removes it when disposed. ConnectIfNeeded reduces the path to \\server\share
 * and returns null when no connection is needed; otherwise Connect calls WNetAddConnection2, with
 * one retry after a conflicting session is cancelled. Only an instance that ConnectIfNeeded
 * returns has _connected set, so Dispose cancels only connections this class opened.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace KopiaCentral.Agent;

/// <summary>
/// Connessione SMB temporanea (WNetAddConnection2) per i path \\NAS\share\... del pannello Immagine disco.
/// </summary>
internal sealed class DiskImageSmbConnection : IDisposable
{
    private readonly string _remoteName;
    private bool _connected;

    private DiskImageSmbConnection(string remoteName) => _remoteName = remoteName;

    /// <summary>Restituisce null se il path non è UNC o la share è già raggiungibile (salvo forceCredentials).</summary>
    public static DiskImageSmbConnection? ConnectIfNeeded(string path, DiskImageSmbCredential? credential, string panelLabel, bool forceCredentials = false)
    {
        var share = GetShareRoot(path);
        if (share is null)
            return null;

        // If an existing session or open share lets Directory.Exists succeed, nothing is
        // connected; forceCredentials skips this test so the given credential is always used.
        if (!forceCredentials && Directory.Exists(share))
            return null;

        if (credential is null)
        {
            throw new InvalidOperationException(
                $"La destinazione {share} richiede autenticazione SMB. " +
                $"Configura utente e password NAS nel pannello {panelLabel} dell'Hub.");
        }

        var conn = new DiskImageSmbConnection(share);
        var rc = conn.Connect(credential);
        // Error 1219 means this machine already holds a session to that server under other
        // credentials. That connection is force-cancelled and Connect is retried once, and a
        // second failure falls through to the exception below.
        if (rc == ErrorSessionCredentialConflict)
        {
            WNetCancelConnection2(share, 0, force: true);
            rc = conn.Connect(credential);
        }
        if (rc != 0)
        {
            var msg = new Win32Exception(rc).Message;
            throw new Win32Exception(rc, $"Connessione SMB a {share} fallita (errore Windows {rc}: {msg})");
        }

        conn._connected = true;
        return conn;
    }

    private const int ResourceTypeDisk = 1;
    private const int ConnectTemporary = 4;
    private const int ErrorSessionCredentialConflict = 1219;

    private int Connect(DiskImageSmbCredential credential)
    {
        var resource = new NetResource
        {
            Scope = 0,
            Type = ResourceTypeDisk,
            DisplayType = 0,
            Usage = 0,
            LocalName = null,
            RemoteName = _remoteName,
            Comment = null,
            Provider = null
        };
        // The Win32 call takes the password before the user name. The temporary flag keeps the
        // connection from being remembered across logons.
        return WNetAddConnection2(ref resource, credential.Password, credential.UserName, ConnectTemporary);
    }

    public void Dispose()
    {
        if (!_connected) return;
        // With force false, Windows refuses to drop a connection that still has open files. The
        // return code is ignored.
        WNetCancelConnection2(_remoteName, 0, force: false);
        _connected = false;
    }

    private static string? GetShareRoot(string? path)
    {
        // Example: "\\nas\backup\img\pc1" splits into nas, backup, img and pc1 and yields
        // "\\nas\backup". "\\nas" alone, or any drive-letter path, returns null.
        if (string.IsNullOrWhiteSpace(path) || !path.StartsWith("\\\\", StringComparison.Ordinal))
            return null;
        var parts = path.TrimStart('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
            return null;
        return $"\\\\{parts[0]}\\{parts[1]}";
    }

    /// <summary>
    /// The field order and types mirror the Win32 NETRESOURCE structure, and Unicode marshalling
    /// matches the wide-character entry points.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NetResource
    {
        public int Scope;
        public int Type;
        public int DisplayType;
        public int Usage;
        public string? LocalName;
        public string? RemoteName;
        public string? Comment;
        public string? Provider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2(ref NetResource netResource, string? password, string? userName, int flags);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2(string? name, int flags, bool force);
}
