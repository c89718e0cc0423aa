/*
 * Builds two pages for one capability card's catalog. Public renders a filtered page of catalog
 * rows as an HTML table with declared attributes, price, the source's dynamic report and the match
 * state. Editor is a static form shell whose data- attributes are hooks for the linked browser
 * modules, which handle loading cards, checking and saving. Both choose Chinese text when lang is
 * "zh" and English otherwise, and both wrap their body with InterfaceShell.Render.
 */
namespace DaldeLio;

public static class LightweightCatalogViews
{
    private static string E(object? value)=>Views.E(value);

    public static string Public(LightweightCatalogPage page, Microsoft.AspNetCore.Http.IQueryCollection query, string lang, string origin)
    {
        var zh=lang=="zh";string L(string cn,string en)=>zh?cn:en;
        // A row without a dynamic state gets a hint to check the date conditions instead of a
        // blank cell. Missing quantity and dates are shown as "unknown".
        string DynamicCell(LightweightCatalogRow row)
        {
            var state=row.DynamicState;
            if(state is null)return L("未知；请核对日期条件","Unknown; check date conditions");
            // Timestamps use the round-trip "O" format, so the offset and fractional seconds
            // appear exactly as stored.
            return E(state.State+" · "+state.Availability+" · "+(state.Quantity?.ToString()??"unknown")+" "+state.Unit)+"<br>"+E(state.DateFrom??"unknown")+" — "+E(state.DateTo??"unknown")+"<br>"+L("来源读取","Received")+": "+E(state.ReceivedAt.ToString("O"))+"<br>"+L("有效至","Valid until")+": "+E(state.ValidUntil.ToString("O"));
        }
        // A source continuation link is added under the dynamic cell only when the row carries
        // StateContinuation. The link target is HTML-escaped like every other value.
        var rows=string.Concat(page.Items.Select(r=>"<tr><td>"+E(r.Name)+"<br>"+E(r.ItemId)+"</td><td>"+E(r.VariantId??"unknown")+"</td><td>"+E(r.OfferId??"unknown")+"</td><td>"+E(Json.String(r.Attributes))+CatalogAttributeEvidenceViews.Summary(r,lang)+"</td><td>"+E(r.PriceInfo==null?"unknown":Json.String(r.PriceInfo))+"</td><td>"+DynamicCell(r)+(r.StateContinuation==null?"":"<br><a href='"+E(r.StateContinuation)+"'>"+L("来源条件与续读","Source conditions / continuation")+"</a>")+"</td><td>"+E(r.MatchState)+"<br>"+E(string.Join(", ",r.NeedsCheck))+"</td></tr>"));
        // All five inputs here are plain text fields capped at 80 characters, date_from and
        // date_to included, unlike the date inputs on the search page.
        string Field(string k)=>"<label>"+E(k)+" <input name='"+k+"' value='"+E(query[k].ToString())+"' maxlength='80'></label>";
        var fields=new[]{"color","size","material","date_from","date_to"};
        var filters=string.Concat(fields.Select(Field));
        var continuation="";
        // The continuation link exists only when the page has a Next cursor. It repeats every
        // filter (empty ones as "key="), the current limit and the cursor as after.
        if(page.Next is string next)
        {
            var filterQuery=string.Join('&',fields.Select(k=>k+"="+Uri.EscapeDataString(query[k].ToString())));
            continuation="<a href='?"+E(filterQuery+"&limit="+page.Limit.ToString()+"&after="+Uri.EscapeDataString(next))+"'>"+L("继续读取","Continue")+"</a>";
        }
        // The header line identifies the card, catalog, catalog version, source version and
        // coverage state. The external ContinueUrl link is shown only when present and opens with
        // rel noreferrer noopener.
        var body="<h1>"+L("具体商品与供给目录","Items and offers")+"</h1><p>"+L("这是供方公开声明。条件吻合不代表已核验、库存可用或已执行；缺项保留待核对。","These are supplier declarations, not verification, live stock or execution. Missing facts remain unknown.")+"</p><p><a href='/"+lang+"/catalogs'>"+L("跨公开目录查找","Search public catalogs")+"</a></p><p>"+E(page.CardId)+" · "+E(page.CatalogId)+" · "+L("目录版本","Catalog version")+" "+page.CatalogVersion.ToString()+" · "+E(page.SourceVersion)+" · "+E(page.CoverageState)+"</p><form method='get'>"+filters+"<button>"+L("查找具体子项","Find items")+"</button></form><p>"+L("符合或待核对","Matching or needs check")+": "+page.Total.ToString()+"</p><table><thead><tr><th>"+L("名称／商品ID","Name / item ID")+"</th><th>variant_id</th><th>offer_id</th><th>"+L("属性声明","Declared attributes")+"</th><th>"+L("报价声明","Declared price")+"</th><th>"+L("来源动态报告（非预订）","Source reports (not reservations)")+"</th><th>"+L("匹配状态","Match state")+"</th></tr></thead><tbody>"+rows+"</tbody></table>"+continuation+(page.ContinueUrl==null?"":"<p><a rel='noreferrer noopener' href='"+E(page.ContinueUrl)+"'>"+L("按覆盖范围继续查看来源","Continue at the source within its coverage")+"</a></p>")+"<p><a href='/api/v1/cards/"+E(page.CardId)+"/catalog'>JSON</a> · <a href='/api/v1/cards/"+E(page.CardId)+"/catalog/evidence'>"+L("属性关联及纠正历史","Attribute association and correction history")+"</a></p>";
        return InterfaceShell.Render(L("供给目录","Supply catalog"),body,"/catalog",origin,false,true);
    }
    /// <summary>
    /// Produces the same markup on every call for a given lang. All behaviour lives in the linked
    /// scripts, which find controls by their data- attributes, so renaming an attribute here breaks
    /// them.
    /// </summary>
    public static string Editor(string lang,string origin)
    {
        var zh=lang=="zh";string L(string cn,string en)=>zh?cn:en;
        // A raw interpolated string. Only the braces around L(...), lang and the two component
        // calls are substituted, so single-quoted attributes need no escaping.
        var body=$"""
<link rel='stylesheet' href='/assets/lightweight-catalog.css?v=a1-catalog-1'>
<section data-lightweight-catalog data-lang='{lang}'>
<h1>{L("给本人能力卡添加目录","Attach a catalog to your capability card")}</h1>
<p>{L("不调用AI、不执行商品程序。先选择本人能力卡，再检查目录；原文在本页保留。支持JSON、普通CSV和.xlsx；先在本机选列预览，再确认允许的同步范围。","No model or tool execution. Choose your capability card, then check its catalog. Your input stays in this page. JSON, ordinary CSV and .xlsx are supported. Preview selected columns locally, then confirm the permitted sync scope.")}</p>
<p><a href='/{lang}/space?tab=cards'>{L("原邮箱登录／本人名片","Existing email login / my cards")}</a></p>
<p><a href='/assets/catalog-document-example.json'>{L("下载有效JSON样例（合成资料）","Download a valid JSON example (synthetic)")}</a> · <a href='/api/v1/intent-catalogs/contract'>{L("公开契约与当前支持范围","Public contract and current support")}</a></p>
<button type='button' data-load>{L("读取本人能力卡","Read my capability cards")}</button>
<select data-cards aria-label='{L("本人能力卡","My capability cards")}'></select>
<button type='button' data-read>{L("读取这张卡的目录","Read this card's catalog")}</button>
{CatalogSourceMappingViews.Component(lang)}
{CatalogAttributeEvidenceViews.Editor(lang)}
<details><summary>{L("高级：直接使用目录JSON","Advanced: use catalog JSON directly")}</summary>
<label>{L("选择目录JSON文件（仅本页读取）","Choose a catalog JSON file (read only in this page)")}<input type='file' accept='.json,application/json' data-file></label>
<label>{L("目录内容（先检查，可修改）","Catalog contents (check first, editable)")}<textarea data-document rows='14' maxlength='1048576'></textarea></label>
<details data-retained-panel hidden><summary>{L("上一次替换前的原文（仅本页，未自动保存）","Input before the last replacement (page only, not automatically saved)")}</summary><textarea data-retained rows='8' readonly></textarea></details>
<button type='button' data-check>{L("免费检查目录","Check catalog for free")}</button>
<pre data-preview></pre>
<label><input type='checkbox' data-public>{L("我确认当前完整目录允许公开；未勾选则仅本人保存并停止旧目录公开，不影响卡片正文。","I approve this complete catalog for public reading. Unchecked saves it privately and withdraws the old catalog, without changing the card body.")}</label>
<button type='button' data-save>{L("保存这次目录","Save this catalog")}</button>
<button type='button' data-retry hidden>{L("重送同一次保存","Resend this exact save")}</button>
<p role='status' data-status></p><a data-public-link hidden>{L("查看公开文字目录","Read the public text catalog")}</a>
<p>{L("自填卖点仍是供方陈述，不能填写平台认证。价格必须明确币种和单位；未知不填零。离开或刷新前请自行保留未保存原文。","Highlights remain supplier claims, not platform certification. Known prices require currency and unit; unknown is not zero. Keep a copy of unsaved input before leaving or refreshing.")}</p>
</details><script type='module' src='/assets/lightweight-catalog.mjs?v=v22-ui-complete-20261116'></script>
<script type='module' src='/assets/catalog-source-editor.mjs?v=v22-ui-complete-20261116'></script></section>
""";
        // The editor page is rendered under the "/catalog-editor" path with the same trailing
        // flags as the public catalog page.
        return InterfaceShell.Render(L("本人供给目录","My supply catalog"),body,"/catalog-editor",origin,false,true);
    }
}
