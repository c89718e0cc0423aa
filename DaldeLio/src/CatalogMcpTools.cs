/*
 * Defines the five public catalog read tools for an MCP endpoint and presents them in several
 * forms: tool descriptors with JSON input schemas, a plain-text summary, a manifest section and
 * OpenAPI GET operations. Read checks a tool call's arguments against the same field rules the
 * schemas advertise, then hands them to the matching CatalogStore read method. Names is the list
 * every other member iterates. Adding a tool therefore means updating Schema, the descriptions in
 * Tools, the allowed fields and dispatch in Read, and the path mapping in OpenApi together. A name
 * without its own case would silently take each switch's default arm.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DaldeLio;

/// <summary>Public catalog MCP reads. Evidence, not execution.</summary>
public static class CatalogMcpTools
{
    /// <summary>
    /// Order matters only for output, since Tools, Text and Manifest list the tools in this order.
    /// </summary>
    public static readonly string[] Names =
    [
        "search_catalog_items",
        "get_catalog",
        "list_catalog_groups",
        "get_catalog_group",
        "get_catalog_attribute_evidence",
    ];

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so "Get_Catalog" is not recognised.
    /// </summary>
    public static bool Contains(string name) => Names.Contains(name, StringComparer.Ordinal);

    /// <summary>
    /// Builds the input JSON schema for one tool. The evidence tool gets no color/size/material or
    /// date fields, and only card_id or group_id can ever be required.
    /// </summary>
    private static object Schema(string name)
    {
        var properties = new Dictionary<string, object>(StringComparer.Ordinal);
        if (name != "get_catalog_attribute_evidence")
            foreach (var field in new[] { "color", "size", "material" })
                properties[field] = new { type = "string", maxLength = 200 };
        if (name != "get_catalog_attribute_evidence")
            foreach (var field in new[] { "date_from", "date_to" })
                properties[field] = new { type = "string", maxLength = 10, description = "A complete YYYY-MM-DD date range or omit both dates." };
        // The @ prefix makes the serialized key "default". The value 25 matches the fallback Read
        // uses when limit is absent.
        properties["limit"] = new { type = "integer", minimum = 1, maximum = 100, @default = 25, description = "Page size, not a total cap; use next unchanged with identical conditions." };
        properties["after"] = new { type = "string", maxLength = 1024, description = "Opaque next returned by this exact operation and unchanged query." };
        if (name is "get_catalog" or "get_catalog_attribute_evidence")
            properties["card_id"] = new { type = "string", minLength = 2, maxLength = 64 };
        if (name == "get_catalog_group")
            properties["group_id"] = new { type = "string", pattern = "^cgroup-[a-f0-9]{64}$" };
        if (name is "get_catalog_group" or "get_catalog_attribute_evidence")
            properties["snapshot"] = new { type = "string", maxLength = 64, description = "The returned snapshot; changed state returns409, never mixed pages." };
        return new
        {
            type = "object",
            properties,
            required = name is "get_catalog" or "get_catalog_attribute_evidence" ? new[] { "card_id" } :
                       name == "get_catalog_group" ? new[] { "group_id" } : Array.Empty<string>(),
            additionalProperties = false,
        };
    }

    /// <summary>
    /// Produces one descriptor per name with a freshly built schema. The annotations mark every
    /// tool as read-only, non-destructive and idempotent.
    /// </summary>
    public static object[] Tools() => Names.Select(name => (object)new
    {
        name,
        description = name switch
        {
            "search_catalog_items" => "Read actual item/variant/offer rows across all eligible public catalogs. Apply exact literal conditions before counting/paging; missing/uncovered/expired facts remain needs_check. No fixed top sellers, execution, price merging or certification.",
            "get_catalog" => "Read one public card's item/variant/offer catalog with literal color/size/material and optional complete date range. Preserve each offer's price/unit/source and scoped evidence; seller declarations are not verification.",
            "list_catalog_groups" => "Navigate conservative duplicate source declarations only. Group counts add no independent evidence weight; preserve total_leaves, unknowns and next. total_groups=null means not computed, not zero.",
            "get_catalog_group" => "Expand all original group members with the same conditions and snapshot. Every supplier price, inventory, claim and evidence remains separate. Do not infer same-product identity or a shared price.",
            _ => "Read current property/claim evidence for a public catalog, with exact scope, source type, unknowns and complete continuation. Reports/materials/test-only checks do not grant platform certification; this is not the revision-history endpoint.",
        },
        inputSchema = Schema(name),
        annotations = new { readOnlyHint = true, destructiveHint = false, idempotentHint = true, openWorldHint = false },
    }).ToArray();

    /// <summary>
    /// Checks run in this order: name, then shape and size, then duplicate keys, then unknown
    /// fields, then per-field values. Every failure raises ApiFault 400 before the store is called.
    /// </summary>
    public static object Read(CatalogStore catalog, string name, JsonElement args)
    {
        if (!Contains(name)) throw new ApiFault(400, "invalid_arguments", "Unknown catalog read operation.");
        // Size is measured in UTF-8 bytes of the raw JSON, so 8192 is a byte budget, not a
        // character count.
        if (args.ValueKind != JsonValueKind.Object || Encoding.UTF8.GetByteCount(args.GetRawText()) > 8192)
            throw new ApiFault(400, "invalid_arguments", "Use the bounded catalog tool object.");
        // Only a JsonException from the body check is turned into the duplicate-field fault; other
        // exceptions propagate unchanged.
        try { Json.ValidateBody(Encoding.UTF8.GetBytes(args.GetRawText())); }
        catch (JsonException) { throw new ApiFault(400, "invalid_arguments", "Duplicate catalog fields are not accepted."); }
        // These lists must stay in step with the properties Schema gives each name; the default
        // arm covers search_catalog_items.
        var allowed = name switch
        {
            "get_catalog" => new[] { "card_id", "color", "size", "material", "date_from", "date_to", "after", "limit" },
            "get_catalog_group" => new[] { "group_id", "color", "size", "material", "date_from", "date_to", "after", "limit", "snapshot" },
            "get_catalog_attribute_evidence" => new[] { "card_id", "after", "limit", "snapshot" },
            _ => new[] { "color", "size", "material", "date_from", "date_to", "after", "limit" },
        };
        if (args.EnumerateObject().Any(p => !allowed.Contains(p.Name, StringComparer.Ordinal)))
            throw new ApiFault(400, "invalid_arguments", "Use only the fields in this catalog tool's inputSchema.");
        // A missing optional key yields null. A key that is present must be a string within
        // maximum length with no control characters, and a required key must also hold
        // non-whitespace text. A JSON null therefore counts as invalid, not absent.
        string? Text(string key, int maximum, bool required = false)
        {
            if (!args.TryGetProperty(key, out var v))
                return required ? throw new ApiFault(400, "invalid_arguments", $"Missing {key}.") : null;
            var text = v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            if (text is null || text.Length > maximum || text.Any(char.IsControl) || (required && string.IsNullOrWhiteSpace(text)))
                throw new ApiFault(400, "invalid_arguments", $"Invalid {key}; use bounded literal text.");
            return text;
        }
        var limit = 25;
        // limit stays 25 when absent. Values such as 2.5, "10" or 0 all fail, because the value
        // must be a JSON number that fits Int32 and lies in 1–100.
        if (args.TryGetProperty("limit", out var rawLimit) && (rawLimit.ValueKind != JsonValueKind.Number || !rawLimit.TryGetInt32(out limit) || limit is < 1 or > 100))
            throw new ApiFault(400, "invalid_arguments", "limit must be an integer1–100.");
        var after = Text("after", 1024);
        // The evidence tool returns here, so filter fields are never read for it; its allowed list
        // already forbids them.
        if (name == "get_catalog_attribute_evidence")
            return catalog.ReadPublicCandidateAttributeEvidence(Text("card_id", 64, true)!, after, limit, Text("snapshot", 64));
        // Date fields are only length-checked here; no format or pairing check happens in this
        // method.
        var color = Text("color", 200); var size = Text("size", 200); var material = Text("material", 200); var from = Text("date_from", 10); var to = Text("date_to", 10);
        // card_id and group_id are read inside each arm, so only the operation that needs an id
        // demands it.
        return name switch
        {
            "get_catalog" => catalog.ReadPublicLightweightCatalog(Text("card_id", 64, true)!, color, size, material, after, limit, from, to),
            "list_catalog_groups" => catalog.ReadPublicLightweightCatalogGroups(color, size, material, after, limit, from, to),
            "get_catalog_group" => catalog.ReadPublicLightweightCatalogGroupMembers(Text("group_id", 71, true)!, color, size, material, after, limit, from, to, Text("snapshot", 64)),
            _ => catalog.ReadPublicLightweightCatalogSearch(color, size, material, after, limit, from, to),
        };
    }

    /// <summary>
    /// Returns a text summary. The tool names are listed even when reading is disabled; only the
    /// enabled/disabled word changes. Trailing slashes are trimmed from origin so the appended
    /// paths do not get a doubled slash.
    /// </summary>
    public static string Text(string origin, bool reading)
        => $"""

PUBLIC CATALOG MACHINE READS (no execution or certification)
Runtime public catalog reading: {(reading ? "enabled" : "disabled")}. POST {origin.TrimEnd('/')}/mcp tools/list exposes the actual supported tools.
When enabled: {string.Join(", ", Names)}. Literal color/size/material and paired dates filter actual item/variant/offer rows; preserve all prices/units, unknowns, coverage and next. Same conditions and snapshot are required for continuation;409 means restart this read.
Current property evidence distinguishes reports/materials/checks. Supplier claims and missing facts are not platform certification. No credentials, private Feed, source fetching, AI/model call or inquiry is granted by these tools.
HTTP contract: {origin.TrimEnd('/')}/api/v1/intent-catalogs/contract and /api/v1/intent-catalogs/evidence/contract. Text-only clients can complete reads without images, a sphere, browser extension or model.

""";

    /// <summary>
    /// Serializes the given object with Json.Options, which must yield a JSON object. It then sets
    /// a catalog_machine_read section, replacing any existing one, whose tools list is empty when
    /// reading is off.
    /// </summary>
    public static JsonObject Manifest(object original, string origin, bool reading)
    {
        var s = JsonSerializer.SerializeToNode(original, Json.Options)!.AsObject();
        s["catalog_machine_read"] = JsonSerializer.SerializeToNode(new
        {
            enabled = reading,
            mcp_endpoint = $"{origin.TrimEnd('/')}/mcp",
            tools = reading ? Names : Array.Empty<string>(),
            schema_contract = $"{origin.TrimEnd('/')}/api/v1/intent-catalogs/contract",
            evidence_contract = $"{origin.TrimEnd('/')}/api/v1/intent-catalogs/evidence/contract",
            scope = "Public read only; no identity, Feed, upload, inquiry or execution permission. Same HTTP DTO, complete pagination, unknowns and source grades.",
            active_client_sessions = 0,
            authenticated_read_sessions = false,
        }, Json.Options);
        return s;
    }

    /// <summary>Add current tool contracts to the live OpenAPI without removing existing product APIs.</summary>
    public static JsonObject OpenApi(JsonObject original, bool reading)
    {
        var paths = original["paths"]!.AsObject();
        foreach (var tool in Tools())
        {
            // Default serializer options keep the anonymous members' names as written, so name,
            // inputSchema and description are found under those keys.
            var item = JsonSerializer.SerializeToNode(tool, (JsonSerializerOptions?)null)!.AsObject();
            var name = item["name"]!.GetValue<string>();
            var schema = item["inputSchema"]!.AsObject();
            // Each tool maps to one fixed GET path. Any existing entry at that path is replaced
            // whole, including other HTTP methods on it.
            var path = name switch { "get_catalog" => "/api/v1/cards/{card_id}/catalog", "list_catalog_groups" => "/api/v1/intent-catalogs/groups", "get_catalog_group" => "/api/v1/intent-catalogs/groups/{group_id}", "get_catalog_attribute_evidence" => "/api/v1/cards/{card_id}/catalog/evidence/current", _ => "/api/v1/intent-catalogs/search" };
            var parameters = new JsonArray();
            foreach (var property in schema["properties"]!.AsObject())
            {
                // Only the id fields become path parameters and are marked required. Every other
                // schema property, including limit and after, becomes an optional query parameter.
                var location = property.Key is "card_id" or "group_id" ? "path" : "query";
                // DeepClone is needed because a JsonNode can have only one parent, and the schema
                // node already belongs to item.
                parameters.Add(new JsonObject { ["name"] = property.Key, ["in"] = location, ["required"] = location == "path", ["schema"] = property.Value!.DeepClone() });
            }
            paths[path] = new JsonObject
            {
                ["get"] = new JsonObject
                {
                    ["operationId"] = name,
                    ["description"] = item["description"]!.DeepClone(),
                    ["security"] = new JsonArray(),
                    ["x-public-catalog-reading-enabled"] = reading,
                    ["parameters"] = parameters,
                    ["responses"] = JsonSerializer.SerializeToNode(new Dictionary<string, object?>
                    {
                        ["200"] = new { description = "Same structured public catalog DTO as the corresponding MCP tool; preserve unknowns, total, snapshot and next.", content = new Dictionary<string, object?> { ["application/json"] = new { schema = new { type = "object" } } } },
                        ["400"] = new { description = "Malformed, duplicate or unsupported condition/cursor" },
                        ["404"] = new { description = "Public record unavailable" },
                        ["409"] = new { description = "Public snapshot changed; restart this read" },
                        ["429"] = new { description = "Rate limited; honor Retry-After" },
                        ["503"] = new { description = "Public reading or catalog storage unavailable" },
                    }, (JsonSerializerOptions?)null),
                },
            };
        }
        // The input object is modified in place and returned. It must already contain a paths
        // object, or the lookup above throws.
        return original;
    }

}
