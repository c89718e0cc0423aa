namespace DaldeLio;

/// <summary>
/// Input passed to IModerationClassifier.AnalyzeAsync for a single comment. The
/// caller supplies Text and an optional ImageMime/ImageBytes pair.
/// </summary>
public sealed record ModerationInput(
    string Text,
    byte[]? ImageBytes = null,
    string? ImageMime = null);
