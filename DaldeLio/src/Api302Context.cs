namespace DaldeLio;

/// <summary>
/// Input for one context review; ConfirmOutbound defaults to false and Image to null, so a bare text
/// submission needs only Text.
/// </summary>
public sealed record Api302ContextInput(
    string Text,
    bool ConfirmOutbound = false,
    IntentAssistImage? Image = null);

/// <summary>
/// One quoted piece of the reviewed input; Source names where the quote came from (text or image)
/// and IsVerified stays false for a model's own quote.
/// </summary>
public sealed record Api302ContextEvidence(
    string Source,
    string Quote,
    bool IsVerified = false);

/// <summary>
/// Token counts reported by the provider; null when a count is absent or out of range.
/// </summary>
public sealed record Api302ContextUsage(
    long? InputTokens,
    long? OutputTokens);
