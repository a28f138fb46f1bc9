using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace KopiaCentral.Contracts {
    public partial class ContractsJsonContext : JsonSerializerContext, IJsonTypeInfoResolver {
        /// <summary>
        /// Writes every property in this fixed order, and a null member is emitted as JSON null
        /// rather than left out. A null instance becomes a bare JSON null.
        /// </summary>
        private void DiskImageStatusDtoSerializeHandler(Utf8JsonWriter writer, DiskImageStatusDto? value) {
            if (value == null) {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteBoolean(PropName_Enabled, value.Enabled);
            writer.WriteBoolean(PropName_Running, value.Running);
            writer.WritePropertyName(PropName_RunStartedUtc);
            // Nullable timestamps go through their type info so that null writes JSON null and a
            // value writes an ISO 8601 string with its offset.
            JsonSerializer.Serialize(writer, value.RunStartedUtc, NullableDateTimeOffset);
            // A null string is written as JSON null, not as an empty string.
            writer.WriteString(PropName_ProgressText, value.ProgressText);
            writer.WritePropertyName(PropName_ProgressPercent);
            JsonSerializer.Serialize(writer, value.ProgressPercent, NullableInt32);
            writer.WritePropertyName(PropName_ProgressUpdatedUtc);
            JsonSerializer.Serialize(writer, value.ProgressUpdatedUtc, NullableDateTimeOffset);
            writer.WriteString(PropName_Error, value.Error);
            writer.WriteString(PropName_KopiaRepoRoot, value.KopiaRepoRoot);
            writer.WriteString(PropName_OutputDirectory, value.OutputDirectory);
            writer.WriteString(PropName_RelativeSubfolder, value.RelativeSubfolder);
            writer.WriteString(PropName_OutputDirectoryOverride, value.OutputDirectoryOverride);
            writer.WriteString(PropName_SmbUserName, value.SmbUserName);
            writer.WriteBoolean(PropName_SmbCredentialConfigured, value.SmbCredentialConfigured);
            writer.WritePropertyName(PropName_Volumes);
            ListStringSerializeHandler(writer, value.Volumes);
            writer.WriteString(PropName_ScheduleTime, value.ScheduleTime);
            // The integers are written as plain JSON numbers. Quoted numbers are not produced
            // because no number handling is set on this type.
            writer.WriteNumber(PropName_ScheduleEveryDays, value.ScheduleEveryDays);
            writer.WriteNumber(PropName_KeepCount, value.KeepCount);
            writer.WriteNumber(PropName_RobocopyLimitMbps, value.RobocopyLimitMbps);
            writer.WritePropertyName(PropName_LastImageUtc);
            JsonSerializer.Serialize(writer, value.LastImageUtc, NullableDateTimeOffset);
            writer.WritePropertyName(PropName_LastAttemptUtc);
            JsonSerializer.Serialize(writer, value.LastAttemptUtc, NullableDateTimeOffset);
            writer.WritePropertyName(PropName_NextImageUtc);
            JsonSerializer.Serialize(writer, value.NextImageUtc, NullableDateTimeOffset);
            writer.WriteString(PropName_LastImagePath, value.LastImagePath);
            writer.WritePropertyName(PropName_LastImageSizeBytes);
            // The size is a 64-bit integer. Values above 9,007,199,254,740,992 (2^53) are exact in
            // the text but may round in readers that parse numbers as doubles.
            JsonSerializer.Serialize(writer, value.LastImageSizeBytes, NullableInt64);
            writer.WritePropertyName(PropName_ExistingImages);
            ListDiskImageFileDtoSerializeHandler(writer, value.ExistingImages);
            writer.WritePropertyName(PropName_RecentRuns);
            ListDiskImageRunLogDtoSerializeHandler(writer, value.RecentRuns);
            writer.WriteBoolean(PropName_ConfigurableFromHub, value.ConfigurableFromHub);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Built on first access and cached in the field. The cast holds because the resolver
        /// returns JsonTypeInfo&lt;EnrollRequest&gt; for this type.
        /// </summary>
        public JsonTypeInfo<EnrollRequest> EnrollRequest {
            get => _EnrollRequest ??= (JsonTypeInfo<EnrollRequest>)Options.GetTypeInfo(typeof(global::KopiaCentral.Contracts.EnrollRequest));
        }

        private JsonTypeInfo<EnrollRequest> Create_EnrollRequest(JsonSerializerOptions options) {
            // A converter registered in the options for this type takes precedence, and the
            // metadata below is then never built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<EnrollRequest>(options, out JsonTypeInfo<EnrollRequest>? objectInfo)) {
                JsonObjectInfoValues<EnrollRequest> objectInfo2 = new JsonObjectInfoValues<EnrollRequest> {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new EnrollRequest { EnrollmentToken = (string)args[0]!, Hostname = (string)args[1]! },
                    PropertyMetadataInitializer = _ => EnrollRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = EnrollRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(EnrollRequest).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, global::System.Array.Empty<global::System.Type>()),
                    SerializeHandler = EnrollRequestSerializeHandler
                };
                objectInfo = JsonMetadataServices.CreateObjectInfo<EnrollRequest>(options, objectInfo2);
                // Null means the number handling of the options applies.
                objectInfo.NumberHandling = null;
            }

            // This is set outside the branch, so info supplied by a converter in the options is
            // also tied to this context.
            objectInfo.OriginatingResolver = this;
            return objectInfo;
        }

        private static JsonPropertyInfo[] EnrollRequestPropInit(JsonSerializerOptions options) {
            // The array length must equal the number of entries filled below (indexes 0 to 4), or
            // a slot stays null.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[5];
            var info0 = new JsonPropertyInfoValues<string?> {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(EnrollRequest),
                Converter = null,
                Getter = static obj => ((EnrollRequest)obj).EnrollmentToken,
                Setter = static (obj, value) => ((EnrollRequest)obj).EnrollmentToken = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EnrollmentToken",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(EnrollRequest).GetProperty("EnrollmentToken", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // IsRequired makes reading fail with a JsonException when the token is absent from the
            // input. The two nullability flags take effect only when the options enable
            // RespectNullableAnnotations; with that on, a JSON null is rejected when reading and a
            // null value is rejected when writing.
            properties[0].IsRequired = true;
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            var info1 = new JsonPropertyInfoValues<string?> {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(EnrollRequest),
                Converter = null,
                Getter = static obj => ((EnrollRequest)obj).Hostname,
                Setter = static (obj, value) => ((EnrollRequest)obj).Hostname = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Hostname",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(EnrollRequest).GetProperty("Hostname", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsRequired = true;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            var info2 = new JsonPropertyInfoValues<string?> {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(EnrollRequest),
                Converter = null,
                Getter = static obj => ((EnrollRequest)obj).DisplayName,
                Setter = static (obj, value) => ((EnrollRequest)obj).DisplayName = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DisplayName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(EnrollRequest).GetProperty("DisplayName", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // DisplayName, OsDescription and AgentVersion are neither required nor marked
            // non-nullable. An absent value leaves the property as the type initializes it, and a
            // JSON null is stored as null.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            var info3 = new JsonPropertyInfoValues<string?> {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(EnrollRequest),
                Converter = null,
                Getter = static obj => ((EnrollRequest)obj).OsDescription,
                Setter = static (obj, value) => ((EnrollRequest)obj).OsDescription = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OsDescription",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(EnrollRequest).GetProperty("OsDescription", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            var info4 = new JsonPropertyInfoValues<string?> {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(EnrollRequest),
                Converter = null,
                Getter = static obj => ((EnrollRequest)obj).AgentVersion,
                Setter = static (obj, value) => ((EnrollRequest)obj).AgentVersion = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AgentVersion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(EnrollRequest).GetProperty("AgentVersion", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<string>(options, info4);
            return properties;
        }

        /// <summary>
        /// All five members are written, including the optional ones, so a null optional value
        /// appears as JSON null.
        /// </summary>
        private void EnrollRequestSerializeHandler(Utf8JsonWriter writer, EnrollRequest? value) {
            if (value == null) {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_EnrollmentToken, value.EnrollmentToken);
            writer.WriteString(PropName_Hostname, value.Hostname);
            writer.WriteString(PropName_DisplayName, value.DisplayName);
            writer.WriteString(PropName_OsDescription, value.OsDescription);
            writer.WriteString(PropName_AgentVersion, value.AgentVersion);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Name is matched against the incoming JSON property name, and Position is the index into
        /// args in the creator above. Both lists must change together when a required member is
        /// added or removed.
        /// </summary>
        private static JsonParameterInfoValues[] EnrollRequestCtorParamInit() => new JsonParameterInfoValues[] {
            new JsonParameterInfoValues {
                Name = "EnrollmentToken",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues {
                Name = "Hostname",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };

        /// <summary>
        /// Built on first access and cached, in the same way as EnrollRequest.
        /// </summary>
        public JsonTypeInfo<EnrollResponse> EnrollResponse {
            get => _EnrollResponse ??= (JsonTypeInfo<EnrollResponse>)Options.GetTypeInfo(typeof(global::KopiaCentral.Contracts.EnrollResponse));
        }

        /// <summary>
        /// Same flow as Create_EnrollRequest, except that all three members are required and pass
        /// through the constructor arguments.
        /// </summary>
        private JsonTypeInfo<EnrollResponse> Create_EnrollResponse(JsonSerializerOptions options) {
            if (!TryGetTypeInfoForRuntimeCustomConverter<EnrollResponse>(options, out JsonTypeInfo<EnrollResponse>? objectInfo)) {
                JsonObjectInfoValues<EnrollResponse> objectInfo2 = new JsonObjectInfoValues<EnrollResponse> {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new EnrollResponse { AgentId = (global::System.Guid)args[0]!, ApiKey = (string)args[1]!, DisplayName = (string)args[2]! },
                    PropertyMetadataInitializer = _ => EnrollResponsePropInit(options),
                    ConstructorParameterMetadataInitializer = EnrollResponseCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(EnrollResponse).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, global::System.Array.Empty<global::System.Type>()),
                    SerializeHandler = EnrollResponseSerializeHandler
                };
                objectInfo = JsonMetadataServices.CreateObjectInfo<EnrollResponse>(options, objectInfo2);
                objectInfo.NumberHandling = null;
            }

            objectInfo.OriginatingResolver = this;
            return objectInfo;
        }

        private static JsonPropertyInfo[] EnrollResponsePropInit(JsonSerializerOptions options) {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[3];
            var info0 = new JsonPropertyInfoValues<global::System.Guid> {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(EnrollResponse),
                Converter = null,
                Getter = static obj => ((EnrollResponse)obj).AgentId,
                Setter = static (obj, value) => ((EnrollResponse)obj).AgentId = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AgentId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(EnrollResponse).GetProperty("AgentId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info0);
            // No nullability flags are set because Guid cannot be null. A JSON null or a malformed
            // string for AgentId fails conversion instead.
            properties[0].IsRequired = true;
            var info1 = new JsonPropertyInfoValues<string?> {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(EnrollResponse),
                Converter = null,
                Getter = static obj => ((EnrollResponse)obj).ApiKey,
                Setter = static (obj, value) => ((EnrollResponse)obj).ApiKey = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ApiKey",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(EnrollResponse).GetProperty("ApiKey", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsRequired = true;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            var info2 = new JsonPropertyInfoValues<string?> {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(EnrollResponse),
                Converter = null,
                Getter = static obj => ((EnrollResponse)obj).DisplayName,
                Setter = static (obj, value) => ((EnrollResponse)obj).DisplayName = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DisplayName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(EnrollResponse).GetProperty("DisplayName", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsRequired = true;
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            return properties;
        }

        private void EnrollResponseSerializeHandler(Utf8JsonWriter writer, EnrollResponse? value) {
            if (value == null) {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // The Guid is written as a string in the 8-4-4-4-12 hyphenated form.
            writer.WriteString(PropName_AgentId, value.AgentId);
            writer.WriteString(PropName_ApiKey, value.ApiKey);
            writer.WriteString(PropName_DisplayName, value.DisplayName);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Positions 0 to 2 must match the args indexes used by the creator in
        /// Create_EnrollResponse.
        /// </summary>
        private static JsonParameterInfoValues[] EnrollResponseCtorParamInit() => new JsonParameterInfoValues[] {
            new JsonParameterInfoValues {
                Name = "AgentId",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues {
                Name = "ApiKey",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues {
                Name = "DisplayName",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };

        /// <summary>
        /// Built on first access and cached, in the same way as the other type info properties.
        /// </summary>
        public JsonTypeInfo<FolderS3ConfigurePayload> FolderS3ConfigurePayload {
            get => _FolderS3ConfigurePayload ??= (JsonTypeInfo<FolderS3ConfigurePayload>)Options.GetTypeInfo(typeof(global::KopiaCentral.Contracts.FolderS3ConfigurePayload));
        }

        /// <summary>
        /// This type has a parameterless constructor and no constructor parameter metadata. A fresh
        /// instance is created first, and each property read from JSON is then set onto it.
        /// </summary>
        private JsonTypeInfo<FolderS3ConfigurePayload> Create_FolderS3ConfigurePayload(JsonSerializerOptions options) {
            if (!TryGetTypeInfoForRuntimeCustomConverter<FolderS3ConfigurePayload>(options, out JsonTypeInfo<FolderS3ConfigurePayload>? objectInfo)) {
                JsonObjectInfoValues<FolderS3ConfigurePayload> objectInfo2 = new JsonObjectInfoValues<FolderS3ConfigurePayload> {
                    ObjectCreator = static () => new FolderS3ConfigurePayload(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => FolderS3ConfigurePayloadPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(FolderS3ConfigurePayload).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, global::System.Array.Empty<global::System.Type>()),
                    SerializeHandler = FolderS3ConfigurePayloadSerializeHandler
                };
                // The property list comes lazily from FolderS3ConfigurePayloadPropInit when the
                // metadata is first used.
                objectInfo = JsonMetadataServices.CreateObjectInfo<FolderS3ConfigurePayload>(options, objectInfo2);
                objectInfo.NumberHandling = null;
            }

            // This is set in both branches so that info supplied by a converter also reports this
            // context.
            objectInfo.OriginatingResolver = this;
            return objectInfo;
        }
    }
}
