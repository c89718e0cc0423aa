/*
 * Positional record pairing a card id and version with the card and its profile.
 */
namespace DaldeLio;

public sealed record RecipeResolvedProfile(
    string CardId,
    int CardVersion,
    DeepCard Card,
    DeepProfile Profile);
