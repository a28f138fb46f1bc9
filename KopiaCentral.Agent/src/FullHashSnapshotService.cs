/*
 * Runs a full re-read snapshot of a source on an interval set from the hub, and reports each
 * source's schedule and outcome. IsDue decides from the stored state whether a source is due.
 * RunAsync records an attempt, tags the trigger in the trigger store and starts the snapshot
 * through the Kopia API. It then polls until a new snapshot ends and stores the success or the
 * error. The single active run is tracked in _runningPath, which IsRunning, IsDue and the job
 * statuses read; NextDueUtc turns the stored times into the next due moment.
 */
using KopiaCentral.Contracts;
using KopiaCentral.KopiaClient;

namespace KopiaCentral.Agent;

/// <summary>
/// Full re-read snapshot of each source every N days, switched and timed by the hub. The run goes
/// through the Kopia server, recorded in SnapshotTriggerStore as "full-hash", and waits for the
/// snapshot to finish to record its outcome.
/// </summary>
public sealed class FullHashSnapshotService(
    KopiaApiClient kopia,
    SnapshotTriggerStore triggers,
    FullHashSnapshotStore store,
    ILogger<FullHashSnapshotService> logger)
{
    /// <summary>
    /// Gives the retry delay after a failed or unfinished attempt, the spacing between polls, and
    /// the longest wait before giving up.
    /// </summary>
    private static readonly TimeSpan RetryAfterFailure = TimeSpan.FromHours(6);
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan MaxWait = TimeSpan.FromHours(24);

    /// <summary>
    /// Path of the source being re-read, or null when idle. It is volatile so that other threads
    /// see the writes made by RunAsync.
    /// </summary>
    private volatile string? _runningPath;

    public bool IsRunning => _runningPath is not null;

    /// <summary>Hub settings from the heartbeat response; null leaves a value unchanged.</summary>
    public void Configure(bool? enabled, int? intervalDays)
    {
        if (enabled is null && intervalDays is null)
            return;
        store.Update(state =>
        {
            if (enabled is { } on)
            {
                // EnabledSinceUtc moves only on an off-to-on switch, so repeated heartbeats with
                // enabled true do not push the first due time back. Interval values of zero or
                // less are ignored.
                if (on && !state.Enabled)
                    state.EnabledSinceUtc = DateTimeOffset.UtcNow;
                state.Enabled = on;
            }
            if (intervalDays is > 0)
                state.IntervalDays = intervalDays.Value;
        });
    }

    public bool IsDue(SourceStatusDto source, DateTimeOffset nowUtc)
        => !IsRunning && !source.Paused && !string.IsNullOrWhiteSpace(source.Path)
           && NextDueUtc(source.Path, store.Read()) is { } next && next <= nowUtc;

    public async Task RunAsync(SourceStatusDto source, CancellationToken ct)
    {
        var path = source.Path;
        _runningPath = path;
        var requestedUtc = DateTimeOffset.UtcNow;
        try
        {
            // The attempt is stored before triggering, so a failure still delays the next try by
            // six hours.
            store.Update(state => Entry(state, path).LastAttemptUtc = requestedUtc);
            // Snapshots that exist before the trigger are not the re-read's own.
            var earlier = (await kopia.ListSnapshotsAsync(path, source.UserName, source.Host, all: true, ct))
                .Select(s => s.Id).ToHashSet();
            // The trigger is remembered before the call so the resulting snapshot can be
            // recognized as a full-hash one. It is forgotten if the trigger request fails.
            triggers.Remember(path, SnapshotTriggerKinds.FullHash, requestedUtc);
            try
            {
                await kopia.TriggerSnapshotAsync(path, source.UserName, source.Host, ct);
            }
            catch
            {
                triggers.Forget(path, requestedUtc);
                throw;
            }

            var until = requestedUtc + MaxWait;
            while (DateTimeOffset.UtcNow < until)
            {
                await Task.Delay(PollInterval, ct);
                var snapshots = await kopia.ListSnapshotsAsync(path, source.UserName, source.Host, all: true, ct);
                // The outcome is the earliest new, finished snapshot that started no more than one
                // minute before the request.
                var done = snapshots
                    .Where(s => !earlier.Contains(s.Id) && s.StartTime >= requestedUtc - TimeSpan.FromMinutes(1) && s.EndTime is not null)
                    .OrderBy(s => s.StartTime)
                    .FirstOrDefault();
                if (done is null)
                    continue;

                // A failed or cancelled snapshot records its incomplete reason and leaves
                // LastSuccessUtc unchanged. The source is then retried six hours after the
                // attempt.
                var failed = KopiaSnapshotHelpers.IsIncompleteFailure(done.Incomplete) || KopiaSnapshotHelpers.IsCancelled(done.Incomplete);
                store.Update(state =>
                {
                    var entry = Entry(state, path);
                    if (failed)
                    {
                        entry.Error = done.Incomplete;
                    }
                    else
                    {
                        entry.LastSuccessUtc = done.EndTime;
                        entry.Error = null;
                    }
                });
                logger.LogInformation("Rilettura completa {Path}: {Outcome}", path, failed ? done.Incomplete : "completata");
                return;
            }

            store.Update(state => Entry(state, path).Error = "Snapshot di rilettura completa non concluso entro 24 ore");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation propagates without being recorded; any other error is stored for the
            // source and logged.
            store.Update(state => Entry(state, path).Error = ex.Message);
            logger.LogWarning(ex, "Rilettura completa {Path} non riuscita", path);
        }
        finally
        {
            _runningPath = null;
        }
    }

    public void ApplyTo(SourceStatusDto source)
    {
        var state = store.Read();
        var entry = state.Sources.GetValueOrDefault(source.Path);
        source.LastFullHashUtc = entry?.LastSuccessUtc;
        source.LastFullHashAttemptUtc = entry?.LastAttemptUtc;
        source.FullHashError = entry?.Error;
        source.NextFullHashUtc = NextDueUtc(source.Path, state);
    }

    /// <summary>One job per source the agent has now.</summary>
    public List<FullHashJobStatusDto> GetJobStatuses(IEnumerable<SourceStatusDto> sources)
    {
        var state = store.Read();
        // Paths are deduplicated ignoring case and then sorted. Running compares each path to the
        // active one ignoring case.
        return sources.Select(s => s.Path).Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .Select(path =>
            {
                var entry = state.Sources.GetValueOrDefault(path);
                return new FullHashJobStatusDto
                {
                    Path = path,
                    Running = string.Equals(_runningPath, path, StringComparison.OrdinalIgnoreCase),
                    LastFullHashUtc = entry?.LastSuccessUtc,
                    LastAttemptUtc = entry?.LastAttemptUtc,
                    NextFullHashUtc = NextDueUtc(path, state),
                    Error = entry?.Error,
                };
            })
            .ToList();
    }

    /// <summary>
    /// Null when disabled. Interval days after the last success; a source never re-read is due
    /// from the moment the hub switched the job on; a failed attempt is retried after six hours.
    /// </summary>
    private static DateTimeOffset? NextDueUtc(string path, FullHashState state)
    {
        if (!state.Enabled)
            return null;
        var entry = state.Sources.GetValueOrDefault(path);
        // With an interval of 7 days, a success on day 1 gives day 8, and an interval below 1
        // counts as 1. With no success, the time the hub switched the job on is used.
        var next = entry?.LastSuccessUtc?.AddDays(Math.Max(1, state.IntervalDays)) ?? state.EnabledSinceUtc;
        // An attempt later than the last success means that attempt failed or never finished, and
        // the later of the two times wins. For example, an attempt at 10:00 on day 8 moves the due
        // time to 16:00.
        if (entry?.LastAttemptUtc is { } attempt && (entry.LastSuccessUtc is null || attempt > entry.LastSuccessUtc))
            next = ScheduledRun.Latest(next, attempt + RetryAfterFailure)!.Value;
        return next;
    }

    private static FullHashSourceState Entry(FullHashState state, string path)
    {
        // A source seen for the first time gets a new entry added to the state passed in.
        if (!state.Sources.TryGetValue(path, out var entry))
            state.Sources[path] = entry = new FullHashSourceState();
        return entry;
    }
}
