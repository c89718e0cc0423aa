/*
 * Renders the Chinese HTML pages for public contributions: the intake form, a contribution
 * receipt, a capability card and a capability bundle. Each public entry point first checks
 * HumanLanguage.English and hands the whole page to EnglishTrialViews. Otherwise it builds a body
 * string from JsonObject fields through shared helpers (Value, Field, List, Label, Url, LocalUrl)
 * and wraps it with Frame. Missing or blank fields render as "未知" or as a stated empty text rather
 * than being dropped. Links are either local paths or URLs that pass
 * PublicContributionValidation.PublicUrl; anything else is shown as text.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
namespace DaldeLio;
public static class PublicContributionViews
{
    /// <summary>
    /// Every data-derived string on these pages goes through E before it is concatenated, including
    /// labels, titles and attribute values.
    /// </summary>
    static string E(object? value) => Views.E(value);
    /// <summary>
    /// Turns any node into display text. A bool becomes 是/否. A blank string or a null node becomes
    /// 未知. Anything else falls to JSON text: the number 3 fails both typed reads and renders as
    /// "3", and an object renders as compact JSON.
    /// </summary>
    static string Value(JsonNode? value) => value switch { JsonValue v when v.TryGetValue<bool>(out var b) => b ? "是" : "否", JsonValue v when v.TryGetValue<string>(out var s) => string.IsNullOrWhiteSpace(s) ? "未知" : s, null => "未知", _ => value.ToJsonString(Json.Options) };
    /// <summary>
    /// A missing key gives a null node, so absent fields render as 未知 and never throw.
    /// </summary>
    static string Text(JsonObject data, string key) => Value(data[key]);
    /// <summary>
    /// Copies Json.Options with indentation switched on, so the shared options object is not
    /// changed. A null node renders as the literal text null.
    /// </summary>
    static string Pretty(JsonNode? value) => value?.ToJsonString(new JsonSerializerOptions(Json.Options) { WriteIndented = true }) ?? "null";
    /// <summary>
    /// The narrow page wrapper is added here, so page bodies must not add their own. indexing
    /// defaults to false unless a caller passes it.
    /// </summary>
    static string Frame(string title, string body, string path, string origin, bool indexing = false) => Views.Layout(title, "<section class='page-wrap narrow'>" + body + "</section>", path, origin, indexing, true);
    /// <summary>
    /// Produces a link only for paths on this site or for URLs that pass the public-address check.
    /// Failed checks become a plain text notice, so a bad stored URL degrades the page instead of
    /// failing the render.
    /// </summary>
    static string Url(string? value, string label)
    {
        // A null value has no link target, so it renders as the same 未知 text that Value uses.
        if (value == null) return "<span>未知</span>";
        // A local path must start with exactly one slash. "//host/x" is protocol-relative and
        // leaves the site, so it is not local. Backslashes and control characters also disqualify
        // a path, and such values go through the public URL check instead.
        bool local = value.StartsWith('/') && !value.StartsWith("//", StringComparison.Ordinal) && !value.Contains('\\') && !value.Any(char.IsControl);
        if (!local)
        {
            // Only ApiFault is caught here. The check is run for its exception, and its return
            // value is not used.
            try { PublicContributionValidation.PublicUrl(value); }
            catch (ApiFault) { return "<span>链接未通过公开地址检查</span>"; }
        }
        // External links get rel='noopener noreferrer'; local paths do not need it.
        return "<a href='" + E(value) + "'" + (local ? "" : " rel='noopener noreferrer'") + ">" + E(label) + "</a>";
    }
    static string? LocalUrl(string? value, string origin) => value != null && value.StartsWith(origin.TrimEnd('/') + "/", StringComparison.Ordinal) ? value[origin.TrimEnd('/').Length..] : value;
    /// <summary>
    /// The title and the value are both passed through E. A missing value shows as 未知 through
    /// Value.
    /// </summary>
    static string Field(string title, JsonNode? value) => "<dt>" + E(title) + "</dt><dd>" + E(Value(value)) + "</dd>";
    /// <summary>
    /// A node that is not an array, or an empty array, shows the muted empty text (default 尚未提供)
    /// instead of an empty list. Each item is rendered through Value.
    /// </summary>
    static string List(JsonNode? node, string empty = "尚未提供") => node is not JsonArray a || a.Count == 0 ? "<p class='muted'>" + E(empty) + "</p>" : "<ul>" + string.Join("", a.Select(v => "<li>" + E(Value(v)) + "</li>")) + "</ul>";
    /// <summary>
    /// Maps stored codes for statuses, invocation kinds, pricing, auth, data location, source basis
    /// and check stages to Chinese labels. Unknown codes are returned verbatim, so callers must
    /// still escape the result. The same key serves every context; for example "failed" reads 处理失败
    /// even when it is used as an observation outcome.
    /// </summary>
    static string Label(string value) => value switch { "accepted" => "已接收，尚未发布", "processing" => "正在整理，尚未发布", "published" => "已公开", "needs_review" => "待核对，尚未发布", "rejected" => "已拒绝", "failed" => "处理失败", "inspection_allowed" => "允许进一步取证，未验证能力", "needs_evidence" => "待补证，不可执行", "revoked" => "审核已撤销", "pending_evidence" => "待执行取证计划，默认不请求", "draft_pending" => "未发布草案，等待真实复核", "queued" => "已排队，尚未运行", "running" => "发现处理中，尚未发布", "pending_review" => "待核查，尚未发布", "no_results" => "本次未发现线索，能力仍未知", "cancelled" => "已取消，保留预算记录", "interrupted_unknown" => "已中断，用量待确认", "blocked_scope" => "原公开范围不可用，未派发", "http_api" => "HTTP 接口", "remote_mcp" => "远程 MCP", "local_cli" => "本机命令行工具", "local_library" => "本机代码库", "web_app" => "网页应用", "human_contact" => "人工联系", "documented_free" => "文档注明免费", "free_noncommercial" => "限非商业免费", "free_tier" => "有免费额度", "paid" => "收费", "unknown" => "未知", "open_source_self_hosted" => "开源、自行运行成本另计", "documentation_only" => "仅查阅资料", "http_response_checked" => "检查过 HTTP 响应", "functional_test_passed" => "提交者报告样例功能通过", "sample_call_passed" => "提交者报告样例调用通过", "documented_requires_setup" => "按文档需要安装或配置", "none" => "无", "api_key" => "API 密钥", "oauth" => "OAuth 授权", "browser_login" => "浏览器登录", "account" => "账号", "provider_server" => "提供者服务器", "local" => "本机", "mixed" => "本机与服务端混合", "contributor" => "提交者报告", "unclaimed" => "尚未被提供者认领", "public_source" => "公开资料整理", "official_documentation" => "官方文档", "official_repository" => "官方代码仓库", "official_api_response" => "官方接口响应", "public_record" => "公开记录", "passed" => "通过", "partial" => "部分通过", "not_tested" => "未测试", "task_success" => "该条件下任务成功", "connection" => "连接", "authentication" => "鉴权", "installation" => "安装", "execution" => "执行", "output_check" => "输出检查", "user_confirmation" => "用户确认", _ => value };
    public static string Intake(string origin, bool enabled, string? token = null)
    {
        // English requests never reach the Chinese markup below; the whole page comes from
        // EnglishTrialViews.
        if (HumanLanguage.English) return EnglishTrialViews.Intake(origin, enabled, token);
        string body = "<h2>收录一个公开能力</h2><p>从公开 HTTPS 网址开始，免费整理为有来源、可查阅的能力资料。不必成为作者，也不需要注册为提供者。</p><p>只提交允许公开的资料，不填私人任务、客户信息、密钥或带令牌的链接。来源、提交者和实际执行方分别记录；收录不代表提供者认领、认证或承诺接单。</p>";
        body += enabled ? "<form method='post' action='/contribute'><input type='hidden' name='__RequestVerificationToken' value='" + E(token ?? "") + "'><input type='hidden' name='schema_version' value='pelnoro.public-source.v1'><input type='hidden' name='request_id' value='web-" + Guid.NewGuid().ToString("N") + "'><input type='hidden' name='public_intake' value='true'><label>公开来源网址<input name='source_url' type='url' maxlength='2000' pattern='https://.+' placeholder='https://…' required></label><p>点击下方按钮即同意将此公开来源用于公开收录，不授权执行、安装、付款或读取你的电脑。资料不足时保持未知；需要补充结构化资料时，可使用下方机器投稿入口。</p><button type='submit'>整理并公开收录</button></form>" : "<p class='empty'>此实例尚未开放公共投稿。可以继续阅读已有公开资料；不会静默保存这次访问。</p>";
        // These navigation links are added whether or not intake is enabled.
        body += "<p><a href='/publish'>发布我自己的服务</a> · <a href='/ai'>AI 接入说明</a> · <a href='/api/v1/contributions/source-schema'>机器投稿结构</a></p>";
        return Frame("收录公开能力", body, "/contribute", origin);
    }
    static string MaintenanceStatus(string origin, JsonObject receipt)
    {
        // The receipt may lack maintenance information. Returning "" lets Status append this
        // section unconditionally.
        var g = receipt["maintenance_gap"] as JsonObject;
        if (g is null) return "";
        // Known gap states get a fixed label, and anything else reads as 维护状态未知. The raw state is
        // still shown beside the label and in the data attribute.
        string state = Text(g, "state"); string label = state switch { "queued" => "已登记维护缺口", "existing" => "已有同一维护缺口", "not_queued" => "本次未排入维护队列", _ => "维护状态未知" };
        // subject.card_version is read with a null-conditional step, so a missing subject renders
        // 未知 rather than throwing.
        string body = "<section data-maintenance-gap='" + E(state) + "'><h3>维护补证</h3><p>这是提交时快照。记录公开不等于维护完成或实际执行；当前进度请查看原缺口。</p><dl><dt>处理状态</dt><dd>" + E(label) + " · <code>" + E(state) + "</code></dd>" + Field("缺口状态", g["gap_status"]) + Field("原因", g["reason_code"]) + Field("工作流版本", g["workflow_version"]) + Field("固定资料版本", g["subject"]?["card_version"]) + "</dl>";
        // A gap page link is built only when gap_id is a string that matches Rules.IdRegex. It is
        // also percent-escaped, so the id cannot change the path.
        if (g["gap_id"] is JsonValue iv && iv.TryGetValue<string>(out var gid) && gid is not null && Rules.IdRegex().IsMatch(gid)) body += "<p>" + Url("/gaps/" + Uri.EscapeDataString(gid), "查看原缺口当前状态") + "</p>";
        // status_url accepts any string. LocalUrl then Url decide whether it becomes a local link,
        // a checked external link or a refusal notice.
        if (g["status_url"] is JsonValue sv && sv.TryGetValue<string>(out var su)) body += "<p>" + Url(LocalUrl(su, origin), "读取原缺口状态 JSON") + "</p>";
        return body + "</section>";
    }
    static string ProgrammaticDeclarations(JsonObject data)
    {
        // Each declared auth method shows its Chinese label followed by the raw code. A missing or
        // empty auth_methods array shows 未知 rather than implying no auth is needed.
        string body = "<section data-programmatic-declarations='true'><h3>来源提取声明</h3><p>以下按来源适用范围保留，不证明实际认证、免费或执行成功；原维护字段中的未知仍然保留。</p><dl><dt>认证方式（来源声明）</dt><dd data-declaration-field='auth_methods'>" + (data["auth_methods"] is JsonArray a && a.Count > 0 ? "<ul>" + string.Join("", a.Select(v => "<li>" + E(Label(Value(v))) + " · <code>" + E(Value(v)) + "</code></li>")) + "</ul>" : "未知");
        // The pricing value "conflict" is not in Label, so it gets its own wording here. Other
        // values go through Label, and the raw code is always shown.
        string pricing = Value(data["pricing_status"]); body += "</dd><dt>价格状态（来源声明）</dt><dd data-declaration-field='pricing_status'>" + E(pricing == "conflict" ? "来源声明存在冲突" : Label(pricing)) + " · <code>" + E(pricing) + "</code></dd></dl><h4>声明、限制与来源定位</h4>";
        // With no claims, the section is closed early with a note that absence does not mean free
        // or unrestricted. This is why the closing </section> appears in two places.
        if (data["claims"] is not JsonArray claims || claims.Count <= 0) return body + "<p>尚无已提取的字段声明；缺失不表示免认证、免费或没有限制。</p></section>";
        // Non-object entries in claims are skipped by OfType. The digest shown prefers
        // artifact_sha256 and falls back to content_sha256. A source link is added only when
        // source_url is a string.
        foreach (var c in claims.OfType<JsonObject>()) body += "<details data-source-claim='" + E(Text(c, "field")) + "'><summary>来源声明：" + E(Text(c, "field")) + " · " + E(Text(c, "scope")) + "</summary><pre>" + E(Value(c["value"])) + "</pre><dl>" + Field("适用范围", c["scope"]) + Field("来源标识", c["source_id"]) + Field("来源版本", c["source_version"]) + Field("原文定位", c["selector"]) + Field("记录定位", c["record_selector"]) + Field("原文摘要 SHA256", c["artifact_sha256"] ?? c["content_sha256"]) + Field("记录时间", c["observed_at"]) + Field("原文是否完整", c["source_complete"]) + "</dl>" + (c["source_url"] is JsonValue v && v.TryGetValue<string>(out var u) ? "<p>" + Url(u, "本条声明来源") + "</p>" : "") + "</details>";
        return body + "<p class='fine-print'>来源标识、版本与定位按记录显示，未提供项保持未知；可沿本卡已保存的原文附件核对。</p></section>";
    }
    public static string Status(string origin, JsonObject receipt)
    {
        if (HumanLanguage.English) return EnglishTrialViews.Status(origin, receipt);
        // The status code drives both the heading label and the published branch below.
        string status = Text(receipt, "status");
        string body = "<h2>" + E(Label(status)) + "</h2><dl>" + Field("贡献编号", receipt["contribution_id"]) + Field("原请求编号", receipt["request_id"]) + Field("版本", receipt["version"]) + Field("重复命中", receipt["duplicate"]) + "</dl>";
        body += MaintenanceStatus(origin, receipt);
        // Only the "published" state links to public pages. Accepted, pending and failed receipts
        // get the not-yet-published text instead.
        if (status == "published")
        {
            // Chooses the public link in order: page_url, then /capabilities/{service_id}, then
            // /bundles/{bundle_id}. If none is present, Url renders 未知 in place of a link.
            string? url = receipt["page_url"]?.GetValue<string>();
            if (url is null && receipt["service_id"] is JsonValue svc && svc.TryGetValue<string>(out var id)) url = "/capabilities/" + Uri.EscapeDataString(id);
            if (url is null && receipt["bundle_id"] is JsonValue bnd && bnd.TryGetValue<string>(out var bid)) url = "/bundles/" + Uri.EscapeDataString(bid);
            body += "<p>" + Url(LocalUrl(url, origin), "查看公开资料") + " · " + Url(LocalUrl(receipt["read_url"]?.GetValue<string>(), origin), "读取完整机器记录") + "</p>";
        }
        else
        {
            body += "<p>尚未形成可确认公开的名片。不把接收回执或待核对状态当成已发布。</p>";
        }
        if (receipt["message"] is { } m) body += "<p>" + E(Value(m)) + "</p>";
        // The heading is added only for a non-empty array, because Evidence returns "" for an
        // empty one.
        if (receipt["source_urls"] is JsonArray su && su.Count > 0) body += "<h3>本次公开来源</h3>" + Evidence(receipt["source_urls"]);
        if (receipt["error_code"] is { } err) body += "<p>原因：" + E(Value(err)) + "</p>";
        if (receipt["next_actions"] is { } actions) body += "<h3>下一步</h3>" + List(actions);
        // Warnings always render, with 没有额外提醒 when absent. The status_url link is made local first
        // when it points at this origin.
        body += "<h3>提醒</h3>" + List(receipt["warnings"], "没有额外提醒") + "<p>" + Url(LocalUrl(receipt["status_url"]?.GetValue<string>(), origin), "读取原处理状态") + " · <a href='/contribute'>返回投稿入口</a></p><p class='fine-print'>提交结果不确定时读取原请求，不重新生成请求重复投稿。</p>";
        // The page path is /contributions/{escaped id} when contribution_id is a string, and
        // otherwise falls back to /contribute.
        return Frame("投稿结果", body, receipt["contribution_id"] is JsonValue contribution && contribution.TryGetValue<string>(out var cid) ? "/contributions/" + Uri.EscapeDataString(cid) : "/contribute", origin);
    }
    public static string Capability(string origin, JsonObject data, bool indexing, bool contributionsEnabled = false)
    {
        // Owner-intent records are routed before the language check, so they use IntentPublicViews
        // in both languages.
        if (data["record_kind"]?.GetValue<string>() == "owner_intent") return IntentPublicViews.Capability(origin, data, indexing);
        if (HumanLanguage.English) return EnglishTrialViews.Capability(origin, data, indexing, contributionsEnabled);
        string id = Text(data, "service_id"); string title = Text(data, "title");
        string ownership = Text(data, "ownership_state");
        // The maintainer line reads as claimed when ownership_state is "claimed" or
        // provider_claimed is true. It reads as pending only for "pending", and as unclaimed
        // otherwise.
        string maintainerStatus = ownership == "claimed" || data["provider_claimed"] is JsonValue providerClaimed && providerClaimed.TryGetValue<bool>(out var claimed) && claimed ? "维护权已按原渠道核对；不代表全部字段、真人身份或质量获认证"
            : ownership == "pending" ? "认领待核对，尚未取得维护权" : "尚未被提供者认领";
        string body = "<h2>" + E(title) + "</h2><p class='page-lead'>" + E(Text(data, "summary")) + "</p><p>根据公开资料整理 · " + E(maintainerStatus) + "。提交者名称和样例测试不是提供者授权、本站认证或持续可用承诺。</p>" + CatalogStore.CurrentInquiryNotice(data);
        if (data["library_material"] is JsonObject material)
        {
            // An unknown organization value reads as 未整理, and a missing semantic_category reads as
            // 未知. The evidence note depends on whether a programmatic block exists.
            body += "<p class='fine-print'>整理进度：" + E(Text(material, "organization") switch { "organized" => "已整理", "partially_organized" => "已有内容可用，补充资料未整理", _ => "未整理" }) + " · 语义分类：" + E(material["semantic_category"]?.GetValue<string>() ?? "未知") + " · " + (data["programmatic"] is JsonObject ? "公开资料整理不等于业务实测。" : "证据等级：公开文档，未实测。") + "</p>";
        }
        if (data["programmatic"] is JsonObject)
        {
            // Unlike Label, unknown values here collapse to 未知 rather than echoing the raw code.
            string StatusLabel(string key) => Text(data, key) switch { "organized" => "已整理", "unorganized" => "未整理", "processing" => "整理中", "confirmed" => "按来源确认", "pending" => "身份待核对", "auth_required" => "需要认证", "reachable" => "协议入口可达", "public_observed" => "公开协议元数据可读", "restricted" => "访问受限", "not_run" => "未执行", "E0" => "E0：证据不足", "E1" => "E1：远程声明证据", "E2" => "E2：协议元数据证据", _ => "未知" };
            body += "<section aria-label='资料与验证状态'><h3>资料与验证状态</h3><p>此固定版本：" + E(StatusLabel("processing_status")) + "；身份：" + E(StatusLabel("identity_status")) + "；访问：" + E(StatusLabel("access_status")) + "；证据：" + E(StatusLabel("evidence_level")) + "；业务调用：" + E(StatusLabel("execution_test")) + "。</p><p class='fine-print'>身份与证据来自所列来源；协议元数据不证明业务调用成功，未知不代表免费、免认证或不可用。</p>";
            // The current processing state is shown separately from the fixed-version status
            // above. 整理中 is only stated when that live value is "processing".
            if (data["current_processing"] is JsonObject current) body += "<p>当前整理进度：" + (Text(current, "processing_status") == "processing" ? "整理中（当前有效编辑租约）" : E(StatusLabel("processing_status"))) + "；此动态进度不属于固定版本证据。</p>";
            // A last-good-version link requires a positive integer. A zero, a negative number or a
            // non-integer value produces no link.
            if (data["last_good_version"] is JsonValue lgv && lgv.TryGetValue<int>(out var lgvValue) && lgvValue > 0)
                body += "<p>" + Url("/capabilities/" + Uri.EscapeDataString(id) + "?version=" + lgvValue, "最近可用资料版本 v" + lgvValue) + "；保留来源与历史，不表示业务已验证。</p>";
            body += "</section>" + ProgrammaticDeclarations(data);
        }
        // Each attachment's read_path is made local when it points at this origin. Attachments
        // without a string path render 未知 instead of a link.
        if (data["library_material"]?["attachments"] is JsonArray attachments) body += "<ul>" + string.Join("", attachments.OfType<JsonObject>().Select(m => "<li>" + Url(LocalUrl(m["read_path"]?.GetValue<string>(), origin), "公开来源正文附件（安全文本）") + " · " + E(Text(m, "content_sha256")) + "</li>")) + "</ul>";
        if (data["description"] is { } description) body += "<p class='prose'>" + E(Value(description)) + "</p>";
        body += "<p>PelnoRo 是公共能力目录，保留来源、适用条件与使用说明。<a href='/ai/resolve'>继续按条件查找</a> · <a href='/ai'>认识目录与机器入口</a></p>";
        // Depth inserts the fixed-version profile section whether or not deep_read exists, using
        // its own placeholder when it is missing.
        body += PublicDiscoveryPages.Navigation(data) + Depth(origin, data);
        // Availability and this site's fee are fixed wording and do not depend on any field of
        // data.
        body += "<dl>" + Field("稳定标识", data["service_id"]) + Field("名片版本", data["version"]) + Field("资料更新", data["updated_at"]) + Field("原作者 / 提供者", data["author_name"]) + "<dt>可用状态</dt><dd>未知；收录不代表正在接单或有实时库存。</dd><dt>本站收费</dt><dd>免费；第三方条件另行核对。</dd></dl>";
        body += "<div class='two-col'><section><h3>输入</h3>" + List(data["inputs"]) + "</section><section><h3>输出</h3>" + List(data["outputs"]) + "</section></div>";
        if (data["invocation"] is JsonObject call)
        {
            // The entry URL goes through Url, so a non-public external entry shows the refusal
            // notice rather than a link.
            body += "<section><h3>使用方式</h3><dl><dt>类型</dt><dd>" + E(Label(Text(call, "kind"))) + "</dd><dt>入口</dt><dd>" + Url(call["entry_url"]?.GetValue<string>(), "原使用入口") + "</dd>" + Field("HTTP 方法", call["method"]) + "</dl>";
            // A documented command is shown only as preformatted text through E.
            if (call["command"] is { } command) body += "<p>文档中的本机命令（此页面不会执行）：</p><pre>" + E(Value(command)) + "</pre>";
            if (call["authentication"] is JsonObject au) body += "<p>鉴权：" + E(Label(Text(au, "kind"))) + "。" + E(Text(au, "notes")) + "</p>";
            body += "<h4>运行前提</h4>" + List(call["requirements"]);
            if (call["request_example"] is { } request) body += "<details><summary>公开请求示例</summary><pre>" + E(Pretty(request)) + "</pre></details>";
            body += "<p class='fine-print'>代码仓库不是正在运行的 API；网页可打开不证明业务成功。外部命令仅为资料，执行、资料分享和付费需另行授权。</p></section>";
        }
        if (data["pricing"] is JsonObject price) body += "<section><h3>第三方价格与条款</h3><p>" + E(Label(Text(price, "model"))) + "。" + E(Text(price, "notes")) + "</p><p>" + Url(price["source_url"]?.GetValue<string>(), "价格来源") + " · " + Url(data["terms_url"]?.GetValue<string>(), "提供者条款") + "</p></section>";
        if (data["data_handling"] is JsonObject handling) body += "<section><h3>资料去向</h3><p>" + E(Label(Text(handling, "location"))) + "。" + E(Text(handling, "notes")) + "</p></section>";
        body += "<section><h3>限制</h3>" + List(data["limitations"]) + "<h3>仍需核对</h3>" + List(data["unknowns"], "没有提供额外未知项；不代表全部条件已验证。") + "</section>";
        if (data["verification"] is JsonObject v) body += "<section><h3>提交者报告的验证</h3><p>" + E(Label(Text(v, "level"))) + " · " + E(Label(Text(v, "outcome"))) + "</p><p>" + E(Text(v, "test_summary")) + "</p><dl>" + Field("日期", v["checked_at"]) + Field("软件版本", v["software_version"]) + "</dl><h4>实际检查</h4>" + List(v["checks_performed"]) + "<h4>未验证范围</h4>" + List(v["not_verified"]) + Evidence(v["evidence_urls"]) + "<p class='fine-print'>这是有条件的提交者观察。HTTP、安装、执行、输出核对和用户验收分别判断；不计算总体成功率或商业收入。</p></section>";
        body += "<section><h3>来源与贡献者</h3><p>" + Url(data["source_url"]?.GetValue<string>(), "主要公开来源") + "</p>";
        if (data["sources"] is JsonArray sources) body += "<ul>" + string.Join("", sources.OfType<JsonObject>().Select(s => "<li>" + Url(s["url"]?.GetValue<string>(), Text(s, "title")) + " · " + E(Label(Text(s, "basis"))) + " · " + E(Text(s, "checked_at")) + "</li>")) + "</ul>";
        if (data["submitted_by"] is JsonObject contributor) body += "<p>提交者自述：" + E(Text(contributor, "name")) + "。名称未经身份核验，不等于原作者或执行方。</p>";
        if (data["source_check"] is { } check) body += "<details><summary>本次来源读取范围</summary><pre>" + E(Pretty(check)) + "</pre></details>";
        body += "</section>" + Records(data["observations"], "公开使用观察") + Records(data["corrections"], "有依据的更正与异议");
        // The sample request is prefilled from this card: expected_version defaults to 1 when
        // version is missing, and source_urls falls back to a placeholder URL when source_url is
        // absent.
        var submissionExample = new { request_id = "replace-with-unique-request-id", public_intake = true, service_id = id, expected_version = data["version"]?.GetValue<int>() ?? 1, summary = new PublicText("有新来源支持的更正摘要"), source_urls = new[] { data["source_url"]?.GetValue<string>() ?? "https://example.org/official-source" }, reason = "说明新来源支持哪些变更" };
        // The machine-record link prefers read_url made local, and otherwise uses
        // /api/v1/capabilities/{escaped id}.
        body += "<details><summary>补充观察或有依据的更正</summary><p>通过同一公开投稿 API 或 MCP 工具提交。只发公开的必要事实，不上传私人任务、身份或凭据。提交者观察不增加商业调用和收益。</p><p>更正接口：<code>POST /api/v1/contributions/corrections</code>；观察接口：<code>POST /api/v1/contributions/observations</code>。</p><pre>" + E(JsonSerializer.Serialize(submissionExample, new JsonSerializerOptions(Json.Options) { WriteIndented = true })) + "</pre><p><a href='/api/openapi.json'>字段、版本冲突和观察分阶段契约</a> · <a href='/skills/public-contributions.txt'>AI 简明接入说明</a></p></details><p>" + Url(LocalUrl(data["read_url"]?.GetValue<string>(), origin) ?? "/api/v1/capabilities/" + Uri.EscapeDataString(id), "完整机器记录") + " · <a href='/contribute'>收录另一项公开能力</a></p>";
        body += FeedbackForms(data, contributionsEnabled);
        // The page path prefers page_url made local, and otherwise falls back to /capabilities/
        // followed by the service id.
        return Frame(title, body, LocalUrl(data["page_url"]?.GetValue<string>(), origin) ?? "/capabilities/" + id, origin, indexing);
    }
    /// <summary>
    /// Unlike the other renderers, this one does not branch on language. It picks each string
    /// through T, so the same markup serves both languages.
    /// </summary>
    internal static string FeedbackForms(JsonObject data, bool enabled)
    {
        string T(string zh, string en) => HumanLanguage.Text(zh, en);
        string Hidden(string name, string value) => "<input type='hidden' name='" + E(name) + "' value='" + E(value) + "'>";
        // Closes the form opened by Start, so every Start call must be followed by Finish. The
        // submit button is emitted disabled, and the confirmation checkbox is marked required.
        string Finish() => "<label><input type='checkbox' name='public_intake' required> " + E(T("我确认这些内容允许公开，且不含私人任务或秘密。", "I confirm this information may be public and contains no private task or secret.")) + "</label><button type='submit' disabled>" + E(T("提交这份公开资料", "Submit this public contribution")) + "</button><p data-contribution-result role='status' aria-live='polite'></p></form>";
        string body = "<section id='contribute-feedback'><h2>" + E(T("补充公开更正或观察", "Add a public correction or observation")) + "</h2><p>" + E(T("只提交获准公开的必要事实，不填写私人任务、客户资料或凭据。更正是建议，观察是有条件的提交者报告，不自动变成已核事实、商业调用或收入。", "Submit only facts you may disclose, without private tasks, customer data or credentials. Corrections are proposals; observations are conditional contributor reports, not automatically verified facts, commercial calls or income.")) + "</p>";
        // When contributions are disabled, only the heading and the notice are returned. The
        // section is still closed so the page stays balanced.
        if (!enabled) return body + "<p>" + E(T("本实例公共投稿未开放；基本查询仍可使用。", "Public contributions are disabled on this instance; basic reading remains available.")) + "</p></section>";
        string id = data["service_id"]?.GetValue<string>() ?? "";
        // Any kind other than "correction" posts to the observations endpoint. Each form gets its
        // own new request_id, and the status base path carries the current language code.
        string Start(string kind) => "<form method='post' action='/api/v1/contributions/" + (kind == "correction" ? "corrections" : "observations") + "' data-public-contribution-form='" + kind + "' data-language='" + (HumanLanguage.English ? "en" : "zh") + "' data-status-base='" + E("/" + HumanLanguage.Code + "/contributions/") + "'>" + Hidden("request_id", "web-" + Guid.NewGuid().ToString("N")) + Hidden("service_id", id);
        // The same version number is sent as expected_version on corrections and as
        // service_version on observations. Invariant culture keeps the digits free of locale
        // formatting.
        int expected = data["version"]?.GetValue<int>() ?? 1;
        // deep_read is needed here only to offer profile choices; it is null when the card has no
        // deep read.
        var deep = data["deep_read"] is null ? null : JsonSerializer.Deserialize<CapabilityDepthRead>(data["deep_read"]!, Json.Options);
        body += "<details><summary>" + E(T("提出有来源的摘要更正", "Propose a sourced summary correction")) + "</summary>" + Start("correction") + Hidden("expected_version", expected.ToString(System.Globalization.CultureInfo.InvariantCulture)) + "<p>" + E(T("只建议修改当前固定版本的摘要；其他受支持字段仍可使用原API。并发版本变化返回冲突。", "This form proposes a summary change for the current fixed version. Other supported fields use the original API. Concurrent version changes return a conflict.")) + "</p><label>" + E(T("建议的新摘要", "Proposed summary")) + "<textarea name='summary' required></textarea></label><label>" + E(T("公开HTTPS来源，每行一项（1至5项）", "Public HTTPS source URLs, one per line (1–5)")) + "<textarea name='source_urls' required></textarea></label><label>" + E(T("来源支持哪些更正", "What the sources support")) + "<textarea name='reason' maxlength='2000' required></textarea></label>" + Finish() + "</details>";
        body += "<details><summary>" + E(T("报告有条件的公开观察", "Report a conditional public observation")) + "</summary>" + Start("observation") + Hidden("service_version", expected.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // The profile selector appears only when profiles exist. Its empty first option is the
        // default unless selected_profile_id matches a profile.
        if (deep is not null && deep.Profiles.Length > 0)
        {
            string? selected = data["deep_read"]?["selected_profile_id"]?.GetValue<string>();
            body += "<label>" + E(T("适用的固定profile", "Applicable fixed profile")) + "<select name='profile_id'><option value=''>" + E(T("未指定，不推断适用范围", "Not selected; no scope inferred")) + "</option>";
            foreach (var p in deep.Profiles) body += "<option value='" + E(p.ProfileId) + "'" + (p.ProfileId == selected ? " selected" : "") + ">" + E(p.ProfileId) + "</option>";
            body += "</select></label>";
        }
        body += "<label>" + E(T("发生时间（你的本地时间，可修改）", "Observed time (your local time; editable)")) + "<input name='occurred_at' type='datetime-local' required></label><label>" + E(T("公开的运行环境", "Public environment")) + "<textarea name='environment' maxlength='2000' required></textarea></label><label>" + E(T("输入类别，不含私人原文", "Input category, without private contents")) + "<input name='input_category' maxlength='300' required></label><label>" + E(T("实际检查阶段", "Stage actually checked")) + "<select name='stage'>";
        // The stage values are the same codes that Label translates. In English, T shows the raw
        // code as the option text.
        foreach (var s in new[] { "connection", "authentication", "installation", "execution", "output_check", "user_confirmation" }) body += "<option value='" + s + "'>" + E(T(Label(s), s)) + "</option>";
        body += "</select></label><label>" + E(T("该阶段的观察结果", "Observed outcome at that stage")) + "<select name='outcome'>";
        // The outcome codes are also Label keys; "failed" therefore shows its shared label 处理失败 in
        // Chinese.
        foreach (var s in new[] { "unknown", "not_tested", "partial", "passed", "failed", "task_success" }) body += "<option value='" + s + "'>" + E(T(Label(s), s)) + "</option>";
        // Only the structured forms depend on the script loaded here. The noscript note points
        // readers to the HTTP and MCP interfaces instead.
        body += "</select></label><label>" + E(T("实际检查，每行一项（最多30项，每项1500字符）", "Checks performed, one per line (up to 30; 1500 characters each)")) + "<textarea name='checks_performed'></textarea></label><label>" + E(T("未知或未检查项，每行一项（同上限）", "Unknown or unchecked items, one per line (same limits)")) + "<textarea name='unknowns'></textarea></label><label>" + E(T("公开HTTPS证据网址，每行一项（可空，最多20项）", "Public HTTPS evidence URLs, one per line (optional; up to 20)")) + "<textarea name='evidence_urls'></textarea></label>" + Finish() + "</details><noscript><p>" + E(T("结构化表单需要JavaScript；不会以其他格式自动发送。仍可使用原HTTP或MCP接口。", "Structured forms require JavaScript and will not automatically send a different format. Original HTTP and MCP interfaces remain available.")) + "</p></noscript><script src='/assets/human-contribution.js?v=20261101' defer></script></section>";
        return body;
    }
    static string Depth(string origin, JsonObject data)
    {
        var node = data["deep_read"];
        // A card without deep_read gets a placeholder that says an unchecked card is not
        // unsupported.
        if (node is null) return "<section><h3>深度资料</h3><p>尚未深检；缺少深度资料不表示不支持。</p></section>";
        // The null-forgiving operator assumes that a present deep_read node always deserializes to
        // an object.
        var d = JsonSerializer.Deserialize<CapabilityDepthRead>(node, Json.Options)!;
        string body = "<section data-depth-state='" + E(d.State) + "'><h3>固定版本的深度资料</h3><p>名片 " + E(d.CardId) + " · 版本 " + E(d.CardVersion) + " · " + Url(LocalUrl(d.PageUrl, origin), "保存此版本引用") + "</p>";
        // State "not_checked" adds the note, but any profiles present are still listed below.
        if (d.State == "not_checked") body += "<p>尚未深检；没有深度profile，条件保持未知，不表示不支持。</p>";
        // A review note appears only when review_state is set and differs from "current".
        if (d.ReviewState is not null and not "current") body += "<p>资料待复核：" + E(d.ReviewState) + "。旧条件不作为当前支持证明。</p>";
        foreach (var w in d.Warnings) body += "<p class='fine-print'>" + E(w) + "</p>";
        foreach (var p in d.Profiles)
        {
            // The reference link pins both the card version and the profile id, each escaped, so
            // it always addresses this exact profile.
            string callable = "/capabilities/" + Uri.EscapeDataString(d.CardId) + "?version=" + d.CardVersion + "&profile_id=" + Uri.EscapeDataString(p.ProfileId);
            body += "<article data-profile='" + E(p.ProfileId) + "'><h4>" + E(p.Summary) + "</h4><p>调用方式 / profile：" + E(p.ProfileId) + " · 组件版本：" + E(p.ComponentVersion) + " · " + Url(callable, "引用此版本与调用方式") + "</p><h5>已记录条件</h5><ul>";
            // Condition state "T" reads 支持, "F" reads 明确不支持, and any other value reads as unknown,
            // possibly conflicting or pending review.
            foreach (var c in p.Conditions) body += "<li>" + E(c.Key) + " = " + E(c.Value) + "：" + E(c.State == "T" ? "支持" : c.State == "F" ? "明确不支持" : "未知（可能存在冲突或待复核）") + "。" + E(c.Reason) + "<span> 依据：" + E(string.Join(", ", c.EvidenceRefs)) + "</span></li>";
            // The environment list is serialized back to a JSON node so that List can apply its
            // usual empty handling.
            body += "</ul><h5>入口与前提</h5><dl>" + Field("协议", p.Connection.Protocol) + Field("认证", p.Connection.Authentication) + Field("价格是否查明", p.Connection.PricingStatus) + Field("配额是否查明", p.Connection.QuotaStatus) + "</dl><pre>" + E(p.Connection.Entry) + "</pre>" + List(JsonSerializer.SerializeToNode(p.Connection.Environment, Json.Options), "尚未提供");
            var r = p.Recipe;
            body += "<h5>配方 " + E(r.RecipeId) + " · 修订 " + E(r.Revision) + "</h5><p>所需调用能力：</p>" + List(JsonSerializer.SerializeToNode(r.RequiredCapabilities, Json.Options), "尚未提供") + "<p>运行前提：</p>" + List(JsonSerializer.SerializeToNode(r.Preconditions, Json.Options), "尚未提供") + "<p>使用步骤：</p>" + List(JsonSerializer.SerializeToNode(r.Steps, Json.Options), "尚未提供") + "<dl>" + Field("输入约定", r.InputContract) + Field("输出约定", r.OutputContract) + Field("成功检查", r.Validation) + Field("失败与回退", r.FailureFallback) + "</dl><h5>适用证据</h5>";
            // Evidence types other than documentation, static_code and upstream_ci are all labeled
            // as this site's execution record. CollectedAt uses the round-trip "O" format, and
            // Execution JSON is shown only when present.
            foreach (var e in p.Evidence) body += "<details><summary>" + E(e.EvidenceId) + " · " + E(e.EvidenceType switch { "documentation" => "来源文档声明", "static_code" => "静态源码检查", "upstream_ci" => "上游CI（仅所列范围）", _ => "本站执行记录（仅所列检查）" }) + "</summary><p>" + Url(e.SourceUrl, "原始来源") + "</p><dl>" + Field("原文定位", e.Locator) + Field("来源版本", e.SourceVersion) + Field("内容摘要", e.ContentSha256) + Field("采集时间", e.CollectedAt.ToString("O")) + "</dl><blockquote>" + E(e.Excerpt) + "</blockquote><p>覆盖条件：" + E(string.Join("; ", e.Covers.Select(c => c.Key + "=" + c.Value))) + "</p>" + (e.Execution is null ? "" : "<pre>" + E(JsonSerializer.Serialize(e.Execution, Json.Options)) + "</pre>") + "</details>";
            body += RecipeReadViews.Render(p.StructuredRecipe);
            body += "</article>";
        }
        // Stored profile, IO and verification JSON for compatibility records is shown only when
        // compatibility_record is true.
        if (data["compatibility_record"]?.GetValue<bool>() == true)
            body += "<details><summary>保留的原生公开profile与IO、核验说明（未深检）</summary><pre>" + E(Pretty(data["profile"])) + "</pre><pre>" + E(Pretty(data["input_contract"])) + "</pre><pre>" + E(Pretty(data["output_contract"])) + "</pre><pre>" + E(Pretty(data["verification_policy"])) + "</pre></details>";
        return body + "</section>";
    }
    /// <summary>
    /// Returns "" for a missing or empty array, so callers must supply their own heading. Each item
    /// is linked through Url.
    /// </summary>
    static string Evidence(JsonNode? values) => values is JsonArray a && a.Count > 0 ? "<ul>" + string.Join("", a.Select(v => "<li>" + Url(v?.GetValue<string>(), "公开证据") + "</li>")) + "</ul>" : "";
    /// <summary>
    /// An empty list renders an explicit 暂无公开记录 section rather than nothing, and notes that no
    /// records is not a failure. Each record is shown as indented JSON.
    /// </summary>
    static string Records(JsonNode? node, string title) => node is not JsonArray a || a.Count == 0 ? "<section><h3>" + E(title) + "</h3><p>暂无公开记录，不代表失败。</p></section>" : "<section><h3>" + E(title) + "</h3>" + string.Join("", a.Select(r => "<details><summary>公开记录</summary><pre>" + E(Pretty(r)) + "</pre></details>")) + "</section>";
    public static string Bundle(string origin, JsonObject data, bool indexing)
    {
        if (HumanLanguage.English) return EnglishTrialViews.Bundle(origin, data, indexing);
        string id = Text(data, "bundle_id");
        string body = "<h2>" + E(Text(data, "title")) + "</h2><p>公开能力引用与衔接条件，不是可执行工作流，不包含私人任务，也不会自动安装、派发或付款。</p><dl>" + Field("清单标识", data["bundle_id"]) + Field("版本", data["version"]) + Field("更新日期", data["updated_at"]) + "</dl>";
        // A capability is linked only when its version is a positive integer. Otherwise its id is
        // shown as plain text with a note that it cannot serve as a pinned reference.
        if (data["items"] is JsonArray items) body += "<h3>能力</h3><ul>" + string.Join("", items.OfType<JsonObject>().Select(i => "<li>" + (i["version"] is JsonValue v && v.TryGetValue<int>(out var pinnedVersion) && pinnedVersion > 0 ? Url("/capabilities/" + Uri.EscapeDataString(Text(i, "service_id")) + "?version=" + pinnedVersion, Text(i, "service_id")) : E(Text(i, "service_id")) + "（缺少固定版本，不能作为固定引用）") + " · 版本 " + E(Text(i, "version")) + "<p>用途：" + E(Text(i, "role")) + "</p></li>")) + "</ul>";
        // Each connection shows the declared conditions and then the unknowns. Missing unknowns
        // use a text that still asks for item-by-item checking.
        if (data["connections"] is JsonArray connections) body += "<h3>衔接条件</h3>" + string.Join("", connections.OfType<JsonObject>().Select(c => "<article><h4>" + E(Text(c, "from")) + " → " + E(Text(c, "to")) + "</h4>" + List(c["conditions"]) + "<p>未知项：</p>" + List(c["unknowns"], "未提供；仍须逐项核对实际输入输出和权限。") + "</article>"));
        // The read link prefers read_url and falls back to /api/v1/capability-bundles/{escaped
        // id}. read_url is not made local first, so an absolute self-link must pass the public URL
        // check.
        body += "<p>" + Url(data["read_url"]?.GetValue<string>() ?? "/api/v1/capability-bundles/" + Uri.EscapeDataString(id), "读取这份公开清单") + " · <a href='/ai'>AI 接入说明</a></p>";
        return Frame("公开能力清单", body, "/bundles/" + id, origin, indexing);
    }
}
