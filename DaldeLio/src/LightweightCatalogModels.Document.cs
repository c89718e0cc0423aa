/*
 * Holds a catalog snapshot as immutable records: a document of items and offers, with item
 * variants, attributes and seller claims nested inside. Every collection defaults to an empty
 * array or dictionary, so a new document enumerates cleanly before any data is set. PolicyTexts
 * walks this tree and streams out the free-text fields.
 */
using System.Text.Json.Serialization;

namespace DaldeLio;

public sealed record LightweightCatalogDocument
{
    public string SchemaVersion { get; init; } = "pelnoro.catalog.document.v1";
    public string SourceVersion { get; init; } = "";
    public DateTimeOffset SourceUpdatedAt { get; init; }
    public DateTimeOffset? ValidUntil { get; init; }
    public string CoverageState { get; init; } = "partial";
    public string[] CoveredFields { get; init; } = Array.Empty<string>();
    /// <summary>
    /// With no initializer this is null unless set, unlike the string fields that default to "".
    /// </summary>
    public string ContinueUrl { get; init; }
    public LightweightCatalogItem[] Items { get; init; } = Array.Empty<LightweightCatalogItem>();
    public LightweightCatalogOffer[] Offers { get; init; } = Array.Empty<LightweightCatalogOffer>();

    /// <summary>
    /// Every free text a reader sees: item names, categories and descriptions, attribute values and
    /// units, seller claims and price conditions. Identifiers and URLs are not text.
    /// </summary>
    public IEnumerable<string> PolicyTexts()
    {
        // This is a lazy iterator, so it reads Items and Offers only when enumerated. All item
        // texts come first, then offer conditions.
        foreach (var item in Items)
        {
            // Name and Category are never null-checked, so with their "" defaults they can be
            // yielded as empty strings.
            yield return item.Name; yield return item.Category;
            if (item.Description is not null) yield return item.Description;
            // Within each variant, values arrive in ordinal key order; for keys "Size" and
            // "color", "Size" comes first.
            foreach (var attribute in item.Variants.SelectMany(v => v.Attributes.Values))
            {
                if (attribute.Value is not null) yield return attribute.Value;
                if (attribute.Unit is not null) yield return attribute.Unit;
            }
            // Text and Scope are yielded unconditionally, in that order.
            foreach (var claim in item.HighlightFeatures) { yield return claim.Text; yield return claim.Scope; }
        }
        foreach (var offer in Offers) if (offer.PriceInfo.Conditions is not null) yield return offer.PriceInfo.Conditions;
    }
}

public sealed record LightweightCatalogItem
{
    public string ItemId { get; init; } = "";
    public string Name { get; init; } = "";
    public string Category { get; init; } = "";
    public string Description { get; init; }
    public LightweightCatalogVariant[] Variants { get; init; } = Array.Empty<LightweightCatalogVariant>();
    public LightweightSellerClaim[] HighlightFeatures { get; init; } = Array.Empty<LightweightSellerClaim>();
}

public sealed record LightweightCatalogVariant
{
    public string VariantId { get; init; } = "";
    /// <summary>
    /// The ordinal comparer makes keys case-sensitive and culture-independent, so "Color" and
    /// "color" are separate entries.
    /// </summary>
    public SortedDictionary<string, LightweightCatalogAttribute> Attributes { get; init; } =
        new(StringComparer.Ordinal);
}

public sealed record LightweightCatalogAttribute
{
    public string State { get; init; } = "unknown";
    /// <summary>
    /// Value and Unit have no default and stay null when unset; PolicyTexts skips nulls.
    /// </summary>
    public string Value { get; init; }
    public string Unit { get; init; }
}

public sealed record LightweightCatalogOffer
{
    public string OfferId { get; init; } = "";
    public string ItemId { get; init; } = "";
    public string VariantId { get; init; }
    public CatalogPrice PriceInfo { get; init; } = new();
    public string SourceUrl { get; init; } = "";
}

public sealed record LightweightSellerClaim
{
    public string ClaimId { get; init; } = "";
    public string Text { get; init; } = "";
    public string Scope { get; init; } = "";
}
