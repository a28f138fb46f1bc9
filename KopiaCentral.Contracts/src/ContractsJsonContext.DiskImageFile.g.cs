using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using PI = System.Text.Json.Serialization.Metadata.JsonPropertyInfo;
using JMS = System.Text.Json.Serialization.Metadata.JsonMetadataServices;
namespace KopiaCentral.Contracts
{
    public partial class ContractsJsonContext : JsonSerializerContext
    {
        /// <summary>
        /// Defines the type information for KopiaCentral.Contracts.DiskImageRunLogDto type.
        /// </summary>
        public JsonTypeInfo<DiskImageRunLogDto> DiskImageRunLogDto => _DiskImageRunLogDto ?? (_DiskImageRunLogDto = (JsonTypeInfo<DiskImageRunLogDto>)Options.GetTypeInfo(typeof(DiskImageRunLogDto)));

        /// <summary>
        /// Builds the metadata for DiskImageRunLogDto on first request through the
        /// DiskImageRunLogDto property. The property caches the result, so this runs at most once
        /// per context unless two threads race on the first access.
        /// </summary>
        private JsonTypeInfo<DiskImageRunLogDto> Create_DiskImageRunLogDto(JsonSerializerOptions options)
        {
            // If the options hold a converter for DiskImageRunLogDto, that converter's metadata is
            // used and the object description below is skipped entirely.
            if (!TryGetTypeInfoForRuntimeCustomConverter<DiskImageRunLogDto>(options, out JsonTypeInfo<DiskImageRunLogDto> jsonTypeInfo))
            {
                // Instances are created through the parameterless constructor, and every property
                // is then filled through its setter. No constructor parameters are bound.
                JsonObjectInfoValues<DiskImageRunLogDto> objectInfo = new JsonObjectInfoValues<DiskImageRunLogDto>
                {
                    ObjectCreator = static () => new global::KopiaCentral.Contracts.DiskImageRunLogDto(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => DiskImageRunLogDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.DiskImageRunLogDto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = DiskImageRunLogDtoSerializeHandler
                };

                jsonTypeInfo = JMS.CreateObjectInfo<DiskImageRunLogDto>(options, objectInfo);
                // Null means the NumberHandling from the options applies. With the default
                // options, quoted numbers such as "SizeBytes": "42" are rejected.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both paths, including the converter path, so the result is always tied to
            // this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds the seven property descriptors for DiskImageFileDto. Each array slot is filled
        /// exactly once, so a new property needs the array size raised to match.
        /// </summary>
        private static PI[] DiskImageFileDtoPropInit(JsonSerializerOptions options)
        {
            PI[] properties = new PI[7];

            JsonPropertyInfoValues<string> info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::KopiaCentral.Contracts.DiskImageFileDto),
                Converter = null,
                Getter = static obj => ((global::KopiaCentral.Contracts.DiskImageFileDto)obj).Path,
                Setter = static (obj, value) => ((global::KopiaCentral.Contracts.DiskImageFileDto)obj).Path = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Path",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.DiskImageFileDto).GetProperty("Path", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Type.EmptyTypes, null)
            };

            properties[0] = JMS.CreatePropertyInfo<string>(options, info0);
            // Path is marked non-nullable for both reading and writing. When the options respect
            // nullable annotations, a null Path fails in either direction. RunMessage and
            // RunErrorDetail leave these flags unset and accept null.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            JsonPropertyInfoValues<long> info1 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::KopiaCentral.Contracts.DiskImageFileDto),
                Converter = null,
                Getter = static obj => ((global::KopiaCentral.Contracts.DiskImageFileDto)obj).SizeBytes,
                Setter = static (obj, value) => ((global::KopiaCentral.Contracts.DiskImageFileDto)obj).SizeBytes = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SizeBytes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.DiskImageFileDto).GetProperty("SizeBytes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Type.EmptyTypes, null)
            };

            properties[1] = JMS.CreatePropertyInfo<long>(options, info1);

            JsonPropertyInfoValues<global::System.DateTimeOffset> info2 = new JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::KopiaCentral.Contracts.DiskImageFileDto),
                Converter = null,
                Getter = static obj => ((global::KopiaCentral.Contracts.DiskImageFileDto)obj).CreatedUtc,
                Setter = static (obj, value) => ((global::KopiaCentral.Contracts.DiskImageFileDto)obj).CreatedUtc = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CreatedUtc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.DiskImageFileDto).GetProperty("CreatedUtc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTimeOffset), global::System.Type.EmptyTypes, null)
            };

