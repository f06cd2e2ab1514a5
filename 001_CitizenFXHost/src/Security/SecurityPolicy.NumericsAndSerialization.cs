using System;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Text.Unicode;
using DouglasDwyer.CasCore;
using static DouglasDwyer.CasCore.CasPolicyBuilder;

namespace CitizenFX.Host.Security;

/// <summary>
/// Provides utilities for sandboxing scripts.
/// </summary>
public static partial class SecurityPolicy
{
    /// <summary>
    /// Allows scripts to use the reflection type extensions.
    /// </summary>
    /// <param name="builder">The policy builder.</param>
    /// <returns>The policy builder.</returns>
    public static CasPolicyBuilder WithSandboxedSystemReflectionTypeExtensions(CasPolicyBuilder builder)
    {
        // The assembly is looked up by simple name when the policy is built, not when a script
        // runs. Assembly.Load throws if the name cannot be resolved, so a missing assembly stops
        // policy construction instead of silently granting nothing. The binding covers every
        // public member of every type in the assembly, so anything it later exports becomes
        // reachable from scripts without a change here. The same builder instance is returned so
        // these helpers can be chained.
        return builder
            .Allow(new AssemblyBinding(Assembly.Load("System.Reflection.TypeExtensions"), Accessibility.PUBLIC));
    }

    /// <summary>
    /// Allows use of arbitrary-size numbers.
    /// </summary>
    /// <param name="builder">The policy builder.</param>
    /// <returns>The policy builder.</returns>
    public static CasPolicyBuilder WithSandboxedSystemRuntimeNumerics(CasPolicyBuilder builder)
    {
        // Like the reflection extensions above, the whole public surface of the assembly is
        // granted, and the assembly is resolved by name at build time. If it cannot be loaded,
        // Assembly.Load throws before this rule is added. Narrowing access to single types would
        // mean switching to per-type bindings, as the JSON rules below do.
        return builder
            .Allow(new AssemblyBinding(Assembly.Load("System.Runtime.Numerics"), Accessibility.PUBLIC));
    }

    /// <summary>
    /// Allows serialization/deserialization.
    /// </summary>
    /// <param name="builder">The policy builder.</param>
    /// <returns>The policy builder.</returns>
    public static CasPolicyBuilder WithSandboxedSystemRuntimeSerializationFormatters(CasPolicyBuilder builder)
    {
        // Only the SerializationBinder type is bound here, not its containing assembly. Other
        // public types that sit beside it stay unavailable unless another rule grants them. The
        // binding is by typeof, so the type must be resolvable at compile time.
        return builder
            .Allow(new TypeBinding(typeof(System.Runtime.Serialization.SerializationBinder), Accessibility.PUBLIC));
    }

