/*
 * Defines the contract of a free text-outline service: it parses and bounds the buyer's upload,
 * builds and re-checks zero-priced quote terms, and checks the shape of a produced outline against
 * the input's marker. Terms are built by CreateTerms and accepted by ValidateTerms only when they
 * carry the same ids, zero money, single free option and the same serialized Policy(). A separate
 * predicate recognizes simulated-payment terms by exact amounts and options.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CalbeNix.Fixture;

namespace CalbeNix.Node;

public sealed record ShortTextInput(string Text, string Marker);
public sealed record ShortTextOutput(string Title, string Summary, string[] Steps, string Marker);

public static class ShortTextServiceDefinition
{
    public const string ServiceId = "text.organize.v1", Action = "organize", Format = "outline.v1";

    /// <summary>
    /// Only ShortTextParameters whose OutputFormat equals Format pass. Any other parameter subtype
    /// returns false.
    /// </summary>
    public static bool SupportsParameters(TransformParameters value) => value is ShortTextParameters items && items.OutputFormat == Format;

    public static ShortTextInput Input(byte[] bytes)
    {
        var input = NodeJson.ReadWithinLimit<ShortTextInput>(bytes, 8192, "text", "marker");

        // The text limit counts UTF-8 bytes, not chars. For example, 2001 three-byte CJK
        // characters come to 6003 bytes and are rejected. The marker may contain only ASCII
        // letters, digits, '-' and '_', with 1 to 80 chars.
        if (string.IsNullOrEmpty(input.Text) || Encoding.UTF8.GetByteCount(input.Text) > 6000 || input.Marker is null || input.Marker.Length is < 1 or > 80 || input.Marker.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_')) throw Invalid();

        return input;
    }
    /// <summary>
    /// The quote is priced at 0 USD, the cap is copied from the request, and the terms expire five
    /// minutes after clock.
    /// </summary>
    public static QuoteTerms CreateTerms(string id, ObjectMetadata input, QuoteRequest request, string owner, string node, string buyer, DateTimeOffset clock) => new("1.1", id, ServiceId, "1", owner, node, buyer, Action, input.ObjectId, input.Sha256, new ShortTextParameters(Format), 1, new NodeMoney("USD", 0), request.RequestedCap, ["受限短文整理；仅明确上传的文本。"], ["语义真实性保证、文件读取、私人线程、真实收费。"], NodeContract.Timestamp(clock), NodeContract.Timestamp(clock.AddMinutes(5)), 60, null, Policy(), [new("free", "free", "not_applicable", FixtureServiceDefinition.NoProtection())], "取消核对原 turn；未知结果不再发新 turn。");
    public static VerificationPolicy Policy() => new(ServiceId, 1, "format_only", "检查格式、长度、三条步骤和原标记；不证明内容正确，仍需买方验收。", [new("outline-format", true, Format, "1", JsonSerializer.SerializeToElement(new { encoding = "utf-8", maximum_bytes = 8192 }))], "buyer_authorized_program", 3600, "hold_for_resolution", null, new[] { "report_only" });
    public static void ValidateTerms(QuoteTerms terms)
    {
        // The policy is compared by its serialized JSON under NodeJson.Options, so any difference
        // in a serialized field fails. The payment pattern allows exactly one option.
        if (terms.ServiceId != ServiceId || terms.ServiceVersion != "1" || terms.Action != Action || !SupportsParameters(terms.Parameters) || terms.QuotedTotal != new NodeMoney("USD", 0) || terms.TotalCap != new NodeMoney("USD", 0) || terms.PaymentOptions is not [{ OptionId: "free", Mode: "free", CapturePolicy: "not_applicable" }] || JsonSerializer.Serialize(terms.VerificationPolicy, NodeJson.Options) != JsonSerializer.Serialize(Policy(), NodeJson.Options)) throw Invalid();
    }

    public static TableVerificationResult Verify(byte[] input, byte[] output)
    {
        // The input is parsed outside the try, so bad input throws the 422 fault instead of being
        // recorded as a verification failure.
        var prompt = Input(input);
        var failures = new List<string>();
        try
        {
            var output_data = NodeJson.ReadWithinLimit<ShortTextOutput>(output, 8192, "title", "summary", "steps", "marker");
            // A marker mismatch and a limits breach are recorded independently, so both can appear
            // together.
            if (output_data.Marker != prompt.Marker) failures.Add("marker_mismatch");
            // A null Steps fails the Length-3 pattern first, so Any never runs on null.
            if (output_data.Title is not { Length: >= 1 and <= 160 } || output_data.Summary is not { Length: >= 1 and <= 3000 } || output_data.Steps is not { Length: 3 } || output_data.Steps.Any(s => s is not { Length: >= 1 and <= 1000 })) failures.Add("outline_limits");
        }
        catch (Exception exception) when (exception is NodeFault or JsonException or InvalidOperationException) { failures.Add("outline_format"); }
        // The result passes only when no failure was recorded.
        return new(Format, "1", failures.Count == 0, failures);
    }
    private static NodeFault Invalid() => new(422, "short_text_contract_invalid", "短文整理只接收有限文本和本次标记，核验仅检查约定格式。", false, "修正请求后再试。");
}

public static class SimulationPaymentContract
{
    public const string Option = "fixture_sim_manual", CapturePolicy = "manual_after_buyer_verification";
    /// <summary>
    /// Null terms give false, because the null-propagated QuotedTotal fails the property pattern.
    /// The quote must be exactly 200 minor units, and the cap must lie between 200 and
    /// 9000000000000 inclusive.
    /// </summary>
    public static bool IsSimulationTerms(QuoteTerms? terms) => terms?.QuotedTotal is { Currency: "USD", AmountMinor: 200 } && terms.TotalCap is { Currency: "USD", AmountMinor: >= 200 and <= 9000000000000 } && terms.PaymentOptions is [{ OptionId: Option, Mode: "simulation", CapturePolicy: CapturePolicy, Protection: { Kind: "none_disclosed", ProviderId: null, TermsRef: null, EligibilityVerified: false } }] && terms.VerificationPolicy is { Scope: "deterministic_task", VerifierParty: "buyer_authorized_program", NonResponseAction: "hold_for_resolution", AuthorizedEffects: [ "report_only" ] };
}

/// <summary>
/// TermsDigest identifies the quote terms that the simulated action refers to.
/// </summary>
public sealed record SimulationActionRequest(string ContractVersion, string TermsDigest);
public sealed record SimulationVerifyRequest(string ContractVersion, string TermsDigest, long PolicyRevision, string ResultDigest);
