using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace KopiaCentral.Contracts;

/// <summary>
/// A missing field keeps string.Empty. An explicit JSON null still assigns null unless the options
/// enforce nullable annotations.
/// </summary>
public sealed class EnrollRequest
{
    [JsonPropertyName("agentToken")]
    public string AgentToken { get; set; } = string.Empty;

    [JsonPropertyName("hostname")]
    public string Hostname { get; set; } = string.Empty;

    [JsonPropertyName("agentVersion")]
    public string AgentVersion { get; set; } = string.Empty;
}

public sealed class EnrollResponse
{
    [JsonPropertyName("agentId")]
    public string AgentId { get; set; } = string.Empty;

    /// <summary>
    /// System.Text.Json writes a trailing Z only when Kind is Utc. An Unspecified value goes out
    /// with no offset.
    /// </summary>
    [JsonPropertyName("serverTimeUtc")]
    public DateTime ServerTimeUtc { get; set; }
}

public sealed class HeartbeatRequest
{
    [JsonPropertyName("kopiaVersion")]
    public string? KopiaVersion { get; set; }

    [JsonPropertyName("lastError")]
    public string? LastError { get; set; }

    /// <summary>
    /// This is non-nullable, so a heartbeat without the field reads as 0.
    /// </summary>
    [JsonPropertyName("queue")]
    public int Queue { get; set; }

    [JsonPropertyName("agentVersion")]
    public string? AgentVersion { get; set; }

    /// <summary>
    /// Optional structured snapshot of repository / service readiness (older agents omit this).
    /// </summary>
    [JsonPropertyName("kopiaRepositoryStatus")]
    public KopiaRepositoryStatusDto? KopiaRepositoryStatus { get; set; }
}

/// <summary>
/// A response without this field deserializes to false.
/// </summary>
public sealed class HeartbeatResponse
{
    /// <summary>
    /// Server hint: when true, agent may ask for a fresh repository status if the UI is open.
    /// </summary>
    [JsonPropertyName("preferClientKopiaStatus")]
    public bool PreferClientKopiaStatus { get; set; }
}

/// <summary>
/// Status is a plain string, so deserialization accepts any value, not only the two listed.
/// </summary>
public sealed class CommandResultRequest
{
    /// <summary>succeeded | failed</summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

public sealed class CommandProgressRequest
{
    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;
}

public sealed class CreateSourcePayload
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;
}

/// <summary>
/// ContinueOnCost and PauseDuringCost are strings here, unlike the bool? on SetPolicyPayload. A
/// bare JSON true or false fails to deserialize into them.
/// </summary>
public sealed class SourceActionPayload
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;

    /// <summary>true/yes/1 = allow running when on a metered Windows Network Connection (snapshot create continue-on-cost).</summary>
    [JsonPropertyName("continueOnCost")]
    public string? ContinueOnCost { get; set; }

    /// <summary>true/yes/1 = use pause context when on a metered Windows Network Connection.</summary>
    [JsonPropertyName("pauseDuringCost")]
    public string? PauseDuringCost { get; set; }
}

/// <summary>
/// Every setting is nullable, so an omitted setting stays distinct from false. Each policyDefine*
/// flag sits next to the value it names.
/// </summary>
public sealed class SetPolicyPayload
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;

    [JsonPropertyName("keep")]
    public KopiaKeepOptions? Keep { get; set; }

    [JsonPropertyName("pauseDuringCost")]
    public bool? PauseDuringCost { get; set; }

    [JsonPropertyName("applyKeepRetention")]
    public bool? ApplyKeepRetention { get; set; }

    [JsonPropertyName("policyDefineCompression")]
    public bool? PolicyDefineCompression { get; set; }

    [JsonPropertyName("compression")]
    public string? Compression { get; set; }

    [JsonPropertyName("policyDefineScheduling")]
    public bool? PolicyDefineScheduling { get; set; }

    [JsonPropertyName("schedulingIntervals")]
    public IReadOnlyList<string>? SchedulingIntervals { get; set; }

    [JsonPropertyName("policyDefineTimesOfDay")]
    public bool? PolicyDefineTimesOfDay { get; set; }

    [JsonPropertyName("timesOfDay")]
    public IReadOnlyList<string>? TimesOfDay { get; set; }

    [JsonPropertyName("policyDefineIgnore")]
    public bool? PolicyDefineIgnore { get; set; }

    [JsonPropertyName("ignorePatterns")]
    public IReadOnlyList<string>? IgnorePatterns { get; set; }
}

/// <summary>Server request when opening or refreshing the portal UI for API-reported preference.</summary>
public sealed class ClientStatusRequestPayload
{
    [JsonPropertyName("reason")]
    public string? Reason { get; set; }
}

public sealed class KopiaManagementConfigurePayload
{
    /// <summary>
    /// A payload that omits mode or repositoryType gets these initializer defaults, because
    /// deserialization leaves missing properties untouched.
    /// </summary>
    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "AsProvidedPath";

    /// <summary>
    /// Repository placement:
    /// - local = on the supplied file system path (or agent-resolved default when empty);
    /// - folder_s3 = under the configured S3 bucket using the supplied path segment as the prefix (or the source id when empty).
    /// </summary>
    [JsonPropertyName("repositoryType")]
    public string RepositoryType { get; set; } = "local";
}

/// <summary>
/// This uses the same five JSON names as the run and test payloads, so one body deserializes into
/// any of the three.
/// </summary>
public sealed class FolderS3ConfigurePayload
{
    [JsonPropertyName("endpoint")]
    public string Endpoint { get; set; } = string.Empty;

    [JsonPropertyName("bucket")]
    public string Bucket { get; set; } = string.Empty;

    [JsonPropertyName("accessKey")]
    public string AccessKey { get; set; } = string.Empty;

    [JsonPropertyName("secret")]
    public string Secret { get; set; } = string.Empty;

    [JsonPropertyName("pathPrefix")]
    public string PathPrefix { get; set; } = string.Empty;
}

public sealed class FolderS3RunPayload
{
    [JsonPropertyName("endpoint")]
    public string Endpoint { get; set; } = string.Empty;

    [JsonPropertyName("bucket")]
    public string Bucket { get; set; } = string.Empty;

    [JsonPropertyName("accessKey")]
    public string AccessKey { get; set; } = string.Empty;

    [JsonPropertyName("secret")]
    public string Secret { get; set; } = string.Empty;

    [JsonPropertyName("pathPrefix")]
    public string PathPrefix { get; set; } = string.Empty;
}

/// <summary>Quick S3 endpoint + credentials check; no local Kopia repository is changed.</summary>
public sealed class FolderS3SmbTestPayload
{
    [JsonPropertyName("endpoint")]
    public string Endpoint { get; set; } = string.Empty;

    [JsonPropertyName("bucket")]
    public string Bucket { get; set; } = string.Empty;

    [JsonPropertyName("accessKey")]
    public string AccessKey { get; set; } = string.Empty;

    [JsonPropertyName("secret")]
    public string Secret { get; set; } = string.Empty;

    [JsonPropertyName("pathPrefix")]
    public string PathPrefix { get; set; } = string.Empty;
}
