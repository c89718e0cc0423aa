namespace DaldeLio;

/// <summary>
/// Classifier output. Categories and Scores are sparse dictionaries: only categories
/// the provider returned appear. Booleans are nullable so "false" can be told apart
/// from "not returned".
///
/// AppliedInputTypes records which inputs (e.g., "text", "image") the classifier
/// consulted per category.
/// </summary>
public sealed record ModerationSignals(
    string Provider,
    string Model,
    bool? Flagged,
    IReadOnlyDictionary<string, bool?> Categories,
    IReadOnlyDictionary<string, double?> Scores,
    IReadOnlyDictionary<string, string[]> AppliedInputTypes,
    string? InputHash,
    string? ImageHash);
