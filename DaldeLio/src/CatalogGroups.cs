/*
 * Catalog group records: each group carries match counts and one example reference to a concrete
 * card, item, variant and offer.
 */
namespace DaldeLio;

public sealed record LightweightCatalogGroupReference(string CardId, string CatalogId, string SupplierRef, string ItemId, string VariantId, string OfferId, int CatalogVersion, string SourceVersion);
/// <summary>
/// Without explicit values, independent verification is false and has no weight.
/// </summary>
public sealed record LightweightCatalogGroup(string GroupId, string Kind, string Name, long Total, long DeclaredMatches, long NeedsCheck, LightweightCatalogGroupReference Example, string MembersUrl, bool IndependentVerification = false, long? IndependentVerificationWeight = null);
