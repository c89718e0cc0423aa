/*
 * Defines the one free CSV-table fixture service: it decides which transform parameters it can
 * serve, builds quote terms and a verification policy for them, and checks incoming terms before
 * execution. CreateTerms embeds CreatePolicy and NoProtection, and ValidateReportTerms accepts
 * only terms of that same shape, so changing a constant or check entry on one side needs the
 * matching change on the other.
 */
using System.Text.Json;

namespace CalbeNix.Node;

public static class FixtureServiceDefinition
{
    public const string ServiceId = "fixture.table.csv.v1";
    public const string ServiceVersion = "1";
    public const string Action = "transform";

    /// <summary>
    /// Null parameters fail. Passing requires the reject formula policy and 1 to 50 column names,
    /// each non-null, 1 to 128 runes long, and all distinct under ordinal comparison, so ["a","A"]
    /// pass but ["a","a"] fail.
    /// </summary>
    public static bool SupportsParameters(TransformParameters? parameters) =>
        parameters is { FormulaPolicy: "reject", Columns: { Length: >= 1 and <= 50 } columns } &&
        columns.All(x => x is not null && x.EnumerateRunes().Count() is >= 1 and <= 128) &&
        columns.Distinct(StringComparer.Ordinal).Count() == columns.Length;

    /// <summary>
    /// The column array is cloned so later changes to the request leave the issued terms alone; the
    /// total is zero in the cap's currency and validity runs five minutes from clock.
    /// </summary>
    public static QuoteTerms CreateTerms(string id, ObjectMetadata input, QuoteRequest request,
        string ownerId, string nodeId, string buyerId, DateTimeOffset clock) =>
        new("1.1", id, ServiceId, ServiceVersion, ownerId, nodeId, buyerId, Action, input.ObjectId,
            input.Sha256, new((string[])request.Parameters.Columns.Clone(), "reject"), 1,
            new(request.RequestedCap.Currency, 0), request.RequestedCap,
            ["受控工具的免费测试；只有机主已启用的固定执行配置才自动派发。"],
            ["真实付款、商业履约与买方最终验收。"],
            NodeContract.Timestamp(clock), NodeContract.Timestamp(clock.AddMinutes(5)), 60, null,
            CreatePolicy(), [new("free", "free", "not_applicable", NoProtection())],
            "未派发任务可以停止；不把取消说成现实副作用的倒转。");

    public static ProtectionDescriptor NoProtection() => new("none_disclosed", null, null,
        "免费受控测试，不提供付款或交易担保。", false);

    public static VerificationPolicy CreatePolicy() => new(ServiceId, 1, "deterministic_task",
        "按接受时约定核对表头、行数及字符串值；提供方检查不等于买方确认。",
        [new("table-content", true, "table.csv.v1", "1", JsonSerializer.SerializeToElement(
            new Dictionary<string, string> { ["encoding"] = "utf-8", ["formula_policy"] = "reject" }))],
        "buyer_authorized_program", 3600, "hold_for_resolution", null, ["report_only"]);

    public static void ValidateExecutionTerms(QuoteTerms terms) =>
        ValidateReportTerms(terms, ServiceId, Action, "table.csv.v1");

    /// <summary>
    /// Throws a 422 fault instead of returning false. The pattern [{ Required: true } check] both
    /// demands exactly one check and binds it for the option test below.
    /// </summary>
    internal static void ValidateReportTerms(QuoteTerms terms, string serviceId, string action, string checkerId)
    {
        if (terms.ServiceId != serviceId || terms.ServiceVersion != ServiceVersion || terms.Action != action ||
            ((terms.QuotedTotal.AmountMinor != 0 || terms.PaymentOptions is not [{ OptionId: "free" }]) &&
                !SimulationPaymentContract.IsSimulationTerms(terms)) ||
            terms.Parameters is null || terms.Parameters.FormulaPolicy != "reject" ||
            terms.VerificationPolicy is null || terms.VerificationPolicy.PolicyId != serviceId ||
            terms.VerificationPolicy.Revision != 1 || terms.VerificationPolicy.Scope != "deterministic_task" ||
            terms.VerificationPolicy.VerifierParty != "buyer_authorized_program" ||
            terms.VerificationPolicy.AuthorizedEffects is not ["report_only"] ||
            terms.VerificationPolicy.Checks is not [{ Required: true } check] ||
            check.ImplementedBy != checkerId || check.Version != ServiceVersion)
        {
            throw Invalid("unsupported_execution_terms", "只能执行原固定免费 fixture 和已安装的报告型核验规则。");
        }
        var options = check.Options;
        // An extra option property fails through the count even when both expected string values
        // are right.
        if (options.ValueKind != JsonValueKind.Object || options.EnumerateObject().Count() != 2 ||
            !options.TryGetProperty("encoding", out var encoding) || encoding.ValueKind != JsonValueKind.String ||
            encoding.GetString() != "utf-8" || !options.TryGetProperty("formula_policy", out var policy) ||
            policy.ValueKind != JsonValueKind.String || policy.GetString() != "reject")
        {
            throw Invalid("unsupported_verification_policy", "核验选项只接受已安装检查器的固定字段。");
        }
    }

    private static NodeFault Invalid(string code, string message) => new(422, code, message, false, "修正请求后再试。");
}
