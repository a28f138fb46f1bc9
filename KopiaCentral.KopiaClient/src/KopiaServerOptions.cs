/*
 * Holds settings for reaching and running the Kopia server, with defaults pointing at a loopback
 * address on port 51515.
 */
namespace KopiaCentral.KopiaClient;

public sealed class KopiaServerOptions
{
    public const string SectionName = "Kopia";

    /// <summary>
    /// Used only when KopiaEndpointStore has no saved URL.
    /// </summary>
    public string BaseUrl { get; set; } = "https://127.0.0.1:51515";

    public bool AutoDiscoverPort { get; set; } = true;
    public bool FixedPortMode { get; set; } = true;
    public string ControlUsername { get; set; } = "server-control";
    public string ControlPassword { get; set; } = "CHANGE_ME";
    public string UiUsername { get; set; } = "kopia";
    public string UiPassword { get; set; } = "CHANGE_ME";

    public string ServerAddress { get; set; } = "127.0.0.1:51515";
    /// <summary>
    /// Compared, with colons ignored, against the SHA-256 hex hash of the server certificate.
    /// </summary>
    public string? ServerCertFingerprint { get; set; }
    public string? KopiaExecutablePath { get; set; }
    public bool AutoStartServer { get; set; }
    public string? ConfigFile { get; set; }
    public string? RepositoryPassword { get; set; }
}
