/*
 * Builds the server-side HTML for the publishing workspace page and the operator contact fragment
 * embedded in it. Render fills one large raw-string template with only a few values: the base URL,
 * two boolean flags, and the output of Contact. Every caller-supplied string passes through H
 * before it reaches the markup. The Chinese copy and the optional enrollment panel are fixed
 * literals. The finished fragment goes to Views.Layout. None of the buttons carries a handler in
 * this markup, and the page loads publisher.js with defer.
 */
namespace DaldeLio;

using System.Net;

/// <summary>
/// Stateless static class: each call builds its HTML from the arguments alone, so calls can run in
/// any order or at the same time.
/// </summary>
public static class PublisherView
{
    /// <summary>
    /// HTML-encodes a value so that &lt;, &gt;, &amp;, and both quote characters become entities.
    /// The single-quoted href in Contact depends on the apostrophe being encoded.
    /// </summary>
    private static string H(string value) => WebUtility.HtmlEncode(value);

    /// <summary>
    /// Returns the contact paragraph that Render places inside the invitation panel. Its output is
    /// inserted into the page unencoded, because each dynamic part is already encoded here.
    /// </summary>
    public static string Contact(string operatorName, string email)
    {
        // An empty email selects the no-contact notice. A null email would throw on .Length, so
        // callers must pass an empty string to mean "no contact".
        if (email.Length == 0)
        {
            // On this path no mailto link is produced and operatorName is ignored.
            return "<p class='muted'>公开入驻、纠错和投诉联系入口尚待运营者确认，当前不接收公众入驻申请。</p>";
        }
        // EscapeDataString percent-encodes everything except unreserved characters, so the subject
        // holds no HTML-special characters and is inserted without H. For example, a space becomes
        // %20 and "/" becomes %2F.
        var subject = Uri.EscapeDataString("PelnoRo · 入驻 / 纠错 / 投诉");
        // An empty operatorName falls back to a fixed generic label. The email is HTML-encoded
        // both in the mailto href and in the visible link text, and the subject is appended as a
        // query parameter.
        return $"<p>运营者：{H(operatorName.Length > 0 ? operatorName : "网站运营者")}。<a class='text-link' href='mailto:{H(email)}?subject={subject}'>联系运营者：{H(email)}</a></p><p class='muted'>申请入驻请附公开提供者名称、服务说明和在发布页下载的公开身份文件；纠错或投诉请附服务标识与可核对的事实。不要发送密码、私人任务文件或付款凭据。</p>";
    }

