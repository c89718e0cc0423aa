/*
 * Immutable value records identifying a versioned recipe on a card and its optional cost ceiling.
 */
namespace DaldeLio;
public sealed record RecipeReference(string CardId, int CardVersion, string ProfileId, string ComponentVersion, string RecipeId, int RecipeRevision);
public sealed record RecipeCost(long? MaximumMinor, string Currency, string Basis);
