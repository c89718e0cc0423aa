/*
 * Defines the image export service: a parameter record binding input media type, target geometry,
 * codec and output policy and a decoded-pixel budget, plus the terms and checks built around it.
 * SupportsParameters is the shared gate used by CreateTerms, ValidateTerms and ValidateInput.
 * ValidateTerms compares the serialized verification policy with a freshly built Policy(), so any
 * drift on either side rejects existing terms. Verify runs once a result exists and collects
 * failure codes instead of throwing. Contract failures throw a 422 NodeFault.
 */
using System.Linq;
using System.Text.Json;
using CalbeNix.Fixture;

namespace CalbeNix.Node;

/// <summary>
/// The base TransformParameters always receives the same six names as Columns and "reject" as
/// formula policy, so those base fields carry no request data.
/// </summary>
public sealed record ImageDeliveryParameters(
    string InputMediaType, string OutputFormat, int Width, int Height,
    string Fit, string CropAnchor, string PaddingColor,
    bool AllowUpscale, string Transparency, string ColorSpace, string Orientation,
    long MaximumDecodedPixels) : TransformParameters(["image_media_type", "image_output", "geometry", "codec_policy", "output_policy", "pixel_budget"], "reject");

public static class ImageDeliveryServiceDefinition
{
    public const string ServiceId = "image.delivery.v1";
    public const string Action = "export";
    public const string InputSchema = "pelnoro.image-input.v1";
    public const string OutputSchema = "pelnoro.image-output.v1";

    /// <summary>
    /// The cast to long keeps Width*Height from overflowing: 50000*50000 is 2.5e9, which is beyond
    /// int range. With a budget of 1000000, a 1000x1000 request passes and a budget of 999999
    /// fails. "cover" needs a crop anchor and "contain" needs a padding color. A padding color,
    /// when present, is '#' followed by six or eight hex digits. JPEG output cannot use "preserve"
    /// transparency.
    /// </summary>
    public static bool SupportsParameters(TransformParameters? value) =>
        value is ImageDeliveryParameters { InputMediaType: "image/png" or "image/jpeg" } p
        && p is { OutputFormat: "png" or "jpeg" } && p.Width > 0 && p.Height > 0
        && p.MaximumDecodedPixels > 0 && (long)p.Width * p.Height <= p.MaximumDecodedPixels
        && p is { Fit: "contain" or "cover" or "stretch" }
        && p is { CropAnchor: null or "center" or "top" or "bottom" or "left" or "right" }
        && (p.PaddingColor is null || p.PaddingColor.Length is 7 or 9
            && p.PaddingColor[0] == '#' && p.PaddingColor[1..].All(Uri.IsHexDigit))
        && ((p.Fit != "cover") || p.CropAnchor is "center" or "top" or "bottom" or "left" or "right")
        && ((p.Fit != "contain") || p.PaddingColor is { Length: 7 or 9 }
            && p.PaddingColor[0] == '#' && p.PaddingColor[1..].All(Uri.IsHexDigit))
        && p.Transparency is "preserve" or "opaque" or "allow"
        && (p.OutputFormat != "jpeg" || p.Transparency != "preserve") && p.ColorSpace is "srgb" or "preserve" && p.Orientation is "normalize" or "preserve";

    public static QuoteTerms CreateTerms(string id, ObjectMetadata input, QuoteRequest request, string owner, string node, string buyer, DateTimeOffset clock)
    {
        // The input object must be sealed and declare exactly the media type bound in the
        // parameters.
        if (request.Parameters is not ImageDeliveryParameters p || !SupportsParameters(p) || !input.Sealed || input.MediaType != p.InputMediaType) throw Invalid();
        // The currency is fixed to USD regardless of the requested cap. The parameter record is
        // stored as given, and the terms expire five minutes after clock.
        return new("1.1", id, ServiceId, "1", owner, node, buyer, Action, input.ObjectId, input.Sha256, p,
            1, new NodeMoney("USD", 0), request.RequestedCap,
            ["Provider-configured synchronous local image application; private input and result objects."],
            ["Application cancellation, async job polling, full crop/color/alpha correctness, buyer acceptance and payment."],
            NodeContract.Timestamp(clock), NodeContract.Timestamp(clock.AddMinutes(5)), 60, null, Policy(), [new PaymentOption("free", "free", "not_applicable", FixtureServiceDefinition.NoProtection())],
            "Unsent queued work can cancel. After dispatch, HTTP cancellation does not prove application stop; no automatic re-POST.");
    }

