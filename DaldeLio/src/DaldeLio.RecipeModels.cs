/*
 * Immutable records, compared by value, describing a recipe's invocation, input and output shape,
 * retrieval and success check; RecipeIo nests RecipeField entries and an optional image
 * specification.
 */
using System.Text.Json.Serialization;

namespace DaldeLio;

public sealed record RecipeInvocation(
    string Mode,
    string Entry,
    string Method,
    string[] CallerTools,
    bool? InstallationRequired,
    string Authentication,
    string[] Regions,
    string ExecutionLocation,
    string Recipient,
    bool? UploadRequired,
    bool? RetainsData,
    bool? AcceptsPrivateData,
    RecipeCost Cost);

public sealed record RecipeField(
    string Name,
    string Type,
    string Unit,
    bool? Required);

public sealed record RecipeIo(
    string Format,
    string SchemaId,
    string Semantics,
    string Version,
    string Encoding,
    long? MaximumBytes,
    bool? FieldsComplete,
    bool? AllowAdditionalFields,
    RecipeField[] Fields)
{
    /// <summary>
    /// Image is not a positional parameter, so it is set through an initializer; when null, it is
    /// left out of written JSON instead of appearing as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ImageSpecification Image { get; init; }
}

public sealed record RecipeRetrieval(
    string Mode,
    string Locator);

public sealed record RecipeSuccessCheck(
    string Kind,
    string Expected);
