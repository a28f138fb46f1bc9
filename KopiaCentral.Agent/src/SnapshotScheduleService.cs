/*
 * Picks at most one scheduled job per call. A full-hash reread that is due comes first. Otherwise
 * the overdue source whose last complete snapshot is oldest gets a Kopia snapshot, recorded as
 * "recovery" and then followed by a queued cloud upload. An interlocked flag lets only one call
 * work at a time, and overlapping calls return at once.
 */
using KopiaCentral.Contracts;
using KopiaCentral.KopiaClient;

namespace KopiaCentral.Agent;

public sealed class SnapshotScheduleService(
    KopiaApiClient kopia,
    CloudArchiveUploadService cloudArchive,
    SnapshotTriggerStore triggers,
    FullHashSnapshotService fullHash,
    ILogger<SnapshotScheduleService> logger)
{
    /// <summary>
    /// 0 means idle and 1 means a call is in progress. It also keeps _lastRecoveryUtc from being
    /// touched by two calls at once.
    /// </summary>
    private int _running;
    /// <summary>
    /// Holds the time this service last triggered each path, passed to IsOverdue. It lives in
    /// memory only and is empty after a restart.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastRecoveryUtc = new(StringComparer.OrdinalIgnoreCase);

    public async Task TryRunScheduledAsync(IReadOnlyList<SourceStatusDto> sources, CancellationToken ct = default)
    {
        if (sources.Count == 0 || Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            return;

        try
        {
            // Nothing starts while any source is uploading or a full-hash run is active.
            if (sources.Any(s => s.Uploading) || fullHash.IsRunning)
                return;
            var now = DateTimeOffset.UtcNow;

            var full = sources.FirstOrDefault(s => fullHash.IsDue(s, now));
            if (full != null)
            {
                logger.LogInformation("Avvio rilettura completa file: {Path}", full.Path);
                await fullHash.RunAsync(full, ct);
                return;
            }

            var recovery = sources
                .Where(s => SourceScheduleHelpers.IsOverdue(s, now,
                    _lastRecoveryUtc.TryGetValue(s.Path, out var last) ? last : null))
                .OrderBy(s => s.LastCompleteSnapshotUtc ?? DateTimeOffset.MinValue)
                .FirstOrDefault();

            if (recovery == null)
                return;
            logger.LogInformation("Avvio snapshot schedulato: {Path}", recovery.Path);
            await TriggerAsync(recovery, ct);
        }
        catch (OperationCanceledException)
        {
            logger.LogInformation("Snapshot schedulato annullato");
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Snapshot schedulato non avviato");
        }
        finally
        {
            // The flag is reset in finally, so a failed or cancelled run does not block later
            // calls.
            Interlocked.Exchange(ref _running, 0);
        }
    }

    private async Task TriggerAsync(SourceStatusDto source, CancellationToken ct)
    {
        var requestedUtc = DateTimeOffset.UtcNow;
        // This time is kept even if the trigger below fails, while the trigger store entry is
        // removed.
        _lastRecoveryUtc[source.Path] = requestedUtc;
        triggers.Remember(source.Path, "recovery", requestedUtc);
        try
        {
            await kopia.TriggerSnapshotAsync(source.Path, source.UserName, source.Host, ct);
        }
        catch
        {
            triggers.Forget(source.Path, requestedUtc);
            throw;
        }
        // The upload is queued only after Kopia accepted the trigger, keyed by the same request
        // time.
        cloudArchive.QueueSourceUploadAfterSnapshot(source.Path, source.UserName, source.Host, requestedUtc);
    }
}
