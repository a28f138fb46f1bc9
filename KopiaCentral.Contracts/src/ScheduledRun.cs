namespace KopiaCentral.Contracts;

/// <summary>Shared scheduling rule for a source's periodic snapshot.</summary>
public static class ScheduledRun
{
    /// <summary>
    /// Instant <paramref name="everyDays"/> days (at least one) after <paramref name="lastSuccessUtc"/>'s local
    /// calendar day, at <paramref name="scheduleTime"/> (Rome wall clock).
    /// </summary>
    public static DateTimeOffset? DueUtc(string? scheduleTime, int everyDays, DateTimeOffset? lastSuccessUtc)
    {
        if (lastSuccessUtc is not { } last || !KcTime.TryParseClock(scheduleTime, out var clock))
            return null;
        // Counts from the local calendar day of the last success, not its time of day. A success
        // at 23:50 with everyDays 1 and clock 02:00 gives 02:00 the next day. Values of 0 or below
        // act as 1.
        var nextDay = KcTime.ToLocal(last).Date.AddDays(Math.Max(1, everyDays));
        return KcTime.FromLocal(nextDay + clock);
    }

    /// <summary>
    /// Next instant the orchestrator should wake for this source, or <c>null</c> when the schedule
    /// time is missing or invalid.
    /// </summary>
    public static DateTimeOffset? NextUtc(
        string? scheduleTime,
        int everyDays,
        DateTimeOffset? lastSuccessUtc,
        DateTimeOffset? lastAttemptUtc,
        DateTimeOffset nowUtc)
    {
        if (!KcTime.TryParseClock(scheduleTime, out var clock))
            return null;
        var nowLocal = KcTime.ToLocal(nowUtc).DateTime;
        var due = DueUtc(scheduleTime, everyDays, lastSuccessUtc);
        // With no success yet, the target is today's slot.
        var targetDayLocal = due is { } dueUtc ? KcTime.ToLocal(dueUtc).DateTime : nowLocal.Date + clock;
        if (targetDayLocal > nowLocal)
            return KcTime.FromLocal(targetDayLocal);
        // At or past the target: due at the latest passed slot unless an attempt was already made since then.
        var todayTarget = nowLocal.Date + clock;
        // Moves to the most recent slot at or before now.
        if (todayTarget > nowLocal)
            todayTarget = todayTarget.AddDays(-1);
        // The slot is never earlier than the computed due time.
        if (todayTarget < targetDayLocal)
            todayTarget = targetDayLocal;
        // If an attempt was already made at or after that slot, wait for the next slot rather than
        // retrying on every check.
        if (lastAttemptUtc is { } attempt && KcTime.ToLocal(attempt).DateTime >= todayTarget)
        {
            var tomorrow = nowLocal.Date + clock;
            if (tomorrow <= nowLocal)
                tomorrow = tomorrow.AddDays(1);
            return KcTime.FromLocal(tomorrow);
        }

        return KcTime.FromLocal(todayTarget);
    }

    /// <summary>Whether the orchestrator should be trying right now.</summary>
    public static bool IsDue(
        string? scheduleTime,
        int everyDays,
        DateTimeOffset? lastSuccessUtc,
        DateTimeOffset? lastAttemptUtc,
        DateTimeOffset nowUtc)
    {
        var next = NextUtc(scheduleTime, everyDays, lastSuccessUtc, lastAttemptUtc, nowUtc);
        // A missing or invalid schedule time is never due.
        return next is { } utc && utc <= nowUtc;
    }

    /// <summary>Later of two optional instants (<c>null</c> treated as the minimum).</summary>
    public static DateTimeOffset? Latest(DateTimeOffset? a, DateTimeOffset? b) =>
        a is null ? b : b is null ? a : a > b ? a : b;
}
