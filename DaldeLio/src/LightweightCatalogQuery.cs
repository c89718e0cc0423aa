/*
 * Turns one catalog document into flat item, variant and offer rows, checked against optional
 * color, size and material conditions. SelectAt does the work against an explicit clock, and
 * Select passes it the current UTC time. It cleans the conditions, expands each item into rows,
 * and the local Add decides for each row whether a condition conflicts (the row is dropped),
 * cannot be confirmed (it is listed in NeedsCheck) or holds. Document and price staleness are both
 * judged against the same now.
 */
namespace DaldeLio;

public static class LightweightCatalogQuery
{
    public static LightweightCatalogRow[] Select(
        LightweightCatalogDocument document,
        string? color = null,
        string? size = null,
        string? material = null) => SelectAt(document, DateTimeOffset.UtcNow, color, size, material);

    internal static LightweightCatalogRow[] SelectAt(
        LightweightCatalogDocument document,
        DateTimeOffset now,
        string? color = null,
        string? size = null,
        string? material = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Blank or whitespace-only conditions are ignored and the rest are trimmed, so size "  M "
        // is compared as "M".
        var wanted = new[] { ("color", color), ("size", size), ("material", material) }
            .Where(x=>!string.IsNullOrWhiteSpace(x.Item2))
            .Select(x=>(x.Item1, x.Item2!.Trim()))
            .ToArray();
        // Rejects the whole query with a 400 fault when any trimmed condition is over 200
        // characters or contains a control character.
        if(wanted.Any(x=>x.Item2.Length>200||x.Item2.Any(char.IsControl)))throw new ApiFault(400,"lightweight_catalog_query_invalid","Use bounded literal color, size or material conditions.");
        // A ValidUntil equal to now already counts as expired. Once stale, every condition becomes
        // a check item and every price is blanked.
        var stale=document.ValidUntil is {} until&&until<=now;
        var coverage=document.CoveredFields.ToHashSet(StringComparer.Ordinal);
        // Offers are grouped by ItemId. Offers whose ItemId matches no item in Items never produce
        // a row.
        var offers=document.Offers.ToLookup(o=>o.ItemId,StringComparer.Ordinal);
        var selected=new List<LightweightCatalogRow>();
        void Add(LightweightCatalogItem item,LightweightCatalogVariant? variant,LightweightCatalogOffer? offer)
        {
            var needs=new HashSet<string>(StringComparer.Ordinal);
            if(stale)needs.Add("source_expired");
            var conflict=false;
            foreach(var want in wanted)
            {
                // A condition stays unconfirmed when its field is not in CoveredFields, when the
                // row has no variant, or when the variant lacks that attribute.
                if(stale||!coverage.Contains(want.Item1)||variant is null||!variant.Attributes.TryGetValue(want.Item1,out var attr))
                {
                    needs.Add(want.Item1);continue;
                }
                // A declared not_supported state is a definite mismatch, so the row is dropped,
                // not marked for checking.
                if(attr.State=="not_supported"){conflict=true;continue;}
                if(attr.State!="known"||attr.Value is null){needs.Add(want.Item1);continue;}
                // A value with a unit is not compared as a plain literal. It adds a check item
                // such as "size_unit".
                if(!string.IsNullOrWhiteSpace(attr.Unit)){needs.Add(want.Item1+"_unit");continue;}
                // Trimmed, case-insensitive comparison. Declared "Red " matches the condition
                // "red", while "blue" sets conflict and drops the row.
                if(!string.Equals(attr.Value.Trim(),want.Item2,StringComparison.OrdinalIgnoreCase))conflict=true;
            }
            if(conflict)return;
            var attributes=new SortedDictionary<string,LightweightCatalogAttribute>(StringComparer.Ordinal);
            if(variant is not null)foreach(var attr in variant.Attributes)
            {
                attributes.Add(attr.Key,attr.Value with{});
            }
            CatalogPrice? price=offer?.PriceInfo;
            // The price keeps its other fields but becomes type "unknown" with no amounts when the
            // document is stale, the offer's own ValidUntil is at or before now, or ObservedAt is
            // later than now.
            if(price is not null&&(stale||price.ValidUntil is {} offerUntil&&offerUntil<=now||price.ObservedAt is {} observedAt&&observedAt>now))
                price=price with{Type="unknown",Amount=null,Minimum=null,Maximum=null};
            selected.Add(new(){
                ItemId=item.ItemId,Name=item.Name,Category=item.Category,Description=item.Description,
                VariantId=variant?.VariantId,OfferId=offer?.OfferId,Attributes=attributes,
                PriceInfo=price,SourceUrl=offer?.SourceUrl,
                MatchState=needs.Count==0?"declared_match":"needs_check",
                NeedsCheck=needs.Order(StringComparer.Ordinal).ToArray(),
                HighlightFeatures=item.HighlightFeatures.Select(c=>new LightweightSellerClaimView(c.ClaimId,c.Text,c.Scope)).ToArray()
            });
        }
        foreach(var item in document.Items)
        {
            var itemOffers=offers[item.ItemId].ToArray();
            var offersByVariant=itemOffers.Where(o=>o.VariantId is not null)
                .ToLookup(o=>o.VariantId!,StringComparer.Ordinal);
            // Each variant yields one row per offer tied to it, or one offer-less row if it has
            // none. An offer whose VariantId names no variant of the item yields no row.
            foreach(var variant in item.Variants)
            {
                var variantOffers=offersByVariant[variant.VariantId].ToArray();
                if(variantOffers.Length==0)Add(item,variant,null);
                else foreach(var offer in variantOffers)Add(item,variant,offer);
            }
            var variantless=itemOffers.Where(o=>o.VariantId is null).ToArray();
            foreach(var offer in variantless)Add(item,null,offer);
            // An item with no variants and no variant-less offers still appears once as a bare
            // row.
            if(item.Variants.Length==0&&variantless.Length==0)Add(item,null,null);
        }
        // Ordinal ordering; null VariantId or OfferId values sort before any id.
        return selected.OrderBy(r=>r.ItemId,StringComparer.Ordinal)
            .ThenBy(r=>r.VariantId,StringComparer.Ordinal)
            .ThenBy(r=>r.OfferId,StringComparer.Ordinal)
            .ToArray();
    }
}
