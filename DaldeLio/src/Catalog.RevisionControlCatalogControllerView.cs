/*
 * Immutable record for one attribute evidence entry whose three extra string properties default to
 * empty and are left out of System.Text.Json output.
 */
using System.Text.Json.Serialization;

namespace DaldeLio;

public sealed record CatalogAttributeEvidenceView(
    string EvidenceId,
    int Revision,
    string Hash,
    CatalogAttributeEvidenceTarget Target,
    CatalogEvidenceSourceRef Source,
    string SourceType,
    string SourceHash,
    string ClaimedOutcome,
    string Method,
    DateTimeOffset ObservedAt,
    DateTimeOffset? ValidUntil,
    string State,
    string Assessment,
    string Reason,
    int? CorrectsRevision,
    CatalogEvidenceCheck Review)
{
    /// <summary>
    /// These are not constructor parameters, so only initializers or with-expressions set them, yet
    /// they still count in record equality.
    /// </summary>
    [JsonIgnore]
    public string DeclarationHash { get; init; } = "";

    [JsonIgnore]
    public string BoundSourceVersion { get; init; } = "";

    [JsonIgnore]
    public string BoundCatalogHash { get; init; } = "";
}
