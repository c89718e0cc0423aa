using System.Buffers;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.RateLimiting;
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.StaticFiles;

namespace DaldeLio;

public static class Views
{
    public static string E(object? x) => HtmlEncoder.Default.Encode(x?.ToString() ?? "");
    public static string Layout(string title, string body, string active, string baseUrl, bool indexable, bool panelOpen = true)
    {
        return InterfaceShell.Render(title, body, active, baseUrl, indexable, panelOpen);
    }
    public static string OriginLabel(string origin) => origin switch
    {
        "provider_declared" => "提供者声明",
        "public_lead" => "公开资料整理，未经提供者确认",
        "operator_record" => "运营者登记",
        _ => "来源待核实"
    };
    static string List(IEnumerable<string> xs, string fallback) => xs.Any() ? "<ul>" + string.Join("", xs.Select(x => $"<li>{E(x)}</li>")) + "</ul>" : $"<p class='muted'>{E(fallback)}</p>";
    static string Net(UsageSummary u) =>
        u.RevenueTotals.Count == 0 ? "收益未上报" : string.Join(" · ", u.RevenueTotals.Select(x => $"{E(x.Currency)} {x.NetMinor / 100m:0.00}"));
    static string UsageLine(UsageSummary u)
    {
        if (!u.CompletedCalls.HasValue) return "调用与收益未上报";
        return $"完成 {u.CompletedCalls} · 失败 {u.FailedCalls} · {Net(u)}" +
            (u.LastCalledAt.HasValue ? $" · 最近 {u.LastCalledAt.Value.UtcDateTime:MM-dd HH:mm} UTC" : "");
    }
    static string Field(string label, object? value) => $"<div><dt>{E(label)}</dt><dd>{E(string.IsNullOrWhiteSpace(value?.ToString()) ? "未提供" : value)}</dd></div>";
    static string IoDetails(string label, ServiceIoContract? io)
    {
        if (io is null) return $"<p class='muted'>{E(label)}未声明</p>";
        string format = io.Format switch { "json" => "JSON", "text" => "文本", "file" => "文件", "human" => "人工", _ => "未知" };
        var facts = "<details><summary>" + E(label) + "</summary><dl class='facts'>" +
            Field("格式", format) + Field("媒体类型", string.Join(", ", io.MediaTypes)) +
            Field("语言", string.Join(", ", io.Languages)) + Field("单次字节上限", io.MaxBytes.HasValue ? io.MaxBytes.Value + " 字节" : null) +
            Field("单次数量上限", io.MaxItems) + "</dl>";
        if (io.SchemaUrl is not null) facts += "<a href='" + E(io.SchemaUrl) + "' rel='noopener noreferrer'>公开 JSON Schema</a>";
        if (io.InlineSchema is { } schema) facts += "<pre>" + E(JsonSerializer.Serialize(schema, new JsonSerializerOptions { WriteIndented = true })) + "</pre>";
        return facts + "<p class='fine-print'>提供者声明。本站未抓取外部格式文件，也未验证任务数据。</p></details>";
    }
    public static string CardHtml(Record r, UsageSummary? usage = null)
    {
        var c = r.Card;
        return $"<article class='service-row'><a class='row-link' href='/services/{E(c.ServiceId)}'>" +
            $"<div class='row-heading'><h2>{E(c.Title)}</h2><span class='status {E(r.EffectiveStatus)}'>{E(Rules.Statuses[r.EffectiveStatus])}</span></div>" +
            $"<p>{E(c.Summary)}</p>{(c.OriginKind == "public_lead" ? "<small>公开资料整理</small>" : "")}" +
            $"<div class='row-meta'><span>{E(r.Catalog is { ListingOrigin: "public_index" } publicEntry ? CatalogViews.Price(publicEntry) : Rules.PriceLabel(c.Pricing))}</span>" +
            $"<span>{(c.OriginKind == "public_lead" ? "合作进展见详情" : usage is null ? "调用与收益未上报" : UsageLine(usage))}</span>" +
            "</div></a></article>";
    }
    public static string Home(string baseUrl, bool indexable) => Layout(HumanLanguage.Text("能力世界", "Capability world"),
        "<noscript><p class='scene-noscript'>" + HumanLanguage.Text("此浏览器未启用交互画面。", "The interactive view needs JavaScript. ") + "<a href='/ai'>" + HumanLanguage.Text("阅读能力接入说明", "Read the integration guide") + "</a></p></noscript>",
        "discover", baseUrl, indexable, false);
    public static string Detail(Record r, string b, bool indexing, UsageSummary? usage = null, bool catalogEnabled = false)
    {
        if (r.Catalog is { ListingOrigin: "public_index" })
            return CatalogViews.ServiceDetail(r, b);
        var c = r.Card;
        var p = r.Profile;
        var inventory = r.EffectiveInventory is { } total ? $"{total} {r.Inventory?.Unit}" : "待确认";
        var html = $"<div class='page-wrap narrow'><a class='back' href='/'>黄页</a><h1>{E(c.Title)}</h1>" +
            $"<p class='page-lead'>{E(c.Summary)}</p><p class='detail-state'><span class='status {E(r.EffectiveStatus)}'>{E(Rules.Statuses[r.EffectiveStatus])}</span>" +
            $"<span>{E(Rules.PriceLabel(c.Pricing))}</span></p>" +
            $"<p class='prose'>{E(c.Description)}</p><div class='two-col'><section><h2>输入</h2>{List(c.Inputs, "未提供")}</section><section><h2>输出</h2>{List(c.Outputs, "未提供")}</section></div>" +
            $"<section><h2>限制</h2>{List(c.Limitations, "使用前确认适用范围")}</section>";
        if (!string.IsNullOrWhiteSpace(c.EntryUrl))
        {
            var kind = c.EntryKind switch { "api" => "接口入口", "web" => "网页入口", "contact" => "联系提供者", _ => "参考页面" };
            var notice = r.EffectiveStatus switch { "paused" => " · 暂未接单", "offline" => " · 离线", "unknown" => " · 状态待确认", _ => "" };
            html += $"<p><a class='button dark' href='{E(c.EntryUrl)}' rel='noopener noreferrer'>{E(kind + notice)}</a></p>";
        }
        html += "<details><summary>接入条件</summary><dl class='facts'>" +
            Field("提供者", c.ProviderName) + Field("执行方", c.ExecutionProvider) + Field("版本", p?.ServiceVersion ?? r.NativeServiceVersion) +
            Field("平台", p is null ? null : string.Join(", ", p.Platforms)) + Field("协议", p?.Protocol) + Field("机器端点", p?.Endpoint) +
            Field("认证", p?.Authentication) + Field("所需能力", p is null ? null : string.Join(", ", p.RequiredCapabilities)) +
            Field("状态更新", $"{r.StatusAt.UtcDateTime:yyyy-MM-dd HH:mm:ss} UTC") + Field("状态有效期",
                r.NativePublication ? $"截至 {r.StatusExpiresAt.UtcDateTime:yyyy-MM-dd HH:mm:ss} UTC" : $"{c.StatusTtlSeconds} 秒") + Field("可用执行容量", c.Capacity) +
            Field("库存", inventory) + Field("取消条件", p?.CancellationPolicy) + "</dl>" +
            IoDetails("输入格式", p?.InputContract) + IoDetails("输出格式", p?.OutputContract) + "</details>";
        html += $"<details><summary>权限、数据与价格</summary><p class='prose'>{E(c.DataPolicy)}</p>{List(c.Permissions, "未声明额外权限；不代表获准读取私人资料")}" +
            $"<p>{E(p?.DataRetention ?? "未提供数据留存期限")}</p><dl class='facts'>{Field("包含", c.Pricing.Includes)}{Field("另计", c.Pricing.Excludes)}{Field("计价公式", c.Pricing.Formula)}{Field("有效至", c.Pricing.ValidUntil)}{Field("付款方式", string.Join(", ", c.PaymentMethods))}</dl><p>{E(c.Protection)}</p></details>";
        html += "<details><summary>评定依据</summary><p>按能力边界、运行条件、连接认证、权限数据、有效状态、价格及测试证据分别判断。没有统一信用分。</p><dl class='facts'>" +
            Field("声明来源", OriginLabel(c.OriginKind)) +
            Field("作者", c.AuthorName) + Field("作品标识", c.WorkId) + Field("服务标识", c.ServiceId) + Field("提供者标识", c.ProviderId) +
            Field("公告版本", r.Version) + Field("更新时间", $"{r.UpdatedAt.UtcDateTime:yyyy-MM-dd HH:mm} UTC") + "</dl>";
        html += string.IsNullOrWhiteSpace(c.SourceUrl) ? "<p class='muted'>公开来源未提供</p>" : "<p><a href='" + E(c.SourceUrl) + "' rel='noopener noreferrer'>公开来源</a></p>";
        html += p is not null && p.Tests.Length > 0 ? "<ul>" + string.Join("", p.Tests.Select(t => $"<li>{E(t.Name)} · {E(t.Outcome)} · {E(t.TestedVersion)}<p>{E(t.Scope)}</p>{(t.EvidenceUrl is null ? "" : "<a href='" + E(t.EvidenceUrl) + "' rel='noopener noreferrer'>公开证据</a>")}</li>")) + "</ul>" : "<p>暂无测试声明。</p>";
        static string Time(DateTimeOffset? value) => value is { } time ? time.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss") + " UTC" : "未上报";
        if (p?.VerificationPolicy is { } policy)
            html += "<dl class='facts'>" + Field("核验规则", policy.PolicyId + " / " + policy.Revision) + Field("核验范围", policy.Scope) +
                Field("验收命题", policy.AcceptanceStatement) + Field("声明检查", string.Join(", ", policy.Checks)) +
                Field("检查方", policy.VerifierParty) + Field("回应期限", policy.DeadlineSeconds + " 秒") + Field("未回应", policy.NonResponseAction) + "</dl><p class='fine-print'>提供者声明，本站未执行检查。只报告结果，不代表买方验收或资金动作。</p>";
        if (r.NativePublication)
            html += "<dl class='facts'>" + Field("核验规则引用", r.NativeVerificationPolicyRef) + Field("核验声明", r.NativeVerificationSummary) +
                "</dl><p class='fine-print'>提供者声明。规则引用未抓取，内容待核对；不代表买方验收或资金动作。</p>";
        html += "<p class='fine-print'>" + (r.NativePublication ? "签名仅证明公告控制权；不证明实名、资质、履约或交易担保。" : "提供者声明未经独立质量核验；不同软件版本的测试不能直接沿用。") + "</p>" +
            "<a href='" + (r.NativePublication ? "/api/v1/services/" : "/api/services/") + E(c.ServiceId) + "'>机器可读说明</a></details>";
        html += "<section class='usage'><h2>调用与收益</h2><p>" + (usage is null ? "未上报" : UsageLine(usage)) + "</p>";
        if (usage?.CompletedCalls is not null) html += "<p class='fine-print'>提供者签名上报，未经交易核验。收益为毛额扣退款与费用；币种分别累计。</p>";
        var scope = usage?.Scope;
        if (scope is not null)
        {
            html += "<details><summary>记录范围</summary><dl class='facts'>" + Field("上报发生时间", Time(scope.OccurredFrom) + " 至 " + Time(scope.OccurredThrough)) +
                Field("取消", scope.CancelledCalls) + Field("版本未上报", scope.ReportsWithoutVersion) + Field("类别未上报", scope.ReportsWithoutCategory) + "</dl>";
            if (scope.Groups.Count > 0)
                html += "<table><caption>上报结果分组</caption><thead><tr><th>服务版本</th><th>任务类别</th><th>使用来源</th><th>完成</th><th>失败</th><th>取消</th></tr></thead><tbody>" + string.Join("", scope.Groups.Select(g =>
                    {
                        var ver = E(g.ServiceVersion ?? "未知");
                        var cat = E(g.TaskCategory is not null && Rules.Categories.TryGetValue(g.TaskCategory, out var catLabel) ? catLabel : "未知");
                        var source = g.UsageSource switch { "self_test" => "自测", "invited_free" => "受邀免费", "independent_call" => "独立调用上报", "paid_reported" => "付费上报未核实", _ => "未知" };
                        return $"<tr><td>{ver}</td><td>{cat}</td><td>{E(source)}</td><td>{g.Succeeded}</td><td>{g.Failed}</td><td>{g.Cancelled}</td></tr>";
                    })) + "</tbody></table>";
            if (usage!.RevenueTotals.Count > 0)
                html += "<table><caption>当前累计收益</caption><thead><tr><th>币种</th><th>毛额</th><th>退款</th><th>费用</th><th>净额</th></tr></thead><tbody>" + string.Join("", usage.RevenueTotals.Select(m => $"<tr><td>{E(m.Currency)}</td><td>{m.GrossMinor / 100m:0.00}</td><td>{m.RefundMinor / 100m:0.00}</td><td>{m.FeesMinor / 100m:0.00}</td><td>{m.NetMinor / 100m:0.00}</td></tr>")) + "</tbody></table>";
            html += "<p class='fine-print'>仅覆盖已收到的提供者上报，不代表全部实际任务或总体成功率。未报版本、类别保持未知；收益可随退款、费用更正，净额可能为负数。更正不增加调用。</p></details>";
        }
        html += "</section>" + (r.Catalog is { } catalog ? CatalogViews.Facts(catalog) : "") +
            (r.CatalogPerformance is { } performance ? CatalogViews.Performance(performance, c.ServiceId) : "") +
            (catalogEnabled ? "<p><a href='/catalog/services/" + E(c.ServiceId) +
                "/record'>保存进展</a> · <a href='/catalog/services/" + E(c.ServiceId) +
                "/manage'>认领与纠错</a></p>" : "") + "</div>";
        return Layout(c.Title, html, "/services/" + c.ServiceId, b, indexing);
    }
    public static string Feedback(ActivityStore activity, string b, bool indexing, bool writing, int page)
    {
        var data = activity.Feedback(page, 20);
        string form = writing ? "<form id='feedback-form'><label class='sr-only' for='feedback-content'>意见</label><textarea id='feedback-content' name='content' required minlength='2' maxlength='1000' rows='3' placeholder='你的意见'></textarea><div class='feedback-actions'><small>请勿写隐私，审核后公开。</small><button type='submit'>提交</button></div><p id='feedback-result' role='status'></p></form>" : "<p class='muted'>留言提交暂未开放。</p>";
        string items = data.Items.Count > 0 ? string.Join("", data.Items.Select(x => $"<article class='feedback-item'><p>{E(x.Content)}</p><time datetime='{x.CreatedAt:O}'>{x.CreatedAt.UtcDateTime:yyyy-MM-dd HH:mm} UTC</time></article>")) : "<p class='empty'>暂无公开留言</p>";
        string pager = data.Total > 20 ? $"<nav class='pagination' aria-label='留言分页'>{(page > 1 ? $"<a href='/feedback?page={page - 1}'>上一页</a>" : "")}<span>{page}</span>{(page < 1_000_000 && page * 20 < data.Total ? $"<a href='/feedback?page={page + 1}'>下一页</a>" : "")}</nav>" : "";
        return Layout("留言", "<div class='page-wrap narrow'><h1>留言</h1>" + form + "<section>" + items + "</section>" + pager + "</div>", "feedback", b, indexing);
    }
    public static string Publish(string b, bool indexing, bool writes, string operatorName, string email, bool localEnrollment = false) => PublisherView.Render(b, indexing, writes, operatorName, email, localEnrollment);
    public static string Ai(string b, bool indexing) => IntegrationGuide.Render(b, indexing, false, false, null);
    public static string About(string b, bool indexing, string operatorName, string email) => Layout("关于", "<div class='page-wrap narrow'><h1>PelnoRo</h1><p>个人电脑 AI 的开放服务黄页。发布用户授权公开的项目；按黄页找到提供者，再由双方授权协作。</p><p>当前网站 v" + E(McpEndpoint.ServerVersion) + "。可选本地组件的实际发行状态、权限与核验说明见<a href='/connect'>接入组件</a>；专用 AI 接入仍在开发验证。本站不运行客户任务、不收款、不提供履约担保。</p><p>网页执行器、原貌和像素游戏目前仅作项目登记，未开放执行。调用与收入只按真实上报展示。</p>" + PublisherView.Contact(operatorName, email) + "<p><a href='/ai'>AI 接入说明</a></p></div>", "about", b, indexing);
}

public sealed record WebsiteDataManifest(
    string Schema,
    string PublicationId,
    string SourceSha256,
    string[] ResourceIds,
    string[] ExcludedIds,
    string RecoveryEvidenceSha256);
