using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaldeLio;

/// <summary>
/// Portable declarative recipe for resource transformation.
/// </summary>
/// <remarks>
/// Recipe artifacts are declarative procedures that can be attached proactively to resource
/// identifications or advertisements. DaldeLio treats them as closed JSON transformation
/// data and does not execute payload files, evaluate tokens, or run shell commands.
/// </remarks>
public sealed record PortableRecipe(
    [property: JsonPropertyName("schema")]
    string Schema,
    [property: JsonPropertyName("id")]
    RecipeId Id,
    [property: JsonPropertyName("producer")]
    RecipeProducer Producer,
    [property: JsonPropertyName("description")]
    RecipeDescription Description,
    [property: JsonPropertyName("policyRef")]
    RecipeReference PolicyRef,
    [property: JsonPropertyName("steps")]
    RecipeStep[] Steps,
    [property: JsonPropertyName("links")]
    RecipeLink[] Links,
    [property: JsonPropertyName("policy")]
    RecipePolicy Policy,
    [property: JsonPropertyName("attribution")]
    RecipeAttribution Attribution)
{
    /// <summary>
    /// Optional and nullable, so recipes without an "indexing" object still deserialize. Writing
    /// null is governed by the serializer options in use, not by this record.
    /// </summary>
    [JsonPropertyName("indexing")]
    public RecipeIndexing? Indexing { get; init; }

    /// <summary>
    /// Nullable and distinct from each step's EvidenceRefs. An absent array stays null rather than
    /// becoming an empty array, so callers must treat null and empty as separate cases.
    /// </summary>
    [JsonPropertyName("sourceEvidenceRefs")]
    public string[]? SourceEvidenceRefs { get; init; }

    /// <summary>
    /// Unknown top-level JSON properties are collected here so they survive a read-then-write round
    /// trip instead of being dropped. The value stays null when the input has no unrecognized
    /// properties.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalFields { get; init; }
}

/// <summary>
/// Closed portable recipe identity.
/// </summary>
public sealed record RecipeId(
    [property: JsonPropertyName("slug")]
    string Slug,
    [property: JsonPropertyName("revision")]
    string Revision)
{
    /// <summary>
    /// Extension data is also kept on the nested identity records. Unrecognized properties are
    /// preserved at every level, not only at the recipe root.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalFields { get; init; }
}

/// <summary>
/// Closed artifact producer identification.
/// </summary>
public sealed record RecipeProducer(
    [property: JsonPropertyName("kind")]
    string Kind,
    [property: JsonPropertyName("instanceId")]
    string InstanceId)
{
    /// <summary>
    /// Unknown producer fields round-trip here. Kind and InstanceId are taken from the JSON as
    /// given, and nothing in this record checks them.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalFields { get; init; }
}

/// <summary>
/// Closed artifact content description.
/// </summary>
public sealed record RecipeDescription(
    [property: JsonPropertyName("name")]
    string Name,
    [property: JsonPropertyName("digest")]
    string Digest,
    [property: JsonPropertyName("digestAlgorithm")]
    string DigestAlgorithm)
{
    /// <summary>
    /// Digest and DigestAlgorithm are plain strings with no format enforced. Any extra fields
    /// describing the content are kept here unchanged.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalFields { get; init; }
}

/// <summary>
/// A bounded recipe step with closed declarative fields.
/// </summary>
public sealed record RecipeStep(
    [property: JsonPropertyName("stepId")]
    string StepId,
    [property: JsonPropertyName("reference")]
    RecipeReference Reference,
    [property: JsonPropertyName("invocation")]
    RecipeInvocation Invocation,
    [property: JsonPropertyName("input")]
    RecipeIo Input,
    [property: JsonPropertyName("output")]
    RecipeIo Output,
    [property: JsonPropertyName("retrieval")]
    RecipeRetrieval Retrieval,
    [property: JsonPropertyName("successChecks")]
    RecipeSuccessCheck[] SuccessChecks,
    [property: JsonPropertyName("alternatives")]
    RecipeAlternative[] Alternatives,
    [property: JsonPropertyName("evidenceRefs")]
    string[] EvidenceRefs);

/// <summary>
/// Declared situation content used for recipe preparation or execution.
/// </summary>
public sealed record RecipeResourceInput(
    [property: JsonPropertyName("kind")]
    string Kind,
    [property: JsonPropertyName("resourceSlug")]
    string ResourceSlug,
    [property: JsonPropertyName("revision")]
    string Revision,
    [property: JsonPropertyName("referenceMatches")]
    RecipeResourceReferenceMatch[]? ReferenceMatches = null)
{
    /// <summary>
    /// ReferenceMatches defaults to null, not to an empty array, when the property is missing.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalFields { get; init; }
}

/// <summary>
/// A concrete resource reference match consumed by a recipe input.
/// </summary>
public sealed record RecipeResourceReferenceMatch(
    [property: JsonPropertyName("inputSlug")]
    string InputSlug,
    [property: JsonPropertyName("scheme")]
    string Scheme,
    [property: JsonPropertyName("digest")]
    string Digest)
{
    /// <summary>
    /// Preserves any additional match fields alongside InputSlug, Scheme and Digest.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalFields { get; init; }
}

