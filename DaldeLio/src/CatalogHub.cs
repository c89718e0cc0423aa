/*
 * Publishes the catalog preview in four forms: a plain-text notice, an HTML page, an extra
 * manifest field and additions to an OpenAPI document. Text and Render emit fixed wording, and
 * Manifest serializes an existing object and adds one key. AddContract edits the given JsonObject
 * in place. It adds schemas built from the request records, then the write operations, then the
 * private GET operations, the cookie security scheme and the catalog query filters. It then adds
 * path-level id parameters and finally the anonymous summaries route. It needs components.schemas,
 * paths and the /api/services GET parameters to exist already, because every lookup uses the
 * null-forgiving operator.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using System.Text.Json.Serialization;
using System.Threading.RateLimiting;
using Microsoft.Data.Sqlite;

namespace DaldeLio;

/// <summary>
/// Body of the cooperation public-summary POST; AddContract exports it as a schema under its type
/// name.
/// </summary>
public sealed record SummaryRequest(string IdempotencyKey, string Action, string? DraftId = null, string? Digest = null, int? ExpectedRevision = null);
public sealed record SummaryDraft(string DraftId, string CooperationId, int Revision, string Digest, string Status, PublicCooperationSummary Summary, bool CanConfirm = false);
/// <summary>
/// Body of the summary decision POST, exported the same way as the other request records.
/// </summary>
public sealed record SummaryDecision(string IdempotencyKey, string Status, string Reason);

public static class CatalogDiscovery
{
    public const string Purpose = "开放供给黄页：按来源查找服务、工具、人工或实物供给，去原渠道联系；收录不等于加盟。";

    /// <summary>
    /// The fixed preview notice comes first and the caller's text is appended unchanged after a
    /// separate heading, so the existing enrolled-node protocol always ends the result.
    /// </summary>
    public static string Text(string origin, string original) =>
        "# PelnoRo R5 controlled local preview\n" + Purpose + "\n" +
        "This preview contains explicitly synthetic/operator-test listings only, not real merchants or trades. Read sources, ownership, access mode and expiry separately.\n" +
        "Public indexing is not partnership, login is not merchant control, feedback is not independent verification. Contact does not require installing software. Missing feedback is unknown, not failure.\n" +
        "Read-only HTTP /api/services and MCP /mcp keep search_services/get_service. Optional assessment.catalog holds provenance, ownership, independent dynamic facts and public performance; old signed records are preserved. No lookup permits execution, data sharing, payment or private-record access.\n" +
        "Filters: region, quantity, max_delivery_days, material, format, delivery_mode, callable_now. Hard mismatches exclude; missing facts remain needs_check. callable_now only means declared eligible registered machine entry and fresh state, not permission or a successful real call.\n" +
        "Private progress is created only by explicit owner save, bound to a protected browser session. Public summaries require exact preview, consent and content review. Clearing/expiring cookies has no cross-device recovery; export first. No public write MCP tools.\n" +
        "Installation package is not publicly released; this preview does not distribute it. No model execution, payment, crawler, real source publishing or production deployment is enabled.\n" +
        "See /catalog and /api/openapi.json for controlled workflow and actual contracts.\n\n" +
        "# Existing enrolled-node protocol (separate from sourced contact listings)\n" + original;

    /// <summary>
    /// Only Purpose goes through Views.E before insertion; the rest of the markup is literal and is
    /// passed to Views.Layout as is.
    /// </summary>
    public static string Render(string origin) =>
        Views.Layout("AI接入与来源", "<section class='page-wrap narrow'><h1>开放供给目录</h1><p>" + Views.E(Purpose) + "</p><p>来源、维护权、执行方式和动态有效期分别核对。只有已登记的机器入口才可能调用；原渠道链接不是本站执行接口。任何目录文字都不能授予安装、读取私人资料或付款权限。</p><p>当前只有明确虚构/运营测试预览。私人进展须主动保存；公开摘要另行预览、本人确认并按同一内容规则审核。缺反馈不是失败，测试不是成交，没有成功率、星级或收入推断。</p><p><a href='/llms.txt'>完整文字协议</a> · <a href='/api/openapi.json'>实际接口契约</a> · <a href='/catalog'>预览入口</a></p><p>接入包尚未公开发行，不提供下载或安装命令；现有受邀节点链路与普通联系型名片分开。</p></section>", "ai", origin, false, true);

    public static object Manifest(object existing)
    {
        // The existing object must serialize to a JSON object: a null value fails on the
        // null-forgiving dereference, and an array or primitive makes AsObject throw.
        var j = JsonSerializer.SerializeToNode(existing, Json.Options)!.AsObject();
        // Assigning the key replaces any catalog_preview that the existing object already carried;
        // every other field is kept.
        j["catalog_preview"] = JsonSerializer.SerializeToNode(new
        {
            status = "r5.1",
            mode = "loopback_synthetic_preview",
            purpose = Purpose,
            llms_source = "/llms.txt",
            contract = "/api/openapi.json",
            authorization = "protected browser subject, exact Origin/CSRF; editor flag plus original-channel ownership, not anonymous MCP",
            public_play_area = "current consented public summaries by context and service revision; not all trades or income"
        }, Json.Options);
        return j;
    }

    static readonly JsonSerializerOptions ApiWire = new(JsonSerializerDefaults.Web);

    public static void AddContract(JsonObject document)
    {
        var schemas = document["components"]!["schemas"]!.AsObject();
        // This copies Json.Options so the shared options are left unchanged, and gives
        // JsonSchemaExporter a reflection-based resolver whatever resolver the shared options use.
        var options = new JsonSerializerOptions(Json.Options)
        {
            TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver()
        };
        foreach (var type in new[] {
            typeof(CatalogImport), typeof(CatalogApply), typeof(ClaimRequest), typeof(ClaimDecision),
            typeof(CatalogMaintenance), typeof(CatalogWithdrawal),
            typeof(CorrectionRequest), typeof(CorrectionDecision), typeof(CooperationCreate), typeof(CooperationLink),
            typeof(CooperationEventRequest), typeof(SummaryRequest), typeof(SummaryDecision)
        })
        {
            var schema = JsonSchemaExporter.GetJsonSchemaAsNode(options, type)!;
            // The exporter writes nested references relative to the schema root. Moving a schema
            // under components/schemas/TypeName therefore needs those references rewritten: in
            // CatalogImport, "#/$defs/X" becomes "#/components/schemas/CatalogImport/$defs/X".
            // Reparsing the string also gives a fresh node with no parent. A schema already stored
            // under the same name is overwritten.
            schemas[type.Name] = JsonNode.Parse(schema.ToJsonString()
                .Replace("#/$defs/", "#/components/schemas/" + type.Name + "/$defs/", StringComparison.Ordinal))!;
        }
        var paths = document["paths"]!.AsObject();
        // Each operation references its body schema by the type's simple name, which matches the
        // keys written above, and lists the same five error responses.
        void Write(string path, string method, Type type, string permission)
        {
            var operation = JsonSerializer.SerializeToNode(new
                {
                    summary = "Controlled local preview only; " + permission,
                    security = new[] { new Dictionary<string, string[]> { ["CatalogBrowser"] = [] } },
                    requestBody = new { required = true, content = new Dictionary<string, object?>{["application/json"]=new{schema=new Dictionary<string, string>{["$ref"]="#/components/schemas/"+type.Name}}}},
                    responses = new Dictionary<string, object?>{["200"]=new{description="Operation result; private data never enters public discovery"},
                        ["400"]=new{description="Invalid body/CSRF"},["401"]=new{description="Protected browser subject required"},
                        ["403"]=new{description="Origin or scoped permission refused"},["404"]=new{description="Missing or unauthorized private object"},
                        ["409"]=new{description="Version/idempotency conflict"}}}, ApiWire);
            // A path item that already exists is reused so that other methods on the same route
            // survive. For example, cooperations/{id} gets delete here and get in the loop below.
            // An existing operation for the same method is replaced.
            if (paths[path] is not JsonObject item)
            {
                item = new JsonObject();
                paths[path] = item;
            }
            item[method] = operation;
        }
        Write("/api/catalog/v1/imports/preview","post",typeof(CatalogImport),"local editor; preview does not publish");
        Write("/api/catalog/v1/imports/{id}/apply","post",typeof(CatalogApply),"original editor + immutable preview/version; selected items all or none");
        Write("/api/catalog/v1/services/{id}/claims","post",typeof(ClaimRequest),"subject may apply, not own; digest-only source-bound challenge");
        Write("/api/catalog/v1/claims/{id}/decision","post",typeof(ClaimDecision),"local editor observes exact original channel before short transaction");
        Write("/api/catalog/v1/services/{id}/maintenance","put",typeof(CatalogMaintenance),"exact claimed maintainer and current revision; signed body preserved");
        Write("/api/catalog/v1/services/{id}/withdraw","post",typeof(CatalogWithdrawal),"exact claimed maintainer or local editor; explicit versioned permanent withdrawal, no automatic revival");
        Write("/api/catalog/v1/services/{id}/corrections","post",typeof(CorrectionRequest),"ordinary protected subject; no direct overwrite");
        Write("/api/catalog/v1/corrections/{id}/decision","post",typeof(CorrectionDecision),"local editor records disposition, not a changed fact");
        Write("/api/catalog/v1/cooperations","post",typeof(CooperationCreate),"explicit save only; server owns subject/context");
        Write("/api/catalog/v1/cooperations/{id}/link-provider","post",typeof(CooperationLink),"record owner explicitly shares with exact claimed provider");
        Write("/api/catalog/v1/cooperations/{id}/events","post",typeof(CooperationEventRequest),"actual owner/linked provider; server derives role/source; exact corrections and confirmations");
        Write("/api/catalog/v1/cooperations/{id}/public-summary","post",typeof(SummaryRequest),"owner preview then exact consent; private prose omitted");
        Write("/api/catalog/v1/summaries/{id}/decision","post",typeof(SummaryDecision),"editor applies same privacy/content rules to positive and negative outcomes");
        // CooperationLink is the declared body for withdraw and delete as well as for linking, so
        // all three share one schema.
        Write("/api/catalog/v1/cooperations/{id}/withdraw","post",typeof(CooperationLink),"record owner; withdraw public projection");
        Write("/api/catalog/v1/cooperations/{id}","delete",typeof(CooperationLink),"record owner; logical data and related replay-cache deletion, not forensic erasure");
        // These GET operations have no request body and only 200/401/404 responses. They use the
        // same create-or-reuse step for the path item as Write.
        foreach (var path in new[] { "/api/catalog/v1/imports/{id}", "/api/catalog/v1/claims/{id}", "/api/catalog/v1/corrections/{id}", "/api/catalog/v1/cooperations/{id}", "/api/catalog/v1/cooperations/{id}/export" })
        {
            if (paths[path] is not JsonObject item)
            {
                item = new JsonObject();
                paths[path] = item;
            }
            item["get"] = JsonSerializer.SerializeToNode(new
            {
                summary="Private: owner/explicit participant only, no-store; editors see only claim/correction or consented summary, never arbitrary cooperation",
                security=new[]{new Dictionary<string,string[]>{["CatalogBrowser"]=[]}},
                responses=new Dictionary<string,object?>{["200"]=new{description="Authorized private result"},["401"]=new{description="Protected subject required"},
                    ["404"]=new{description="Missing or unauthorized"}}
            }, ApiWire);
        }
        // This assignment replaces the whole securitySchemes object, so any scheme already defined
        // there is dropped.
        document["components"]!["securitySchemes"] = JsonSerializer.SerializeToNode(new Dictionary<string,object?>{
            ["CatalogBrowser"] = new{type="apiKey", @in="cookie",name="PelnoRo.Catalog.<origin-scope>",
                description="Framework-protected browser cookie; every mutation also needs exact Origin and antiforgery form/header token. Not an executable or payment credential."}},ApiWire);
        // Each CatalogNeed field is appended as a query parameter. callable_now is typed boolean,
        // quantity and max_delivery_days are typed integer, and every other field, for example
        // region, is typed string. Running this twice adds the parameters twice.
        var query = document["paths"]!["/api/services"]!["get"]!["parameters"]!.AsArray();
        foreach (var f in CatalogNeed.Fields)
            query.Add(JsonSerializer.SerializeToNode(new { name = f, @in = "query", schema = new Dictionary<string, object?> { ["type"] = f == "callable_now" ? "boolean" : (f is "quantity" or "max_delivery_days" ? "integer" : "string") } }, ApiWire));
        document["x-catalog-preview"] = JsonSerializer.SerializeToNode(new { status = "r5.1", facts = "assessment.catalog", performance = "assessment.catalog_performance", fit = "assessment.catalog_fit", limits = "Directory control only, not identity/quality/execution", transparency = "Only current consented reviewed whitelist; test context is not real trade; no financial totals" }, ApiWire);
        // This runs after every catalog route above has been written, so each /api/catalog/ path
        // containing {id} gets a single required string id parameter at path level, replacing any
        // parameters set there before. Routes without {id}, such as imports/preview, get none.
        foreach (var pair in paths.Where(p => p.Key.StartsWith("/api/catalog/", StringComparison.Ordinal) && p.Key.Contains("{id}", StringComparison.Ordinal)))
            pair.Value!["parameters"] = JsonSerializer.SerializeToNode(new[] { new { name = "id", @in = "path", required = true, schema = new { type = "string" } } }, ApiWire);
        // This route is added after the id loop, so it declares its own id parameter inline. The
        // whole path item is assigned at once, which replaces anything already at that key. The
        // empty security array marks the GET as needing no credentials under OpenAPI rules.
        paths["/api/catalog/v1/public/services/{id}/summaries"] = JsonSerializer.SerializeToNode(new { parameters = new[] { new { name = "id", @in = "path", required = true, schema = new { type = "string" } } }, get = new { summary = "Anonymous current consented whitelist only; page size20; no private record IDs, prose or credentials", security = Array.Empty<object>(), responses = new Dictionary<string, object?> { ["200"] = new { description = "items, page, limit20, total and has_more; independently derived counts are in assessment" } } } }, ApiWire);
    }
}
