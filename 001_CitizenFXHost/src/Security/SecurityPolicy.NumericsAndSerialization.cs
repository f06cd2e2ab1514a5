/*
 * Extends a CasPolicyBuilder with sandbox rules that let script code use the reflection type
 * extensions, arbitrary-size numerics, the serialization binder type and much of System.Text.Json.
 * Each method takes a builder, adds Allow bindings and returns what the last Allow call hands
 * back, so callers can chain these methods with other policy methods. The bindings come in three
 * forms. An assembly binding at Public opens every public member of a loaded assembly. A type
 * binding at Public opens a whole type's public surface. A type binding at None opens only the
 * constructors and methods listed after it.
 */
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
        // Assembly.Load resolves the assembly by its simple name. If it cannot be found, Load
        // throws, and the method fails before any binding is added. Binding the whole assembly at
        // Public grants each public type and member in it to scripts, with no per-method list,
        // while its non-public members get nothing from this rule.
        return builder
            .Allow(new AssemblyBinding(Assembly.Load("System.Reflection.TypeExtensions"), Accessibility.Public));
    }

    /// <summary>
    /// Allows use of arbitrary-size numbers.
    /// </summary>
    /// <param name="builder">The policy builder.</param>
    /// <returns>The policy builder.</returns>
    public static CasPolicyBuilder WithSandboxedSystemRuntimeNumerics(CasPolicyBuilder builder)
    {
        // This uses the same whole-assembly pattern as the reflection extensions:
        // System.Runtime.Numerics is loaded by name and all of its public surface is opened, which
        // includes BigInteger and Complex. A failed load throws here too, before the builder is
        // changed.
        return builder
            .Allow(new AssemblyBinding(Assembly.Load("System.Runtime.Numerics"), Accessibility.Public));
    }

    /// <summary>
    /// Allows serialization/deserialization.
    /// </summary>
    /// <param name="builder">The policy builder.</param>
    /// <returns>The policy builder.</returns>
    public static CasPolicyBuilder WithSandboxedSystemRuntimeSerializationFormatters(CasPolicyBuilder builder)
    {
        // Only the single SerializationBinder type is opened, and it is referenced by typeof, so
        // there is no name lookup that could fail at run time. Its public members become callable,
        // but the other types in System.Runtime.Serialization gain nothing from this method.
        return builder
            .Allow(new TypeBinding(typeof(System.Runtime.Serialization.SerializationBinder), Accessibility.Public));
    }

    /// <summary>
    /// Sets up permissions for using System.Text.Json.
    /// </summary>
    /// <param name="builder">The policy builder.</param>
    /// <returns>The policy builder.</returns>
    public static CasPolicyBuilder WithSandboxedSystemTextJson(CasPolicyBuilder builder)
    {
        // Properties and indexers are listed by their accessor method names such as get_Default or
        // set_Encoder, because that is how the runtime names them. Types bound at None open only
        // what follows them. For example, JavaScriptEncoder exposes just its built-in instances,
        // which a script can pass to JsonSerializerOptions through set_Encoder. A parameter-type
        // array selects one overload, as with the two Equals entries on JsonEncodedText. Generic
        // types are bound by their open definitions, such as JsonConverter<>. JsonMetadataServices
        // is bound at None with no members added.
        return builder
            .Allow(new TypeBinding(typeof(JavaScriptEncoder), Accessibility.None)
                .WithMethod("get_Default", Accessibility.Public)
                .WithMethod("get_UnsafeRelaxedJsonEscaping", Accessibility.Public)
                .WithMethod("get_MaxOutputCharactersPerInputCharacter", Accessibility.Public))
            .Allow(new TypeBinding(typeof(UnicodeRange), Accessibility.Public))
            .Allow(new TypeBinding(typeof(UnicodeRanges), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonNamingPolicy), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonCommentHandling), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonSerializerDefaults), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonDocument), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonDocumentOptions), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonElement), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonProperty), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonValueKind), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonEncodedText), Accessibility.None)
                .WithMethod("get_EncodedUtf8Bytes", Accessibility.Public)
                .WithMethod("get_Value", Accessibility.Public)
                .WithMethod("Equals", [typeof(JsonEncodedText)], Accessibility.Public)
                .WithMethod("Equals", [typeof(object)], Accessibility.Public)
                .WithMethod("ToString", Accessibility.Public)
                .WithMethod("GetHashCode", Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonException), Accessibility.None)
                .WithConstructor([typeof(string), typeof(Exception)], Accessibility.Public)
                .WithConstructor([typeof(string)], Accessibility.Public)
                .WithConstructor([], Accessibility.Public)
                .WithMethod("GetObjectData", Accessibility.Public)
                .WithMethod("get_LineNumber", Accessibility.Public)
                .WithMethod("get_BytePositionInLine", Accessibility.Public)
                .WithMethod("get_Message", Accessibility.Public)
                .WithMethod("get_Path", Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonTokenType), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonReaderOptions), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonReaderState), Accessibility.Public))
            .Allow(new TypeBinding(typeof(Utf8JsonReader), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonSerializer), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonSerializerOptions), Accessibility.None)
                .WithMethod("GetTypeInfo", Accessibility.Public)
                .WithMethod("TryGetTypeInfo", Accessibility.Public)
                .WithMethod("get_Converters", Accessibility.Public)
                .WithMethod("GetConverter", Accessibility.Public)
                .WithMethod("get_Default", Accessibility.Public)
                .WithMethod("get_Encoder", Accessibility.Public)
                .WithMethod("set_Encoder", Accessibility.Public)
                .WithConstructor([], Accessibility.Public)
                .WithConstructor([typeof(JsonSerializerOptions)], Accessibility.Public)
                .WithConstructor([typeof(JsonSerializerDefaults)], Accessibility.Public)
                .WithMethod("AddContext", Accessibility.Public)
                .WithMethod("get_TypeInfoResolver", Accessibility.Public)
                .WithMethod("set_TypeInfoResolver", Accessibility.Public)
                .WithMethod("get_TypeInfoResolverChain", Accessibility.Public)
                .WithMethod("get_AllowTrailingCommas", Accessibility.Public)
                .WithMethod("set_AllowTrailingCommas", Accessibility.Public)
                .WithMethod("get_DefaultBufferSize", Accessibility.Public)
                .WithMethod("set_DefaultBufferSize", Accessibility.Public)
                .WithMethod("get_DictionaryKeyPolicy", Accessibility.Public)
                .WithMethod("set_DictionaryKeyPolicy", Accessibility.Public)
                .WithMethod("get_IgnoreNullValues", Accessibility.Public)
                .WithMethod("set_IgnoreNullValues", Accessibility.Public)
                .WithMethod("get_DefaultIgnoreCondition", Accessibility.Public)
                .WithMethod("set_DefaultIgnoreCondition", Accessibility.Public)
                .WithMethod("get_NumberHandling", Accessibility.Public)
                .WithMethod("set_NumberHandling", Accessibility.Public)
                .WithMethod("get_PreferredObjectCreationHandling", Accessibility.Public)
                .WithMethod("set_PreferredObjectCreationHandling", Accessibility.Public)
                .WithMethod("get_IgnoreReadOnlyProperties", Accessibility.Public)
                .WithMethod("set_IgnoreReadOnlyProperties", Accessibility.Public)
                .WithMethod("get_IgnoreReadOnlyFields", Accessibility.Public)
                .WithMethod("set_IgnoreReadOnlyFields", Accessibility.Public)
                .WithMethod("get_IncludeFields", Accessibility.Public)
                .WithMethod("set_IncludeFields", Accessibility.Public)
                .WithMethod("get_MaxDepth", Accessibility.Public)
                .WithMethod("set_MaxDepth", Accessibility.Public)
                .WithMethod("get_PropertyNamingPolicy", Accessibility.Public)
                .WithMethod("set_PropertyNamingPolicy", Accessibility.Public)
                .WithMethod("get_PropertyNameCaseInsensitive", Accessibility.Public)
                .WithMethod("set_PropertyNameCaseInsensitive", Accessibility.Public)
                .WithMethod("get_ReadCommentHandling", Accessibility.Public)
                .WithMethod("set_ReadCommentHandling", Accessibility.Public)
                .WithMethod("get_UnknownTypeHandling", Accessibility.Public)
                .WithMethod("set_UnknownTypeHandling", Accessibility.Public)
                .WithMethod("get_UnmappedMemberHandling", Accessibility.Public)
                .WithMethod("set_UnmappedMemberHandling", Accessibility.Public)
                .WithMethod("get_WriteIndented", Accessibility.Public)
                .WithMethod("set_WriteIndented", Accessibility.Public)
                .WithMethod("get_ReferenceHandler", Accessibility.Public)
                .WithMethod("set_ReferenceHandler", Accessibility.Public)
                .WithMethod("get_IsReadOnly", Accessibility.Public)
                .WithMethod("get_IndentCharacter", Accessibility.Public)
                .WithMethod("set_IndentCharacter", Accessibility.Public)
                .WithMethod("get_IndentSize", Accessibility.Public)
                .WithMethod("set_IndentSize", Accessibility.Public)
                .WithMethod("set_NewLine",  Accessibility.Public)
                .WithMethod("get_NewLine", Accessibility.Public)
                .WithMethod("get_RespectNullableAnnotations", Accessibility.Public)
                .WithMethod("set_RespectNullableAnnotations", Accessibility.Public)
                .WithMethod("set_RespectRequiredConstructorParameters", Accessibility.Public)
                .WithMethod("get_RespectRequiredConstructorParameters", Accessibility.Public)
                .WithMethod("set_AllowDuplicateProperties", Accessibility.Public)
                .WithMethod("get_AllowDuplicateProperties", Accessibility.Public)
                .WithMethod("MakeReadOnly", [], Accessibility.Public)
                .WithMethod("MakeReadOnly", [typeof(bool)], Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonWriterOptions), Accessibility.None)
                .WithMethod("get_Indented", Accessibility.Public)
                .WithMethod("set_Indented", Accessibility.Public)
                .WithMethod("get_MaxDepth", Accessibility.Public)
                .WithMethod("set_MaxDepth", Accessibility.Public)
                .WithMethod("get_SkipValidation", Accessibility.Public)
                .WithMethod("set_SkipValidation", Accessibility.Public)
                .WithMethod("get_IndentCharacter", Accessibility.Public)
                .WithMethod("set_IndentCharacter", Accessibility.Public)
                .WithMethod("get_IndentSize", Accessibility.Public)
                .WithMethod("set_IndentSize", Accessibility.Public)
                .WithMethod("set_NewLine",  Accessibility.Public)
                .WithMethod("get_NewLine", Accessibility.Public))
            .Allow(new TypeBinding(typeof(Utf8JsonWriter), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonArray), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonNode), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonNodeOptions), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonObject), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonValue), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonIgnoreCondition), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonKnownNamingPolicy), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonNumberHandling), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonObjectCreationHandling), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonUnmappedMemberHandling), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonSerializableAttribute), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonSourceGenerationMode), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonSourceGenerationOptionsAttribute), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonUnknownTypeHandling), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonObjectCreationHandlingAttribute), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonConstructorAttribute), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonConverterAttribute), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonDerivedTypeAttribute), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonExtensionDataAttribute), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonIgnoreAttribute), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonIncludeAttribute), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonNumberHandlingAttribute), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonPolymorphicAttribute), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonPropertyNameAttribute), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonRequiredAttribute), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonPropertyOrderAttribute), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonUnmappedMemberHandlingAttribute), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonNumberEnumConverter<>), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonSerializerContext), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonUnknownDerivedTypeHandling), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonConverterFactory), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonConverter<>), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonStringEnumConverter<>), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonStringEnumConverter), Accessibility.Public))
            .Allow(new TypeBinding(typeof(ReferenceHandler), Accessibility.Public))
            .Allow(new TypeBinding(typeof(ReferenceHandler<>), Accessibility.Public))
            .Allow(new TypeBinding(typeof(DefaultJsonTypeInfoResolver), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonDerivedType), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonPolymorphismOptions), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonTypeInfo<>), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonTypeInfoResolver), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonTypeInfoKind), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonCollectionInfoValues<>), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonMetadataServices), Accessibility.None))
            .Allow(new TypeBinding(typeof(JsonObjectInfoValues<>), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonParameterInfoValues), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonPropertyInfo), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonPropertyInfoValues<>), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonTypeInfo), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonSchemaExporterContext), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonAttribute), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonKnownReferenceHandler), Accessibility.Public))
            .Allow(new TypeBinding(typeof(IJsonOnDeserialized), Accessibility.Public))
            .Allow(new TypeBinding(typeof(IJsonOnDeserializing), Accessibility.Public))
            .Allow(new TypeBinding(typeof(IJsonOnSerialized), Accessibility.Public))
            .Allow(new TypeBinding(typeof(IJsonOnSerializing), Accessibility.Public))
            .Allow(new TypeBinding(typeof(JsonStringEnumMemberNameAttribute), Accessibility.Public));
    }
}
