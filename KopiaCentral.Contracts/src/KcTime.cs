/*
 * Converts UTC instants to and from one fixed wall-clock zone, then formats, parses and schedules
 * times in that zone. ToLocal and FromLocal are the two conversions the rest builds on. Every Show
 * variant goes through Format, which converts with ToLocal before formatting. NextLocalClock and
 * LocalDayStartUtc build a local wall-clock value and map it back to UTC through FromLocal. Clock
 * strings such as "7:05" or "7.05" are checked by TryParseClock, which ParseClocks and
 * TryNormalizeClocks apply to each comma-separated entry.
 */
using System.Globalization;
using System.Linq;

namespace KopiaCentral.Contracts;

/// <summary>
/// UI and schedule times: fixed Central European (CET/CEST), falling back to the host OS zone only when unavailable.
/// Storage stays UTC; logs may use ToLocal for the same wall clock.
/// </summary>
public static class KcTime
{
    public const string ZoneId = "Europe/Rome";

    /// <summary>
    /// Resolved once, on first use of the class. If the host has neither zone id, every conversion
    /// follows the host's local zone for the rest of the process.
    /// </summary>
    public static TimeZoneInfo Zone { get; } = ResolveZone();

    private static TimeZoneInfo ResolveZone()
    {
        if (TimeZoneInfo.TryFindSystemTimeZoneById(ZoneId, out var tz))
            return tz;
        if (TimeZoneInfo.TryFindSystemTimeZoneById("W. Europe Standard Time", out tz))
            return tz;
        return TimeZoneInfo.Local;
    }

    public static DateTimeOffset ToLocal(DateTimeOffset utc) =>
        TimeZoneInfo.ConvertTime(utc, Zone);

    /// <summary>
    /// Takes the local date, which can differ from the UTC date: at a UTC+2 offset, 23:30 UTC falls
    /// on the following local day.
    /// </summary>
    public static DateOnly LocalDay(DateTimeOffset utc) =>
        DateOnly.FromDateTime(ToLocal(utc).DateTime);

    /// <summary>Interpret wall clock as Europe/Rome (2:00 = 2:00 Rome, not the host zone).</summary>
    public static DateTimeOffset FromLocal(DateTime wallClock)
    {
        // Unspecified kind makes GetUtcOffset read the value as a time in Zone. The DateTimeOffset
        // constructor would also reject a Utc or host-Local kind paired with a different offset.
        var u = DateTime.SpecifyKind(wallClock, DateTimeKind.Unspecified);
        // An ambiguous autumn time is read as standard time, so the repeated hour maps to its
        // later UTC instant.
        var offset = Zone.GetUtcOffset(u);
        return new DateTimeOffset(u, offset).ToUniversalTime();
    }

    /// <summary>
    /// Local midnight as UTC, e.g. at a +02:00 offset this is 22:00 UTC on the previous calendar
    /// day.
    /// </summary>
    public static DateTimeOffset LocalDayStartUtc(DateOnly day) =>
        FromLocal(day.ToDateTime(TimeOnly.MinValue));

    /// <summary>Next Rome wall-clock occurrence of <paramref name="clock"/> strictly after <paramref name="afterUtc"/>.</summary>
    public static DateTimeOffset NextLocalClock(DateTimeOffset afterUtc, TimeSpan clock)
    {
        var local = ToLocal(afterUtc).DateTime;
        var candidate = local.Date + clock;
        // "<=" keeps the result strictly after afterUtc. At local 14:00, a 14:00 clock moves to
        // tomorrow, while a 15:00 clock stays today.
        if (candidate <= local)
            candidate = candidate.AddDays(1);
        return FromLocal(candidate);
    }

    public static bool TryParseClock(string? value, out TimeSpan clock)
    {
        clock = default;
        if (string.IsNullOrWhiteSpace(value))
            return false;
        // Both ':' and '.' separate hours from minutes. Seconds or any third part fail the
        // two-part check below.
        var parts = value.Trim().Split(':', '.');
        // NumberStyles.None accepts digits only, with no sign or inner spaces. Single digits pass,
        // so "7.5" yields 07:05.
        if (parts.Length != 2
            || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var h)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var m)
            || h is < 0 or > 23 || m is < 0 or > 59)
        {
            return false;
        }

        clock = new TimeSpan(h, m, 0);
        return true;
    }

    public static IEnumerable<TimeSpan> ParseClocks(string? csv)
    {
        if (string.IsNullOrWhiteSpace(csv))
            yield break;
        // Invalid or empty entries are skipped silently, unlike TryNormalizeClocks, which rejects
        // the whole string. The sequence is evaluated lazily.
        foreach (var part in csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (TryParseClock(part, out var clock))
                yield return clock;
        }
    }

    /// <summary>
    /// Fails on the first bad entry, returning it in invalid and leaving normalized empty. Null or
    /// blank input succeeds with an empty result. Order and duplicates are kept, e.g. "7.5, 14:30"
    /// becomes "07:05,14:30".
    /// </summary>
    public static bool TryNormalizeClocks(string? csv, out string normalized, out string? invalid)
    {
        var clocks = new List<string>();
        invalid = null;
        foreach (var part in (csv ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!TryParseClock(part, out var clock))
            {
                invalid = part;
                normalized = "";
                return false;
            }

            clocks.Add($"{clock.Hours:00}:{clock.Minutes:00}");
        }

        normalized = string.Join(",", clocks);
        return true;
    }

    public static string Show(DateTimeOffset utc) =>
        Format(utc, "dd/MM/yyyy HH:mm");

    public static string? Show(DateTimeOffset? utc) => utc is null ? null : Show(utc.Value);

    public static string ShowDate(DateTimeOffset utc) => Format(utc, "dd/MM/yyyy");

    /// <summary>
    /// No conversion here: the day is taken as already local.
    /// </summary>
    public static string ShowDate(DateOnly day) => day.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    public static string ShowShort(DateTimeOffset utc) => Format(utc, "dd/MM HH:mm");

    public static string ShowTime(DateTimeOffset utc) => Format(utc, "HH:mm");

    /// <summary>Date and time with seconds, e.g. maintenance last completed.</summary>
    public static string ShowSeconds(DateTimeOffset utc) =>
        Format(utc, "dd/MM/yyyy HH:mm:ss");

    public static string Clock(DateTimeOffset utc) => Format(utc, "HH:mm:ss");

    /// <summary>
    /// "zzz" prints the zone offset, such as +01:00 or +02:00.
    /// </summary>
    public static string LogStamp(DateTimeOffset utc) =>
        Format(utc, "yyyy-MM-dd HH:mm:ss zzz");

    /// <summary>
    /// The invariant culture fixes the separators and digits whatever the host culture is.
    /// </summary>
    private static string Format(DateTimeOffset utc, string pattern) =>
        ToLocal(utc).ToString(pattern, CultureInfo.InvariantCulture);
}
