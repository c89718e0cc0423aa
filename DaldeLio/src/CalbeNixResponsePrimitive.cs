/*
 * Turns a capability card's opt-in public-facts setting into a checked grant, then builds a
 * factual automatic reply draft from it. FromIntentCard strictly parses the grant held in the
 * card. Validate enforces the exact version and a unique subset of four field names, and Narrow
 * intersects a chosen grant with the card's current one. Build checks the card's type and
 * publication state, narrows the grant, then renders each remaining field through Assessment,
 * which turns a card assessment object into text plus a known flag. A draft is returned only when
 * at least one field is known, after its summary passes the proposal payload check.
 */
namespace DaldeLio;

/// <summary>
/// Authority-visible, version-bound answer to a bounded program-scope question.
/// Its presence is not a profile capability and carries no person/capacity judgment.
/// </summary>
public sealed record PublicFactsReception(
    string SchemaVersion,
    bool Enabled,
    string[] Fields);

/// <summary>
/// A preview of a factual automatic reply. It is not persisted or emitted as a
/// service PDL proposal and never becomes service commitment by itself.
/// </summary>
public sealed record FactualReplyDraft(
    string Summary,
    string[] EvidenceRefs,
    int KnownFields);

/// <summary>Minimal facts grant and program-written factual reply draft.</summary>
public static class PublicFactsReceptionContract
{
    /// <summary>
    /// Compared ordinally against SchemaVersion, so any other string, including a case variant, is
    /// rejected.
    /// </summary>
    public const string Version = "pelnoro.public-facts-reception.v1";
    /// <summary>
    /// Limit on an assessment's rendered text after any note is appended; longer text is replaced
    /// by a fixed pointer to the source card but still counts as known.
    /// </summary>
    private const int FieldLimit = 300;

    /// <summary>
    /// A fresh array on each access; its order is the canonical order that Narrow, and so the draft
    /// lines, follow.
    /// </summary>
    public static string[] FieldNames => ["service_region","price_wording","availability","contact_instructions"];

    /// <summary>
    /// One 400 fault covers every parse and validation failure, so the caller cannot tell which
    /// rule failed.
    /// </summary>
    private static ApiFault Invalid() => new(
        400,
        "public_facts_reception_invalid",
        "Use the exact public-facts reception version, explicit enabled choice and a unique subset of the four public fields. No expression, prompt, private inquiry or executable rule is accepted.");

