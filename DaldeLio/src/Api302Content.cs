/*
 * Records for a text input with an optional image, category-tagged evidence quotes, and a
 * candidate result holding hashes, model details, category flags, evidence and unknowns.
 */
namespace DaldeLio;

public sealed record Api302ContentInput(
    string Text,
    bool ConfirmOutbound = false,
    IntentAssistImage? Image = null);

public sealed record Api302ContentEvidence(
    string Category,
    string? Source,
    string Quote,
    bool IsVerified = false);

/// <summary>
/// Category flags are nullable, so a category can be left neither true nor false; CalibrationState
/// and IsPublicationDecision keep their defaults unless set.
/// </summary>
public sealed record Api302ContentCandidate(
    string State,
    string InputHash,
    string? ImageHash,
    string Provider,
    string RequestedModel,
    string? ActualModel,
    string PromptVersion,
    IReadOnlyList<string> Coverage,
    IReadOnlyDictionary<string, bool?> Categories,
    IReadOnlyDictionary<string, string[]> AppliedInputTypes,
    IReadOnlyList<Api302ContentEvidence> Evidence,
    IReadOnlyList<string> Unknown,
    string? ErrorCode = null,
    string CalibrationState = "not_calibrated",
    bool IsPublicationDecision = false);
