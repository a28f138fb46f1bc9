using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
namespace KopiaCentral.Contracts
{
    /// <summary>
    /// JSON serialization context for Contracts types to support AOT (Native AOT) compatible serialization.
    /// This avoids reflection-based serialization at runtime which is not supported in Native AOT.
    /// </summary>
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
}
