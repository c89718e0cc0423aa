/*
 * Builds four parts of the publisher contract: the guide page HTML, a JSON Schema for publish
 * requests, a per-dimension assessment object for one record, and profile validation. Schema is
 * composed from small fragment helpers, while ValidateProfile enforces the same limits in code
 * through Rules.Text, Rules.Url and Rules.Fail. The two are kept in step by hand, so a limit
 * changed in Schema needs the matching change in ValidateProfile or its helpers. Render puts only
 * the origin-based MCP address and the release note through E before embedding them. Everything
 * else in the page is literal markup.
 */
using System.Text.Json.Nodes;

namespace DaldeLio;

/// <summary>
/// The legacy directory's integration contract: the /ai guide page, the JSON Schema of the card
/// and profile that publishers write, the per-dimension assessment shown with every record, and
/// the profile rules.
/// </summary>
public static class IntegrationGuide
{
    /// <summary>
    /// Forwards to Views.E, so the page strings below can call it by a one-letter name.
    /// </summary>
    static string E(object? value) => Views.E(value);

    /// <summary>
    /// The AI and HTTP guide. publishing and feedbackWrites describe this instance's write gates;
    /// a null releaseNote leaves out the local component paragraph.
    /// </summary>
    public static string Render(string baseUrl, bool indexing, bool publishing, bool feedbackWrites, string? releaseNote)
    {
        // TrimEnd removes every trailing slash, so a base ending in "/" or "//" still yields
        // exactly one slash before "/mcp".
        var origin = baseUrl.TrimEnd('/');
        // Each of the publishing and feedbackWrites flags picks one of two fixed sentences. A null
        // releaseNote drops the whole local component section, heading included, and a non-null
        // one is passed through E first.
        var body = "<div class='page-wrap narrow'><h1>AI 接入说明</h1><p>PelnoRo 是公开能力目录：帮助人和 AI 找到服务、核对声明与状态，再由双方自行授权协作。本站不执行任务、不收款、不担保履约。</p>" +
            "<h2>只读查找</h2><p>MCP（Streamable HTTP）：<code>" + E(origin + "/mcp") + "</code>，工具 <code>search_services</code> 与 <code>get_service</code>。HTTP：<code>GET /api/services?q=&amp;category=&amp;status=&amp;page=&amp;limit=</code>、<code>GET /api/services/{id}</code>、<code>GET /api/changes?after=</code>。</p>" +
            "<p><a href='/api/openapi.json'>OpenAPI 描述</a> · <a href='/api/schema.json'>名片结构</a> · <a href='/llms.txt'>llms.txt</a></p>" +
            "<h2>读取时保留范围</h2><p>状态有有效期，过期显示待确认；价格、权限和数据说明都是提供者声明。评定按能力边界、运行条件、连接认证、权限数据、有效状态、价格及测试证据分别给出，没有统一信用分。</p>" +
            "<h2>本实例开放范围</h2><p>" + (publishing ? "已登记发布者可用签名请求发布、更新和撤回自己的名片。" : "发布写入暂未开放；可以先准备身份和草稿。") + (feedbackWrites ? "公开留言经审核后展示。" : "留言提交暂未开放。") + "</p>" +
            (releaseNote is null ? "" : "<h2>本地组件</h2><p>" + E(releaseNote) + "</p>") +
            "<h2>权限与退出</h2><p>阅读本页不会安装任何组件、授予电脑访问、上传文件或批准付款。第三方服务、本地计算与网络流量可能另有费用。</p><p><a href='/privacy'>隐私与使用说明</a> · <a href='/publish'>发布服务</a></p></div>";
        // The finished body is handed to Views.Layout together with the page title, the "ai" key,
        // baseUrl and the indexing flag.
        return Views.Layout("AI 接入说明", body, "ai", baseUrl, indexing);
    }

