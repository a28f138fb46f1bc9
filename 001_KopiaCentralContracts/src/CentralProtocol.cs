using System.Text.Json.Serialization;

namespace KopiaCentral.Contracts;

/// <summary>
/// Every record here must also be listed on ContractsJsonContext. The source-generated context
/// holds metadata only for those types and the types they reference. Parameter names become the
/// JSON property names, so renaming one changes the wire format for both agent and server.
/// </summary>
public sealed record EnrollRequest(string Hostname, int AgentPort, string AgentVersion);

public sealed record EnrollResponse(string ConnectorId, string ClientToken, int HeartbeatIntervalSeconds);

public sealed record HeartbeatRequest(SourceStatusDto[] Sources, string AgentVersion);

/// <summary>
/// At most one command travels per heartbeat, and the property can be null.
/// </summary>
public sealed record HeartbeatResponse(CommandEnvelope? Command);

/// <summary>
/// Carries the same SourceStatusDto array as a heartbeat.
/// </summary>
public sealed record CommandResultRequest(bool Success, string? Message, SourceStatusDto[] Sources);

public sealed record CommandProgressRequest(string Message);

public sealed record CreateSourcePayload(string Name, string[] Paths, bool SmbFolder, bool HasCredentials, string? Username, string? Password);

public sealed record SourceActionPayload(string SourceId);

public sealed record SetPolicyPayload(string SourceId, PolicyDto Policy);

public sealed record KopiaManagementConfigurePayload(string Type, string Bucket, string Prefix, string Endpoint, string AccessKey, string SecretKey, string Region, string RclonePath, string Subfolder, string SecretAccessKey, string PasswordPath, string ClonePassword, RawFieldDto[] RawFields);

public sealed record FolderS3ConfigurePayload(string BackupProfileName, string LocalSourcePath, string UploadPrefix, string KopiaMountRoot);

public sealed record FolderS3RunPayload(string BackupProfileName, string LocalSourcePath, string UploadPrefix, string Trigger);

public sealed record FolderS3SmbTestPayload(string SourcePath, string UploadPrefix, bool DeleteObjectAfterTest);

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
public partial class ContractsJsonContext : JsonSerializerContext;
