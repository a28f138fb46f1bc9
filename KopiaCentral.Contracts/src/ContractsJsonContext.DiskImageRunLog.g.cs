namespace KopiaCentral.Contracts
{
    public partial class ContractsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] DiskImageRunLogDtoPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[12];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::KopiaCentral.Contracts.DiskImageRunLogDto),
                Converter = null,
                Getter = static obj => ((global::KopiaCentral.Contracts.DiskImageRunLogDto)obj).StartedUtc,
                Setter = static (obj, value) => ((global::KopiaCentral.Contracts.DiskImageRunLogDto)obj).StartedUtc = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "StartedUtc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.DiskImageRunLogDto).GetProperty("StartedUtc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.DateTimeOffset), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::KopiaCentral.Contracts.DiskImageRunLogDto),
                Converter = null,
                Getter = static obj => ((global::KopiaCentral.Contracts.DiskImageRunLogDto)obj).FinishedUtc,
                Setter = static (obj, value) => ((global::KopiaCentral.Contracts.DiskImageRunLogDto)obj).FinishedUtc = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "FinishedUtc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.DiskImageRunLogDto).GetProperty("FinishedUtc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.DateTimeOffset?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::KopiaCentral.Contracts.DiskImageRunLogDto),
                Converter = null,
                Getter = static obj => ((global::KopiaCentral.Contracts.DiskImageRunLogDto)obj).Success,
                Setter = static (obj, value) => ((global::KopiaCentral.Contracts.DiskImageRunLogDto)obj).Success = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Success",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.DiskImageRunLogDto).GetProperty("Success", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::KopiaCentral.Contracts.DiskImageRunLogDto),
                Converter = null,
                Getter = static obj => ((global::KopiaCentral.Contracts.DiskImageRunLogDto)obj).Cancelled,
                Setter = static (obj, value) => ((global::KopiaCentral.Contracts.DiskImageRunLogDto)obj).Cancelled = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Cancelled",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.DiskImageRunLogDto).GetProperty("Cancelled", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::KopiaCentral.Contracts.DiskImageRunLogDto),
                Converter = null,
                Getter = static obj => ((global::KopiaCentral.Contracts.DiskImageRunLogDto)obj).Message,
                Setter = static (obj, value) => ((global::KopiaCentral.Contracts.DiskImageRunLogDto)obj).Message = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Message",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.DiskImageRunLogDto).GetProperty("Message", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::KopiaCentral.Contracts.DiskImageRunLogDto),
                Converter = null,
                Getter = static obj => ((global::KopiaCentral.Contracts.DiskImageRunLogDto)obj).ErrorDetail,
                Setter = static (obj, value) => ((global::KopiaCentral.Contracts.DiskImageRunLogDto)obj).ErrorDetail = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "ErrorDetail",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.DiskImageRunLogDto).GetProperty("ErrorDetail", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::KopiaCentral.Contracts.DiskImageRunLogDto),
                Converter = null,
                Getter = static obj => ((global::KopiaCentral.Contracts.DiskImageRunLogDto)obj).Volumes,
                Setter = static (obj, value) => ((global::KopiaCentral.Contracts.DiskImageRunLogDto)obj).Volumes = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Volumes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.DiskImageRunLogDto).GetProperty("Volumes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.Collections.Generic.List<string>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);
            properties[6].IsGetNullable = false;
            properties[6].IsSetNullable = false;

            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::KopiaCentral.Contracts.DiskImageRunLogDto),
                Converter = null,
                Getter = static obj => ((global::KopiaCentral.Contracts.DiskImageRunLogDto)obj).ImageFiles,
                Setter = static (obj, value) => ((global::KopiaCentral.Contracts.DiskImageRunLogDto)obj).ImageFiles = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "ImageFiles",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.DiskImageRunLogDto).GetProperty("ImageFiles", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.Collections.Generic.List<string>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);
            properties[7].IsGetNullable = false;
            properties[7].IsSetNullable = false;

            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::KopiaCentral.Contracts.DiskImageRunLogDto),
                Converter = null,
                Getter = static obj => ((global::KopiaCentral.Contracts.DiskImageRunLogDto)obj).TotalSizeBytes,
                Setter = static (obj, value) => ((global::KopiaCentral.Contracts.DiskImageRunLogDto)obj).TotalSizeBytes = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "TotalSizeBytes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.DiskImageRunLogDto).GetProperty("TotalSizeBytes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(long), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);

            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::KopiaCentral.Contracts.DiskImageRunLogDto),
                Converter = null,
                Getter = static obj => ((global::KopiaCentral.Contracts.DiskImageRunLogDto)obj).Trigger,
                Setter = static (obj, value) => ((global::KopiaCentral.Contracts.DiskImageRunLogDto)obj).Trigger = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Trigger",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.DiskImageRunLogDto).GetProperty("Trigger", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info9);
            properties[9].IsGetNullable = false;
            properties[9].IsSetNullable = false;

            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::KopiaCentral.Contracts.DiskImageRunLogDto),
                Converter = null,
                Getter = static obj => ((global::KopiaCentral.Contracts.DiskImageRunLogDto)obj).ResumeCount,
                Setter = static (obj, value) => ((global::KopiaCentral.Contracts.DiskImageRunLogDto)obj).ResumeCount = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "ResumeCount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.DiskImageRunLogDto).GetProperty("ResumeCount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info10);

            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::KopiaCentral.Contracts.DiskImageRunLogDto),
                Converter = null,
                Getter = static obj => ((global::KopiaCentral.Contracts.DiskImageRunLogDto)obj).Partial,
                Setter = static (obj, value) => ((global::KopiaCentral.Contracts.DiskImageRunLogDto)obj).Partial = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Partial",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.DiskImageRunLogDto).GetProperty("Partial", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info11);
            return properties;
        }
        private void DiskImageRunLogDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::KopiaCentral.Contracts.DiskImageRunLogDto value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_StartedUtc, value.StartedUtc);
            writer.WritePropertyName(PropName_FinishedUtc);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.FinishedUtc, NullableDateTimeOffset);
            writer.WriteBoolean(PropName_Success, value.Success);
            writer.WriteBoolean(PropName_Cancelled, value.Cancelled);
            writer.WriteString(PropName_Message, value.Message);
            writer.WriteString(PropName_ErrorDetail, value.ErrorDetail);
            writer.WritePropertyName(PropName_Volumes);
            ListStringSerializeHandler(writer, value.Volumes);
            writer.WritePropertyName(PropName_ImageFiles);
            ListStringSerializeHandler(writer, value.ImageFiles);
            writer.WriteNumber(PropName_TotalSizeBytes, value.TotalSizeBytes);
            writer.WriteString(PropName_Trigger, value.Trigger);
            writer.WriteNumber(PropName_ResumeCount, value.ResumeCount);
            writer.WriteBoolean(PropName_Partial, value.Partial);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source-generated JSON serialization contract for the <see cref="global::KopiaCentral.Contracts.DiskImageStatusDto"/> type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::KopiaCentral.Contracts.DiskImageStatusDto> DiskImageStatusDto
        {
            get => _DiskImageStatusDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::KopiaCentral.Contracts.DiskImageStatusDto>)Options.GetTypeInfo(typeof(global::KopiaCentral.Contracts.DiskImageStatusDto));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::KopiaCentral.Contracts.DiskImageStatusDto> Create_DiskImageStatusDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::KopiaCentral.Contracts.DiskImageStatusDto>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::KopiaCentral.Contracts.DiskImageStatusDto> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::KopiaCentral.Contracts.DiskImageStatusDto>
                {
                    ObjectCreator = static () => new global::KopiaCentral.Contracts.DiskImageStatusDto(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => DiskImageStatusDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.DiskImageStatusDto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = DiskImageStatusDtoSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::KopiaCentral.Contracts.DiskImageStatusDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
