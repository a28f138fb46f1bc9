using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;

namespace KopiaCentral.Contracts
{
    public partial class ContractsJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private void SetPolicyPayloadSerializeHandler(Utf8JsonWriter writer, global::KopiaCentral.Contracts.SetPolicyPayload? value)
        {
            // A null payload becomes the JSON literal null and not an empty object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            // WriteString writes a JSON null for a null string, so Path, UserName, Host, schedule
            // and Compression are present in every payload.
            writer.WriteString(global::KopiaCentral.Contracts.ContractsJsonContext.PropName_Path, value.Path);
            writer.WriteString(global::KopiaCentral.Contracts.ContractsJsonContext.PropName_UserName, value.UserName);
            writer.WriteString(global::KopiaCentral.Contracts.ContractsJsonContext.PropName_Host, value.Host);
            writer.WriteString(global::KopiaCentral.Contracts.ContractsJsonContext.PropName_SnapshotInterval, value.SnapshotInterval);
            writer.WriteString(global::KopiaCentral.Contracts.ContractsJsonContext.PropName_SnapshotTime, value.SnapshotTime);
            // Each retention count goes through the nullable Int32 type info, so an unset count is
            // written as a JSON null and the property is never left out. The six counts are always
            // written in the order latest, hourly, daily, weekly, monthly, annual.
            writer.WritePropertyName(global::KopiaCentral.Contracts.ContractsJsonContext.PropName_KeepLatest);
            JsonSerializer.Serialize(writer, value.KeepLatest, NullableInt32);
            writer.WritePropertyName(global::KopiaCentral.Contracts.ContractsJsonContext.PropName_KeepHourly);
            JsonSerializer.Serialize(writer, value.KeepHourly, NullableInt32);
            writer.WritePropertyName(global::KopiaCentral.Contracts.ContractsJsonContext.PropName_KeepDaily);
            JsonSerializer.Serialize(writer, value.KeepDaily, NullableInt32);
            writer.WritePropertyName(global::KopiaCentral.Contracts.ContractsJsonContext.PropName_KeepWeekly);
            JsonSerializer.Serialize(writer, value.KeepWeekly, NullableInt32);
            writer.WritePropertyName(global::KopiaCentral.Contracts.ContractsJsonContext.PropName_KeepMonthly);
            JsonSerializer.Serialize(writer, value.KeepMonthly, NullableInt32);
            writer.WritePropertyName(global::KopiaCentral.Contracts.ContractsJsonContext.PropName_KeepAnnual);
            JsonSerializer.Serialize(writer, value.KeepAnnual, NullableInt32);
            writer.WritePropertyName(global::KopiaCentral.Contracts.ContractsJsonContext.PropName_IgnoreRules);
            // Ignore rules are written through the shared list handler instead of inline.
            ListStringSerializeHandler(writer, value.IgnoreRules);
            writer.WriteString(global::KopiaCentral.Contracts.ContractsJsonContext.PropName_Compression, value.Compression);
            writer.WritePropertyName(global::KopiaCentral.Contracts.ContractsJsonContext.PropName_CloudArchiveEnabled);
            // A null CloudArchiveEnabled is written as a JSON null and not as false, so readers
            // can tell "unset" apart from "disabled".
            JsonSerializer.Serialize(writer, value.CloudArchiveEnabled, NullableBoolean);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Path is bound as a member initializer at position 0 and is declared non-nullable, so
        /// reading a policy payload treats Path differently from the other properties, which are
        /// bound through setters.
        /// </summary>
        private static JsonParameterInfoValues[] SetPolicyPayloadCtorParamInit()
        {
            return new JsonParameterInfoValues[]
            {
                new JsonParameterInfoValues
                {
                    Name = "Path",
                    ParameterType = typeof(string),
                    Position = 0,
                    IsNullable = false,
                    IsMemberInitializer = true
                }
            };
        }

        public JsonTypeInfo<global::KopiaCentral.Contracts.SnapshotFileErrorDto> SnapshotFileErrorDto
        {
            // The type info is resolved through the options on first use and then reused from the
            // field.
            get => _SnapshotFileErrorDto ??= (JsonTypeInfo<global::KopiaCentral.Contracts.SnapshotFileErrorDto>)Options.GetTypeInfo(typeof(global::KopiaCentral.Contracts.SnapshotFileErrorDto));
        }

