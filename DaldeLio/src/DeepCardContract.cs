/*
 * Defines the accepted shape of a deep card and a condition query, and enforces it by throwing on
 * the first rule that fails. Validate and Query return their input unchanged, so callers can
 * validate and use the value in one step. Condition checks one key/value pair against the Values
 * table and is reused for query conditions, evidence coverage and profile claims. Validate checks
 * card header fields first, then all evidence, then each profile against that evidence. Depth
 * reports how many of the question keys the card answers.
 */
namespace DaldeLio;

/// <summary>Exact wire/domain rules for the daily bounded deep card.</summary>
public static class DeepCardContract
{
    /// <summary>
    /// Validate requires the card's schema and dictionary fields to equal these exact strings;
    /// QuestionSet is only echoed by Depth.
    /// </summary>
    public const string Schema = "pelnoro.deep-card.v1";
    public const string Dictionary = "pelnoro.conditions.v1";
    public const string QuestionSet = "pelnoro.depth-questions.v1";

    /// <summary>
    /// Thirteen keys that Depth counts; keys such as languages or text_layer are valid conditions
    /// but never count toward depth.
    /// </summary>
    public static readonly string[] QuestionKeys =
    [
        "operation","input_format","output_format","invocation_mode","execution_location","runtime_os",
        "cpu_only","gpu_required","runtime_network_required","setup_network_required",
        "auth_required","account_required","setup_required"
    ];

    /// <summary>
    /// Allowed values per condition key, matched ordinally, so "ZH" is rejected where "zh" passes.
    /// </summary>
    public static readonly Dictionary<string, string[]> Values = new(StringComparer.Ordinal)
    {
        ["operation"] = ["extract_text","extract_tables","ocr","convert_document","convert_table","image_delivery"],
        ["input_format"] = ["pdf","png","jpeg","tiff","docx","doc","xlsx","xls","csv","tsv","json","html","markdown","odt","pptx","txt","image","epub","rtf","xml","parquet"],
        ["output_format"] = ["pdf","searchable_pdf","png","jpeg","tiff","docx","doc","xlsx","xls","csv","tsv","json","html","markdown","odt","pptx","txt","image","epub","rtf","xml","parquet"],
        ["output_structure"] = ["text","table","document","json_object"],
        ["text_layer"] = ["present","absent"],
        ["input_features"] = ["merged_cells","cross_page_table","handwriting","low_resolution"],
        ["languages"] = ["zh","en","multilingual"],
        ["invocation_mode"] = ["cli","sdk","api","browser","desktop_gui","human_handoff"],
        ["execution_location"] = ["local","remote"],
        ["runtime_os"] = ["windows","linux","macos","browser"],
        ["cpu_only"] = ["true","false"],
        ["gpu_required"] = ["true","false"],
        ["runtime_network_required"] = ["true","false"],
        ["setup_network_required"] = ["true","false"],
        ["auth_required"] = ["true","false"],
        ["account_required"] = ["true","false"],
        ["setup_required"] = ["true","false"]
    };

