namespace KopiaCentral.Contracts;

/// <summary>
/// Expected period of a scheduled source, measured from its last run: due once the period has
/// passed, late once it has passed by more than the tolerance (the PC was off or Kopia did not run).
/// </summary>
public sealed class BackupDelay
{
    private BackupDelay(DateTimeOffset lastRunUtc, TimeSpan period)
    {
        LastRunUtc = lastRunUtc;
        Period = period;
    }

    public DateTimeOffset LastRunUtc { get; }

    public TimeSpan Period { get; }

    public DateTimeOffset DueUtc => LastRunUtc + Period;

    public TimeSpan Tolerance => TimeSpan.FromTicks(Math.Max(TimeSpan.FromMinutes(15).Ticks, Period.Ticks / 4));

    public bool IsDue(DateTimeOffset nowUtc) => nowUtc >= DueUtc;

    public bool IsLate(DateTimeOffset nowUtc) => nowUtc > DueUtc + Tolerance;

    /// <summary>
    /// Null when the source has no schedule, is paused or has never run: nothing to be late for.
    /// The period is the interval, or one day for daily times, whichever is shorter.
    /// </summary>
    public static BackupDelay? ForSource(SourceStatusDto source, DateTimeOffset? lastRunUtc = null)
    {
        if (!SourceScheduleHelpers.HasSchedule(source) || source.Paused) return null;
        if ((lastRunUtc ?? source.LastCompleteSnapshotUtc) is not { } last) return null;

        var period = TimeSpan.FromDays(1);
        if (source.SnapshotIntervalSeconds is > 0 and var seconds &&
            (string.IsNullOrWhiteSpace(source.SnapshotScheduleTimes) || seconds < 86400))
            period = TimeSpan.FromSeconds(seconds);
        return new BackupDelay(last, period);
    }

    public static string FormatLate(BackupDelay delay, DateTimeOffset nowUtc)
    {
        var late = nowUtc - delay.DueUtc;
        var amount = late.TotalDays >= 1 ? $"{(int)late.TotalDays} g"
            : late.TotalHours >= 1 ? $"{(int)late.TotalHours} h"
            : $"{Math.Max(0, (int)late.TotalMinutes)} min";
        return $"In ritardo di {amount} (ultimo {KcTime.ShowShort(delay.LastRunUtc)})";
    }
}

public static partial class SourceScheduleHelpers
{
    /// <summary>True when the next run is estimated here rather than sent by the Agent.</summary>
    public static bool IsNextSnapshotEstimated(SourceStatusDto source) => source.NextSnapshotUtc is null;
}
