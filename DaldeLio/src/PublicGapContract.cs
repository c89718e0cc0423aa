/*
 * Defines the wire contract for public capability-gap reports: a published JSON schema, a strict
 * parser that turns a request body into a typed record, and an HTML page for a stored gap. Parse
 * first walks the raw JSON for duplicate keys, then deserializes with required constructor
 * parameters, then applies the checks the deserializer cannot express. Every rejection surfaces as
 * the same 400 fault from Bad.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace DaldeLio;

public sealed record PublicGapRequest(
    string SchemaVersion,
    string RequestId,
    bool PublicIntake,
    PublicGapSubject Subject,
    string Code,
    string? ConditionKey,
    string[] EvidenceIds);

public sealed record PublicGapLink(string GapId, string Status, int WorkflowVersion, string StatusUrl);

public static class PublicGapContract
{
    public const string Schema = "pelnoro.public-gap.v1";
    /// <summary>
    /// Parse rejects any other code. The enum in InputSchema repeats this list, so the two must
    /// change together.
    /// </summary>
    public static readonly string[] Codes =
    [
        "deep_profile_not_covered", "condition_unknown", "condition_conflict",
        "structured_recipe_unknown", "recipe_evidence_review"
    ];
    /// <summary>
    /// Copies the shared deep-card options and makes constructor parameters required, so a missing
    /// key fails deserialization instead of binding a default.
    /// </summary>
    private static readonly JsonSerializerOptions Wire = new(DeepCardContract.Wire)
    {
        RespectRequiredConstructorParameters = true
    };

    /// <summary>
    /// Every rejection reuses this fault, so a response never shows which check failed.
    /// </summary>
    private static ApiFault Bad() => new(400, "invalid_public_gap",
        "Use only fixed public capability references, registered gap codes/condition keys and published evidence IDs; no query values, text, URLs or status claims.");

    public static JsonObject InputSchema()
    {
        // Published description of the accepted body. Parse does not read it, so editing this text
        // alone changes no validation.
        const string json = """
{"type":"object","additionalProperties":false,"required":["schema_version","request_id","public_intake","subject","code","condition_key","evidence_ids"],"properties":{
"schema_version":{"const":"pelnoro.public-gap.v1"},"request_id":{"type":"string","minLength":8,"maxLength":128,"pattern":"^[A-Za-z0-9][A-Za-z0-9._:-]+$"},"public_intake":{"const":true},
"subject":{"type":"object","additionalProperties":false,"required":["card_id","card_version","profile"],"properties":{"card_id":{"type":"string","minLength":1,"maxLength":64},"card_version":{"type":"integer","minimum":1},"profile":{"anyOf":[{"type":"null"},{"type":"object","additionalProperties":false,"required":["card_id","card_version","profile_id","component_version","recipe_id","recipe_revision"],"properties":{"card_id":{"type":"string"},"card_version":{"type":"integer","minimum":1},"profile_id":{"type":"string"},"component_version":{"type":"string"},"recipe_id":{"type":"string"},"recipe_revision":{"type":"integer","minimum":1}}}]}}},
"code":{"enum":["deep_profile_not_covered","condition_unknown","condition_conflict","structured_recipe_unknown","recipe_evidence_review"]},"condition_key":{"type":["string","null"]},"evidence_ids":{"type":"array","maxItems":8,"uniqueItems":true,"items":{"type":"string","minLength":1,"maxLength":64}}}}
""";
        return JsonNode.Parse(json)!.AsObject();
    }

    /// <summary>
    /// One leading alphanumeric plus 7–127 more characters gives the schema's 8–128 length. For
    /// example, "ab.cd:12" passes, while the 7-character "ab.cd:1" fails.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RequestId = new("^[A-Za-z0-9][A-Za-z0-9._:-]{7,127}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Strict typed read of one gap request: unique keys, every field present, the registered
    /// schema and code, a fixed profile reference only to the same card version, a condition key
    /// only for the two condition codes and only from the condition dictionary, and at most eight
    /// distinct evidence IDs. Every failure is the same 400.
    /// </summary>
    public static PublicGapRequest Parse(JsonElement input)
    {
        // Runs before deserializing because the serializer does not reject repeated keys by
        // itself.
        EnsureUnique(input);
        PublicGapRequest? r;
        try { r = input.Deserialize<PublicGapRequest>(Wire); }
        catch (JsonException) { throw Bad(); }
        if (r is null || r.SchemaVersion != Schema || !r.PublicIntake || r.RequestId is null || !RequestId.IsMatch(r.RequestId) ||
            r.Subject?.CardId is null || !Rules.IdRegex().IsMatch(r.Subject.CardId) || r.Subject.CardVersion < 1 || !Codes.Contains(r.Code) ||
            r.EvidenceIds is null || r.EvidenceIds.Length > 8 || r.EvidenceIds.Any(e => string.IsNullOrEmpty(e) || e.Length > 64) ||
            r.EvidenceIds.Distinct(StringComparer.Ordinal).Count() != r.EvidenceIds.Length)
            throw Bad();
        if (r.Subject.Profile is { } profile)
        {
            // A profile may only reference the exact card and version named in subject.
            // RecipeContract.Reference checks the rest, and its fault is replaced with the shared
            // one.
            if (profile.CardId != r.Subject.CardId || profile.CardVersion != r.Subject.CardVersion) throw Bad();
            try { RecipeContract.Reference(profile); } catch (ApiFault) { throw Bad(); }
        }
        // A key is required exactly for the two condition codes. For example, condition_unknown
        // with a null key fails, and deep_profile_not_covered with any key fails.
        if ((r.Code is "condition_unknown" or "condition_conflict") != (r.ConditionKey is not null) ||
            (r.ConditionKey is not null && !DeepCardContract.Values.ContainsKey(r.ConditionKey)))
            throw Bad();
        return r;
    }

    internal static void EnsureUnique(JsonElement node)
    {
        // Recurses through every object and array, so duplicates nested inside subject or profile
        // are caught. Ordinal comparison treats keys differing only in case as distinct.
        if (node.ValueKind == JsonValueKind.Object)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in node.EnumerateObject())
            {
                if (!seen.Add(property.Name)) throw Bad();
                EnsureUnique(property.Value);
            }
        }
        else if (node.ValueKind == JsonValueKind.Array)
            foreach (var item in node.EnumerateArray()) EnsureUnique(item);
    }

    /// <summary>
    /// Status, assessment and the indented JSON dump all pass through Views.E. gap_id is
    /// dereferenced with !, so a gap without it throws here.
    /// </summary>
    public static string Render(JsonObject gap, string origin, bool indexing = false) =>
        Views.Layout("公开能力缺口", "<section class='page-wrap narrow'><h1>公开能力缺口</h1>" +
        $"<p>处理状态：{Views.E(gap["status"]?.GetValue<string>())} · 工作流版本 {gap["workflow_version"]}</p>" +
        $"<p>核对结果：{Views.E(gap["fact_assessment"]?.GetValue<string>())}。处理完成不等于能力经过本站实测或已发布修订。</p>" +
        "<p>固定公开引用及原始证据由下方 JSON 读取；这里只存公共能力缺口，不保存私人任务，也不会执行工具。</p>" +
        $"<pre>{Views.E(gap.ToJsonString(new JsonSerializerOptions(Json.Options) { WriteIndented = true }))}</pre></section>",
        "/gaps/" + gap["gap_id"]!.GetValue<string>(), origin, indexing, true);
}
