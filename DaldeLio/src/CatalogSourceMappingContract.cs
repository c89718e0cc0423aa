/*
 * Validates a user's table-to-catalog mapping definition and the per-row state values sent under
 * it, throwing a 400 ApiFault at the first broken rule with the field path and expected form.
 * Normalize checks schema version, source ID, format, sheet, freshness, column bindings and
 * defaults, then returns a copy with ordinally sorted columns and trimmed defaults.
 * NormalizeStates expects a definition that has passed Normalize, since it reads Columns and
 * Defaults unchecked, plus the catalog document whose item, variant and offer IDs each state must
 * name. Its result is deduplicated and ordered by Key, and Business gives a copy with every
 * observation and expiry time cleared.
 */
using System.Diagnostics.CodeAnalysis;

namespace DaldeLio;

/// <summary>Strict public contract for a user's local CSV or XLSX table and its selected column bindings.</summary>
public static class CatalogSourceMappingContract
{
    /// <summary>
    /// Compared with ==, so any other spelling or casing of the schema version is rejected.
    /// </summary>
    public const string Version = "pelnoro.catalog.table-mapping.v1";
    /// <summary>Maximum accepted source size in bytes.</summary>
    public const int MaximumBytes = 4194304;
    /// <summary>
    /// NormalizeStates accepts an array of exactly 4000 states and rejects 4001.
    /// </summary>
    public const int MaximumStates = 4_000;
    /// <summary>
    /// Binding keys are matched ordinally against this list, so "Item_ID" is not a published field.
    /// </summary>
    public static readonly string[] Fields = ["item_id", "name", "category", "description", "variant_id", "offer_id", "color", "size", "material", "amount", "currency", "unit", "availability", "quantity", "date_from", "date_to"];
    /// <summary>
    /// Every rule reports through this one fault shape, so callers see the same status and code for
    /// all mapping errors.
    /// </summary>
    private static ApiFault Invalid(string field, string expected) => new(400, "catalog_source_invalid", $"field={field}; expected={expected}. Correct this source mapping; the prior safe snapshot was not overwritten.");
    /// <summary>
    /// DoesNotReturnIf(false) tells nullable analysis that code after the call runs only when value
    /// was true, which lets later lines dereference definition or s without warnings.
    /// </summary>
    internal static void Check([DoesNotReturnIf(false)] bool value, string field, string expected)
    { if (!value) throw Invalid(field, expected); }
    /// <summary>
    /// Accepts 1–120 ASCII letters, digits, '-', '_', '.' or ':'; "shop-1:a" passes, while anything
    /// with '/', '\\' or a space fails, which keeps paths out.
    /// </summary>
    internal static bool Id(string? value) => value is { Length: >= 1 and <= 120 } && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' or ':');

