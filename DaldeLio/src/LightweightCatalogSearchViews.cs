/*
 * Renders the public HTML page for a search across public catalogs, in Chinese when lang is "zh"
 * and in English otherwise. The five filter values are echoed back into the form and into every
 * outgoing link, so the card catalog, grouping, continuation and JSON views reuse the same
 * conditions. Each hit row shows its supplier, card and catalog version, ids, declared attributes,
 * price, source state and match result. Missing values are written as "unknown".
 */
namespace DaldeLio;

public static class LightweightCatalogSearchViews
{
    public static string Public(LightweightCatalogSearchPage page,Microsoft.AspNetCore.Http.IQueryCollection query,string lang,string origin)
    {
        var zh=lang=="zh";string L(string cn,string en)=>zh?cn:en;
        string [] fields=["color","size","material","date_from","date_to"];
        // Chinese mode translates the five known keys. Any other key, and every key in English
        // mode, is shown as the raw name.
        string Label(string k)=>zh?k switch{"color"=>"颜色","size"=>"尺码","material"=>"材质","date_from"=>"开始日期","date_to"=>"结束日期",_=>k}:k;
        // Every filter is always emitted, even when empty (as "color="), followed by limit. The
        // after cursor is appended only when next is true, which callers pass only once page.Next
        // is known to be non-null.
        string Filters(bool next)=>string.Join('&',fields.Select(k=>k+"="+Uri.EscapeDataString(query[k].ToString())))+"&limit="+page.Limit.ToString()+(next?"&after="+Uri.EscapeDataString(page.Next!):"");
        // Keys starting with "date_" get a date input and the rest get text. Values are capped at
        // 200 characters, matching the query's length limit.
        string Field(string k)=>"<label>"+Views.E(Label(k))+" <input name='"+k+"' type='"+(k.StartsWith("date_",StringComparison.Ordinal)?"date":"text")+"' value='"+Views.E(query[k].ToString())+"' maxlength='200'></label>";
        string Row(LightweightCatalogSearchHit h)
        {
            var r=h.Row;
            // The card link carries the current filters, so the per-card catalog opens already
            // filtered. The query string is URL-escaped per value and then HTML-escaped as a whole
            // for the attribute.
            return "<tr><td><a href='/"+lang+"/cards/"+Views.E(h.CardId)+"/catalog?"+Views.E(Filters(false))+"'>"+Views.E(r.Name)+"</a><br>"+Views.E(h.SupplierRef)+"<br>"+Views.E(h.CardId)+" · "+Views.E(h.CatalogId)+" · v"+h.CatalogVersion.ToString()+"</td><td>"+Views.E(r.ItemId)+"<br>"+Views.E(r.VariantId??"unknown")+"<br>"+Views.E(r.OfferId??"unknown")+"</td><td>"+Views.E(Json.String(r.Attributes))+CatalogAttributeEvidenceViews.Summary(r,lang)+"</td><td>"+Views.E(r.PriceInfo==null?"unknown":Json.String(r.PriceInfo))+"</td><td>"+Views.E(r.DynamicState==null?"unknown":Json.String(r.DynamicState))+"</td><td>"+Views.E(r.MatchState)+"<br>"+Views.E(string.Join(", ",r.NeedsCheck))+"</td></tr>";
        }
        var fieldHtml=string.Concat(fields.Select(Field));
        var rows=string.Concat(page.Items.Select(Row));
        // The continuation link appears only when page.Next is set. Its relative "?" href keeps
        // the current path and replaces only the query.
        var body="<h1>"+L("跨公开目录查找具体子项","Search items across public catalogs")+"</h1><p>"+L("供方声明不代表平台核验、预订或执行。同名或同SKU的不同供方分别保留；未知不当作不符合。","Supplier declarations do not verify, reserve or execute anything. Sellers with the same name or local SKU remain separate; unknown is not a mismatch.")+"</p><p><a href='/"+lang+"/catalog-groups?"+Views.E(Filters(false))+"'>"+L("折叠重复来源声明","Group duplicate source declarations")+"</a></p><form method='get'>"+fieldHtml+"<button>"+L("查找","Search")+"</button></form><p>"+L("公开目录","Public catalogs")+": "+page.PublicCatalogs.ToString()+" · "+L("有相关结果的目录","Catalogs with results")+": "+page.MatchedCatalogs.ToString()+" · "+L("声明吻合","Declared matches")+": "+page.DeclaredMatches.ToString()+" · "+L("待核对","Needs check")+": "+page.NeedsCheck.ToString()+" · "+L("合计","Total")+": "+page.Total.ToString()+"</p><p>"+L("尚无公开目录的合格能力卡","Eligible cards without a public catalog")+": "+page.UnindexedPublicCards.ToString()+L("；这些卡未被判为不符合。此处只覆盖当前公开索引，可继续查阅能力卡。","; these cards were not judged mismatches. This view covers the current public index; capability cards remain separately readable.")+" <a href='/api/services'>"+L("读取能力卡","Read capability cards")+"</a></p><table><thead><tr><th>"+L("供方与目录","Supplier and catalog")+"</th><th>item / variant / offer</th><th>"+L("属性声明","Declared attributes")+"</th><th>"+L("报价声明","Declared price")+"</th><th>"+L("来源状态（非预订）","Source state (not reservations)")+"</th><th>"+L("结果","Result")+"</th></tr></thead><tbody>"+rows+"</tbody></table>"+(page.Next==null?"":"<p><a href='?"+Views.E(Filters(true))+"'>"+L("继续读取","Continue")+"</a></p>")+"<p><a href='/api/v1/intent-catalogs/search?"+Views.E(Filters(false))+"'>JSON</a></p>";
        return InterfaceShell.Render(L("公开目录查询","Public catalog search"),body,"/catalogs",origin,false,true);
    }
}