    public static void Validate(PublicFactsReception? reception)
    {
        // Enabled is not checked here, so a disabled grant with valid fields passes. More than
        // four entries must include a repeat or an unknown name, so they are rejected early.
        if (reception is null || reception.SchemaVersion != Version || reception.Fields is null
            || reception.Fields.Length > FieldNames.Length)
        {
            throw Invalid();
        }
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var field in reception.Fields)
        {
            // The ordinal set catches repeats: [availability, availability] fails on the second
            // Add.
            if (field is null || !FieldNames.Contains(field, StringComparer.Ordinal) || !seen.Add(field))
                throw Invalid();
        }
    }

    /// <summary>Parses the supported card-contained subset; unknown metadata becomes no automatic capability.</summary>
    public static PublicFactsReception? FromIntentCard(System.Text.Json.JsonElement card)
    {
        // A non-object card throws rather than yielding null.
        if (card.ValueKind != System.Text.Json.JsonValueKind.Object)
            throw Invalid();
        System.Text.Json.JsonElement? candidate = null;
        // Every property is scanned so that a repeated public_facts_reception key throws instead
        // of one copy being silently chosen.
        foreach (var property in card.EnumerateObject())
        {
            if (property.Name == "public_facts_reception")
            {
                if (candidate is not null) throw Invalid();
                candidate = property.Value;
            }
        }
        // A card with no grant yields null. A grant that is not an object, or a grant on a card
        // whose card_type is not capability, throws.
        if (candidate is not { ValueKind: System.Text.Json.JsonValueKind.Object } reception
            || Text(card, "card_type") != "capability")
        {
            if (candidate is not null) throw Invalid();
            return null;
        }
        // Only the three known keys are allowed, each once; any extra or repeated key throws.
        var supported = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in reception.EnumerateObject())
            if (property.Name is not ("schema_version" or "enabled" or "fields") || !supported.Add(property.Name))
                throw Invalid();
        // A count of 3 proves all three keys are present; the remaining checks cover their JSON
        // kinds and the array length.
        if (supported.Count != 3 || !reception.TryGetProperty("schema_version", out var version)
            || version.ValueKind != System.Text.Json.JsonValueKind.String
            || !reception.TryGetProperty("enabled", out var enabled)
            || enabled.ValueKind is not (System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False)
            || !reception.TryGetProperty("fields", out var fieldChoices)
            || fieldChoices.ValueKind != System.Text.Json.JsonValueKind.Array
            || fieldChoices.GetArrayLength() > FieldNames.Length)
            throw Invalid();
        var values = new List<string>();
        foreach (var item in fieldChoices.EnumerateArray())
        {
            if (item.ValueKind != System.Text.Json.JsonValueKind.String) throw Invalid();
            // GetString cannot return null for an element already checked to be a String.
            values.Add(item.GetString()!);
        }
        var parsed = new PublicFactsReception(version.GetString()!, enabled.GetBoolean(), values.ToArray());
        // The final check applies the exact-version, known-name and uniqueness rules to the parsed
        // values.
        Validate(parsed);
        return parsed;
    }

    /// <summary>Returns selected fields still approved by a newly resolved source set.</summary>
    public static PublicFactsReception? Narrow(PublicFactsReception? selected, PublicFactsReception? current)
    {
        // Null inputs are allowed, but an invalid non-null grant throws instead of narrowing to
        // null.
        if (selected is not null) Validate(selected);
        if (current is not null) Validate(current);
        // A null or disabled grant on either side yields no grant.
        if (selected?.Enabled != true || current?.Enabled != true) return null;
        // Intersection in FieldNames order: selected [availability, service_region] and current
        // [service_region, price_wording] give [service_region].
        var fields = FieldNames.Where(name => selected.Fields.Contains(name, StringComparer.Ordinal)
            && current.Fields.Contains(name, StringComparer.Ordinal)).ToArray();
        // An empty intersection also yields null, so a non-null result has Enabled true and at
        // least one field.
        return fields.Length == 0 ? null : new(Version, true, fields);
    }

    /// <summary>
    /// Returns null for a non-object, a missing property or a non-string value, so callers can
    /// compare against literals without checking kinds.
    /// </summary>
    private static string? Text(System.Text.Json.JsonElement value, string name)
    {
        if (value.ValueKind != System.Text.Json.JsonValueKind.Object
            || !value.TryGetProperty(name, out var child)
            || child.ValueKind != System.Text.Json.JsonValueKind.String)
        {
            return null;
        }
        return child.GetString();
    }

    /// <summary>
    /// Tab, LF and CR are allowed; any other control character, or blank text, rejects the value.
    /// </summary>
    private static bool SafeText(string value) =>
        !string.IsNullOrWhiteSpace(value) && !value.Any(c => char.IsControl(c) && c is not '\t' and not '\n' and not '\r');

    private static (string Text, bool Known) Assessment(System.Text.Json.JsonElement card, string property)
    {
        // Every rejection returns the unknown text with Known false, so one bad part hides the
        // whole field instead of showing partial text.
        if (!card.TryGetProperty(property, out var assessment) || assessment.ValueKind != System.Text.Json.JsonValueKind.Object)
            return ("未知 / unknown", false);
        var state = Text(assessment, "state");
        if (state == "unknown") return ("未知 / unknown", false);
        if (state is "not_applicable" or "not_supported")
        {
            // An explicit not_applicable or not_supported state must carry no value; if a value is
            // present, the field is unknown.
            if (assessment.TryGetProperty("value", out _)) return ("未知 / unknown", false);
            var result = state == "not_applicable" ? "明确不适用 / explicitly not applicable" : "明确不支持 / explicitly not supported";
            var note = Text(assessment, "note");
            if (note is not null)
            {
                if (!SafeText(note)) return ("未知 / unknown", false);
                result += "; " + note;
            }
            // Explicit refusals count as known answers.
            return (result.Length <= FieldLimit ? result : "原文较长，请读同版本原卡 / Full wording is long; read the same-version source card.", true);
        }
        // A missing or unrecognised state also ends here as unknown.
        if (state != "known" || !assessment.TryGetProperty("value", out var value)) return ("未知 / unknown", false);
        // Strings are used as they are; true, false and numbers use their raw JSON text, so 120
        // becomes "120"; null, objects and arrays give unknown.
        var text = value.ValueKind == System.Text.Json.JsonValueKind.String ? value.GetString()
            : value.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False or System.Text.Json.JsonValueKind.Number ? value.GetRawText() : null;
        if (text is null || !SafeText(text)) return ("未知 / unknown", false);
        var detail = Text(assessment, "note");
        if (detail is not null)
        {
            if (!SafeText(detail)) return ("未知 / unknown", false);
            // Value "Berlin" with note "weekends only" renders as "Berlin; weekends only".
            text += "; " + detail;
        }
        return (text.Length <= FieldLimit ? text : "原文较长，请读同版本原卡 / Full wording is long; read the same-version source card.", true);
    }

    public static FactualReplyDraft? Build(System.Text.Json.JsonElement card, PublicFactsReception? grant, string sourceRef, bool preview = false)
    {
        // Preview skips the visibility, status and inquiry-policy gates but still requires a
        // capability card object.
        if (card.ValueKind != System.Text.Json.JsonValueKind.Object || Text(card, "card_type") != "capability"
            || (!preview && (Text(card, "visibility") != "public" || Text(card, "status") != "published"
                || Text(card, "inquiry_policy") is not ("manual_mailbox" or "agent_auto"))))
            return null;
        // The card's own grant bounds the caller's grant; a malformed grant in the card throws
        // from FromIntentCard.
        var receipt = Narrow(grant, FromIntentCard(card));
        if (receipt is null) return null;
        var lines = new List<string>
        {
            "程序按发布者选择的公开资料自动答复 / Automatic program reply using publisher-selected public information.",
            "并非真人或AI阅读了具体问题，也不构成报价、档期或接单承诺。具体问题仍由原信箱或本人代理处理。 / No human or AI has read the specific question. This is no quote, availability or service commitment; specific questions remain with the original mailbox or publisher's agent.",
        };
        // The preview marker goes first, ahead of both disclaimer lines.
        if (preview) lines.Insert(0, "仅预览，不交付 / Preview only; not delivered.");
        var known = 0;
        foreach (var field in receipt.Fields)
        {
            // The default arm serves contact_instructions, the only other name Narrow's validation
            // lets through.
            var (assessmentProperty, label) = field switch
            {
                "service_region" => ("location_or_service_region", "服务区域 / Service region"),
                "price_wording" => ("price_or_budget", "价格原文 / Price wording"),
                "availability" => ("availability", "时间条件 / Availability"),
                _ => ("contact_policy", "公开联系说明 / Public contact instructions"),
            };
            var rendered = Assessment(card, assessmentProperty);
            // Unknown fields are still listed, but only known ones are counted.
            if (rendered.Known) known++;
            lines.Add(label + ": " + rendered.Text);
        }
        // A draft made only of unknown lines is not returned.
        if (known == 0) return null;
        lines.Add("同版本资料引用 / Same-version source: " + sourceRef);
        var summary = string.Join('\n', lines);
        // The payload exists only to run the summary through the proposal check; it is neither
        // returned nor stored here.
        var payload = new ProposalPayload(summary, Array.Empty<string>(), null, null, [sourceRef], "exploratory");
        ProposalContract.ValidatePayload(payload);
        // KnownFields counts known fields, not listed lines.
        return new(summary, [sourceRef], known);
    }
}