    /// <summary>
    /// Copies the shared Json.Options settings but makes deserialization fail when the JSON has a
    /// property the target type does not declare.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions Wire = new(Json.Options)
    {
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>
    /// The DoesNotReturnIf(false) attribute lets nullable analysis treat whatever ok tested as true
    /// after Check returns, which is why later lines dereference checked members without null
    /// guards.
    /// </summary>
    private static void Check([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok, string why)
    {
        if (!ok) throw new ApiFault(400, "invalid_deep_card", why);
    }

    public static void Condition(DeepCondition c)
    {
        // The key must exist in Values and the value must equal one of its strings exactly; a null
        // condition, key or value fails the same way.
        Check(c is not null && c.Key is not null && c.Value is not null && Values.TryGetValue(c.Key, out var vs) &&
              Array.Exists(vs, v => v == c.Value), "Unknown condition key or value.");
    }

    public static DeepQuery Query(DeepQuery q)
    {
        // All and Any may both be empty, but together they hold at most 32 conditions; for example
        // 20 plus 13 is rejected.
        Check(q.All is not null && q.Any is not null && q.All.Length + q.Any.Length <= 32 && q.Limit is >= 1 and <= 50, "Invalid bounded condition query.");
        foreach (var c in q.All.Concat(q.Any)) Condition(c);
        Check(q.CardVersion is null or > 0, "Invalid exact version.");
        // A version on its own is refused because it would not say which card it belongs to.
        Check(q.CardVersion is null || q.CardId is not null, "Exact version needs card_id.");
        if (q.CardId is not null) Check(Rules.IdRegex().IsMatch(q.CardId), "Invalid card ID.");
        return q;
    }

    public static DeepCard Validate(DeepCard card)
    {
        // A default UpdatedAt counts as missing.
        Check(card.SchemaVersion == Schema && card.DictionaryVersion == Dictionary && card.CardVersion > 0 && card.UpdatedAt != default,
            "Unsupported schema, dictionary, version or date.");
        Check(card.ReviewState is "current" or "stale" or "temporarily_unreachable" or "auth_required" or "recipe_outdated" or "confirmed_retired",
            "Unknown review state.");
        // Zero evidence items are allowed, but then every claim must be "unknown", because other
        // conclusions need evidence references.
        Check(card.Profiles is { Length: >= 1 and <= 12 } && card.Evidence is { Length: <= 120 }, "Invalid profile/evidence count.");
        Check(card.Profiles.Select(p => p.ProfileId).Distinct().Count() == card.Profiles.Length &&
              card.Evidence.Select(e => e.EvidenceId).Distinct().Count() == card.Evidence.Length,
              "Duplicate identities.");
        foreach (var e in card.Evidence)
        {
            // The ID must be non-blank and the type one of four fixed values.
            Check(!string.IsNullOrWhiteSpace(e.EvidenceId) && e.EvidenceType is "documentation" or "static_code" or "upstream_ci" or "pelnoro_test",
                "Invalid evidence type/ID.");
            // Called only for its own checks; the return value is discarded.
            _ = PublicContributionValidation.PublicUrl(e.SourceUrl);
            Check(!string.IsNullOrWhiteSpace(e.Locator) && e.Excerpt is { Length: > 0 and <= 1600 } &&
                  !string.IsNullOrWhiteSpace(e.SourceVersion) && e.CollectedAt != default,
                "Evidence needs locator, bounded excerpt, version and date.");
            // Exactly 64 hex characters, upper or lower case.
            Check(e.ContentSha256 is { Length: 64 } && e.ContentSha256.All(Uri.IsHexDigit), "Evidence needs actual content digest.");
            // Each referenced profile ID must exist on this card, and an evidence item covers 1 to
            // 64 conditions, each checked against Values.
            Check(e.ProfileIds is { Length: > 0 } && e.ProfileIds.All(id => card.Profiles.Any(p => p.ProfileId == id)) &&
                  e.Covers is { Length: > 0 and <= 64 },
                "Evidence scope is missing.");
            foreach (var c in e.Covers) Condition(c);
            // Only this evidence type must carry an execution record with input category,
            // environment, result, checks and a record URL.
            if (e.EvidenceType == "pelnoro_test")
                Check(e.Execution is { InputCategory.Length: > 0, Environment.Length: > 0, Result.Length: > 0, Checks.Length: > 0 } &&
                      !string.IsNullOrWhiteSpace(e.Execution.RecordUrl),
                    "Site tests require actual execution and result checks.");
        }
        foreach (var p in card.Profiles)
        {
            Check(p.ProfileId is not null && Rules.IdRegex().IsMatch(p.ProfileId) && !string.IsNullOrWhiteSpace(p.ComponentVersion) &&
                  !string.IsNullOrWhiteSpace(p.Summary) && p.Claims is { Length: > 0 and <= 100 }, "Invalid profile.");
            foreach (var c in p.Claims)
            {
                // Claims reuse the condition rules by wrapping their key and value.
                Condition(new DeepCondition(c.Key, c.Value));
                Check(c.Conclusion is "supported" or "unsupported" or "unknown" && c.EvidenceRefs is not null, "Invalid claim conclusion.");
                // A claim that is supported or unsupported needs at least one reference, and each
                // one must name an evidence item that matches exactly. For profile p1 at component
                // version 2.1 claiming operation=ocr, the evidence needs SourceVersion "2.1", p1
                // in ProfileIds and operation=ocr in Covers.
                if (c.Conclusion == "unknown") Check(!string.IsNullOrWhiteSpace(c.UnknownReason), "Unknown requires a reason.");
                else Check(c.EvidenceRefs.Length > 0 && c.EvidenceRefs.All(id => card.Evidence.Any(e =>
                    e.EvidenceId == id && e.SourceVersion == p.ComponentVersion && e.ProfileIds.Contains(p.ProfileId) && e.Covers.Contains(new DeepCondition(c.Key, c.Value)))),
                    "Claim evidence does not cover this exact profile/version/condition.");
            }
            Check(p.Connection is not null && p.Connection.PricingStatus is "known" or "unknown" && p.Connection.QuotaStatus is "known" or "unknown",
                "Connection must state price/quota knowledge.");
            Check(p.Connection.Authentication is { Length: > 0 } && p.Connection.Protocol is { Length: > 0 } &&
                  p.Connection.Entry is { Length: > 0 } && p.Connection.Environment is not null,
                "Connection entry and prerequisites required.");
            // Entry may be something other than a web address; only absolute http or https entries
            // go through the public URL check.
            var hasUri = Uri.TryCreate(p.Connection.Entry, UriKind.Absolute, out var u) && u.Scheme is "http" or "https";
            if (hasUri) _ = PublicContributionValidation.PublicUrl(p.Connection.Entry);
            // The recipe ID uses the same ID pattern as profiles, the revision must be positive,
            // and there are 1 to 12 steps.
            Check(p.Recipe is not null && p.Recipe.RecipeId is not null && Rules.IdRegex().IsMatch(p.Recipe.RecipeId) && p.Recipe.Revision > 0 && p.Recipe.Steps is { Length: > 0 and <= 12 } &&
                  p.Recipe.RequiredCapabilities is not null && p.Recipe.Preconditions is not null,
                "Recipe requires versioned bounded steps.");
            Check(!string.IsNullOrWhiteSpace(p.Recipe.Validation) && !string.IsNullOrWhiteSpace(p.Recipe.FailureFallback) &&
                  !string.IsNullOrWhiteSpace(p.Recipe.InputContract) && !string.IsNullOrWhiteSpace(p.Recipe.OutputContract),
                "Recipe must state I/O, validation and failure.");
        }
        return card;
    }

    /// <summary>
    /// A question key counts as understood when any profile has a claim on it that is not
    /// "unknown", whether supported or unsupported. With claims only on operation and cpu_only,
    /// understood is 2 and pending is 11. With a null card, understood is 0 and pending and
    /// review_state are null.
    /// </summary>
    public static object Depth(DeepCard? card) => new
    {
        question_set = QuestionSet,
        total = QuestionKeys.Length,
        understood = card is null ? 0 : QuestionKeys.Count(k => card.Profiles.Any(p => p.Claims.Any(c => c.Key == k && c.Conclusion != "unknown"))),
        pending = card is null ? null : (int?)QuestionKeys.Count(k => !card.Profiles.Any(p => p.Claims.Any(c => c.Key == k && c.Conclusion != "unknown"))),
        review_state = card?.ReviewState
    };
}
