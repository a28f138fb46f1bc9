namespace KopiaCentral.Contracts;

/// <summary>
/// Unlike BackupConfigurationOutcome, Warning is 3 and Failed 4 here; don't map between them by
/// number.
/// </summary>
public enum DayBackupOutcome
{
    None = 0,
    Success = 1,
    InProgress = 2,
    /// <summary>Same value as InProgress, under the name BackupHistoryBuilder uses.</summary>
    Running = InProgress,
    Warning = 3,
    Failed = 4,
}
