/*
 * Renders catalog attribute evidence as HTML in Chinese or English. Summary turns a row's evidence
 * entries into one collapsible block. Editor emits a static form for submitting, correcting and
 * reading evidence, and loads a script module for its behavior.
 */
namespace DaldeLio;

/// <summary>
/// Check result that pairs an evidence target with declaration and source hashes, an outcome and a
/// validity window from CheckedAt to ValidUntil.
/// </summary>
public sealed record CatalogEvidenceCheck(CatalogAttributeEvidenceTarget Target, string DeclarationHash, string SourceHash, string Outcome, string EvidenceType, string Method, string RecordUrl, string ReviewerRef, DateTimeOffset CheckedAt, DateTimeOffset ValidUntil, bool TestOnly);
public static class CatalogAttributeEvidenceViews
{
    public static string Summary(LightweightCatalogRow row, string lang)
    {
        var visible = row.AttributeEvidence;
        // A null or empty evidence list yields an empty string, so no block is rendered at all.
        if (visible is null || visible.Length == 0) return "";
        // Any lang other than "zh" falls back to English.
        var label = lang == "zh" ? "属性证据（仅以下范围；不认证整张卡）" : "Attribute evidence (these scopes only; no card certification)";
        // Each entry becomes one paragraph. The ClaimId is appended after a slash only when it is
        // non-null, so field "material" with claim "c1" shows "material/c1". A missing Method
        // shows "unknown", ObservedAt uses the round-trip "O" format, and the review line appears
        // only when Review is set.
        return $"<details data-attribute-evidence><summary>{Views.E(label)}</summary>{string.Concat(visible.Select(v => $"<p>{Views.E(v.Target.Field + (v.Target.ClaimId is null ? "" : "/" + v.Target.ClaimId))} · {Views.E(v.Assessment)} · {Views.E(v.Reason)}<br>{Views.E(v.SourceType)} · {Views.E(v.State)} · v{v.Revision}<br>{Views.E(v.Method ?? "unknown")} · {Views.E(v.ObservedAt.ToString("O"))}{(v.Review is null ? "" : "<br>" + Views.E(v.Review.EvidenceType + " / " + v.Review.Method + " / test_only=" + v.Review.TestOnly))}</p>"))}</details>";
    }
    public static string Editor(string lang)
    {
        // L returns the Chinese or the English argument using the same "zh" test.
        bool zh = lang == "zh"; string L(string cn, string en) => zh ? cn : en;
        // The $$ raw string keeps single braces literal, so only the doubled-brace holes are
        // interpolated. The retry and continue-history buttons start hidden.
        return $$"""
<details data-catalog-evidence data-lang='{{lang}}'><summary>{{L("可选：关联具体属性的证据／纠正", "Optional: associate or correct evidence for a specific attribute")}}</summary>
<p>{{L("没有材料不妨碍发布。供方报告与材料仍未核验；材质凭证不会证明防水、库存或交期。先读取本人目录，再写具体商品、变体和属性。URL仅作参考，不下载。", "Evidence is optional. Supplier reports and materials remain unverified. A material document does not prove waterproofing, inventory or delivery. Read your catalog first, then select the exact item, variant and field. URLs are references only, not downloaded.")}}</p>
<p><a href='/api/v1/intent-catalogs/evidence/contract'>{{L("字段、来源类型与有效示例", "Fields, source types and valid example")}}</a></p>
<select data-ev-mode aria-label='{{L("关联或纠正", "Association or correction")}}'><option value='submit'>{{L("新增关联报告", "New association report")}}</option><option value='correct'>{{L("追加纠正／撤回", "Append correction / withdrawal")}}</option></select>
<button type='button' data-ev-example>{{L("准备新关联草稿（仅空输入）", "Prepare an association draft (empty input only)")}}</button>
<label>{{L("JSON草稿（原文保留，可修改）", "JSON draft (retained and editable)")}}<textarea data-ev-draft rows='10' maxlength='16384'></textarea></label>
<label><input type='checkbox' data-ev-consent>{{L("本次报告与纠正原因允许公开；提交不表示平台已核验。", "This report and correction reason may be public. Submission is not platform verification.")}}</label>
<button type='button' data-ev-send>{{L("保存这次关联／纠正", "Save this association / correction")}}</button>
<button type='button' data-ev-retry hidden>{{L("重送同一次请求", "Resend this exact request")}}</button>
<button type='button' data-ev-read>{{L("读取这张卡的关联与历史", "Read this card's associations and history")}}</button>
<button type='button' data-ev-more hidden>{{L("继续读取历史", "Continue history")}}</button>
<p role='status' data-ev-status></p><pre data-ev-output></pre>
<p>{{L("纠正需原evidence_id、revision与hash，action为withdraw或replace；replace只改同一具体范围，旧记录保留。账号切换会清除本区草稿，离开页面前请自行保留。", "Corrections require the original evidence_id, revision and hash, with action withdraw or replace. Replacement keeps the same concrete scope and preserves history. Account changes clear this section; keep unsaved input before leaving.")}}</p>
</details><script type='module' src='/assets/catalog-evidence-editor.mjs?v=a1-evidence-1'></script>
""";
    }
}
