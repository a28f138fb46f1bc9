/*
 * Keeps, for each source path, the newest completion time seen among its complete snapshots, and
 * merges that time into outgoing source status objects. Observe only ever moves a stored time
 * forward, and ApplyTo combines it with the time the status already carries through
 * ScheduledRun.Latest. Both methods share one lock over the dictionary.
 */
using KopiaCentral.Contracts;
using KopiaCentral.KopiaClient;

namespace KopiaCentral.Agent;

/// <summary>Per-agent memoria di ultimo snapshot completo per path (non pilota lo stato scheda).</summary>
public sealed class CompleteSnapshotTracker
{
    private readonly Lock _gate = new();
    /// <summary>
    /// Path keys ignore case, so "C:\Data" and "c:\data" share one entry.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _byPath =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A snapshot counts as complete when Incomplete is null or blank, and its time is EndTime,
    /// falling back to StartTime. Max over nullable values returns null when nothing qualifies.
    /// </summary>
    public static DateTimeOffset? LastCompleteUtc(IEnumerable<KopiaSnapshotInfo> snapshots) =>
        snapshots
            .Where(s => string.IsNullOrWhiteSpace(s.Incomplete))
            .Select(s => s.EndTime ?? s.StartTime)
            .Where(t => t.HasValue)
            .Max();

    public void Observe(string path, IEnumerable<KopiaSnapshotInfo> snapshots)
    {
        var last = LastCompleteUtc(snapshots);
        if (last is null) return;
        lock (_gate)
        {
            if (!_byPath.TryGetValue(path, out var prev) || last.Value > prev)
                _byPath[path] = last.Value;
        }
    }

    public void ApplyTo(IEnumerable<SourceStatusDto> sources)
    {
        lock (_gate)
        {
            foreach (var s in sources)
            {
                if (_byPath.TryGetValue(s.Path, out var utc))
                    s.LastCompleteSnapshotUtc = ScheduledRun.Latest(s.LastCompleteSnapshotUtc, utc);
            }
        }
    }
}
