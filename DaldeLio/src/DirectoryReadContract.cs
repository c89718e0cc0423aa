/*
 * Builds the read-only public shape of directory records and the OpenAPI document that describes
 * it. Project turns a Record into a PublicServiceView. It takes inventory from the catalog when
 * the catalog's listing origin is public_index, and from the record's own inventory otherwise. It
 * also attaches a free-form assessment node built by Assessment. OpenApi starts from the
 * IntegrationGuide schema, clones its $defs into new read_* schemas, and declares the read paths
 * with their parameters. PublisherEnrollment and, when enabled, CatalogDiscovery then extend the
 * result.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DaldeLio;

public static class DirectoryReadContract
{
    /// <summary>
    /// Published in the OpenAPI document as the x-osn-profile value.
    /// </summary>
    public const string Profile = "legacy-directory-1.1";

    // 将遗留记录投影为公共只读视图。
    public static PublicServiceView Project(Record r, UsageSummary usage = null) =>
        new(r.Card, r.Profile,
            r.Catalog is { } c && c.ListingOrigin == "public_index"
                ? new PublicInventory(c.EffectiveStock, c.StockInfo.Unit, c.StockInfo.ObservedAt, c.StockInfo.ValidUntil, c.StockInfo.SourceId ?? "unknown", false)
                : new PublicInventory(r.EffectiveInventory, r.Inventory?.Unit, r.InventoryUpdatedAt, r.InventoryExpiresAt, "provider_declared", false),
            usage, Assessment(r), r.Card.ProviderId, r.Version, r.StatusVersion, r.UpdatedAt, r.StatusAt,
            r.StatusExpiresAt, r.EffectiveStatus, Rules.PriceExpired(r.Card.Pricing), r.Withdrawn,
            new PublicEvidence(r.Card.OriginKind, false, 0, "unavailable", "没有已核对的履约样本，不计算完成率。"));

    /// <summary>
    /// Starts from the IntegrationGuide assessment, serialized with Json.Options, and layers
    /// catalog keys on top. It returns object so the view carries a plain JSON node, which matches
    /// the schema's untyped assessment object.
    /// </summary>
    private static object Assessment(Record record)
    {
        // The ! and AsObject expect Assess to serialize to a JSON object; a null or non-object
        // result throws here.
        var node = JsonSerializer.SerializeToNode(IntegrationGuide.Assess(record), Json.Options)!.AsObject();
        // Catalog takes precedence: a record with both Catalog and CatalogPerformance gets only a
        // catalog key.
        if (record.Catalog is { } catalog) node["catalog"] = JsonSerializer.SerializeToNode(catalog, Json.Options);
        else if (record.CatalogPerformance is { } performance) node["catalog_performance"] = JsonSerializer.SerializeToNode(performance, Json.Options);
        // catalog_fit does not depend on the branch above and is added whenever it is present.
        if (record.CatalogFit is { } fit) node["catalog_fit"] = JsonSerializer.SerializeToNode(fit, Json.Options);
        // Public leads get a note listing which query fields matched, marking the claim and
        // availability as unverified, and linking to the full capability record by service id.
        if (record.Card.OriginKind == "public_lead")
            node["public_source_match"] = JsonSerializer.SerializeToNode(new
            {
                matched_fields = record.QueryMatchedFields,
                unchecked_fields = new[] { "provider_claim_and_current_availability", "check_conditions_and_unknowns_in_full_record" },
                full_record_href = $"/api/v1/capabilities/{record.Card.ServiceId}",
                verified = false
            }, Json.Options);
        // Keys written above replace any key of the same name that Assess produced.
        return node;
    }

    // 生成公共只读 OpenAPI 描述。
    public static object OpenApi(string baseUrl, bool publishing = false, bool feedbackWrites = false, bool localEnrollment = false, bool catalogEnabled = false)
    {
        // Shadows the static Ref below; both yield the same components/schemas pointer.
        JsonObject Ref(string name) => new() { ["$ref"] = "#/components/schemas/" + name };
        // Accepts the given schema or JSON null through anyOf.
        JsonObject Nullable(JsonNode schema) => new() { ["anyOf"] = new JsonArray(schema, Obj("null")) };
        // Strict object: every listed property is required and no other is allowed. Fields a, b
        // and c give required [a, b, c]. A Nullable field is still required but may hold null.
        JsonObject Exact(JsonObject fields) => new()
        {
            ["type"] = "object", ["properties"] = fields,
            ["required"] = new JsonArray(fields.Select(kv => (JsonNode)kv.Key).ToArray()), ["additionalProperties"] = false
        };
        JsonObject Array(JsonNode item) => new() { ["type"] = "array", ["items"] = item };

        // Only the $defs of this base schema are used; the rest of node is discarded.
        var node = JsonSerializer.SerializeToNode(IntegrationGuide.Schema(baseUrl), Json.Options)!.AsObject();
        // Cloning is needed because a JsonNode can have only one parent, so defs taken straight
        // from node could not be attached to the new document.
        var defs = node["$defs"]!.DeepClone().AsObject();
        // read_card is a separate copy, so the tweaks below leave card itself unchanged.
        defs["read_card"] = defs["card"]!.DeepClone();
        // Each ! step expects the path to exist in card; a missing property throws.
        defs["read_card"]!["properties"]!["status_ttl_seconds"]!["minimum"] = 0;
        defs["read_price"] = defs["price"]!.DeepClone();
        // Adds the empty string to the allowed currencies of read_price only.
        defs["read_price"]!["properties"]!["currency"]!["enum"]!.AsArray().Add("");
        defs["read_card"]!["properties"]!["pricing"] = Ref("read_price");
        // public_lead is the value that Assessment checks to add public_source_match.
        defs["read_card"]!["properties"]!["origin_kind"] = new JsonObject
        {
            ["type"] = "string", ["enum"] = new JsonArray("provider_declared", "operator_record", "public_lead")
        };
        // Mirrors PublicInventory as built in Project. Reservation is false in both branches
        // there, so the schema pins it with const. Source falls back to unknown or
        // provider_declared and is never null.
        defs["read_inventory"] = Exact(new() {
            ["available"] = Nullable(Obj("integer")), ["unit"] = Nullable(Obj("string")),
            ["updated_at"] = Nullable(Obj("string")), ["expires_at"] = Nullable(Obj("string")),
            ["source"] = Obj("string"), ["reservation"] = new JsonObject { ["const"] = false } });
        // Matches the fixed PublicEvidence in Project, which always writes false, 0 and
        // unavailable.
        defs["read_evidence"] = Exact(new() {
            ["origin"] = Obj("string"), ["quality_verified"] = new JsonObject { ["const"] = false },
            ["fulfillment_sample_count"] = new JsonObject { ["const"] = 0 },
            ["coverage"] = new JsonObject { ["const"] = "unavailable" }, ["note"] = Obj("string") });
        // Amounts are integers in minor currency units.
        defs["read_revenue_total"] = Exact(new() {
            ["currency"] = Obj("string"), ["gross_minor"] = Obj("integer"), ["refund_minor"] = Obj("integer"),
            ["fees_minor"] = Obj("integer"), ["net_minor"] = Obj("integer") });
        defs["read_usage"] = Exact(new() {
            ["directory_reads"] = Obj("integer"), ["completed_calls"] = Nullable(Obj("integer")),
            ["failed_calls"] = Nullable(Obj("integer")), ["last_called_at"] = Nullable(Obj("string")),
            ["revenue_totals"] = Array(Ref("read_revenue_total")),
            ["reporting_status"] = Obj("string"), ["scope"] = Nullable(Ref("activity_scope")) });
        // Usage is nullable because Project defaults it to null. The effective_status enum is read
        // from Rules.Statuses keys, so adding a status there widens this schema.
        defs["read_record"] = Exact(new() {
            ["card"] = Ref("read_card"), ["profile"] = Nullable(Ref("profile")), ["inventory"] = Ref("read_inventory"),
            ["usage"] = Nullable(Ref("read_usage")),
            ["assessment"] = Obj("object"), ["publisher_id"] = Obj("string"), ["version"] = Obj("integer"),
            ["status_version"] = Obj("integer"), ["updated_at"] = Obj("string"), ["status_updated_at"] = Obj("string"),
            ["status_expires_at"] = Obj("string"),
            ["effective_status"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray(Rules.Statuses.Keys.Select(x => (JsonNode)x).ToArray()) },
            ["price_expired"] = Obj("boolean"), ["withdrawn"] = Obj("boolean"), ["evidence"] = Ref("read_evidence") });
        // Builds a fresh node on each call, so the same response shape can appear under several
        // codes without sharing a parent.
        JsonObject Response(string schema) => new()
        {
            ["description"] = "Existing directory response; read only",
            ["content"] = new JsonObject { ["application/json"] = new JsonObject { ["schema"] = Ref(schema) } }
        };
        // An empty security array declares that no authentication is needed. 400 and 404 share the
        // legacy_error body.
        JsonObject Read(string schema) => new()
        {
            ["security"] = new JsonArray(), ["responses"] = new JsonObject { ["200"] = Response(schema), ["400"] = Response("legacy_error"), ["404"] = Response("legacy_error") }
        };
        // Pages hold at most 50 items; next_page is null on the last page.
        defs["read_search"] = Exact(new() {
            ["schema_version"] = new JsonObject { ["const"] = "1.1" },
            ["scope"] = new JsonObject { ["const"] = "this_directory_only" },
            ["items"] = new JsonObject { ["type"] = "array", ["items"] = Ref("read_record"), ["maxItems"] = 50 },
            ["total"] = Obj("integer"), ["page"] = Obj("integer"), ["limit"] = Obj("integer"),
            ["next_page"] = Nullable(Obj("integer")), ["generated_at"] = Obj("string"),
            ["execution_supported"] = new JsonObject { ["const"] = false }
        });
        // One entry per change, identified by sequence and carrying both version counters.
        defs["read_change"] = Exact(new() {
            ["sequence"] = Obj("integer"), ["service_id"] = Obj("string"), ["version"] = Obj("integer"),
            ["status_version"] = Obj("integer"), ["kind"] = Obj("string"), ["at"] = Obj("string")
        });
        // next_cursor is the value to send back as the after parameter added to /api/changes
        // below.
        defs["read_changes"] = Exact(new() { ["items"] = Array(Ref("read_change")), ["next_cursor"] = Obj("integer") });
        defs["ReleaseStatus"] = Exact(new() {
            ["component_id"] = Obj("string"), ["release_status"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("not_available", "available") },
            ["version"] = Nullable(Obj("string")),
            ["download_url"] = Nullable(new JsonObject { ["type"] = "string", ["format"] = "uri", ["pattern"] = "^https://" }),
            ["sha256"] = Nullable(new JsonObject { ["type"] = "string", ["pattern"] = "^[a-f0-9]{64}$" }),
            ["size_bytes"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = 9000000000000L },
            ["permissions_delta"] = Array(Obj("string"))
        });
        // Not built with Exact: only error is required and extra properties are allowed.
        defs["legacy_error"] = new JsonObject
        {
            ["type"] = "object", ["required"] = new JsonArray("error"),
            ["properties"] = new JsonObject
            {
                ["error"] = Obj("string"), ["message"] = Obj("string"),
                ["current_version"] = Obj("integer"), ["current_status_version"] = Obj("integer"),
                ["current_revenue_revision"] = Obj("integer"), ["trace_id"] = Obj("string")
            }
        };
        var paths = new JsonObject
        {
            ["/api/services"] = new JsonObject { ["get"] = Read("read_search") },
            ["/api/services/{id}"] = new JsonObject { ["get"] = Read("read_record") },
            ["/api/changes"] = new JsonObject { ["get"] = Read("read_changes") }
        };
        // page and limit are integers; q, category, status and sort are strings.
        paths["/api/services"]!["get"]!["parameters"] = new JsonArray(new[] { "q", "category", "status", "page", "limit", "sort" }
            .Select(name => (JsonNode)new JsonObject { ["name"] = name, ["in"] = "query", ["schema"] = Obj((name == "page" || name == "limit") ? "integer" : "string") }).ToArray());
        paths["/api/services/{id}"]!["get"]!["parameters"] = new JsonArray(new JsonObject { ["name"] = "id", ["in"] = "path", ["required"] = true, ["schema"] = Obj("string") });
        // card_type is appended after the base parameters of both the list and the detail
        // operation.
        foreach (var path in new[] { "/api/services", "/api/services/{id}" })
            paths[path]!["get"]!["parameters"]!.AsArray().Add(new JsonObject { ["name"] = "card_type", ["in"] = "query", ["description"] = "Omit for the existing capability response; need explicitly selects public published owner needs. Need search accepts q/page/limit only.", ["schema"] = new JsonObject { ["const"] = "need" } });
        // Only the detail operation takes version, with a minimum of 1.
        paths["/api/services/{id}"]!["get"]!["parameters"]!.AsArray().Add(new JsonObject { ["name"] = "version", ["in"] = "query", ["description"] = "Only with card_type=need: fixed positive need version, whose original public visibility is checked.", ["schema"] = new JsonObject { ["type"] = "integer", ["minimum"] = 1 } });
        // Not strict. intent_card points to an absolute schema URL with one trailing slash
        // trimmed, so base B/ gives B/api/v1/intent-card/schema.
        defs["public_need"] = new JsonObject
        {
            ["type"] = "object",
            ["required"] = new JsonArray("service_id", "version", "record_kind", "intent_card", "read_url", "display_url"),
            ["properties"] = new JsonObject { ["service_id"] = Obj("string"), ["version"] = Obj("integer"), ["record_kind"] = new JsonObject { ["const"] = "owner_intent" }, ["intent_card"] = new JsonObject { ["$ref"] = baseUrl.TrimEnd('/') + "/api/v1/intent-card/schema" }, ["read_url"] = Obj("string"), ["display_url"] = Obj("string") }
        };
        // Same shape as read_search, with scope public_needs_only and a fixed card_type of need.
        defs["public_need_search"] = Exact(new() { ["schema_version"] = new JsonObject { ["const"] = "1.1" }, ["scope"] = new JsonObject { ["const"] = "public_needs_only" }, ["card_type"] = new JsonObject { ["const"] = "need" }, ["items"] = new JsonObject { ["type"] = "array", ["items"] = Ref("public_need"), ["maxItems"] = 50 }, ["total"] = Obj("integer"), ["page"] = Obj("integer"), ["limit"] = Obj("integer"), ["next_page"] = Nullable(Obj("integer")), ["generated_at"] = Obj("string"), ["execution_supported"] = new JsonObject { ["const"] = false } });
        // Replaces the schema that Read set, so a 200 may be either the capability search or the
        // need search.
        paths["/api/services"]!["get"]!["responses"]!["200"]!["content"]!["application/json"]!["schema"] = new JsonObject { ["oneOf"] = new JsonArray(Ref("read_search"), Ref("public_need_search")) };
        paths["/api/services/{id}"]!["get"]!["responses"]!["200"]!["content"]!["application/json"]!["schema"] = new JsonObject { ["oneOf"] = new JsonArray(Ref("read_record"), Ref("public_need")) };
        // Unlike 400 and 404, a 410 still returns a read_record body.
        paths["/api/services/{id}"]!["get"]!["responses"]!["410"] = Response("read_record");
        paths["/api/changes"]!["get"]!["parameters"] = new JsonArray(new JsonObject { ["name"] = "after", ["in"] = "query", ["schema"] = Obj("integer") });
        // The release path is added with no parameters.
        paths["/api/v1/releases/node/latest"] = new JsonObject { ["get"] = Read("ReleaseStatus") };
        // A list keeps the top-level keys in this order when Obj inserts them. node_execution and
        // real_payments are always false; the other two gates come from the arguments.
        var fields = new System.Collections.Generic.List<(string Name, JsonNode Node)>
        {
            ("openapi", JsonValue.Create("3.1.0")),
            ("info", Obj(("title", JsonValue.Create("PelnoRo existing directory compatibility API")), ("version", JsonValue.Create("1.1")))),
            ("servers", new JsonArray(Obj(("url", JsonValue.Create(baseUrl.TrimEnd('/')))))),
            ("paths", paths),
            ("components", Obj(("schemas", defs))),
            ("x-osn-profile", JsonValue.Create(Profile)),
            ("x-contract-version-field", JsonValue.Create("schema_version")),
            ("x-canonical-compatibility", Obj(
                ("full_service_card", JsonValue.Create(false)),
                ("record_mapping", JsonValue.Create("Preserve existing public fields; unknown actions, integration, identity IDs and policy references are not fabricated.")),
                ("pagination", JsonValue.Create("page/next_page; q maps canonical query; no opaque cursor support")))),
            ("x-runtime-gates", Obj(
                ("publishing", JsonValue.Create(publishing)),
                ("feedback_writing", JsonValue.Create(feedbackWrites)),
                ("node_execution", JsonValue.Create(false)),
                ("real_payments", JsonValue.Create(false))
            ))
        };
        var contract = Obj(fields.ToArray());
        // Runs before the text rewrite below, so any #/$defs/ pointers it adds are converted as
        // well.
        PublisherEnrollment.AddContract(contract, localEnrollment);
        // Definitions now live under components, so every inherited #/$defs/ pointer must become
        // #/components/schemas/ or it would point nowhere. This is a plain text replace over the
        // whole JSON, descriptions included.
        var public_contract = JsonNode.Parse(contract.ToJsonString().Replace("#/$defs/", "#/components/schemas/", StringComparison.Ordinal))!.AsObject();
        // Runs after the rewrite, so its additions are not text-substituted.
        if (catalogEnabled) CatalogDiscovery.AddContract(public_contract);
        return public_contract;
    }

    // 构建 JSON 对象。
    internal static JsonObject Obj(params (string Name, JsonNode Node)[] fields)
    {
        var result = new JsonObject();
        // A repeated name overwrites the earlier value. Assigning a node that already has a parent
        // throws.
        foreach (var field in fields) result[field.Name] = field.Node;
        return result;
    }

    /// <summary>
    /// Shorthand for a schema of the form { "type": type }.
    /// </summary>
    internal static JsonObject Obj(string type) => Obj(("type", JsonValue.Create(type)));
    /// <summary>
    /// Same pointer as the local Ref inside OpenApi.
    /// </summary>
    internal static JsonObject Ref(string name) => Obj(("$ref", JsonValue.Create("#/components/schemas/" + name)));
}