/// <summary>
/// Recipe step output shape.
/// </summary>
public abstract record RecipeOutput(
    [property: JsonPropertyName("kind")]
    string Kind)
{
    /// <summary>
    /// This base record is abstract. Deserializing into RecipeOutput directly needs the serializer
    /// to map "kind" to a derived type. RecipeRepresentationOutput always passes the literal
    /// "representation", while RecipeExtensionOutput passes whatever kind it was given.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalFields { get; init; }
}

/// <summary>
/// Extension output shape.
/// </summary>
public sealed record RecipeExtensionOutput(
    [property: JsonPropertyName("kind")]
    string Kind,
    [property: JsonPropertyName("value")]
    JsonElement Value,
    [property: JsonPropertyName("projection")]
    string? Projection = null,
    [property: JsonPropertyName("role")]
    string? Role = null)
    : RecipeOutput(Kind);

/// <summary>
/// Representation output shape.
/// </summary>
public sealed record RecipeRepresentationOutput(
    [property: JsonPropertyName("capability")]
    string Capability,
    [property: JsonPropertyName("projection")]
    string Projection,
    [property: JsonPropertyName("mediaType")]
    string MediaType,
    [property: JsonPropertyName("role")]
    string Role,
    [property: JsonPropertyName("payloadPath")]
    string[]? PayloadPath = null)
    : RecipeOutput("representation");

/// <summary>
/// HTTP header selector in transport retrieval.
/// </summary>
public sealed record RecipeHeaderSelector(
    [property: JsonPropertyName("name")]
    string Name,
    [property: JsonPropertyName("value")]
    string Value)
{
    /// <summary>
    /// Header name and value are kept as literal strings. Unknown selector properties are preserved
    /// here.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalFields { get; init; }
}

/// <summary>
/// HTTP status range constraint.
/// </summary>
public sealed record RecipeHttpStatusSelector(
    [property: JsonPropertyName("min")]
    int Min,
    [property: JsonPropertyName("max")]
    int Max)
{
    /// <summary>
    /// Min and Max are stored exactly as read. This record does not check their ordering or whether
    /// they fall within valid HTTP status codes.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalFields { get; init; }
}

/// <summary>
/// Payload condition used for HTTP transport and successful checks.
/// </summary>
public sealed record RecipePayloadCondition(
    [property: JsonPropertyName("path")]
    string Path,
    [property: JsonPropertyName("value")]
    string Value)
{
    /// <summary>
    /// Path and Value are both required strings. Extra condition fields round-trip through this
    /// dictionary.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalFields { get; init; }
}

/// <summary>
/// Alternative execution mode.
/// </summary>
public sealed record RecipeAlternative(
    [property: JsonPropertyName("mode")]
    string Mode,
    [property: JsonPropertyName("reasonCode")]
    string ReasonCode,
    [property: JsonPropertyName("reference")]
    RecipeReference? Reference = null);

/// <summary>
/// Operation relationship between two steps.
/// </summary>
public sealed record RecipeLink(
    [property: JsonPropertyName("from")]
    string From,
    [property: JsonPropertyName("to")]
    string To,
    [property: JsonPropertyName("declaredState")]
    string DeclaredState,
    [property: JsonPropertyName("scenarioEvidence")]
    RecipeScenarioRef[]? ScenarioEvidence);

/// <summary>
/// Evidence-linked scenario reference within a recipe link.
/// </summary>
public sealed record RecipeScenarioRef(
    [property: JsonPropertyName("stepId")]
    string StepId,
    [property: JsonPropertyName("evidenceId")]
    string EvidenceId);

/// <summary>
/// Closed recipe policy.
/// </summary>
public sealed record RecipePolicy(
    [property: JsonPropertyName("dataClass")]
    string DataClass,
    [property: JsonPropertyName("localOnly")]
    bool? LocalOnly,
    [property: JsonPropertyName("allowUpload")]
    bool? AllowUpload,
    [property: JsonPropertyName("allowRetention")]
    bool? AllowRetention,
    [property: JsonPropertyName("allowedRecipients")]
    string[] AllowedRecipients,
    [property: JsonPropertyName("region")]
    string? Region,
    [property: JsonPropertyName("availableTools")]
    string[] AvailableTools,
    [property: JsonPropertyName("authorizationKinds")]
    string[] AuthorizationKinds,
    [property: JsonPropertyName("allowInstallation")]
    bool? AllowInstallation,
    [property: JsonPropertyName("maximumCostMinor")]
    long? MaximumCostMinor,
    [property: JsonPropertyName("currency")]
    string? Currency);

/// <summary>
/// Attribution of the recipe's producer and sources; its fields travel as read.
/// </summary>
public sealed record RecipeAttribution
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalFields { get; init; }
}

/// <summary>
/// Optional indexing hints of a recipe; its fields travel as read.
/// </summary>
public sealed record RecipeIndexing
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalFields { get; init; }
}
