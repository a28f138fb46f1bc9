using System.Text.Json.Serialization;

namespace KopiaCentral.Contracts;

public sealed record HeartbeatClusterState(
    string Mode,
    bool Online,
    bool ServiceExists,
    string? LastErrorCode = null,
    string? LastErrorMessage = null);

public sealed record KopiaFolderSourceLine(string LocalFolderPath, string ResourceName);

/// <summary>
/// IsSuccess is nullable independently of IsCompleted; nothing in this type ties the two together.
/// </summary>
public sealed record CommandStatusResponse(Guid CommandId, bool IsCompleted, bool? IsSuccess, string? Error);

/// <summary>Transport-only DTO; columns match <c>ClusterMembershipSnapshot</c>.</summary>
public sealed record ClusterMembershipSnapshotDto(
    string Mode,
    bool Online,
    bool ServiceExists,
    string? NodeNamesJson,
    string? LastErrorCode,
    string? LastErrorMessage);

/// <summary>
/// State is nullable, so a client with a report time may still carry no membership snapshot.
/// </summary>
public sealed record ClusterMembershipSnapshotResponse(Guid ClientId, DateTimeOffset LastReportedUtc, ClusterMembershipSnapshotDto? State);

/// <summary>Optional bearer-protected endpoint to run the same force-stop background job as legacy <c>POST /clients/{id}/stop</c>.</summary>
public sealed record AgentServiceStopRequest(Guid ClientId);

/// <summary>Empty JSON body on command-to-running agent paths (<c>/service/command-to-running</c>), where <c>{id}</c> already identifies the client.</summary>
public sealed record CommandToRunningRouteBody;

/// <summary>Transport DTO for MySQL dump file integrity rows.</summary>
public sealed record MysqlDumpHashRecordDto(
    string Scope,
    string ResultType,
    string Engine,
    string File,
    string BackupFolder,
    string LogicalName,
    string SourcePath,
    string StartUtc,
    string FinishUtc,
    string Sha256,
    long Bytes,
    double DurationSeconds,
    double SpeedMbps,
    bool GzipInlineCompleted);

/// <summary>Transport DTO for native backup destination digest summary rows.</summary>
public sealed record NativeBackupDigestRecordDto(
    string Scope,
    string ResultType,
    string Engine,
    string BackupFolder,
    string LogicalName,
    string SourcePath,
    string StartUtc,
    string FinishUtc,
    string InputSha256,
    long Bytes,
    double DurationSeconds,
    double SpeedMbps,
    bool DigestRequested,
    string DigestStatus,
    string DigestReason,
    string? ArchiveName);

/// <summary>
/// The array is non-nullable only in C#; unless the serializer options check nullable annotations,
/// a missing or null Records deserializes as null.
/// </summary>
public sealed record MysqlDumpHashIngestRequest(MysqlDumpHashRecordDto[] Records);
/// <summary>
/// Same as MysqlDumpHashIngestRequest: Records can still arrive null from JSON.
/// </summary>
public sealed record NativeBackupDigestIngestRequest(NativeBackupDigestRecordDto[] Records);
/// <summary>
/// The MySQL summary has a Scope column, but NativeBackupDigestSummaryDto does not.
/// </summary>
public sealed record MysqlDumpHashSummaryDto(
    Guid ClientId,
    string ClientName,
    string LastStartUtc,
    string LastFinishUtc,
    double LastSpeedMbps,
    double AvgSpeedMbps24h,
    long TotalBytes24h,
    string Scope,
    string SourcePath,
    string Engine);
public sealed record NativeBackupDigestSummaryDto(
    Guid ClientId,
    string ClientName,
    string LastStartUtc,
    string LastFinishUtc,
    double LastSpeedMbps,
    double AvgSpeedMbps24h,
    long TotalBytes24h,
    string Engine,
    string SourcePath);
/// <summary>
/// The window bounds are strings; this type neither parses nor checks their format.
/// </summary>
public sealed record MysqlDumpHashSummaryResponse(string WindowFromUtc, string WindowToUtc, MysqlDumpHashSummaryDto[] Rows);
public sealed record NativeBackupDigestSummaryResponse(string WindowFromUtc, string WindowToUtc, NativeBackupDigestSummaryDto[] Rows);
/// <summary>
/// Start and finish times stay as unparsed strings, as in the first summary; this shape adds a
/// typed LastEventUtc alongside them.
/// </summary>
public sealed record MysqlDumpHashSummaryV2Dto(
    Guid ClientId,
    string ClientName,
    string LastStartUtc,
    string LastFinishUtc,
    double LastSpeedMbps,
    double AvgSpeedMbps24h,
    long TotalBytes24h,
    string Scope,
    string SourcePath,
    string Engine,
    DateTimeOffset LastEventUtc);
