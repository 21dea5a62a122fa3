/*
 * Supplies System.Text.Json metadata and direct writers for SecurityReportMute,
 * SecurityReportOptions and SecurityReportSummary. For each type, a Create_ method builds a
 * JsonTypeInfo from the serializer options and wires in a parameterless creator, a property array
 * built on demand by a PropInit method, and a SerializeHandler. Public properties fetch that info
 * once through Options.GetTypeInfo and keep it in a backing field. The options writer hands its
 * lists to list handlers, so a report's muted findings are written inside its options object. Each
 * property array and its handler must list the same properties, because reading uses the array
 * while the direct writer bypasses it.
 */
#pragma warning disable CS8618, CS0649, CS0169, SYSLIB1223

namespace Draretix.SecurityAnalysis.Reporting
{
    using global::System;
    using global::System.CodeDom.Compiler;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Converters;
    using global::System.Text.Json.Serialization.Metadata;

    internal sealed partial class SecurityReportJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the four string properties of SecurityReportMute in the order Host, CheckId, Key,
        /// Level. Each getter and setter casts the boxed object to SecurityReportMute, so an
        /// instance of another type would fail the cast. The array is built only when the type info
        /// first needs its properties, not when the context is created.
        /// </summary>
        private static JsonPropertyInfo[] SecurityReportMutePropInit(JsonSerializerOptions options)
        {
            // Because JsonPropertyName is left null, each JSON name is PropertyName passed through
            // the options' naming policy, if one is set. The AttributeProviderFactory lambdas put
            // off the reflection lookup until attributes are actually requested.
            JsonPropertyInfo[] properties =
            [
                JsonMetadataServices.CreatePropertyInfo<string>(
                    options,
                    new JsonPropertyInfoValues<string>
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportMute),
                        Converter = null,
                        Getter = static obj => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportMute)obj).Host,
                        Setter = static (obj, value) => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportMute)obj).Host = value,
                        IgnoreCondition = null,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = null,
                        PropertyName = "Host",
                        JsonPropertyName = null,
                        AttributeProviderFactory = static () => typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportMute).GetProperty("Host", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
                    }
                ),
                JsonMetadataServices.CreatePropertyInfo<string>(
                    options,
                    new JsonPropertyInfoValues<string>
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportMute),
                        Converter = null,
                        Getter = static obj => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportMute)obj).CheckId,
                        Setter = static (obj, value) => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportMute)obj).CheckId = value,
                        IgnoreCondition = null,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = null,
                        PropertyName = "CheckId",
                        JsonPropertyName = null,
                        AttributeProviderFactory = static () => typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportMute).GetProperty("CheckId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
                    }
                ),
                JsonMetadataServices.CreatePropertyInfo<string>(
                    options,
                    new JsonPropertyInfoValues<string>
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportMute),
                        Converter = null,
                        Getter = static obj => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportMute)obj).Key,
                        Setter = static (obj, value) => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportMute)obj).Key = value,
                        IgnoreCondition = null,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = null,
                        PropertyName = "Key",
                        JsonPropertyName = null,
                        AttributeProviderFactory = static () => typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportMute).GetProperty("Key", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
                    }
                ),
                JsonMetadataServices.CreatePropertyInfo<string>(
                    options,
                    new JsonPropertyInfoValues<string>
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportMute),
                        Converter = null,
                        Getter = static obj => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportMute)obj).Level,
                        Setter = static (obj, value) => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportMute)obj).Level = value,
                        IgnoreCondition = null,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = null,
                        PropertyName = "Level",
                        JsonPropertyName = null,
                        AttributeProviderFactory = static () => typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportMute).GetProperty("Level", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
                    }
                )
            ];
            // Only Host and CheckId are marked non-nullable. When the options respect nullable
            // annotations, a null in either is rejected on read and on write, while Key and Level
            // may stay null. The indices follow the array order above, so reordering the entries
            // means updating these indices too.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            return properties;
        }

        /// <summary>
        /// Writes a mute straight to the writer without consulting the property metadata.
        /// System.Text.Json takes this path only when the options allow it; otherwise it serializes
        /// through the properties from SecurityReportMutePropInit.
        /// </summary>
        private void SecurityReportMuteSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Draretix.SecurityAnalysis.Reporting.SecurityReportMute value)
        {
            // A null mute, for example a null entry in a Mutes list, becomes a JSON null instead
            // of an object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Members are written in the fixed order Host, CheckId, Key, Level, using the names
            // held in the PropName fields. WriteString turns a null string into JSON null, so a
            // mute with Key = null still emits a Key member with value null rather than leaving it
            // out.
            writer.WriteStartObject();
            writer.WriteString(PropName_Host, value.Host);
            writer.WriteString(PropName_CheckId, value.CheckId);
            writer.WriteString(PropName_Key, value.Key);
            writer.WriteString(PropName_Level, value.Level);
            writer.WriteEndObject();
        }

        /// <summary>
        /// On first read the type info is fetched from Options.GetTypeInfo and stored in
        /// _SecurityReportOptions. Later reads return the stored instance without another lookup.
        /// </summary>
        public JsonTypeInfo<global::Draretix.SecurityAnalysis.Reporting.SecurityReportOptions> SecurityReportOptions
        {
            get => _SecurityReportOptions ?? (_SecurityReportOptions = (JsonTypeInfo<global::Draretix.SecurityAnalysis.Reporting.SecurityReportOptions>)Options.GetTypeInfo(typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportOptions)));
        }

        /// <summary>
        /// Builds the type info for SecurityReportOptions against the given options. This is the
        /// counterpart of the cached property above.
        /// </summary>
        private JsonTypeInfo<global::Draretix.SecurityAnalysis.Reporting.SecurityReportOptions> Create_SecurityReportOptions(JsonSerializerOptions options)
        {
            // If this call yields a type info, the object metadata below is skipped entirely, and
            // only the resolver is set on the returned info.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Draretix.SecurityAnalysis.Reporting.SecurityReportOptions>(options, out JsonTypeInfo<global::Draretix.SecurityAnalysis.Reporting.SecurityReportOptions> jsonTypeInfo))
            {
                // On read, the parameterless constructor creates the instance and each property
                // setter then assigns its value. The property initializer lambda ignores its
                // argument and uses the captured options instead.
                JsonObjectInfoValues<global::Draretix.SecurityAnalysis.Reporting.SecurityReportOptions> objectInfo = new()
                {
                    ObjectCreator = static () => new global::Draretix.SecurityAnalysis.Reporting.SecurityReportOptions(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => SecurityReportOptionsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportOptions).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = SecurityReportOptionsSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Draretix.SecurityAnalysis.Reporting.SecurityReportOptions>(options, objectInfo);
                // Leaving NumberHandling null means numeric members such as CertificateExpiryDays
                // follow whatever number handling the options set.
                jsonTypeInfo.NumberHandling = null;
            }

            // This is set in both branches, so every info returned here names this context as its
            // originating resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Lists the four options properties in the order DisabledChecks, InScopeHosts,
        /// CertificateExpiryDays, Mutes. That order fixes the indices used in the nullability flags
        /// below.
        /// </summary>
        private static JsonPropertyInfo[] SecurityReportOptionsPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties =
            [
                JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<string>>(
                    options,
                    new JsonPropertyInfoValues<global::System.Collections.Generic.List<string>>
                    {
                        // DisabledChecks is a List<string> with a public setter. Under the default
                        // creation handling, a read assigns a freshly built list rather than
                        // adding to one the constructor may have created.
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportOptions),
                        Converter = null,
                        Getter = static obj => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportOptions)obj).DisabledChecks,
                        Setter = static (obj, value) => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportOptions)obj).DisabledChecks = value,
                        IgnoreCondition = null,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = null,
                        PropertyName = "DisabledChecks",
                        JsonPropertyName = null,
                        AttributeProviderFactory = static () => typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportOptions).GetProperty("DisabledChecks", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<string>), global::System.Array.Empty<global::System.Type>(), null)
                    }
                ),
                JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<string>>(
                    options,
                    new JsonPropertyInfoValues<global::System.Collections.Generic.List<string>>
                    {
                        // InScopeHosts has the same list shape and setter behaviour as
                        // DisabledChecks, and both are flagged non-nullable below.
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportOptions),
                        Converter = null,
                        Getter = static obj => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportOptions)obj).InScopeHosts,
                        Setter = static (obj, value) => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportOptions)obj).InScopeHosts = value,
                        IgnoreCondition = null,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = null,
                        PropertyName = "InScopeHosts",
                        JsonPropertyName = null,
                        AttributeProviderFactory = static () => typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportOptions).GetProperty("InScopeHosts", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<string>), global::System.Array.Empty<global::System.Type>(), null)
                    }
                ),
                JsonMetadataServices.CreatePropertyInfo<int>(
                    options,
                    new JsonPropertyInfoValues<int>
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportOptions),
                        Converter = null,
                        Getter = static obj => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportOptions)obj).CertificateExpiryDays,
                        Setter = static (obj, value) => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportOptions)obj).CertificateExpiryDays = value,
                        IgnoreCondition = null,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = null,
                        PropertyName = "CertificateExpiryDays",
                        JsonPropertyName = null,
                        AttributeProviderFactory = static () => typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportOptions).GetProperty("CertificateExpiryDays", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
                    }
                ),
                JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::Draretix.SecurityAnalysis.Reporting.SecurityReportMute>>(
                    options,
                    new JsonPropertyInfoValues<global::System.Collections.Generic.List<global::Draretix.SecurityAnalysis.Reporting.SecurityReportMute>>
                    {
                        // Mutes holds SecurityReportMute entries, whose members are described by
                        // SecurityReportMutePropInit above.
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportOptions),
                        Converter = null,
                        Getter = static obj => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportOptions)obj).Mutes,
                        Setter = static (obj, value) => ((global::Draretix.SecurityAnalysis.Reporting.SecurityReportOptions)obj).Mutes = value,
                        IgnoreCondition = null,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = null,
                        PropertyName = "Mutes",
                        JsonPropertyName = null,
                        AttributeProviderFactory = static () => typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportOptions).GetProperty("Mutes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::Draretix.SecurityAnalysis.Reporting.SecurityReportMute>), global::System.Array.Empty<global::System.Type>(), null)
                    }
                )
            ];
            // Index 2 is the int CertificateExpiryDays, which cannot be null and needs no flag.
            // Indices 0, 1 and 3 mark the three lists non-nullable, which matters only when the
            // options respect nullable annotations. In that case a null list raises an error
            // instead of being written or read as null.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;
            return properties;
        }

        /// <summary>
        /// Writes the options object directly. For each list it writes the property name first and
        /// then hands the writer to a list handler, which must emit exactly one JSON value there or
        /// the writer is left expecting a value.
        /// </summary>
        private void SecurityReportOptionsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Draretix.SecurityAnalysis.Reporting.SecurityReportOptions value)
        {
            // A null options object becomes a JSON null, and no members are written.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_DisabledChecks);
            ListStringSerializeHandler(writer, value.DisabledChecks);
            writer.WritePropertyName(PropName_InScopeHosts);
            ListStringSerializeHandler(writer, value.InScopeHosts);
            // The int is written as a bare JSON number, so CertificateExpiryDays = 30 appears as
            // 30 rather than "30".
            writer.WriteNumber(PropName_CertificateExpiryDays, value.CertificateExpiryDays);
            // Mutes is written last, so in the output the muted findings follow the two lists and
            // the expiry days.
            writer.WritePropertyName(PropName_Mutes);
            ListSecurityReportMuteSerializeHandler(writer, value.Mutes);
            writer.WriteEndObject();
        }

        /// <summary>
        /// This is the same lazy fetch-once pattern as SecurityReportOptions. The first read stores
        /// the info in _SecurityReportSummary, and later reads reuse it.
        /// </summary>
        public JsonTypeInfo<global::Draretix.SecurityAnalysis.Reporting.SecurityReportSummary> SecurityReportSummary
        {
            get => _SecurityReportSummary ?? (_SecurityReportSummary = (JsonTypeInfo<global::Draretix.SecurityAnalysis.Reporting.SecurityReportSummary>)Options.GetTypeInfo(typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportSummary)));
        }

        /// <summary>
        /// Mirrors Create_SecurityReportOptions for the summary. An info returned by the converter
        /// check wins; otherwise it builds an object info with a parameterless creator, properties
        /// built on demand and a direct writer.
        /// </summary>
        private JsonTypeInfo<global::Draretix.SecurityAnalysis.Reporting.SecurityReportSummary> Create_SecurityReportSummary(JsonSerializerOptions options)
        {
            // When this check yields an info, none of the summary's property metadata or its
            // SerializeHandler is attached.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Draretix.SecurityAnalysis.Reporting.SecurityReportSummary>(options, out JsonTypeInfo<global::Draretix.SecurityAnalysis.Reporting.SecurityReportSummary> jsonTypeInfo))
            {
                // SecurityReportSummaryPropInit runs only when the info first needs its
                // properties, and it receives the same options captured here.
                JsonObjectInfoValues<global::Draretix.SecurityAnalysis.Reporting.SecurityReportSummary> objectInfo = new()
                {
                    ObjectCreator = static () => new global::Draretix.SecurityAnalysis.Reporting.SecurityReportSummary(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => SecurityReportSummaryPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Draretix.SecurityAnalysis.Reporting.SecurityReportSummary).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = SecurityReportSummarySerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Draretix.SecurityAnalysis.Reporting.SecurityReportSummary>(options, objectInfo);
                // Number handling is left to the options, as for SecurityReportOptions.
                jsonTypeInfo.NumberHandling = null;
            }

            // Both branches set this context as the originating resolver before returning the
            // info.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
