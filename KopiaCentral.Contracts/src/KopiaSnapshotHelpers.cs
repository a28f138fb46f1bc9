using System.Linq;

namespace KopiaCentral.Contracts;

/// <summary>
/// Interpretation of Kopia <c>Incomplete</c> on a snapshot.
/// Kopia uses a <c>checkpoint</c> marker on in-flight and finished partial snapshots;
/// that is not a failure by itself. A real failure has a non-empty message that is not <c>checkpoint</c>
/// (capture/read errors such as files in use, or job crash).
/// </summary>
public static class KopiaSnapshotHelpers
{
    private const string CheckpointReason = "checkpoint";

    /// <summary>User cancelled — partial snapshot, not a backup error.</summary>
    private const string CanceledReason = "canceled";

    /// <summary>True when the incomplete reason is a real failure (neither checkpoint nor cancel).</summary>
    public static bool IsIncompleteFailure(string? incomplete)
    {
        if (string.IsNullOrWhiteSpace(incomplete))
            return false;

        // Any other non-empty text, such as a read error or a crash message, counts as a failure.
        return !IsCheckpoint(incomplete) && !IsCancelled(incomplete);
    }

    /// <summary>
    /// Trimmed and compared case-insensitively, so " Checkpoint " matches.
    /// </summary>
    public static bool IsCheckpoint(string? incomplete) =>
        string.Equals(
            incomplete?.Trim(),
            CheckpointReason,
            StringComparison.OrdinalIgnoreCase);

    public static bool IsCancelled(string? incomplete) =>
        string.Equals(
            incomplete?.Trim(),
            CanceledReason,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Last snapshot for <paramref name="source"/> path is a checkpoint (in-progress / resumable),
    /// not a confirmed failure to show in red in the UI.
    /// </summary>
    public static bool LastSnapshotIsCheckpoint(
        SourceStatusDto source,
        IEnumerable<SnapshotInfoDto> snapshots)
    {
        if (source.LastSnapshotUtc is not { } last)
            return false;

        // Matches by path, and by end time (start time if there is none) within one second of the
        // source's last snapshot. The first match in sequence order wins.
        var snap = snapshots.FirstOrDefault(s =>
            SamePath(s.Path, source.Path)
            && (s.EndTimeUtc ?? s.StartTimeUtc) is { } time
            && Math.Abs((time - last).TotalSeconds) < 1);

        // With no matching snapshot the result is false, so the UI falls back to other status.
        return snap is not null && IsCheckpoint(snap.Incomplete);
    }

    /// <summary>
    /// Latest API snapshot for this source path is user-cancelled (latest row only, not older cancels).
    /// </summary>
    public static bool LastSnapshotIsCancelled(
        SourceStatusDto source,
        IEnumerable<SnapshotInfoDto> snapshots)
    {
        if (source.LastSnapshotUtc is not { } last)
            return false;

        var snap = snapshots.FirstOrDefault(s =>
            SamePath(s.Path, source.Path)
            && (s.EndTimeUtc ?? s.StartTimeUtc) is { } time
            && Math.Abs((time - last).TotalSeconds) < 1);

        return snap is not null && IsCancelled(snap.Incomplete);
    }

    /// <summary>
    /// Case and trailing separators are ignored: "C:\Data\" equals "c:\data". Two nulls count as
    /// equal.
    /// </summary>
    public static bool SamePath(string? a, string? b) =>
        string.Equals(a?.Trim().TrimEnd('\\', '/'), b?.Trim().TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Server-side helper: value stored in <see cref="SourceStatusDto.LastError"/> only for real
    /// failures, or <c>null</c> when the latest snapshot is a routine checkpoint or cancel.
    /// </summary>
    public static string? NormalizeSourceLastError(string? incomplete)
    {
        if (string.IsNullOrWhiteSpace(incomplete))
            return null;

        var trimmed = incomplete.Trim();
        // Checkpoint and cancel map to null so they never show as an error. A real failure is
        // stored trimmed.
        if (!IsIncompleteFailure(trimmed))
            return null;

        return trimmed;
    }
}
