#pragma warning disable
namespace KopiaCentral.Contracts
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Converters;
    using global::System.Text.Json.Serialization.Metadata;

    public partial class ContractsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes every property unconditionally, in this fixed order, so the JSON key order
        /// follows these calls and null members still appear as explicit nulls.
        /// </summary>
        private void FolderS3StatusDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::KopiaCentral.Contracts.FolderS3StatusDto? value)
        {
            // A null DTO becomes a JSON null, not an empty object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WriteBoolean(PropName_Enabled, value.Enabled);
            writer.WriteBoolean(PropName_Running, value.Running);
            writer.WritePropertyName(PropName_RunStartedUtc);
            // Nullable timestamps go through their own type info so a missing value is written as
            // null while the property name stays present.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.RunStartedUtc, NullableDateTimeOffset);
            writer.WriteBoolean(PropName_S3Ready, value.S3Ready);
            // A null string is written as a JSON null value.
            writer.WriteString(PropName_ProgressText, value.ProgressText);
            writer.WritePropertyName(PropName_ProgressPercent);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ProgressPercent, NullableInt32);
            writer.WritePropertyName(PropName_ProgressUpdatedUtc);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ProgressUpdatedUtc, NullableDateTimeOffset);
            writer.WriteString(PropName_Error, value.Error);
            writer.WriteString(PropName_ScheduleTime, value.ScheduleTime);
            // ScheduleEveryDays is not nullable, so zero is written as 0.
            writer.WriteNumber(PropName_ScheduleEveryDays, value.ScheduleEveryDays);
            writer.WritePropertyName(PropName_LastUploadUtc);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.LastUploadUtc, NullableDateTimeOffset);
            writer.WritePropertyName(PropName_LastAttemptUtc);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.LastAttemptUtc, NullableDateTimeOffset);
            writer.WritePropertyName(PropName_NextUploadUtc);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.NextUploadUtc, NullableDateTimeOffset);
            writer.WritePropertyName(PropName_LastUploadSizeBytes);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.LastUploadSizeBytes, NullableInt64);
            writer.WritePropertyName(PropName_Folders);
            // Each list handler receives the list as is, null included.
            ListFolderS3FolderDtoSerializeHandler(writer, value.Folders);
            writer.WritePropertyName(PropName_RecentRuns);
            ListFolderS3RunLogDtoSerializeHandler(writer, value.RecentRuns);
            writer.WriteBoolean(PropName_ConfigurableFromHub, value.ConfigurableFromHub);
            writer.WriteString(PropName_SmbUserName, value.SmbUserName);
            writer.WriteBoolean(PropName_SmbCredentialConfigured, value.SmbCredentialConfigured);
            writer.WriteEndObject();
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::KopiaCentral.Contracts.HeartbeatRequest> HeartbeatRequest
        {
            // Resolved through Options on first access and cached, so converters registered on the
            // options are honoured.
            get => _HeartbeatRequest ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::KopiaCentral.Contracts.HeartbeatRequest>)Options.GetTypeInfo(typeof(global::KopiaCentral.Contracts.HeartbeatRequest));
        }
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::KopiaCentral.Contracts.HeartbeatRequest> Create_HeartbeatRequest(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter registered for this type in the options takes precedence, and the object
            // metadata below is then not built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::KopiaCentral.Contracts.HeartbeatRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::KopiaCentral.Contracts.HeartbeatRequest> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::KopiaCentral.Contracts.HeartbeatRequest> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::KopiaCentral.Contracts.HeartbeatRequest>
                {
                    // Deserialization needs a parameterless constructor.
                    ObjectCreator = () => new global::KopiaCentral.Contracts.HeartbeatRequest(),
                    PropertyMetadataInitializer = _ => HeartbeatRequestPropInit(options),
                    ConstructorAttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.HeartbeatRequest).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = HeartbeatRequestSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::KopiaCentral.Contracts.HeartbeatRequest>(options, objectInfo);
                // Null means the number handling set on the options applies.
                jsonTypeInfo.NumberHandling = null;
            }
            // Set in both branches so the returned info is always tied to this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
