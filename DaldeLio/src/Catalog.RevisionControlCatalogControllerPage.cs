/*
 * Immutable record grouping one card's evidence views with Total, Limit, Next and Snapshot.
 */
namespace DaldeLio;

public sealed record CatalogAttributeEvidencePage(
    string SchemaVersion,
    string CardId,
    CatalogAttributeEvidenceView[] Items,
    int Total,
    int Limit,
    string? Next,
    string Snapshot);