/// <summary>
/// Like MysqlDumpHashSummaryV2Dto but with no Scope column.
/// </summary>
public sealed record NativeBackupDigestSummaryV2Dto(
    Guid ClientId,
    string ClientName,
    string LastStartUtc,
    string LastFinishUtc,
    double LastSpeedMbps,
    double AvgSpeedMbps24h,
    long TotalBytes24h,
    string Engine,
    string SourcePath,
    DateTimeOffset LastEventUtc);
/// <summary>
/// Only the MySQL response lists AvailableEngines; the native digest response has no such field.
/// </summary>
public sealed record MysqlDumpHashSummaryV2Response(
    string WindowFromUtc,
    string WindowToUtc,
    MysqlDumpHashSummaryV2Dto[] Rows,
    string[] AvailableEngines);
public sealed record NativeBackupDigestSummaryV2Response(
    string WindowFromUtc,
    string WindowToUtc,
    NativeBackupDigestSummaryV2Dto[] Rows);

/// <summary>Transport DTO for backup stream rows streamed from Kopia logs.</summary>
public sealed record BackupStreamRow(string Name, string BackupStatus, uint TypeCode, string ResultSummary, bool IsPartialSuccess = false);

/// <summary>Transport DTO for a pending custom RDP certificate request entry.</summary>
public sealed class RdpCertRequestEntryDto
{
    /// <summary>
    /// The explicit names keep the wire keys as "host" and "header" whatever naming policy the
    /// options use, and renaming the C# property leaves them unchanged.
    /// </summary>
    [JsonPropertyName("host")]
    public string Host { get; set; } = "";

    /// <summary>
    /// Both properties start as empty strings, so a body that omits a key yields "" rather than
    /// null.
    /// </summary>
    [JsonPropertyName("header")]
    public string Header { get; set; } = "";
}

/// <summary>Optional filters for agent inventory (all bits off = full snapshot).</summary>
public sealed record AgentDisklyticsInventoryFilterBody(
    bool OmitWmi = false,
    bool OmitAvailableDrivers = false,
    bool OmitActiveNics = false,
    bool OmitPresentGpus = false);

public sealed record SetBackupStatusRequest(bool IsEnabled);
/// <summary>
/// Port is a string, not a number, so it is not parsed or range-checked here, and
/// SkipCertValidation is false when omitted.
/// </summary>
public sealed record SetActiveDirectoryConfigRequest(string? BaseDn, string? ServiceAccountUsername, string? ServiceAccountPassword, string? Domain, string? Server, string? Port = null, string? OuFilter = null, bool SkipCertValidation = false);

// ── Cloud Archive ─────────────────────────────────────────────────────────────

/// <summary>
/// Same fields as CloudArchiveSourceRuleDto without Id, which the request does not carry.
/// </summary>
public sealed record CloudArchiveRuleUpsertRequest(
    string? DisklyticsDriveName,
    string? DriveLetter,
    string DriveLabel,
    bool RunWholeDrive,
    string? RootScanPath,
    string? InclusionsJson,
    string? ExclusionsJson);

/// <summary>
/// Administrative override start: copy <c>DriveLabel</c> from the latest successful run on any enterprise client
/// (same <c>Destination/Disk</c> label discipline as <c>KopiaCentral.Web.Services.BackupInstancePaths.LabelFromAbsoluteDrive</c>) to <c>destinationClientId</c>;
/// <c>DriveLabel</c> must not be sent. <c>SkipUploadIfUnchanged</c> defaults true — same logic as manual <c>POST …/clients/{id}/cloudarchive/rules/{ruleId}/run</c>.
/// </summary>
public sealed record CloudArchiveOverrideStartRequest(
    Guid DestinationClientId,
    string SourcePath,
    bool SkipUploadIfUnchanged = true);

/// <summary>Aggregate counters for <c>GET /api/console/cloudarchive/upload-summary</c> (JtwCloudarchive token).</summary>
public sealed record CloudArchiveUploadAggregates(
    long SkippedUnchanged24h,
    long ActualUploads24hCount,
    long ActualUploadsTotalCount);

