/*
 * Serializable outcome of scenario verification; Trust is left out of JSON output whenever it is
 * null.
 */
using System.Text.Json.Serialization;

namespace DaldeLio;

public sealed record RecipeScenarioAssessment(
    string State,
    string? RecordId,
    string? Scope,
    RecipeScenarioEnvironment? Environment,
    string[] Reasons)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RecipeScenarioTrust? Trust { get; init; }
}
