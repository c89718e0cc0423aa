/*
 * Records that describe a task request and the gaps and alternatives reported for it, shaped for
 * System.Text.Json output.
 */
using System.Text.Json.Serialization;

namespace DaldeLio;

public sealed record TaskAnswerNeed(
    RecipePolicy Policy,
    RecipeIo? Input = null,
    RecipeIo? Output = null,
    bool RequireScenarioTested = false)
{
    /// <summary>
    /// The image task and the optional lists below are left out of the JSON when null instead of
    /// being written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ImageDeliveryTask? Image { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public RecipeReference[]? Excluded { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string[]? KnownUrls { get; init; }
}

public sealed record TaskAnswerGap(string Code, string State, string Path, RecipeReference Reference)
{
    /// <summary>
    /// A gap's public link is likewise dropped from the JSON when it is null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public PublicGapLink? PublicGap { get; init; }
}

public sealed record TaskAnswerAlternative(string Kind, RecipeReference Reference, string State, string Reason);
