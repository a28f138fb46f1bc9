namespace KopiaCentral.Contracts;

using System.Text.Json.Serialization;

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
public partial class ContractsJsonContext : JsonSerializerContext
{
}
