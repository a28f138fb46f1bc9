/*
 * Builds the status record for one Kopia source: identity, last-snapshot times, size, upload and
 * pause flags, and the trigger description come from the source. Then the effective policy read
 * from the Kopia API is applied, and the schedule store runs last.
 */
using Microsoft.Extensions.Logging;
using KopiaCentral.Contracts;
using KopiaCentral.KopiaClient;

namespace KopiaCentral.Agent;

internal static class SourcePolicyEnricher
{
    public static async Task<SourceStatusDto> BuildAsync(
        KopiaSource kopiaSource,
        KopiaApiClient kopia,
        SourceScheduleStore schedules,
        SnapshotTriggerStore triggers,
        ILogger logger,
        CancellationToken ct)
    {
        // A missing source yields an empty path, which later skips the policy lookup.
        var path = kopiaSource.Source?.Path ?? "";
        var snapshot = kopiaSource.LastSnapshot;

        var dto = new SourceStatusDto
        {
            Path = path,
            UserName = kopiaSource.Source?.UserName,
            Host = kopiaSource.Source?.Host,
            Status = kopiaSource.Status,
            LastSnapshotUtc = snapshot?.EndTime ?? snapshot?.StartTime,
            LastCompleteSnapshotUtc = snapshot is { Incomplete: null or "" } ? snapshot.EndTime ?? snapshot.StartTime : null,
            NextSnapshotUtc = kopiaSource.NextSnapshotTime,
            Uploading = BackupHistoryBuilder.IsSourceUploading(kopiaSource),
            Paused = string.Equals(kopiaSource.Status, "paused", StringComparison.OrdinalIgnoreCase),
            LastError = KopiaSnapshotHelpers.NormalizeSourceLastError(snapshot?.Incomplete),
            LastSizeBytes = snapshot?.SizeBytes is > 0 ? snapshot.SizeBytes :
                snapshot?.RootEntry?.Summary?.Size,
            LastSnapshotTriggeredBy = triggers.Describe(path, snapshot?.StartTime)
        };

        if (!string.IsNullOrWhiteSpace(path))
        {
            try
            {
                var policy = await kopia.GetEffectivePolicyAsync(path, dto.UserName, dto.Host, ct);
                KopiaPolicyMerger.ApplyToSource(dto, policy);
            }
            catch (Exception ex)
            {
                // A policy read failure is logged only at debug level, so the status is still
                // returned without policy data.
                logger.LogDebug(ex, "Policy non letta per source {Path}", path);
            }
        }

        // This runs after the policy step, on whatever values the policy left on the record.
        schedules.ApplyIfMissing(dto);
        return dto;
    }
}
