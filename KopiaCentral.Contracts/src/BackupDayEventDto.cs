/*
 * Carries one journal entry of a backup day: timing, category, kind, outcome, state, failed-file
 * count and display text.
 */
namespace KopiaCentral.Contracts;

/// <summary>One entry of the day journal built by DailyBackupEvents.</summary>
public sealed class BackupDayEventDto
{
    public DateOnly Day { get; set; }

    public DateTimeOffset? AtUtc { get; set; }

    /// <summary>
    /// Defaults to an empty string, never null.
    /// </summary>
    public string Category { get; set; } = "";

    public BackupDayEventKind Kind { get; set; }

    public DateTimeOffset? StartedUtc { get; set; }

    public DateTimeOffset? FinishedUtc { get; set; }

    public DayBackupOutcome Outcome { get; set; }

    public string? State { get; set; }

    public string? Message { get; set; }

    public int FailedFileCount { get; set; }

    public string Text { get; set; } = "";
}
