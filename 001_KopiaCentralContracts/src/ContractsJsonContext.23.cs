using System.Text.Json;
using System.Text.Json.Serialization;

namespace KopiaCentral.Contracts;

[JsonSerializable(typeof(EnrollRequest), TypeInfoPropertyName = "EnrollRequest")]
[JsonSerializable(typeof(EnrollResponse), TypeInfoPropertyName = "EnrollResponse")]
[JsonSerializable(typeof(HeartbeatRequest), TypeInfoPropertyName = "HeartbeatRequest")]
[JsonSerializable(typeof(HeartbeatResponse), TypeInfoPropertyName = "HeartbeatResponse")]
[JsonSerializable(typeof(CommandResultRequest), TypeInfoPropertyName = "CommandResultRequest")]
[JsonSerializable(typeof(CommandProgressRequest), TypeInfoPropertyName = "CommandProgressRequest")]
[JsonSerializable(typeof(CreateSourcePayload), TypeInfoPropertyName = "CreateSourcePayload")]
[JsonSerializable(typeof(SourceActionPayload), TypeInfoPropertyName = "SourceActionPayload")]
[JsonSerializable(typeof(SetPolicyPayload), TypeInfoPropertyName = "SetPolicyPayload")]
[JsonSerializable(typeof(KopiaManagementConfigurePayload), TypeInfoPropertyName = "KopiaManagementConfigurePayload")]
[JsonSerializable(typeof(FolderS3ConfigurePayload), TypeInfoPropertyName = "FolderS3ConfigurePayload")]
[JsonSerializable(typeof(FolderS3RunPayload), TypeInfoPropertyName = "FolderS3RunPayload")]
[JsonSerializable(typeof(FolderS3SmbTestPayload), TypeInfoPropertyName = "FolderS3SmbTestPayload")]
public partial class ContractsJsonContext : JsonSerializerContext;
