/*
 * Validates recipe contract sets against a deep card, resolves fixed profile references from a
 * card's JSON body, and assesses recipes without running them. Validate checks a whole set through
 * Require, which turns the first broken rule into a 400 ApiFault, and calls Reference, Io, Policy,
 * Strings and SuccessCheck for each recipe, step, link and alternative. Evaluate takes a recipe, a
 * resolver function and an optional scenario set. It turns each unresolved reference, link
 * conflict or unknown condition into a gap whose id is built from a digest. Matches is the shared
 * test that a reference still names a profile's component version and recipe revision.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace DaldeLio;

public sealed record RecipeRead(StructuredRecipe Contract, RecipeAssessment Assessment);

public static class RecipeContract
{
    /// <summary>
    /// Validate rejects any set whose SchemaVersion is not exactly this string.
    /// </summary>
    public const string Schema = "pelnoro.recipe-contracts.v1";

    /// <summary>
    /// The DoesNotReturnIf(false) attribute lets nullable analysis treat the condition as true
    /// after the call. Every validation failure surfaces as a 400 with the code
    /// invalid_recipe_contract and the given message.
    /// </summary>
    private static void Require([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok, string message)
    {
        if (!ok) throw new ApiFault(400, "invalid_recipe_contract", message);
    }
    /// <summary>
    /// Null passes, so callers that need a value add an explicit "is not null". Otherwise the
    /// string must be 1 to max characters (default 300) with no control characters, so "" and
    /// "a\nb" both fail.
    /// </summary>
    private static bool Text(string? s, int max = 300) => s is null || (s.Length>0 && s.Length<=max && !s.Any(char.IsControl));
    /// <summary>
    /// Null passes here too, and matching is ordinal and case-sensitive, so "Post" does not match
    /// "POST".
    /// </summary>
    private static bool Choice(string? s, params string[] values) => s is null || values.Contains(s, StringComparer.Ordinal);
    /// <summary>
    /// Accepts null or exactly three ASCII capitals such as "EUR"; "eur" and "EURO" fail.
    /// </summary>
    private static bool Currency(string? s) => s is null || (s.Length==3 && s.All(c=>c is>='A' and<='Z'));

    /// <summary>
    /// The three ids must match Rules.IdRegex and both versions must be positive. ComponentVersion
    /// is required text of at most 300 characters.
    /// </summary>
    internal static void Reference(RecipeReference r)
    {
        Require(r is not null && r.CardId is not null && Rules.IdRegex().IsMatch(r.CardId) && r.CardVersion>0 &&
            r.ProfileId is not null && Rules.IdRegex().IsMatch(r.ProfileId) && Text(r.ComponentVersion) && r.ComponentVersion is not null &&
            r.RecipeId is not null && Rules.IdRegex().IsMatch(r.RecipeId) && r.RecipeRevision>0,
            "Invalid fixed card/profile/component/recipe reference.");
    }
    /// <summary>
    /// When nullable is set, a null list passes. Otherwise the list must be non-null, hold at most
    /// max entries, each non-null text, and contain no ordinal duplicates, so ["a","a"] fails.
    /// </summary>
    private static void Strings(string[]? values, int max, bool nullable = false) => Require((nullable && values is null) || (values is not null && values.Length<=max && values.All(s=>Text(s) && s is not null) && values.Distinct(StringComparer.Ordinal).Count()==values.Length), "Invalid bounded declaration list.");
    /// <summary>
    /// Validates one step input or output: MaximumBytes may be absent or between zero and 1 GiB,
    /// and at most 64 fields are allowed.
    /// </summary>
    internal static void Io(RecipeIo io)
    {
        Require(io is not null && Text(io.Format) && Text(io.SchemaId) && Text(io.Semantics) && Text(io.Version) && Text(io.Encoding) &&
            io.MaximumBytes is null or >=0 and <= 1_073_741_824 && io.Fields is not null && io.Fields.Length<=64,
            "Invalid bounded IO declaration.");
        if (io.Image is not null) ImageDeliveryContract.ValidateSpec(io.Image, false);
        // The null check has to run before the duplicate-name check, because selecting Name from a
        // null field would throw instead of producing a 400.
        Require(io.Fields.All(f=>f is not null), "Null IO field.");
        Require(io.Fields.Select(f=>f.Name).Distinct(StringComparer.Ordinal).Count()==io.Fields.Length, "Duplicate IO fields.");
        // Field names are 1 to 80 letters, digits or underscores. A null Type or Unit passes, and
        // Evaluate then matches the field only against one whose Type and Unit are also null.
        foreach (RecipeField f in io.Fields) Require(f is not null &&
            f.Name is not null && f.Name.Length is>0 and<=80 && f.Name.All(c=>char.IsLetterOrDigit(c) || c=='_') &&
            Choice(f.Type, "string","number","integer","boolean","object","array","file") && Text(f.Unit),
            "Invalid public IO field/type/unit.");
    }
    /// <summary>
    /// Data class, currency and the three optional lists are bounded here. The cost cap of
    /// 100,000,000,000 minor units is the same cap Validate applies to each step.
    /// </summary>
    internal static void Policy(RecipePolicy policy)
    {
        Require(policy is not null && Choice(policy.DataClass, "public","private") && Text(policy.Region) && Currency(policy.Currency) &&
            policy.MaximumCostMinor is null or >=0 and <= 100_000_000_000, "Invalid public scenario policy.");
        Strings(policy.AllowedRecipients, 30, true);
        Strings(policy.AvailableTools, 12, true);
        Strings(policy.AuthorizationKinds, 12, true);
    }
    /// <summary>
    /// Unlike most fields here, Kind is required; Expected may be null or up to 1000 characters.
    /// </summary>
    internal static void SuccessCheck(RecipeSuccessCheck check) => Require(check is not null && Choice(check.Kind, "output_schema","output_contains","human_confirmation","exit_code","file_exists") && check.Kind is not null && Text(check.Expected,1000), "Invalid declarative success check.");

    /// <summary>
    /// Returns the same set instance once every rule passes. The first broken rule throws, so
    /// nothing is accepted in part. Each anchor must carry exactly cardId and cardVersion and match
    /// a profile in depth.
    /// </summary>
    public static RecipeContractSet Validate(RecipeContractSet? set, string cardId, int cardVersion, DeepCard depth)
    {
        Require(set is not null && set.SchemaVersion==Schema && set.CardVersion==cardVersion && set.Recipes is not null &&
            set.Recipes.Length is>=1 and<=12,
            "Recipe extension must bind its exact card version.");
        // Anchors are checked for null first so that the next check can read ProfileId without
        // throwing. Duplicate anchor profiles are rejected, which allows at most one recipe per
        // profile.
        Require(set!.Recipes.All(r=>r is not null && r.Anchor is not null), "Missing recipe anchor.");
        Require(set.Recipes.Select(r=>r.Anchor.ProfileId).Distinct(StringComparer.Ordinal).Count()==set.Recipes.Length,
            "One structured recipe per anchor profile.");
        foreach (StructuredRecipe recipe in set.Recipes)
        {
            Reference(recipe.Anchor);
            // SingleOrDefault returns null when no profile has this id and throws
            // InvalidOperationException when more than one does.
            DeepProfile? profile = depth.Profiles.SingleOrDefault(p=>p.ProfileId==recipe.Anchor.ProfileId);
            Require(recipe.Anchor.CardId==cardId && recipe.Anchor.CardVersion==cardVersion && profile is not null && Matches(recipe.Anchor,profile),
                "Anchor does not match the exact stored profile/recipe.");
            // A recipe is a chain: n steps need exactly n-1 links, so 3 steps need 2 links and a
            // single step needs none.
            Require(recipe.Steps is not null && recipe.Steps.Length is>=1 and<= 8 && recipe.Links is not null &&
                recipe.Links.Length==recipe.Steps.Length-1 && recipe.Policy is not null,
                "Only a bounded, explicitly ordered linear recipe is supported.");
            // The null-conditional makes a null first step fail this rule with a 400 rather than a
            // null-reference exception.
            Require(recipe.Steps[0]?.Reference==recipe.Anchor, "First step must use the exact anchor reference.");
            Require(recipe.Steps.All(s=>s is not null), "Null recipe step.");
            // Step ids must be unique because links and scenario evidence name steps only by id.
            Require(recipe.Steps.Select(s=>s.StepId).Distinct(StringComparer.Ordinal).Count()==recipe.Steps.Length, "Duplicate step identity.");
            foreach (RecipeStep step in recipe.Steps)
            {
                Require(step is not null && step.StepId is not null && Rules.IdRegex().IsMatch(step.StepId) &&
                    step.Invocation is not null && step.Retrieval is not null && step.SuccessChecks is not null &&
                    step.SuccessChecks.Length<=12 && step.Alternatives is not null && step.Alternatives.Length<=8,
                    "Invalid recipe step.");
                // Each step reference is validated like the anchor, but only the first step is
                // tied to a profile in depth here. Evaluate checks the other steps through its
                // resolver.
                Reference(step!.Reference);
                Io(step.Input); Io(step.Output);
                Strings(step.EvidenceRefs, 20);
                RecipeInvocation i = step.Invocation;
                // A null Mode, Method, Authentication or Basis passes these choices, but Cost
                // itself must be present.
                Require(Choice(i.Mode, "cli","sdk","api","browser","desktop_gui","human_handoff") && Text(i.Entry,2000) &&
                    Choice(i.Method,"GET","POST") && Choice(i.Authentication,"none","api_key","oauth","browser_login","human_confirmation") &&
                    Choice(i.ExecutionLocation,"local","remote") && Text(i.Recipient) && i.Cost is not null &&
                    i.Cost.MaximumMinor is null or >=0 and <= 100_000_000_000 && Currency(i.Cost.Currency) &&
                    Choice(i.Cost.Basis,"per_task","per_task_including_setup"), "Invalid invocation/cost declaration.");
                Strings(i.CallerTools, 12, true); Strings(i.Regions, 30, true);
                // The api, browser and human_handoff modes must carry a URL that
                // PublicContributionValidation.PublicUrl accepts. Any other mode, including null,
                // may only name a program or symbol of up to 150 characters, such as "ffmpeg", so
                // spaces and slashes are refused.
                if (i.Entry is not null) {
                    if (i.Mode is "api" or "browser" or "human_handoff") PublicContributionValidation.PublicUrl(i.Entry);
                    else Require(i.Entry.Length <= 150 && i.Entry.All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or ':' or '_'), "Local entry is a public program/symbol, not a command containing private paths or credentials.");
                }
                Require(Choice(step.Retrieval.Mode, "stdout","file","download","human_handoff") && Text(step.Retrieval.Locator,2000), "Invalid output retrieval.");
                // Only download may point to a URL. Every other mode, including null, must use one
                // of the symbolic locators stdout, client_owned_output or human_confirmation.
                if (step.Retrieval.Locator is not null) { if (step.Retrieval.Mode == "download") PublicContributionValidation.PublicUrl(step.Retrieval.Locator); else Require(step.Retrieval.Locator is "stdout" or "client_owned_output" or "human_confirmation", "Use symbolic client-owned output, never private file paths."); }
                foreach (RecipeSuccessCheck c in step.SuccessChecks) SuccessCheck(c);
                foreach (RecipeAlternative a in step.Alternatives)
                {
                    Require(a is not null && Choice(a.Mode,"return_unknown","human_handoff","capability_ref") && a.ReasonCode is not null && Rules.IdRegex().IsMatch(a.ReasonCode),
                        "Invalid failure alternative.");
                    // Only capability_ref alternatives carry a reference, which is validated like
                    // any other; return_unknown and human_handoff must leave it null.
                    if (a.Mode=="capability_ref") { Require(a.Reference is not null, "Alternative requires a fixed reference."); Reference(a.Reference); }
                    else Require(a.Reference is null, "No guessed reference for an unknown or human fallback.");
                }
            }
            Policy(recipe.Policy);
            // Link i must join step i to step i+1 by StepId, so links cannot skip, reorder or
            // branch. Each scenario evidence entry must name one of the two steps its link joins.
            for (int i=0;i<recipe.Links.Length;i++)
            {
                RecipeLink link = recipe.Links[i];
                Require(link is not null && link.From==recipe.Steps[i].StepId && link.To==recipe.Steps[i+1].StepId &&
                    Choice(link.DeclaredState,"proposed","interface_compatible","scenario_tested") &&
                    link.ScenarioEvidence is not null && link.ScenarioEvidence.Length<=20,
                    "Links must connect adjacent explicit steps; no planner or implicit transformation.");
                foreach (RecipeScenarioRef item in link.ScenarioEvidence) Require(item is not null && (item.StepId==link.From || item.StepId==link.To) && Text(item.EvidenceId) && item.EvidenceId is not null, "Invalid scenario evidence reference.");
            }
        }
        return set!;
    }
    /// <summary>
    /// Compares profile id, component version, recipe id and recipe revision only; Validate checks
    /// the card id and version separately.
    /// </summary>
    public static bool Matches(RecipeReference r, DeepProfile p) => r.ProfileId==p.ProfileId && r.ComponentVersion==p.ComponentVersion && r.RecipeId==p.Recipe.RecipeId && r.RecipeRevision==p.Recipe.Revision;
    /// <summary>
    /// Parses the card body and raises a 404 fault when the depth or the profile is missing. It
    /// validates the card with DeepCardContract before use and returns it with the body's
    /// service_id and version.
    /// </summary>
    public static RecipeResolvedProfile Resolve(RecipeReference reference, JsonObject body) {
        DeepCard card = CatalogStore.ParseDepth(body) ?? throw new ApiFault(404, "recipe_profile_unavailable", "No deep profile at the fixed version.");
        DeepCardContract.Validate(card); DeepProfile profile = card.Profiles.SingleOrDefault(p=>p.ProfileId==reference.ProfileId) ?? throw new ApiFault(404,"profile_not_found","Fixed profile is unavailable.");
        return new(body["service_id"]!.GetValue<string>(), body["version"]!.GetValue<int>(), card, profile);
    }
    /// <summary>
    /// Checks a validated linear recipe against its own declarations only: each step's fixed
    /// reference must still resolve to its profile, and each link compares the earlier step's output
    /// with the next step's input (format, schema, semantics, version, encoding, size and required
    /// fields). A null on either side is unknown, never compatible. Nothing is executed; a scenario
    /// set can at most raise a link's verification to what its receipts prove.
    /// </summary>
    public static RecipeAssessment Evaluate(StructuredRecipe recipe, Func<RecipeReference, RecipeResolvedProfile?> resolve, RecipeScenarioSet? scenarios)
    {
        // Gap ids are "rgap-" plus the first 32 characters of a digest computed from only the
        // reference, code and path.
        var gaps = new List<RecipePublicGap>();
        void Gap(string code, string state, RecipeReference reference, string path) =>
            gaps.Add(new("rgap-" + RecipeScenarioContract.Digest(new { reference, code, path })[..32], code, state, reference, path));
        foreach (var step in recipe.Steps)
        {
            RecipeResolvedProfile? resolved;
            // Only ApiFault is caught, so a missing card or profile becomes a
            // deep_profile_not_covered gap, while any other exception escapes.
            try { resolved = resolve(step.Reference); } catch (ApiFault) { resolved = null; }
            // A resolved profile also counts as not covered when its component version or recipe
            // revision no longer equals the step's reference.
            if (resolved is null || !Matches(step.Reference, resolved.Profile)) Gap("deep_profile_not_covered", "unknown", step.Reference, "steps." + step.StepId + ".reference");
        }
        // Scenarios are verified at the current UTC time. Link verification keeps only
        // scenario_tested or synthetic_consistent, so any other state, or no scenario set at all,
        // reads as unverified.
        var scenario = scenarios is null ? null : RecipeScenarioContract.Verify(recipe, scenarios, resolve, DateTimeOffset.UtcNow);
        var verification = scenario?.State is "scenario_tested" or "synthetic_consistent" ? scenario.State : "unverified";
        var links = new List<RecipeLinkAssessment>();
        for (int i = 0; i < recipe.Links.Length; i++)
        {
            // Each link compares step i's output with step i+1's input, and every gap it finds is
            // filed under the receiving step's reference.
            RecipeIo output = recipe.Steps[i].Output, input = recipe.Steps[i + 1].Input; var to = recipe.Steps[i + 1];
            var conflicts = new List<string>(); var unknown = new List<string>();
            // Comparison is ordinal, so "JSON" and "json" conflict; a null on either side records
            // the field as unknown rather than as a match.
            void Same(string field, string? a, string? b) { if (a is null || b is null) unknown.Add(field); else if (!string.Equals(a, b, StringComparison.Ordinal)) conflicts.Add(field); }
            Same("format", output.Format, input.Format); Same("schema_id", output.SchemaId, input.SchemaId); Same("semantics", output.Semantics, input.Semantics);
            Same("version", output.Version, input.Version); Same("encoding", output.Encoding, input.Encoding);
            // An output that may be larger than the next input accepts is a conflict; an unstated
            // limit on either side leaves the size unknown.
            if (output.MaximumBytes is null || input.MaximumBytes is null) unknown.Add("maximum_bytes");
            else if (output.MaximumBytes > input.MaximumBytes) conflicts.Add("maximum_bytes");
            // Only required inputs are compared. A missing output field is a conflict when the
            // output sets FieldsComplete and unknown otherwise. A present field conflicts on any
            // difference in Type or Unit, and two null units count as equal.
            foreach (var field in input.Fields.Where(f => f.Required == true))
            {
                var given = output.Fields.FirstOrDefault(f => f.Name == field.Name);
                if (given is null) { if (output.FieldsComplete == true) conflicts.Add("fields." + field.Name); else unknown.Add("fields." + field.Name); }
                else if (given.Type != field.Type || given.Unit != field.Unit) conflicts.Add("fields." + field.Name);
            }
            foreach (var f in conflicts) Gap("condition_conflict", "incompatible", to.Reference, "steps." + to.StepId + ".input." + f);
            foreach (var f in unknown) Gap("condition_unknown", "unknown", to.Reference, "steps." + to.StepId + ".input." + f);
            // Conflicts outrank unknowns. For example, a null schema_id on one side plus an output
            // of 2048 bytes against an input of 1024 gives "incompatible" with the reasons
            // maximum_bytes_mismatch and schema_id_unknown.
            links.Add(new(recipe.Links[i].From, recipe.Links[i].To, recipe.Links[i].DeclaredState,
                conflicts.Count > 0 ? "incompatible" : unknown.Count > 0 ? "unknown" : "compatible", verification,
                [.. conflicts.Select(f => f + "_mismatch"), .. unknown.Select(f => f + "_unknown")]));
        }
        // Any incompatible link wins. Otherwise any gap makes the recipe unknown, including an
        // uncovered profile on a step whose links are all compatible, and so does any unknown
        // link.
        var state = links.Any(l => l.Compatibility == "incompatible") ? "incompatible"
            : gaps.Count > 0 || links.Any(l => l.Compatibility == "unknown") ? "unknown" : "interface_compatible";
        // The declared maximum is the sum of every step's maximum in the policy currency; one
        // unstated or other-currency step leaves it unknown.
        long? cost = recipe.Steps.All(s => s.Invocation.Cost.MaximumMinor is not null && s.Invocation.Cost.Currency == recipe.Policy.Currency && recipe.Policy.Currency is not null)
            ? recipe.Steps.Sum(s => s.Invocation.Cost.MaximumMinor!.Value) : null;
        // For example, steps costing 300 and 450 in EUR under an EUR policy give 750. A validated
        // recipe sums at most 8 × 100,000,000,000, well within long. The second value passes the
        // raw scenario state through, so it can differ from the links' verification, and a null
        // policy currency becomes "unknown".
        return new(state, scenario?.State ?? "unverified", cost, recipe.Policy.Currency ?? "unknown", links.ToArray(), gaps.ToArray()) { Scenario = scenario };
    }
}
