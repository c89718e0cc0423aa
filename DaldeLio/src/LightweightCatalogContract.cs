/*
 * Validates a JSON catalog document against a fixed contract and rebuilds it as a normalized
 * `LightweightCatalogDocument`. `Normalize` first checks raw size and duplicate names. It then
 * walks the top-level fields, items with their variants and highlight features, and offers with
 * their prices, through small reader helpers. Every check goes through `Require`, which throws an
 * `ApiFault` (status 400) naming the field path, a code and the expected form. IDs are collected
 * in per-catalog sets, so uniqueness holds across the whole document. Offers are read after all
 * items so they can refer to them. Items, variants, claims, offers and covered fields are sorted
 * by ordinal ID, so the same content always yields the same output order.
 */
namespace DaldeLio;

/// <summary>
/// Read-only view of a seller claim: `Type` is fixed to "seller_claim" and `Verified` is always
/// false, whatever the claim text says.
/// </summary>
public sealed record LightweightSellerClaimView(string ClaimId, string Text, string Scope)
{
    public string Type => "seller_claim";
    public bool Verified => false;
}

public static class LightweightCatalogContract
{
    /// <summary>
    /// `Normalize` accepts only this exact schema_version string and writes it back into the
    /// result.
    /// </summary>
    public const string Schema = "pelnoro.catalog.document.v1";
    public const string AttributeDictionaryVersion = "pelnoro.catalog.attributes.v1";
    /// <summary>
    /// 1048576 bytes is 1 MiB. `MaximumBytes` is checked twice, on the raw input and again on the
    /// normalized JSON. `MaximumVariants` caps both one item's array and the running total across
    /// all items.
    /// </summary>
    public const int MaximumBytes = 1048576, MaximumItems = 1000, MaximumVariants = 4000, MaximumOffers = 4000;
    public static IReadOnlyList<string> ExactFields { get; } = Array.AsReadOnly(new[] { "color", "size", "material" });
    public static IReadOnlyList<string> DeclaredStates { get; } = Array.AsReadOnly(new[] { "known", "unknown", "not_applicable", "not_supported" });
    /// <summary>
    /// Round-trips an already built price through JSON with the shared serializer options, so it
    /// passes the same checks and normalization as an offer's price_info. Fault paths are reported
    /// under "price_info".
    /// </summary>
    public static CatalogPrice NormalizePrice(CatalogPrice price) => Price(System.Text.Json.JsonSerializer.SerializeToElement(price, Json.Options), "price_info");

    /// <summary>
    /// Every fault carries the same error name. The field path, the code and the expected form are
    /// packed into the message.
    /// </summary>
    private static ApiFault Invalid(string field = "document", string code = "invalid", string expected = "the declared catalog contract") =>
        new(400, "lightweight_catalog_invalid", $"field={field}; code={code}; expected={expected}. 请修改对应字段；原JSON仍保留，目录未保存。");
    private static void Require(bool condition, string field = "document", string code = "invalid", string expected = "the declared catalog contract")
    { if (!condition) throw Invalid(field, code, expected); }
    /// <summary>
    /// Builds dotted fault paths. An empty parent gives the bare field name, so At("", "items") is
    /// "items" and At("items[0]", "name") is "items[0].name".
    /// </summary>
    private static string At(string path, string field) => path.Length == 0 ? field : path + "." + field;
    /// <summary>
    /// Only names in this list are echoed in the fault path. Any other unexpected field name is
    /// reported as "[unknown_field]", so arbitrary input names never appear in the error text.
    /// </summary>
    private static string UnknownName(string name)
    {
        var forbidden = new[] { "principal_id", "owner", "account", "verified", "verified_evidence", "price", "private_cost", "bottom_line", "authorization", "execute", "tools" };
        return forbidden.Contains(name, StringComparer.Ordinal) ? name : "[unknown_field]";
    }

