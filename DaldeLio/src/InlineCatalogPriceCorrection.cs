/*
 * Renders two bilingual HTML pages for catalog groups: a paged list of groups and a paged list of
 * one group's original member rows. It also declares the row record that those members carry. Both
 * pages build every link with the shared Query helper, so filters, page limit and continuation
 * tokens carry over between the groups page, the members page and the ungrouped catalog listing.
 * The finished body and title go to InterfaceShell.Render along with a navigation path.
 */
namespace DaldeLio;
public static class LightweightCatalogGroupViews
{
    private static string E(object value)=>Views.E(value);
    /// <summary>
    /// Always writes the five filter keys in a fixed order, even when a key is absent, in which
    /// case it gets an empty value. It then adds limit, then after (escaped) and snapshot (appended
    /// as given) when they are non-null. Example: color=red, limit 20, after "a b" gives
    /// "color=red&amp;size=&amp;material=&amp;date_from=&amp;date_to=&amp;limit=20&amp;after=a%20b".
    /// </summary>
    private static string Query(Microsoft.AspNetCore.Http.IQueryCollection query,int limit,string? after=null,string? snapshot=null)
    {
        var parts=new[]{"color","size","material","date_from","date_to"}
            .Select(k=>k+"="+Uri.EscapeDataString(query[k].ToString())).ToList();
        parts.Add("limit="+limit);
        if(after!=null)parts.Add("after="+Uri.EscapeDataString(after));
        if(snapshot!=null)parts.Add("snapshot="+snapshot);
        return string.Join('&',parts);
    }
    public static string Groups(LightweightCatalogGroupPage page,Microsoft.AspNetCore.Http.IQueryCollection query,string lang,string origin)
    {
        // Chinese text is chosen only for the exact value "zh"; any other lang gets English, yet
        // lang is still used as the link path prefix.
        var zh=lang=="zh";
        string T(string cn,string en)=>zh?cn:en;
        // The expand link carries the page snapshot but no after token, so a group's members
        // always start from their first entry. The query string is HTML-escaped because it sits
        // inside a single-quoted attribute.
        string row(LightweightCatalogGroup g)=>"<tr><td>"+E(g.Name)+"<br>"+E(g.Kind)+"</td><td>"+g.Total+"</td><td>"+g.DeclaredMatches+"</td><td>"+g.NeedsCheck+"</td><td><a href='/"+lang+"/catalog-groups/"+g.GroupId+"?"+E(Query(query,page.Limit,null,page.Snapshot))+"'>"+T("展开全部原记录","Read all original members")+"</a></td></tr>";
        var rows=string.Concat(page.Items.Select(row));
        // The continue link is relative ("?..."), so it stays on the current path and passes
        // page.Next as the after token. The last link drops both the continuation and the snapshot
        // to restart the ungrouped listing.
        var body="<h1>"+T("重复来源声明分组","Duplicate source declaration groups")+"</h1><p>"+T("这里只折叠已知同主体、同明确来源及引用、完整静态声明一致的记录；不是同款商品或平台认证。报价、库存和证据请逐条展开，不取代表值覆盖其他记录。身份或来源不足、不同供方、同名或同本地SKU均不强行合并。","Only the same known principal, explicit source/reference and equivalent complete static declaration are grouped. This is not product identity or verification. Read each member for its own price, stock and evidence; unknown identities/sources and different suppliers are not merged.")+"</p><p>"+T("符合或待核对的原记录","Matching or unknown original records")+": "+page.TotalLeaves+" · "+T("未知条件","Needs check")+": "+page.NeedsCheck+" · "+T("本页组数","Groups on this page")+": "+page.Items.Length+"</p><p>"+T("全池组总数未计算；使用续页可完整遍历，没有固定商家或商品上限。组数和重复次数不增加独立证据或信誉权重。","A global group total is not precomputed; continuation covers all groups without a fixed supplier/product cutoff. Group and duplicate counts add no independent evidence or reputation weight.")+"</p><table><thead><tr><th>"+T("导航组","Navigation group")+"</th><th>"+T("原记录数","Original rows")+"</th><th>"+T("声明吻合","Declared matches")+"</th><th>"+T("待核对","Needs check")+"</th><th>"+T("读取","Read")+"</th></tr></thead><tbody>"+rows+"</tbody></table>"+(page.Next==null?"":"<p><a href='?"+E(Query(query,page.Limit,page.Next))+"'>"+T("继续读取分组","Continue groups")+"</a></p>")+"<p><a href='/"+lang+"/catalogs?"+E(Query(query,page.Limit))+"'>"+T("不折叠，读取全部原记录","Read all original rows without grouping")+"</a></p>";
        return InterfaceShell.Render(T("目录分组","Catalog groups"),body,"/catalog-groups",origin,false,true);
    }
    public static string Members(LightweightCatalogGroupMembersPage page,Microsoft.AspNetCore.Http.IQueryCollection query,string lang,string origin)
    {
        var zh=lang=="zh";
        string T(string cn,string en)=>zh?cn:en;
        // Each missing variant, offer, price, dynamic state or source URL is shown as "unknown"
        // rather than left blank. Price and dynamic state are serialized with Json.String before
        // escaping. The attribute evidence summary is appended right after the highlighted
        // features.
        string row(LightweightCatalogSearchHit h)=>"<tr><td><a href='/"+lang+"/cards/"+E(h.CardId)+"/catalog?"+E(Query(query,page.Limit))+"'>"+E(h.Row.Name)+"</a><br>"+E(h.SupplierRef)+"<br>"+E(h.CardId)+" · "+E(h.CatalogId)+" · v"+h.CatalogVersion+"</td><td>"+E(h.Row.ItemId)+"<br>"+E(h.Row.VariantId??"unknown")+"<br>"+E(h.Row.OfferId??"unknown")+"</td><td>"+E(h.Row.PriceInfo==null?"unknown":Json.String(h.Row.PriceInfo))+"</td><td>"+E(h.Row.DynamicState==null?"unknown":Json.String(h.Row.DynamicState))+"</td><td>"+E(Json.String(h.Row.HighlightFeatures))+CatalogAttributeEvidenceViews.Summary(h.Row,lang)+"<br>"+E(h.Row.SourceUrl??"unknown")+"<br>"+E(h.SourceVersion)+"</td><td>"+E(h.Row.MatchState)+"<br>"+E(string.Join(", ",h.Row.NeedsCheck))+"</td></tr>";
        var rows=string.Concat(page.Items.Select(row));
        // The continue link passes both Next and the snapshot, so later member pages read the same
        // snapshot. The back link returns to the first groups page.
        var body="<h1>"+T("分组内的原始记录","Original group members")+"</h1><p>"+T("这是导航展开，每条保留自己的供方、价格、单位、来源状态和声明；不表示已核验或已执行，不借用别人的证据。","Navigation expansion preserves each original supplier, price/unit, source state and claims. It does not verify, execute or borrow another member's evidence.")+"</p><p>"+T("总计","Total")+": "+page.Total+" · "+T("待核对","Needs check")+": "+page.NeedsCheck+"</p><table><thead><tr><th>"+T("供方／版本","Supplier / version")+"</th><th>item / variant / offer</th><th>"+T("报价声明","Declared price")+"</th><th>"+T("来源库存／状态","Source stock / state")+"</th><th>"+T("原声明与来源","Original claims / source")+"</th><th>"+T("条件","Conditions")+"</th></tr></thead><tbody>"+rows+"</tbody></table>"+(page.Next==null?"":"<p><a href='?"+E(Query(query,page.Limit,page.Next,page.Snapshot))+"'>"+T("继续读取原记录","Continue members")+"</a></p>")+"<p><a href='/"+lang+"/catalog-groups?"+E(Query(query,page.Limit))+"'>"+T("返回分组","Back to groups")+"</a></p>";
        // The navigation path includes the group id, so each group's members page has its own
        // path.
        return InterfaceShell.Render(T("原始目录记录","Original catalog records"),body,"/catalog-groups/"+page.GroupId,origin,false,true);
    }
}
/// <summary>Source-declared offer without orders, reviews, ratings or trust scores.</summary>
public sealed record LightweightCatalogRow
{
    public string ItemId { get; init; } = "";
    public string Name { get; init; } = "";
    public string Category { get; init; } = "";
    public string? Description { get; init; }
    public string? VariantId { get; init; }
    public string? OfferId { get; init; }
    /// <summary>
    /// The ordinal comparer keeps attribute keys ordered by raw character codes, so iteration order
    /// does not depend on culture.
    /// </summary>
    public SortedDictionary<string,LightweightCatalogAttribute> Attributes { get; init; } = new SortedDictionary<string,LightweightCatalogAttribute>(StringComparer.Ordinal);
    public CatalogPrice? PriceInfo { get; init; }
    public string? SourceUrl { get; init; }
    /// <summary>
    /// New rows start as "needs_check" unless a match state is set on init.
    /// </summary>
    public string MatchState { get; init; } = "needs_check";
    public string[] NeedsCheck { get; init; } = [];
    public LightweightSellerClaimView[] HighlightFeatures { get; init; } = [];
    public CatalogDynamicView? DynamicState { get; init; }
    public CatalogConditionScope[] ConditionScopes { get; init; } = [];
    public int ConditionScopeTotal { get; init; }
    public string? StateContinuation { get; init; }
    /// <summary>
    /// When null, the property is left out of serialized JSON instead of being written as null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public CatalogAttributeEvidenceView[]? AttributeEvidence { get; init; }
}
