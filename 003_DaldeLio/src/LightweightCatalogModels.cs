namespace DaldeLio;

/// <summary>
/// One page of catalog search results. Coverage, ExecutesActions and IndependentVerification have
/// fixed defaults, so callers that omit them always report indexed-only coverage with nothing
/// executed or verified. Next is null when there is no further page.
/// </summary>
public sealed record LightweightCatalogSearchPage(
    string SchemaVersion,
    string Snapshot,
    long PublicCatalogs,
    long MatchedCatalogs,
    long UnindexedPublicCards,
    long DeclaredMatches,
    long NeedsCheck,
    long Total,
    int Limit,
    string? Next,
    LightweightCatalogSearchHit[] Items,
    string Coverage = "current_eligible_public_indexed_catalogs_only",
    bool ExecutesActions = false,
    bool IndependentVerification = false);

public sealed record ClaimRequest(string IdempotencyKey);

/// <summary>
/// Optional fields stay null until a challenge is issued or a decision is recorded.
/// </summary>
public sealed record ClaimView(
    string ClaimId,
    string ServiceId,
    string SourceLocator,
    string SourceUrl,
    int Revision,
    string Status,
    DateTimeOffset ExpiresAt,
    string? Challenge = null,
    string? VerificationMethod = null,
    string? DecisionReason = null);

public sealed record ClaimDecision(
    string IdempotencyKey,
    string Status,
    string SourceUrl,
    string ObservedChallenge,
    string VerificationMethod,
    string Reason);