    public static CatalogTableDefinition Normalize(CatalogTableDefinition definition)
    {
        // Checked first because every later rule dereferences definition.
        Check(definition is not null, "definition", "the declared mapping object");
        Check(definition.SchemaVersion == Version, "definition.schema_version", Version);
        Check(Id(definition.SourceRef), "definition.source_ref", "an opaque source ID, never a local path or credential");
        Check(definition.Format is "csv" or "xlsx", "definition.format", "csv or xlsx");
        // Sheet must be null for CSV, even an empty string fails, and 1–120 characters for XLSX.
        Check(definition.Format == "csv" ? definition.Sheet is null : definition.Sheet is { Length: > 0 and <= 120 }, "definition.sheet", "null for CSV or the explicitly chosen worksheet");
        Check(definition.FreshnessSeconds is >= 30 and <= 3600, "definition.freshness_seconds", "30–3600 seconds");
        // A null Columns fails this pattern, so the loop below can enumerate it.
        Check(definition.Columns is { Count: >= 2 and <= 18 }, "definition.columns", "explicit selected-column bindings");
        foreach (var column in definition.Columns)
        {
            Check(Fields.Contains(column.Key, StringComparer.Ordinal), "definition.columns.[field]", "a published target field");
            // Index 0–63 and a 1–120 character header with no control characters; a header
            // containing a tab is rejected.
            Check(column.Value is { Index: >= 0 and < 64 } && column.Value.Header is { Length: > 0 and <= 120 } && !column.Value.Header.Any(char.IsControl), "definition.columns." + column.Key, "zero-based column index and its confirmed header");
        }
        // Runs after the loop, so an unpublished key is reported before a missing item_id or name.
        Check(definition.Columns.ContainsKey("item_id") && definition.Columns.ContainsKey("name"), "definition.columns", "item_id and name bindings");
        // Binding only date_from fails; NormalizeStates relies on this pairing and checks
        // date_from alone.
        Check(definition.Columns.ContainsKey("date_from") == definition.Columns.ContainsKey("date_to"), "definition.columns.date_from/date_to", "both date columns or neither");
        Check(definition.Defaults is not null, "definition.defaults", "explicit defaults without private source values");
        var defaults = definition.Defaults;
        // The view's default "unknown" satisfies this when no category column is bound.
        Check(definition.Columns.ContainsKey("category") || !string.IsNullOrWhiteSpace(defaults.Category), "definition.defaults.category", "a category binding or declared default");
        Check(defaults.Category is null || (defaults.Category.Length <= 100 && !defaults.Category.Any(char.IsControl)), "definition.defaults.category", "bounded text");
        // Null means unknown currency; codes are case-sensitive, so "usd" fails.
        Check(defaults.Currency is null or "CNY" or "USD" or "EUR" or "GBP" or "HKD", "definition.defaults.currency", "a supported explicit currency or unknown");
        Check(defaults.Unit is null || (!string.IsNullOrWhiteSpace(defaults.Unit) && defaults.Unit.Length <= 50 && !defaults.Unit.Any(char.IsControl)), "definition.defaults.unit", "an explicit price/stock unit or unknown");
        var sourceUrl = CatalogStore.NormalizeCatalogSourceUrl(defaults.SourceUrl);
        // Length limits above apply to the untrimmed text; "  pair " is stored as "pair". Sorting
        // gives the same column order whatever order the bindings arrived in.
        return definition with { Columns = definition.Columns.OrderBy(p => p.Key, StringComparer.Ordinal).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal), Defaults = defaults with { SourceUrl = sourceUrl, Category = defaults.Category?.Trim(), Unit = defaults.Unit?.Trim() } };
    }
    /// <summary>
    /// Null stays null as unknown; otherwise the text is kept as given once it parses exactly, so
    /// "45000" or a single-digit month fails.
    /// </summary>
    private static string? Date(string? value, string field)
    { if (value is null) return null; Check(DateOnly.TryParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _), field, "ISO yyyy-MM-dd text, not an inferred spreadsheet serial"); return value; }
    public static CatalogSourceStateInput[] NormalizeStates(CatalogSourceStateInput[] states, CatalogTableDefinition definition, LightweightCatalogDocument document)
    {
        Check(states is not null && states.Length <= MaximumStates, "states", "at most4000 complete state rows");
        // Targets may name any variant of any item in this document, not only variants of a given
        // item.
        var items = document.Items.Select(i => i.ItemId).ToHashSet(StringComparer.Ordinal);
        var variants = document.Items.SelectMany(i => i.Variants).Select(v => v.VariantId).ToHashSet(StringComparer.Ordinal);
        var offers = document.Offers.Select(o => o.OfferId).ToHashSet(StringComparer.Ordinal);
        var scopes = new HashSet<string>(StringComparer.Ordinal); var result = new List<CatalogSourceStateInput>();
        for (int i = 0; i<states.Length; i++)
        {
            var s = states[i]; var p = "states[" + i + "]"; Check(s is not null, p, "a state object");
            Check(s.Channel == "catalog", p + ".channel", "catalog (no tool-execution authority)");
            // Any availability other than "unknown", a known quantity, or any date needs the
            // matching column binding.
            Check(s.Availability == "unknown" || definition.Columns.ContainsKey("availability"), p + ".availability", "the approved availability binding");
            Check(s.Quantity is null || definition.Columns.ContainsKey("quantity"), p + ".quantity", "the approved quantity binding");
            Check((s.DateFrom is null && s.DateTo is null) || definition.Columns.ContainsKey("date_from"), p + ".date_from/date_to", "the approved date-condition bindings");
            // An unrecognised TargetType falls to false and is rejected like an unknown ID.
            Check(s.TargetType switch { "item" => items.Contains(s.TargetId), "variant" => variants.Contains(s.TargetId), "offer" => offers.Contains(s.TargetId), _ => false }, p + ".target_id", "a matching item/variant/offer in this exact snapshot");
            Check(s.Availability is "available" or "busy" or "paused" or "offline" or "unknown", p + ".availability", "a declared supported state; no inference from stock or device heartbeat");
            Check(s.Quantity is null or >= 0 and <= 1_000_000_000, p + ".quantity", "unknown or nonnegative integer");
            // With no default unit, a state unit must be null, so the next rule then rejects any
            // known quantity.
            Check(s.Unit is null || s.Unit == definition.Defaults.Unit, p + ".unit", "the approved unit");
            Check(s.Quantity is null || s.Unit is not null, p + ".unit", "an approved unit for known quantity");
            var from = Date(s.DateFrom, p + ".date_from"); var to = Date(s.DateTo, p + ".date_to");
            // Fixed yyyy-MM-dd text sorts the same as the dates, so ordinal comparison works; from
            // equal to to is allowed.
            Check((from is null) == (to is null) && (from is null || string.CompareOrdinal(from, to) <= 0), p + ".date_to", "a complete non-reversed date range, or both unknown");
            // Up to five minutes ahead of this server's clock is tolerated.
            Check(s.ObservedAt != default && s.ObservedAt <= DateTimeOffset.UtcNow.AddMinutes(5), p + ".observed_at", "an explicit observation time, not a future claim");
            // With FreshnessSeconds 300, ValidUntil may be 1 to 300 seconds after ObservedAt; 301
            // fails, as does ValidUntil equal to ObservedAt.
            Check(s.ValidUntil > s.ObservedAt && s.ValidUntil <= s.ObservedAt.AddSeconds(definition.FreshnessSeconds), p + ".valid_until", "expiry within the approved freshness interval");
            CatalogPrice? price = null;
            if (s.PriceInfo is not null)
            {
                Check(s.TargetType == "offer", p + ".price_info", "price bound to an actual offer, not an invented variant association");
                price = LightweightCatalogContract.NormalizePrice(s.PriceInfo);
                // needs_quote is also excluded here, as are ranges and conditions.
                Check(price.Type is "unknown" or "source_reference" or "provider_quote" && price.Minimum is null && price.Maximum is null && price.Conditions is null, p + ".price_info", "an unknown or exact mapped amount, without unapproved ranges or conditions");
                Check(price.Type == "unknown" || definition.Columns.ContainsKey("amount"), p + ".price_info", "the approved amount binding");
                Check((price.Currency is null || price.Currency == definition.Defaults.Currency) && (price.Unit is null || price.Unit == definition.Defaults.Unit), p + ".price_info.currency/unit", "unknown or the approved currency and unit, without unselected metadata");
                // A source_reference price with null currency passes the rule above but fails
                // here; USD when the default is EUR fails the rule above.
                Check(price.Type is "unknown" or "needs_quote" || (price.Currency == definition.Defaults.Currency && price.Unit == definition.Defaults.Unit), p + ".price_info", "the approved currency and unit; changes require a related mapping preview");
                // Source and timing always come from the definition and the state, replacing
                // whatever the input price carried.
                price = price with { SourceId = definition.SourceRef, ObservedAt = s.ObservedAt, ValidUntil = s.ValidUntil };
            }
            var normalized = s with { DateFrom = from, DateTo = to, PriceInfo = price };
            // A second state with the same Key rejects the whole batch, reporting the later index.
            Check(scopes.Add(Key(normalized)), p, "one value for each target/channel/date scope");
            result.Add(normalized);
        }
        // Output order depends only on Key, not on input order.
        return [.. result.OrderBy(Key, StringComparer.Ordinal)];
    }
    /// <summary>
    /// Null dates become empty segments, so undated scopes all share one key per target and
    /// channel.
    /// </summary>
    internal static string Key(CatalogSourceStateInput s) => s.TargetType + "\n" + s.TargetId + "\n" + s.Channel + "\n" + s.DateFrom + "\n" + s.DateTo;
    internal static CatalogSourceStateInput Business(CatalogSourceStateInput s)
    { return s with { ObservedAt = DateTimeOffset.UnixEpoch, ValidUntil = DateTimeOffset.UnixEpoch, PriceInfo = s.PriceInfo is null ? null : s.PriceInfo with { ObservedAt = null, ValidUntil = null } }; }
}
internal sealed record CatalogSourcePrepared(CatalogSourcePrepare Request, LightweightCatalogDocument Document, CatalogSourceStateInput[] States, string DefinitionHash, string StaticHash, string SnapshotHash);
