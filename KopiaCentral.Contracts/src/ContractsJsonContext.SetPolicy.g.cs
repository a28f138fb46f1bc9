using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace KopiaCentral.Contracts;

public partial class ContractsJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    /// <summary>
    /// Writes a MySqlStatusDto as one JSON object without the per-property metadata path. Every
    /// field is written on every call, and none is skipped when it is null. A reader therefore
    /// always sees each key, with an explicit null where a value is absent.
    /// </summary>
    private void MySqlStatusDtoSerializeHandler(System.Text.Json.Utf8JsonWriter writer, MySqlStatusDto value)
    {
        // A null DTO becomes the JSON literal null rather than an empty object, so the caller can
        // tell "no status" apart from "status with default fields".
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        // The keys appear in exactly this order. Readers that match by name are unaffected by
        // reordering, but the output bytes change.
        writer.WriteStartObject();
        writer.WriteBoolean(PropName_Enabled, value.Enabled);
        writer.WriteString(PropName_Host, value.Host);
        writer.WriteNumber(PropName_Port, value.Port);
        writer.WriteString(PropName_User, value.User);
        // Only whether a password is configured is sent. No password value is among the fields
        // written here.
        writer.WriteBoolean(PropName_PasswordConfigured, value.PasswordConfigured);
        writer.WriteBoolean(PropName_Reachable, value.Reachable);
        writer.WriteBoolean(PropName_Running, value.Running);
        // The name is written first because Serialize emits only a value. Skipping either call
        // leaves the writer with a dangling name or a value that has no name.
        writer.WritePropertyName(PropName_RunStartedUtc);
        // Going through the nullable DateTimeOffset metadata writes a missing timestamp as null
        // instead of a default date.
        System.Text.Json.JsonSerializer.Serialize<DateTimeOffset?>(writer, value.RunStartedUtc, NullableDateTimeOffset);
        writer.WriteString(PropName_ProgressText, value.ProgressText);
        writer.WritePropertyName(PropName_ProgressPercent);
        // A null percentage stays null. Readers must treat a missing value apart from 0, which is
        // a real reading.
        System.Text.Json.JsonSerializer.Serialize<int?>(writer, value.ProgressPercent, NullableInt32);
        writer.WritePropertyName(PropName_ProgressUpdatedUtc);
        System.Text.Json.JsonSerializer.Serialize<DateTimeOffset?>(writer, value.ProgressUpdatedUtc, NullableDateTimeOffset);
        writer.WriteString(PropName_Error, value.Error);
        writer.WriteString(PropName_KopiaRepoRoot, value.KopiaRepoRoot);
        writer.WriteString(PropName_OutputDirectory, value.OutputDirectory);
        writer.WriteString(PropName_RelativeSubfolder, value.RelativeSubfolder);
        writer.WriteString(PropName_OutputDirectoryOverride, value.OutputDirectoryOverride);
        writer.WriteNumber(PropName_KeepZipDays, value.KeepZipDays);
        writer.WriteBoolean(PropName_ExcludeSystemDatabases, value.ExcludeSystemDatabases);
        writer.WriteString(PropName_ScheduleTime, value.ScheduleTime);
        writer.WritePropertyName(PropName_Databases);
        // Both database lists share one list writer, so they always have the same JSON shape.
        ListStringSerializeHandler(writer, value.Databases);
        writer.WritePropertyName(PropName_DefaultSelectedDatabases);
        ListStringSerializeHandler(writer, value.DefaultSelectedDatabases);
        writer.WritePropertyName(PropName_LastBackupUtc);
        System.Text.Json.JsonSerializer.Serialize<DateTimeOffset?>(writer, value.LastBackupUtc, NullableDateTimeOffset);
        writer.WritePropertyName(PropName_LastAttemptUtc);
        System.Text.Json.JsonSerializer.Serialize<DateTimeOffset?>(writer, value.LastAttemptUtc, NullableDateTimeOffset);
        writer.WritePropertyName(PropName_NextBackupUtc);
        System.Text.Json.JsonSerializer.Serialize<DateTimeOffset?>(writer, value.NextBackupUtc, NullableDateTimeOffset);
        writer.WriteNumber(PropName_ResumeMaxAgeDays, value.ResumeMaxAgeDays);
        writer.WriteString(PropName_LastBackupZip, value.LastBackupZip);
        writer.WritePropertyName(PropName_LastBackupSizeBytes);
        // Byte counts use long, because sizes above about 2 GB would overflow an int. Null means
        // the size is unknown, which is distinct from 0.
        System.Text.Json.JsonSerializer.Serialize<long?>(writer, value.LastBackupSizeBytes, NullableInt64);
        writer.WritePropertyName(PropName_TotalBackupBytes);
        System.Text.Json.JsonSerializer.Serialize<long?>(writer, value.TotalBackupBytes, NullableInt64);
        writer.WritePropertyName(PropName_RecentRuns);
        // Recent runs are written as a nested array through their own handler.
        ListMySqlRunLogDtoSerializeHandler(writer, value.RecentRuns);
        // This is the last field. WriteEndObject below must stay after every property write, or
        // the JSON will be malformed.
        writer.WriteBoolean(PropName_ConfigurableFromHub, value.ConfigurableFromHub);
        writer.WriteEndObject();
    }

    /// <summary>
    /// The metadata is resolved through Options on first access and then cached, so later reads
    /// return the same instance.
    /// </summary>
    public JsonTypeInfo<Contracts.SetPolicyPayload> SetPolicyPayload
        => _SetPolicyPayload ??= (JsonTypeInfo<Contracts.SetPolicyPayload>) Options.GetTypeInfo(typeof(Contracts.SetPolicyPayload));

    /// <summary>
    /// Builds the metadata used to read and write SetPolicyPayload.
    /// </summary>
    private JsonTypeInfo<Contracts.SetPolicyPayload> Create_SetPolicyPayload(System.Text.Json.JsonSerializerOptions options)
    {
        // If the options register a custom converter for this type, that converter's metadata is
        // used and everything built in this block is skipped.
        if (!TryGetTypeInfoForRuntimeCustomConverter<Contracts.SetPolicyPayload>(options, out JsonTypeInfo<Contracts.SetPolicyPayload> jsonTypeInfo))
        {
            // There is no parameterless creator. Objects are built through the parameterized
            // creator, which sets Path from args[0] at construction because Path is required. All
            // other properties are assigned afterwards through their setters.
            var objectInfo = new JsonObjectInfoValues<Contracts.SetPolicyPayload>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new Contracts.SetPolicyPayload() { Path = (string)args[0] },
                PropertyMetadataInitializer = _ => SetPolicyPayloadPropInit(options),
                ConstructorParameterMetadataInitializer = SetPolicyPayloadCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(Contracts.SetPolicyPayload).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, [], modifiers: null),
                SerializeHandler = SetPolicyPayloadSerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            jsonTypeInfo.NumberHandling = default;
        }

        // Runs on both branches, so the metadata records this context as its source even when a
        // custom converter supplied it.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Describes the 14 serialized properties of SetPolicyPayload. The array index gives each
    /// property's slot.
    /// </summary>
    private static JsonPropertyInfo[] SetPolicyPayloadPropInit(JsonSerializerOptions options)
    {
        // The size must equal the number of slots filled below (0 to 13). Adding a property
        // without growing the array throws IndexOutOfRangeException.
        var properties = new JsonPropertyInfo[14];

        // Property: Path
        var pathInfo = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Contracts.SetPolicyPayload),
            Converter = null,
            Getter = static obj => ((Contracts.SetPolicyPayload)obj).Path,
            Setter = static (obj, value) => ((Contracts.SetPolicyPayload)obj).Path = value,
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "Path",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Contracts.SetPolicyPayload).GetProperty("Path", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), [], null)
        };
        properties[0] = JsonMetadataServices.CreatePropertyInfo(options, pathInfo);
        // Deserializing a payload with no "Path" key throws a JsonException. The policy command is
        // rejected before it reaches any handler.
        properties[0].IsRequired = true;
        // When the options respect nullable annotations, a null Path is refused both on write and
        // on read. Without that setting, these two flags have no effect.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        // Property: UserName
        var userNameInfo = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Contracts.SetPolicyPayload),
            Converter = null,
            Getter = static obj => ((Contracts.SetPolicyPayload)obj).UserName,
            Setter = static (obj, value) => ((Contracts.SetPolicyPayload)obj).UserName = value,
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "UserName",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Contracts.SetPolicyPayload).GetProperty("UserName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), [], null)
        };
        // UserName, Host and the other string properties carry no required or nullability flags.
        // They may be missing from the JSON or set to null, so consumers must handle null.
        properties[1] = JsonMetadataServices.CreatePropertyInfo(options, userNameInfo);

        // Property: Host
        var hostInfo = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Contracts.SetPolicyPayload),
            Converter = null,
            Getter = static obj => ((Contracts.SetPolicyPayload)obj).Host,
            Setter = static (obj, value) => ((Contracts.SetPolicyPayload)obj).Host = value,
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "Host",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Contracts.SetPolicyPayload).GetProperty("Host", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), [], null)
        };
        properties[2] = JsonMetadataServices.CreatePropertyInfo(options, hostInfo);

        // Property: SnapshotInterval
        var snapshotIntervalInfo = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Contracts.SetPolicyPayload),
            Converter = null,
            Getter = static obj => ((Contracts.SetPolicyPayload)obj).SnapshotInterval,
            Setter = static (obj, value) => ((Contracts.SetPolicyPayload)obj).SnapshotInterval = value,
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "SnapshotInterval",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Contracts.SetPolicyPayload).GetProperty("SnapshotInterval", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), [], null)
        };
        // The interval travels as a plain string. Its format is not checked during
        // deserialization.
        properties[3] = JsonMetadataServices.CreatePropertyInfo(options, snapshotIntervalInfo);

        // Property: SnapshotTime
        var snapshotTimeInfo = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Contracts.SetPolicyPayload),
            Converter = null,
            Getter = static obj => ((Contracts.SetPolicyPayload)obj).SnapshotTime,
            Setter = static (obj, value) => ((Contracts.SetPolicyPayload)obj).SnapshotTime = value,
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "SnapshotTime",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Contracts.SetPolicyPayload).GetProperty("SnapshotTime", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), [], null)
        };
        // The time of day also travels as a plain string and is not validated here.
        properties[4] = JsonMetadataServices.CreatePropertyInfo(options, snapshotTimeInfo);

        // Property: KeepLatest (int?)
        var keepLatestInfo = new JsonPropertyInfoValues<int?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Contracts.SetPolicyPayload),
            Converter = null,
            Getter = static obj => ((Contracts.SetPolicyPayload)obj).KeepLatest,
            Setter = static (obj, value) => ((Contracts.SetPolicyPayload)obj).KeepLatest = value,
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "KeepLatest",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Contracts.SetPolicyPayload).GetProperty("KeepLatest", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int?), [], null)
        };
        // The retention counts are int?, so a missing key or JSON null gives null, which is
        // distinct from 0. Consumers must keep "leave unchanged" apart from "keep none" if both
        // meanings are used.
        properties[5] = JsonMetadataServices.CreatePropertyInfo<int?>(options, keepLatestInfo);

        // Property: KeepHourly
        var keepHourlyInfo = new JsonPropertyInfoValues<int?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Contracts.SetPolicyPayload),
            Converter = null,
            Getter = static obj => ((Contracts.SetPolicyPayload)obj).KeepHourly,
            Setter = static (obj, value) => ((Contracts.SetPolicyPayload)obj).KeepHourly = value,
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "KeepHourly",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Contracts.SetPolicyPayload).GetProperty("KeepHourly", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int?), [], null)
        };
        properties[6] = JsonMetadataServices.CreatePropertyInfo<int?>(options, keepHourlyInfo);

        // Property: KeepDaily
        var keepDailyInfo = new JsonPropertyInfoValues<int?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Contracts.SetPolicyPayload),
            Converter = null,
            Getter = static obj => ((Contracts.SetPolicyPayload)obj).KeepDaily,
            Setter = static (obj, value) => ((Contracts.SetPolicyPayload)obj).KeepDaily = value,
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "KeepDaily",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Contracts.SetPolicyPayload).GetProperty("KeepDaily", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int?), [], null)
        };
        // The same null-versus-0 rule applies to each of the remaining Keep counts.
        properties[7] = JsonMetadataServices.CreatePropertyInfo<int?>(options, keepDailyInfo);

        // Property: KeepWeekly
        var keepWeeklyInfo = new JsonPropertyInfoValues<int?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Contracts.SetPolicyPayload),
            Converter = null,
            Getter = static obj => ((Contracts.SetPolicyPayload)obj).KeepWeekly,
            Setter = static (obj, value) => ((Contracts.SetPolicyPayload)obj).KeepWeekly = value,
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "KeepWeekly",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Contracts.SetPolicyPayload).GetProperty("KeepWeekly", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int?), [], null)
        };
        properties[8] = JsonMetadataServices.CreatePropertyInfo<int?>(options, keepWeeklyInfo);

        // Property: KeepMonthly
        var keepMonthlyInfo = new JsonPropertyInfoValues<int?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Contracts.SetPolicyPayload),
            Converter = null,
            Getter = static obj => ((Contracts.SetPolicyPayload)obj).KeepMonthly,
            Setter = static (obj, value) => ((Contracts.SetPolicyPayload)obj).KeepMonthly = value,
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "KeepMonthly",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Contracts.SetPolicyPayload).GetProperty("KeepMonthly", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int?), [], null)
        };
        properties[9] = JsonMetadataServices.CreatePropertyInfo<int?>(options, keepMonthlyInfo);

        // Property: KeepAnnual
        var keepAnnualInfo = new JsonPropertyInfoValues<int?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Contracts.SetPolicyPayload),
            Converter = null,
            Getter = static obj => ((Contracts.SetPolicyPayload)obj).KeepAnnual,
            Setter = static (obj, value) => ((Contracts.SetPolicyPayload)obj).KeepAnnual = value,
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "KeepAnnual",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Contracts.SetPolicyPayload).GetProperty("KeepAnnual", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int?), [], null)
        };
        properties[10] = JsonMetadataServices.CreatePropertyInfo<int?>(options, keepAnnualInfo);

        // Property: IgnoreRules
        var ignoreRulesInfo = new JsonPropertyInfoValues<List<string>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Contracts.SetPolicyPayload),
            Converter = null,
            Getter = static obj => ((Contracts.SetPolicyPayload)obj).IgnoreRules,
            Setter = static (obj, value) => ((Contracts.SetPolicyPayload)obj).IgnoreRules = value,
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "IgnoreRules",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Contracts.SetPolicyPayload).GetProperty("IgnoreRules", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(List<string>), [], null)
        };
        // A missing key or JSON null gives a null list, while [] gives an empty one. These are two
        // different inputs. Duplicate entries are kept exactly as sent.
        properties[11] = JsonMetadataServices.CreatePropertyInfo<List<string>>(options, ignoreRulesInfo);

        // Property: Compression
        var compressionInfo = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Contracts.SetPolicyPayload),
            Converter = null,
            Getter = static obj => ((Contracts.SetPolicyPayload)obj).Compression,
            Setter = static (obj, value) => ((Contracts.SetPolicyPayload)obj).Compression = value,
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "Compression",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Contracts.SetPolicyPayload).GetProperty("Compression", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), [], null)
        };
        // The compression name is passed through as free text and is not checked against any known
        // set.
        properties[12] = JsonMetadataServices.CreatePropertyInfo(options, compressionInfo);

        // Property: CloudArchiveEnabled (bool?)
        var cloudArchiveEnabledInfo = new JsonPropertyInfoValues<bool?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Contracts.SetPolicyPayload),
            Converter = null,
            Getter = static obj => ((Contracts.SetPolicyPayload)obj).CloudArchiveEnabled,
            Setter = static (obj, value) => ((Contracts.SetPolicyPayload)obj).CloudArchiveEnabled = value,
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "CloudArchiveEnabled",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Contracts.SetPolicyPayload).GetProperty("CloudArchiveEnabled", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool?), [], null)
        };
        // The archive flag is bool?, so it has three states: true, false, and null when the key is
        // absent or null.
        properties[13] = JsonMetadataServices.CreatePropertyInfo<bool?>(options, cloudArchiveEnabledInfo);

        // Each slot is filled only once, in the same order the properties are declared above.
        return properties;
    }
}
