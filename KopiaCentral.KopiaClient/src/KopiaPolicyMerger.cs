/*
 * Merges a partial policy-change payload into a Kopia policy, and maps a policy back onto a source
 * status object. Merge only overwrites what the payload supplies: null retention counts, an empty
 * ignore list and blank strings leave existing values alone, and each sub-policy is created on
 * demand. ApplyToSource and ApplySchedulingToSource run the other way, copying scheduling, ignore
 * rules and two retention counts into the DTO.
 */
using KopiaCentral.Contracts;

namespace KopiaCentral.KopiaClient;

public static class KopiaPolicyMerger
{
    public static KopiaPolicy Merge(KopiaPolicy? existing, SetPolicyPayload payload)
    {
        // With no existing policy a fresh one is built; otherwise the passed instance is changed
        // in place and returned.
        var p = existing ?? new KopiaPolicy();

        if (payload.KeepLatest is not null ||
            payload.KeepHourly is not null ||
            payload.KeepDaily is not null ||
            payload.KeepWeekly is not null ||
            payload.KeepMonthly is not null ||
            payload.KeepAnnual is not null)
        {
            // Retention is created only when at least one count is given, so a payload without
            // counts adds no empty retention block.
            p.Retention ??= new KopiaRetentionPolicy();
            if (payload.KeepLatest is not null) p.Retention.KeepLatest = payload.KeepLatest;
            if (payload.KeepHourly is not null) p.Retention.KeepHourly = payload.KeepHourly;
            if (payload.KeepDaily is not null) p.Retention.KeepDaily = payload.KeepDaily;
            if (payload.KeepWeekly is not null) p.Retention.KeepWeekly = payload.KeepWeekly;
            if (payload.KeepMonthly is not null) p.Retention.KeepMonthly = payload.KeepMonthly;
            if (payload.KeepAnnual is not null) p.Retention.KeepAnnual = payload.KeepAnnual;
        }

        // A null or empty list leaves existing ignore rules untouched, while a non-empty list
        // replaces them entirely rather than appending.
        if (payload.IgnoreRules is { Count: > 0 })
        {
            p.Files ??= new KopiaFilesPolicy();
            p.Files.Ignore = payload.IgnoreRules;
        }

        if (!string.IsNullOrWhiteSpace(payload.Compression))
        {
            p.Compression ??= new KopiaCompressionPolicy();
            p.Compression.CompressorName = payload.Compression.Trim();
        }

        if (!string.IsNullOrWhiteSpace(payload.SnapshotInterval) || !string.IsNullOrWhiteSpace(payload.SnapshotTime))
        {
            p.Scheduling ??= new KopiaSchedulingPolicy();
            // Supplying an interval or a time switches the policy to automatic scheduling and
            // turns on running missed snapshots, whatever these flags were before.
            p.Scheduling.Manual = false;
            p.Scheduling.RunMissed = true;
            if (!string.IsNullOrWhiteSpace(payload.SnapshotInterval))
                p.Scheduling.IntervalSeconds = SourceScheduleHelpers.ParseIntervalInput(payload.SnapshotInterval);
            if (!string.IsNullOrWhiteSpace(payload.SnapshotTime))
            {
                var times = ParseTimes(payload.SnapshotTime);
                p.Scheduling.TimeOfDay = times;
                p.Scheduling.TimesOfDay = times;
            }
        }

        return p;
    }

    public static void ApplyToSource(SourceStatusDto source, KopiaPolicy? policy)
    {
        // Runs even for a null policy, which clears the source's schedule fields.
        ApplySchedulingToSource(source, policy?.Scheduling);
        if (policy?.Files?.Ignore is { Count: > 0 })
            source.IgnoreRules = policy.Files.Ignore;
        var r = policy?.Retention;
        if (r is not null)
        {
            // Only the latest and daily counts are mapped; the other retention counts are not
            // copied onto the source.
            if (r.KeepLatest.HasValue) source.KeepLatest = r.KeepLatest;
            if (r.KeepDaily.HasValue) source.KeepDaily = r.KeepDaily;
        }
    }

    public static void ApplySchedulingToSource(SourceStatusDto source, KopiaSchedulingPolicy? scheduling)
    {
        if (scheduling is null)
        {
            source.SnapshotScheduleManual = false;
            source.SnapshotIntervalSeconds = null;
            source.SnapshotScheduleTimes = null;
            return;
        }
        source.SnapshotScheduleManual = scheduling.Manual ?? false;
        // A non-positive interval is reported as null.
        source.SnapshotIntervalSeconds =
            scheduling.IntervalSeconds > 0 ? scheduling.IntervalSeconds : null;
        var times = FormatTimeOfDay(scheduling.TimeOfDay);
        // Falls back to TimesOfDay when TimeOfDay is missing or empty.
        if (string.IsNullOrWhiteSpace(times))
            times = FormatTimeOfDay(scheduling.TimesOfDay);
        source.SnapshotScheduleTimes = times;
    }

    public static string FormatTimeOfDay(IReadOnlyList<KopiaTimeOfDay>? times)
    {
        if (times is null || times.Count == 0) return "";
        // For example, hours 8 and 20 with minutes 5 and 30 give "08:05,20:30".
        return string.Join(",", times.Select(t => $"{t.Hour:D2}:{t.Min:D2}"));
    }

    public static long? ParseIntervalSeconds(string? value) => SourceScheduleHelpers.ParseIntervalInput(value);

    private static List<KopiaTimeOfDay> ParseTimes(string value)
    {
        var list = new List<KopiaTimeOfDay>();
        // Entries are trimmed and blank ones dropped, so "08:00, ,20:30" yields two times. Any
        // entry that KcTime.TryParseClock rejects aborts the whole parse with an
        // InvalidOperationException.
        foreach (var part in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!KcTime.TryParseClock(part, out var ts))
                throw new InvalidOperationException($"Orario non valido: {part}");
            list.Add(new KopiaTimeOfDay { Hour = ts.Hours, Min = ts.Minutes });
        }
        return list;
    }
}
