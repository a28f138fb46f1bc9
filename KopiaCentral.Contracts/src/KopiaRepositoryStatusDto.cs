/*
 * Holds repository status as plain settable properties, with no logic of its own.
 */
namespace KopiaCentral.Contracts;

public sealed class KopiaRepositoryStatusDto
{
    public bool PasswordConfigured { get; set; }
    /// <summary>
    /// Null leaves validity unknown, separate from the non-nullable PasswordConfigured flag.
    /// </summary>
    public bool? PasswordValid { get; set; }
    public string? ConfigFile { get; set; }
    public string? KopiaConfigFile { get; set; }
    public string? KopiaHostname { get; set; }
    public string? KopiaUsername { get; set; }
    public bool? KopiaUiRunning { get; set; }
}
