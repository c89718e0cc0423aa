namespace DaldeLio;

/// <summary>Exact immutable reference to a published service source version.</summary>
public sealed record PublicGapSubject(
    string CardId,
    int CardVersion,
    RecipeReference Profile);