        private JsonTypeInfo<global::KopiaCentral.Contracts.SnapshotFileErrorDto> Create_SnapshotFileErrorDto(JsonSerializerOptions options)
        {
            // When the options carry a runtime converter for this type, that converter's type info
            // is used and none of the metadata below is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::KopiaCentral.Contracts.SnapshotFileErrorDto>(options, out JsonTypeInfo<global::KopiaCentral.Contracts.SnapshotFileErrorDto> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::KopiaCentral.Contracts.SnapshotFileErrorDto> objectInfo = new JsonObjectInfoValues<global::KopiaCentral.Contracts.SnapshotFileErrorDto>
                {
                    // The parameterless constructor creates the instance first, and then each
                    // property is assigned through its setter.
                    ObjectCreator = static () => new global::KopiaCentral.Contracts.SnapshotFileErrorDto(),
                    PropertyMetadataInitializer = _ => SnapshotFileErrorDtoPropInit(options),
                    ConstructorAttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.SnapshotFileErrorDto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = SnapshotFileErrorDtoSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::KopiaCentral.Contracts.SnapshotFileErrorDto>(options, objectInfo);
                // A null NumberHandling means the setting from the options applies.
                jsonTypeInfo.NumberHandling = null;
            }

            // This is set on both branches, so the info is tagged as coming from this context even
            // when a runtime converter supplied it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] SnapshotFileErrorDtoPropInit(JsonSerializerOptions options)
        {
            // The array length must match the number of property entries filled in below. A size
            // of 2 covers Path and Error.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[2];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::KopiaCentral.Contracts.SnapshotFileErrorDto),
                Converter = null,
                Getter = static obj => ((global::KopiaCentral.Contracts.SnapshotFileErrorDto)obj).Path,
                Setter = static (obj, value) => ((global::KopiaCentral.Contracts.SnapshotFileErrorDto)obj).Path = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Path",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.SnapshotFileErrorDto).GetProperty("Path", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::KopiaCentral.Contracts.SnapshotFileErrorDto),
                Converter = null,
                Getter = static obj => ((global::KopiaCentral.Contracts.SnapshotFileErrorDto)obj).Error,
                Setter = static (obj, value) => ((global::KopiaCentral.Contracts.SnapshotFileErrorDto)obj).Error = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Error",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.SnapshotFileErrorDto).GetProperty("Error", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            return properties;
        }
        private void SnapshotFileErrorDtoSerializeHandler(Utf8JsonWriter writer, global::KopiaCentral.Contracts.SnapshotFileErrorDto? value)
        {
            // A null error record is written as a JSON null.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            // Keep these names in step with the property metadata above, because this handler and
            // the metadata describe the same shape.
            writer.WriteString(PropName_Path, value.Path);
            writer.WriteString(PropName_Error, value.Error);
            writer.WriteEndObject();
        }
        public JsonTypeInfo<global::KopiaCentral.Contracts.SnapshotInfoDto> SnapshotInfoDto
        {
            get => _SnapshotInfoDto ??= (JsonTypeInfo<global::KopiaCentral.Contracts.SnapshotInfoDto>)Options.GetTypeInfo(typeof(global::KopiaCentral.Contracts.SnapshotInfoDto));
        }

        private JsonTypeInfo<global::KopiaCentral.Contracts.SnapshotInfoDto> Create_SnapshotInfoDto(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::KopiaCentral.Contracts.SnapshotInfoDto>(options, out JsonTypeInfo<global::KopiaCentral.Contracts.SnapshotInfoDto> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::KopiaCentral.Contracts.SnapshotInfoDto> objectInfo = new JsonObjectInfoValues<global::KopiaCentral.Contracts.SnapshotInfoDto>
                {
                    // SnapshotInfoDto is also created through its parameterless constructor, and
                    // its properties are filled in afterwards.
                    ObjectCreator = static () => new global::KopiaCentral.Contracts.SnapshotInfoDto(),
                    PropertyMetadataInitializer = _ => SnapshotInfoDtoPropInit(options),
                    ConstructorAttributeProviderFactory = static () => typeof(global::KopiaCentral.Contracts.SnapshotInfoDto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = SnapshotInfoDtoSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::KopiaCentral.Contracts.SnapshotInfoDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