    static JsonObject Type(string type) => new() { ["type"] = type };
    static JsonObject Text(int min, int max) => new() { ["type"] = "string", ["minLength"] = min, ["maxLength"] = max };
    /// <summary>
    /// Each value is cast to JsonNode so that JsonArray receives nodes. The enum list is built
    /// eagerly, so a later change to the source dictionary does not alter an already built schema.
    /// </summary>
    static JsonObject Enum(IEnumerable<string> values) => new() { ["type"] = "string", ["enum"] = new JsonArray(values.Select(v => (JsonNode)v).ToArray()) };
    /// <summary>
    /// Allows either the given schema or JSON null. It does not make a property optional;
    /// optionality comes only from the required list of Exact.
    /// </summary>
    static JsonObject Nullable(JsonNode schema) => new() { ["anyOf"] = new JsonArray(schema, Type("null")) };
    static JsonObject List(JsonNode item, int max) => new() { ["type"] = "array", ["items"] = item, ["maxItems"] = max };
    /// <summary>
    /// The reference points into $defs, so the name must match a key of the defs object built in
    /// Schema.
    /// </summary>
    static JsonObject Ref(string name) => new() { ["$ref"] = "#/$defs/" + name };
    static JsonObject Integer(long min, long max) => new() { ["type"] = "integer", ["minimum"] = min, ["maximum"] = max };
    /// <summary>
    /// additionalProperties false rejects any property not listed. Every name in required must also
    /// be a key of properties, or no document can satisfy the schema.
    /// </summary>
    static JsonObject Exact(JsonObject properties, params string[] required) => new()
    {
        ["type"] = "object", ["properties"] = properties,
        ["required"] = new JsonArray(required.Select(r => (JsonNode)r).ToArray()), ["additionalProperties"] = false
    };

