/*
 * Turns a source's snapshot schedule (a manual flag, an interval in seconds and comma-separated
 * clock times) into Italian display text, and turns the user's input back into values on the
 * SourceStatusDto. Intervals move between seconds and text through ParseIntervalInput,
 * FormatIntervalSeconds and IntervalSecondsToInput, and the spellings in StandardIntervalOptions
 * take precedence. The next snapshot time comes from NextSnapshotUtc when the DTO carries it;
 * otherwise it is estimated locally from the clock times and the interval. Lateness and due checks
 * go to BackupDelay, and while a source is late the planned time gives way to a recovery message.
 */
namespace KopiaCentral.Contracts;

public static partial class SourceScheduleHelpers
{
    /// <summary>
    /// BuildIntervalOptions matches a stored interval against these values by plain string equality
    /// with IntervalSecondsToInput output, e.g. 7200 seconds gives "2h" and 86400 gives "24h".
    /// </summary>
    public static readonly ScheduleIntervalOption[] StandardIntervalOptions =
    [
        new("15m", "Ogni 15 minuti"),
        new("30m", "Ogni 30 minuti"),
        new("1h", "Ogni ora"),
        new("2h", "Ogni 2 ore"),
        new("4h", "Ogni 4 ore"),
        new("6h", "Ogni 6 ore"),
        new("12h", "Ogni 12 ore"),
        new("24h", "Ogni 24 ore"),
        new("2d", "Ogni 2 giorni"),
        new("7d", "Ogni 7 giorni"),
    ];

    public const string DefaultDailyInterval = "24h";
    public const string OfflineLateNext = "PC offline: recupero alla riaccensione";

    /// <summary>
    /// Valore inviato all'Agent quando si svuota il campo: niente intervallo.
    /// </summary>
    public const string NoIntervalInput = "0";

    /// <param name="currentSeconds">Valore attuale da mostrarsi selezionato (null o 0 = nessuno).</param>
    public static IReadOnlyList<ScheduleIntervalOption> BuildIntervalOptions(long? currentSeconds)
    {
        // With nothing stored, or a non-positive value, no custom entry is needed and the standard
        // list is returned as is.
        if (currentSeconds is null or <= 0) return StandardIntervalOptions;
        var current = IntervalSecondsToInput(currentSeconds);
        // A custom entry is added only when the stored value has no standard spelling: 5400
        // seconds becomes "90m", which is not listed, so "Personalizzato (90m)" is placed first
        // and the select can still show the current value.
        if (StandardIntervalOptions.Any(o => o.Value == current)) return StandardIntervalOptions;
        return StandardIntervalOptions
            .Prepend(new ScheduleIntervalOption(current, $"Personalizzato ({FormatIntervalSeconds(currentSeconds.Value)})"))
            .ToArray();
    }

    /// <summary>Interval as sent to the Agent for the select element; empty = not set.</summary>
    public static string IntervalSecondsToSelectValue(long? seconds)
    {
        if (seconds is null or <= 0) return "";
        return IntervalSecondsToInput(seconds);
    }

    /// <summary>
    /// First listed time, or null if missing or not a valid clock.
    /// </summary>
    public static string? PrimaryScheduleTime(string? times)
    {
        if (string.IsNullOrWhiteSpace(times)) return null;
        // Only the first non-empty entry after trimming is considered, so " ,08:30, 20:00" looks
        // at "08:30". It is returned exactly as written, and only if KcTime.TryParseClock accepts
        // it.
        var first = times.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                         .FirstOrDefault();
        if (string.IsNullOrWhiteSpace(first)) return null;
        return KcTime.TryParseClock(first, out _) ? first : null;
    }

    /// <summary>
    /// The manual flag overrides everything else; otherwise a positive interval or any non-blank
    /// times counts as a schedule.
    /// </summary>
    public static bool HasSchedule(SourceStatusDto source)
        => !source.SnapshotScheduleManual &&
           ((source.SnapshotIntervalSeconds is > 0) ||
            !string.IsNullOrWhiteSpace(source.SnapshotScheduleTimes));

