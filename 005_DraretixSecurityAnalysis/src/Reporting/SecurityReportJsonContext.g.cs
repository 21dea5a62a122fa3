namespace Draretix.SecurityAnalysis.Reporting;
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportDocument))]
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
internal sealed partial class SecurityReportJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Draretix.SecurityAnalysis.Reporting.SecurityReportDocument>? _SecurityReportDocument;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Draretix.SecurityAnalysis.Reporting.SecurityReportEvidence>? _SecurityReportEvidence;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Draretix.SecurityAnalysis.Reporting.SecurityReportFinding>? _SecurityReportFinding;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Draretix.SecurityAnalysis.Reporting.SecurityReportMute>? _SecurityReportMute;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Draretix.SecurityAnalysis.Reporting.SecurityReportOptions>? _SecurityReportOptions;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Draretix.SecurityAnalysis.Reporting.SecurityReportSummary>? _SecurityReportSummary;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck>>? _ListSecurityReportCheck;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Draretix.SecurityAnalysis.Reporting.SecurityReportFinding>>? _ListSecurityReportFinding;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Draretix.SecurityAnalysis.Reporting.SecurityReportMute>>? _ListSecurityReportMute;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<int>>? _ListInt32;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<string>>? _ListString;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime>? _DateTime;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>? _Int32;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>? _String;

    private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags = global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic;

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>? _Boolean;

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Boolean
    {
        get => _Boolean ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Create_Boolean(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> jsonTypeInfo))
        {
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.BooleanConverter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck>? _SecurityReportCheck;

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck> SecurityReportCheck
    {
        get => _SecurityReportCheck ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck>)Options.GetTypeInfo(typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck> Create_SecurityReportCheck(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck> jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck>
            {
                ObjectCreator = static () => new global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck(),
                PropertyMetadataInitializer = _ => SecurityReportCheckPropInit(options),
                ConstructorAttributeProviderFactory = static () => typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck).GetConstructor(InstanceMemberBindingFlags, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                SerializeHandler = SecurityReportCheckSerializeHandler
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SecurityReportCheckPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[8];

        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck),
            Converter = null,
            Getter = static obj => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck)obj).Id,
            Setter = static (obj, value) => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck)obj).Id = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Id",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck).GetProperty("Id", InstanceMemberBindingFlags, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };

        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck),
            Converter = null,
            Getter = static obj => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck)obj).Title,
            Setter = static (obj, value) => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck)obj).Title = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Title",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck).GetProperty("Title", InstanceMemberBindingFlags, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };

        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck),
            Converter = null,
            Getter = static obj => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck)obj).Category,
            Setter = static (obj, value) => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck)obj).Category = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Category",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck).GetProperty("Category", InstanceMemberBindingFlags, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };

        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck),
            Converter = null,
            Getter = static obj => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck)obj).DefaultSeverity,
            Setter = static (obj, value) => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck)obj).DefaultSeverity = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "DefaultSeverity",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck).GetProperty("DefaultSeverity", InstanceMemberBindingFlags, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };

        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);

        var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck),
            Converter = null,
            Getter = static obj => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck)obj).Description,
            Setter = static (obj, value) => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck)obj).Description = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Description",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck).GetProperty("Description", InstanceMemberBindingFlags, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };

        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);

        var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck),
            Converter = null,
            Getter = static obj => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck)obj).Remediation,
            Setter = static (obj, value) => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck)obj).Remediation = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Remediation",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck).GetProperty("Remediation", InstanceMemberBindingFlags, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };

        properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info5);

        var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck),
            Converter = null,
            Getter = static obj => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck)obj).Cwe,
            Setter = static (obj, value) => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck)obj).Cwe = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Cwe",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck).GetProperty("Cwe", InstanceMemberBindingFlags, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };

        properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info6);

        var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck),
            Converter = null,
            Getter = static obj => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck)obj).DocumentationUrl,
            Setter = static (obj, value) => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck)obj).DocumentationUrl = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "DocumentationUrl",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck).GetProperty("DocumentationUrl", InstanceMemberBindingFlags, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };

        properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info7);

        return properties;
    }

    private void SecurityReportCheckSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheck value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteString(PropName_Id, value.Id);
        writer.WriteString(PropName_Title, value.Title);
        writer.WriteString(PropName_Category, value.Category);
        writer.WriteString(PropName_DefaultSeverity, value.DefaultSeverity);
        writer.WriteString(PropName_Description, value.Description);
        writer.WriteString(PropName_Remediation, value.Remediation);
        writer.WriteString(PropName_Cwe, value.Cwe);
        writer.WriteString(PropName_DocumentationUrl, value.DocumentationUrl);
        writer.WriteEndObject();
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheckSet>? _SecurityReportCheckSet;

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheckSet> SecurityReportCheckSet
    {
        get => _SecurityReportCheckSet ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheckSet>)Options.GetTypeInfo(typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheckSet));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheckSet> Create_SecurityReportCheckSet(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheckSet>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheckSet> jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheckSet>
            {
                ObjectCreator = static () => new global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheckSet(),
                PropertyMetadataInitializer = _ => SecurityReportCheckSetPropInit(options),
                ConstructorAttributeProviderFactory = static () => typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheckSet).GetConstructor(InstanceMemberBindingFlags, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                SerializeHandler = SecurityReportCheckSetSerializeHandler
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheckSet>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SecurityReportCheckSetPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheckSet),
            Converter = null,
            Getter = static obj => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheckSet)obj).Version,
            Setter = static (obj, value) => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheckSet)obj).Version = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Version",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheckSet).GetProperty("Version", InstanceMemberBindingFlags, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };

        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<string>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheckSet),
            Converter = null,
            Getter = static obj => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheckSet)obj).Ids,
            Setter = static (obj, value) => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheckSet)obj).Ids = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Ids",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheckSet).GetProperty("Ids", InstanceMemberBindingFlags, binder: null, typeof(global::System.Collections.Generic.List<string>), global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };

        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<string>>(options, info1);
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        return properties;
    }

    private void SecurityReportCheckSetSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Draretix.SecurityAnalysis.Reporting.SecurityReportCheckSet value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteString(PropName_Version, value.Version);
        writer.WritePropertyName(PropName_Ids);
        ListStringSerializeHandler(writer, value.Ids);
        writer.WriteEndObject();
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Draretix.SecurityAnalysis.Reporting.SecurityReportComparison>? _SecurityReportComparison;

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Draretix.SecurityAnalysis.Reporting.SecurityReportComparison> SecurityReportComparison
    {
        get => _SecurityReportComparison ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Draretix.SecurityAnalysis.Reporting.SecurityReportComparison>)Options.GetTypeInfo(typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportComparison));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Draretix.SecurityAnalysis.Reporting.SecurityReportComparison> Create_SecurityReportComparison(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Draretix.SecurityAnalysis.Reporting.SecurityReportComparison>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Draretix.SecurityAnalysis.Reporting.SecurityReportComparison> jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Draretix.SecurityAnalysis.Reporting.SecurityReportComparison>
            {
                ObjectCreator = static () => new global::Draretix.SecurityAnalysis.Reporting.SecurityReportComparison(),
                PropertyMetadataInitializer = _ => SecurityReportComparisonPropInit(options),
                ConstructorAttributeProviderFactory = static () => typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportComparison).GetConstructor(InstanceMemberBindingFlags, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                SerializeHandler = SecurityReportComparisonSerializeHandler
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Draretix.SecurityAnalysis.Reporting.SecurityReportComparison>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