/// <summary>
/// Global enterprise snapshot for <c>GET /api/console/cloudarchive/upload-summary</c> (<c>JtwCloudarchive</c>).
/// Maps to SQLite at the Kopia Central configuration location the Blazor host resolves (normally
/// <c>runtimeconfig.json</c> → <c>AppConfig.DbPath</c>; fallback <c>Data Source=…/KopiaCentral.sqlite</c> or <c>…/kopia-enrollment.sqlite</c>).
/// Query: optional <c>runResultsLimit</c> (1–500, default 200). Read-only.
/// </summary>
public sealed record CloudArchiveDbUploadSummary(
    DateTimeOffset GeneratedUtc,
    int RunResultsLimit,
    string RunResultsOrdering,
    CloudArchiveRunDetailLine[] RunDetails,
    CloudArchiveRecentActualUploadLine[] RecentActualUploads,
    CloudArchiveSourceRule_RunTimeSummary[] ActualUploadsPerSourceRule,
    CloudArchiveSourceRule_RunTimeSummary[] SkippedUnchangedPerSourceRule);

/// <summary>
/// Per <c>source_drive_rule</c> counts per requested list (not per row): identical <c>rule_id</c> rows are grouped.
/// <para>RunTime / <c>*_LastRunTimeUtc</c> = latest <c>upload_history.uploaded_at_utc</c> strictly before UTC now for that rule.
/// First “tier” per list uses only that max timestamp (usually one row); for <c>SkippedUnchanged</c> that row is <c>is_skipped=1</c>.
/// <c>UploadActual*</c> / <c>SkippedUnchanged*</c> lists span ties/duplicates at that instant.</para>
/// </summary>
public sealed record CloudArchiveSourceRule_RunTimeSummary(
    Guid SourceRuleId,
    Guid DestinationClientEnrollmentId,
    string DestinationPath,
    int RuleRowCount,
    int CompletedUploadRowCount,
    int ActualUploadRowCount,
    int SkippedUnchangedRowCount,
    DateTimeOffset? CompletedUpload_LastRunTimeUtc,
    Guid? CompletedUpload_RunResultId,
    DateTimeOffset? UploadActual_LastRunTimeUtc,
    Guid[] UploadActual_RunResultIds,
    DateTimeOffset? SkippedUnchanged_LastRunTimeUtc,
    Guid[] SkippedUnchanged_RunResultIds);

/// <summary>
/// Row returned for each upload_history row in the merged upload_history ∪ run_results stream.
/// <para>KopiaCentralUpload shape (only one set will be populated per row):</para>
/// <list type="bullet">
///   <item><description><c>CycleEntryPayload</c> and <c>UploadsJsonChunk</c> populated only if the row originated
///   from a <c>run_results</c> row whose persisted <c>result_type</c> is the Cloud Archive upload type and whose
///   <c>entry_json</c> parses as that type.</description></item>
///   <item><description>Cloud Archive scheduled-upload fields (<c>UploadStatus</c>, <c>UploadLastRunStart</c>,
///   <c>UploadLastRunFinish</c>, <c>ClientRunRulesJson</c>, <c>ClientRuns</c>, <c>ClientRunsTruncated</c>) are
///   populated only on the source <c>run_results</c> row.</description></item>
///   <item><description>All other run_results types leave the Upload* fields <c>null</c>.</description></item>
/// </list>
/// </summary>
public sealed record CloudArchiveRunDetailLine(
    Guid EnrollmentId,
    Guid RunResultId,
    string ResultType,
    bool Success,
    string UploadHistoryRowKind,
    Guid? UploadHistoryRowId,
    string BucketName,
    DateTimeOffset UploadedAtUtc,
    string SourcePath,
    Guid? SourceRuleId,
    string FileCount,
    string DriveLabel,
    bool IsSkipped,
    object? UploadStatus = null,
    object? UploadLastRunStart = null,
    object? UploadLastRunFinish = null,
    object? ClientRunRulesJson = null,
    object? ClientRuns = null,
    bool? ClientRunsTruncated = null,
    object? CycleEntryPayload = null,
    object? UploadsJsonChunk = null);

/// <summary>Most recent upload_history rows that were not <c>is_skipped</c> (used only for legacy “newest actual upload” display rows).</summary>
public sealed record CloudArchiveRecentActualUploadLine(
    Guid HistoryRowId,
    Guid EnrollmentId,
    string BucketName,
    Guid? SourceRuleId,
    DateTimeOffset UploadedAtUtc,
    string DriveLabel,
    string SourcePath);
