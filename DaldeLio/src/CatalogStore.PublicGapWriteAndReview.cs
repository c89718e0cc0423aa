/*
 * Writes and reviews public gap records inside SQLite transactions. WritePublicGapIn turns a gap
 * request into a new received row, a requeue of a finished gap, or a link to an existing one, and
 * records a contribution receipt each time. FixedProfileMaintenanceIn and ObservationMaintenanceIn
 * feed it requests built from a single published profile. ReviewPublicGap moves a gap through
 * received, pending_review, checked, rejected and archived under an expected workflow version and
 * a review lease. ReadRelatedPublicGaps and FindPublicGap are lookups that run in deferred
 * transactions and never commit. GapDemandIn decides from linked receipts whether demand exists
 * after the latest cache run.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace DaldeLio;

public sealed partial class CatalogStore
{
    /// <summary>
    /// The caller owns the transaction and its commit. When hasDemand is false, the write comes
    /// from maintenance: it is recorded as a gap_review intake with the maintainer actor and the
    /// material_maintenance action, which GapDemandIn later filters on.
    /// </summary>
    private PublicContributionResult WritePublicGapIn(SqliteConnection db, SqliteTransaction tx, JsonElement input, string origin, bool hasDemand = true)
    {
        var typed = PublicGapContract.Parse(input);
        // The parsed contract is serialized again and normalized, so the steps below work from its
        // strict form rather than from the raw input.
        var normalized = PublicInput(JsonSerializer.SerializeToElement(typed, Json.Options), "gap", PublicContributionPolicy.Strict);
        ValidateGapScope(typed, origin, db, tx);
        var intakeKind = hasDemand ? "gap" : "gap_review";
        var storedRequest = (JsonObject)normalized.DeepClone();
        if (!hasDemand) { storedRequest.Remove("public_intake"); storedRequest["actor"] = "pelnoro-gap-maintainer"; storedRequest["action"] = "material_maintenance"; }
        // A replayed request returns the gap's current view with a 200 and writes nothing new, so
        // retries don't add contributions.
        if (PublicReplay(db, tx, intakeKind, storedRequest) is var replayed && replayed is { } duplicate)
        {
            var gapView = GapView(db, tx, duplicate.Body["gap_id"]!.GetValue<string>(), origin);
            return new PublicContributionResult(200, GapReceipt(duplicate.Id, gapView, origin, true, typed));
        }
        // Several stored gaps can share the derived identity. PreferredGap picks the one to
        // report, or null when none match.
        var identity = GapIdentity(typed, origin, db, tx, GapChecker, "pelnoro.conditions.v1");
        var matches = MatchingGaps(db, tx, typed, origin, identity);
        var preferred = PreferredGap(matches);
        var id = preferred?["gap_id"]!.GetValue<string>();
        var duplicateDetail = id is not null;
        var now = DateTimeOffset.UtcNow;
        var nowText = now.ToString("O");
        var requeued = false; string? requeueReason = null; long? cooldownAt = null;
        if (id is null)
        {
            // Only new gaps pay this budget. There may be at most 200 rows in received or
            // pending_review, and at most 100 created since UTC midnight; either limit fails with
            // a 429.
            if (Convert.ToInt64(Scalar(db, tx, "SELECT count(*) FROM public_gaps WHERE status IN('received','pending_review')")!) >= 200 ||
                Convert.ToInt64(Scalar(db, tx, "SELECT count(*) FROM public_gaps WHERE created_at >= $day", ("$day", now.UtcDateTime.Date.ToString("O")))!) >= 100) throw Fault("gap_queue_budget", "公开缺口队列或每日新增预算已满；读取已有状态并等待。", 429);
            // The id is the first 24 characters of the identity, so one identity always maps to
            // one id. An identity shorter than 24 characters makes the slice throw.
            id = "public-gap-" + identity[..24];
            var request = QueuedGapRequest(normalized, hasDemand);
            // A new row starts in received at workflow version 1, which is the version a
            // maintainer must pass to the first review action.
            Run(db, tx, "INSERT INTO public_gaps VALUES($id,$identity,$request,'received',1,'unknown',NULL,0,$now,$now)",
                ("$id", id), ("$identity", identity), ("$request", request.ToJsonString(Json.Options)), ("$now", nowText));
        }
        else
        {
            var current = GapView(db, tx, id, origin); var status = current["status"]!.GetValue<string>();
            // Only checked or rejected gaps can be requeued. The first blocking reason that
            // applies wins: an unreadable prior review time (long.MaxValue), a cooldown still in
            // the future, or an active queue of 200.
            if (status is "checked" or "rejected")
            {
                cooldownAt = SemanticCooldownAt(db, tx, matches);
                var reason = cooldownAt == long.MaxValue ? "recheck_time_unknown" : cooldownAt is { } at && at > now.ToUnixTimeMilliseconds() ? "cooldown_active" : Convert.ToInt64(Scalar(db, tx, "SELECT count(*) FROM public_gaps WHERE status IN('received','pending_review')")!) >= 200 ? "queue_full" : null;
                if (reason is null)
                {
                    // RequeueGapIn is given the computed cooldown, and the stored request is then
                    // replaced by this newer demand.
                    RequeueGapIn(db, tx, id, current, cooldownAt.Value, now);
                    Run(db, tx, "UPDATE public_gaps SET request_json=$request WHERE id=$id", ("$request", QueuedGapRequest(normalized, hasDemand).ToJsonString(Json.Options)), ("$id", id));
                    requeued = true; requeueReason = "new_valid_demand_after_cooldown";
                }
            }
            else
            {
                // Archived gaps reopen only through a maintainer recheck. Every other state is
                // left to its running workflow.
                requeueReason = status == "archived" ? "archived_requires_maintainer" : "existing_workflow";
                // A received gap takes the request with the higher card_version, but not while any
                // matching gap is pending_review. The status and version guard turns the update
                // into a no-op if the row changed since it was read. Example: stored version 3,
                // incoming 4, workflow 2 gives the request replaced and workflow 3.
                if (status == "received" && !matches.Any(v => v["status"]!.GetValue<string>() == "pending_review") && typed.Subject.CardVersion > current["subject"]!["card_version"]!.GetValue<int>())
                    Run(db, tx, "UPDATE public_gaps SET request_json=$request,workflow_version=workflow_version+1,updated_at=$now WHERE id=$id AND status='received' AND workflow_version=$version", ("$request", QueuedGapRequest(normalized, hasDemand).ToJsonString(Json.Options)), ("$now", nowText), ("$id", id), ("$version", current["workflow_version"]!.GetValue<int>()));
            }
        }
        // Every write that isn't a replay records a fresh contribution linked to the gap, even
        // when it only joined an existing one.
        var contributionId = Id("contribution-");
        var receipt = GapReceipt(contributionId, GapView(db, tx, id, origin), origin, duplicateDetail, typed);
        // Requeue fields appear only for existing gaps. requeue_reason stays null when a finished
        // gap was blocked, and next_review_ms appears whenever a cooldown was computed.
        if (duplicateDetail)
        {
            receipt["requeued"] = requeued;
            receipt["requeue_reason"] = requeueReason;
            if (cooldownAt is { } cooldownText) receipt["next_review_ms"] = cooldownText;
        }
        receipt["has_demand"] = hasDemand;
        receipt["demand_origin"] = hasDemand ? "requested_review" : "material_maintenance";
        InsertPublicRequest(db, tx, contributionId, intakeKind, storedRequest, receipt);
        Run(db, tx, "INSERT INTO public_gap_contributions VALUES($contribution,$gap)", ("$contribution", contributionId), ("$gap", id));
        // 201 means a new gap row was inserted; 200 means the request was attached to an existing
        // gap.
        return new PublicContributionResult(duplicateDetail ? 200 : 201, receipt);
    }

    /// <summary>
    /// This is the shared result when maintenance queues nothing. source_requests 0 and
    /// capability_executed false are the same constants the queued result carries.
    /// </summary>
    private static JsonObject MaintenanceNotQueued(string reason) => new() { ["state"] = "not_queued", ["reason_code"] = reason, ["source_requests"] = 0, ["capability_executed"] = false };

    /// <summary>
    /// Only failed or partial observations with an integer service_version lead to a review
    /// request. Other observations get a not-queued reason instead of an exception.
    /// </summary>
    private JsonObject ObservationMaintenanceIn(SqliteConnection db, SqliteTransaction tx, string contribution, JsonObject observation, string origin)
    {
        var outcome = observation["outcome"]?.GetValue<string>();
        if (outcome is not ("failed" or "partial")) return MaintenanceNotQueued("observation_not_actionable");
        if (observation["service_version"] is not JsonValue versionNode || !versionNode.TryGetValue<int>(out var version))
            return MaintenanceNotQueued("fixed_version_required");
        return FixedProfileMaintenanceIn(db, tx, contribution, observation["service_id"]!.GetValue<string>(), version, origin);
    }

    /// <summary>
    /// Turns one fixed published capability version into a recipe_evidence_review gap request.
    /// Lookup and parse failures, a missing deep card, a profile count other than one, and
    /// queue-budget or evidence-conflict faults from the write all become not-queued results. Other
    /// faults propagate.
    /// </summary>
    private JsonObject FixedProfileMaintenanceIn(SqliteConnection db, SqliteTransaction tx, string contribution, string serviceId, int version, string origin, bool hasDemand = true)
    {
        JsonObject view;
        try { view = ReadCapabilityVersion(db, tx, serviceId, origin, version); }
        catch (ApiFault fault) when (fault.Code is "version_not_found" or "not_found") { return MaintenanceNotQueued("fixed_version_unavailable"); }
        catch (JsonException) { return MaintenanceNotQueued("published_profile_unreadable"); }
        DeepCard? card;
        try { card = ReadDepthData(view); }
        catch (ApiFault fault) when (fault.Code == "deep_scope_invalid") { return MaintenanceNotQueued("published_profile_unreadable"); }
        if (card is null) return MaintenanceNotQueued("published_profile_required");
        // With zero or several profiles there is no single recipe to name, so nothing is queued.
        if (card.Profiles.Length != 1) return MaintenanceNotQueued("profile_ambiguous");
        var profile = card.Profiles[0];
        var subject = new PublicGapSubject(serviceId, version, new RecipeReference(serviceId, version, profile.ProfileId, profile.ComponentVersion, profile.Recipe.RecipeId, profile.Recipe.Revision));
        // The request id comes from a hash of the contribution, so repeating maintenance for the
        // same contribution yields the same request id.
        var request = new PublicGapRequest("pelnoro.public-gap.v1", "maintenance-" + Hash(contribution)[..32], true, subject, "recipe_evidence_review", null, []);
        JsonObject result;
        try { result = WritePublicGapIn(db, tx, JsonSerializer.SerializeToElement(request, Json.Options), origin, hasDemand).Body; }
        catch (ApiFault fault) when (fault.Code is "gap_queue_budget" or "gap_evidence_conflict") { return MaintenanceNotQueued(fault.Code); }
        var duplicate = result["duplicate"]?.GetValue<bool>() ?? false;
        // A new gap, or an existing one that was requeued, counts as queued. A plain duplicate
        // reports existing.
        var queued = !duplicate || (result["requeued"]?.GetValue<bool>() ?? false);
        return new() { ["state"] = queued ? "queued" : "existing", ["reason_code"] = queued ? "fixed_profile_review_queued" : "fixed_profile_gap_existing", ["gap_id"] = result["gap_id"]!.DeepClone(), ["gap_status"] = result["status"]!.DeepClone(), ["workflow_version"] = result["workflow_version"]!.DeepClone(), ["status_url"] = result["gap_status_url"]!.DeepClone(), ["subject"] = JsonSerializer.SerializeToNode(subject, Json.Options), ["source_requests"] = 0, ["capability_executed"] = false };
    }

    /// <summary>
    /// Runs in its own transaction and commits only after the state change, receipt and link are
    /// written. Replay is checked before the version comparison, so a retried request ID returns
    /// its first receipt even after the workflow version has moved on.
    /// </summary>
    public PublicContributionResult ReviewPublicGap(string actor, string requestId, string id, int expectedVersion, string action, string origin)
    {
        if (actor != "pelnoro-gap-maintainer") throw Fault("gap_maintainer_required", "Local maintained review required.", 403);
        // Request IDs are 8 to 128 characters long and start with a letter or digit.
        if (!Regex.IsMatch(requestId, "^[A-Za-z0-9][A-Za-z0-9._:-]{7,127}$") || !new[] { "claim", "check", "reject", "archive", "recover", "recheck" }.Contains(action))
            throw Fault("invalid_gap_action", "Invalid bounded action or request ID.", 400);
        var request = (JsonObject)CanonicalNode(JsonSerializer.SerializeToNode(new { request_id = requestId, id, expected_version = expectedVersion, action }, Json.Options))!;
        using var db = store.Open(); using var tx = db.BeginTransaction();
        // Scope is validated without the connection. The returned deep card supplies the claims
        // that a check assesses.
        var gap = GapView(db, tx, id, origin); var typed = GapRequest(gap); DeepCard? subject = ValidateGapScope(typed, origin, null, null);
        if (PublicReplay(db, tx, "gap_review", request) is { } duplicate) return new(200, duplicate.Body);
        if (gap["workflow_version"]!.GetValue<int>() != expectedVersion) throw Fault("gap_workflow_conflict", "Read the latest gap workflow version; fixed capability version is unchanged.", 409);
        var status = gap["status"]!.GetValue<string>(); var now = DateTimeOffset.UtcNow; var nowMs = now.ToUnixTimeMilliseconds();
        // next stays 0 and nextLease stays null unless a branch sets them. The plain update writes
        // both, so only claim keeps a lease, and only recover keeps a future review time.
        var lease = gap["lease_until_ms"]?.GetValue<long>(); string? nextStatus = null; long next = 0;
        long? nextLease = null;
        // claim leases a received gap whose review time has come for 15 minutes (900,000 ms).
        // recover sends a pending gap with a lapsed lease back to received with a 60,000 ms wait.
        // check and reject need a live lease. A null lease makes both lease comparisons false, so
        // such a gap can be neither recovered nor checked.
        if (action == "claim" && status == "received" && gap["next_review_ms"]!.GetValue<long>() <= nowMs) { nextStatus = "pending_review"; nextLease = nowMs + 900_000; }
        else if (action == "recover" && status == "pending_review" && lease <= nowMs) { nextStatus = "received"; next = nowMs + 60_000; }
        else if (action is "check" or "reject" && status == "pending_review" && lease > nowMs) nextStatus = action == "check" ? "checked" : "rejected";
        else if (action == "archive" && status is "received" or "checked" or "rejected") nextStatus = "archived";
        else if (action == "recheck" && status is "checked" or "rejected" or "archived")
        {
            // Recheck reopens a finished or archived gap only when the active queue is below 200
            // and the cooldown computed over all matching gaps is readable.
            if (Convert.ToInt64(Scalar(db, tx, "SELECT count(*) FROM public_gaps WHERE status IN('received','pending_review')")!) >= 200) throw Fault("gap_queue_budget", "The original active queue is full; no recheck was queued.", 429);
            nextStatus = "received"; next = SemanticCooldownAt(db, tx, MatchingGaps(db, tx, typed, origin, GapIdentity(typed, origin, db, tx, GapChecker, "pelnoro.conditions.v1")));
            if (next == long.MaxValue) throw Fault("gap_recheck_time_unknown", "The prior review time is unreadable; no cooldown was bypassed.", 409);
        }
        else throw Fault("gap_transition_conflict", "Action requires the correct workflow state, live review lease or recovery cooldown.", 409);
        // At most 200 gap_review contributions are allowed per UTC day. The count includes
        // maintenance writes, because they are stored under the same kind.
        if (Convert.ToInt64(Scalar(db, tx, "SELECT count(*) FROM public_contributions WHERE kind='gap_review' AND created_at >= $day", ("$day", now.UtcDateTime.Date.ToString("O")))!) >= 200) throw Fault("gap_review_budget", "Daily local gap action budget reached.", 429);
        var assessment = gap["fact_assessment"]!.GetValue<string>();
        // A check recomputes the assessment from the published claims of the gap's profile,
        // narrowed to the condition key when one is set; other actions keep the stored value.
        // Example: (k,a,supported) with (k,a,unsupported) gives conflicting_published_evidence;
        // (k,a,supported) with (k,b,unsupported) gives published_conflict; only supported claims
        // give published_declarations_only; no claims give unknown.
        if (action == "check")
        {
            var relevant = subject is null ? Array.Empty<DeepClaim>() : subject.Profiles.Single(p => p.ProfileId == typed.Subject.Profile!.ProfileId).Claims.Where(c => typed.ConditionKey is null || c.Key == typed.ConditionKey).ToArray();
            assessment = relevant.GroupBy(c => (c.Key, c.Value)).Any(g => g.Any(c => c.Conclusion == "supported") && g.Any(c => c.Conclusion == "unsupported")) ? "conflicting_published_evidence" :
                relevant.Any(c => c.Conclusion == "unsupported") ? "published_conflict" : relevant.Length > 0 && relevant.All(c => c.Conclusion == "supported") ? "published_declarations_only" : "unknown";
        }
        // Recheck goes through RequeueGapIn with the cooldown as the next review time, instead of
        // through the plain status update.
        if (action == "recheck")
        {
            RequeueGapIn(db, tx, id, gap, next, now);
        }
        else Run(db, tx, "UPDATE public_gaps SET status=$status,workflow_version=workflow_version+1,fact_assessment=$assessment,lease_until_ms=$lease,next_review_ms=$cooldown,updated_at=$now WHERE id=$id", ("$status", nextStatus!), ("$assessment", assessment), ("$lease", nextLease), ("$cooldown", next), ("$now", now.ToString("O")), ("$id", id));
        // The receipt is built from the row after the update, so it carries the new status and
        // workflow version.
        var contributionId = Id("contribution-"); var receipt = GapReceipt(contributionId, GapView(db, tx, id, origin), origin, false);
        // Recheck receipts say has_demand true, and their stored action is recheck, so GapDemandIn
        // counts them as demand.
        if (action == "recheck") { receipt["has_demand"] = true; receipt["demand_origin"] = "maintainer_recheck"; receipt["requeued"] = true; receipt["requeue_reason"] = "maintainer_recheck"; receipt["next_review_ms"] = next; }
        InsertPublicRequest(db, tx, contributionId, "gap_review", request, receipt);
        Run(db, tx, "INSERT INTO public_gap_contributions VALUES($contribution,$gap)", ("$contribution", contributionId), ("$gap", id));
        tx.Commit();
        return new(200, receipt);
    }

    /// <summary>
    /// Lists gaps stored for exactly this subject, at most 100, with a flag set when more exist.
    /// </summary>
    public PublicRelatedGapWindow ReadRelatedPublicGaps(PublicGapSubject subject, string origin)
    {
        using var db = store.Open(); using var tx = db.BeginTransaction(deferred: true);
        var scoped = new PublicGapRequest("pelnoro.public-gap.v1", "internal-related-gap-read", true, subject, subject.Profile is null ? "deep_profile_not_covered" : "recipe_evidence_review", null, []);
        ValidateGapScope(scoped, origin, db, tx);
        // Without the public_gaps table there are no gaps, so an empty, untruncated window is
        // returned.
        if (Scalar(db, tx, "SELECT name FROM sqlite_master WHERE type='table' AND name='public_gaps'") is null) return new(Array.Empty<JsonObject>(), false);
        var profile = subject.Profile;
        var ids = new List<string>();
        // IS treats NULL as equal to NULL, so a subject without a profile matches only rows whose
        // profile is JSON null, which the json_type test also enforces. LIMIT 101 fetches one
        // extra row only to detect truncation.
        using (var command = Store.Cmd(db, "SELECT id FROM public_gaps WHERE json_extract(request_json,'$.subject.card_id')=$card AND json_extract(request_json,'$.subject.card_version')=$version AND json_type(request_json,'$.subject.profile')=$kind AND json_extract(request_json,'$.subject.profile.card_id') IS $profileCard AND json_extract(request_json,'$.subject.profile.card_version') IS $profileVersion AND json_extract(request_json,'$.subject.profile.profile_id') IS $profile AND json_extract(request_json,'$.subject.profile.component_version') IS $component AND json_extract(request_json,'$.subject.profile.recipe_id') IS $recipe AND json_extract(request_json,'$.subject.profile.recipe_revision') IS $recipeVersion ORDER BY created_at,id LIMIT 101",
            ("$card", subject.CardId), ("$version", subject.CardVersion), ("$kind", profile is null ? "null" : "object"), ("$profileCard", profile?.CardId), ("$profileVersion", profile?.CardVersion), ("$profile", profile?.ProfileId), ("$component", profile?.ComponentVersion), ("$recipe", profile?.RecipeId), ("$recipeVersion", profile?.RecipeRevision)))
        {
            // Microsoft.Data.Sqlite requires the active transaction on each command, so it is
            // attached before execution.
            command.Transaction = tx;
            using var reader = command.ExecuteReader();
            while (reader.Read()) ids.Add(reader.GetString(0));
        }
        var views = new List<JsonObject>();
        foreach (var id in ids.Take(100))
        {
            var view = GapView(db, tx, id, origin);
            var request = GapRequest(view);
            // Rows are compared with the typed subject again after decoding, and a mismatch is
            // skipped. This can leave fewer than 100 views, while the truncation flag still
            // follows the raw row count.
            if (request.Subject != subject) continue;
            ValidateGapScope(request, origin, db, tx);
            views.Add(view);
        }
        return new(views.ToArray(), ids.Count > 100);
    }

    /// <summary>
    /// Returns the preferred gap for this subject, code and optional key. It returns null when the
    /// table or a match is missing.
    /// </summary>
    public PublicGapLink? FindPublicGap(PublicGapSubject subject, string code, string? key, string origin)
    {
        using var db = store.Open(); using var tx = db.BeginTransaction(deferred: true);
        if (Scalar(db, tx, "SELECT name FROM sqlite_master WHERE type='table' AND name='public_gaps'") is null) return null;
        var request = new PublicGapRequest("pelnoro.public-gap.v1", "internal-gap-find", true, subject, code, key, []);
        var gap = PreferredGap(MatchingGaps(db, tx, request, origin, GapIdentity(request, origin, db, tx, GapChecker, "pelnoro.conditions.v1")));
        if (gap is null) return null;
        var id = gap["gap_id"]!.GetValue<string>();
        ValidateGapScope(GapRequest(gap), origin, db, tx);
        return new(id, gap["status"]!.GetValue<string>(), gap["workflow_version"]!.GetValue<int>(), gap["status_url"]!.GetValue<string>());
    }

    /// <summary>
    /// Returns true as soon as a linked receipt after the last cache run says has_demand true.
    /// Otherwise it returns null if any receipt had an unreadable time or no boolean has_demand,
    /// false if a false was seen, and null if nothing counted.
    /// </summary>
    private static bool? GapDemandIn(SqliteConnection db, SqliteTransaction tx, List<JsonObject> matches)
    {
        // The boundary is the latest parseable start time among daily_cache or daily_review runs
        // sharing this gap's cached-attempt prefix. With no such run it stays at MinValue, and
        // every receipt counts.
        var cacheBoundary = DateTimeOffset.MinValue;
        foreach (var gap in matches)
        {
            // The last character of the attempt-0 id is dropped, and the substr test keeps every
            // run id that begins with the rest.
            var prefix = DeepInspectionBudget.CachedGapAttemptId(gap["gap_id"]!.GetValue<string>(), 0)[..^1];
            using var boundary = Store.Cmd(db, "SELECT started_at FROM deep_inspection_runs WHERE batch IN('daily_cache','daily_review') AND substr(id,1,length($prefix))=$prefix", ("$prefix", prefix));
            boundary.Transaction = tx;
            using (var timestamps = boundary.ExecuteReader())
                while (timestamps.Read())
                    if (DateTimeOffset.TryParse(timestamps.GetString(0), CultureInfo.InvariantCulture, DateTimeStyles.None, out var started) && started > cacheBoundary)
                        cacheBoundary = started;
        }
        bool demandSeen = false, observedResponse = false;
        foreach (var gap in matches)
        {
            // Takes gap intakes, plus gap_review entries whose stored action is
            // material_maintenance or recheck. AND binds tighter than OR, so the action filter
            // applies only to gap_review.
            using var command = Store.Cmd(db, "SELECT p.response_json,p.created_at FROM public_contributions p JOIN public_gap_contributions g ON g.contribution_id=p.id WHERE g.gap_id=$id AND (p.kind='gap' OR p.kind='gap_review' AND json_extract(p.request_json,'$.action') IN('material_maintenance','recheck'))", ("$id", gap["gap_id"]!.GetValue<string>()));
            command.Transaction = tx;
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Receipts at or before the boundary are skipped. An unparseable time can't be
                // placed, so it makes the answer unknown.
                if (!DateTimeOffset.TryParse(reader.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.None, out var observedAt)) observedResponse = true;
                else if (observedAt <= cacheBoundary) continue;
                else if (JsonNode.Parse(reader.GetString(0))!.AsObject()["has_demand"] is JsonValue value && value.TryGetValue<bool>(out var demand))
                { if (demand) return true; demandSeen = true; }
                else observedResponse = true;
            }
        }
        // Example: two receipts saying false give false; one false plus one without has_demand
        // gives null; no receipts after the boundary also give null.
        return observedResponse ? null : demandSeen ? false : null;
    }
}
