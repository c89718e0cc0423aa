/*
 * Immutable record of one transport stage; fields left null stay unset.
 */
namespace DaldeLio;

public sealed record Api302TransportEvent(
    Api302TransportStage Stage,
    int? HttpStatus = null,
    string? ActualModel = null,
    long? InputTokens = null,
    long? OutputTokens = null,
    string? FailureCode = null);
