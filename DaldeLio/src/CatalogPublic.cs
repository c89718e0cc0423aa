using System.Text.Json;

namespace DaldeLio;

/// <summary>
/// The one documented DTO exposing catalog data through public HTTP. Field
/// names are a compatibility contract: additive fields only while the profile
/// is v1.0.0. The private profile/revision/actor/audit projection is stored
/// separately and is deliberately absent from this shape, request binding,
/// every response writer, and every index document.
/// </summary>
public sealed record CatalogPublic(
    string ContractVersion,
    string ListingOrigin,
    string OwnershipState,
    string ProviderSubjectRef,
    string[] ConfirmedFieldPaths,
    CatalogSource[] Provenance,
    string AccessMode,
    string ContactEntry,
    bool CallableNow,
    CatalogPrice PriceInfo,
    string EffectivePriceType,
    CatalogAvailability Availability,
    string EffectiveAvailability,
    CatalogStock StockInfo,
    long? EffectiveStock,
    string[] Regions,
    SortedDictionary<string, JsonElement> DeclaredConstraints,
    string DataOrigin,
    int Revision,
    object? Performance = null);