    public static string FormatSchedule(SourceStatusDto source)
    {
        // Manual sources show no interval, times or next time, even when those fields are set.
        if (source.SnapshotScheduleManual) return "manuale";

        var parts = new List<string>();
        // For example, 7200 seconds with "08:00,20:00" gives "ogni 2h · alle 08:00, 20:00",
        // followed by the next-time part when there is one.
        if (source.SnapshotIntervalSeconds is > 0)
            parts.Add($"ogni {FormatIntervalSeconds(source.SnapshotIntervalSeconds.Value)}");
        if (!string.IsNullOrWhiteSpace(source.SnapshotScheduleTimes))
            parts.Add($"alle {source.SnapshotScheduleTimes.Replace(",", ", ", StringComparison.Ordinal)}");
        // A source that BackupDelay reports as late right now gets no next time; a null delay
        // counts as not late.
        var next = (BackupDelay.ForSource(source)?.IsLate(DateTimeOffset.UtcNow) ?? false)
            ? null
            : FormatNextSnapshot(source);
        if (next is not null) parts.Add(next);

        return parts.Count > 0 ? string.Join(" · ", parts) : "";
    }

    /// <summary>
    /// Issue #35: quando si eseguirà il prossimo controllo COMPLETO (la rilettura di tutti i file,
    /// ogni N giorni). `(text, isOverdue)`; null se non applicabile (destinazione che non legge in
    /// profondità, o mai contattata).
    /// </summary>
    public static (string Text, bool IsOverdue)? FormatFullHash(SourceStatusDto source, DateTimeOffset nowUtc)
    {
        // Only NextFullHashUtc decides whether anything is shown; LastFullHashUtc by itself
        // produces nothing.
        if (source.NextFullHashUtc is not { } next) return null;
        var last = source.LastFullHashUtc is { } l ? "ultimo " + KcTime.ShowDate(l) : "mai eseguito";
        // The comparison is inclusive, so a next time equal to now already counts as overdue. The
        // overdue text always names the last run, while the on-time text adds "(mai eseguito)"
        // only when there was none.
        return next <= nowUtc
            ? ($"controllo completo in ritardo dal {KcTime.ShowDate(next)} ({last})", true)
            : ($"controllo completo {KcTime.ShowDate(next)}" +
               (source.LastFullHashUtc is null ? " (mai eseguito)" : ""), false);
    }