    /// <summary>
    /// baseUrl is used twice, in the wrapper's data-base-url attribute and in the Layout call.
    /// indexing is only forwarded to Layout. writes switches between the "publishing open" and "not
    /// yet open" notices. localEnrollment adds the invitation panel with its password-type field
    /// (maxlength 64). The two flags also appear as data attributes.
    /// </summary>
    public static string Render(
        string baseUrl,
        bool indexing,
        bool writes,
        string operatorName,
        string email,
        bool localEnrollment = false)
    {
        // The $$ prefix means only double-brace holes are interpolated, so any new dynamic value
        // must use {{...}} and go through H. bool.ToString() gives "True" or "False", and
        // ToLowerInvariant turns that into "true" or "false" in the data attributes. The form
        // limits are enforced only by the browser. For provider_id and service_id, the pattern
        // plus minlength 2 and maxlength 64 accept "ab" and reject "-ab" or a 65-character value.
        // status_ttl_seconds defaults to 180 within 30 to 86400.
        var page = $$"""
<div class="page-wrap" id="publisher-workspace" data-write-enabled="{{writes.ToString().ToLowerInvariant()}}" data-local-enrollment="{{localEnrollment.ToString().ToLowerInvariant()}}" data-base-url="{{H(baseUrl)}}">
<nav aria-label="两种发布方式"><a href="/publish" aria-current="page">发布我自己的服务</a> · <a href="/contribute">收录一个公开能力</a></nav>
<p class="fine-print">自己的服务需要原发布身份与开放范围；公开资料投稿无需成为作者或提供者，收录不代表对方认领、认证或同意接单。</p>
<div class="eyebrow">为已有能力，补一个清楚的门牌</div>
<h1 class="page-title">发布你的服务。</h1>
<p class="page-lead">{{H("PelnoRo 帮助你和你的 AI 查找服务，也帮助你发布获准提供的能力。应用不必搬到本站服务器。查找可以直接开始；发布时先选择服务与开放范围，已有接口可直接接入，本地工具按需启用轻量组件。安装或访问本站不会自动公开电脑和源码。")}}</p><p>先选一项能力，再确认公开说明与开放范围。同一提供者可分别发布、修改、暂停和撤回多张名片；未接好的服务只声明询价或待接入。</p>
{{(localEnrollment ? "<section class=\"panel\"><h2>本机受邀登记</h2><p>创建下方浏览器身份后，使用本人获准的一次邀请登记公钥控制权。这不代表实名或质量认证，不开放执行。</p><label>邀请<input id=\"publisher-invitation\" type=\"password\" autocomplete=\"off\" maxlength=\"64\"></label><button id=\"publisher-register\" type=\"button\">确认登记</button></section>" : "")}}
<details><summary>我的名片</summary><button id="publisher-list-mine" type="button">查看</button><div id="publisher-my-cards" role="status"></div></details>
<div class="steps"><article><b>01</b><h3>准备身份</h3><p>首次使用在本浏览器建立发布身份，下载公开身份文件，交给运营者核对登记。</p></article><article><b>02</b><h3>填写并发布</h3><p>先读取服务标识，再填写内容。你可以先下载草稿；点击发布才会提交。</p></article><article><b>03</b><h3>持续更新</h3><p>同一浏览器更新公告、接单状态或撤回。状态过期会显示待确认。</p></article></div>
<section class="panel publisher-contact"><h2>邀请登记与联系</h2>{{Contact(operatorName, email)}}<p>准备身份或发送入驻资料前，请查看<a href="/privacy">隐私与使用说明</a>。</p>
{{(writes ? "<p>此实例接受已登记身份的受控发布。</p>" : "<p><b>此实例暂未开放发布。</b>你可以准备身份和草稿，写入按钮将在开放后启用。</p>")}}</section>
<section class="panel" aria-labelledby="publisher-draft-title"><h2 id="publisher-draft-title">带走或继续编辑草稿</h2><p>选择本地公告 JSON 后检查、预览或再次下载；这些操作只在本浏览器进行，不上传文件或访问文件里的网址，也不导入发布身份。</p>
<label>本地公告草稿<input id="publisher-draft-file" type="file" accept=".json,application/json"></label><div class="publisher-actions"><button id="publisher-draft-check" type="button" class="button outline">检查并预览文件</button><button id="publisher-draft-check-current" type="button" class="button outline">检查当前表单</button></div>
<p id="publisher-draft-status" role="status" aria-live="polite">尚未导入草稿。没有发布身份也可以检查和带走声明。</p><pre id="publisher-draft-preview" hidden style="white-space:pre-wrap;overflow-wrap:anywhere"></pre>
<div class="publisher-actions"><button id="publisher-draft-load" type="button" class="button outline" disabled>载入编辑表单</button><button id="publisher-draft-export" type="button" class="button outline" disabled>下载此预览草稿 JSON ↓</button></div><p class="fine-print">文件中的版本不会用于发布。载入后仍须读取网站当前公告；不同发布者的草稿可保留原作者预览和下载，不会改成本浏览器的身份。</p></section>
<form id="draft-form">
<section class="panel"><h2>你的发布身份</h2>
<div class="two-col"><label>提供者标识<input required name="provider_id" pattern="[a-z0-9][a-z0-9_\-]{1,63}" minlength="2" maxlength="64" placeholder="my-studio" autocomplete="off"><small>2–64 位小写字母、数字、短横线或下划线。登记后固定。</small></label><label>公开提供者名称<input required name="provider_name" maxlength="100" placeholder="客户能识别的名称"></label></div>
<div class="publisher-actions"><button id="publisher-enroll" type="button" class="button">建立本浏览器身份</button><button id="publisher-key-download" type="button" class="button outline">下载公开身份文件 ↓</button></div>
<p id="publisher-identity-status" role="status">正在读取本浏览器的发布身份…</p>
<p class="fine-print">用于证明公告由你发布的私人密钥只保留在本浏览器，本站不接收它。首次建立后请继续用这个浏览器；清除网站数据、换浏览器或换电脑后，需要联系运营者重新登记。下载的公开身份文件不能用于恢复私人密钥。</p>
</section>
<section class="panel"><h2>公告内容</h2>
<div class="publisher-service"><label>服务标识<input required name="service_id" pattern="[a-z0-9][a-z0-9_\-]{1,63}" minlength="2" maxlength="64" placeholder="my-service" autocomplete="off"><small>新服务选一个未使用的标识；编辑已有服务请使用原标识。</small></label><button id="publisher-read" class="button outline" type="button">读取当前公告</button></div>
<p id="publisher-record-status" role="status">先读取此标识，确认它是新服务还是你的已有公告。</p>
<label>服务名称<input required name="title" minlength="2" maxlength="80" placeholder="一句话说明你的能力"></label>
<label>简介<textarea required name="summary" minlength="5" maxlength="260" rows="3" placeholder="适合哪些需求，明确能做什么"></textarea></label>
<label>详细说明<textarea name="description" maxlength="5000" rows="4" placeholder="真实流程、结果交付与适用条件"></textarea></label>
<div class="two-col"><label>类别<select name="category"><option value="development">开发与数据</option><option value="images">图像与创作</option><option value="games">游戏与互动</option><option value="physical">实体与人工</option></select></label><label>运行方式<select name="runtime_kind"><option value="remote_service">已有远程服务</option><option value="task_isolated">本地独立任务</option><option value="persistent_identity">账号任务</option><option value="shared_session">共享房间</option><option value="human_or_physical">人工 / 实体</option></select></label></div>
<div class="two-col"><label>作品作者（选填）<input name="author_name" maxlength="100"></label><label>作品标识（选填）<input name="work_id" maxlength="120"></label></div>
<label>实际执行方<input required name="execution_provider" maxlength="100" placeholder="谁处理请求，运行在哪里"></label>
<div class="two-col"><label>需要客户提供什么<textarea required name="inputs" rows="3" placeholder="每行一项，如输入文件格式、大小"></textarea></label><label>交付什么结果<textarea required name="outputs" rows="3" placeholder="每行一项，如输出格式、交付方式"></textarea></label></div>
<label>能力限制<textarea required name="limitations" rows="3" placeholder="每行一项；没有核实的能力不要承诺"></textarea></label>
<div class="two-col"><label>入口类型<select name="entry_kind"><option value="none">暂未提供入口</option><option value="web">网页</option><option value="api">API</option><option value="contact">公开联系页面</option></select></label><label>公开使用入口（选填）<input name="entry_url" type="url" maxlength="2000" placeholder="https://…"></label></div>
<label>来源 / 说明页面（选填）<input name="source_url" type="url" maxlength="2000" placeholder="https://…"></label>
<details><summary>搜索关键词与需求示例（选填）</summary><label>关键词<textarea name="tags" rows="2" placeholder="每行一项"></textarea></label><label>客户会怎样描述需求<textarea name="representative_queries" rows="3" placeholder="每行一项，可以包含英文描述"></textarea></label></details>
</section>
<section class="panel"><h2>价格与数据条件</h2>
<div class="two-col"><label>计价方式<select name="price_mode"><option value="quote">需要询价</option><option value="free">免费</option><option value="fixed">固定价格</option><option value="metered">按量计价</option></select></label><label>币种<select name="currency"><option value="CNY">CNY 人民币</option><option value="USD">USD 美元</option><option value="EUR">EUR 欧元</option><option value="GBP">GBP 英镑</option><option value="HKD">HKD 港币</option></select></label></div>
<div class="two-col"><label>金额（固定价必填）<input name="amount" inputmode="decimal" placeholder="12.50"><small>最多两位小数；询价留空，免费明确为 0。</small></label><label>计价单位<input required name="unit" maxlength="50" value="次" placeholder="次 / 张 / 分钟"></label></div>
<div class="two-col"><label>价格包含<textarea name="includes" maxlength="500" rows="2"></textarea></label><label>另行计费<textarea name="excludes" maxlength="500" rows="2"></textarea></label></div>
<label>按量计价规则（按量必填）<textarea name="formula" maxlength="600" rows="2" placeholder="例如每 1000 条记录多少钱，是否有最低费用"></textarea></label>
<label>价格有效至（选填）<input name="valid_until" type="datetime-local"><small>留空表示未声明到期时间。</small></label>
<label>数据去向与保留条件<textarea required name="data_policy" maxlength="1200" rows="3" placeholder="数据发给谁，保留多久，如何删除"></textarea></label>
<label>需要的权限（选填）<textarea name="permissions" rows="2" placeholder="每行一项；不需要额外权限可留空"></textarea></label>
<label>提供者支持的付款方式（选填）<textarea name="payment_methods" rows="2" placeholder="每行一项；本站不收款"></textarea></label>
<label>履约保障说明<textarea required name="protection" maxlength="1000" rows="2">未包含独立履约保障；本站不收款、不担保。</textarea></label>
</section>
<section class="panel"><h2>当前接单状态</h2>
<div class="two-col"><label>接单状态<select name="availability"><option value="paused">暂未接单</option><option value="accepting">接受请求</option><option value="busy">忙碌 / 可排队</option><option value="offline">离线</option><option value="unknown">状态待确认</option></select></label><label>状态有效期（秒）<input required name="status_ttl_seconds" type="number" min="30" max="86400" step="1" value="180"><small>30 秒至 24 小时；超过有效期不再显示可立即接单。</small></label></div>
<div class="two-col"><label>剩余容量（选填）<input name="capacity" type="number" min="0" max="100000" step="1"></label><div class="two-col"><label>排队最短（分钟）<input name="queue_minutes_min" type="number" min="0" max="10080" step="1"></label><label>排队最长（分钟）<input name="queue_minutes_max" type="number" min="0" max="10080" step="1"></label></div></div>
<label>接单说明<textarea name="availability_note" maxlength="500" rows="2" placeholder="例如工作时间、预计响应时间；未核实的条件保持待确认"></textarea></label>
<div class="publisher-actions"><button id="publisher-status-update" class="button outline" type="button">仅更新接单状态</button></div>
</section>
<section class="panel"><h2>保存与发布</h2><p>草稿下载不会上传。发布与更新前会再次确认；版本冲突时保留你的填写，不覆盖别人的修改。</p>
<div class="publisher-actions"><button type="submit" class="button outline">下载公告草稿 JSON ↓</button><button id="publisher-submit" type="button" class="button dark">发布 / 更新公告</button><button id="publisher-withdraw" type="button" class="button outline">撤回此公告</button></div>
<p id="draft-result" role="status"></p><div id="publisher-result" role="status" aria-live="polite"></div>
<p class="fine-print">撤回后公告不再接受新的推荐；记录保留，不会自动重新发布。本站不替提供者接任务、处理客户文件或收取交易款。</p>
</section></form>
<dialog id="publisher-confirmation" aria-labelledby="publisher-confirmation-title"><h2 id="publisher-confirmation-title">确认操作</h2><p id="publisher-confirmation-message"></p><div class="publisher-actions"><button id="publisher-confirmation-cancel" class="button outline" type="button">取消</button><button id="publisher-confirmation-accept" class="button dark" type="button">确认</button></div></dialog>
</div><script src="/assets/publisher.js?v=g10-signed-publisher" defer></script>
""";
        // Wraps the fragment in the shared layout, passing the page title, the "publish" key,
        // baseUrl and indexing. How the final true is used is decided inside Views.Layout.
        return Views.Layout("发布与管理服务", page, "publish", baseUrl, indexing, true);
    }
}
