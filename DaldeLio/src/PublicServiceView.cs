/*
 * Immutable, value-compared records form a service's public view, with PublicServiceView nesting a
 * PublicInventory and a PublicEvidence beside its status and version fields.
 */
namespace DaldeLio;

/// <summary>
/// Available and both timestamps are nullable, so an unknown stock count or time stays distinct
/// from zero or a real time.
/// </summary>
public sealed record PublicInventory(
    long? Available,
    string Unit,
    DateTimeOffset? UpdatedAt,
    DateTimeOffset? ExpiresAt,
    string Source,
    bool Reservation);

public sealed record PublicEvidence(
    string Origin,
    bool QualityVerified,
    int FulfillmentSampleCount,
    string Coverage,
    string Note);

public sealed record PublicServiceView(
    Card Card,
    ServiceProfile Profile,
    PublicInventory Inventory,
    UsageSummary Usage,
    object? Assessment,
    string PublisherId,
    int Version,
    int StatusVersion,
    DateTimeOffset UpdatedAt,
    DateTimeOffset StatusUpdatedAt,
    DateTimeOffset StatusExpiresAt,
    string EffectiveStatus,
    bool PriceExpired,
    bool Withdrawn,
    PublicEvidence Evidence);
