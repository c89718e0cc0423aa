/*
 * Positional record reporting a recipe's states, declared maximum cost in minor units, link
 * assessments and gaps.
 */
using System.Text.Json.Serialization;

namespace DaldeLio;

public sealed record RecipeAssessment(
    string State,
    string ExecutionState,
    long? DeclaredMaximumCostMinor,
    string Currency,
    RecipeLinkAssessment[] Links,
    RecipePublicGap[] Gaps)
{
    /// <summary>
    /// Left out of serialized JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RecipeScenarioAssessment? Scenario { get; init; }
}
