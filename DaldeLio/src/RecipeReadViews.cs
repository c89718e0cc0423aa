/*
 * Turns a structured recipe read, its declared contract and its assessment, into an HTML fragment
 * for display. Render opens a section with the anchor and the chain-level cost ceiling, then adds
 * one article per declared step, one paragraph per link, an optional scenario paragraph and a gap
 * list. Last comes the whole record serialized as indented JSON. Every dynamic value goes through
 * the encoding helper, and the label helper turns state codes into display text.
 */
using System.Net;
using System.Text.Json;

namespace DaldeLio;

internal static class RecipeReadViews
{
    /// <summary>
    /// HTML-encodes any value; null turns into the fixed unknown placeholder, but an empty string
    /// stays empty, so a step with no checks renders an empty cell.
    /// </summary>
    private static string E(object? value) => WebUtility.HtmlEncode(value?.ToString() ?? "未知");
    /// <summary>
    /// Builds one definition-list term/value pair, with both sides encoded.
    /// </summary>
    private static string D(string label, object? value) => $"<dt>{E(label)}</dt><dd>{E(value)}</dd>";
    /// <summary>
    /// Maps known state codes to display labels; any unrecognised code is shown verbatim rather
    /// than hidden.
    /// </summary>
    private static string State(string value) => value switch
    {
        "interface_compatible" => "按声明接口兼容（未执行）",
        "incompatible" => "存在明确冲突",
        "unknown" => "未知，仍缺条件",
        "compatible" => "按声明兼容",
        "scenario_tested" => "场景执行验证",
        "synthetic_consistent" => "仅合成回执一致",
        "unverified" => "场景未核实",
        "proposed" => "仅提出连接",
        _ => value
    };
    public static string Render(RecipeRead? read)
    {
        // A missing read yields a fixed notice instead of an exception, so callers can pass null
        // for versions without a recipe.
        if (read == null) return "<p>结构化配方尚未提供或不适用于本版本；旧用法文字保留，连接与执行结果未知。</p>";
        var s = read.Contract;
        var a = read.Assessment;
        // The cost ceiling is formatted only when present, for example 1500 with currency CNY
        // becomes "1500 CNY"; otherwise null reaches D and shows the placeholder.
        var body = $"<section data-recipe-state='{E(a.State)}'><h5>结构化配方与步骤连接</h5><p>{E(State(a.State))}。只核对公开声明；本站未执行此任务，不据接口兼容推断任务成功。</p><dl>" + D("配方固定引用", $"{s.Anchor.CardId}@{s.Anchor.CardVersion}/{s.Anchor.ProfileId}/{s.Anchor.RecipeId}@{s.Anchor.RecipeRevision}") + D("整链声明费用上限（货币最小单位）", a.DeclaredMaximumCostMinor is { } maxCost ? $"{maxCost} {a.Currency}" : null) + "</dl>";
        foreach (var st in s.Steps)
        {
            var i = st.Invocation; var r = st.Reference;
            // Ids are URL-escaped here, and the finished URL is HTML-encoded again when placed in
            // the href attribute.
            var cardUrl = "/capabilities/" + Uri.EscapeDataString(r.CardId) + "?version=" + r.CardVersion + "&profile_id=" + Uri.EscapeDataString(r.ProfileId);
            body += "<article><h6>步骤 " + E(st.StepId) + "</h6><p><a href='" + E(cardUrl) + "'>固定名片与调用方式</a> · " + E(r.ComponentVersion) + " · " + E(r.RecipeId) + " 修订 " + E(r.RecipeRevision) + "</p><dl>"
                + D("调用方式 / 方法", (i.Mode ?? "未知") + " / " + (i.Method ?? "未知或不适用"))
                + D("公开入口", i.Entry)
                + D("调用方工具", i.CallerTools == null ? null : string.Join(", ", i.CallerTools))
                + D("需要安装", i.InstallationRequired)
                + D("认证", i.Authentication)
                + D("可用地区", i.Regions == null ? null : string.Join(", ", i.Regions))
                + D("执行位置 / 接收方", (i.ExecutionLocation ?? "未知") + " / " + (i.Recipient ?? "未知"))
                + D("上传 / 留存", (i.UploadRequired?.ToString() ?? "未知") + " / " + (i.RetainsData?.ToString() ?? "未知"))
                + D("声明费用", i.Cost.MaximumMinor is { } maximumMinor ? $"{maximumMinor} {i.Cost.Currency ?? "未知币种"} / {i.Cost.Basis ?? "未知计费范围"}" : null)
                + D("输入格式 / 语义 / 大小", $"{st.Input.Format ?? "未知"} / {st.Input.Semantics ?? "未知"} / {st.Input.MaximumBytes?.ToString() ?? "未知"} bytes")
                + D("输出格式 / 语义 / 大小", $"{st.Output.Format ?? "未知"} / {st.Output.Semantics ?? "未知"} / {st.Output.MaximumBytes?.ToString() ?? "未知"} bytes")
                + D("输出取回", (st.Retrieval.Mode ?? "未知") + " / " + (st.Retrieval.Locator ?? "未知"))
                + D("成功检查（尚未执行）", string.Join("; ", st.SuccessChecks.Select(c => c.Kind + "=" + (c.Expected ?? "未知"))))
                + D("失败备选（尚未采用）", string.Join("; ", st.Alternatives.Select(c => c.Mode + ":" + c.ReasonCode)))
                + D("同版本证据", string.Join(", ", st.EvidenceRefs))
                + "</dl></article>";
        }
        // Each link shows its declared, interface and verification states through the same label
        // mapping.
        foreach (var l in a.Links) body += $"<p>{E(l.From)} → {E(l.To)}：声明 {E(State(l.DeclaredState))}；接口 {E(State(l.Compatibility))}；验证 {E(State(l.Verification))}。</p>";
        // The scenario paragraph is added only when a scenario record exists; its state and scope
        // codes pick fixed sentences, with unmatched codes falling to the unknown wording.
        if (a.Scenario is { } sc)
        {
            body += $"<p data-scenario-scope='{E(sc.Scope)}'>场景记录：{E(sc.State == "scenario_tested" ? "精确场景回执已由受信适配器核验" : sc.State == "synthetic_consistent" ? "仅合成记录一致，未证明真实执行" : "尚无适用的受信执行核验依据")}；{E(sc.Scope == "synthetic_fixture" ? "合成测试，不是真实能力执行" : sc.Scope == "public_execution" ? "公开执行回执，仅适用于所列场景" : "来源与执行状态未知")}。环境：{E(sc.Environment == null ? null : RecipeScenarioContract.EnvironmentLabel(sc.Environment))}。原因：{E(string.Join(", ", sc.Reasons))}。验证器不运行外部能力，回执不授予权限。</p>";
        }
        // The gap list is omitted entirely when there are no gaps.
        if (a.Gaps.Length != 0) body += "<h6>仍缺条件或存在冲突（没有入队）</h6><ul>" + string.Join("", a.Gaps.Select(g => $"<li>{E(g.Path)}：{E(g.Code)} · {E(State(g.State))}</li>")) + "</ul>";
        // Copies the shared serializer options so that indentation does not change them for other
        // callers.
        return body + "<details><summary>完整结构、字段、单位、编码、版本、场景策略与备选引用</summary><pre>" + E(JsonSerializer.Serialize(read, new JsonSerializerOptions(Json.Options) { WriteIndented = true })) + "</pre></details></section>";
    }
}
