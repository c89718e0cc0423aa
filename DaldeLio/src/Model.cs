/*
 * Turns a closed set of catalog search criteria into a CatalogNeed and tests one record's public
 * catalog against it. Criteria arrive either as text lookups through Parse, or as JSON through
 * ParseJson, which first checks each field's JSON kind and then reuses Parse on each value's text.
 * Match excludes a record only when a declared fact contradicts a criterion. Facts that are absent
 * or unreadable are listed as needing a check instead.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;

namespace DaldeLio;

/// <summary>Public-safe performance disclosure for a catalog listing.</summary>
public sealed record CatalogPerformance(string Scope, CatalogPerformanceGroup[] Groups, string Note,
    bool QualityVerified = false, bool PaidVerified = false);

/// <summary>Not a ranking or recommendation: match status and fields that need checking only.</summary>
public sealed record CatalogFit(string Status, string[] NeedsCheck);

/// <summary>Closed set of factual criteria for callable-capability search.</summary>
public sealed record CatalogNeed(string Region, long? Quantity, long? MaxDeliveryDays,
    string Material, string Format, string DeliveryMode, bool CallableNow)
{
    /// <summary>
    /// Only these keys are read; any other property in the input is ignored.
    /// </summary>
    public static readonly string[] Fields =
        { "region", "quantity", "max_delivery_days", "material", "format", "delivery_mode", "callable_now" };

    /// <summary>
    /// CallableNow false counts as unset, so a need with every field blank or null is empty.
    /// </summary>
    public bool Empty => Region == "" && Quantity == null && MaxDeliveryDays == null &&
        Material == "" && Format == "" && DeliveryMode == "" && !CallableNow;

    /// <summary>Use decimal digits directly; never depend on a JavaScript number shape.</summary>
    public static CatalogNeed Parse(Func<string, string?> get)
    {
        string text(string name)
        {
            string value = get(name) ?? "";
            // The check sees the untrimmed value; trimming happens only afterward.
            Rules.Text(value, 0, 80, "查询条件");
            return value.Trim();
        }
        long? number(string name, long minimum)
        {
            string value = get(name) ?? "";
            if (value == "") return null;
            // NumberStyles.None allows digits only, so "-1", " 5", "1,000" and "1.0" are rejected.
            // Quantity must be at least 1 but days may be 0, so "0" fails only for quantity.
            if (!long.TryParse(value, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out long parsed) ||
                parsed < minimum || parsed > 1_000_000_000L)
                throw new ApiFault(400, "catalog_need_invalid", "数量和交期条件无效。");
            return parsed;
        }
        // Read through text, so it is trimmed: " true " passes, and blank means false.
        string callable = text("callable_now");
        if (callable is not "" and not "true" and not "false")
            throw new ApiFault(400, "catalog_need_invalid", "可调用筛选需要布尔值。");
        return new(text("region"), number("quantity", 1), number("max_delivery_days", 0),
            text("material"), text("format"), text("delivery_mode"), callable == "true");
    }

    /// <summary>
    /// Own JSON kinds are part of the contract: the text parser would also accept numbers sent as strings.
    /// Closed field list.
    /// </summary>
    public static CatalogNeed ParseJson(JsonElement input)
    {
        foreach (string name in Fields)
        {
            if (!input.TryGetProperty(name, out JsonElement value)) continue;
            // callable_now accepts either boolean kind, and a JSON null fails for every field.
            JsonValueKind expected = name == "callable_now" ? JsonValueKind.True :
                name is "quantity" or "max_delivery_days" ? JsonValueKind.Number : JsonValueKind.String;
            if (value.ValueKind != expected && (name != "callable_now" || value.ValueKind != JsonValueKind.False))
                throw new ApiFault(400, "catalog_need_invalid", "筛选字段类型无效。");
        }
        // Strings pass unquoted; numbers and booleans pass raw text, so 12 becomes "12", while
        // 12.0 becomes "12.0" and is then rejected by Parse.
        return Parse(name => input.TryGetProperty(name, out JsonElement value)
            ? value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText()
            : null);
    }

    /// <summary>
    /// Hard-filter only comparable facts; absence is needs_check rather than proof of mismatch.
    /// </summary>
    public bool Match(Record record, out CatalogFit fit)
    {
        var missing = new List<string>();
        // Assigned first so every early false return leaves fit set; excluded records keep this
        // default.
        fit = new("possible_match", Array.Empty<string>());
        if (CallableNow && !record.CatalogCallable) return false;
        CatalogPublic? catalog = record.Catalog;
        if (Region != "")
        {
            // A region matches exactly ignoring case, or through a global entry. A catalog with no
            // regions only needs a check.
            if (catalog == null || catalog.Regions.Length == 0) missing.Add("region");
            else if (!catalog.Regions.Any(r => r.Equals(Region, StringComparison.OrdinalIgnoreCase) ||
                    r.Equals("global", StringComparison.OrdinalIgnoreCase) || r == "全球")) return false;
        }
        // Unusable declared values add the key to gaps and still pass. For example, a declared
        // minimum_order_quantity of 500 against a Quantity of 100 gives 500 <= 100, so the record
        // is excluded.
        static bool atMost(CatalogPublic? value, string key, long? requested, List<string> gaps)
        {
            if (requested == null) return true;
            if (value == null || !value.DeclaredConstraints.TryGetValue(key, out JsonElement declared) ||
                declared.ValueKind != JsonValueKind.Number || !declared.TryGetInt64(out long number) ||
                number < 0 || number > 1_000_000_000L) gaps.Add(key);
            else return number <= requested;
            return true;
        }
        // Gap names are the catalog keys, such as minimum_order_quantity, not the need's field
        // names.
        if (!atMost(catalog, "minimum_order_quantity", Quantity, missing) ||
            !atMost(catalog, "delivery_days", MaxDeliveryDays, missing)) return false;
        foreach ((string key, string wanted) in new[] { ("material", Material), ("format", Format),
                 ("delivery_mode", DeliveryMode) })
        {
            if (wanted == "") continue;
            if (catalog == null || !catalog.DeclaredConstraints.TryGetValue(key, out JsonElement value) ||
                value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString())) { missing.Add(key); continue; }
            // The whole string is compared ignoring case, and the declared value is not trimmed.
            if (!string.Equals(value.GetString(), wanted, StringComparison.OrdinalIgnoreCase)) return false;
        }
        // Any gap downgrades the fit to needs_check but keeps the record.
        fit = new(missing.Count == 0 ? "possible_match" : "needs_check", missing.ToArray());
        return true;
    }
}
