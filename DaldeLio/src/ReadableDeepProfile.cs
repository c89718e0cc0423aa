/*
 * Bundles a profile's conditions, connection, recipe and evidence; StructuredRecipe is left out of
 * serialized JSON when it is null.
 */
using System.Text.Json.Serialization;
namespace DaldeLio;
public sealed record ReadableDeepProfile(string ProfileId, string ComponentVersion, string Summary, DeepConditionResult[] Conditions, DeepConnection Connection, DeepRecipe Recipe, DeepEvidence[] Evidence) { [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public RecipeRead? StructuredRecipe { get; init; } }
