/*
 * Immutable records describe a candidate card row, its evidence summary, an optional
 * attribute-evidence page and an artifact manifest. CandidateRow nests CandidateEvidenceSummary
 * and may carry CandidateAttributeEvidence.
 */
namespace DaldeLio;

public sealed record CandidateEvidenceSummary(
    string[] Types,
    int Count,
    bool SiteTestRecorded);

public sealed record CandidateRow(
    string CardId,
    int Version,
    string Title,
    string[] Categories,
    string CreatedAt,
    string UpdatedAt,
    string MatchClass,
    CandidateProfileState[] Profiles,
    CandidateEvidenceSummary Evidence,
    string InquiryPolicy,
    CandidatePublicFact[] Facts,
    string ReadPath)
{
    /// <summary>
    /// Being init-only and outside the positional constructor, this is set through an object
    /// initializer or a with-expression. System.Text.Json omits it entirely when null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public InquiryReceivingRules? InquiryRules { get; init; }

    /// <summary>
    /// Same null-omission rule as InquiryRules.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public CandidateAttributeEvidence? AttributeEvidence { get; init; }
}

/// <summary>
/// Next is nullable, so a page may carry no continuation value.
/// </summary>
public sealed record CandidateAttributeEvidence(
    string SchemaVersion,
    string CardId,
    int CatalogVersion,
    string CatalogHash,
    string SourceVersion,
    string Snapshot,
    int Total,
    int Limit,
    CatalogAttributeEvidenceView[] Items,
    string? Next,
    string ReadPath);

/// <summary>
/// Byte counts are long, so artifact sizes past the int range still fit.
/// </summary>
public sealed record CandidateArtifactManifest(
    string SchemaVersion,
    int RowCount,
    string JsonlGzipSha256,
    long JsonlGzipBytes,
    string SqliteSha256,
    long SqliteBytes);
