using System.Text.Json;
using System.Text.Json.Serialization;

namespace KopiaCentral.Contracts;

// === JSON source-generation context ===
// Registering the contract types here gives the System.Text.Json source generator
// the metadata it needs to emit reflection-free serialization code paths.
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