    /// <summary>
    /// The check options declare geometry, codec and alpha/color checking as not implemented, so
    /// the check covers structure only.
    /// </summary>
    public static VerificationPolicy Policy() => new(ServiceId, 1, "image_structure_only",
        "Decode image and verify format, dimensions, byte limit and digests against the fixed task. Geometry/color/alpha semantics remain unknown and buyer acceptance is separate.",
        [new("image-structure", true, "image.structure.v1", "1", JsonSerializer.SerializeToElement(new { decoded_geometry = "not_implemented", codec = "unsupported", alpha_color = "unsupported" }))], "buyer_authorized_program", 3600, "hold_for_resolution", null, ["report_only"]);

    public static void ValidateTerms(QuoteTerms t)
    {
        // Policy equality is judged on the JSON produced with NodeJson.Options, so any difference
        // in the values or their serialized order fails.
        if (t.ServiceId != ServiceId || t.ServiceVersion != "1" || t.Action != Action || !SupportsParameters(t.Parameters) || t.QuotedTotal.AmountMinor != 0 || t.PaymentOptions is not [{ OptionId: "free", Mode: "free", CapturePolicy: "not_applicable" }] || JsonSerializer.Serialize(t.VerificationPolicy, NodeJson.Options) != JsonSerializer.Serialize(Policy(), NodeJson.Options)) throw Invalid();
    }

    public static void ValidateInput(byte[] input, ImageDeliveryParameters p)
    {
        // The media type is taken from the leading bytes, not from declared metadata. Decoding
        // must report "decoded" within the pixel budget.
        if (!SupportsParameters(p) || Media(input) != p.InputMediaType || NodeImageRaster.Read(input, p.MaximumDecodedPixels).Item1 != "decoded") throw Invalid();
    }

    /// <summary>
    /// Returns "image/png" for the eight-byte prefix, "image/jpeg" when the first three bytes
    /// match, and otherwise null. The length check keeps the indexing in range for arrays shorter
    /// than three bytes.
    /// </summary>
    public static string? Media(byte[] b) => b.AsSpan().StartsWith(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) ? "image/png" : b.Length > 2 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF ? "image/jpeg" : null;

    public static TableVerificationResult Verify(byte[] input, ImageDeliveryParameters p, byte[] result)
    {
        List<string> f = [];
        // Only NodeFault is caught, so an invalid input is recorded as a failure code; any other
        // exception propagates.
        try { ValidateInput(input, p); } catch (NodeFault) { f.Add("image_input_invalid"); }
        // The output format maps directly to a media type, for example "jpeg" becomes
        // "image/jpeg".
        if (Media(result) != "image/" + p.OutputFormat) f.Add("image_output_media_mismatch");
        var (status, width, height) = NodeImageRaster.Read(result, p.MaximumDecodedPixels);
        // Dimensions are compared only after a successful decode. An undecodable result yields a
        // single code, either for an unavailable decoder or for a decode failure.
        if (status != "decoded") f.Add(status == "unavailable" ? "image_decoder_unavailable" : "image_output_decode_failed");
        else if (width != p.Width || height != p.Height) f.Add("image_output_dimensions_mismatch");
        // The result passes only when no code was added. For example, an 800x600 output against a
        // 1000x1000 target adds one code and fails.
        return new("image.structure.v1", "1", f.Count == 0, f);
    }

    private static NodeFault Invalid() => new(422, "image_delivery_contract_invalid", "Image task must bind the input media, explicit target geometry and receiver pixel budget; unsupported or unverified semantics are not claimed.", false, "修正请求后再试。");
}
