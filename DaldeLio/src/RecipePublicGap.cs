/*
 * Positional record describing one gap by id, code, state, reference and path.
 */
namespace DaldeLio;

public sealed record RecipePublicGap(
    string GapId,
    string Code,
    string State,
    RecipeReference Reference,
    string Path);
