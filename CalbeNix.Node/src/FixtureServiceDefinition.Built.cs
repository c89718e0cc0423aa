/*
 * Defines the free table-transform fixture: a parameter check, builders for its quote terms,
 * protection descriptor and verification policy, and a validator that rejects terms not matching
 * that fixed shape. CreateTerms prices the quote at zero with one free payment option and embeds
 * CreatePolicy's single required "table.csv.v1" check. ValidateReportTerms takes the service id,
 * action and checker id as arguments, and ValidateExecutionTerms binds them to this fixture's
 * values. Rejections throw a 422 NodeFault.
 */
using System.Linq;
using System.Text.Json;

namespace CalbeNix.Node;

public static class FixtureServiceDefinition
{
    public const string ServiceId = "fixture.table.csv.v1";
    public const string ServiceVersion = "1";
    public const string Action = "transform";

    /// <summary>
    /// Null parameters fail the pattern. Columns are measured in runes (Unicode scalar values), not
    /// UTF-16 chars. Duplicates are compared ordinally, so ["a","A"] passes and ["a","a"] fails.
    /// </summary>
    public static bool SupportsParameters(TransformParameters? parameters) =>
        parameters is { FormulaPolicy: "reject" } && parameters.Columns is { Length: >= 1 and <= 50 }
        && !parameters.Columns.Any(x => x is null || x.EnumerateRunes().Count() is < 1 or > 128)
        && parameters.Columns.Distinct(StringComparer.Ordinal).Count() == parameters.Columns.Length;

    /// <summary>
    /// Columns are cloned so later changes to the request array do not alter the terms. The formula
    /// policy is forced to "reject", the total is zero in the cap's currency, and the terms expire
    /// five minutes after clock.
    /// </summary>
    public static QuoteTerms CreateTerms(string id, ObjectMetadata input, QuoteRequest request, string ownerId, string nodeId, string buyerId, DateTimeOffset clock) =>
        new("1.1", id, ServiceId, ServiceVersion, ownerId, nodeId, buyerId, Action, input.ObjectId, input.Sha256,
            new TransformParameters((string[])request.Parameters.Columns.Clone(), "reject"), 1, new NodeMoney(request.RequestedCap.Currency, 0),
            request.RequestedCap, ["受控工具的免费测试；只有机主已启用的固定执行配置才自动派发。"], ["真实付款、商业履约与买方最终验收。"],
            NodeContract.Timestamp(clock), NodeContract.Timestamp(clock.AddMinutes(5)), 60, null, CreatePolicy(),
            [new PaymentOption("free", "free", "not_applicable", NoProtection())],
            "未派发任务可以停止；不把取消说成现实副作用的倒转。");

    public static ProtectionDescriptor NoProtection() =>
        new("none_disclosed", null, null, "免费受控测试，不提供付款或交易担保。", false);

    /// <summary>
    /// The check options hold exactly two string entries, which is the shape ValidateReportTerms
    /// requires of Checks[0].Options.
    /// </summary>
    public static VerificationPolicy CreatePolicy() => new(
        ServiceId, 1, "deterministic_task",
        "按接受时约定核对表头、行数及字符串值；提供方检查不等于买方确认。",
        [new VerificationCheck("table-content", true, "table.csv.v1", "1",
            JsonSerializer.SerializeToElement(new Dictionary<string, string> { ["encoding"] = "utf-8", ["formula_policy"] = "reject" }))],
        "buyer_authorized_program", 3600, "hold_for_resolution", null, ["report_only"]);

    public static void ValidateExecutionTerms(QuoteTerms terms) => ValidateReportTerms(terms, ServiceId, Action, "table.csv.v1");

    internal static void ValidateReportTerms(QuoteTerms terms, string serviceId, string action, string checkerId)
    {
        // Payment passes only with a zero total and exactly one option whose id is "free", or with
        // simulation terms. The policy must have revision 1, exactly one "report_only" effect and
        // exactly one required check at version "1", with matching policy and checker ids.
        if (terms.ServiceId != serviceId || terms.ServiceVersion != ServiceVersion || terms.Action != action
            || (!(terms.QuotedTotal.AmountMinor == 0 && terms.PaymentOptions is [{ OptionId: "free" }])
                && !SimulationPaymentContract.IsSimulationTerms(terms))
            || terms.Parameters?.FormulaPolicy != "reject" || terms.VerificationPolicy is not {
                PolicyId: var policy, Revision: 1, Scope: "deterministic_task", VerifierParty: "buyer_authorized_program",
                AuthorizedEffects: ["report_only"], Checks: [{ ImplementedBy: var checker, Version: ServiceVersion, Required: true }]
            } || policy != serviceId || checker != checkerId)
            throw Invalid("unsupported_execution_terms", "只能执行原固定免费 fixture 和已安装的报告型核验规则。");
        // Indexing Checks[0] cannot fail here because the pattern above already required exactly
        // one check. A third option key makes the count 3 and is rejected.
        if (terms.VerificationPolicy.Checks[0].Options is not {
                ValueKind: JsonValueKind.Object } options || options.EnumerateObject().Count() != 2
                || !options.TryGetProperty("encoding", out var encoding) || encoding.ValueKind != JsonValueKind.String || encoding.GetString() != "utf-8"
                || !options.TryGetProperty("formula_policy", out var formula) || formula.ValueKind != JsonValueKind.String || formula.GetString() != "reject")
            throw Invalid("unsupported_verification_policy", "核验选项只接受已安装检查器的固定字段。");
    }

    private static NodeFault Invalid(string code, string message) => new(422, code, message, false, "修正请求后再试。");
}