            properties[2] = JMS.CreatePropertyInfo<global::System.DateTimeOffset>(options, info2);

            // RunSuccess has three states. Null, meaning no result was recorded, is kept distinct
            // from false on both read and write.
            JsonPropertyInfoValues<bool?> info3 = new JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::KopiaCentral.Contracts.DiskImageFileDto),
                Converter = null,
                Getter = static obj => ((global::KopiaCentral.Contracts.DiskImageFileDto)obj).RunSuccess,
                Setter = static (obj, value) => ((global::KopiaCentral.Contracts.DiskImageFileDto)obj).RunSuccess = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RunSuccess",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.DiskImageFileDto).GetProperty("RunSuccess", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool?), global::System.Type.EmptyTypes, null)
            };

            properties[3] = JMS.CreatePropertyInfo<bool?>(options, info3);

            JsonPropertyInfoValues<bool> info4 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::KopiaCentral.Contracts.DiskImageFileDto),
                Converter = null,
                Getter = static obj => ((global::KopiaCentral.Contracts.DiskImageFileDto)obj).RunCancelled,
                Setter = static (obj, value) => ((global::KopiaCentral.Contracts.DiskImageFileDto)obj).RunCancelled = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RunCancelled",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.DiskImageFileDto).GetProperty("RunCancelled", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Type.EmptyTypes, null)
            };

            properties[4] = JMS.CreatePropertyInfo<bool>(options, info4);

            JsonPropertyInfoValues<string> info5 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::KopiaCentral.Contracts.DiskImageFileDto),
                Converter = null,
                Getter = static obj => ((global::KopiaCentral.Contracts.DiskImageFileDto)obj).RunMessage,
                Setter = static (obj, value) => ((global::KopiaCentral.Contracts.DiskImageFileDto)obj).RunMessage = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RunMessage",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.DiskImageFileDto).GetProperty("RunMessage", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Type.EmptyTypes, null)
            };

            properties[5] = JMS.CreatePropertyInfo<string>(options, info5);

            JsonPropertyInfoValues<string> info6 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::KopiaCentral.Contracts.DiskImageFileDto),
                Converter = null,
                Getter = static obj => ((global::KopiaCentral.Contracts.DiskImageFileDto)obj).RunErrorDetail,
                Setter = static (obj, value) => ((global::KopiaCentral.Contracts.DiskImageFileDto)obj).RunErrorDetail = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RunErrorDetail",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.DiskImageFileDto).GetProperty("RunErrorDetail", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Type.EmptyTypes, null)
            };

            properties[6] = JMS.CreatePropertyInfo<string>(options, info6);

            return properties;
        }

        /// <summary>
        /// Writes the properties directly in a fixed order and never reads the array from
        /// DiskImageFileDtoPropInit. A property added, renamed or removed there must be changed
        /// here as well, or reading and writing will disagree.
        /// </summary>
        private void DiskImageFileDtoSerializeHandler(Utf8JsonWriter writer, global::KopiaCentral.Contracts.DiskImageFileDto? value)
        {
            // A null DTO becomes a JSON null instead of an empty object, and nothing further is
            // written.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // WriteString with a null string writes a JSON null, not an empty string.
            writer.WriteString(PropName_Path, value.Path);
            writer.WriteNumber(PropName_SizeBytes, value.SizeBytes);
            // DateTimeOffset is written in ISO 8601 form with its offset, so a non-UTC value keeps
            // its offset.
            writer.WriteString(PropName_CreatedUtc, value.CreatedUtc);

            // Utf8JsonWriter has no overload for a nullable bool, so the property name is written
            // first and the value is handed to the NullableBoolean metadata. That writes true,
            // false or null. Swapping these two calls would produce invalid JSON.
            writer.WritePropertyName(PropName_RunSuccess);
            JsonSerializer.Serialize(writer, value.RunSuccess, NullableBoolean);
            writer.WriteBoolean(PropName_RunCancelled, value.RunCancelled);
            // A null RunMessage or RunErrorDetail is written as JSON null rather than omitted, so
            // the keys are always present.
            writer.WriteString(PropName_RunMessage, value.RunMessage);
            writer.WriteString(PropName_RunErrorDetail, value.RunErrorDetail);

            writer.WriteEndObject();
        }
    }
}
