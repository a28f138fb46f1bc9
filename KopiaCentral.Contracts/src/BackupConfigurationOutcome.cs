/*
 * Outcomes of a backup configuration, with None as the zero value.
 */
namespace KopiaCentral.Contracts;

public enum BackupConfigurationOutcome
{
    None = 0,
    Success = 1,
    Warning = 2,
    Failed = 3,
}
