/*
 * Describes a version-pinned JSON Schema for intent-card drafts and checks drafts against it with
 * a small built-in schema interpreter. The schema is rebuilt from helper factories each time
 * Schema is read. Validate reads it once and passes it to Check both as the rule and as the root
 * used to resolve "$ref" entries in "$defs". Check walks the JSON element recursively and records
 * errors under paths rooted at "$", such as "$/inputs/1/state". Validate then adds the endpoint
 * check and the inquiry-rule and public-facts checks, builds a factual preview only on an
 * error-free draft, and returns at most 64 errors.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
namespace DaldeLio;

public static class IntentCardContract
{
    /// <summary>
    /// Used as the "const" of schema_version, so any other string fails with invalid_value; the
    /// examples carry it too.
    /// </summary>
    public const string Version = "pelnoro.intent-card.v1";
    /// <summary>
    /// Validate compares it with the UTF-8 byte count of the raw draft text, and the schema also
    /// publishes it as "x-validation-body-max-bytes".
    /// </summary>
    public const int MaximumBodyBytes = 65_536;
    /// <summary>
    /// Builds a JSON array of string nodes, used for "enum", "required" and multi-type "type"
    /// lists.
    /// </summary>
    private static JsonArray List(params string[] values) => new([.. values.Select(v => (JsonNode?)JsonValue.Create(v))]);
    private static JsonObject Text(int maximum, string description, int minimum = 0)
    {
        var result = new JsonObject { ["type"] = "string", ["minLength"] = minimum, ["maxLength"] = maximum, ["description"] = description };
        // A required text field also gets pattern "\S", so a whitespace-only value fails both this
        // pattern and Check's minLength test.
        if (minimum > 0) result["pattern"] = "\\S";
        return result;
    }
    private static JsonObject Choice(string description, params string[] values) => new() { ["type"] = "string", ["enum"] = List(values), ["description"] = description };
    /// <summary>
    /// minItems defaults to 0, so an optional list can be empty unless a caller passes a minimum,
    /// as capabilities and desired_outcomes do with 1.
    /// </summary>
    private static JsonObject ArrayOf(JsonNode item, int maximum, string description, int minimum = 0) => new() { ["type"] = "array", ["items"] = item, ["minItems"] = minimum, ["maxItems"] = maximum, ["description"] = description };
    /// <summary>
    /// Because of "additionalProperties": false, Check reports any property not named in properties
    /// as unknown_field.
    /// </summary>
    private static JsonObject Exact(JsonObject properties, params string[] required) => new() { ["type"] = "object", ["properties"] = properties, ["required"] = List(required), ["additionalProperties"] = false };
    private static JsonObject Ref(string name) => new() { ["$ref"] = "#/$defs/" + name };
    /// <summary>
    /// The "required" inside "if" keeps the condition false when the field is absent; without it,
    /// "properties" would match vacuously and the "then" requirement would apply to every object.
    /// </summary>
    private static JsonObject RequireWhen(string field, string value, params string[] required) => new() { ["if"] = new JsonObject { ["properties"] = new JsonObject { [field] = new JsonObject { ["const"] = value } }, ["required"] = List(field) }, ["then"] = new JsonObject { ["required"] = List(required) } };
    /// <summary>
    /// Builds the shared state/value shape: keyed=true makes a "condition" entry with key and
    /// evidence_refs, keyed=false makes an "assessment".
    /// </summary>
    private static JsonObject StateValue(bool keyed)
    {
        var properties = new JsonObject
        {
            ["state"] = Choice("known: explicit supplied value; unknown: not established; not_applicable: no relevance; not_supported: explicitly unavailable. These states are not interchangeable. / 已知、未知、不适用和明确不支持分别记录。", "known", "unknown", "not_applicable", "not_supported"),
            ["value"] = new JsonObject { ["type"] = List("string", "number", "boolean"), ["minLength"] = 1, ["maxLength"] = 2000, ["pattern"] = "\\S", ["description"] = "A declared value, not a verified fact. Required only for known. / 仅已知状态填写；声明不等于实测。" },
            ["note"] = Text(1000, "Short public-safe explanation; no private task text or credentials. / 简短说明，不放私人任务原文或凭据。")
        };
        if (keyed)
        {
            properties["key"] = Text(128, "Stable field or condition name. / 字段或条件名称。", 1);
            properties["evidence_refs"] = ArrayOf(Text(256, "Existing evidence ID or fixed public reference. / 原有证据标识或固定公开引用。", 1), 20, "References do not imply independent verification. / 引用不等于独立核验。", 0);
        }
        // A condition must carry both key and state, while an assessment needs only state.
        var exact = keyed ? Exact(properties, "key", "state") : Exact(properties, "state");
        // Ties value to state: with state "known", value is required; with any other state, the
        // "not required" branch turns a supplied value into state_value_conflict. For example,
        // {"state":"unknown","value":"x"} fails the "if", runs "else", the "not" subschema
        // matches, and one conflict error is added.
        exact["allOf"] = new JsonArray(new JsonObject
        {
            ["if"] = new JsonObject { ["properties"] = new JsonObject { ["state"] = new JsonObject { ["const"] = "known" } }, ["required"] = List("state") },
            ["then"] = new JsonObject { ["required"] = List("value") },
            ["else"] = new JsonObject { ["not"] = new JsonObject { ["required"] = List("value") } }
        });
        return exact;
    }
    /// <summary>
    /// A new JsonObject tree is built on every read, so callers can change the returned schema
    /// without affecting later reads.
    /// </summary>
    public static JsonObject Schema { get {
        var cardId = Text(128, "Stable card ID; null for an unassigned draft. It does not prove ownership. / 稳定名片标识；未保存草稿可为空，不代表所有权。", 1);
        // Replacing the type list lets null through Check's type test; the string keywords from
        // Text only run when the value is a string.
        cardId["type"] = List("string", "null");
        var principalRef = Text(128, "Opaque principal reference; null before an authorized save. Never put identity documents here. / 主体引用；获准保存前可为空，不放身份证明材料。", 1);
        principalRef["type"] = List("string", "null");
        // The required list at the end leaves out capabilities, desired_outcomes, agent_endpoint,
        // expires_at, inquiry_rules and public_facts_reception; the first three become required
        // conditionally through "allOf" below.
        var schema = Exact(new()
        {
            ["schema_version"] = new JsonObject { ["type"] = "string", ["const"] = Version, ["description"] = "Exact contract version. / 精确契约版本。" },
            ["card_id"] = cardId,
            ["principal_ref"] = principalRef,
            ["card_type"] = Choice("One contract for supply and demand. / 同一契约区分能力与需求。", "capability", "need"),
            ["title"] = Text(200, "A concise public-safe title. / 简洁且可公开的标题。", 1),
            ["description"] = Text(4000, "Approved description only; no original private request, identity proof or secrets. / 仅获准说明，不放私人需求原文、身份凭证或秘密。", 1),
            ["category"] = ArrayOf(Text(100, "A category label, not a quality score. / 分类标签，不是质量分。", 1), 16, "Zero or more explicit categories. / 明确分类；尚未分类可留空。"),
            ["capabilities"] = ArrayOf(Text(1000, "A supplied capability declaration. / 能力声明。", 1), 32, "Required and nonempty for capability cards. / 能力卡必填且非空。", 1),
            ["desired_outcomes"] = ArrayOf(Text(1000, "A desired outcome without confidential context. / 不含秘密背景的期望结果。", 1), 32, "Required and nonempty for need cards. / 需求卡必填且非空。", 1),
            ["inputs"] = ArrayOf(Ref("condition"), 32, "Input fields and their known/unknown states. / 输入字段与已知或未知状态。"),
            ["outputs"] = ArrayOf(Ref("condition"), 32, "Output fields; format compatibility does not prove task success. / 输出字段；格式相同不等于任务成功。"),
            ["hard_constraints"] = ArrayOf(Ref("condition"), 32, "Explicit hard conditions; unknown is not a conflict. / 明确硬条件；未知不等于冲突。"),
            ["flexible_conditions"] = ArrayOf(Ref("condition"), 32, "Conditions that may be negotiated within later authorization. / 可协商条件，实际协商另需授权。"),
            ["location_or_service_region"] = Ref("assessment"), ["availability"] = Ref("assessment"), ["price_or_budget"] = Ref("assessment"),
            ["evidence_refs"] = ArrayOf(Text(256, "Existing evidence ID or fixed public reference. / 原有证据标识或固定公开引用。", 1), 64, "References retain their original version and evidence scope. / 保留原版本和证据作用域。"),
            ["contact_policy"] = Ref("assessment"),
            ["inquiry_policy"] = Choice("Explicit recipient choice, not activation. manual_mailbox needs no endpoint; contact_only and disabled cannot receive structured inquiries. / 明确选择但不自动启用；人工信箱无需端点，仅联系或关闭不接收结构化询问。", "disabled", "manual_mailbox", "agent_auto", "contact_only"),
            ["inquiry_rules"] = new JsonObject { ["type"] = "object", ["additionalProperties"] = false, ["description"] = "Optional capability supplier's receiving conditions, evaluated per sender pair; absence retains existing defaults. No commercial capacity quota or executable expression. Mailbox opt-in and identity requirements remain separate. / 能力供方可选收件规则，按发送方主体对计算；省略沿用原默认，不是商业容量配额或可执行表达式，收件启用与主体权限另行检查。", ["properties"] = new JsonObject
            {
                ["allowed_message_types"] = new JsonObject { ["type"] = List("array", "null"), ["items"] = Choice("A structured receiving type. / 允许的结构化收件类型。", InquiryReceivingRulesContract.MessageTypes), ["maxItems"] = 7, ["uniqueItems"] = true, ["description"] = "Missing/null permits all seven types; an explicit empty array refuses all types. / 省略或空值允许全部七类；明确空数组拒收全部类型。" },
                ["minimum_inquiry_interval_seconds"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = 86_400, ["default"] = 0, ["description"] = "Supplier-selected minimum inquiry interval for each sender pair, in seconds; zero adds no interval. / 供方自选每发送方主体对的初询最小间隔秒数；零不增加间隔。" },
                ["minimum_message_interval_seconds"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = 86_400, ["default"] = 0, ["description"] = "Supplier-selected minimum subsequent-message interval for each sender pair; zero adds no interval. / 供方自选每发送方主体对的后续消息最小间隔秒数；零不增加间隔。" },
                ["maximum_payload_bytes"] = new JsonObject { ["type"] = "integer", ["minimum"] = 256, ["maximum"] = 16_384, ["default"] = 16_384, ["description"] = "Supplier-selected UTF-8 structured-payload byte limit. Smaller explicit limits may reject messages; no script or arbitrary rule is accepted. / 供方自选UTF-8结构化载荷字节上限；较小上限可拒收消息，不接受脚本或任意规则表达式。" }
            }}
            ,["agent_endpoint"] = new JsonObject { ["type"] = "string", ["format"] = "uri", ["pattern"] = "^https://", ["maxLength"] = 2000, ["description"] = "Required for agent_auto: absolute HTTPS, no URL credentials, credential query keys or fragment. The validator additionally rejects credential-bearing query names. It does not connect to or verify control of the endpoint. / 自动代理需无凭据、敏感查询键及片段的完整HTTPS端点；校验器另拒含凭据查询键，不连接或证明控制权。" },
            ["visibility"] = Choice("Private cards must never enter public reads or exports. / 私有卡不得进入公开读取或导出。", "public", "private"),
            ["status"] = Choice("Requested card state, not permission to change it. / 申请状态，不等于获准变更。", "draft", "published", "paused", "expired", "archived"),
            ["created_at"] = new JsonObject { ["type"] = "string", ["format"] = "date-time", ["description"] = "RFC3339 timestamp supplied in the draft; saving must independently manage server timestamps. / 草稿时间；保存时服务器独立管理。" },
            ["updated_at"] = new JsonObject { ["type"] = "string", ["format"] = "date-time", ["description"] = "RFC3339 draft update time. / RFC3339草稿更新时间。" },
            ["expires_at"] = new JsonObject { ["type"] = List("string", "null"), ["format"] = "date-time", ["description"] = "Optional expiry; null means not specified, never guaranteed availability. / 可选到期时间；空不代表保证可用。" }
            ,["public_facts_reception"] = Exact(new() {
                ["schema_version"] = Choice("Publisher-selected factual reception only.", "pelnoro.public-facts-reception.v1"),
                ["enabled"] = new JsonObject {["type"]="boolean"},
                ["fields"] = new JsonObject {["type"]="array", ["items"]=Choice("Only these public declarations may be answered.", PublicFactsReceptionContract.FieldNames), ["maxItems"]=4, ["uniqueItems"]=true}
            }, "schema_version", "enabled", "fields")
        }, "schema_version", "card_id", "principal_ref", "card_type", "title", "description", "category", "inputs", "outputs", "hard_constraints", "flexible_conditions", "location_or_service_region", "availability", "price_or_budget", "evidence_refs", "contact_policy", "inquiry_policy", "visibility", "status", "created_at", "updated_at");
        // The four assessment fields are plain "$ref" objects, so their descriptions are added
        // here; Check ignores "description".
        var properties = schema["properties"]!;
        properties["location_or_service_region"]!["description"] = "Service region, including explicit unknown or not_applicable. / 服务地域及明确未知或不适用状态。";
        properties["availability"]!["description"] = "Declared availability; unknown does not mean online. / 声明可用性；未知不等于在线。";
        properties["price_or_budget"]!["description"] = "Declared amount/range/negotiable wording with currency and unit in the value; unknown is never zero or free. / 金额或面议说明须带货币及单位；未知绝不当零元或免费。";
        properties["contact_policy"]!["description"] = "Approved public contact instructions only; no passwords, private contacts or tokens. / 仅获准公开的联系说明；不放密码、私人联系方式或令牌。";
        schema["$schema"] = "https://json-schema.org/draft/2020-12/schema";
        schema["$id"] = "urn:pelnoro:intent-card:v1";
        schema["title"] = "PELNORO Intent Card draft / 统一意向卡草稿";
        schema["description"] = "Structure validation only. A valid result does not authenticate, save, publish, verify evidence, enable a mailbox or authorize execution. Private tasks must not be sent to the legacy public-contribution endpoint. / 仅校验结构，不认证、保存、发布、核实证据、开启信箱或授权执行；私人任务不得投旧公开投稿入口。";
        // "$ref" strings elsewhere point at these two names; Check cuts off the "#/$defs/" prefix
        // and looks them up here.
        schema["$defs"] = new JsonObject { ["assessment"] = StateValue(false), ["condition"] = StateValue(true) };
        // The first three rules require capabilities, desired_outcomes or agent_endpoint for the
        // matching card type or inquiry policy. The last two forbid inquiry_rules and
        // public_facts_reception on need cards by refusing any object where they are present.
        schema["allOf"] = new JsonArray(RequireWhen("card_type", "capability", "capabilities"), RequireWhen("card_type", "need", "desired_outcomes"), RequireWhen("inquiry_policy", "agent_auto", "agent_endpoint"),
            new JsonObject { ["if"] = new JsonObject { ["properties"] = new JsonObject { ["card_type"] = new JsonObject { ["const"] = "need" } }, ["required"] = List("card_type") }, ["then"] = new JsonObject { ["not"] = new JsonObject { ["required"] = List("inquiry_rules") } } },
            new JsonObject { ["if"] = new JsonObject { ["properties"] = new JsonObject { ["card_type"] = new JsonObject { ["const"] = "need" } }, ["required"] = List("card_type") }, ["then"] = new JsonObject { ["not"] = new JsonObject { ["required"] = List("public_facts_reception") } } });
        // Each read also rebuilds the four examples and embeds them in the schema.
        schema["examples"] = Examples; schema["x-validation-body-max-bytes"] = MaximumBodyBytes; return schema; } }
    /// <summary>
    /// The order is English capability, Chinese capability, English need, Chinese need.
    /// </summary>
    public static JsonArray Examples { get { JsonObject[] items = [Example(false,false),Example(false,true),Example(true,false),Example(true,true)]; return new([.. items]); } }
    /// <summary>
    /// need picks the card type, the outcome field name, a private visibility and a known hard
    /// constraint; zh picks Chinese text for the same content.
    /// </summary>
    private static JsonObject Example(bool need, bool zh)
    {
        var item = new JsonObject { ["schema_version"] = Version, ["card_id"] = null, ["principal_ref"] = null, ["card_type"] = need ? "need" : "capability",
            ["title"] = need ? zh ? "寻找离线图片缩放方案" : "Looking for offline image resizing" : zh ? "图片规格整理能力草稿" : "Image specification capability draft",
            ["description"] = zh ? "演示草稿，仅使用通用资料；尚未发布或核验。" : "Example draft using general information only; not published or verified.",
            ["category"] = List(zh ? "图片处理" : "image processing"),
            [need ? "desired_outcomes" : "capabilities"] = List(zh ? "按明确尺寸导出图片" : "Export an image with explicit dimensions"),
            ["inputs"] = new JsonArray(new JsonObject { ["key"] = "input_format", ["state"] = "known", ["value"] = "png" }),
            ["outputs"] = new JsonArray(new JsonObject { ["key"] = "output_format", ["state"] = "known", ["value"] = "jpeg" }),
            ["hard_constraints"] = new JsonArray(new JsonObject { ["key"] = "runtime_network_required", ["state"] = need ? "known" : "unknown", ["note"] = zh ? "声明或要求，不是实测结果。" : "A declaration or requirement, not a test result." }),
            ["flexible_conditions"] = new JsonArray(), ["location_or_service_region"] = Value("not_applicable"), ["availability"] = Value("unknown"), ["price_or_budget"] = Value("unknown"), ["evidence_refs"] = new JsonArray(), ["contact_policy"] = Value("not_supported"), ["inquiry_policy"] = "disabled", ["visibility"] = need ? "private" : "public", ["status"] = "draft",
            ["created_at"] = "2026-11-08T00:00:00Z", ["updated_at"] = "2026-11-08T00:00:00Z", ["expires_at"] = null };
        // The need example declares its hard constraint as known, and the state/value rule
        // requires a value for known, so a boolean is added after the object is built. The
        // capability example stays "unknown" with no value, which the same rule requires.
        if (need) item["hard_constraints"]![0]!["value"] = false;
        return item;
    }
    public sealed record ValidationError(string Path, string Code, string Message);
    /// <summary>
    /// DraftOnly defaults to true and Validate never overrides it; PublicFactsPreview is left out
    /// of serialized JSON when null.
    /// </summary>
    public sealed record ValidationResult(bool Valid, ValidationError[] Errors, bool DraftOnly = true, [property: System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] FactualReplyDraft? PublicFactsPreview = null);
    /// <summary>
    /// Runs the schema walk first, then the endpoint, inquiry-rule and public-facts checks, and
    /// gathers all their errors into one result.
    /// </summary>
    public static ValidationResult Validate(System.Text.Json.JsonElement draft)
    {
        var errors = new List<ValidationError>();
        // A default JsonElement has kind Undefined and would throw on GetRawText, so it is
        // rejected before any other step.
        if (draft.ValueKind == System.Text.Json.JsonValueKind.Undefined) return new(false, [new("$", "invalid_type", "An intent-card JSON object is required.")]);
        // Size is measured on the raw JSON text, whitespace included, so reformatting a draft can
        // change whether it passes.
        if (Encoding.UTF8.GetByteCount(draft.GetRawText()) > MaximumBodyBytes) return new(false, [new("$", "body_too_large", "The draft exceeds the 65536-byte validation limit.")]);
        var schema = Schema; Check(draft, schema, "$", errors, schema);
        // This runs even when the schema pattern already failed, so a bad endpoint can report
        // invalid_pattern and invalid_agent_endpoint together.
        if (draft.ValueKind == System.Text.Json.JsonValueKind.Object && draft.TryGetProperty("agent_endpoint", out var endpoint) && endpoint.ValueKind == System.Text.Json.JsonValueKind.String && !SafeEndpoint(endpoint.GetString()!))
            errors.Add(new("$/agent_endpoint", "invalid_agent_endpoint", "Use an absolute HTTPS endpoint without URL credentials, credential query keys, whitespace or a fragment. No network or ownership check was performed."));
        if (draft.ValueKind == System.Text.Json.JsonValueKind.Object && draft.TryGetProperty("inquiry_rules", out var rulesNode))
        {
            // Only an ApiFault with code inquiry_rules_invalid becomes a validation error; any
            // other exception leaves Validate.
            try { InquiryReceivingRulesContract.FromIntentCard(draft); }
            catch (ApiFault fault) when (fault.Code=="inquiry_rules_invalid") { errors.Add(new("$/inquiry_rules", fault.Code, "Only capability cards may declare bounded supplier receiving types, sender-pair intervals and payload bytes. Missing rules preserve the existing defaults; no scripts or arbitrary expressions are accepted.")); }
        }
        FactualReplyDraft? facts = null;
        if (draft.ValueKind == System.Text.Json.JsonValueKind.Object && draft.TryGetProperty("public_facts_reception", out var factsNode))
        {
            // The preview is built only when no error has been collected so far, so any earlier
            // schema or endpoint error leaves it null.
            try { var reception = PublicFactsReceptionContract.FromIntentCard(draft); if (errors.Count == 0) facts = PublicFactsReceptionContract.Build(draft, reception, "draft-preview", true); }
            catch (ApiFault fault) when (fault.Code=="public_facts_reception_invalid") { errors.Add(new("$/public_facts_reception", fault.Code, "Only capability cards may explicitly select these bounded public declarations; no private question, prompt or executable expression is accepted.")); }
        }
        // Check stops descending at 64 errors, but required-field and later errors can push past
        // that, so the list is cut to 64 here.
        return new(errors.Count == 0, [.. errors.Take(64)], true, facts);
    }
    /// <summary>
    /// Returns false for whitespace anywhere, a non-absolute or non-HTTPS URI, an empty host, user
    /// info or a fragment, then screens query parameter names.
    /// </summary>
    internal static bool SafeEndpoint(string value)
    {
        if (value.Any(char.IsWhiteSpace) || !Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(uri.Host) || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment)) return false;
        // Only the name before the first "=" is tested, after percent-decoding and ignoring case.
        // For example, "?API-KEY=1" matches api[_-]?key and is rejected, while "?tokens=1" passes
        // because the pattern is anchored at both ends.
        foreach (var part in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            if (Regex.IsMatch(Uri.UnescapeDataString(part.Split('=',2)[0]), "^(token|access_token|api[_-]?key|password|secret|signature|sig|authorization|auth|x-amz-.*|x-goog-.*)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))) return false;
        return true;
    }
    /// <summary>
    /// Maps a schema type name to a JSON kind; "integer" needs a number that fits Int64, so 5
    /// passes and 1.5 fails, and unknown names never match.
    /// </summary>
    private static bool IsType(System.Text.Json.JsonElement value, string type) => type switch
    {
        "object" => value.ValueKind == System.Text.Json.JsonValueKind.Object,
        "array" => value.ValueKind == System.Text.Json.JsonValueKind.Array,
        "string" => value.ValueKind == System.Text.Json.JsonValueKind.String,
        "number" => value.ValueKind == System.Text.Json.JsonValueKind.Number,
        "integer" => value.ValueKind == System.Text.Json.JsonValueKind.Number && value.TryGetInt64(out _),
        "boolean" => value.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False,
        "null" => value.ValueKind == System.Text.Json.JsonValueKind.Null,
        _ => false
    };
    /// <summary>
    /// Escapes a property name for a JSON Pointer path segment. "~" must be replaced before "/",
    /// otherwise the "~" in "~1" would be escaped again; "a/b" becomes "a~1b".
    /// </summary>
    private static string Pointer(string name) => name.Replace("~", "~0", StringComparison.Ordinal).Replace("/", "~1", StringComparison.Ordinal);
    /// <summary>
    /// Applies one rule object to one value, appending to errors. "$ref", "allOf" and "if" recurse
    /// into other rule objects with the same root.
    /// </summary>
    private static void Check(System.Text.Json.JsonElement value, JsonObject rule, string path, List<ValidationError> errors, JsonObject root)
    {
        // Returns at once when 64 errors are already collected; Add records an error at this
        // node's own path.
        if (errors.Count >= 64) return; void Add(string code, string message) => errors.Add(new(path, code, message));
        // Tests a subschema against a private list, so a failing "if" or "not" branch adds nothing
        // to the real errors.
        bool Branch(JsonObject branch)
        {
            var local = new List<ValidationError>();
            Check(value, branch, path, local, root);
            return local.Count == 0;
        }
        if (rule["$ref"] is JsonValue reference)
        {
            // "[8..]" drops the 8-character "#/$defs/" prefix, leaving "assessment" or
            // "condition".
            var name = reference.GetValue<string>()[8..];
            Check(value,root["$defs"]![name]!.AsObject(),path,errors,root);
        }
        if (rule["type"] is { } typeNode)
        {
            var types = typeNode is JsonArray array ? array.Select(t => t!.GetValue<string>()) : [typeNode.GetValue<string>()];
            // A type mismatch returns right away, so no further keyword, including allOf and if,
            // is checked on that value.
            if (!types.Any(t => IsType(value, t))) { Add("invalid_type", "The field has an unsupported JSON type."); return; }
        }
        // Both const and enum compare by reparsing the value into a JsonNode and deep-comparing it
        // with the allowed nodes.
        if (rule["const"] is { } expected && !JsonNode.DeepEquals(JsonNode.Parse(value.GetRawText()), expected)) Add("invalid_value", "The field must equal its declared contract value.");
        if (rule["enum"] is JsonArray allowed && !allowed.Any(o => JsonNode.DeepEquals(o, JsonNode.Parse(value.GetRawText())))) Add("invalid_enum", "The field is not one of the explicitly allowed values.");
        if (value.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            // Length counts Unicode scalar values, not UTF-16 chars, so a character outside the
            // Basic Multilingual Plane counts as 1 toward minLength and maxLength.
            var text = value.GetString()!; var length = text.EnumerateRunes().Count();
            // With a positive minimum, whitespace-only text also fails as too short, whatever its
            // length.
            if (rule["minLength"] is { } minimum && (length < minimum.GetValue<int>() || minimum.GetValue<int>() > 0 && string.IsNullOrWhiteSpace(text))) Add("text_too_short", "A nonempty text value is required.");
            if (rule["maxLength"] is { } maximum && length > maximum.GetValue<int>()) Add("text_too_long", "The text exceeds its field limit.");
            if (rule["pattern"] is { } pattern && !Regex.IsMatch(text, pattern.GetValue<string>(), RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))) Add("invalid_pattern", "The text does not match the declared format.");
            // The regex requires a full date, a time and a Z or ±hh:mm offset; TryParse then
            // rejects values with the right shape but an impossible date, such as month 13.
            if (rule["format"]?.GetValue<string>() == "date-time" && (!Regex.IsMatch(text, "^\\d{4}-\\d{2}-\\d{2}T\\d{2}:\\d{2}:\\d{2}(?:\\.\\d+)?(?:Z|[+-]\\d{2}:\\d{2})$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)) || !DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))) Add("invalid_date_time", "Use an RFC3339 date-time including its UTC offset.");
            if (rule["format"]?.GetValue<string>() == "uri" && !Uri.TryCreate(text, UriKind.Absolute, out _)) Add("invalid_uri", "Use an absolute URI.");
        }
        if (value.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            // JsonElement enumeration keeps repeated property names, so this set catches
            // duplicates and also serves the required-field check below.
            var names = new HashSet<string>(StringComparer.Ordinal);
            var properties = rule["properties"] as JsonObject;
            foreach (var property in value.EnumerateObject())
            {
                // A duplicate is reported once per extra copy and is not checked against its field
                // rule.
                if (!names.Add(property.Name)) Add("duplicate_field", "Duplicate object fields are not accepted.");
                else if (properties is not null && properties.TryGetPropertyValue(property.Name, out var fieldRule)) Check(property.Value, fieldRule!.AsObject(), path + "/" + Pointer(property.Name), errors, root);
                else if (rule["additionalProperties"]?.GetValue<bool>() == false) errors.Add(new(path + "/" + Pointer(property.Name), "unknown_field", "This field is not defined by the contract."));
            }
            // Missing required names are added straight to errors at a child path, even when Add
            // would not be used.
            if (rule["required"] is JsonArray required)
                foreach (var name in required.Select(n => n!.GetValue<string>())) if (!names.Contains(name)) errors.Add(new(path + "/" + name, "required_field", "This field is required."));
        }
        if (value.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            var length = value.GetArrayLength();
            if (rule["minItems"] is { } minimum && length < minimum.GetValue<int>()) Add("too_few_items", "The array needs more items.");
            // A too-long array returns before its items are checked, so it reports one error
            // rather than one per extra element.
            if (rule["maxItems"] is { } maximum && length > maximum.GetValue<int>()) { Add("too_many_items", "The array exceeds its field limit."); return; }
            // Item paths use zero-based indexes, giving paths such as "$/inputs/0/key".
            if (rule["items"] is JsonObject item) { var n = 0; foreach (var element in value.EnumerateArray()) Check(element, item, path + "/" + n++, errors, root); }
        }
        // Each allOf entry adds its errors at the current path; the schema uses it for the
        // state/value rule and the card-level conditions.
        if (rule["allOf"] is JsonArray all) foreach (var node in all) Check(value, node!.AsObject(), path, errors, root);
        // With no "else" and a false condition, nothing is checked, which is how RequireWhen
        // leaves other card types alone.
        if (rule["if"] is JsonObject condition) { var active = Branch(condition) ? rule["then"] : rule["else"]; if (active is JsonObject branch) Check(value, branch, path, errors, root); }
        if (rule["not"] is JsonObject refused && Branch(refused)) Add("state_value_conflict", "A value is permitted only when the explicit state is known.");
    }

    /// <summary>
    /// Builds an assessment; leaving value null yields only "state", which the state/value rule
    /// requires for every state other than known.
    /// </summary>
    internal static JsonObject Value(string state, string? value = null) => value is null ? new() { ["state"] = state } : new() { ["state"] = state, ["value"] = value };
}
