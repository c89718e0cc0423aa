/*
 * Positional record for a recipe: an anchor reference with its steps, links and policy.
 */
namespace DaldeLio;

public sealed record StructuredRecipe(
    RecipeReference Anchor,
    RecipeStep[] Steps,
    RecipeLink[] Links,
    RecipePolicy Policy);
