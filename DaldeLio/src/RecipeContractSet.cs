/*
 * Positional record grouping structured recipes under one schema version and card version.
 */
namespace DaldeLio;

public sealed record RecipeContractSet(
    string SchemaVersion,
    int CardVersion,
    StructuredRecipe[] Recipes);
