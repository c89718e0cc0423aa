/*
 * Immutable record holding a card id, an optional After string and a Limit.
 */
namespace DaldeLio;

public sealed record CatalogAttributeEvidenceList(string CardId, string? After, int Limit);