    /// <summary>
    /// Sets up permissions for using System.Text.Json.
    /// </summary>
    /// <param name="builder">The policy builder.</param>
    /// <returns>The policy builder.</returns>
    public static CasPolicyBuilder WithSandboxedSystemTextJson(CasPolicyBuilder builder)
    {
        return builder
            .Allow(new TypeBinding(typeof(JavaScriptEncoder), Accessibility.NONE)
                .WithMethod("get_Default", Accessibility.PUBLIC)
                .WithMethod("get_UnsafeRelaxedJsonEscaping", Accessibility.PUBLIC)
                .WithMethod("get_MaxOutputCharactersPerInputCharacter", Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(UnicodeRange), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(UnicodeRanges), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonNamingPolicy), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonCommentHandling), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonSerializerDefaults), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonDocument), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonDocumentOptions), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonElement), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonProperty), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonValueKind), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonEncodedText), Accessibility.NONE)
                .WithMethod("get_EncodedUtf8Bytes", Accessibility.PUBLIC)
                .WithMethod("get_Value", Accessibility.PUBLIC)
                .WithMethod("Equals", [typeof(JsonEncodedText)], Accessibility.PUBLIC)
                .WithMethod("Equals", [typeof(object)], Accessibility.PUBLIC)
                .WithMethod("ToString", Accessibility.PUBLIC)
                .WithMethod("GetHashCode", Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonException), Accessibility.NONE)
                .WithConstructor([typeof(string), typeof(Exception)], Accessibility.PUBLIC)
                .WithConstructor([typeof(string)], Accessibility.PUBLIC)
                .WithConstructor([], Accessibility.PUBLIC)
                .WithMethod("GetObjectData", Accessibility.PUBLIC)
                .WithMethod("get_LineNumber", Accessibility.PUBLIC)
                .WithMethod("get_BytePositionInLine", Accessibility.PUBLIC)
                .WithMethod("get_Message", Accessibility.PUBLIC)
                .WithMethod("get_Path", Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonTokenType), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonReaderOptions), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonReaderState), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(Utf8JsonReader), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonSerializer), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonSerializerOptions), Accessibility.NONE)
                .WithMethod("GetTypeInfo", Accessibility.PUBLIC)
                .WithMethod("TryGetTypeInfo", Accessibility.PUBLIC)
                .WithMethod("get_Converters", Accessibility.PUBLIC)
                .WithMethod("GetConverter", Accessibility.PUBLIC)
                .WithMethod("get_Default", Accessibility.PUBLIC)
                .WithMethod("get_Encoder", Accessibility.PUBLIC)
                .WithMethod("set_Encoder", Accessibility.PUBLIC)
                .WithConstructor([], Accessibility.PUBLIC)
                .WithConstructor([typeof(JsonSerializerOptions)], Accessibility.PUBLIC)
                .WithConstructor([typeof(JsonSerializerDefaults)], Accessibility.PUBLIC)
                .WithMethod("AddContext", Accessibility.PUBLIC)
                .WithMethod("get_TypeInfoResolver", Accessibility.PUBLIC)
                .WithMethod("set_TypeInfoResolver", Accessibility.PUBLIC)
                .WithMethod("get_TypeInfoResolverChain", Accessibility.PUBLIC)
                .WithMethod("get_AllowTrailingCommas", Accessibility.PUBLIC)
                .WithMethod("set_AllowTrailingCommas", Accessibility.PUBLIC)
                .WithMethod("get_DefaultBufferSize", Accessibility.PUBLIC)
                .WithMethod("set_DefaultBufferSize", Accessibility.PUBLIC)
                .WithMethod("get_DictionaryKeyPolicy", Accessibility.PUBLIC)
                .WithMethod("set_DictionaryKeyPolicy", Accessibility.PUBLIC)
                .WithMethod("get_IgnoreNullValues", Accessibility.PUBLIC)
                .WithMethod("set_IgnoreNullValues", Accessibility.PUBLIC)
                .WithMethod("get_DefaultIgnoreCondition", Accessibility.PUBLIC)
                .WithMethod("set_DefaultIgnoreCondition", Accessibility.PUBLIC)
                .WithMethod("get_NumberHandling", Accessibility.PUBLIC)
                .WithMethod("set_NumberHandling", Accessibility.PUBLIC)
                .WithMethod("get_PreferredObjectCreationHandling", Accessibility.PUBLIC)
                .WithMethod("set_PreferredObjectCreationHandling", Accessibility.PUBLIC)
                .WithMethod("get_IgnoreReadOnlyProperties", Accessibility.PUBLIC)
                .WithMethod("set_IgnoreReadOnlyProperties", Accessibility.PUBLIC)
                .WithMethod("get_IgnoreReadOnlyFields", Accessibility.PUBLIC)
                .WithMethod("set_IgnoreReadOnlyFields", Accessibility.PUBLIC)
                .WithMethod("get_IncludeFields", Accessibility.PUBLIC)
                .WithMethod("set_IncludeFields", Accessibility.PUBLIC)
                .WithMethod("get_MaxDepth", Accessibility.PUBLIC)
                .WithMethod("set_MaxDepth", Accessibility.PUBLIC)
                .WithMethod("get_PropertyNamingPolicy", Accessibility.PUBLIC)
                .WithMethod("set_PropertyNamingPolicy", Accessibility.PUBLIC)
                .WithMethod("get_PropertyNameCaseInsensitive", Accessibility.PUBLIC)
                .WithMethod("set_PropertyNameCaseInsensitive", Accessibility.PUBLIC)
                .WithMethod("get_ReadCommentHandling", Accessibility.PUBLIC)
                .WithMethod("set_ReadCommentHandling", Accessibility.PUBLIC)
                .WithMethod("get_UnknownTypeHandling", Accessibility.PUBLIC)
                .WithMethod("set_UnknownTypeHandling", Accessibility.PUBLIC)
                .WithMethod("get_UnmappedMemberHandling", Accessibility.PUBLIC)
                .WithMethod("set_UnmappedMemberHandling", Accessibility.PUBLIC)
                .WithMethod("get_WriteIndented", Accessibility.PUBLIC)
                .WithMethod("set_WriteIndented", Accessibility.PUBLIC)
                .WithMethod("get_ReferenceHandler", Accessibility.PUBLIC)
                .WithMethod("set_ReferenceHandler", Accessibility.PUBLIC)
                .WithMethod("get_IsReadOnly", Accessibility.PUBLIC)
                .WithMethod("get_IndentCharacter", Accessibility.PUBLIC)
                .WithMethod("set_IndentCharacter", Accessibility.PUBLIC)
                .WithMethod("get_IndentSize", Accessibility.PUBLIC)
                .WithMethod("set_IndentSize", Accessibility.PUBLIC)
                .WithMethod("set_NewLine",  Accessibility.PUBLIC)
                .WithMethod("get_NewLine", Accessibility.PUBLIC)
                .WithMethod("get_RespectNullableAnnotations", Accessibility.PUBLIC)
                .WithMethod("set_RespectNullableAnnotations", Accessibility.PUBLIC)
                .WithMethod("set_RespectRequiredConstructorParameters", Accessibility.PUBLIC)
                .WithMethod("get_RespectRequiredConstructorParameters", Accessibility.PUBLIC)
                .WithMethod("set_AllowDuplicateProperties", Accessibility.PUBLIC)
                .WithMethod("get_AllowDuplicateProperties", Accessibility.PUBLIC)
                .WithMethod("MakeReadOnly", [], Accessibility.PUBLIC)
                .WithMethod("MakeReadOnly", [typeof(bool)], Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonWriterOptions), Accessibility.NONE)
                .WithMethod("get_Indented", Accessibility.PUBLIC)
                .WithMethod("set_Indented", Accessibility.PUBLIC)
                .WithMethod("get_MaxDepth", Accessibility.PUBLIC)
                .WithMethod("set_MaxDepth", Accessibility.PUBLIC)
                .WithMethod("get_SkipValidation", Accessibility.PUBLIC)
                .WithMethod("set_SkipValidation", Accessibility.PUBLIC)
                .WithMethod("get_IndentCharacter", Accessibility.PUBLIC)
                .WithMethod("set_IndentCharacter", Accessibility.PUBLIC)
                .WithMethod("get_IndentSize", Accessibility.PUBLIC)
                .WithMethod("set_IndentSize", Accessibility.PUBLIC)
                .WithMethod("set_NewLine",  Accessibility.PUBLIC)
                .WithMethod("get_NewLine", Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(Utf8JsonWriter), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonArray), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonNode), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonNodeOptions), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonObject), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonValue), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonIgnoreCondition), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonKnownNamingPolicy), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonNumberHandling), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonObjectCreationHandling), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonUnmappedMemberHandling), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonSerializableAttribute), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonSourceGenerationMode), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonSourceGenerationOptionsAttribute), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonUnknownTypeHandling), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonObjectCreationHandlingAttribute), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonConstructorAttribute), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonConverterAttribute), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonDerivedTypeAttribute), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonExtensionDataAttribute), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonIgnoreAttribute), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonIncludeAttribute), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonNumberHandlingAttribute), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonPolymorphicAttribute), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonPropertyNameAttribute), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonRequiredAttribute), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonPropertyOrderAttribute), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonUnmappedMemberHandlingAttribute), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonNumberEnumConverter<>), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonSerializerContext), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonUnknownDerivedTypeHandling), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonConverterFactory), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonConverter<>), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonStringEnumConverter<>), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonStringEnumConverter), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(ReferenceHandler), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(ReferenceHandler<>), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(DefaultJsonTypeInfoResolver), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonDerivedType), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonPolymorphismOptions), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonTypeInfo<>), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonTypeInfoResolver), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonTypeInfoKind), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonCollectionInfoValues<>), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonMetadataServices), Accessibility.NONE))
            .Allow(new TypeBinding(typeof(JsonObjectInfoValues<>), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonParameterInfoValues), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonPropertyInfo), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonPropertyInfoValues<>), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonTypeInfo), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonSchemaExporterContext), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonAttribute), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonKnownReferenceHandler), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(IJsonOnDeserialized), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(IJsonOnDeserializing), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(IJsonOnSerialized), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(IJsonOnSerializing), Accessibility.PUBLIC))
            .Allow(new TypeBinding(typeof(JsonStringEnumMemberNameAttribute), Accessibility.PUBLIC));
    }
}
