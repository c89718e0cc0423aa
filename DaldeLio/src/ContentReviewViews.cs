/*
 * Builds the HTML for content reports and review requests. ContextLink turns a public capability
 * or bundle path into a link to the review page, keeping only a positive version. Render produces
 * that page: a report form, an author appeal form with the account sign-in component, and status
 * regions. Both methods pick Chinese or English text through HumanLanguage.
 */
using System.Net;

namespace DaldeLio;

internal static class ContentReviewViews
{
    /// <summary>
    /// Returns an empty string, not a link, unless the path has exactly two segments: capabilities
    /// or bundles, then an id that matches Rules.IdRegex.
    /// </summary>
    internal static string ContextLink(string path)
    {
        // Prefixing a fixed absolute origin lets Uri split a relative path and its query; only
        // AbsolutePath and Query are read afterwards.
        if (!Uri.TryCreate("http://local.invalid" + path, UriKind.Absolute, out var uri)) return "";
        // Empty entries are dropped, so "/bundles/x/" and "//bundles/x" both give two segments.
        var parts = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2 || parts[0] is not ("capabilities" or "bundles") || !Rules.IdRegex().IsMatch(parts[1])) return "";
        // For example, "/capabilities/abc" gives kind "card" and "/bundles/abc" gives kind
        // "bundle".
        var kind = parts[0] == "bundles" ? "bundle" : "card";
        var values = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(uri.Query);
        // The query's version becomes the review page's revision only when it parses as an int
        // above zero: "?version=3" gives "?revision=3", while "version=0" or "version=x" gives no
        // qualifier.
        var qualifier = values.TryGetValue("version", out var value) && int.TryParse(value, out var version) && version > 0 ? "?revision=" + version : "";
        // The target path goes through HumanLanguage.Path before it is written into the
        // single-quoted href.
        return "<p><a href='" + HumanLanguage.Path("/content-review/" + kind + "/" + parts[1] + qualifier) + "'>" + HumanLanguage.Text("举报具体内容／请求复核", "Report specific content / request review") + "</a></p>";
    }

    /// <summary>
    /// The kind and id are HTML-encoded into data attributes. The nullable revision is written raw,
    /// so a null revision leaves data-revision empty. The script reads these attributes to load the
    /// object and to submit the forms.
    /// </summary>
    internal static string Render(string kind, string id, int? revision, string origin)
    {
        // L selects the Chinese or English string for the current language.
        string L(string zh, string en) => HumanLanguage.Text(zh, en);
        string E(string value) => WebUtility.HtmlEncode(value);
        // The raw string is doubly interpolated, so only {{...}} holes are substituted and single
        // braces stay literal. The report evidence is limited to 4–1000 characters and the appeal
        // explanation to 4–2000.
        var body = $$"""
        <article data-content-review data-kind='{{E(kind)}}' data-id='{{E(id)}}' data-revision='{{revision}}' data-language='{{HumanLanguage.Code}}'>
         <h1>{{L("内容举报与复核", "Content reports and review")}}</h1>
         <p>{{L("举报需指出这份公开内容中的具体文字。数量不会直接决定下架，举报者资料和补充说明不会公开。", "Reports need specific text from this public content. Counts do not decide removal; reporter details and context stay private.")}}</p>
         <p data-content-status role='status'>{{L("正在读取当前对象。", "Reading the current object.")}}</p>
         <form data-content-report><label>{{L("类别", "Category")}}<select name='category'><option value='severe_abuse'>{{L("严重侵害", "Severe abuse")}}</option><option value='sexual_distribution'>{{L("色情分发或招揽", "Sexual distribution or solicitation")}}</option><option value='gambling_business'>{{L("真钱赌博业务", "Real-money gambling business")}}</option><option value='criminal_facilitation'>{{L("现实犯罪协助", "Real criminal facilitation")}}</option><option value='other_content'>{{L("其他内容问题", "Other content issue")}}</option></select></label>
          <label>{{L("复制相关公开文字（4—1000字，不填私人证据）", "Relevant public text (4–1000 characters; no private evidence)")}}<textarea name='evidence' minlength='4' maxlength='1000' required></textarea></label><button type='submit'>{{L("提交具体举报", "Report specific content")}}</button></form>
         <details><summary>{{L("作者申诉或补充语境请求复核", "Author appeal or request a context review")}}</summary>
          <p>{{L("先用已有邮箱登录。系统会核对原有归属；匿名旧投稿可请求复核，但不会因此取得编辑或删除权。自称小说或研究不能豁免实际禁止业务。", "Sign in with your existing email. Existing ownership is checked; an unverified contributor can request review, without edit or delete rights. A fiction or research claim does not exempt prohibited business.")}}</p>
          {{IntentAccountViews.Component()}}
          <form data-content-appeal><label>{{L("必要语境", "Context")}}<select name='context'><option value='creation'>{{L("创作", "Creation")}}</option><option value='research'>{{L("研究", "Research")}}</option><option value='medical'>{{L("医学", "Medical")}}</option><option value='legal'>{{L("法律", "Legal")}}</option><option value='defensive_security'>{{L("防御安全", "Defensive security")}}</option><option value='ordinary_purpose'>{{L("普通用途", "Ordinary purpose")}}</option></select></label><label>{{L("补充说明（不要填密码、私人文件或联系方式）", "Explanation (no passwords, private files or contact details)")}}<textarea name='explanation' minlength='4' maxlength='2000' required></textarea></label><button type='submit'>{{L("请求一次复核", "Request a review")}}</button></form>
         </details><p data-content-result role='status' aria-live='polite'></p>
        </article><script type='module' src='/assets/content-review.mjs?v=v22-ui-complete-20261116'></script>
        """;
        // The same localized heading is passed as the page title for the shared layout.
        return Views.Layout(L("内容举报与复核", "Content reports and review"), body, "/space", origin, false);
    }
}
