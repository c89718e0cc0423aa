/*
 * Turns HTTP query strings into DeepQuery objects and serves the deep-card matching results as
 * JSON or as an HTML page. Parse accepts only known keys, each at most once apart from ref and
 * ticket. It combines strict JSON condition groups, top-level condition keys and one of two task
 * forms, a JSON task or a task_mode preset, and then hands the result to TaskAnswer.Validate.
 * ReadJson and ReadHtml both parse, resolve through the service and record visit and query events
 * with GrowthApi. Map registers the three GET routes and a dictionary endpoint. Tool describes the
 * same input schema for a tool catalog.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace DaldeLio;

public static class DeepCardApi
{
    /// <summary>
    /// With taskAnswer set, a query without task or task_mode still gets a task, built from
    /// TaskAnswer.UnknownPolicy. Every rejection is an ApiFault with status 400.
    /// </summary>
    public static DeepQuery Parse(HttpRequest request, bool taskAnswer = false)
    {
        // The allowed keys are the contract's condition keys plus the fixed control parameters.
        // Comparison is ordinal, so key case must match exactly.
        var allowed = DeepCardContract.Values.Keys.Concat(["q", "limit", "card_id", "card_version", "all", "any", "task", "profile_id", "offset", "snapshot", "read_offset", "body_sha256", "task_mode", "tools", "region", "maximum_cost_minor", "currency", "recipients", "ref", "ticket"]).ToHashSet(StringComparer.Ordinal);
        // For example, "?q=a&q=b" fails as a duplicate and "?foo=1" fails as unknown. ref and
        // ticket may repeat.
        if (request.Query.Any(p => !allowed.Contains(p.Key) || (p.Key is not ("ref" or "ticket") && p.Value.Count != 1))) throw new ApiFault(400, "invalid_deep_query", "Unsupported or duplicate condition.");
        // Reads a key as a JSON array of conditions, and a missing key gives an empty array. A
        // JSON literal null raises a JsonException, so it is reported as invalid just like
        // malformed JSON.
        DeepCondition[] Group(string key)
        {
            try
            {
                return request.Query.TryGetValue(key, out var v)
                    ? JsonSerializer.Deserialize<DeepCondition[]>(v.ToString(), DeepCardContract.Wire) ?? throw new JsonException()
                    : [];
            }
            catch (JsonException) { throw new ApiFault(400, "invalid_deep_query", "Invalid strict condition group."); }
        }
        // A missing key gives the fallback, and any non-integer text is rejected. No range check
        // happens here.
        int Int(string key, int fallback)
        {
            if (!request.Query.TryGetValue(key, out var v)) return fallback;
            if (!int.TryParse(v, out var n)) throw new ApiFault(400, "invalid_deep_query", "Invalid number.");
            return n;
        }
        // Blank or whitespace-only values count as absent, and other values are trimmed.
        string? Text(string key) => string.IsNullOrWhiteSpace(request.Query[key]) ? null : request.Query[key].ToString().Trim();
        // Splits on commas, trims each item and drops empty items: "local_process, ,http_post"
        // gives ["local_process","http_post"].
        string[]? List(string key) => Text(key)?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The "all" group is combined with each top-level key that names a contract condition,
        // taken as a key-value condition. For example, a condition key k given as "?k=pdf" adds
        // DeepCondition("k","pdf").
        var conditions = Group("all").Concat(request.Query.Where(p => DeepCardContract.Values.ContainsKey(p.Key)).Select(p => new DeepCondition(p.Key, p.Value.ToString()))).ToArray();
        TaskAnswerNeed? structuredTask = null;
        string[] taskControls = ["task_mode", "tools", "region", "maximum_cost_minor", "currency", "recipients"];
        // There are two rejected mixes. First, task together with any form control, task_mode
        // included. Second, form controls without task_mode: Skip(1) leaves out task_mode, so
        // "?tools=http_post" alone fails.
        if ((request.Query.ContainsKey("task") && taskControls.Any(request.Query.ContainsKey))
            || (!request.Query.ContainsKey("task") && !request.Query.ContainsKey("task_mode") && taskControls.Skip(1).Any(request.Query.ContainsKey)))
            throw new ApiFault(400, "invalid_task_query", "Do not mix structured task and form constraints; form constraints require task_mode.");
        if (request.Query.ContainsKey("task"))
        {
            try { structuredTask = JsonSerializer.Deserialize<TaskAnswerNeed>(request.Query["task"].ToString(), DeepCardContract.Wire) ?? throw new JsonException(); }
            catch (JsonException) { throw new ApiFault(400, "invalid_task_query", "Malformed strict public task constraints."); }
        }
        else if (request.Query.TryGetValue("task_mode", out var mode))
        {
            // Only the three preset names are accepted.
            if (mode.ToString() is not ("online" or "local_private" or "human")) throw new ApiFault(400, "invalid_task_query", "Unknown task preset.");
            long? maximum = null;
            // The limit is checked with TryParse first, so the long.Parse on the next line cannot
            // throw. An absent limit stays null.
            var value = Text("maximum_cost_minor"); if (value != null && !long.TryParse(value, out var parsed)) throw new ApiFault(400, "invalid_task_query", "Invalid cost limit.");
            if (value != null) maximum = long.Parse(value);
            // local_private gives "private" with the flags true and false, and recipients default
            // to ["self"]. online and human give "public" with the flags reversed, and recipients
            // default to null. Only human adds "human_confirmation". Currency is upper-cased, so
            // "eur" becomes "EUR".
            structuredTask = new(new(mode == "local_private" ? "private" : "public", mode == "local_private", mode != "local_private", false,
                List("recipients") ?? (mode == "local_private" ? ["self"] : null), Text("region"), List("tools"), mode == "human" ? ["human_confirmation"] : [],
                false, maximum, Text("currency")?.ToUpperInvariant()), null, null, false);
        }
        else if (taskAnswer) structuredTask = new(TaskAnswer.UnknownPolicy, null, null, false);
        // card_version is parsed only when present and otherwise stays null. limit defaults to 20
        // and offset to 0.
        var query = new DeepQuery(conditions, Group("any"), Int("limit", 20),
            request.Query["card_id"].FirstOrDefault(), request.Query.ContainsKey("card_version") ? Int("card_version", 0) : null)
        { Q = request.Query["q"].FirstOrDefault(), Task = structuredTask, ProfileId = request.Query["profile_id"].FirstOrDefault(), Offset = Int("offset", 0), Snapshot = request.Query["snapshot"].FirstOrDefault() };
        return TaskAnswer.Validate(query);
    }

    /// <summary>
    /// The visit is always recorded, but the query event is recorded only for a first page, one
    /// without read_offset.
    /// </summary>
    public static IResult ReadJson(PublicContributionService service, HttpRequest request)
    {
        // The query is resolved before any continuation parameters are checked.
        var query = Parse(request); var result = service.ResolveDeep(query);
        GrowthApi.Observe(service, request, "visit");
        if (!request.Query.ContainsKey("read_offset")) GrowthApi.Observe(service, request, "query", query: query, answer: result);
        // Either continuation parameter switches to body paging. body_sha256 alone fails because
        // read_offset must parse as an int. A result that is not a TaskAnswerResult also fails.
        if (request.Query.ContainsKey("read_offset") || request.Query.ContainsKey("body_sha256"))
        {
            if (result is not TaskAnswerResult task || !int.TryParse(request.Query["read_offset"], out var offset))
                throw new ApiFault(400, "invalid_task_query", "Body continuation requires a structured task and read_offset.");
            return Results.Json(TaskAnswer.BodyPage(task, offset, request.Query["body_sha256"].FirstOrDefault()), Json.Options);
        }
        return Results.Json(result, Json.Options);
    }

    /// <summary>
    /// Parses with taskAnswer set, so every query here carries a task policy.
    /// </summary>
    public static IResult ReadHtml(PublicContributionService service, HttpRequest request, string origin)
    {
        var query = Parse(request, true);
        GrowthApi.Observe(service, request, "visit");
        // Resolution and the query event happen only when DeepCardSearch.HasGoal is true. The
        // result is cast to TaskAnswerResult for rendering.
        var answer = DeepCardSearch.HasGoal(query) ? (TaskAnswerResult)service.ResolveDeep(query) : null; if (answer != null) GrowthApi.Observe(service, request, "query", query: query, answer: answer);
        // The advanced form sends task_mode with tools, recipients, region, cost and currency,
        // which matches the preset branch of Parse. Both forms submit by GET to this same route.
        var loaded =
            "<p><a href='/tasks/image-delivery'>图像任务：选择本地图像并填写尺寸、格式和隐私约束 / Image task: inspect a local image and review its constraints</a></p>" +
            "<form method='get' action='/ai/resolve'><label>公开业务需求或工具名<input name='q' type='search' maxlength='200' placeholder='如：汇率 EUR USD、公共仓库 MCP、GitHub release' required></label><button type='submit'>找相关资料</button></form>" +
            "<p>只检索已有公开说明，不填写私人任务、文件或凭据；相关性不代替硬条件和证据。</p>" +
            "<details><summary>进一步指定格式与硬条件</summary><form method='get' action='/ai/resolve'><label>操作<select name='operation'><option value='extract_tables'>提取表格</option><option value='ocr'>文字识别</option><option value='convert_document'>文档转换</option></select></label><label>输入格式<input name='input_format' value='pdf' maxlength='30'></label><label>输出格式<input name='output_format' value='json' maxlength='30'></label><label>任务方式<select name='task_mode'><option value='local_private'>本地隐私</option><option value='online'>允许在线服务</option><option value='human'>人工补缺（可远端交接，需本人确认）</option></select></label>" +
            "<label>现有工具（如local_process、http_post、browser、human；逗号分隔）<input name='tools' maxlength='160'></label>" +
            "<label>允许的公开接收方标识（按目录声明，如self、provider；不填私人身份）<input name='recipients' maxlength='160'></label>" +
            "<label>地区<input name='region' maxlength='30'></label><label>费用上限（货币最小单位）<input name='maximum_cost_minor' type='number' min='0'></label><label>币种<input name='currency' maxlength='3'></label><button type='submit'>按这些条件查找</button></form>" +
            "<p>本地隐私只允许本机、不上传；在线和人工方式只允许按所填接收方交接，均不允许留存或安装。留空的工具、接收方、地区或费用保持未知。本页只查资料，不授权登录、上传、付款或实际交接，不提交文件或私人任务原文。</p></details>";
        // When there is no goal, a prompt appears in place of an answer. HasGoal is checked again
        // here, so answer is non-null whenever it is rendered.
        var body = loaded + (DeepCardSearch.HasGoal(query) ? TaskAnswerViews.Render(answer!) : "<h1>先说要找什么能力</h1><p>输入汇率、公共仓库MCP、正式release等公开业务需求，再核对来源、条件与未知；当前未展开全库候选。</p>");
        return Results.Content(Views.Layout("任务答案", body, "ai", origin, false), "text/html; charset=utf-8");
    }

    public static void Map(Microsoft.AspNetCore.Builder.WebApplication app, PublicContributionService service, string origin)
    {
        app.MapGet("/api/v1/resolve", (HttpContext c) => ReadJson(service, c.Request));
        // Publishes the condition contract, the depth question keys and the task schema, each
        // labelled with its schema name.
        app.MapGet("/api/v1/deep-card-dictionary", () => Results.Json(new
        {
            schema = "pelnoro.conditions.v1",
            conditions = DeepCardContract.Values,
            depth_schema = "pelnoro.depth-questions.v1",
            depths = DeepCardContract.QuestionKeys,
            task_schema = TaskAnswerSchema.Tool,
            task_schema_version = "pelnoro.task-answer.v1",
            note = "Task constraints are public metadata only. Legacy condition complete_match is not recipe adoption. Task answers separate declarations, unknowns and verified execution."
        }, Json.Options));
        app.MapGet("/ai/resolve", (HttpContext c) => ReadHtml(service, c.Request, origin));
    }

    /// <summary>
    /// A new anonymous descriptor is built on each read. It shares TaskAnswerSchema.Tool with the
    /// dictionary endpoint, and its annotations mark it as read-only and non-destructive.
    /// </summary>
    public static object Tool =>
        new
        {
            name = "match_capabilities",
            description = "Legacy conditions remain compatible. Add task for full/partial/conflict/not_covered task answers with exact recipes, public gaps, tools/privacy/cost and verification scope. Hard constraints apply before pagination. Task answers use explicit complete JSON fragments; continue identical task/offset/snapshot with read_offset/body_sha256. Read-only: no fetching, submission or execution; existing public gap status is included in the guarded answer snapshot.",
            inputSchema = TaskAnswerSchema.Tool,
            annotations = new { readOnlyHint = true, destructiveHint = false, openWorldHint = false }
        };
}
