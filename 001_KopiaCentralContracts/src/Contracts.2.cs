using System.Text.Json;
using System.Text.Json.Serialization;

namespace KopiaCentral.Contracts;

/// <summary>
/// Each type here is also listed on ContractsJsonContext. A new type needs its own JsonSerializable
/// entry there, or the source-generated context has no metadata for it. Web defaults make wire
/// names camelCase, so renaming a property renames its JSON field.
/// </summary>
public sealed class EnrollRequest
{
    public string? EnrollToken { get; set; }
    public string? AdminBootstrapKey { get; set; }
    public string? ClientName { get; set; }
    public string? OrganizationCode { get; set; }
    /// <summary>
    /// When omitted from the JSON, these fields stay empty strings rather than null.
    /// </summary>
    public string Hostname { get; set; } = string.Empty;
    public string OsType { get; set; } = string.Empty;
    public string ClientVersion { get; set; } = string.Empty;
}

public sealed class EnrollResponse
{
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceApiKey { get; set; } = string.Empty;
}

public sealed class HeartbeatRequest
{
    /// <summary>
    /// The nullable fields below mean "not reported". Web defaults still write them as explicit
    /// JSON nulls rather than omitting them.
    /// </summary>
    public string DeviceId { get; set; } = string.Empty;
    public string? Status { get; set; }
    public string? KopiaVersion { get; set; }
    public DateTimeOffset? LastBackupAt { get; set; }
    public DateTimeOffset? NextScheduledBackupAt { get; set; }
    public string? StorageType { get; set; }
    public long? StorageUsedBytes { get; set; }
    public long? StorageTotalBytes { get; set; }

    /// <summary>Snapshot count from Kopia storage stats (<c>countTotal</c>) when reported by the agent.</summary>
    public long? StorageSnapshotCount { get; set; }
    public DateTimeOffset? LastVerificationAt { get; set; }
    public string? VerificationStatus { get; set; }
    public DateTimeOffset? LastViewerAuthAt { get; set; }
    public DateTimeOffset? LastMaintenanceAt { get; set; }
    public string? MaintenanceStatus { get; set; }
    public DateTimeOffset? LastContentLoggingAuditAt { get; set; }
    public string? ContentLoggingPolicy { get; set; }
    public long? ContentLoggingActivityEvents24h { get; set; }
    public DateTimeOffset? LastLogTailAt { get; set; }
    public string? VirtualDisks { get; set; }
    public string? MachineName { get; set; }
    /// <summary>
    /// Web defaults also accept these numbers when sent as JSON strings, such as "12.5".
    /// </summary>
    public decimal? CpuUsagePercent { get; set; }
    public decimal? CpuSpeedGhz { get; set; }
    public int? CpuCores { get; set; }
    public decimal? MemoryUsagePercent { get; set; }
    public long? MemoryUsedBytes { get; set; }
    public long? MemoryTotalBytes { get; set; }
    public decimal? LoadAverage1m { get; set; }
    public decimal? LoadAverage5m { get; set; }
    public decimal? LoadAverage15m { get; set; }
    public int? SystemUptimeDays { get; set; }
    public string? SchedulerEnginePath { get; set; }
    public bool? SchedulerNativeAvailable { get; set; }
    public bool? SchedulerNativeActive { get; set; }
    public DateTimeOffset? SchedulerNativeVerifiedAt { get; set; }

    /// <summary>Sum of source <c>lastSnapshot.stats.errorCount</c> (Kopia verification errors).</summary>
    public long? KopiaErrorCount { get; set; }

    /// <summary>Sum of source <c>lastSnapshot.stats.totalFileSize</c> (logical backup size).</summary>
    public long? KopiaLogicalBackupBytes { get; set; }

    /// <summary>Sum of source <c>lastSnapshot.stats.fileCount</c> (files in latest snapshots).</summary>
    public long? KopiaSnapshotFileCount { get; set; }
}

public sealed class HeartbeatResponse
{
    /// <summary>
    /// This is non-nullable, so a response without it reads as DateTimeOffset.MinValue.
    /// </summary>
    public DateTimeOffset ServerTimeUtc { get; set; }
}

public sealed class CommandResultRequest
{
    /// <summary>
    /// Because this is required, deserialization fails when the JSON has no "success" field,
    /// instead of quietly reading false.
    /// </summary>
    public required bool Success { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// This is arbitrary JSON kept as a raw element, so its shape is not checked here.
    /// </summary>
    public JsonElement? Details { get; set; }
}

public sealed class CommandProgressRequest
{
    public string Message { get; set; } = string.Empty;

    /// <summary>Optional human-readable phase (e.g. Copying, Restoring, Verifying).</summary>
    public string? Phase { get; set; }

    /// <summary>0–100 when known; omit for indeterminate progress.</summary>
    public double? ProgressPercent { get; set; }