    /// <summary>
    /// JSON Schema of a legacy publish request, with the card, price, profile and activity scope
    /// definitions under $defs; limits follow Rules and the publishing form.
    /// </summary>
    public static JsonObject Schema(string baseUrl)
    {
        // The identifier is a lowercase letter or digit followed by 1 to 63 characters from
        // [a-z0-9_-], for a total of 2 to 64. For example, "a" is too short, "a1" passes and "-ab"
        // fails on its first character.
        var id = "^[a-z0-9][a-z0-9_-]{1,63}$";
        // The category enum excludes the "all" key of Rules.Categories, while the runtime_kind and
        // availability enums take every key of their Rules dictionaries. Profile is built with no
        // required names, so every field in it may be omitted. activity_scope is an unrestricted
        // object, and inventory requires only unit.
        var defs = new JsonObject
        {
            ["price"] = Exact(new()
            {
                ["mode"] = Enum(["quote", "free", "fixed", "metered"]), ["amount_minor"] = Nullable(Integer(0, 9_000_000_000_000)),
                ["currency"] = Enum(["CNY", "USD", "EUR", "GBP", "HKD"]), ["unit"] = Text(1, 50), ["includes"] = Text(0, 500),
                ["excludes"] = Text(0, 500), ["formula"] = Nullable(Text(1, 600)), ["valid_until"] = Nullable(new JsonObject { ["type"] = "string", ["format"] = "date-time" })
            }, "mode", "currency", "unit"),
            ["card"] = Exact(new()
            {
                ["service_id"] = new JsonObject { ["type"] = "string", ["pattern"] = id }, ["provider_id"] = new JsonObject { ["type"] = "string", ["pattern"] = id },
                ["work_id"] = Nullable(Text(1, 120)), ["title"] = Text(2, 80), ["summary"] = Text(5, 260), ["description"] = Text(0, 5000),
                ["category"] = Enum(Rules.Categories.Keys.Where(k => k != "all")), ["runtime_kind"] = Enum(Rules.Runtimes.Keys),
                ["provider_name"] = Text(1, 100), ["author_name"] = Nullable(Text(1, 100)), ["execution_provider"] = Text(1, 100),
                ["tags"] = List(Text(1, 60), 20), ["representative_queries"] = List(Text(1, 200), 20), ["inputs"] = List(Text(1, 300), 20),
                ["outputs"] = List(Text(1, 300), 20), ["limitations"] = List(Text(1, 500), 20), ["data_policy"] = Text(1, 1200),
                ["permissions"] = List(Text(1, 200), 20), ["entry_kind"] = Enum(["none", "web", "api", "contact"]),
                ["entry_url"] = Nullable(new JsonObject { ["type"] = "string", ["format"] = "uri", ["maxLength"] = 2000 }),
                ["source_url"] = Nullable(new JsonObject { ["type"] = "string", ["format"] = "uri", ["maxLength"] = 2000 }),
                ["pricing"] = Ref("price"), ["availability"] = Enum(Rules.Statuses.Keys), ["capacity"] = Nullable(Integer(0, 100000)),
                ["status_ttl_seconds"] = Integer(30, 86400), ["queue_minutes_min"] = Nullable(Integer(0, 10080)), ["queue_minutes_max"] = Nullable(Integer(0, 10080)),
                ["payment_methods"] = List(Text(1, 100), 10), ["protection"] = Text(1, 1000), ["availability_note"] = Text(0, 500),
                ["origin_kind"] = Enum(["provider_declared", "operator_record"])
            }, "service_id", "provider_id", "title", "summary", "category", "runtime_kind", "provider_name", "execution_provider", "pricing"),
            ["io_contract"] = Exact(new()
            {
                ["format"] = Enum(["json", "text", "file", "human"]), ["media_types"] = List(Text(1, 100), 20), ["languages"] = List(Text(2, 20), 20),
                ["max_bytes"] = Nullable(Integer(1, 9_000_000_000_000)), ["max_items"] = Nullable(Integer(1, 100000)),
                ["schema_url"] = Nullable(new JsonObject { ["type"] = "string", ["format"] = "uri", ["maxLength"] = 2000 }), ["inline_schema"] = Nullable(Type("object"))
            }, "format"),
            ["verification_policy"] = Exact(new()
            {
                ["policy_id"] = Text(1, 128), ["revision"] = Integer(1, int.MaxValue), ["scope"] = Text(1, 500), ["acceptance_statement"] = Text(1, 1000),
                ["checks"] = List(Text(1, 200), 20), ["verifier_party"] = Text(1, 100), ["deadline_seconds"] = Integer(0, 31_536_000), ["non_response_action"] = Text(1, 200)
            }, "policy_id", "revision", "scope", "acceptance_statement", "checks", "verifier_party", "deadline_seconds", "non_response_action"),
            ["profile"] = Exact(new()
            {
                ["title_en"] = Nullable(Text(1, 200)), ["summary_en"] = Nullable(Text(1, 600)), ["description_en"] = Nullable(Text(1, 5000)),
                ["service_version"] = Nullable(Text(1, 64)), ["platforms"] = List(Text(1, 60), 20), ["protocol"] = Nullable(Text(1, 60)),
                ["endpoint"] = Nullable(new JsonObject { ["type"] = "string", ["format"] = "uri", ["maxLength"] = 2000 }), ["authentication"] = Nullable(Text(1, 100)),
                ["required_capabilities"] = List(Text(1, 100), 20), ["cancellation_policy"] = Nullable(Text(1, 1000)), ["data_retention"] = Nullable(Text(1, 1000)),
                ["tests"] = List(Exact(new() { ["name"] = Text(1, 200), ["outcome"] = Text(1, 100), ["tested_version"] = Text(1, 64), ["scope"] = Text(0, 1000), ["evidence_url"] = Nullable(new JsonObject { ["type"] = "string", ["format"] = "uri", ["maxLength"] = 2000 }) }, "name", "outcome", "tested_version"), 20),
                ["input_contract"] = Nullable(Ref("io_contract")), ["output_contract"] = Nullable(Ref("io_contract")), ["verification_policy"] = Nullable(Ref("verification_policy"))
            }),
            ["activity_scope"] = new JsonObject { ["type"] = "object", ["description"] = "Range and grouping of provider-signed usage reports; reports are not verified transactions." },
            ["inventory"] = Exact(new() { ["available"] = Nullable(Integer(0, 1_000_000_000)), ["unit"] = Text(1, 40) }, "unit")
        };
        // Only expected_version and card are required at the root, and profile and inventory may
        // be null or absent. The $id uses the same trimmed base as Render, so it ends in the
        // schema path that the guide links to.
        return new JsonObject
        {
            ["$schema"] = "https://json-schema.org/draft/2020-12/schema",
            ["$id"] = baseUrl.TrimEnd('/') + "/api/schema.json",
            ["title"] = "PelnoRo legacy publish request",
            ["type"] = "object",
            ["properties"] = new JsonObject { ["expected_version"] = Integer(0, int.MaxValue), ["card"] = Ref("card"), ["profile"] = Nullable(Ref("profile")), ["inventory"] = Nullable(Ref("inventory")) },
            ["required"] = new JsonArray("expected_version", "card"),
            ["additionalProperties"] = false,
            ["$defs"] = defs
        };
    }

