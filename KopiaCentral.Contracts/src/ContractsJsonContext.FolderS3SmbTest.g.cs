namespace KopiaCentral.Contracts
{
    partial class ContractsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::KopiaCentral.Contracts.FolderS3SmbTestPayload> Create_FolderS3SmbTestPayload(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::KopiaCentral.Contracts.FolderS3SmbTestPayload>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::KopiaCentral.Contracts.FolderS3SmbTestPayload> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::KopiaCentral.Contracts.FolderS3SmbTestPayload>
                {
                    ObjectCreator = static () => new global::KopiaCentral.Contracts.FolderS3SmbTestPayload(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => FolderS3SmbTestPayloadPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.FolderS3SmbTestPayload).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = FolderS3SmbTestPayloadSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::KopiaCentral.Contracts.FolderS3SmbTestPayload>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] FolderS3SmbTestPayloadPropInit(global::System.Text.Json.JsonSerializerOptions options)
{
    var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

    var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
    {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(global::KopiaCentral.Contracts.FolderS3SmbTestPayload),
        Converter = null,
        Getter = static obj => ((global::KopiaCentral.Contracts.FolderS3SmbTestPayload)obj).SmbUserName,
        Setter = static (obj, value) => ((global::KopiaCentral.Contracts.FolderS3SmbTestPayload)obj).SmbUserName = value!,
        IgnoreCondition = null,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = null,
        PropertyName = "SmbUserName",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.FolderS3SmbTestPayload).GetProperty("SmbUserName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
    };
    properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

    var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
    {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(global::KopiaCentral.Contracts.FolderS3SmbTestPayload),
        Converter = null,
        Getter = static obj => ((global::KopiaCentral.Contracts.FolderS3SmbTestPayload)obj).SmbPassword,
        Setter = static (obj, value) => ((global::KopiaCentral.Contracts.FolderS3SmbTestPayload)obj).SmbPassword = value!,
        IgnoreCondition = null,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = null,
        PropertyName = "SmbPassword",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.FolderS3SmbTestPayload).GetProperty("SmbPassword", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
    };
    properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

    return properties;
}
private void FolderS3SmbTestPayloadSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::KopiaCentral.Contracts.FolderS3SmbTestPayload? value)
{
    if (value is null)
    {
        writer.WriteNullValue();
        return;
    }

    writer.WriteStartObject();
    writer.WriteString(PropName_SmbUserName, value.SmbUserName);
    writer.WriteString(PropName_SmbPassword, value.SmbPassword);
    writer.WriteEndObject();
}
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::KopiaCentral.Contracts.FolderS3StatusDto> FolderS3StatusDto
        {
            get => _FolderS3StatusDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::KopiaCentral.Contracts.FolderS3StatusDto>)Options.GetTypeInfo(typeof(global::KopiaCentral.Contracts.FolderS3StatusDto));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::KopiaCentral.Contracts.FolderS3StatusDto> Create_FolderS3StatusDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::KopiaCentral.Contracts.FolderS3StatusDto>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::KopiaCentral.Contracts.FolderS3StatusDto> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::KopiaCentral.Contracts.FolderS3StatusDto>
                {
                    ObjectCreator = static () => new global::KopiaCentral.Contracts.FolderS3StatusDto(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => FolderS3StatusDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.FolderS3StatusDto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = FolderS3StatusDtoSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::KopiaCentral.Contracts.FolderS3StatusDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
