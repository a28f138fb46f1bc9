/*
 * Classes that mirror the Kopia server's JSON: repository status, sources with their upload
 * counters, snapshots with their summaries, the request bodies the agent posts, and the policy
 * tree. Snapshot size, error count and per-file errors are computed from whichever of the
 * top-level summary or the root entry's summary the server filled in. Every policy section has its
 * own extension-data dictionary, so a read-modify-write round trip keeps unmodelled members at
 * each level of nesting, not only at the top.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace KopiaCentral.KopiaClient;

// JSON shapes of the Kopia server's REST API. Reads are case-insensitive (KopiaApiClient.JsonOptions);
// the bodies the agent writes use the server's camelCase names.

public sealed class KopiaRepoStatus
{
    public bool Connected { get; set; }
    public string? Description { get; set; }
    public string? Storage { get; set; }
    public string? ConfigFile { get; set; }
    public string? Hostname { get; set; }
    public string? Username { get; set; }
}

public sealed class KopiaSourcesResponse
{
    /// <summary>
    /// Initialised empty, so a response that omits the sources member gives an empty list instead
    /// of null. An explicit JSON null would still set it to null.
    /// </summary>
    public List<KopiaSource> Sources { get; set; } = [];
    public string? LocalUsername { get; set; }
    public string? LocalHost { get; set; }
}

public sealed class KopiaSource
{
    public KopiaSourceInfo? Source { get; set; }
    public KopiaSnapshotInfo? LastSnapshot { get; set; }
    public DateTimeOffset? NextSnapshotTime { get; set; }

    /// <summary>IDLE, UPLOADING, PENDING or PAUSED.</summary>
    public string? Status { get; set; }
    public KopiaUploadCounters? Upload { get; set; }
}

public sealed class KopiaUploadCounters
{
    public long EstimatedBytes { get; set; }
    public long HashedBytes { get; set; }
    public long UploadedBytes { get; set; }
}

public sealed class KopiaSourceInfo
{
    [JsonPropertyName("path")] public string? Path { get; set; }
    [JsonPropertyName("userName")] public string? UserName { get; set; }
    [JsonPropertyName("host")] public string? Host { get; set; }
}

public sealed class KopiaSnapshotsResponse
{
    /// <summary>
    /// Empty when the member is absent, as with the sources list above.
    /// </summary>
    public List<KopiaSnapshotInfo> Snapshots { get; set; } = [];
}

public sealed class KopiaSnapshotInfo
{
    public string? Id { get; set; }
    public KopiaSourceInfo? Source { get; set; }
    public string? Description { get; set; }
    public DateTimeOffset? StartTime { get; set; }
    public DateTimeOffset? EndTime { get; set; }
    public string? Incomplete { get; set; }
    public List<string>? Retention { get; set; }
    public KopiaEntrySummary? Summary { get; set; }
    public KopiaRootEntry? RootEntry { get; set; }

    /// <summary>
    /// Prefers the top-level summary's size and falls back to the root entry's. For example, a
    /// Summary whose Size is null and a RootEntry.Summary.Size of 2048 give 2048, and no summary at
    /// all gives 0. JsonIgnore keeps this property and the two below out of any JSON written from
    /// the object.
    /// </summary>
    [JsonIgnore]
    public long SizeBytes => Summary?.Size ?? RootEntry?.Summary?.Size ?? 0;

    /// <summary>
    /// Follows the same order as SizeBytes: Summary.NumFailed first, then the root entry's count,
    /// then 0.
    /// </summary>
    [JsonIgnore]
    public int ErrorCount => Summary?.NumFailed ?? RootEntry?.Summary?.NumFailed ?? 0;

    /// <summary>
    /// The order is reversed here: the root entry's list wins. An empty but non-null list there
    /// hides any errors in the top-level summary. With neither list present the result is a fresh
    /// empty list, never null.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<KopiaEntryError> FileErrors =>
        RootEntry?.Summary?.Errors ?? Summary?.Errors ?? (IReadOnlyList<KopiaEntryError>)[];
}

public sealed class KopiaRootEntry
{
    public KopiaEntrySummary? Summary { get; set; }
}

public sealed class KopiaEntrySummary
{
    public long? Size { get; set; }
    public long? Files { get; set; }
    public int? NumFailed { get; set; }
    public List<KopiaEntryError>? Errors { get; set; }
}

public sealed class KopiaEntryError
{
    public string? Path { get; set; }
    public string? Error { get; set; }
}

public sealed class SourcePathRequest
{
    [JsonPropertyName("source")] public KopiaSourceInfo? Source { get; set; }
}

public sealed class DeleteSnapshotsRequest
{
    [JsonPropertyName("source")] public KopiaSourceInfo? Source { get; set; }
    [JsonPropertyName("deleteSourceAndPolicy")] public bool DeleteSourceAndPolicy { get; set; }
}

public sealed class CreateSourceRequest
{
    /// <summary>
    /// Defaults to the empty string, so a request built without a path is still serialised with a
    /// path member.
    /// </summary>
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("createSnapshot")] public bool CreateSnapshot { get; set; }
}

public sealed class PolicyGetResponse
{
    /// <summary>
    /// Null when the response carries no policy member.
    /// </summary>
    public KopiaPolicy? Policy { get; set; }
}

/// <summary>
/// The merged policy is written back whole, so fields not modelled here are kept in
/// <see cref="Extra"/> and travel back unchanged.
/// </summary>
public sealed class KopiaPolicy
{
    /// <summary>
    /// Each modelled section is nullable, and a section missing from the server's policy stays
    /// null.
    /// </summary>
    [JsonPropertyName("retention")] public KopiaRetentionPolicy? Retention { get; set; }
    [JsonPropertyName("files")] public KopiaFilesPolicy? Files { get; set; }
    [JsonPropertyName("compression")] public KopiaCompressionPolicy? Compression { get; set; }
    [JsonPropertyName("scheduling")] public KopiaSchedulingPolicy? Scheduling { get; set; }
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}

public sealed class KopiaRetentionPolicy
{
    /// <summary>
    /// Nullable counts let an unset retention count be told apart from an explicit zero.
    /// </summary>
    [JsonPropertyName("keepLatest")] public int? KeepLatest { get; set; }
    [JsonPropertyName("keepHourly")] public int? KeepHourly { get; set; }
    [JsonPropertyName("keepDaily")] public int? KeepDaily { get; set; }
    [JsonPropertyName("keepWeekly")] public int? KeepWeekly { get; set; }
    [JsonPropertyName("keepMonthly")] public int? KeepMonthly { get; set; }
    [JsonPropertyName("keepAnnual")] public int? KeepAnnual { get; set; }
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}

public sealed class KopiaFilesPolicy
{
    [JsonPropertyName("ignore")] public List<string>? Ignore { get; set; }
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}

public sealed class KopiaCompressionPolicy
{
    [JsonPropertyName("compressorName")] public string? CompressorName { get; set; }
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}

public sealed class KopiaSchedulingPolicy
{
    [JsonPropertyName("manual")] public bool? Manual { get; set; }
    [JsonPropertyName("runMissed")] public bool? RunMissed { get; set; }
    [JsonPropertyName("intervalSeconds")] public long? IntervalSeconds { get; set; }
    [JsonPropertyName("timeOfDay")] public List<KopiaTimeOfDay>? TimeOfDay { get; set; }
    [JsonPropertyName("timesOfDay")] public List<KopiaTimeOfDay>? TimesOfDay { get; set; }
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}

public sealed class KopiaTimeOfDay
{
    /// <summary>
    /// Not nullable, so a missing hour or min reads as 0.
    /// </summary>
    [JsonPropertyName("hour")] public int Hour { get; set; }
    [JsonPropertyName("min")] public int Min { get; set; }
}