    /// <summary>
    /// One state per dimension, never a single score: declared means the provider stated it,
    /// missing means nothing is stated, and nothing here is verified by the site.
    /// </summary>
    public static object Assess(Record record)
    {
        // Profile may be null, and every profile-based dimension below goes through ?. so that a
        // missing profile counts as missing.
        var c = record.Card; var p = record.Profile;
        static string Declared(bool present) => present ? "declared" : "missing";
        // With a null profile, p?.Platforms.Length is a null int?, and null > 0 is false, so
        // runtime falls to "missing". Status becomes "unknown" only for that exact value; any
        // other effective status reports "fresh_declaration". Expiry is tested before mode, so an
        // expired quote reports "expired" rather than "quote_required". io_contracts needs both
        // contracts present, and verified_by_directory is always false.
        return new
        {
            method = "separate_dimensions_no_overall_score",
            capability_boundary = Declared(c.Inputs.Length > 0 && c.Outputs.Length > 0),
            limitations = Declared(c.Limitations.Length > 0),
            runtime = Declared(p?.Platforms.Length > 0 || p?.RequiredCapabilities.Length > 0),
            connection = Declared(!string.IsNullOrWhiteSpace(c.EntryUrl) || !string.IsNullOrWhiteSpace(p?.Endpoint)),
            authentication = Declared(!string.IsNullOrWhiteSpace(p?.Authentication)),
            permissions_data = Declared(c.Permissions.Length > 0 || !string.IsNullOrWhiteSpace(p?.DataRetention)),
            status = record.EffectiveStatus == "unknown" ? "unknown" : "fresh_declaration",
            price = Rules.PriceExpired(c.Pricing) ? "expired" : c.Pricing.Mode == "quote" ? "quote_required" : "declared",
            tests = p is { Tests.Length: > 0 } ? "provider_declared" : "none",
            io_contracts = Declared(p?.InputContract is not null && p.OutputContract is not null),
            verified_by_directory = false
        };
    }