    public JsonElement? Details { get; set; }
}

public sealed class CreateSourcePayload
{
    /// <summary>
    /// The required keyword makes every initializer and every JSON payload supply "path". A missing
    /// field fails deserialization, so the empty default is never what callers see.
    /// </summary>
    public required string Path { get; set; } = string.Empty;
}

public sealed class SourceActionPayload
{
    public string Path { get; set; } = string.Empty;
}

public sealed class SetPolicyPayload
{
    public string Path { get; set; } = string.Empty;
    /// <summary>
    /// This holds a JSON document as text, so it is escaped inside the payload. It is "{}" when the
    /// field is omitted.
    /// </summary>
    public string PolicyJson { get; set; } = "{}";
}

public sealed class KopiaManagementConfigurePayload
{
    public string RepositoryType { get; set; } = string.Empty;
    public string AuthMode { get; set; } = string.Empty;
    public string? ApiKey { get; set; }
    public bool ForceReinstall { get; set; }
    /// <summary>
    /// This is used only when the payload omits "port". An explicit 0 stays 0.
    /// </summary>
    public int Port { get; set; } = 64587;
    public string? RepositoryPassword { get; set; }

    /// <summary>Local… repository path on the endpoint (create on first use).</summary>
    public string? LocalRepositoryFolderPath { get; set; }

    public string? FilesystemNetworkPath { get; set; }
    public string? FilesystemWindowsUsername { get; set; }
    public string? FilesystemWindowsPassword { get; set; }
    public string? S3EndpointUrl { get; set; }
    public string? S3Region { get; set; }
    public string? S3Bucket { get; set; }
    public string? S3AccessKeyId { get; set; }
    public string? S3SecretAccessKey { get; set; }
    public string? BackblazeKeyId { get; set; }
    public string? BackblazeApplicationKey { get; set; }
}

/// <summary>Sets the folder target shown in the Kopia web console for Folder → S3. Apply on the endpoint.</summary>
public sealed class FolderS3ConfigurePayload
{
    public string FolderId { get; set; } = string.Empty;
    public string SourcePath { get; set; } = string.Empty;

    /// <summary>One line per extra path to back up under this folder (absolute paths). Empty list is allowed.</summary>
    public List<string>? AdditionalBackupPaths { get; set; }

    /// <summary>
    /// When true (default), bootstrap ensures the folder target exists in Kopia: run-path host must exist, then create source if missing.
    /// When false, skip auto-create and return an error if the target does not already exist.
    /// </summary>
    public bool? CreateMissingKopiaSourceIfNeeded { get; set; }
}

/// <summary>Optional run controls for a one-off folder snapshot (also used by scheduled jobs).</summary>
public sealed class FolderS3RunPayload
{
    /// <summary>When true, run <c>kopia compression set zstd-best</c> for the source path before snapshot.</summary>
    public bool ApplyZstdBestCompression { get; set; }
}

public sealed class FolderS3SmbTestPayload
{
    public string ProviderType { get; set; } = string.Empty;
    public string? FilesystemNetworkPath { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
}

/// <summary>
/// Web defaults add no string converter, so this enum travels as its integer value (None is 0,
/// Failed is 3). Reordering or inserting members changes what existing senders mean.
/// </summary>
public enum DayBackupOutcome
{
    None,
    Success,
    Partial,
    Failed
}

public sealed class DailyBackupStatusDto
{
    /// <summary>
    /// DateOnly travels as an ISO "yyyy-MM-dd" string.
    /// </summary>
    public DateOnly Date { get; set; }
    public DayBackupOutcome Outcome { get; set; }
    public string? Detail { get; set; }
    public int FailedFileCount { get; set; }
}

public sealed class DiskImageFileDto
{
}

[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(EnrollRequest))]
[JsonSerializable(typeof(EnrollResponse))]
[JsonSerializable(typeof(HeartbeatRequest))]
[JsonSerializable(typeof(HeartbeatResponse))]
[JsonSerializable(typeof(CommandResultRequest))]
[JsonSerializable(typeof(CommandProgressRequest))]
[JsonSerializable(typeof(CreateSourcePayload))]
[JsonSerializable(typeof(SourceActionPayload))]
[JsonSerializable(typeof(SetPolicyPayload))]
[JsonSerializable(typeof(KopiaManagementConfigurePayload))]
[JsonSerializable(typeof(FolderS3ConfigurePayload))]
[JsonSerializable(typeof(FolderS3RunPayload))]
[JsonSerializable(typeof(FolderS3SmbTestPayload))]
[JsonSerializable(typeof(DailyBackupStatusDto))]
[JsonSerializable(typeof(DiskImageFileDto))]
public partial class ContractsJsonContext : JsonSerializerContext
{
}