    public static DateTimeOffset? ResolveNextSnapshotUtc(SourceStatusDto source)
    {
        // A time carried by the DTO wins even for paused or unscheduled sources; only the local
        // estimate is gated on HasSchedule and Paused.
        if (source.NextSnapshotUtc is { } next) return next;
        if (!HasSchedule(source) || source.Paused) return null;

        return EstimateNextSnapshotUtc(source, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Issue #32: il PC è stato spento oltre la frequenza attesa → il prossimo sarà al risveglio.
    /// Il wire porta l'intervallo/la scadenza, così qui vale lo stesso calcolo dell'Agent. null
    /// se il backup non è in ritardo.
    /// </summary>
    public static string? DescribeLateNext(SourceStatusDto source, DateTimeOffset nowUtc)
    {
        // Comparing with "!= true" treats a null delay the same as not late.
        if (BackupDelay.ForSource(source)?.IsLate(nowUtc) != true) return null;
        // A future Kopia time is shown as the next one. A time already passed is shown as planned
        // but not started, with the recovery note. With no time at all, only the recovery note is
        // returned.
        return source.NextSnapshotUtc is { } next
            ? next > nowUtc
                ? $"Kopia: prossimo {KcTime.ShowShort(next)}"
                : $"Kopia: previsto {KcTime.ShowShort(next)}, non partito · recupero dell'Agent appena possibile"
            : "recupero dell'Agent appena possibile";
    }

    public static string DescribeNextCell(SourceStatusDto source, DateTimeOffset nowUtc)
    {
        var late = BackupDelay.ForSource(source);
        // A late cell has two lines: the lateness text from BackupDelay.FormatLate, then the
        // recovery text.
        if (late?.IsLate(nowUtc) == true)
            return BackupDelay.FormatLate(late, nowUtc) + "\n" + DescribeLateNext(source, nowUtc);

        var next = ResolveNextSnapshotUtc(source);
        // " ~" marks a time that IsNextSnapshotEstimated reports as estimated; "—" means no time
        // could be resolved.
        return next is not null
            ? KcTime.Show(next.Value) + (IsNextSnapshotEstimated(source) ? " ~" : "")
            : "—";
    }

    public static bool IsOverdue(
        SourceStatusDto source,
        DateTimeOffset nowUtc,
        DateTimeOffset? lastRecoveryUtc)
    {
        // Manual, unscheduled, paused and uploading sources are never overdue.
        if (!HasSchedule(source) || source.Paused || source.Uploading) return false;
        var lastScheduled = ScheduledRun.Latest(source.LastCompleteSnapshotUtc, lastRecoveryUtc);
        // A scheduled source with no reference run from ScheduledRun.Latest counts as overdue
        // straight away; below, a null delay counts as not overdue.
        if (lastScheduled is null) return true;
        return BackupDelay.ForSource(source, lastScheduled)?.IsDue(nowUtc) ?? false;
    }

    public static string? FormatNextSnapshot(SourceStatusDto source, string prefix = "prossimo")
    {
        if (ResolveNextSnapshotUtc(source) is not { } next) return null;
        var clock = KcTime.Show(next);
        // An estimated time puts "~" between the prefix and the clock, for example "prossimo ~"
        // followed by the KcTime.Show text.
        return IsNextSnapshotEstimated(source) ? $"{prefix} ~{clock}" : $"{prefix} {clock}";
    }

    private static DateTimeOffset? EstimateNextSnapshotUtc(SourceStatusDto source, DateTimeOffset nowUtc)
    {
        // The result is the earliest candidate, taken across every parsed clock time and the
        // interval.
        DateTimeOffset? earliest = null;
        foreach (var clock in KcTime.ParseClocks(source.SnapshotScheduleTimes))
        {
            var at = KcTime.NextLocalClock(nowUtc, clock);
            if (earliest is null || at < earliest) earliest = at;
        }

        if (source.SnapshotIntervalSeconds is > 0)
        {
            var interval = TimeSpan.FromSeconds(source.SnapshotIntervalSeconds.Value);
            // The interval is stepped from the last complete snapshot, or from now when there is
            // none, until the time is strictly after now. Last run 10:00, interval 1h and now
            // 12:30 step through 11:00 and 12:00 to 13:00. With no last run the result is now plus
            // one interval.
            var anchor = source.LastCompleteSnapshotUtc ?? nowUtc;
            var at = anchor;
            while (at <= nowUtc) at = at.Add(interval);
            if (earliest is null || at < earliest) earliest = at;
        }

        // The result is null when no clock time parses and there is no positive interval.
        return earliest;
    }

    public static string FormatIntervalSeconds(long seconds)
    {
        // The largest unit that divides evenly is used: 86400 gives "1d", 90000 gives "25h" and 45
        // gives "45s".
        if (seconds <= 0) return "—";
        if (seconds % 86400 == 0) return $"{seconds / 86400}d";
        if (seconds % 3600 == 0) return $"{seconds / 3600}h";
        if (seconds % 60 == 0) return $"{seconds / 60}m";
        return $"{seconds}s";
    }

    public static string IntervalSecondsToInput(long? seconds)
    {
        // Each standard value is parsed on every call; a value with no standard match falls back
        // to FormatIntervalSeconds, so 5400 gives "90m".
        if (seconds is null or <= 0) return "";
        // A standard interval keeps its listed spelling, so 86400 gives "24h" rather than "1d".
        return StandardIntervalOptions.FirstOrDefault(o => ParseIntervalInput(o.Value) == seconds)?.Value
               ?? FormatIntervalSeconds(seconds.Value);
    }

    public static string TimesToInput(string? times)
        => string.IsNullOrWhiteSpace(times) ? "" : times.Trim();

    public static void ApplyScheduleInput(SourceStatusDto source, string? interval, string? time)
    {
        // The manual flag is cleared even when both inputs are blank.
        source.SnapshotScheduleManual = false;

        // A blank field leaves the stored value unchanged, so clearing needs an explicit value
        // such as NoIntervalInput, which parses to 0. An unparseable interval throws after the
        // manual flag is cleared and before the times are applied.
        if (!string.IsNullOrWhiteSpace(interval))
            source.SnapshotIntervalSeconds = ParseIntervalInput(interval.Trim());

        if (!string.IsNullOrWhiteSpace(time))
            source.SnapshotScheduleTimes = time.Trim();
    }

    public static long ParseIntervalInput(string value)
    {
        // Input is trimmed and lower-cased, so "2H" parses as 7200. A bare number means seconds,
        // and "-5m" is accepted as -300. An unknown suffix such as "1w" reaches the throw.
        value = value.Trim().ToLowerInvariant();
        if (long.TryParse(value, out var raw)) return raw;
        if (value.EndsWith('s') && long.TryParse(value[..^1], out raw)) return raw;
        if (value.EndsWith('m') && long.TryParse(value[..^1], out var minutes)) return minutes * 60;
        if (value.EndsWith('h') && long.TryParse(value[..^1], out var hours)) return hours * 3600;
        if (value.EndsWith('d') && long.TryParse(value[..^1], out var days)) return days * 86400;
        throw new InvalidOperationException($"Interval non valido: {value}");
    }

    public sealed record ScheduleIntervalOption(string Value, string Label);
}