    /// <summary>
    /// A null value skips the check entirely, while any non-null value, including an empty string,
    /// goes to Rules.Text with a minimum length of 1.
    /// </summary>
    static void Optional(string? value, int max, string label) { if (value is not null) Rules.Text(value, 1, max, label); }
    static void Lines(string[] values, int maxItems, int max, string label)
    {
        // The count is checked before any item, so an oversized list fails with invalid_profile
        // without its items being examined.
        if (values.Length > maxItems) Rules.Fail("invalid_profile", label + "数量超出限制。");
        foreach (var value in values) Rules.Text(value, 1, max, label);
    }
    static void Io(ServiceIoContract? io, string origin, string label)
    {
        // A missing contract is accepted, matching the nullable io_contract reference in the
        // profile schema.
        if (io is null) return;
        // These four formats are the same values as the io_contract format enum in Schema.
        if (io.Format is not ("json" or "text" or "file" or "human")) Rules.Fail("invalid_profile", label + "格式不合法。");
        Lines(io.MediaTypes, 20, 100, label + "媒体类型"); Lines(io.Languages, 20, 20, label + "语言");
        // Null limits pass because the is-patterns fail on null. A MaxBytes of 0 fails, and
        // MaxItems fails at 0 or at 100001.
        if (io.MaxBytes is < 1 || io.MaxItems is < 1 or > 100000) Rules.Fail("invalid_profile", label + "上限不合法。");
        Rules.Url(io.SchemaUrl, origin);
        // The inline schema must be a JSON object whose raw text is at most 16384 characters. An
        // array or a string therefore fails whatever its size.
        if (io.InlineSchema is { } schema && (schema.ValueKind != System.Text.Json.JsonValueKind.Object || schema.GetRawText().Length > 16384)) Rules.Fail("invalid_profile", label + "内嵌结构不合法。");
    }

    /// <summary>Checks a profile against the same limits the schema publishes; URLs follow Rules.Url.</summary>
    public static void ValidateProfile(ServiceProfile profile, string origin)
    {
        Optional(profile.TitleEn, 200, "英文标题"); Optional(profile.SummaryEn, 600, "英文简介"); Optional(profile.DescriptionEn, 5000, "英文说明");
        Optional(profile.ServiceVersion, 64, "版本"); Optional(profile.Protocol, 60, "协议"); Optional(profile.Authentication, 100, "认证");
        Optional(profile.CancellationPolicy, 1000, "取消条件"); Optional(profile.DataRetention, 1000, "数据留存");
        Lines(profile.Platforms, 20, 60, "平台"); Lines(profile.RequiredCapabilities, 20, 100, "所需能力");
        // The endpoint goes through Rules.Url with the request origin, as do the schema and
        // evidence URLs checked below.
        Rules.Url(profile.Endpoint, origin);
        // The test count is checked before the loop, and the 20 here matches the maxItems of tests
        // in the schema.
        if (profile.Tests.Length > 20) Rules.Fail("invalid_profile", "测试声明数量超出限制。");
        foreach (var test in profile.Tests)
        {
            Rules.Text(test.Name, 1, 200, "测试名称"); Rules.Text(test.Outcome, 1, 100, "测试结果"); Rules.Text(test.TestedVersion, 1, 64, "测试版本");
            // Scope alone has a minimum length of 0, so an empty test scope is accepted while
            // name, outcome and version must be non-empty.
            Rules.Text(test.Scope, 0, 1000, "测试范围"); Rules.Url(test.EvidenceUrl, origin);
        }
        Io(profile.InputContract, origin, "输入"); Io(profile.OutputContract, origin, "输出");
        // The policy is optional, but once it is present every one of its fields is checked,
        // matching the all-required verification_policy definition.
        if (profile.VerificationPolicy is { } policy)
        {
            Rules.Text(policy.PolicyId, 1, 128, "核验规则"); Rules.Text(policy.Scope, 1, 500, "核验范围"); Rules.Text(policy.AcceptanceStatement, 1, 1000, "验收命题");
            Lines(policy.Checks, 20, 200, "声明检查"); Rules.Text(policy.VerifierParty, 1, 100, "检查方"); Rules.Text(policy.NonResponseAction, 1, 200, "未回应处理");
            // The deadline range 0 to 31,536,000 seconds is 365 × 86,400, one non-leap year. The
            // revision must be at least 1.
            if (policy.Revision < 1 || policy.DeadlineSeconds is < 0 or > 31_536_000) Rules.Fail("invalid_profile", "核验规则版本或期限不合法。");
        }
    }
}
