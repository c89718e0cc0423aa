/*
 * Immutable record of an evidence id, revision, hash, card id and state.
 */
namespace DaldeLio;

public sealed record CatalogAttributeEvidenceReceipt(
    string EvidenceId,
    int Revision,
    string Hash,
    string CardId,
    string State);
