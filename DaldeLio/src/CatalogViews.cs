/*
 * Renders the HTML pages of a service catalog: service detail and its facts, claims, corrections,
 * the review queue, maintenance, private cooperation records, public summaries, and the import
 * editor and its preview. Each page method builds markup by string concatenation, passes dynamic
 * values through E, and hands the body to Frame, which wraps it in the shared layout. Most posting
 * forms carry the anti-forgery field from FormToken, and many also carry a fresh request_key from
 * Key. Manual is the one method that reads input: it turns the editor's form fields into a
 * CatalogImport. The small switch helpers map stored codes to Chinese labels, and any unmatched
 * code falls back to an "unknown" label.
 */
namespace DaldeLio;

using System.Text.Json;
using Microsoft.AspNetCore.Http;

public static class CatalogViews
{
    /// <summary>
    /// Builds a new GUID in "N" format (32 hex digits, no hyphens) on every call. Two forms on the
    /// same page, or two renders of the same form, therefore carry different request_key values.
    /// </summary>
    private static string Key() =>
        "<input type='hidden' name='request_key' value='request-" + Guid.NewGuid().ToString("N") + "'>";
    /// <summary>
    /// Emits two independent posting forms, one for a claim and one for a correction, and each gets
    /// its own token field and its own key. The ServiceId is escaped before it goes into each
    /// action path. The kind select offers exactly the two codes that CorrectionKind labels. The
    /// minlength and maxlength attributes only constrain the browser.
    /// </summary>
    public static string Manage(string origin, string token, Record record) => Frame("认领与纠错",
        "<h1>" + E(record.Card.Title) + "</h1>" +
            "<p>主动提交时才建立受保护的本浏览器会话，不证明商家控制权；清理Cookie后无法凭编号恢复。</p>" +
            "<form method='post' action='/catalog/services/" + E(record.Card.ServiceId) + "/claims'>" +
            FormToken(token) + Key() + "<p>认领须在这张卡已有的原渠道展示一次挑战，由编辑者核对；不是质量认证。</p><button>申请维护这张名片</button></form>" +
            "<form method='post' action='/catalog/services/" + E(record.Card.ServiceId) + "/corrections'>" +
            FormToken(token) + Key() + "<label>请求<select name='kind'><option value='correction'>资料纠错</option><option value='privacy'>隐私处理</option></select></label><label>说明<textarea name='description' required minlength='5' maxlength='1200'></textarea></label><button>提交请求</button></form>" +
            "<p><a href='/catalog/services/" + E(record.Card.ServiceId) + "/maintain'>已获准的维护者编辑</a></p>", origin);
    /// <summary>
    /// The challenge block appears only when claim.Challenge is non-null, so a view built without
    /// the challenge text shows the claim without it. The decision form appears only to an editor
    /// while the status is "pending". Both submit buttons share the name status, so the button that
    /// is clicked decides whether "approved" or "rejected" is posted. The source URL travels back
    /// as a hidden field.
    /// </summary>
    public static string Claim(string origin, string token, ClaimView claim, bool editor) => Frame("维护申请",
        "<h1>名片维护申请</h1>" +
            "<p>状态：" + E(ClaimStatus(claim.Status)) + "；只涉及当前名片的目录维护权。</p>" +
            "<p><a href='" + E(claim.SourceUrl) + "' rel='noopener noreferrer'>核对准确原渠道</a></p>" +
            (claim.Challenge is null ? "" : "<p>在上面的准确原渠道展示以下挑战，再告知编辑者本申请地址。只显示这一次，数据库仅保存摘要。</p><pre>" + E(claim.Challenge) + "</pre><p>期限：" + E(claim.ExpiresAt) + "</p>") +
            "<p>本申请地址：/catalog/claims/" + E(claim.ClaimId) + "</p><p>" + E(claim.DecisionReason) + "</p>" +
            (editor && claim.Status == "pending" ? "<form method='post' action='/catalog/claims/" + E(claim.ClaimId) + "/decision'>" +
            FormToken(token) + Key() + "<input type='hidden' name='source_url' value='" + E(claim.SourceUrl) + "'>" +
            "<p>请先在原渠道独立核对；仅有申请者截图、本站登录或知道挑战都不是证据。</p>" +
            "<label>原渠道看到的挑战<input name='observed_challenge' maxlength='100'></label>" +
            "<label>核对方式<select name='verification_method'><option value='original_channel_public_marker'>原页面展示</option><option value='original_channel_message'>原渠道消息</option></select></label>" +
            "<label>理由<textarea name='reason' required minlength='2' maxlength='500'></textarea></label>" +
            "<button name='status' value='approved'>核对一致，批准单卡维护</button><button name='status' value='rejected'>驳回</button></form>" : ""), origin);
    /// <summary>
    /// The pattern binds as editor &amp;&amp; (Status is "pending" or "needs_info"). For example,
    /// an editor viewing a "needs_info" request still gets the form, but one viewing an "upheld"
    /// request does not. The three buttons share the name status and post upheld, needs_info or
    /// dismissed.
    /// </summary>
    public static string Correction(string origin, string token, CorrectionView item, bool editor) => Frame("纠错请求",
        "<h1>纠错与隐私请求</h1>" +
            "<p>" + E(CorrectionKind(item.Kind)) + " · " + E(CorrectionStatus(item.Status)) + "</p><p>" + E(item.Description) + "</p><p>" + E(item.DecisionReason) + "</p>" +
            "<p>受理和处置不直接改写原名片；需要修改时沿原编辑及限制入口处理。</p>" +
            (editor && item.Status is "pending" or "needs_info" ? "<form method='post' action='/catalog/corrections/" + E(item.CorrectionId) + "/decision'>" +
            FormToken(token) + Key() + "<label>说明<textarea name='reason' required minlength='2' maxlength='500'></textarea></label>" +
            "<button name='status' value='upheld'>确认受理</button><button name='status' value='needs_info'>需补信息</button><button name='status' value='dismissed'>不支持此请求</button></form>" : ""), origin);
    /// <summary>
    /// Each id array becomes a list of links to its own route: claims, corrections and summaries.
    /// An empty array renders an empty &lt;ul&gt; under its heading rather than omitting the
    /// section.
    /// </summary>
    public static string Review(string origin, string[] claims, string[] corrections, string[] summaries) => Frame("待处理",
        "<h1>待处理</h1><h2>原渠道认领</h2><ul>" + string.Join("", claims.Select(id => "<li><a href='/catalog/claims/" + E(id) + "'>核对申请</a></li>")) + "</ul><h2>纠错与隐私</h2><ul>" + string.Join("", corrections.Select(id => "<li><a href='/catalog/corrections/" + E(id) + "'>处理请求</a></li>")) + "</ul><h2>公开摘要</h2><ul>" + string.Join("", summaries.Select(id => "<li><a href='/catalog/summaries/" + E(id) + "'>核对公开范围</a></li>")) + "</ul>", origin);
    /// <summary>
    /// The hidden expected_version and expected_revision fields echo record.Version and
    /// Catalog.Revision as they stood when the page was rendered, so the post reports which state
    /// the maintainer saw. The withdraw form is added only when OriginKind is "public_lead", and it
    /// repeats the same two fields.
    /// </summary>
    public static string Maintain(string origin, string token, Record record, CatalogItem item) => Frame("维护名片",
        "<h1>维护这张名片</h1>" +
            "<p>只确认本次明确提交的名称、说明和联系入口；旧来源和评价不会变成全部认证。签名名片正文仍由原发布协议维护。</p>" +
            "<form method='post' action='/catalog/services/" + E(record.Card.ServiceId) + "/maintain'>" +
            FormToken(token) + Key() + "<input type='hidden' name='expected_version' value='" + record.Version + "'>" +
            "<input type='hidden' name='expected_revision' value='" + record.Catalog.Revision + "'>" +
            "<label>名称<input name='title' value='" + E(item.Title) + "' required maxlength='80'></label>" +
            "<label>说明<textarea name='description' required maxlength='5000'>" + E(item.Description) + "</textarea></label>" +
            "<label>联系入口<input name='contact_entry' value='" + E(item.ContactEntry) + "' type='url' required></label>" +
            "<button>确认本次字段并保存</button></form>" +
            (record.Card.OriginKind == "public_lead" ? "<form method='post' action='/catalog/services/" + E(record.Card.ServiceId) + "/withdraw'>" +
            FormToken(token) + Key() + "<input type='hidden' name='expected_version' value='" + record.Version + "'>" +
            "<input type='hidden' name='expected_revision' value='" + record.Catalog.Revision + "'>" +
            "<p>撤下后保留历史，不由续期、认领或导入自动恢复。</p><button>撤下这张名片</button></form>" : ""), origin);
    /// <summary>
    /// Re-evaluated on each access. It yields the five outcome codes in fixed order, each labelled
    /// through Outcome. No option is marked selected, so a browser starts on completed_as_agreed.
    /// </summary>
    private static string OutcomesHtml => string.Concat(new[] { "completed_as_agreed", "completed_with_rework", "not_completed", "ended_without_engagement", "unknown" }.Select(value => "<option value='" + value + "'>" + E(Outcome(value, "未报告结果")) + "</option>"));
    /// <summary>
    /// Saving posts the service id as a hidden field to /catalog/cooperations. The need summary has
    /// no required attribute, so an empty summary is accepted by the browser.
    /// </summary>
    public static string SaveRecord(string origin, string token, Record record) => Frame("保存进展",
        "<h1>保存进展</h1><p>" + E(record.Card.Title) + " · 本机运营测试</p><p>只有按下面按钮才建立私人记录。到原渠道联系不需要本站登录，也不等于已询价、委托或成交。Cookie清理或过期后，当前没有跨设备找回能力；可先导出。</p>" +
            "<form method='post' action='/catalog/cooperations'>" + FormToken(token) + Key() + "<input type='hidden' name='service_id' value='" + E(record.Card.ServiceId) + "'>" +
            "<label>私人需求简记（可空）<textarea name='need_summary' maxlength='1200'></textarea></label><button>保存为本浏览器私人记录</button></form>", origin);
    /// <summary>
    /// An empty ids array shows a "no records" paragraph instead of an empty list. Otherwise each
    /// id links to its private record page.
    /// </summary>
    public static string Mine(string origin, string[] ids) => Frame("我的记录",
        "<h1>我的记录</h1><p>由当前浏览器会话持有；清理Cookie后不能凭编号找回。记录默认私人，不是本站订单。</p>" + (ids.Length == 0 ? "<p>尚无可读取记录。</p>" : "<ul>" + string.Join("", ids.Select(id => "<li><a href='/catalog/cooperations/" + E(id) + "'>查看私人进展</a></li>")) + "</ul>"), origin);
    /// <summary>
    /// p is the escaped path of this record, and it is reused as the action prefix of every form
    /// below.
    /// </summary>
    public static string Cooperation(string origin, string token, CooperationView record) { var p = "/catalog/cooperations/" + E(record.CooperationId);
        var body = "<h1>私人进展</h1><p>" + E(Context(record.Context)) + " · " + E(CooperationStatus(record.PublicStatus)) + "；记录时服务版本 " + record.ServiceRevision + "。本页与节点订单、付款及执行状态分开。</p><p>" + E(record.NeedSummary) + "</p><p><a href='/services/" + E(record.ServiceId) + "'>原名片</a> · <a href='/api/catalog/v1/cooperations/" + E(record.CooperationId) + "/export'>导出本人获准记录</a></p>";
        // Inactive events stay listed but are marked as corrected. The outcome label falls back to
        // "no result assertion" when the event has no outcome.
        foreach (var e in record.Events) { body += "<article><p>" + E(Reporter(e.ReporterRole)) + " / " + E(Evidence(e.SourceKind)) + " · " + E(FactKind(e.Kind)) + " · " + E(Outcome(e.Outcome, "无结果断言")) + (e.Active ? "" : "（已更正）") + "</p><p>" + E(e.Summary) + "</p>";
            // A confirmation form is offered only for an active event, only once a provider is
            // linked, and only when the event came from the other role, so a viewer can never
            // confirm their own fact. The target id, revision and digest pin the exact version of
            // the fact being answered. The agree button decides between true and false.
            if (e.Active && record.ProviderLinked && e.ReporterRole != record.ViewerRole) body += "<form method='post' action='" + p + "/events'>" + FormToken(token) + Key() + "<input type='hidden' name='kind' value='fact_confirmation'><input type='hidden' name='target_event_id' value='" + E(e.EventId) + "'><input type='hidden' name='target_revision' value='" + e.Revision + "'><input type='hidden' name='target_digest' value='" + E(e.Digest) + "'><button name='agree' value='true'>同意这条准确事实</button><button name='agree' value='false'>不同意这条事实</button></form>";
            body += "</article>";
        }
        // Each confirmation becomes "role:agree/dispute", and the joined text is escaped once as a
        // whole. A confirmation that is no longer active is tagged as answering a changed fact or
        // as updated.
        if (record.Confirmations.Count > 0) body += "<p>对原命题的回应：" + E(string.Join("；", record.Confirmations.Select(c => Reporter(c.ReporterRole) + ":" + (c.Agree ? "同意" : "有分歧") + (c.Active ? "" : "（原事实已变更或回应已更新）")))) + "。双方账号不证明两位独立真人。</p>";
        // Picks the last active result_reported event from the viewer's own role, in Events order.
        // When there is none, mine is null, and the button text switches from "correct my report"
        // to "save my report".
        var mine = record.Events.LastOrDefault(f => f.Active && f.ReporterRole == record.ViewerRole && f.Kind == "result_reported");
        // supersedes_event_id names the report this post replaces. The outcome list comes from
        // OutcomesHtml.
        body += "<form method='post' action='" + p + "/events'>" + FormToken(token) + Key() + "<input type='hidden' name='kind' value='result_reported'><input type='hidden' name='supersedes_event_id' value='" + E(mine?.EventId) + "'><label>我的结果报告<select name='outcome'>" + OutcomesHtml + "</select></label><label>私人说明<textarea name='summary' maxlength='1200'></textarea></label><button>" + (mine is null ? "保存我的报告" : "更正我的当前报告") + "</button></form>";
        // The optional progress form posts to the same events endpoint as the result form. The
        // kind select chooses among the five progress codes that FactKind labels.
        body += "<details><summary>补记联系过程（非必填）</summary><form method='post' action='" + p + "/events'>" + FormToken(token) + Key() + "<label>我报告的进展<select name='kind'><option value='inquiry_reported_sent'>已发询问</option><option value='quote_reported_received'>收到报价</option><option value='engagement_reported_agreed'>已约定委托</option><option value='delivery_reported'>已交付</option><option value='stopped_reported'>停止跟进</option></select></label><label>私人说明<textarea name='summary' maxlength='1200'></textarea></label><button>保存进展</button></form></details>";
        // These controls are shown only to the buyer role. If a provider is already linked, only a
        // note is shown. Otherwise a link-provider form is offered. The preview, stop-publishing
        // and delete forms follow in either case, and the delete form sits inside a collapsed
        // details block.
        if (record.ViewerRole == "buyer") body += (record.ProviderLinked ? "<p>已明确允许这张卡的维护者核对本条记录。可把本页地址交给对方；地址本身不是读取凭证。</p>" : "<form method='post' action='" + p + "/link-provider'>" + FormToken(token) + Key() + "<p>以下操作会让准确的已认领维护者看到本条私人简记和全部事实，请先核对内容。</p><button>允许该维护者核对此记录</button></form>") + "<form method='post' action='" + p + "/public-summary'>" + FormToken(token) + Key() + "<button name='action' value='preview'>预览可公开的摘要</button></form><form method='post' action='" + p + "/withdraw'>" + FormToken(token) + Key() + "<button>停止公开摘要</button></form><details><summary>删除本记录</summary><p>先导出需要保留的资料；删除会清除本站这条私人记录及其公开摘要，不能撤销原渠道行为。</p><form method='post' action='" + p + "/delete'>" + FormToken(token) + Key() + "<button>删除这条私人记录</button></form></details>";
        return Frame("私人进展", body, origin); }
    /// <summary>
    /// Lists only the whitelisted summary fields. Context, outcome and evidence categories go
    /// through the label helpers, and the three flags are rendered as yes or no.
    /// </summary>
    public static string Summary(string origin, string token, SummaryDraft draft, bool editor) {
        var body = "<h1>公开摘要预览</h1><p>仅以下白名单事实可公开；不会公开需求简记、私人正文、原订单、参与者ID或附件。月份为粗粒度时间。状态：" + E(SummaryStatus(draft.Status)) + "</p>" +
            "<dl><dt>服务</dt><dd>" + E(draft.Summary.ServiceId) + "</dd><dt>语境 / 月份</dt><dd>" + E(Context(draft.Summary.Context)) + " / " + E(draft.Summary.Month) + "</dd><dt>买方报告结果</dt><dd>" + E(Outcome(draft.Summary.BuyerOutcome, "未报告结果")) + "</dd><dt>来源类别</dt><dd>" + E(EvidenceCategories(draft.Summary.EvidenceCategories)) + "</dd><dt>提供者确认 / 分歧 / 更正</dt><dd>" + E(YesNo(draft.Summary.ProviderConfirmed) + " / " + YesNo(draft.Summary.Disputed) + " / " + YesNo(draft.Summary.Corrected)) + "</dd></dl><p>测试资料不算真实成交；双方回应不算独立验货，本站未接收款。</p>";
        // Confirmation is offered only while the draft is a "preview" that the viewer may confirm.
        // The draft id, digest and revision are posted back so the consent refers to the exact
        // draft that was displayed.
        if (draft.Status == "preview" && draft.CanConfirm)
            body += "<form method='post' action='/catalog/cooperations/" + E(draft.CooperationId) + "/public-summary'>" + FormToken(token) + Key() + "<input type='hidden' name='action' value='confirm'><input type='hidden' name='draft_id' value='" + E(draft.DraftId) + "'><input type='hidden' name='digest' value='" + E(draft.Digest) + "'><input type='hidden' name='expected_revision' value='" + draft.Revision + "'><button>只同意公开上述摘要</button></form>";
        // The editor's decision form appears only for a "pending" draft. The reason select and the
        // two status buttons post the editor's verdict on this draft.
        if (editor && draft.Status == "pending")
            body += "<form method='post' action='/catalog/summaries/" + E(draft.DraftId) + "/decision'>" + FormToken(token) + Key() + "<label>同一内容规则<select name='reason'><option value='whitelist_only'>只含白名单，无私人原文</option><option value='privacy'>隐私问题</option><option value='unsupported_content'>超出支持内容</option></select></label><button name='status' value='approved'>批准该范围</button><button name='status' value='rejected'>拒绝该范围</button></form>";
        return Frame("公开摘要", body, origin); }
    /// <summary>
    /// Each label helper below maps known codes to display text and sends any other value,
    /// including unexpected stored ones, to a default "unknown" label instead of failing.
    /// </summary>
    static string Context(string value) => value switch { "normal_use" => "普通使用报告", "operator_test" => "运营测试（非真实成交）", "self_use" => "自用", "invited_trial" => "受邀试用", _ => "使用语境未知" };
    static string CooperationStatus(string value) => value switch { "private" => "私人记录", "summary_pending_review" => "公开摘要待审核", "published_summary" => "摘要已公开", _ => "公开状态未知" };
    static string Reporter(string value) => value switch { "buyer" => "买方", "provider" => "提供者", _ => "报告方未知" };
    static string Evidence(string value) => value switch { "buyer_report" => "买方报告", "provider_report" => "提供者报告", "configured_system_observation" => "配置系统观察", _ => "来源类别未知" };
    /// <summary>
    /// Labels each category through Evidence, so unknown categories still appear as "source
    /// category unknown". An empty sequence yields "not stated".
    /// </summary>
    static string EvidenceCategories(IEnumerable<string> values)
    {
        var items = values.Select(Evidence).ToArray();
        return items.Length == 0 ? "未标明" : string.Join("、", items);
    }
    static string FactKind(string value) => value switch { "inquiry_reported_sent" => "报告已发询问", "quote_reported_received" => "报告收到报价", "engagement_reported_agreed" => "报告已约定委托", "delivery_reported" => "报告已交付", "result_reported" => "结果报告", "stopped_reported" => "报告停止跟进", "fact_confirmation" => "原事实回应", _ => "事实类型未知" };
    /// <summary>
    /// A null value returns the caller's absent text, for example "no result assertion" for event
    /// rows. An explicit "unknown" code and an unrecognised code get different labels, so a reader
    /// can tell them apart.
    /// </summary>
    static string Outcome(string? value, string absent = "未报告结果") => value switch { null => absent, "completed_as_agreed" => "按约完成", "completed_with_rework" => "返工后完成", "not_completed" => "未完成", "ended_without_engagement" => "未形成委托即结束", "unknown" => "结果未知", _ => "结果未知（待核对）" };
    /// <summary>
    /// Both "superseded" and "superseded_preview" share one label.
    /// </summary>
    static string SummaryStatus(string value) => value switch { "preview" => "待本人确认", "pending" => "待审核", "approved" => "已通过审核", "rejected" => "未通过审核", "superseded" or "superseded_preview" => "已被新版本替代", _ => "摘要状态未知" };
    static string YesNo(bool value) => value ? "是" : "否";
    static string ImportAction(string value) => value switch { "create" => "新建", "update" => "更新", "no_change" => "无变化", "rejected" => "草稿被拒绝", _ => "导入状态未知" };
    static string AccessMode(string value) => value switch { "contact_only" => "仅原渠道联系", "existing_node" => "已登记节点入口", _ => "接入方式未知" };
    static string Ownership(string value) => value switch { "unclaimed" => "未认领", "pending" => "维护权待核对", "claimed" => "已认领维护权", _ => "维护权状态未知" };
    static string SourceCheck(string value) => value switch { "not_checked" => "尚未核对", "available" => "来源可访问", "changed" => "来源已变化", "unavailable" => "来源不可用", _ => "来源核对状态未知" };
    static string ClaimStatus(string value) => value switch { "pending" => "待核对", "approved" => "已批准单卡维护", "rejected" => "未通过认领", "expired" => "已过期", "superseded" => "已被新申请替代", _ => "认领状态未知" };
    static string CorrectionKind(string value) => value switch { "correction" => "资料纠错", "privacy" => "隐私处理", _ => "请求类别未知" };
    static string CorrectionStatus(string value) => value switch { "pending" => "待处理", "needs_info" => "需补信息", "upheld" => "已确认受理", "dismissed" => "不支持此请求", _ => "请求状态未知" };
    /// <summary>
    /// A null need returns an empty string. Otherwise each non-empty field becomes "&amp;key=value"
    /// with the value URI-escaped, and numbers are formatted with the invariant culture.
    /// callable_now is emitted only when it is true. For example, region "north", quantity 500 and
    /// nothing else gives "&amp;region=north&amp;quantity=500".
    /// </summary>
    public static string NeedQuery(CatalogNeed need) => need is null ? "" : string.Concat(new Dictionary<string, string?> { ["region"] = need.Region, ["quantity"] = need.Quantity?.ToString(System.Globalization.CultureInfo.InvariantCulture), ["max_delivery_days"] = need.MaxDeliveryDays?.ToString(System.Globalization.CultureInfo.InvariantCulture), ["material"] = need.Material, ["format"] = need.Format, ["delivery_mode"] = need.DeliveryMode, ["callable_now"] = need.CallableNow ? "true" : null }.Where(p => !string.IsNullOrEmpty(p.Value)).Select(p => "&" + p.Key + "=" + Uri.EscapeDataString(p.Value!)));
    /// <summary>
    /// A null need is replaced by a blank one, so every input renders empty and the checkbox
    /// renders unchecked. The numeric fields use the invariant culture, so a value such as 1200
    /// never picks up a group separator.
    /// </summary>
    public static string NeedForm(CatalogNeed? need) { need ??= new CatalogNeed("", null, null, "", "", "", false); return "<details><summary>条件</summary>" + LabeledInput("地区", "region", need.Region) + LabeledInput("数量", "quantity", need.Quantity?.ToString(System.Globalization.CultureInfo.InvariantCulture), "number") + LabeledInput("最长交期（天）", "max_delivery_days", need.MaxDeliveryDays?.ToString(System.Globalization.CultureInfo.InvariantCulture), "number") + LabeledInput("材料", "material", need.Material) + LabeledInput("格式", "format", need.Format) + LabeledInput("交付方式", "delivery_mode", need.DeliveryMode) + "<label><input name='callable_now' type='checkbox' value='true' "+(need.CallableNow?"checked":"")+">现在可调用</label><p>资料缺项仍保留并提示核对；联系型人工服务无需在线节点。</p></details>"; }

