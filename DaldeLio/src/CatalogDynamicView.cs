/*
 * Immutable records carry read-side catalog data to consumers. CatalogDynamicPage wraps
 * CatalogDynamicView items with paging fields and a StateVersion. Each view pairs a target and
 * channel with availability, price and timing. DeclarationOnly defaults to true and
 * ReservationConfirmed to false.
 */
namespace DaldeLio;

// Read-side-only DTOs. These are not domain aggregates; they are stable projections for consumers.

public sealed record CatalogDynamicView(
    string TargetType,
    string TargetId,
    string Channel,
    string DateFrom,
    string DateTo,
    string State,
    string Availability,
    long? Quantity,
    string Unit,
    CatalogPrice PriceInfo,
    DateTimeOffset ObservedAt,
    DateTimeOffset ReceivedAt,
    DateTimeOffset ValidUntil,
    string SourceRef,
    int MappingRevision,
    long SourceSequence,
    long StateVersion,
    bool DeclarationOnly = true,
    bool ReservationConfirmed = false
);

/// <summary>
/// Date range alone, held as strings like the view's DateFrom and DateTo.
/// </summary>
public sealed record CatalogConditionScope(string DateFrom, string DateTo);

/// <summary>
/// Total is its own field, not derived from Items, and Next may be null.
/// </summary>
public sealed record CatalogDynamicPage(
    string SchemaVersion,
    string CardId,
    string StateSnapshot,
    long StateVersion,
    int Total,
    string? Next,
    CatalogDynamicView[] Items
);

/// <summary>
/// Value and Unit are nullable, unlike Key, State and Basis.
/// </summary>
public sealed record IntentCardMetric(
    string Key,
    string State,
    long? Value,
    string? Unit,
    string Basis
);