    /// <summary>
    /// Recurses through every object and array, rejecting nesting deeper than 20 levels and any
    /// object that repeats a property name. Nested faults report the starting path, not the path of
    /// the nested element.
    /// </summary>
    private static void UniqueFields(System.Text.Json.JsonElement value, int depth = 0, string path = "document")
    {
        Require(depth <= 20, path, "depth_limit", "at most20 JSON nesting levels");
        if (value.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                Require(names.Add(property.Name), path, "duplicate_field", "one value for each field; no duplicate names");
                UniqueFields(property.Value, depth + 1, path);
            }
        }
        else if (value.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var item in value.EnumerateArray()) UniqueFields(item, depth + 1, path);
    }
    /// <summary>
    /// Rejects non-objects and any property outside `allowed`, then checks that each required name
    /// is present. Presence is enough here: a required field holding null passes this step and is
    /// left to the typed reader.
    /// </summary>
    private static void Shape(System.Text.Json.JsonElement value, string path, string[] allowed, params string[] required)
    {
        Require(value.ValueKind == System.Text.Json.JsonValueKind.Object, path, "type_invalid", "JSON object");
        foreach (var p in value.EnumerateObject()) Require(allowed.Contains(p.Name, StringComparer.Ordinal), At(path, UnknownName(p.Name)), "unknown_field", "only " + string.Join(", ", allowed));
        foreach (var name in required) Require(value.TryGetProperty(name, out _), At(path, name), "required", "an explicitly supplied field");
    }
    /// <summary>
    /// A missing field returns "" when optional, and faults when required. Length is counted in
    /// UTF-16 characters. Whitespace-only text fails only when required. Tab, newline and carriage
    /// return are the only control characters allowed.
    /// </summary>
    private static string Text(System.Text.Json.JsonElement value, string name, int maximum, bool required = true, string path = "")
    {
        if (!value.TryGetProperty(name, out var e)) { Require(!required, At(path, name), "required", "an explicitly supplied string"); return ""; }
        Require(e.ValueKind == System.Text.Json.JsonValueKind.String, At(path, name), "type_invalid", "string");
        var text = e.GetString()!;
        Require(text.Length <= maximum, At(path, name), "text_limit", $"at most{maximum} characters");
        Require(!required || !string.IsNullOrWhiteSpace(text), At(path, name), "required", "nonempty string");
        Require(!text.Any(c => char.IsControl(c) && c is not '\t' and not '\n' and not '\r'), At(path, name), "encoding_invalid", "text without control characters");
        return text;
    }
    /// <summary>
    /// Absent or JSON null gives null. A present value is read as required, so "" or "   " faults
    /// instead of becoming null.
    /// </summary>
    private static string? OptionalText(System.Text.Json.JsonElement value, string name, int maximum, string path = "") => value.TryGetProperty(name, out var e) && e.ValueKind != System.Text.Json.JsonValueKind.Null ? Text(value, name, maximum, true, path) : null;
    /// <summary>
    /// IDs reuse `Text` with a 120-character cap and nonempty rule, then allow only ASCII letters,
    /// digits and `- _ . :`. For example, "sku-01:a" passes and "sku 01" fails.
    /// </summary>
    private static string Id(System.Text.Json.JsonElement value, string name, string path = "")
    {
        var id = Text(value, name, 120, true, path);
        Require(id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' or ':'), At(path, name), "id_format", "1–120 ASCII letters, digits, hyphen, underscore, dot or colon");
        return id;
    }
    /// <summary>
    /// JSON null counts as absent. A value must be a string that parses with an offset. A parsed
    /// value equal to `default(DateTimeOffset)` is rejected, and accepted values are converted to
    /// UTC.
    /// </summary>
    private static DateTimeOffset? Date(System.Text.Json.JsonElement value, string name, bool required = false, string path = "")
    {
        if (!value.TryGetProperty(name, out var e) || e.ValueKind == System.Text.Json.JsonValueKind.Null) { Require(!required, At(path, name), "required", "explicit ISO8601 timestamp"); return null; }
        Require(e.ValueKind == System.Text.Json.JsonValueKind.String && e.TryGetDateTimeOffset(out var parsed), At(path, name), "date_invalid", "ISO8601 timestamp with timezone");
        parsed = e.GetDateTimeOffset(); Require(parsed != default, At(path, name), "date_invalid", "a supplied non-default timestamp");
        return parsed.ToUniversalTime();
    }
    /// <summary>
    /// A missing optional array yields an empty array. The length cap is checked before
    /// enumerating, so an oversized array faults without any element being read.
    /// </summary>
    private static System.Text.Json.JsonElement[] Elements(System.Text.Json.JsonElement value, string name, int maximum, bool optional = false, string path = "")
    {
        if (!value.TryGetProperty(name, out var e)) { Require(optional, At(path, name), "required", "an explicitly supplied array"); return Array.Empty<System.Text.Json.JsonElement>(); }
        Require(e.ValueKind == System.Text.Json.JsonValueKind.Array, At(path, name), "type_invalid", "array");
        Require(e.GetArrayLength() <= maximum, At(path, name), "array_limit", $"at most{maximum} entries");
        return e.EnumerateArray().ToArray();
    }
    /// <summary>
    /// A known state needs a nonempty value. Every other state needs value absent or null. Value
    /// and unit are trimmed only after validation, so " red " becomes "red".
    /// </summary>
    private static LightweightCatalogAttribute Attribute(System.Text.Json.JsonElement value, string path)
    {
        Shape(value, path, new[] { "state", "value", "unit" }, "state");
        var state = Text(value, "state", 24, true, path); Require(DeclaredStates.Contains(state, StringComparer.Ordinal), At(path, "state"), "state_invalid", "known, unknown, not_applicable or not_supported");
        var attributeValue = OptionalText(value, "value", 200, path); Require(state == "known" ? attributeValue is not null : attributeValue is null, At(path, "value"), "state_value_mismatch", "nonempty value only when state is known; otherwise absent or null");
        return new LightweightCatalogAttribute { State = state, Value = attributeValue?.Trim(), Unit = OptionalText(value, "unit", 32, path)?.Trim() };
    }
    /// <summary>
    /// `AllowDecimalPoint` alone rejects signs, exponents, thousands separators and surrounding
    /// spaces. The rounding test allows at most two decimals, and accepted values are rewritten
    /// with exactly two. For example, "12.5" becomes "12.50", while "1.005" faults.
    /// </summary>
    private static string? Amount(System.Text.Json.JsonElement value, string name, string path)
    {
        var text = OptionalText(value, name, 30, path); if (text is null) return null;
        Require(decimal.TryParse(text, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var d), At(path, name), "amount_invalid", "nonnegative decimal string; no currency symbol or exponent");
        Require(d >= 0 && d <= 100000000 && decimal.Round(d, 2) == d, At(path, name), "amount_invalid", "0–100000000 with at most two decimal places");
        return d.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Price types "unknown" and "needs_quote" must carry no figures. "source_reference" and
    /// "provider_quote" need a currency, a unit, and either one amount or a full minimum/maximum
    /// pair with minimum not above maximum. For example, minimum "5" with maximum "3" faults.
    /// </summary>
    private static CatalogPrice Price(System.Text.Json.JsonElement value, string path)
    {
        Shape(value, path, new[] { "type", "amount", "minimum", "maximum", "currency", "unit", "conditions", "source_id", "observed_at", "valid_until" }, "type");
        var type = Text(value, "type", 32, true, path); Require(type is "unknown" or "needs_quote" or "source_reference" or "provider_quote", At(path, "type"), "price_type_invalid", "unknown, needs_quote, source_reference or provider_quote");
        var amount = Amount(value, "amount", path); var minimum = Amount(value, "minimum", path); var maximum = Amount(value, "maximum", path);
        // The 3-character cap applies before upper-casing, so "usd" is accepted as "USD".
        var currency = OptionalText(value, "currency", 3, path)?.ToUpperInvariant(); var unit = OptionalText(value, "unit", 50, path)?.Trim();
        Require(currency is null or "CNY" or "USD" or "EUR" or "GBP" or "HKD", At(path, "currency"), "currency_invalid", "CNY, USD, EUR, GBP or HKD");
        if (type is "unknown" or "needs_quote") Require(amount is null && minimum is null && maximum is null, path, "unknown_price_has_amount", "no amount, minimum or maximum for unknown/needs_quote");
        else { Require(currency is not null, At(path, "currency"), "required", "declared price currency"); Require(!string.IsNullOrWhiteSpace(unit), At(path, "unit"), "required", "declared price unit, for example per item"); Require(amount is not null ? minimum is null && maximum is null : minimum is not null && maximum is not null, path, "price_range_invalid", "one amount OR a complete minimum/maximum range"); if (minimum is not null) Require(decimal.Parse(minimum, System.Globalization.CultureInfo.InvariantCulture) <= decimal.Parse(maximum!, System.Globalization.CultureInfo.InvariantCulture), path, "price_range_invalid", "minimum not greater than maximum"); }
        // Both dates are optional. Only when both are present must valid_until be strictly later
        // than observed_at.
        var observed = Date(value, "observed_at", path: path); var until = Date(value, "valid_until", path: path); Require(!observed.HasValue || !until.HasValue || until > observed, At(path, "valid_until"), "date_order_invalid", "later than observed_at");
        return new CatalogPrice { Type = type, Amount = amount, Minimum = minimum, Maximum = maximum, Currency = currency, Unit = unit, Conditions = OptionalText(value, "conditions", 500, path), SourceId = OptionalText(value, "source_id", 120, path), ObservedAt = observed, ValidUntil = until };
    }
    /// <summary>
    /// Any `ApiFault` from the URL normalizer is replaced by a fault naming this field and the code
    /// "public_url_required". The normalized URL, not the input text, is returned.
    /// </summary>
    private static string PublicUrl(string value, string path) { try { return CatalogStore.NormalizeCatalogSourceUrl(value); } catch (ApiFault) { throw Invalid(path, "public_url_required", "public HTTP(S) URL without credentials, loopback or private signature"); } }

    public static LightweightCatalogDocument Normalize(System.Text.Json.JsonElement document)
    {
        // `ApiFault`s pass through unchanged. Any other exception, such as one from reading a
        // malformed element, becomes the generic "document"/"invalid" fault.
        try
        {
            // The raw byte limit and the duplicate-name scan run before any field is read. The
            // `JsonElement` reader would otherwise quietly use one of the duplicate values.
            Require(System.Text.Encoding.UTF8.GetByteCount(document.GetRawText()) <= MaximumBytes, "document", "byte_limit", "at most1MiB UTF8"); UniqueFields(document);
            Shape(document, "", new[] { "schema_version", "source_version", "source_updated_at", "valid_until", "coverage_state", "covered_fields", "continue_url", "items", "offers" }, "schema_version", "source_version", "source_updated_at", "coverage_state", "covered_fields", "items", "offers");
            Require(Text(document, "schema_version", 80) == Schema, "schema_version", "version_unsupported", Schema);
            var sourceVersion = Text(document, "source_version", 200);
            // A source time up to 5 minutes ahead of the server clock is tolerated, to allow for
            // clock skew. An expiry already in the past is allowed, as long as it is after
            // source_updated_at.
            var updated = Date(document, "source_updated_at", true)!.Value; Require(updated <= DateTimeOffset.UtcNow.AddMinutes(5), "source_updated_at", "future_timestamp", "source time no more than5 minutes in the future");
            var until = Date(document, "valid_until"); Require(!until.HasValue || until > updated, "valid_until", "date_order_invalid", "later than source_updated_at; past expiry may remain stale");
            var coverage = Text(document, "coverage_state", 20); Require(coverage is "complete" or "partial", "coverage_state", "coverage_invalid", "complete or partial");
            // At most 3 entries, each one of color, size or material. Duplicates are caught on the
            // next line, so ["color","color"] faults as duplicate_field.
            var coveredFields = Elements(document, "covered_fields", 3).Select(v => { Require(v.ValueKind == System.Text.Json.JsonValueKind.String, "covered_fields", "type_invalid", "array of strings"); var f = v.GetString()!; Require(ExactFields.Contains(f, StringComparer.Ordinal), "covered_fields", "field_unsupported", "only color, size or material"); return f; }).ToArray();
            Require(coveredFields.Distinct(StringComparer.Ordinal).Count() == coveredFields.Length, "covered_fields", "duplicate_field", "distinct supported field names");
            var continueUrl = OptionalText(document, "continue_url", 2000); if (continueUrl is not null) continueUrl = PublicUrl(continueUrl, "continue_url");
            // These sets span the whole document, so the same variant_id or claim_id under two
            // different items faults.
            var itemIds = new HashSet<string>(StringComparer.Ordinal); var variantIds = new HashSet<string>(StringComparer.Ordinal); var claimIds = new HashSet<string>(StringComparer.Ordinal);
            var items = new List<LightweightCatalogItem>(); var itemElements = Elements(document, "items", MaximumItems);
            for (var i = 0; i < itemElements.Length; i++)
            {
                var item = itemElements[i]; var at = $"items[{i}]";
                Shape(item, at, new[] { "item_id", "name", "category", "description", "variants", "highlight_features" }, "item_id", "name", "category", "variants");
                var itemId = Id(item, "item_id", at); Require(itemIds.Add(itemId), At(at, "item_id"), "duplicate_id", "unique item_id within this catalog");
                var variants = new List<LightweightCatalogVariant>(); var variantElements = Elements(item, "variants", MaximumVariants, false, at);
                for (var j = 0; j < variantElements.Length; j++)
                {
                    var variant = variantElements[j]; var vat = At(at, $"variants[{j}]"); Shape(variant, vat, new[] { "variant_id", "attributes" }, "variant_id", "attributes");
                    // `Elements` caps each item's variant array, and this count caps the total
                    // across all items at 4000.
                    var variantId = Id(variant, "variant_id", vat); Require(variantIds.Add(variantId), At(vat, "variant_id"), "duplicate_id", "unique variant_id within this catalog"); Require(variantIds.Count <= MaximumVariants, "items", "variant_limit", "at most4000 variants in the complete document");
                    // The attributes object may hold any subset of color, size and material,
                    // including none. The sorted dictionary orders the keys for stable output.
                    var attrs = variant.GetProperty("attributes"); Shape(attrs, At(vat, "attributes"), ExactFields.ToArray());
                    var normalizedAttributes = new SortedDictionary<string, LightweightCatalogAttribute>(StringComparer.Ordinal);
                    foreach (var property in attrs.EnumerateObject()) normalizedAttributes.Add(property.Name, Attribute(property.Value, At(vat, "attributes." + property.Name)));
                    variants.Add(new LightweightCatalogVariant { VariantId = variantId, Attributes = normalizedAttributes });
                }
                // Highlight features are optional and capped at 20 per item. Each becomes an
                // unverified seller claim with a 1000-character text and a 120-character scope.
                var claims = new List<LightweightSellerClaim>(); var claimElements = Elements(item, "highlight_features", 20, true, at);
                for (var c = 0; c < claimElements.Length; c++)
                {
                    var claim = claimElements[c]; var cat = At(at, $"highlight_features[{c}]"); Shape(claim, cat, new[] { "claim_id", "text", "scope" }, "claim_id", "text", "scope");
                    var claimId = Id(claim, "claim_id", cat); Require(claimIds.Add(claimId), At(cat, "claim_id"), "duplicate_id", "unique claim_id within this catalog");
                    claims.Add(new LightweightSellerClaim { ClaimId = claimId, Text = Text(claim, "text", 1000, true, cat), Scope = Text(claim, "scope", 120, true, cat) });
                }
                items.Add(new LightweightCatalogItem { ItemId = itemId, Name = Text(item, "name", 200, true, at), Category = Text(item, "category", 100, true, at), Description = OptionalText(item, "description", 4000, at), Variants = variants.OrderBy(v => v.VariantId, StringComparer.Ordinal).ToArray(), HighlightFeatures = claims.OrderBy(c => c.ClaimId, StringComparer.Ordinal).ToArray() });
            }
            // The dictionary is built from items already checked for unique IDs, so `ToDictionary`
            // cannot meet a duplicate key. Offers can refer only to items in this same document.
            var byId = items.ToDictionary(i => i.ItemId, StringComparer.Ordinal); var offerIds = new HashSet<string>(StringComparer.Ordinal); var offers = new List<LightweightCatalogOffer>(); var offerElements = Elements(document, "offers", MaximumOffers);
            for (var o = 0; o < offerElements.Length; o++)
            {
                var offer = offerElements[o]; var at = $"offers[{o}]"; Shape(offer, at, new[] { "offer_id", "item_id", "variant_id", "price_info", "source_url" }, "offer_id", "item_id", "price_info", "source_url");
                var offerId = Id(offer, "offer_id", at); var itemId = Id(offer, "item_id", at); Require(offerIds.Add(offerId), At(at, "offer_id"), "duplicate_id", "unique offer_id within this catalog");
                Require(byId.ContainsKey(itemId), At(at, "item_id"), "unknown_reference", "an existing item_id in this document");
                // variant_id is optional text, not parsed with `Id`. When present, it must match a
                // variant of the offer's own item. Null marks an item-level offer.
                var variantId = OptionalText(offer, "variant_id", 120, at); Require(variantId is null || byId[itemId].Variants.Any(v => v.VariantId == variantId), At(at, "variant_id"), "variant_item_mismatch", "a variant belonging to the referenced item, or null for an item-level offer");
                offers.Add(new LightweightCatalogOffer { OfferId = offerId, ItemId = itemId, VariantId = variantId, PriceInfo = Price(offer.GetProperty("price_info"), At(at, "price_info")), SourceUrl = PublicUrl(Text(offer, "source_url", 2000, true, at), At(at, "source_url")) });
            }
            // Sorting by ordinal ID makes the output independent of input order. For example,
            // offers "b" then "a" come out as "a", "b".
            var normalized = new LightweightCatalogDocument { SchemaVersion = Schema, SourceVersion = sourceVersion, SourceUpdatedAt = updated, ValidUntil = until, CoverageState = coverage, CoveredFields = coveredFields.Order(StringComparer.Ordinal).ToArray(), ContinueUrl = continueUrl, Items = items.OrderBy(i => i.ItemId, StringComparer.Ordinal).ToArray(), Offers = offers.OrderBy(o => o.OfferId, StringComparer.Ordinal).ToArray() };
            // Normalization can grow the document, for example through normalized URLs or amounts
            // padded to two decimals. The serialized result is therefore checked against the same
            // 1 MiB limit.
            Require(System.Text.Encoding.UTF8.GetByteCount(Json.String(normalized)) <= MaximumBytes, "document", "normalized_size_limit", "at most1MiB after URL normalization and JSON encoding");
            return normalized;
        }
        catch (ApiFault) { throw; }
        catch { throw Invalid(); }
    }
}
