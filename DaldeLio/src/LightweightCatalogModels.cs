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

/// <summary>
/// One public catalog row together with the fixed card, catalog and source versions it was read
/// from.
/// </summary>
public sealed record LightweightCatalogSearchHit(
    string CardId,
    string CatalogId,
    string SupplierRef,
    int CardRevision,
    int CatalogVersion,
    string SourceVersion,
    string CoverageState,
    LightweightCatalogRow Row);

/// <summary>
/// One page of navigation groups. TotalLeaves counts every matching original row across the pool,
/// not only the groups on this page; Next is null on the last page.
/// </summary>
public sealed record LightweightCatalogGroupPage(string SchemaVersion, string Snapshot, long TotalLeaves, long DeclaredMatches, long NeedsCheck, long PublicCatalogs, long UnindexedPublicCards, int Limit, string? Next, LightweightCatalogGroup[] Items);
/// <summary>
/// One page of the original rows of a group; the totals cover the whole group and Next is null
/// once no rows remain.
/// </summary>
public sealed record LightweightCatalogGroupMembersPage(string SchemaVersion, string GroupId, string Snapshot, long Total, long DeclaredMatches, long NeedsCheck, int Limit, string? Next, LightweightCatalogSearchHit[] Items);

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
