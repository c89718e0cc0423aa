/*
 * Renders the public HTML page for a declared capability or need card from its JSON body, in the
 * current human language. Capability reads the nested intent_card and uses card_type to choose
 * between need and capability wording. It builds the page from shared helpers: M for single
 * labelled values, Arr for lists and Status for state-tagged conditions. Each value passes through
 * Str and E before it enters the markup, and the site layout wraps the result.
 */
using System.Net; using System.Text; using System.Text.Json.Nodes;
namespace DaldeLio;

public static class IntentPublicViews
{
    public static string Capability(string origin, JsonObject body, bool indexing)
    {
        // A body whose intent_card is missing or not an object is rejected with a 409 fault rather
        // than rendered as an empty page.
        if (body["intent_card"] is not JsonObject card) throw new ApiFault(409,"intent_body_invalid","The declared card body is unavailable.");
        var isNeed = card["card_type"]?.GetValue<string>()=="need";
        var sid=Str(body["service_id"]); var ver=Str(body["version"]);
        // Both links below reuse this query. A need card at version 3 yields
        // ?card_type=need&amp;version=3. The ampersand is entity-encoded because the string is
        // placed inside an href attribute.
        var context = isNeed ? "?card_type=need&amp;version="+Uri.EscapeDataString(ver) : "?version="+Uri.EscapeDataString(ver);
        var b="<section class='page-wrap narrow'><h2>"+E(Str(card["title"]))+"</h2><p class='page-lead'>"+E(isNeed?Text("主体本人公开的需求声明；未证明已满足。","Principal's public need declaration; fulfillment not verified."):Text("主体本人声明；能力未实测。","Principal's own declaration; capability not tested."))+"</p><p>"+E(Str(card["description"]))+"</p>";
        // Synthetic fixture data gets a visible note that marks it as test material.
        if(Str(body["data_origin"])=="synthetic_fixture") b+="<p role='note'>"+E(Text("这是隔离测试资料，不是真实用户或供方。","This is isolated test material, not a real user or provider."))+"</p>";
        b+="<dl>"+M(Text("固定编号","Stable ID"),body["service_id"])+M(Text("固定版本","Fixed version"),body["version"])+M(Text("主体引用","Principal reference"),card["principal_ref"])+M(Text("更新时间","Updated"),card["updated_at"])+"</dl>";
        b+=Arr(Text("分类","Categories"),"category")+(isNeed?Arr(Text("期望结果","Desired outcomes"),"desired_outcomes"):Arr(Text("声明能力","Declared capabilities"),"capabilities"))+Arr(Text("输入","Inputs"),"inputs",true)+Arr(Text("输出","Outputs"),"outputs",true)+Arr(Text("硬条件","Hard conditions"),"hard_constraints",true)+Arr(Text("可协商条件","Flexible conditions"),"flexible_conditions",true);
        b+="<dl>";foreach(var(k,label)in new[]{("location_or_service_region",Text("地区或服务范围","Location or service region")),("availability",Text("可用性","Availability")),("price_or_budget",Text("价格或预算","Price or budget")),("contact_policy",Text("联系说明","Contact policy"))})b+="<dt>"+E(label)+"</dt><dd>"+Status(card[k])+"</dd>";
        b+=M(Text("本人选择的接洽方式","Chosen inquiry policy"),card["inquiry_policy"])+"</dl><p>"+E(Text("接洽偏好不代表信箱或自动代理已经启用；本站不执行服务、不收款或担保。","An inquiry preference does not mean a mailbox or agent is enabled. PELNORO does not execute the service, collect payment or guarantee performance."))+"</p>";
        b+=Arr(Text("本人引用的证据（不表示已核验）","Owner-referenced evidence (not verified)"),"evidence_refs");
        b+="<p><a href='" + (isNeed ? "/api/services/" : "/api/v1/capabilities/") + Uri.EscapeDataString(sid)+context+"'>"+E(Text("同版本 JSON","Same-version JSON"))+"</a> · <a href='" + (isNeed ? "/services/" : "/capabilities/") + Uri.EscapeDataString(sid)+context+"'>"+E(Text("固定版本链接","Fixed-version link"))+"</a></p></section>";
        b += ContentReviewViews.ContextLink("/capabilities/" + sid + "?version=" + ver);
        return Views.Layout(Str(card["title"]),b,"capabilities",origin,indexing,true);

        // This local helper reads card directly. A missing or non-array field renders a
        // not-supplied note. With conditions set, each item shows its key and Status; otherwise it
        // shows the item's text.
        string Arr(string label,string field,bool conditions=false){var items=card[field] is JsonArray arr?string.Join("",arr.Select(v=>"<li>"+(conditions?E(Str(v?["key"]))+" · "+Status(v):E(Str(v)))+"</li>")):"";
            return "<section><h3>"+E(label)+"</h3>"+(items==""?"<p>"+E(Text("未填写，不推断为支持或不支持。","Not supplied; no support or conflict is inferred."))+"</p>":"<ul>"+items+"</ul>")+"</section>";}
    }
    internal static string Text(string zh,string en)=>HumanLanguage.Text(zh,en);
    /// <summary>
    /// String values come back unquoted. Numbers and objects become their JSON text, and null
    /// becomes empty.
    /// </summary>
    internal static string Str(JsonNode? v){if(v is JsonValue jv && jv.TryGetValue<string>(out var s))return s??"";return v?.ToJsonString()??"";}
    internal static string E(object v)=>Views.E(v);
    internal static string M(string label,JsonNode? v)=>"<dt>"+E(label)+"</dt><dd>"+E(Str(v).Length>0?Str(v):Text("未填写","Not supplied"))+"</dd>";
    /// <summary>
    /// A missing or unrecognised state shows as Unknown. The value is appended only for the known
    /// state, and the note whenever it is non-empty.
    /// </summary>
    internal static string Status(JsonNode? n){var s=Str(n?["state"]);var word=s switch{"known"=>Text("声明已知","Declared known"),"not_applicable"=>Text("不适用","Not applicable"),"not_supported"=>Text("明确不支持","Not supported"),_=>Text("未知","Unknown")};return E(word)+(s=="known"?" · "+E(Str(n?["value"])):"")+(Str(n?["note"]).Length>0?" · "+E(Str(n?["note"])):"");}
}
