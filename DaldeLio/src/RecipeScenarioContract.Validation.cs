/*
 * Checks submitted scenario receipts and decides whether a structured recipe counts as tested.
 * Validate enforces the shape, size and value limits of a receipt set and throws one generic 400
 * fault at the first violation. Verify then compares each receipt whose anchor matches the recipe
 * against the recipe itself: order-independent SHA-256 digests, time windows, resolved source
 * evidence, steps, costs and links. Verify returns the first receipt with no mismatch as
 * synthetic-consistent or, once the optional verifier confirms it, as scenario-tested. Otherwise
 * it returns "unverified" with every collected reason, without duplicates.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DaldeLio;

/// <summary>Bounded public execution evidence bound to one exact structured contract.</summary>
public static class RecipeScenarioContract
{
    /// <summary>Canonical receipt schema.</summary>
    public const string Schema = "pelnoro.recipe-scenarios.v1";

    /// <summary>
    /// Only exactly 64 hex digits pass, in either letter case, which is the length of a hex SHA-256
    /// digest; null fails because a null length never equals 64.
    /// </summary>
    private static bool Hash(string? value)
    {
        return value?.Length == 64 && value.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// Null passes, so callers that need a value add their own null check. Any other value must
    /// have 1 to max characters drawn from letters, digits and . _ : + - , so with max 3, "EURO"
    /// fails.
    /// </summary>
    private static bool Symbol(string? value, int max = 100)
    {
        return value is null || value.Length > 0 && value.Length <= max &&
               value.All(c => char.IsLetterOrDigit(c) || c is '.' or '_' or ':' or '+' or '-' or ',');
    }

    private static bool Result(string? value)
    {
        return value is null or "passed" or "failed" or "partial" or "unknown";
    }

    /// <summary>
    /// The attribute lets nullable analysis treat the condition as true once this returns. Every
    /// failure raises the same 400 fault, which does not say which field failed.
    /// </summary>
    private static void Require([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok)
    {
        if (!ok)
            throw new ApiFault(StatusCodes.Status400BadRequest, "invalid_recipe_scenario", "Invalid bounded public scenario receipt.");
    }

    private static void Environment(RecipeScenarioEnvironment? e)
    {
        // A missing environment passes validation; Verify separately requires all three fields.
        if (e is null) return;
        Require(e.RuntimeOs is null or "windows" or "linux" or "macos" or "browser");
        Require(Symbol(e.RuntimeVersion) && e.Architecture is null or "x64" or "arm64" or "x86" or "browser");
    }

    /// <summary>Computes the stable content digest for one wire shape.</summary>
    public static string Digest<T>(T value)
    {
        // Properties are sorted before hashing, so two values with equal content but different
        // property order give the same lowercase hex digest.
        var node = CanonicalNode<T>(JsonSerializer.SerializeToNode(value, Json.Options));
        var json = node!.ToJsonString(Json.Options);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    }

    /// <summary>
    /// Works recursively: objects are rebuilt with keys in ordinal order, and arrays keep their
    /// element order. Leaves are deep-cloned because a JsonNode that already has a parent cannot be
    /// added to a new tree.
    /// </summary>
    internal static JsonNode? CanonicalNode<T>(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject obj:
                return new JsonObject(obj.OrderBy(p => p.Key, StringComparer.Ordinal)
                    .Select(p => KeyValuePair.Create(p.Key, CanonicalNode<T>(p.Value)))
                    .ToArray());
            case JsonArray arr:
                return new JsonArray(arr.Select(CanonicalNode<T>).ToArray());
            default:
                return node?.DeepClone();
        }
    }

    /// <summary>Computes the exact executable-contract fingerprint.</summary>
    public static string Fingerprint(StructuredRecipe recipe)
    {
        // Every link is reset to "proposed" with no scenario evidence, so the fingerprint stays
        // the same as link states change or evidence is attached.
        return Digest(recipe with
        {
            Links = [.. recipe.Links.Select(l => l with { DeclaredState = "proposed", ScenarioEvidence = [] })]
        });
    }

    /// <summary>Validates all public receipt and execution invariants.</summary>
    public static RecipeScenarioSet Validate(RecipeScenarioSet? set, int cardVersion)
    {
        // A null Records array makes the lifted comparison false and is rejected, as is any set
        // with more than 12 records.
        Require(set?.SchemaVersion == Schema && set.CardVersion == cardVersion && set.Records?.Length <= 12);
        Environment(set!.Environment);
        // Record ids must be present and unique across the set, and every receipt hash must be a
        // 64-digit hex string.
        Require(set.Records.All(r => r != null && Symbol(r.RecordId) && r.RecordId != null && Symbol(r.EvidenceId) &&
                                     r.EvidenceId != null && Hash(r.ReceiptSha256)) &&
                set.Records.Select(r => r.RecordId).Distinct().Count() == set.Records.Length);
        foreach (var evidence in set.Records)
        {
            var r = evidence.Receipt;
            // A record without a receipt is allowed here; Verify never matches it, because its
            // anchor comparison needs a receipt.
            if (r is null) continue;
            // A null Steps or Links array fails the length comparison, which makes the later
            // null-forgiving uses safe.
            Require(r.Anchor != null && Hash(r.ContractSha256) &&
                    r.Scope is "synthetic_fixture" or "public_execution" &&
                    r.InputCategory is "public_synthetic" or "public_document" or "public_table" or "public_text" &&
                    r.Policy != null && Result(r.Result) && r.Steps?.Length <= 8 &&
                    r.Links?.Length <= 7);
            PublicContributionValidation.PublicUrl(r.RecordUrl);
            Environment(r.Environment);
            RecipeContract.Reference(r.Anchor);
            RecipeContract.Policy(r.Policy);
            foreach (var step in r.Steps!)
            {
                Require(step != null && Symbol(step.StepId) && step.StepId != null && step.Reference != null &&
                        step.Input != null && step.Output != null && step.Checks?.Length <= 12 && Result(step.Result) &&
                        step.ActualCostMinor is null or >= 0 and <= 100000000000 &&
                        Symbol(step.Currency, 3) && Symbol(step.Recipient) &&
                        step.ExecutionLocation is null or "local" or "remote");
                foreach (var check in step.Checks!)
                    Require(check is not null && check.Check != null && Result(check.Result));
            }
            foreach (var link in r.Links!)
                Require(link is not null && Symbol(link.From) && Symbol(link.To) && Result(link.Result));
            // Contract-level checks run only after every step, check and link has passed the shape
            // checks, so they never see null parts.
            foreach (var step in r.Steps!)
            {
                RecipeContract.Reference(step.Reference);
                RecipeContract.Io(step.Input);
                RecipeContract.Io(step.Output);
                foreach (var check in step.Checks!)
                    RecipeContract.SuccessCheck(check.Check);
            }
        }

        // The set is returned as passed in, without changes.
        return set;
    }

    /// <summary>Re-resolves exact identities and returns synthetic or trusted-verified state only.</summary>
    public static RecipeScenarioAssessment Verify(
        StructuredRecipe recipe,
        RecipeScenarioSet? set,
        Func<RecipeReference, RecipeResolvedProfile?> resolve,
        DateTimeOffset now,
        IRecipeScenarioVerifier? verifier = null)
    {
        // Every failure reports the set's environment, even though it names no record.
        RecipeScenarioAssessment Fail(params string[] reasons) =>
            new("unverified", null, null, set?.Environment, reasons);

        if (set is null)
            return Fail("exact_scenario_receipt_missing");
        // All three environment fields are needed, because they feed the label comparison and the
        // runtime OS support check below.
        if (set.Environment?.RuntimeOs is null || set.Environment.RuntimeVersion is null || set.Environment.Architecture is null)
            return Fail("scenario_environment_unknown");
        // Receipts anchored to other recipes are skipped silently; a failure happens only when
        // none match.
        var matching = set.Records.Where(r => r.Receipt?.Anchor == recipe.Anchor).ToArray();
        if (matching.Length == 0)
            return Fail("scenario_anchor_mismatch");
        var reasons = new List<string>();
        // Each receipt collects its own reasons. The first receipt that ends with none decides the
        // result, so record order matters when several would pass.
        foreach (var evidence in matching)
        {
            var r = evidence.Receipt!;
            var rec = new List<string>();
            // The comparison ignores case because stored hashes may be uppercase, while Digest
            // always produces lowercase.
            if (!string.Equals(evidence.ReceiptSha256, Digest(r), StringComparison.OrdinalIgnoreCase))
                rec.Add("receipt_digest_mismatch");
            if (r.ContractSha256 != Fingerprint(recipe)) rec.Add("scenario_contract_mismatch");
            if (r.Environment != set.Environment || Digest(r.Policy) != Digest(recipe.Policy))
                rec.Add("scenario_context_mismatch");
            // Requires ExecutedAt <= now < ValidUntil, with ValidUntil after ExecutedAt. For
            // example, a receipt executed at 10:00 and valid until 12:00 passes at 11:00 and fails
            // at 12:00.
            if (r.ExecutedAt is null || r.ValidUntil is null || r.ExecutedAt > now || r.ValidUntil <= now || r.ValidUntil <= r.ExecutedAt)
                rec.Add("scenario_time_unknown_or_expired");
            if (r.Result != "passed") rec.Add("scenario_not_passed");
            RecipeResolvedProfile? resolvedEvidence = null;
            // A resolve failure is recorded, and the null result then also triggers the scope
            // reason below.
            try { resolvedEvidence = resolve(recipe.Anchor); }
            catch (ApiFault) { rec.Add("scenario_source_unavailable"); }
            var sourceEvidence = resolvedEvidence?.Card.Evidence.SingleOrDefault(e => e.EvidenceId == evidence.EvidenceId);
            // The anchor must resolve to the same card and version, a matching profile and a
            // "current" review state. Its evidence entry must have type "pelnoro_test", the
            // anchor's component version and the anchor's profile id.
            if (resolvedEvidence is null ||
                resolvedEvidence.CardId != recipe.Anchor.CardId ||
                resolvedEvidence.CardVersion != recipe.Anchor.CardVersion ||
                !RecipeContract.Matches(recipe.Anchor, resolvedEvidence.Profile) ||
                resolvedEvidence.Card.ReviewState != "current" ||
                sourceEvidence?.EvidenceType != "pelnoro_test" ||
                sourceEvidence.SourceVersion != recipe.Anchor.ComponentVersion ||
                !sourceEvidence.ProfileIds.Contains(recipe.Anchor.ProfileId))
            {
                rec.Add("scenario_execution_evidence_scope_unconfirmed");
            }
            else if (!string.Equals(sourceEvidence.ContentSha256, evidence.ReceiptSha256,
                         StringComparison.OrdinalIgnoreCase) ||
                     sourceEvidence.SourceUrl != r.RecordUrl ||
                     sourceEvidence.CollectedAt < r.ExecutedAt ||
                     sourceEvidence.CollectedAt > now ||
                     sourceEvidence.Execution is not { } evidenceExecution ||
                     evidenceExecution.RecordUrl != r.RecordUrl ||
                     evidenceExecution.Result != "passed" ||
                     evidenceExecution.InputCategory != r.InputCategory ||
                     evidenceExecution.Environment != EnvironmentLabel(set.Environment))
            {
                rec.Add("scenario_receipt_source_unconfirmed");
            }
            // Step counts must match exactly, with no duplicate step ids in the receipt.
            if (r.Steps!.Length != recipe.Steps.Length || r.Steps.Select(s => s.StepId).Distinct().Count() != r.Steps.Length)
                rec.Add("scenario_steps_incomplete");
            long totalCost = 0;
            var allKnown = true;
            foreach (var step in recipe.Steps)
            {
                var actual = r.Steps.FirstOrDefault(s => s.StepId == step.StepId);
                // A missing or re-referenced step skips its remaining checks; the reason already
                // recorded makes this receipt fail anyway.
                if (actual is null || actual.Reference != step.Reference)
                {
                    rec.Add("scenario_step_reference_mismatch");
                    continue;
                }
                if (actual.Result != "passed" ||
                    Digest(actual.Input) != Digest(step.Input) || Digest(actual.Output) != Digest(step.Output))
                    rec.Add("scenario_step_io_or_result_mismatch");
                // Each recipe check must be matched by exactly one passed check, and there must be
                // at least one check. For example, recipe [a,b] against receipt [a passed, a
                // passed] matches the length but fails on b.
                if (actual.Checks.Length != step.SuccessChecks.Length || step.SuccessChecks.Length == 0 ||
                    step.SuccessChecks.Any(c => actual.Checks.Count(a => a.Check == c && a.Result == "passed") != 1))
                    rec.Add("scenario_success_checks_incomplete");
                RecipeResolvedProfile? resolvedStep = null;
                // Resolve faults are ignored here; the null result is reported as an unsupported
                // environment.
                try { resolvedStep = resolve(step.Reference); }
                catch (ApiFault) { }
                if (resolvedStep is null ||
                    DeepCardMatcher.Evaluate(resolvedStep.Card, resolvedStep.Profile,
                        new DeepCondition("runtime_os", set.Environment.RuntimeOs!)).State != "T")
                    rec.Add("scenario_environment_not_supported");
                if (actual.Uploaded != step.Invocation.UploadRequired ||
                    actual.Retained != step.Invocation.RetainsData ||
                    actual.Recipient != step.Invocation.Recipient ||
                    actual.ExecutionLocation != step.Invocation.ExecutionLocation)
                    rec.Add("scenario_privacy_mismatch");
                // A missing cost or a currency different from the recipe's marks the total as
                // unknown, not merely this step.
                if (actual.ActualCostMinor is null || actual.Currency != recipe.Policy.Currency)
                {
                    allKnown = false;
                    rec.Add("scenario_cost_unknown_or_currency_mismatch");
                }
                else
                {
                    // The addition is checked, so an overflowing sum throws instead of wrapping.
                    totalCost = checked(totalCost + actual.ActualCostMinor.Value);
                    if (actual.ActualCostMinor > step.Invocation.Cost.MaximumMinor)
                        rec.Add("scenario_step_cost_exceeded");
                }
            }
            // Costs of 300 and 500 give 800, which fails under a 700 cap or when the policy has no
            // cap.
            if (!allKnown || recipe.Policy.MaximumCostMinor is null || totalCost > recipe.Policy.MaximumCostMinor)
                rec.Add("scenario_total_cost_unconfirmed");
            // Each recipe link needs exactly one passed receipt link with the same endpoints, and
            // the link counts must be equal.
            if (r.Links.Length != recipe.Links.Length ||
                recipe.Links.Any(l => r.Links.Count(a => a.From == l.From && a.To == l.To && a.Result == "passed") != 1))
                rec.Add("scenario_connections_incomplete");
            if (rec.Count == 0)
            {
                // A synthetic fixture with synthetic input counts only as consistent and never as
                // tested.
                if (r.Scope == "synthetic_fixture" && r.InputCategory == "public_synthetic")
                {
                    return new RecipeScenarioAssessment(
                        "synthetic_consistent", evidence.RecordId, r.Scope, set.Environment, ["synthetic_receipt_only"]);
                }
                // A receipt where only one of scope and input category is synthetic is rejected.
                if (r.Scope == "synthetic_fixture" || r.InputCategory == "public_synthetic")
                {
                    rec.Add("synthetic_identity_mismatch");
                }
                else
                {
                    RecipeScenarioTrust? trust = null;
                    // With no verifier, or if the verifier faults, trust stays null and the
                    // receipt is reported as unverifiable.
                    try { trust = verifier?.Verify(r, evidence.ReceiptSha256); }
                    catch (ApiFault) { }
                    // Trust must name an accepted kind, a valid audit id, public execution scope,
                    // the same receipt hash, and a verification time between execution and now.
                    if (trust is { Kind: "site_execution" or "trusted_review" } &&
                        trust.AuditId is not null && Symbol(trust.AuditId) &&
                        trust.Scope == "public_execution" &&
                        string.Equals(trust.ReceiptSha256, evidence.ReceiptSha256, StringComparison.OrdinalIgnoreCase) &&
                        trust.VerifiedAt >= r.ExecutedAt && trust.VerifiedAt <= now)
                    {
                        return new RecipeScenarioAssessment(
                            "scenario_tested", evidence.RecordId, r.Scope, set.Environment, [])
                        {
                            Trust = trust
                        };
                    }
                    rec.Add("trusted_execution_verification_unavailable");
                }
            }
            reasons.AddRange(rec);
        }
        // No receipt passed, so the result carries the union of every receipt's reasons, with
        // duplicates removed.
        return Fail([.. reasons.Distinct()]);
    }

    /// <summary>Human-readable public environment label.</summary>
    public static string EnvironmentLabel(RecipeScenarioEnvironment e) =>
        $"{e.RuntimeOs}/{e.RuntimeVersion}/{e.Architecture}";
}
