/*
 * Renders resolve answers as HTML and runs the command-line discovery actions. TaskAnswerViews
 * builds the search page and the answer page by concatenating strings, passing every dynamic value
 * through one encoder. Each candidate in the four result groups (full, partial, conflict, not
 * covered) is shown with its conditions, gaps, evidence, recipe and alternatives.
 * UnknownDiscoveryCommand parses flag/value pairs, checks which keys each action allows, and then
 * enqueues a request, runs the next queued task or prints a status. The status path reads the
 * SQLite journal in one read-only transaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace DaldeLio;
/// <summary>
/// Static HTML builders for the task resolve pages; nothing here performs requests or writes state.
/// </summary>
internal static class TaskAnswerViews
{
    /// <summary>
    /// Both forms submit GET to /ai/resolve: the free-text search is always visible, and the
    /// structured condition form sits collapsed inside details.
    /// </summary>
    public const string Form = "<p><a href='/tasks/image-delivery'>图像任务：选择本地图像并填写尺寸、格式和隐私约束 / Image task: inspect a local image and review its constraints</a></p><form method='get' action='/ai/resolve'><label>公开业务需求或工具名<input name='q' type='search' maxlength='200' placeholder='如：汇率 EUR USD、公共仓库 MCP、GitHub release' required></label><button type='submit'>找相关资料</button></form>" + "<p>只检索已有公开说明，不填写私人任务、文件或凭据；相关性不代替硬条件和证据。</p><details><summary>进一步指定格式与硬条件</summary>" + ConditionForm + "</details>";
    /// <summary>
    /// Each field name here becomes a query parameter of the resolve request; the cost limit is
    /// entered in minor currency units.
    /// </summary>
    private const string ConditionForm = "<form method='get' action='/ai/resolve'><label>操作<select name='operation'><option value='extract_tables'>提取表格</option><option value='ocr'>文字识别</option><option value='convert_document'>文档转换</option></select></label><label>输入格式<input name='input_format' value='pdf' maxlength='30'></label><label>输出格式<input name='output_format' value='json' maxlength='30'></label><label>任务方式<select name='task_mode'><option value='local_private'>本地隐私</option><option value='online'>允许在线服务</option><option value='human'>人工补缺（可远端交接，需本人确认）</option></select></label><label>现有工具（如local_process、http_post、browser、human；逗号分隔）<input name='tools' maxlength='160'></label><label>允许的公开接收方标识（按目录声明，如self、provider；不填私人身份）<input name='recipients' maxlength='160'></label><label>地区<input name='region' maxlength='30'></label><label>费用上限（货币最小单位）<input name='maximum_cost_minor' type='number' min='0'></label><label>币种<input name='currency' maxlength='3'></label><button type='submit'>按这些条件查找</button></form><p>本地隐私只允许本机、不上传；在线和人工方式只允许按所填接收方交接，均不允许留存或安装。留空的工具、接收方、地区或费用保持未知。本页只查资料，不授权登录、上传、付款或实际交接，不提交文件或私人任务原文。</p>";
    /// <summary>
    /// Encodes any value for HTML text and single-quoted attributes, and turns null into the
    /// placeholder "未知" so missing data shows as unknown instead of an empty string.
    /// </summary>
    private static string E(object? v) { string? s = v?.ToString(); return System.Net.WebUtility.HtmlEncode(s ?? "未知"); }
    /// <summary>
    /// Turns a gap into reader text in three passes: a prefix test first, then an exact code
    /// switch, then a substring fallback for codes not listed.
    /// </summary>
    private static string Explain(TaskAnswerGap gap, TaskAnswerCandidate candidate)
    {
        // Depth-review codes can carry a suffix after the prefix, so an exact case label in the
        // switch would not match them.
        if (gap.Code.StartsWith("depth_requires_review", System.StringComparison.Ordinal))
            return "这张名片的深度资料不适用于当前版本，需重新核对；其他候选仍可继续查看。";
        switch (gap.Code)
        {
            case "caller_tool_unavailable":
            {
                // Finds the step whose id prefixes the gap path; the trailing dot stops id "a"
                // from matching the path "steps.ab.tool". With no recipe, or no matching step,
                // failed stays null.
                RecipeStep? failed = candidate.Recipe?.Contract.Steps.FirstOrDefault(s => gap.Path.StartsWith("steps." + s.StepId + ".", System.StringComparison.Ordinal));
                // A null failed makes the switch input null, so it falls to the generic wording;
                // api steps are split by HTTP method because POST and GET need different tools.
                string mode = failed?.Invocation.Mode switch { "api" when failed.Invocation.Method == "POST" => "发送 POST 接口请求", "api" => "读取 GET 接口", "cli" => "运行本机程序", "sdk" => "运行对应软件库", "browser" => "操作浏览器网页", "human_handoff" => "由人接手操作", _ => "执行该步骤" };
                return "缺少所需操作能力：" + mode + "。请核对当前可用工具，不能把可读网页当成可提交接口。";
            }
            case "upload_forbidden": return "这一步要求上传资料，但本次任务禁止上传；请使用本地替代。";
            case "recipient_forbidden": return "资料接收方不在本次允许范围内；不能直接采用此配方。";
            case "retention_forbidden": return "这一步声明会留存资料，但本次任务禁止留存。";
            case "local_only_violation": return "这一步在远端运行，不符合本次只在本机处理的要求。";
            case "private_data_forbidden": return "来源没有允许这种私密资料处理方式，不能采用。";
            case "currency_unknown":
            case "cost_unknown":
            case "cost_limit_unknown":
                return "费用、币种或总上限尚未查明；未知费用不能按免费计算。";
            case "chain_cost_exceeded": return "整条配方的声明费用超过本次上限，不能只按其中一步报价判断。";
            case "currency_incompatible": return "费用币种不一致，尚无可核实换算；不能直接相加。";
            case "task_io_type_unit_conflict": return "输入输出字段类型或计量单位不一致；需要明确的转换配方，不能只看文件扩展名。";
            case "required_field_missing":
            case "task_io_required_missing":
            case "task_io_required_not_guaranteed":
            case "required_field_not_guaranteed":
                return "下一步需要的必填字段没有保证输出，尚不能可靠衔接。";
            case "structured_recipe_unknown": return "还没有适用于本版本的结构化使用配方；需补入口、输入输出和检查方法。";
            case "trusted_scenario_not_verified":
            case "scenario_evidence_unconfirmed":
                return "尚无适用于本任务的受信执行记录；来源声明或合成样本不能证明真实任务成功。";
            case "installation_forbidden": return "配方需要安装，但本次条件不允许安装。";
            case "authorization_unavailable": return "配方需要的认证方式未包含在本次可用条件中，需先核对。";
            case "region_incompatible": return "来源声明的可用地区不符合本次地区要求。";
            case "recipient_unknown":
            case "retention_unknown":
            case "upload_unknown":
                return "资料会交给谁、是否上传或留存尚不清楚，需先补公开说明。";
            case "task_flow_any_unmet":
            case "condition_conflict":
            case "task_flow_condition_conflict":
            case "any_group_unmet":
                return "现有资料或配方步骤不满足本次硬条件；不能靠相似度放行。";
            case "depth_scope_invalid":
            case "deep_profile_not_covered":
                return "尚无可适用的深度资料，需补同版本的来源和条件证据。";
            case "task_goal_unknown": return "还没有明确要完成的操作或条件，请先填写任务类别。";
        }
        // Codes not handled above still get the conflict wording if their name says conflict or
        // incompatible; anything else gets the generic missing-evidence text.
        if (gap.Code.Contains("conflict", System.StringComparison.Ordinal) || gap.Code.Contains("incompatible", System.StringComparison.Ordinal)) return "输入输出或步骤条件存在冲突，需要核对具体结构与限制。";
        return "此项仍缺适用资料或操作前提，请按下方位置补证；在核实前保持未知。";
    }
    /// <summary>
    /// Builds the whole answer page as a single string; the sections are appended in a fixed order
    /// and the JSON link and notices come last.
    /// </summary>
    public static string Render(TaskAnswerResult answer)
    {
        string h = "<h1>按条件查找与完成任务</h1><p>以下按同一profile及本次公开约束判断。满足声明不证明执行成功；未知或冲突不会被相似度隐藏。</p><p>快照：<code>" + E(answer.Snapshot) + "</code></p>";
        TaskKnownSource[]? sources = answer.KnownSources;
        // A null source list omits the section; an empty array still renders the heading, an empty
        // list and the closing note.
        if (sources != null)
        {
            h += "<section><h2>已知公开入口</h2><ul>";
            // Only the state "known_identity" counts as a found card; any other state is shown as
            // unconfirmed. The read and submission links appear only when their URLs are present.
            foreach (var s in sources) { h += "<li><code>" + E(s.Url) + "</code> · " + (s.State == "known_identity" ? "已找到现存公开名片；仍需核对下方硬条件，不表示已执行。" : "尚未确认此入口在本次公开范围内可用；其他候选仍可继续核对。"); if (s.ReadUrl != null) h += " <a href='" + E(s.ReadUrl) + "'>读取固定公开版本 v" + s.CardVersion + "</a>"; if (s.SubmissionUrl != null) h += " <a href='/contribute'>如需公开收录，使用显式投稿入口</a>；API为 <code>POST " + E(s.SubmissionUrl) + "</code>，本查询没有提交。"; h += "</li>"; }
            h += "</ul><p>这里只读已有身份，没有请求来源网站、入队采集或自动公开投稿。未确认不代表来源不存在。</p></section>";
        }
        if (answer.Query.Q != null) h += "<p>公开业务检索：" + E(answer.Query.Q) + "。相关性不是能力证据。</p>";
        // The same continuation URL gives two links: the API path is rewritten for the HTML page
        // (for example "/api/v1/resolve?x=1" becomes "/ai/resolve?x=1"), and the raw URL is kept
        // for the JSON page.
        if (answer.NextUrl != null) h += "<p><a rel='next' href='" + E(answer.NextUrl.Replace("/api/v1/resolve?", "/ai/resolve?", System.StringComparison.Ordinal)) + "'>继续读取各类下一页（已带原查询和快照）</a> · <a href='" + E(answer.NextUrl) + "'>下一页JSON</a></p>";
        // The group order is fixed so that full matches always come first; each tuple pairs a
        // heading with that group's page of results.
        foreach (var kv in new[] { ("满足本次声明与硬约束", answer.Full), ("部分可行，仍缺条件", answer.Partial), ("明确冲突", answer.Conflicts), ("未覆盖，尚无深度资料", answer.NotCovered) })
        {
            // The heading count is the group's Total, not the number of items looped over below.
            h += "<section><h2>" + E(kv.Item1) + " · " + kv.Item2.Total + "</h2>";
            if (kv.Item2.Total == 0) h += "<p>没有此类候选。</p>";
            foreach (var c in kv.Item2.Items)
            {
                h += "<article data-task-state='" + E(c.State) + "'><h3>" + E(c.Title) + "</h3><p>" + E(c.CardId) + " · v" + c.CardVersion + " · " + E(c.ProfileId) + " · <a href='" + E(c.PageUrl) + "'>完整固定版本与证据</a></p><p>证据范围：" + E(c.EvidenceScope) + "；条件匹配：" + E(c.ConditionState) + "。</p><ul>";
                // Condition states map T to supported and F to conflict; every other value,
                // including null, reads as unknown.
                foreach (var b in c.Conditions) h += "<li>" + E(b.Key) + "=" + E(b.Value) + " · " + E(b.State == "T" ? "支持声明" : b.State == "F" ? "明确冲突" : "未知") + " · " + E(b.Reason) + " · 依据 " + E(string.Join(", ", b.EvidenceRefs)) + "</li>";
                // A gap linked to a public gap record points to its /gaps page with status and
                // workflow version; otherwise it is marked as not queued. The raw code and path
                // stay collapsed for checking.
                foreach (var g in c.Gaps) h += "<li>缺口：" + E(Explain(g, c)) + (g.PublicGap is { } gap ? "（公开缺口处理：<a href='/gaps/" + E(gap.GapId) + "'>" + E(gap.Status) + " · v" + gap.WorkflowVersion + "</a>；不代表能力已验证）" : "（没有入队）") + "<details><summary>核对标准代码与位置</summary><code>" + E(g.Code) + " · " + E(g.Path) + " · " + E(g.State) + "</code></details></li>";
                h += "</ul>";
                if (c.Connection is { } connection) h += "<p>文档入口：<code>" + E(connection.Entry) + "</code> · " + E(connection.Protocol) + "</p><p>认证：" + E(connection.Authentication) + "；价格/额度：" + E(connection.PricingStatus) + " / " + E(connection.QuotaStatus) + "（以名片适用范围为准，未连接）。</p>";
                if (c.DocumentedRecipe is { } recipe) h += "<details><summary>文档配方 · 未实测</summary><p>输入：" + E(recipe.InputContract) + "</p><p>输出：" + E(recipe.OutputContract) + "</p><ol>" + string.Join("", recipe.Steps.Select(step => "<li>" + E(step) + "</li>")) + "</ol><p>校验：" + E(recipe.Validation) + "</p></details>";
                foreach (var x in c.Evidence) h += "<details><summary>依据 " + E(x.EvidenceId) + " · " + E(x.EvidenceType) + "</summary><p><a href='" + E(x.SourceUrl) + "'>原来源</a> · " + E(x.SourceVersion) + " · " + E(x.Locator) + "</p><blockquote>" + E(x.Excerpt) + "</blockquote></details>";
                h += RecipeReadViews.Render(c.Recipe);
                // An alternative without a reference is only a suggestion; one with a reference
                // links to the capability page pinned to its card version and profile, and the &
                // is written as &amp; inside the href.
                foreach (var a in c.Alternatives) { RecipeReference? r = a.Reference; h += "<p>替代：" + (r == null ? E(a.Kind) + "（仅建议，需人工确认）" : "<a href='/capabilities/" + E(r.CardId) + "?version=" + r.CardVersion + "&amp;profile_id=" + E(r.ProfileId) + "'>" + E(r.CardId) + " / " + E(r.ProfileId) + "</a>（满足同一硬约束）") + " · " + E(a.Reason) + "</p>"; }
                h += "</article>";
            }
            h += "</section>";
        }
        // Shown only when no candidate meets every constraint; the other groups may still hold
        // items.
        if (answer.Full.Total == 0) h += "<p>目前没有可推荐为满足全部约束的答案；请按具体公开缺口补证，不上传私人问题或文件。</p>";
        // The JSON link is rebuilt from the same query, snapshot and offset, so it points to the
        // same result page.
        h += "<p><a href='" + E(TaskAnswer.Url(answer.Query, answer.Snapshot, answer.Query.Offset)) + "'>同源完整JSON</a></p>";
        foreach (var n in answer.Notices) h += "<p>" + E(n) + "</p>";
        return h;
    }
}

/// <summary>
/// Command-line entry for the discovery journal with three actions: enqueue, run-next and status.
/// </summary>
public static class UnknownDiscoveryCommand
{
    /// <summary>
    /// Help is used as the message of every usage ArgumentException, so any bad argument prints
    /// this text.
    /// </summary>
    private const string Help = "--discovery --action enqueue|run-next|status --database ABSOLUTE_EXISTING_DB --base-url HTTPS_OR_LOOPBACK_ORIGIN --receipt ABSOLUTE_NEW_FILE; enqueue: --input ABSOLUTE_REQUEST_JSON; run-next: --request-id STABLE_ID; status: --task-id ID. Optional run limits: --max-http 5 --max-decoded-bytes 2097152 --max-wall-seconds 20 --cooldown-hours 24. run-next dispatches the next eligible queued task, not a requested topic. No automatic retry or publication.";
    /// <summary>
    /// Returns false only when --discovery is absent so that other commands can run; once it is
    /// present the result is true even on failure, and failure is reported through ExitCode 2.
    /// </summary>
    public static async Task<bool> TryRunAsync(string[] args, UnknownDiscoveryHttpAdapter? adapter = null, CancellationToken token = default)
    {
        int action = Array.IndexOf(args, "--discovery"); if (action < 0) return false;
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        string? operationOption = null;
        // Arguments after --discovery are read as pairs. Each flag needs the "--" prefix, a name,
        // a following value and no earlier duplicate. For example "--action status" stores
        // action=status, while a trailing flag with no value throws.
        for (int i = action + 1; i < args.Length; i += 2)
        {
            if (args[i].Length < 3 || !args[i].StartsWith("--", StringComparison.Ordinal) || i + 1 >= args.Length || !values.TryAdd(args[i][2..], args[i + 1])) throw new ArgumentException(Help);
            // Records that --operation was given, so that enqueue accepts it; run-next and status
            // reject it through their key lists.
            if (args[i] == "--operation") operationOption = "operation";
        }
        // Known exception types print their own message, and any other exception prints a generic
        // line; both set ExitCode 2.
        try
        {
            string Q(string name) { if (!values.TryGetValue(name, out var value) || value.Length <= 0) throw new ArgumentException(Help); return value; }
            // NumberStyles.None accepts digits only, so "+5", "-1" and "0" are all rejected; an
            // absent key yields the fallback.
            int Positive(string name, int fallback) { if (values.TryGetValue(name, out var raw) && !(int.TryParse(raw, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int parsed) && parsed > 0)) throw new ArgumentException(Help); return values.ContainsKey(name) ? int.Parse(values[name], System.Globalization.CultureInfo.InvariantCulture) : fallback; }
            // Decimals and zero are allowed here (for example "0.5"), but signs, infinities and
            // negative values are not.
            double NonNegative(string name, double fallback) { if (!values.TryGetValue(name, out var raw)) return fallback; if (!double.TryParse(raw, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out double parsed) || !double.IsFinite(parsed) || parsed < 0d) throw new ArgumentException(Help); return parsed; }
            // The database path is required and checked before the action is looked at, so every
            // action needs a valid --database.
            if (AppPath.HasUnsafeSegment(Q("database"))) throw new ArgumentException(Help);
            // Limits are parsed before the key checks below, so a malformed limit fails with Help
            // for any action.
            var options = new DiscoveryRunOptions(Positive("max-http", 5), Positive("max-decoded-bytes", 2_097_152), NonNegative("max-wall-seconds", 20), Positive("cooldown-hours", 24));
            switch (Q("action"))
            {
                // Enqueue accepts only action, database and input, plus operation when it was
                // given.
                case "enqueue": if (values.Keys.Any(k => k != operationOption && k is not ("action" or "database" or "input"))) throw new ArgumentException(Help);
                    var journal = new UnknownDiscoveryJournal(Q("database"));
                    await Console.Out.WriteLineAsync((await journal.EnqueueRequestFileAsync(Q("input"), token)).ToJsonString(Json.Options)); break;
                case "run-next":
                    if (values.Keys.Any(k => !new[] { "action", "database", "base-url", "request-id", "receipt", "max-http", "max-decoded-bytes", "max-wall-seconds", "cooldown-hours" }.Contains(k))) throw new ArgumentException(Help);
                    // An HTTP adapter is built from --base-url only when none is injected, and the
                    // using block disposes only that one; with an injected adapter base-url is not
                    // read. request-id is passed as null when absent.
                    using (var adapt = adapter is null ? new UnknownDiscoveryHttpAdapter(new Uri(Q("base-url")), options) : null)
                    await Console.Out.WriteLineAsync((await new UnknownDiscoveryJournal(Q("database")).RunNextAsync(adapter ?? adapt!, Q("receipt"), options, token, values.TryGetValue("request-id", out var request) ? request : null)).ToJsonString(Json.Options)); break;
                // Status requires base-url only so that it can be echoed as the origin; no request
                // is made.
                case "status": if (values.Keys.Any(k => k is not ("action" or "database" or "task-id" or "base-url"))) throw new ArgumentException(Help);
                    await Console.Out.WriteLineAsync(ReadStatus(Q("database"), Q("task-id"), Q("base-url")).ToJsonString(Json.Options)); break;
                default: throw new ArgumentException(Help);
            }
            return true;
        }
        catch (Exception error) { await Console.Error.WriteLineAsync(error is ArgumentException or FormatException or InvalidOperationException or ApiFault or HttpRequestException or JsonException or ObjectDisposedException or OperationCanceledException or IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException ? error.Message : "Discovery failed."); Environment.ExitCode = 2; return true; }
    }
    /// <summary>
    /// Opens the database read-only with pooling off, and runs every query inside one deferred
    /// transaction so that they all read the same snapshot.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject ReadStatus(string database, string task, string origin)
    {
        var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder { DataSource = database, Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly, Pooling = false };
        using var conn = new Microsoft.Data.Sqlite.SqliteConnection(builder.ToString()); conn.Open(); using var tx = conn.BeginTransaction(deferred: true);
        // Checks that the table exists first, so that a database without the journal gives a 404
        // fault instead of a SQL error.
        using (var exists = Store.Cmd(conn, "SELECT 1 FROM sqlite_master WHERE type='table' AND name='unknown_discovery_tasks'")) { exists.Transaction = tx; if (exists.ExecuteScalar() is null) throw new ApiFault(404, "discovery_task_not_found", "No discovery task journal exists; no schema was created."); }
        JsonObject body;
        using (var cmd = Store.Cmd(conn, "SELECT topic,trigger_kind,status,generation,reason,created_ms,ended_ms FROM unknown_discovery_tasks WHERE id=$id", ("$id", task)))
        {
            cmd.Transaction = tx; using var read = cmd.ExecuteReader(); if (!read.Read()) throw new ApiFault(404, "discovery_task_not_found", "No original task receipt matches this ID.");
            // published is always false and fact_assessment always unknown here; trailing slashes
            // are trimmed from the origin.
            body = new JsonObject { ["schema_version"]="pelnoro.unknown-discovery.v1",["discovery_task_id"]=task,["topic_id"]=read.GetString(0),["trigger"]=read.GetString(1),["status"]=read.GetString(2),["generation"]=read.GetInt32(3),["reason"]=read.IsDBNull(4)?null:read.GetString(4),["created_ms"]=read.GetInt64(5),["ended_ms"]=read.IsDBNull(6)?null:read.GetInt64(6),["published"]=false,["fact_assessment"]="unknown",["base_origin"]=origin.TrimEnd('/'),["read_only"]=true };
        }
        // Column names come from field 1 of table_info; the HTTP usage block below is added only
        // when the table has http_journal_json.
        var columns = new HashSet<string>(StringComparer.Ordinal); using (var pragma = Store.Cmd(conn, "PRAGMA table_info(unknown_discovery_tasks)")) { pragma.Transaction = tx; using var read = pragma.ExecuteReader(); while (read.Read()) columns.Add(read.GetString(1)); }
        // An unconfirmed attempt is charged its allowance, not its observed size. For example, a
        // confirmed attempt of 1000 bytes plus an unconfirmed one with 10 decoded bytes and a 2048
        // allowance gives 1010 observed, 3048 charged and 1 unconfirmed. A null transport reads as
        // offline_fixture.
        if (columns.Contains("http_journal_json")) using (var cmd = Store.Cmd(conn, "SELECT http_journal_json,http_limit,byte_limit,wall_ms,transport_kind,cycle_parent FROM unknown_discovery_tasks WHERE id=$id", ("$id", task))) { cmd.Transaction=tx; using var read=cmd.ExecuteReader(); read.Read(); var attempts=JsonSerializer.Deserialize<DiscoveryHttpAttempt[]>(read.GetString(0),Json.Options)??[]; body["http_usage"]=new JsonObject{["attempts"]=attempts.Length,["decoded_bytes_observed"]=attempts.Sum(a=>(long)a.DecodedBytes),["decoded_bytes_charged"]=attempts.Sum(a=>a.BytesConfirmed?(long)a.DecodedBytes:(long)a.ByteAllowance),["unconfirmed_requests"]=attempts.Count(a=>!a.BytesConfirmed),["http_limit"]=read.IsDBNull(1)?null:read.GetInt32(1),["decoded_byte_limit"]=read.IsDBNull(2)?null:read.GetInt32(2),["wall_ms"]=read.IsDBNull(3)?null:read.GetInt64(3),["requests"]=System.Text.Json.JsonSerializer.SerializeToNode(attempts,Json.Options)}; body["transport_kind"]=read.IsDBNull(4)?"offline_fixture":read.GetString(4); body["previous_cycle_id"]=read.IsDBNull(5)?null:read.GetString(5); }
        // Query receipts are listed in query_id order; a null count or hash stays null.
        var receipts=new JsonArray(); using (var cmd=Store.Cmd(conn,"SELECT query_id,status,raw_count,receipt_sha256 FROM unknown_discovery_queries WHERE task_id=$id ORDER BY query_id",("$id",task))) { cmd.Transaction=tx; using var read=cmd.ExecuteReader(); while(read.Read()) receipts.Add(new JsonObject{["query_id"]=read.GetString(0),["status"]=read.GetString(1),["raw_count"]=read.IsDBNull(2)?null:read.GetInt64(2),["receipt_sha256"]=read.IsDBNull(3)?null:read.GetString(3)}); }
        // Committing ends the read transaction; no data was changed.
        body["query_receipts"]=receipts; tx.Commit(); return body;
    }
}
