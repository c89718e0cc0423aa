/*
 * Builds the task answer for a deep query and checks each structured recipe against the task.
 * ResolveTask fixes a snapshot hash of the published directory and turns each matching card, or
 * each of its deep profiles, into a candidate. It collects gaps from the conditions and from
 * TaskGaps, which reports them through the gap callback. It then derives each candidate's state,
 * sorts the candidates and pages every state group with the same offset and limit. TaskGaps
 * depends only on its arguments and writes nothing except through that callback.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DaldeLio;

public sealed partial class CatalogStore
{
    /// <summary>
    /// The task answer ResolveDeep gives a query with a task: one candidate per deep profile of every
    /// published card the query text fits (a card without current depth stands once, not covered), each
    /// checked against the query conditions, its structured recipe and the task's policy, input and
    /// output. Hard constraints sort candidates into full, partial, conflict and not covered before each
    /// group is paged; an unknown stays a gap and never counts as satisfied.
    /// </summary>
    TaskAnswerResult ResolveTask(DeepQuery query, string origin)
    {
        var source = DeepPublished(origin, query.CardId, query.CardVersion);
        // The same snapshot as the legacy answer; a continuation against a changed directory is
        // refused instead of mixing two snapshots' pages.
        var snapshot = Hash(string.Join("\n", source.Select(x => $"{x.Body["service_id"]}:{x.Body["version"]}:{Hash(x.Body.ToJsonString(Json.Options))}")));
        // A first request without a snapshot always proceeds; the snapshot computed here is
        // returned and carried into the continuation URL.
        if (query.Snapshot is not null && query.Snapshot != snapshot) throw Fault("task_snapshot_changed", "The directory changed since this snapshot; start again at offset 0.", 409);
        var task = query.Task;
        // Only a 404 is turned into null, so a referenced card that has gone missing does not fail
        // the whole answer; any other fault propagates.
        JsonObject? ReadReference(RecipeReference r) { try { return ReadCapabilityVersion(r.CardId, origin, r.CardVersion); } catch (ApiFault f) when (f.Status == 404) { return null; } }
        // Only registered public gap codes can have a queued public gap; a reference that no longer
        // has a public scope has none either.
        PublicGapLink? Link(RecipeReference? reference, string cardId, int version, string code, string? key)
        {
            // Codes outside these four, and any ApiFault from the lookup, yield no link rather
            // than an error.
            if (code is not ("deep_profile_not_covered" or "condition_unknown" or "condition_conflict" or "structured_recipe_unknown")) return null;
            try { return FindPublicGap(new PublicGapSubject(cardId, version, reference!), code, key, origin); } catch (ApiFault) { return null; }
        }
        var found = new List<(int Score, TaskAnswerCandidate Candidate, RecipeAlternative[] Alternatives)>();
        foreach (var (stored, deep) in source)
        {
            // Cards that do not match the query text produce no candidate at all, not even a
            // not_covered one.
            var match = ResolveMatch(stored, deep, query, origin); if (match.State == "no_match") continue;
            var id = match.CardId; var version = match.CardVersion;
            // For example, path "/api/v1/capabilities/", id "c1", version 3 and profile "p a" give
            // origin + "/api/v1/capabilities/c1?version=3&profile_id=p%20a"; a null profile drops
            // the profile_id part.
            string Url(string path, string? profile) => origin.TrimEnd('/') + path + id + "?version=" + version + (profile is null ? "" : "&profile_id=" + Uri.EscapeDataString(profile));
            CapabilityDepthRead? read = null;
            // The projection runs on a deep clone, so the stored body is left unchanged; a 409
            // from it leaves read null and sends the card down the not-covered path.
            try { read = JsonSerializer.Deserialize<CapabilityDepthRead>(CapabilityReadProjection.Apply(stored.DeepClone().AsObject(), origin, null, ReadReference)["deep_read"], Json.Options); }
            catch (ApiFault f) when (f.Status == 409) { }
            if (match.State is "legacy_profile_only" or "not_checked" || read is null)
            {
                // A query filtered to one profile cannot be answered by a card-level row, so such
                // cards are dropped.
                if (query.ProfileId is not null) continue;
                // The order matters: not_checked wins even when read is null, then a null read
                // gives depth_scope_invalid, and only the remaining legacy_profile_only case gives
                // deep_profile_not_covered.
                var code = match.State == "not_checked" ? "depth_requires_review" : read is null ? "depth_scope_invalid" : "deep_profile_not_covered";
                // Of these three codes only deep_profile_not_covered is accepted by Link, so only
                // that case can carry a public gap.
                var gap = new TaskAnswerGap(code, "unknown", "deep_card", null!) { PublicGap = Link(null, id, version, code, null) };
                found.Add((match.Score, new(id, version, null!, match.Title, "not_covered", match.State, [], [], null!, "no_applicable_depth", [gap], [], Url("/api/v1/capabilities/", null), Url("/capabilities/", null)), []));
                continue;
            }
            foreach (var profile in read.Profiles)
            {
                var reference = new RecipeReference(id, version, profile.ProfileId, profile.ComponentVersion, profile.Recipe.RecipeId, profile.Recipe.Revision);
                // Single throws if the deep data lacks this profile or lists it twice; each
                // profile is scored on its own, so profiles of one card can rank apart.
                int score = DeepCardSearch.Score(stored, deep.Profiles.Single(p => p.ProfileId == profile.ProfileId), query.Q);
                // A zero score, a different requested profile or an excluded exact reference
                // removes the profile before any gaps are computed.
                if (score == 0 || query.ProfileId is not null && query.ProfileId != profile.ProfileId || task.Excluded?.Contains(reference) == true) continue;
                var matched = match.Profiles.Single(m => m.ProfileId == profile.ProfileId);
                var gaps = new List<TaskAnswerGap>();
                void Gap(string code, string state, RecipeReference at, string path, string? key = null) => gaps.Add(new(code, state, path, at) { PublicGap = Link(at, at.CardId, at.CardVersion, code, key) });
                // A condition in state F becomes an incompatible conflict; any other non-T state
                // is unknown, keyed by the condition key.
                foreach (var c in matched.Conditions.Where(c => c.State != "T")) Gap(c.State == "F" ? "condition_conflict" : "condition_unknown", c.State == "F" ? "incompatible" : "unknown", reference, "conditions." + c.Key, c.Key);
                // Without a structured recipe this one unknown gap stands in for all policy, cost
                // and I/O checks.
                if (profile.StructuredRecipe is not { } recipe) Gap("structured_recipe_unknown", "unknown", reference, "recipe");
                else TaskGaps(task, recipe, Gap);
                // One unknown gap is enough to demote a complete_match to partial; one
                // incompatible gap makes it a conflict. For example, complete_match with a single
                // currency_unknown gap gives partial.
                var state = matched.State == "conflict" || gaps.Any(g => g.State == "incompatible") ? "conflict" : matched.State == "complete_match" && gaps.Count == 0 ? "full" : "partial";
                // With no structured recipe the scope reads "exact_card_version_and_profile;
                // unverified".
                var evidenceScope = "exact_card_version_and_profile; " + (profile.StructuredRecipe?.Assessment.ExecutionState ?? "unverified");
                found.Add((score, new(id, version, profile.ProfileId, match.Title, state, matched.State, matched.Conditions, profile.Evidence, profile.StructuredRecipe!, evidenceScope, [.. gaps], [], Url("/api/v1/capabilities/", profile.ProfileId), Url("/capabilities/", profile.ProfileId))
                { Connection = profile.Connection, DocumentedRecipe = profile.Recipe }, profile.StructuredRecipe?.Contract.Steps.SelectMany(s => s.Alternatives ?? []).ToArray() ?? []));
            }
        }
        // A fixed alternative is offered only when it is itself a full answer to this same task;
        // one without a reference stays a suggestion.
        var full = found.Where(f => f.Candidate.State == "full").Select(f => (f.Candidate.CardId, f.Candidate.CardVersion, f.Candidate.ProfileId)).ToHashSet();
        // Ties in score are broken by ordinal CardId, and the stable sort keeps the profiles of
        // one card in their found order. An alternative without a reference is always kept; one
        // with a reference is kept only if it is full here and not excluded.
        var ordered = found.OrderByDescending(f => f.Score).ThenBy(f => f.Candidate.CardId, StringComparer.Ordinal).Select(f => f.Candidate with
        {
            Alternatives = f.Alternatives.Where(a => a.Reference is null || full.Contains((a.Reference.CardId, a.Reference.CardVersion, a.Reference.ProfileId)) && task.Excluded?.Contains(a.Reference) != true)
                .Select(a => new TaskAnswerAlternative(a.Mode, a.Reference!, a.Reference is null ? "suggestion" : "full", a.ReasonCode)).ToArray()
        }).ToArray();
        TaskAnswerPage Page(string state)
        {
            var all = ordered.Where(c => c.State == state).ToArray();
            // NextOffset is offset+limit while that is still below the group total. With 25 items
            // and limit 10, offset 0 gives 10, and offset 20 gives null.
            return new(all.Length, query.Offset, all.Skip(query.Offset).Take(query.Limit).ToArray(), query.Offset + query.Limit < all.Length ? query.Offset + query.Limit : null);
        }
        TaskAnswerPage fullPage = Page("full"), partial = Page("partial"), conflicts = Page("conflict"), notCovered = Page("not_covered");
        // All four groups share one offset, so the continuation exists while any group has more,
        // and groups already exhausted return empty pages.
        int? next = new[] { fullPage, partial, conflicts, notCovered }.Any(p => p.NextOffset is not null) ? query.Offset + query.Limit : null;
        // The answer takes the best group that has any candidates, counted before paging.
        var answerState = fullPage.Total > 0 ? "full" : partial.Total > 0 ? "partial" : conflicts.Total > 0 ? "conflict" : "not_covered";
        // The total counts every candidate across all states, not just the returned pages.
        return new("pelnoro.task-answer.v1", snapshot, answerState, query, ordered.Length, fullPage, partial, conflicts, notCovered, next, next is { } n ? TaskAnswer.Url(query, snapshot, n) : null,
            ["来源声明与接口检查不等于实际执行成功；未知保持未知。", "硬约束在分页前应用；文字相关性不放宽硬约束。"])
        {
            // When KnownUrls is null, KnownSources stays null. A recognised URL is paired with the
            // current version of the card that names it; otherwise it is marked unconfirmed and
            // points to the contribution path.
            KnownSources = task.KnownUrls?.Select(url => FindPublicSourceIdentity(url) is { } known && ReadCapabilityVersion(known, origin)["version"]!.GetValue<int>() is var v
                ? new TaskKnownSource(url, "known_identity", known, v, origin.TrimEnd('/') + "/api/v1/capabilities/" + known + "?version=" + v, "A published public card names this source.", null)
                : new TaskKnownSource(url, "unconfirmed", null, null, null, "No published public card names this source yet; unconfirmed is not absent.", "/api/v1/contributions/sources")).ToArray()
        };
    }

    /// <summary>
    /// Checks one structured recipe against the task: each step's invocation against the policy
    /// (tools, location, upload, retention, recipients, private data, installation, authorization,
    /// region), the declared chain cost against the limit, the recipe's own interface gaps, the task's
    /// input and output fields and the scenario requirement. A null declaration on either side is
    /// unknown; only an explicit clash is incompatible.
    /// </summary>
    static void TaskGaps(TaskAnswerNeed task, RecipeRead recipe, Action<string, string, RecipeReference, string, string?> gap)
    {
        var policy = task.Policy; var steps = recipe.Contract.Steps; var anchor = recipe.Contract.Anchor; var assessment = recipe.Assessment;
        foreach (var step in steps)
        {
            var i = step.Invocation; var at = step.Reference; var path = "steps." + step.StepId + ".invocation.";
            // A null AvailableTools makes every declared caller tool a gap with state unknown; a
            // null CallerTools raises nothing.
            if (i.CallerTools?.Any(t => policy.AvailableTools?.Contains(t) != true) == true) gap("caller_tool_unavailable", policy.AvailableTools is null ? "unknown" : "incompatible", at, path + "caller_tools", null);
            if (policy.LocalOnly == true && i.ExecutionLocation != "local") gap("local_only_violation", i.ExecutionLocation is null ? "unknown" : "incompatible", at, path + "execution_location", null);
            // An upload requirement of either true or null conflicts with a forbidding policy;
            // null yields the upload_unknown code.
            if (policy.AllowUpload == false && i.UploadRequired != false) gap(i.UploadRequired is null ? "upload_unknown" : "upload_forbidden", i.UploadRequired is null ? "unknown" : "incompatible", at, path + "upload_required", null);
            if (policy.AllowRetention == false && i.RetainsData != false) gap(i.RetainsData is null ? "retention_unknown" : "retention_forbidden", i.RetainsData is null ? "unknown" : "incompatible", at, path + "retains_data", null);
            // A recipient list in the policy requires a declared recipient that appears in it; a
            // null recipient gives unknown.
            if (policy.AllowedRecipients is { } recipients && (i.Recipient is null || !recipients.Contains(i.Recipient))) gap(i.Recipient is null ? "recipient_unknown" : "recipient_forbidden", i.Recipient is null ? "unknown" : "incompatible", at, path + "recipient", null);
            // Private data needs an explicit true; false is incompatible and null is unknown.
            if (policy.DataClass == "private" && i.AcceptsPrivateData != true) gap("private_data_forbidden", i.AcceptsPrivateData is null ? "unknown" : "incompatible", at, path + "accepts_private_data", null);
            // Only an explicit true installation requirement raises a gap here.
            if (policy.AllowInstallation == false && i.InstallationRequired == true) gap("installation_forbidden", "incompatible", at, path + "installation_required", null);
            // Steps that need no authentication, either null or "none", are skipped.
            if (i.Authentication is not (null or "none") && policy.AuthorizationKinds?.Contains(i.Authentication) != true) gap("authorization_unavailable", policy.AuthorizationKinds is null ? "unknown" : "incompatible", at, path + "authentication", null);
            if (policy.Region is { } region && i.Regions?.Contains(region) != true) gap("region_incompatible", i.Regions is null ? "unknown" : "incompatible", at, path + "regions", null);
        }
        // The cost checks stop at the first gap they find. Without a policy maximum, a gap arises
        // only when the declared cost is not exactly 0, and null counts as not 0. With a maximum
        // of 500 in the same currency, a cost of 700 gives chain_cost_exceeded, while 500 passes.
        if (policy.MaximumCostMinor is not { } maximum) { if (assessment.DeclaredMaximumCostMinor != 0) gap("cost_limit_unknown", "unknown", anchor, "policy.maximum_cost_minor", null); }
        else if (policy.Currency is null) gap("currency_unknown", "unknown", anchor, "policy.currency", null);
        else if (assessment.Currency != "unknown" && assessment.Currency != policy.Currency) gap("currency_incompatible", "incompatible", anchor, "policy.currency", null);
        else if (assessment.DeclaredMaximumCostMinor is not { } cost) gap("cost_unknown", "unknown", anchor, "policy.maximum_cost_minor", null);
        else if (cost > maximum) gap("chain_cost_exceeded", "incompatible", anchor, "policy.maximum_cost_minor", null);
        // The recipe's own gaps are passed through unchanged, with no public gap key.
        foreach (var g in assessment.Gaps) gap(g.Code, g.State, g.Reference, g.Path, null);
        // Every required field of the consumer must come from the provider with the same type and
        // unit; a field missing from a provider that declares its fields complete is a conflict.
        void Fields(RecipeIo provider, RecipeIo consumer, RecipeReference at, string path)
        {
            // A format clash is flagged only when both sides declare a format.
            if (provider.Format is not null && consumer.Format is not null && provider.Format != consumer.Format) gap("task_io_format_conflict", "incompatible", at, path + "format", null);
            foreach (var field in consumer.Fields.Where(f => f.Required == true))
            {
                var given = provider.Fields.FirstOrDefault(f => f.Name == field.Name);
                // A missing field is a conflict only if the provider declares its field list
                // complete; otherwise it is just not guaranteed.
                if (given is null) gap(provider.FieldsComplete == true ? "task_io_required_missing" : "task_io_required_not_guaranteed", provider.FieldsComplete == true ? "incompatible" : "unknown", at, path + "fields." + field.Name, null);
                else if (given.Type != field.Type || given.Unit != field.Unit) gap("task_io_type_unit_conflict", "incompatible", at, path + "fields." + field.Name, null);
            }
        }
        // The task's input acts as the provider for the first step, so every required field of
        // that step must be supplied by the task.
        if (task.Input is { } input) Fields(input, steps[0].Input, steps[0].Reference, "task.input.");
        // The last step's output is the provider here, and the task's output is the consumer.
        if (task.Output is { } output) Fields(steps[^1].Output, output, steps[^1].Reference, "task.output.");
        // Any execution state other than scenario_tested, including verified ones, gives only an
        // unknown gap here.
        if (task.RequireScenarioTested && assessment.ExecutionState != "scenario_tested") gap("trusted_scenario_not_verified", "unknown", anchor, "recipe.scenario", null);
    }
}
