/*
 * Defines the bounded rule set a capability card may declare for receiving inquiries, and
 * validates it. FromIntentCard finds the card's single inquiry_rules object, requires the card to
 * be a capability card, deserializes with strict number handling and then passes the result to
 * Validate. Every rejection becomes the same 400 fault.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaldeLio;

public sealed record InquiryReceivingRules(
    string[]? AllowedMessageTypes = null,
    int MinimumInquiryIntervalSeconds = 0,
    int MinimumMessageIntervalSeconds = 0,
    int MaximumPayloadBytes = 16384);

public static class InquiryReceivingRulesContract
{
    public const string Version = "pelnoro.inquiry-rules.v1";
    public static readonly string[] MessageTypes =
        ["inquiry", "proposal", "counter_proposal", "acceptance", "decline", "clarification", "status"];
    /// <summary>
    /// Copies the shared options but sets strict number handling, so a quoted number such as "60"
    /// fails deserialization instead of being accepted.
    /// </summary>
    static readonly JsonSerializerOptions Wire = new(Json.Options) { NumberHandling = JsonNumberHandling.Strict };

    static ApiFault Invalid() => new(400, "inquiry_rules_invalid", "Use supplier-selected message types, sender-pair intervals from 0 to 86400 seconds, and a payload bound from 256 to 16384 bytes. No scripts or arbitrary expressions are accepted.");

    public static void Validate(InquiryReceivingRules? rules)
    {
        // Ranges are inclusive. An interval of 86,400 passes, while 86,401 or -1 fails. A payload
        // bound of 256 passes and 255 fails.
        if (rules is null || rules.MinimumInquiryIntervalSeconds is < 0 or > 86_400 ||
            rules.MinimumMessageIntervalSeconds is < 0 or > 86_400 ||
            rules.MaximumPayloadBytes is < 256 or > 16_384) throw Invalid();
        // A null list skips this check. An empty array passes, and each entry must be a distinct,
        // case-sensitive match from MessageTypes, so ["status","status"] fails.
        if (rules.AllowedMessageTypes is { } types)
        {
            if (types.Length > MessageTypes.Length) throw Invalid();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var type in types)
                if (type is null || !MessageTypes.Contains(type, StringComparer.Ordinal) || !seen.Add(type)) throw Invalid();
        }
    }

    public static InquiryReceivingRules? FromIntentCard(JsonElement card)
    {
        if (card.ValueKind != JsonValueKind.Object) throw Invalid();
        JsonElement? value = null;
        // Scans properties by hand so that two inquiry_rules keys are rejected rather than one
        // silently winning.
        foreach (var property in card.EnumerateObject())
            if (property.Name == "inquiry_rules") value = value.HasValue ? throw Invalid() : property.Value;
        // A card without inquiry_rules yields null instead of a fault, whatever its card_type.
        if (!value.HasValue) return null;
        var rules = value.Value;
        if (rules.ValueKind != JsonValueKind.Object || !card.TryGetProperty("card_type", out var type) ||
            type.ValueKind != JsonValueKind.String || type.GetString() != "capability") throw Invalid();
        try
        {
            // The raw text is re-encoded to UTF-8 bytes so that Json.ValidateBody runs on the same
            // bytes that are then deserialized.
            var raw = Encoding.UTF8.GetBytes(rules.GetRawText());
            Json.ValidateBody(raw);
            var decoded = JsonSerializer.Deserialize<InquiryReceivingRules>(raw, Wire) ?? throw Invalid();
            Validate(decoded);
            return decoded;
        }
        catch (JsonException) { throw Invalid(); }
    }
}