    /// <summary>
    /// An empty Regions array renders as "unknown". The five constraint keys below are always
    /// listed, in the order written here.
    /// </summary>
    public static string Conditions(CatalogPublic catalog) => "<details><summary>公开适用条件</summary><dl><dt>地区</dt><dd>" + E(catalog.Regions.Length == 0 ? "未知" : string.Join("、", catalog.Regions)) + "</dd>" +
        string.Concat(new Dictionary<string, string> { ["minimum_order_quantity"] = "最少数量", ["delivery_days"] = "交期（天）", ["material"] = "材料", ["format"] = "格式", ["delivery_mode"] = "交付方式" }.Select(pair => {
            // A constraint counts as known only if it is present and well-formed. For the two
            // numeric keys that means a JSON number that fits Int64 and lies in 0..1,000,000,000.
            // For the others it means a non-blank string. For example, delivery_days given as -3,
            // or given as the string "7", both render as "unknown · to verify".
            var known = catalog.DeclaredConstraints.TryGetValue(pair.Key, out var v) && (pair.Key is "minimum_order_quantity" or "delivery_days" ? v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) && n >= 0 && n <= 1_000_000_000L : v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString()));
            // For a known constraint, v.ToString() gives a string's text or a number's raw JSON
            // text, and the result is then escaped.
            return "<dt>" + pair.Value + "</dt><dd>" + E(known ? v.ToString() : "未知 · 须核对") + "</dd>";
        })) +
        "<dt>状态</dt><dd>" + E(Rules.Statuses[catalog.EffectiveAvailability]) + "；状态来源：" + E(catalog.Availability.SourceId ?? "未知") + "；截至 " + E(catalog.Availability.ValidUntil?.ToString("O") ?? "未知") + "</dd>" +
        "<dt>库存来源 / 截止</dt><dd>" + E(catalog.StockInfo.SourceId ?? "未知") + " / " + E(catalog.StockInfo.ValidUntil?.ToString("O") ?? "未知") + "</dd></dl>" +
        "<p>以上是有出处的声明，不是本站保证；状态心跳不延长库存或价目。</p></details>";

    /// <summary>
    /// Renders per-group counts of cooperation outcomes and ends with a link to the public
    /// summaries.
    /// </summary>
    public static string Performance(CatalogPerformance performance, string serviceId)
    {
        var body = "<section><h2>自愿公开的合作进展</h2><p>" + E(performance.Note) + "</p>";
        // With no groups the section returns early with a note saying that the absence is not a
        // failure, and it omits the summaries link.
        if (performance.Groups.Length == 0) return body + "<p>暂无当前可公开的反馈记录，不代表失败。</p></section>";
        // Each group is one open details block, keyed by context and card revision, and it shows
        // the raw counts as stored. The overlap note on the last row means those three counts are
        // not expected to add up to the total.
        foreach (var g in performance.Groups)
            body += "<details open><summary>" + E(Context(g.Context)) + " · 名片版本 " + g.ServiceRevision + "</summary><dl>" +
                "<dt>记录 / 有买方结果 / 缺买方结果</dt><dd>" + g.TrackedCount + " / " + g.BuyerOutcomeCount + " / " + g.NoBuyerOutcomeCount + "</dd>" +
                "<dt>按约 / 返工后完成 / 未完成</dt><dd>" + g.CompletedAsAgreedCount + " / " + g.CompletedWithReworkCount + " / " + g.NotCompletedCount + "</dd>" +
                "<dt>未形成委托 / 明确报告未知</dt><dd>" + g.EndedWithoutEngagementCount + " / " + g.UnknownResultCount + "</dd>" +
                "<dt>提供者确认 / 配置系统观察 / 分歧（可重叠）</dt><dd>" + g.ProviderConfirmedCount + " / " + g.SystemObservationCount + " / " + g.DisputedCount + "</dd></dl></details>";
        return body + "<p><a href='/catalog/public/services/" + E(serviceId) + "'>查看公开摘要</a></p></section>";
    }
    /// <summary>
    /// Paging assumes 20 summaries per page. A next link appears while page*20 is less than total,
    /// for example page 2 of 45 (40 &lt; 45) but not page 3 (60 ≥ 45). Because the 20 is a long
    /// literal, the product is computed in long and cannot overflow int. A previous link appears
    /// only above page 1.
    /// </summary>
    public static string PublicSummaries(string origin, string serviceId, PublicCooperationSummary[] summaries, int page, long total) =>
        Frame("公开合作摘要",
            "<h1>公开合作摘要</h1><p>只有自愿公开且通过同一内容规则的有限事实；无私人原文，不代表独立验货或实际收入。</p>" +
            string.Join("", summaries.Select(s => "<article><p>" + E(Context(s.Context)) + " · " + E(s.Month) + " · 买方：" + E(Outcome(s.BuyerOutcome, "未报告结果")) + "</p><p>来源：" + E(EvidenceCategories(s.EvidenceCategories)) + "；提供者确认：" + YesNo(s.ProviderConfirmed) + "；分歧：" + YesNo(s.Disputed) + "；更正：" + YesNo(s.Corrected) + "</p></article>")) +
            "<nav>" + (page > 1 ? "<a href='?page=" + (page - 1) + "'>上一页</a>" : "") + " <span>" + page + "</span> " + (page * 20L < total ? "<a href='?page=" + (page + 1) + "'>下一页</a>" : "") + "</nav><a href='/services/" + E(serviceId) + "'>原名片</a>", origin);

    /// <summary>
    /// The fictional contact entry is shown as escaped text, not as a link, and the page links on
    /// to the record form for the same service.
    /// </summary>
    public static string ExampleContact(string origin, Record record) => Frame("虚构联系示例",
        "<h1>虚构联系示例</h1><p>" + E(record.Card.Title) + "</p><p>这是本机研发的示例渠道，没有真实商家，没有发送消息或形成委托；只查看不会创建合作记录。</p><p>名片所描述的虚构原入口：" + E(record.Catalog.ContactEntry) + "</p><a href='/catalog/services/" + E(record.Card.ServiceId) + "/record'>选择保存本次测试进展</a>", origin);

    /// <summary>
    /// Every dynamic value on these pages goes through this HTML escape.
    /// </summary>
    private static string E(object? v) => Views.E(v);
    /// <summary>
    /// __RequestVerificationToken is the ASP.NET Core antiforgery form field name, so forms that
    /// include it post the token the page was rendered with.
    /// </summary>
    private static string FormToken(string token) => "<input type='hidden' name='__RequestVerificationToken' value='" + E(token) + "'>";
    /// <summary>
    /// Every page is wrapped in a narrow container and laid out with "/catalog" as its section
    /// path.
    /// </summary>
    private static string Frame(string title, string body, string origin) => Views.Layout(title, "<div class='page-wrap narrow'>" + body + "</div>", "/catalog", origin, false, true);

    /// <summary>
    /// The label text and the field name are inserted unescaped, and every caller here passes
    /// literals. Only the value is escaped. maxlength 80 also applies to the number inputs.
    /// </summary>
    internal static string LabeledInput(string label, string name, string? value, string type = "text") =>
        "<label>" + label + "<input name='" + name + "' value='" + E(value) + "' type='" + type + "' maxlength='80'></label>";

    /// <summary>
    /// Editors get links to the editor and review pages. A non-editor with localEditor set instead
    /// gets a form to switch on local editor mode, and that form carries no request_key. Everyone
    /// else gets neither.
    /// </summary>
    public static string Start(string origin, string token, bool editor, bool localEditor) => Frame("目录预览",
        "<h1>目录预览</h1><p>公开收录不等于加盟或认证。无需安装、无需本站账户，也能到原渠道联系。</p><p><a href='/'>查找服务</a> · <a href='/catalog/mine'>我的私人进展</a></p>" +
        (editor ? "<p><a href='/catalog/editor'>收录编辑</a> · <a href='/catalog/review'>待处理</a></p>" : localEditor ? "<form method='post' action='/catalog/local-editor'>" + FormToken(token) + "<p>仅在本机启用的预览，编辑模式不授予商家身份或私人合作资料读取权。</p><button>进入本机编辑模式</button></form>" : ""), origin);

    /// <summary>
    /// The observation date defaults to today's UTC date in yyyy-MM-dd form. Both forms post to the
    /// same preview endpoint, one with single-item fields and one with a JSON batch.
    /// </summary>
    public static string Editor(string origin, string token) => Frame("收录编辑",
        "<h1>收录编辑</h1><p>仅处理获准资料。本预览只应用虚构或运营测试数据；真实来源只保留草稿。</p>" +
        "<form method='post' action='/catalog/import/preview'>" + FormToken(token) + "<label>名称<input name='title' maxlength='80' required></label><label>提供什么<input name='description' maxlength='5000' required></label>" +
        "<label>来源页面<input name='source_url' type='url' required></label><label>原联系页面<input name='contact_entry' type='url' required></label><label>资料观察日期（UTC）<input name='observed_at' type='date' value='" + DateTimeOffset.UtcNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + "' required></label><label>类别标签<input name='categories' placeholder='用逗号分隔' maxlength='500'></label><label>服务地区<input name='regions' maxlength='500'></label><label>来源参考金额（未知留空）<input name='amount' inputmode='decimal'></label><label>币种<select name='currency'><option>CNY</option><option>USD</option><option>EUR</option><option>GBP</option><option>HKD</option></select></label><label>价格单位<input name='unit' value='件' maxlength='50'></label><button>预览差异</button></form>" +
        "<details><summary>有界批次JSON</summary><form method='post' action='/catalog/import/preview'>" + FormToken(token) + "<label>批次<textarea name='batch_json' rows='10' maxlength='1000000' required></textarea></label><button>预览批次</button></form></details>", origin);

    /// <summary>
    /// Reads the editor's single-item form. The date string gets "T00:00:00Z" appended and is
    /// parsed as UTC, so a missing or malformed date fails to parse and raises a 400 ApiFault. Each
    /// call gets a fresh batch id. The item key is "manual:" plus the title, so two submissions
    /// with the same title share one key. An empty amount yields a default CatalogPrice. Otherwise
    /// the amount is kept as text with the chosen currency and unit.
    /// </summary>
    public static CatalogImport Manual(IFormCollection form)
    {
        var source = form["source_url"].ToString();
        var title = form["title"].ToString();
        if (!DateTimeOffset.TryParse(form["observed_at"] + "T00:00:00Z", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var observed)) throw new ApiFault(400, "catalog_source_date", "请提供观察日期。");
        var amount = form["amount"].ToString();
        var batch = "manual-" + Guid.NewGuid().ToString("N");
        return new(batch, new[] { new CatalogItem { SourceItemKey = "manual:" + title, SourceUrl = source, Title = title, Description = form["description"].ToString(), ContactEntry = form["contact_entry"].ToString(), ObservedAt = observed, Categories = SplitList("categories"), Regions = SplitList("regions"), PriceInfo = amount.Length == 0 ? new CatalogPrice() : new CatalogPrice { Type = "source_reference", Amount = amount, Currency = form["currency"]!, Unit = form["unit"]!, ObservedAt = observed } } });

        // Splits on both the ASCII comma and the full-width comma, trims each part, and drops
        // empty parts. For example, "a， b,,c" gives ["a","b","c"].
        string[] SplitList(string field) => form[field].ToString().Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
    /// <summary>
    /// When applied is non-null, the page shows only the created, updated and unchanged counts and
    /// links to each service. Otherwise it renders the selection form for the preview.
    /// </summary>
    public static string Preview(string origin, string token, CatalogPreview preview, CatalogApplied? applied)
    {
        var b = "<h1>收录预览</h1><p>预览不发布；只应用勾选且未冲突的项。来源、状态和商家确认分别保存。</p>";
        if (applied is not null) return Frame("收录结果", b + "<p>已创建 " + applied.Created + "，更新 " + applied.Updated + "，无变化 " + applied.Unchanged + "。</p><ul>" + string.Join("", applied.ServiceIds.Select(id => "<li><a href='/services/" + E(id) + "'>查看名片</a></li>")) + "</ul><a href='/catalog/editor'>返回编辑</a>", origin);
        b += "<form method='post' action='/catalog/imports/" + E(preview.PreviewId) + "/apply'>" + FormToken(token) + "<ul>";
        // Rejected items get no checkbox, so they can never be selected. Every other item is
        // pre-checked with its Index as the value. An item's error text takes precedence over its
        // warnings. The pre-apply data is shown collapsed only when Before exists.
        foreach (var item in preview.Items)
            b += "<li>" + (item.Action == "rejected" ? "" : "<label><input type='checkbox' name='selected' value='" + item.Index + "' checked>选择</label>") + "<strong>" + E(item.Item?.Title ?? "无效草稿") + "</strong> · " + E(ImportAction(item.Action)) + "<p>" + E(item.Error ?? string.Join("；", item.Warnings)) + "</p><p>原版本 " + item.ExpectedVersion + "；拟变更：" + E(string.Join("、", item.ChangedFields)) + "</p>" + (item.Item is null ? "" : Draft(item.Item)) + (item.Before is null ? "" : "<details><summary>原资料（应用前）</summary>" + Draft(item.Before) + "</details>") + "</li>";
        return Frame("收录预览", b + "</ul><button>应用所选项</button></form>", origin);
    }
    /// <summary>
    /// For a source reference the amount is shown, or "minimum—maximum" when Amount is null.
    /// Currency and unit are not escaped here, and both callers escape the whole result with E. Any
    /// other price type falls back to "price unknown".
    /// </summary>
    public static string Price(CatalogPublic catalog) => catalog.EffectivePriceType switch { "source_reference" => "来源参考：" + catalog.PriceInfo.Currency + " " + (catalog.PriceInfo.Amount ?? (catalog.PriceInfo.Minimum + "—" + catalog.PriceInfo.Maximum)) + " / " + catalog.PriceInfo.Unit, "provider_quote" => "提供者价目说明（非本站报价）", _ => "价格未知 · 需询价" };
    /// <summary>
    /// The price, the availability, stock and constraints object, and the provenance are serialized
    /// with Json.String and then escaped, so they appear as raw JSON text.
    /// </summary>
    private static string Draft(CatalogItem item) => "<details open><summary>拟写入资料</summary><p>" + E(item.Description) + "</p><dl><dt>原来源</dt><dd>" + E(item.SourceUrl) + "</dd><dt>联系入口</dt><dd>" + E(item.ContactEntry) + "</dd><dt>观察时间</dt><dd>" + E(item.ObservedAt) + "</dd><dt>类别 / 地区</dt><dd>" + E(string.Join("、", item.Categories) + " / " + string.Join("、", item.Regions)) + "</dd><dt>接入方式</dt><dd>" + E(AccessMode(item.AccessMode)) + "</dd><dt>参考价格和条件</dt><dd>" + E(Json.String(item.PriceInfo)) + "</dd><dt>状态 / 库存 / 约束</dt><dd>" + E(Json.String(new { item.Availability, item.StockInfo, item.DeclaredConstraints })) + "</dd><dt>出处覆盖字段</dt><dd>" + E(Json.String(item.Provenance)) + "</dd></dl></details>";

    /// <summary>
    /// A public_index listing reads as "public data, unconfirmed" when no field paths are
    /// confirmed, and as "only listed fields confirmed" otherwise. Any other origin reads as the
    /// original publisher's declaration. Unless DataOrigin is "real", a note flags the data as
    /// fictional or test data. Each provenance entry links to its source and shows its date and its
    /// check result.
    /// </summary>
    public static string Facts(CatalogPublic catalog) => "<section><h2>资料依据</h2>" +
        "<p>" + (catalog.ListingOrigin == "public_index" ? catalog.ConfirmedFieldPaths.Length == 0 ? "公开资料整理，未经提供者确认。" : "公开资料整理，仅下列字段经维护者本次确认，不代表全部认证。" : "原发布者声明；附加资料不在原签名覆盖范围。") + "维护权：" + E(Ownership(catalog.OwnershipState)) + "；本次确认字段：" + E(catalog.ConfirmedFieldPaths.Length == 0 ? "无" : string.Join("、", catalog.ConfirmedFieldPaths)) + "；" + (catalog.DataOrigin == "real" ? "" : "明确虚构/运营测试资料，不代表真实商家或成交。") + "</p><ul>" + string.Join("", catalog.Provenance.Select(p => "<li><a href='" + E(p.Url) + "' rel='noopener noreferrer'>来源页面</a> · " + E(p.ObservedAt.ToString("yyyy-MM-dd")) + " · " + E(SourceCheck(p.LastCheckResult)) + "</li>")) + "</ul><p>" + E(Price(catalog)) + "；库存：" + E(catalog.EffectiveStock?.ToString() ?? "未知") + "；适用条件缺项须向原渠道核对。</p>" +
        Conditions(catalog) + "</section>";
    /// <summary>
    /// c is reused for the price, the contact entry and the facts section.
    /// </summary>
    public static string ServiceDetail(Record record, string origin)
    {
        var c = record.Catalog;
        var body = "<a href='/'>黄页</a><h1>" + E(record.Card.Title) + "</h1><p class='prose'>" + E(record.Card.Description) + "</p><p>" + E(Price(c)) + "</p><p><a class='button dark' href='" + E(c.ContactEntry) + "' rel='noopener noreferrer'>去原渠道联系</a></p><p class='fine-print'>链接不是本站执行接口；联系无需本站登录。本站不代接单或收款。</p>" + Facts(c) + "<p><a href='/catalog/services/" + E(record.Card.ServiceId) + "/record'>保存进展</a> · <a href='/catalog/services/" + E(record.Card.ServiceId) + "/manage'>认领与纠错</a></p>";
        // The fictional contact example link is added only for "synthetic_fixture" or
        // "operator_test" data. The performance section appears only when CatalogPerformance is
        // non-null, and the property pattern binds it for that call.
        return Frame(record.Card.Title, body +
            (c.DataOrigin is "synthetic_fixture" or "operator_test" ? "<p><a href='/catalog/examples/" + E(record.Card.ServiceId) + "'>查看本机虚构联系示例</a></p>" : "") +
            (record.CatalogPerformance is { } performance ? Performance(performance, record.Card.ServiceId) : ""), origin);
    }
}
