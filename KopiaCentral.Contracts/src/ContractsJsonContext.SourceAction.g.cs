#nullable enable
#pragma warning disable CS8618, CS1591, SYSLIB1227

namespace KopiaCentral.Contracts
{
    public partial class ContractsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SnapshotInfoDtoPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[12];
            
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>();
            info0.IsProperty = true;
            info0.IsPublic = true;
            info0.IsVirtual = false;
            info0.DeclaringType = typeof(global::KopiaCentral.Contracts.SnapshotInfoDto);
            info0.Converter = null;
            info0.Getter = static obj => ((global::KopiaCentral.Contracts.SnapshotInfoDto)obj).Id;
            info0.Setter = static (obj, value) => ((global::KopiaCentral.Contracts.SnapshotInfoDto)obj).Id = value!;
            info0.IgnoreCondition = default;
            info0.HasJsonInclude = false;
            info0.IsExtensionData = false;
            info0.NumberHandling = default;
            info0.PropertyName = "Id";
            info0.JsonPropertyName = null;
            info0.AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.SnapshotInfoDto).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null);
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>();
            info1.IsProperty = true;
            info1.IsPublic = true;
            info1.IsVirtual = false;
            info1.DeclaringType = typeof(global::KopiaCentral.Contracts.SnapshotInfoDto);
            info1.Converter = null;
            info1.Getter = static obj => ((global::KopiaCentral.Contracts.SnapshotInfoDto)obj).Path;
            info1.Setter = static (obj, value) => ((global::KopiaCentral.Contracts.SnapshotInfoDto)obj).Path = value!;
            info1.IgnoreCondition = default;
            info1.HasJsonInclude = false;
            info1.IsExtensionData = false;
            info1.NumberHandling = default;
            info1.PropertyName = "Path";
            info1.JsonPropertyName = null;
            info1.AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.SnapshotInfoDto).GetProperty("Path", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null);
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>();
            info2.IsProperty = true;
            info2.IsPublic = true;
            info2.IsVirtual = false;
            info2.DeclaringType = typeof(global::KopiaCentral.Contracts.SnapshotInfoDto);
            info2.Converter = null;
            info2.Getter = static obj => ((global::KopiaCentral.Contracts.SnapshotInfoDto)obj).Host;
            info2.Setter = static (obj, value) => ((global::KopiaCentral.Contracts.SnapshotInfoDto)obj).Host = value!;
            info2.IgnoreCondition = default;
            info2.HasJsonInclude = false;
            info2.IsExtensionData = false;
            info2.NumberHandling = default;
            info2.PropertyName = "Host";
            info2.JsonPropertyName = null;
            info2.AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.SnapshotInfoDto).GetProperty("Host", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null);
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>();
            info3.IsProperty = true;
            info3.IsPublic = true;
            info3.IsVirtual = false;
            info3.DeclaringType = typeof(global::KopiaCentral.Contracts.SnapshotInfoDto);
            info3.Converter = null;
            info3.Getter = static obj => ((global::KopiaCentral.Contracts.SnapshotInfoDto)obj).UserName;
            info3.Setter = static (obj, value) => ((global::KopiaCentral.Contracts.SnapshotInfoDto)obj).UserName = value!;
            info3.IgnoreCondition = default;
            info3.HasJsonInclude = false;
            info3.IsExtensionData = false;
            info3.NumberHandling = default;
            info3.PropertyName = "UserName";
            info3.JsonPropertyName = null;
            info3.AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.SnapshotInfoDto).GetProperty("UserName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null);
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset?>();
            info4.IsProperty = true;
            info4.IsPublic = true;
            info4.IsVirtual = false;
            info4.DeclaringType = typeof(global::KopiaCentral.Contracts.SnapshotInfoDto);
            info4.Converter = null;
            info4.Getter = static obj => ((global::KopiaCentral.Contracts.SnapshotInfoDto)obj).StartTimeUtc;
            info4.Setter = static (obj, value) => ((global::KopiaCentral.Contracts.SnapshotInfoDto)obj).StartTimeUtc = value;
            info4.IgnoreCondition = default;
            info4.HasJsonInclude = false;
            info4.IsExtensionData = false;
            info4.NumberHandling = default;
            info4.PropertyName = "StartTimeUtc";
            info4.JsonPropertyName = null;
            info4.AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.SnapshotInfoDto).GetProperty("StartTimeUtc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTimeOffset?), global::System.Array.Empty<global::System.Type>(), null);
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
            
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset?>();
            info5.IsProperty = true;
            info5.IsPublic = true;
            info5.IsVirtual = false;
            info5.DeclaringType = typeof(global::KopiaCentral.Contracts.SnapshotInfoDto);
            info5.Converter = null;
            info5.Getter = static obj => ((global::KopiaCentral.Contracts.SnapshotInfoDto)obj).EndTimeUtc;
            info5.Setter = static (obj, value) => ((global::KopiaCentral.Contracts.SnapshotInfoDto)obj).EndTimeUtc = value;
            info5.IgnoreCondition = default;
            info5.HasJsonInclude = false;
            info5.IsExtensionData = false;
            info5.NumberHandling = default;
            info5.PropertyName = "EndTimeUtc";
            info5.JsonPropertyName = null;
            info5.AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.SnapshotInfoDto).GetProperty("EndTimeUtc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTimeOffset?), global::System.Array.Empty<global::System.Type>(), null);
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);
            
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>();
            info6.IsProperty = true;
            info6.IsPublic = true;
            info6.IsVirtual = false;
            info6.DeclaringType = typeof(global::KopiaCentral.Contracts.SnapshotInfoDto);
            info6.Converter = null;
            info6.Getter = static obj => ((global::KopiaCentral.Contracts.SnapshotInfoDto)obj).SizeBytes;
            info6.Setter = static (obj, value) => ((global::KopiaCentral.Contracts.SnapshotInfoDto)obj).SizeBytes = value;
            info6.IgnoreCondition = default;
            info6.HasJsonInclude = false;
            info6.IsExtensionData = false;
            info6.NumberHandling = default;
            info6.PropertyName = "SizeBytes";
            info6.JsonPropertyName = null;
            info6.AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.SnapshotInfoDto).GetProperty("SizeBytes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null);
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);
            
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>();
            info7.IsProperty = true;
            info7.IsPublic = true;
            info7.IsVirtual = false;
            info7.DeclaringType = typeof(global::KopiaCentral.Contracts.SnapshotInfoDto);
            info7.Converter = null;
            info7.Getter = static obj => ((global::KopiaCentral.Contracts.SnapshotInfoDto)obj).ErrorCount;
            info7.Setter = static (obj, value) => ((global::KopiaCentral.Contracts.SnapshotInfoDto)obj).ErrorCount = value;
            info7.IgnoreCondition = default;
            info7.HasJsonInclude = false;
            info7.IsExtensionData = false;
            info7.NumberHandling = default;
            info7.PropertyName = "ErrorCount";
            info7.JsonPropertyName = null;
            info7.AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.SnapshotInfoDto).GetProperty("ErrorCount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null);
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);
            
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::KopiaCentral.Contracts.SnapshotFileErrorDto>>();
            info8.IsProperty = true;
            info8.IsPublic = true;
            info8.IsVirtual = false;
            info8.DeclaringType = typeof(global::KopiaCentral.Contracts.SnapshotInfoDto);
            info8.Converter = null;
            info8.Getter = static obj => ((global::KopiaCentral.Contracts.SnapshotInfoDto)obj).Errors;
            info8.Setter = static (obj, value) => ((global::KopiaCentral.Contracts.SnapshotInfoDto)obj).Errors = value!;
            info8.IgnoreCondition = default;
            info8.HasJsonInclude = false;
            info8.IsExtensionData = false;
            info8.NumberHandling = default;
            info8.PropertyName = "Errors";
            info8.JsonPropertyName = null;
            info8.AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.SnapshotInfoDto).GetProperty("Errors", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::KopiaCentral.Contracts.SnapshotFileErrorDto>), global::System.Array.Empty<global::System.Type>(), null);
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);
            properties[8].IsGetNullable = false;
            properties[8].IsSetNullable = false;
            
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>();
            info9.IsProperty = true;
            info9.IsPublic = true;
            info9.IsVirtual = false;
            info9.DeclaringType = typeof(global::KopiaCentral.Contracts.SnapshotInfoDto);
            info9.Converter = null;
            info9.Getter = static obj => ((global::KopiaCentral.Contracts.SnapshotInfoDto)obj).Incomplete;
            info9.Setter = static (obj, value) => ((global::KopiaCentral.Contracts.SnapshotInfoDto)obj).Incomplete = value;
            info9.IgnoreCondition = default;
            info9.HasJsonInclude = false;
            info9.IsExtensionData = false;
            info9.NumberHandling = default;
            info9.PropertyName = "Incomplete";
            info9.JsonPropertyName = null;
            info9.AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.SnapshotInfoDto).GetProperty("Incomplete", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null);
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info9);
            
            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>();
            info10.IsProperty = true;
            info10.IsPublic = true;
            info10.IsVirtual = false;
            info10.DeclaringType = typeof(global::KopiaCentral.Contracts.SnapshotInfoDto);
            info10.Converter = null;
            info10.Getter = static obj => ((global::KopiaCentral.Contracts.SnapshotInfoDto)obj).Description;
            info10.Setter = static (obj, value) => ((global::KopiaCentral.Contracts.SnapshotInfoDto)obj).Description = value;
            info10.IgnoreCondition = default;
            info10.HasJsonInclude = false;
            info10.IsExtensionData = false;
            info10.NumberHandling = default;
            info10.PropertyName = "Description";
            info10.JsonPropertyName = null;
            info10.AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.SnapshotInfoDto).GetProperty("Description", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null);
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info10);
            
            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<string>>();
            info11.IsProperty = true;
            info11.IsPublic = true;
            info11.IsVirtual = false;
            info11.DeclaringType = typeof(global::KopiaCentral.Contracts.SnapshotInfoDto);
            info11.Converter = null;
            info11.Getter = static obj => ((global::KopiaCentral.Contracts.SnapshotInfoDto)obj).Retention;
            info11.Setter = static (obj, value) => ((global::KopiaCentral.Contracts.SnapshotInfoDto)obj).Retention = value!;
            info11.IgnoreCondition = default;
            info11.HasJsonInclude = false;
            info11.IsExtensionData = false;
            info11.NumberHandling = default;
            info11.PropertyName = "Retention";
            info11.JsonPropertyName = null;
            info11.AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.SnapshotInfoDto).GetProperty("Retention", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<string>), global::System.Array.Empty<global::System.Type>(), null);
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info11);
            properties[11].IsGetNullable = false;
            properties[11].IsSetNullable = false;
            
            return properties;
        }
        
        
        private void SnapshotInfoDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::KopiaCentral.Contracts.SnapshotInfoDto? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartObject();
            
            writer.WriteString(PropName_Id, value.Id);
            writer.WriteString(PropName_Path, value.Path);
            writer.WriteString(PropName_Host, value.Host);
            writer.WriteString(PropName_UserName, value.UserName);
            writer.WritePropertyName(PropName_StartTimeUtc);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.StartTimeUtc, NullableDateTimeOffset);
            writer.WritePropertyName(PropName_EndTimeUtc);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.EndTimeUtc, NullableDateTimeOffset);
            writer.WriteNumber(PropName_SizeBytes, value.SizeBytes);
            writer.WriteNumber(PropName_ErrorCount, value.ErrorCount);
            writer.WritePropertyName(PropName_Errors);
            ListSnapshotFileErrorDtoSerializeHandler(writer, value.Errors);
            writer.WriteString(PropName_Incomplete, value.Incomplete);
            writer.WriteString(PropName_Description, value.Description);
            writer.WritePropertyName(PropName_Retention);
            ListStringSerializeHandler(writer, value.Retention);
            
            writer.WriteEndObject();
        }
        
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::KopiaCentral.Contracts.SourceActionPayload> SourceActionPayload
        {
            get => _SourceActionPayload ?? (_SourceActionPayload = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::KopiaCentral.Contracts.SourceActionPayload>)Options.GetTypeInfo(typeof(global::KopiaCentral.Contracts.SourceActionPayload)));
        }
        
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::KopiaCentral.Contracts.SourceActionPayload> Create_SourceActionPayload(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::KopiaCentral.Contracts.SourceActionPayload>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::KopiaCentral.Contracts.SourceActionPayload> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::KopiaCentral.Contracts.SourceActionPayload>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::KopiaCentral.Contracts.SourceActionPayload { Path = (string)args[0] },
                    PropertyMetadataInitializer = _ => SourceActionPayloadPropInit(options),
                    ConstructorParameterMetadataInitializer = SourceActionPayloadCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.SourceActionPayload).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = SourceActionPayloadSerializeHandler
                };
                
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SourceActionPayloadPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];
            
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>();
            info0.IsProperty = true;
            info0.IsPublic = true;
            info0.IsVirtual = false;
            info0.DeclaringType = typeof(global::KopiaCentral.Contracts.SourceActionPayload);
            info0.Converter = null;
            info0.Getter = static obj => ((global::KopiaCentral.Contracts.SourceActionPayload)obj).Path;
            info0.Setter = static (obj, value) => ((global::KopiaCentral.Contracts.SourceActionPayload)obj).Path = value!;
            info0.IgnoreCondition = default;
            info0.HasJsonInclude = false;
            info0.IsExtensionData = false;
            info0.NumberHandling = default;
            info0.PropertyName = "Path";
            info0.JsonPropertyName = null;
            info0.AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.SourceActionPayload).GetProperty("Path", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null);
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsRequired = true;
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>();
            info1.IsProperty = true;
            info1.IsPublic = true;
            info1.IsVirtual = false;
            info1.DeclaringType = typeof(global::KopiaCentral.Contracts.SourceActionPayload);
            info1.Converter = null;
            info1.Getter = static obj => ((global::KopiaCentral.Contracts.SourceActionPayload)obj).UserName;
            info1.Setter = static (obj, value) => ((global::KopiaCentral.Contracts.SourceActionPayload)obj).UserName = value!;
            info1.IgnoreCondition = default;
            info1.HasJsonInclude = false;
            info1.IsExtensionData = false;
            info1.NumberHandling = default;
            info1.PropertyName = "UserName";
            info1.JsonPropertyName = null;
            info1.AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.SourceActionPayload).GetProperty("UserName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null);
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>();
            info2.IsProperty = true;
            info2.IsPublic = true;
            info2.IsVirtual = false;
            info2.DeclaringType = typeof(global::KopiaCentral.Contracts.SourceActionPayload);
            info2.Converter = null;
            info2.Getter = static obj => ((global::KopiaCentral.Contracts.SourceActionPayload)obj).Host;
            info2.Setter = static (obj, value) => ((global::KopiaCentral.Contracts.SourceActionPayload)obj).Host = value!;
            info2.IgnoreCondition = default;
            info2.HasJsonInclude = false;
            info2.IsExtensionData = false;
            info2.NumberHandling = default;
            info2.PropertyName = "Host";
            info2.JsonPropertyName = null;
            info2.AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.SourceActionPayload).GetProperty("Host", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null);
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            
            return properties;
        }
        
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] SourceActionPayloadCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Path",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true
            }
        };
        
        private void SourceActionPayloadSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::KopiaCentral.Contracts.SourceActionPayload? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartObject();
            
            writer.WriteString(PropName_Path, value.Path);
            writer.WriteString(PropName_UserName, value.UserName);
            writer.WriteString(PropName_Host, value.Host);
            
            writer.WriteEndObject();
        }
        
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::KopiaCentral.Contracts.SourceStatusDto> SourceStatusDto
        {
            get => _SourceStatusDto ?? (_SourceStatusDto = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::KopiaCentral.Contracts.SourceStatusDto>)Options.GetTypeInfo(typeof(global::KopiaCentral.Contracts.SourceStatusDto)));
        }
    }
}
#nullable restore
#pragma warning restore CS8618, CS1591, SYSLIB1227
