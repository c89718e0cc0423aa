/*
 * Handles three public-facing jobs: finishing a cached gap review, reading and searching published
 * need cards, and summarising consented cooperation outcomes for one service.
 * CompleteCachedPublicGap does its work in a single SQLite transaction. It checks that the attempt
 * still owns the gap, may publish a deep card, and writes a processing result. It then closes the
 * review budget and files a receipt as a contribution. ReadPublicNeed and SearchPublicNeeds share
 * one visibility filter (public, published, need, not withdrawn, publisher enabled, no site
 * restriction) and send every body through PublicNeedBody. Performance groups approved public
 * summaries by context and card revision.
 */
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Data.Sqlite;
namespace DaldeLio;
public sealed partial class CatalogStore
{
    /// <summary>
    /// Returns false when the gap is no longer pending_review, its workflow version has moved, or
    /// its lease is missing or expired; in that case it still commits the budget closure with
    /// "stale_gap_result_rejected". Returns true once the gap is marked checked and a gap_review
    /// contribution is stored. A throw before the final commit leaves nothing written, because the
    /// transaction is disposed without committing.
    /// </summary>
    internal bool CompleteCachedPublicGap(PublicGapWork work, string origin,
        DeepCard? depth, RecipeContractSet recipes, string reason,
        PublicGapSourceMaintenance? sourceMaintenance = null) {
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        var now = DateTimeOffset.UtcNow;
        var gapBeforeUnlock = GapView(db, tx, work.Id, origin);
        // A lease equal to the current time already counts as expired: lease_until_ms 1000 with
        // now at 1000 ms takes the stale path.
        if (gapBeforeUnlock["status"]!.GetValue<string>()
                != "pending_review"
            || gapBeforeUnlock["workflow_version"]!
                .GetValue<int>() != work.WorkflowVersion
            || gapBeforeUnlock["lease_until_ms"] is null
            || gapBeforeUnlock["lease_until_ms"]!
                .GetValue<long>() <= now.ToUnixTimeMilliseconds()) {
            DeepInspectionBudget.EndCachedGapReviewIn(db, tx,
                work.AttemptId, false,
                "stale_gap_result_rejected", now);
            // The commit is needed so the budget closure persists even though the result itself is
            // discarded.
            tx.Commit();
            return false;
        }
        var current = JsonNode.Parse((string)Scalar(db, tx,
                "SELECT request_json FROM public_gaps WHERE id=$id",
                ("$id", work.Id))!)!.AsObject();
        // The lease can still be live while the stored request names another attempt. That case
        // throws a 409 instead of returning false, so nothing from this transaction is kept.
        if (current["worker_attempt_id"]?.GetValue<string>()
            != work.AttemptId) {
            throw Fault("gap_workflow_conflict",
                "Gap attempt no longer owns the review.", 409);
        }
        PublicContributionResult? published = null;
        // Scope is validated before publishing, so an out-of-scope request throws before any card
        // is written. The contribution id comes from the attempt hash, so the same attempt always
        // yields the same id.
        if (depth is not null) {
            ValidateGapScope(work.Request, origin, db, tx);
            published = PublishDeepCardIn(db, tx,
                "gap-depth-" + Hash(work.AttemptId)[..32],
                "pelnoro-deep-maintainer",
                work.Request.Subject.CardId,
                work.Request.Subject.CardVersion, depth, origin,
                recipes);
        }
        var usage = DeepInspectionBudget.GapReviewUsageIn(db, tx,
            work.AttemptId);
        // When no source maintenance is given, the URL falls back to the first documentation
        // evidence on the work's depth. That evidence must match the subject profile id and
        // component version, the condition key if one is set, and the requested evidence ids if
        // any are listed. An empty EvidenceIds accepts any id, and a null profile yields null.
        var documentedReference = work.Request.Subject.Profile;
        var maintenanceSourceUrl = sourceMaintenance?.SourceUrl
            ?? work.Depth?.Evidence.FirstOrDefault(e =>
                e.EvidenceType == "documentation"
                && documentedReference is not null
                && e.ProfileIds.Contains(documentedReference.ProfileId)
                && e.SourceVersion == documentedReference.ComponentVersion
                && (work.Request.ConditionKey is null
                    || e.Covers.Any(c =>
                        c.Key == work.Request.ConditionKey))
                && (work.Request.EvidenceIds.Length == 0
                    || work.Request.EvidenceIds.Contains(
                        e.EvidenceId)))?.SourceUrl;
        // state is "published" after a publication. Otherwise it is "unchanged" for the two
        // not-modified reasons and "unknown" for any other reason. usage_confirmed is true only
        // when no request remains unconfirmed.
        var processing = new JsonObject {
            ["state"] = published is null ? reason
                is "source_not_modified"
                or "source_digest_unchanged" ? "unchanged" : "unknown"
                : "published",
            ["reason_code"] = reason,
            ["attempt_id"] = work.AttemptId,
            ["source_requests"] = usage.HttpAttempts,
            ["source_decoded_bytes"] = usage.DecodedBytes,
            ["usage_confirmed"] = usage.UnconfirmedRequests == 0,
            ["cache_only"] = !work.FreshReview,
            ["capability_executed"] = false
        };
        // DeepClone is required because a JsonNode can belong to only one parent; attaching the
        // published body's nodes directly would throw.
        if (published is not null) {
            processing["service_id"] = published.Body["service_id"]!
                .DeepClone();
            processing["card_version"] = published.Body["version"]!
                .DeepClone();
            processing["contribution_id"] = published.Body[
                "contribution_id"]!.DeepClone();
        }
        // Without source maintenance data the record still names the card and profile, but state
        // becomes "unknown" and the reason becomes "no_confirmed_fresh_source_state".
        processing["source_maintenance"] = new JsonObject {
            ["scope"] = "documentation_source",
            ["state"] = sourceMaintenance?.State ?? "unknown",
            ["source_url"] = maintenanceSourceUrl,
            ["observed_url"] = sourceMaintenance?.ObservedUrl,
            ["http_status"] = sourceMaintenance?.HttpStatus,
            ["reason_code"] = sourceMaintenance?.ReasonCode
                ?? "no_confirmed_fresh_source_state",
            ["card_id"] = work.Request.Subject.CardId,
            ["card_version"] = work.Request.Subject.CardVersion,
            ["profile_id"] = documentedReference?.ProfileId,
            ["component_version"] = documentedReference?.ComponentVersion,
            ["recipe_id"] = documentedReference?.RecipeId,
            ["recipe_revision"] = documentedReference?.RecipeRevision,
            ["observed_sha256"] = sourceMaintenance?.ObservedSha256,
            ["reinspection_reason"]
                = sourceMaintenance?.ReinspectionReason,
            ["capability_authentication_verified"] = false};
        current["processing_result"] = processing;
        // Bumping workflow_version and clearing the lease makes a later completion using the same
        // work fail the version check and take the stale path. fact_assessment example: no
        // publication with reason r stores "unresolved:r"; a publication whose depth ReviewState
        // is "stale" stores "source_changed_profile_requires_review".
        Run(db, tx, "UPDATE public_gaps SET request_json=$request,status='checked',workflow_version=workflow_version+1,fact_assessment=$assessment,lease_until_ms=NULL,updated_at=$now WHERE id=$id",
            ("$request", current.ToJsonString(Json.Options)),
            ("$assessment", published is null
                ? reason is "source_not_modified"
                    or "source_digest_unchanged"
                    ? "source_unchanged_not_execution_verified"
                    : "unresolved:" + reason
                : depth!.ReviewState == "stale"
                    ? "source_changed_profile_requires_review"
                    : "documented_recipe_published_not_executed"),
            ("$now", now.ToString("O")), ("$id", work.Id));
        // The budget records success when a card was published or the source was reported
        // unchanged, and failure for any other unresolved reason.
        DeepInspectionBudget.EndCachedGapReviewIn(db, tx,
            work.AttemptId, published is not null
            || reason is "source_not_modified"
            or "source_digest_unchanged", reason, now);
        var result = (JsonObject)CanonicalNode(JsonSerializer.SerializeToNode(
            new { request_id = "gap-result-" + Hash(work.AttemptId)[..32],
                task_id = work.Id, attempt_id = work.AttemptId,
                outcome = reason }, Json.Options))!;
        var contribution = Id("contribution-");
        // GapView is read again after the update, so the receipt shows the checked status and the
        // incremented version.
        var receipt = GapReceipt(contribution, GapView(db, tx, work.Id,
            origin), origin);
        InsertPublicRequest(db, tx, contribution, "gap_review", result, receipt);
        Run(db, tx, "INSERT INTO public_gap_contributions VALUES($contribution,$gap)",
            ("$contribution", contribution), ("$gap", work.Id));
        tx.Commit();
        return true;
    }
    /// <summary>
    /// Flattens JSON into search text. Strings are kept as they are; arrays and objects are joined
    /// by spaces recursively, using object values but not keys; other values become their JSON
    /// text; null becomes "". Example: ["a",{"k":2}] gives "a 2".
    /// </summary>
    private static string NeedSearchText(JsonNode? value) => value switch {
        JsonValue v when v.TryGetValue<string>(out var text) => text,
        JsonArray a => string.Join(" ", a.Select(NeedSearchText)),
        JsonObject o => string.Join(" ", o.Select(pair => NeedSearchText(pair.Value))),
        _ => value?.ToJsonString() ?? ""
    };
    /// <summary>
    /// Throws 404 unless the body is an owner_intent whose intent_card has this id and is a public,
    /// published need. The id is URL-escaped and the version formatted with the invariant culture:
    /// id x at version 3 yields "/services/x?card_type=need&amp;version=3".
    /// </summary>
    private static JsonObject PublicNeedBody(string raw, string id, int version, string? origin)
    {
        var body = PublishedBodyObject(raw, id, version);
        if (body["record_kind"]?.GetValue<string>() != "owner_intent" ||
            body["intent_card"] is not JsonObject card ||
            card["card_id"]?.GetValue<string>() != id ||
            card["card_type"]?.GetValue<string>() != "need" ||
            card["visibility"]?.GetValue<string>() != "public" ||
            card["status"]?.GetValue<string>() != "published")
            throw Fault("not_found", "This version is not a public need.", 404);
        var idPath = Uri.EscapeDataString(id);
        var selector = $"?card_type=need&version={version.ToString(CultureInfo.InvariantCulture)}";
        body["read_url"] = PublicOrigin(origin) + "/api/services/" + idPath + selector;
        body["display_url"] = PublicOrigin(origin) + "/services/" + idPath + selector;
        return body;
    }
    public JsonObject ReadPublicNeed(string id, string? origin, int? version = null)
    {
        // Bad ids and non-positive versions are rejected before any database work; a null version
        // means the latest one.
        if (!Rules.IdRegex().IsMatch(id) || version is <= 0)
            throw Fault("not_found", "This public need version is unavailable.", 404);
        using var db = store.Open();
        // The deferred transaction lets every read below see one consistent database state.
        // Microsoft.Data.Sqlite requires each command to be bound to it, hence the Transaction
        // assignments.
        using var tx = db.BeginTransaction(true);
        using var check = Store.Cmd(db,
            "SELECT s.version,p.body_json FROM services s JOIN public_capabilities p ON p.service_id=s.id"
            + (version is null && Store.PublicationEligibilityEnabled(db, tx)
                ? Store.PublicationEligibilityJoin(db, tx) : "")
            + " WHERE s.id=$id AND s.visibility='public' AND s.status='published' AND s.card_type='need' AND s.withdrawn=0 AND NOT EXISTS(SELECT 1 FROM publishers b WHERE b.id=s.provider AND b.enabled=0) AND NOT EXISTS(SELECT 1 FROM site_restrictions b WHERE (b.scope='service' AND b.subject=s.id) OR (b.scope='provider' AND b.subject=s.provider))",
            ("$id", id));
        check.Transaction = tx;
        int latest;
        string raw;
        using (var checkReader = check.ExecuteReader())
        {
            // The reader is disposed before the next queries run on the same connection.
            if (!checkReader.Read()) throw Fault("not_found", "This public need is unavailable.", 404);
            latest = checkReader.GetInt32(0);
            raw = checkReader.GetString(1);
        }
        var selected = version ?? latest;
        var revision = ResolvePublicationRevision(db, tx, id, version);
        // A resolved publication revision takes precedence over the services row. If it is
        // ineligible, not a need, or lacks a body, the result is 404 rather than a fallback.
        if (revision is not null) {
            if (!revision.Eligible || revision.CardType != "need"
                    || revision.RawBody is null) {
                throw Fault("not_found",
                    "This public need revision is unavailable.", 404);
            }
            return PublicNeedBody(revision.RawBody, id, revision.Revision, origin);
        }
        // A version other than the latest is read from the revisions table after its scope is
        // confirmed; if that row is missing, the fault is version_not_found.
        if (selected != latest) {
            RequirePublicRevisionScope(db, tx, id, selected, "need");
            raw = Scalar(db, tx, "SELECT body_json FROM public_capability_revisions WHERE service_id=$id AND version=$v", ("$id", id), ("$v", selected))
                as string ?? throw Fault("version_not_found", "This exact public need version is unavailable.", 404);
        }
        return PublicNeedBody(raw, id, selected, origin);
    }
    public JsonObject SearchPublicNeeds(string? origin, string query = "", int page = 1, int limit = 20)
    {
        if (query.Length > 120 || page is < 1 or > 10_000 || limit is < 1 or > 50)
            throw Fault("invalid_query", "Use q up to120 characters, page1–10000 and limit1–50.", 400);
        // Terms are the query split on whitespace after NFKC normalisation. An empty query yields
        // no terms, so every row matches.
        var terms = query.Normalize(NormalizationForm.FormKC).Split(
            (char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        using var db = store.Open();
        using var tx = db.BeginTransaction(true);
        using var cmd = Store.Cmd(db,
            "SELECT s.id,s.version,p.body_json FROM services s JOIN public_capabilities p ON p.service_id=s.id"
            + (Store.PublicationEligibilityEnabled(db, tx)
                ? Store.PublicationEligibilityJoin(db, tx) : "")
            + " WHERE s.visibility='public' AND s.status='published' AND s.card_type='need' AND s.withdrawn=0 AND NOT EXISTS(SELECT 1 FROM publishers b WHERE b.id=s.provider AND b.enabled=0) AND NOT EXISTS(SELECT 1 FROM site_restrictions b WHERE (b.scope='service' AND b.subject=s.id) OR (b.scope='provider' AND b.subject=s.provider)) ORDER BY s.id");
        cmd.Transaction = tx;
        using var q = cmd.ExecuteReader();
        var items = new JsonArray();
        var total = 0;
        // Paging is done in memory: every matching row is counted in total, but only rows from
        // index skipped onward are added, up to limit. With page 2 and limit 20, matches 0–19 are
        // counted and dropped, and matches 20–39 are returned.
        var skipped = (long)(page - 1) * limit;
        while (q.Read())
        {
            var publicationRevision = ResolvePublicationRevision(db, tx,
                q.GetString(0));
            // Ineligible revisions are skipped before counting, so they never affect total.
            if (publicationRevision is not null
                    && !publicationRevision.Eligible)
                continue;
            var item = PublicNeedBody(publicationRevision?.RawBody
                    ?? q.GetString(2), q.GetString(0),
                    publicationRevision?.Revision ?? q.GetInt32(1), origin);
            var card = item["intent_card"]!;
            var text = string.Join(" ", new[] { "title", "description", "category", "desired_outcomes", "inputs", "outputs", "hard_constraints", "flexible_conditions", "location_or_service_region", "price_or_budget" }.Select(field => NeedSearchText(card[field]))).Normalize(NormalizationForm.FormKC);
            // A row matches only when every term appears, case-insensitively, somewhere in the
            // joined field text.
            if (terms.All(term => text.Contains(term, StringComparison.OrdinalIgnoreCase)))
            { if (total++ >= skipped && items.Count < limit) items.Add(item); }
        }
        // next_page is null once the returned items reach total. For example, total 45, page 3,
        // limit 20 gives skipped 40 and 5 items; 45 ≥ 45, so there is no next page.
        return new JsonObject { ["schema_version"] = "1.1", ["scope"] = "public_needs_only", ["card_type"] = "need", ["items"] = items, ["total"] = total, ["page"] = page, ["limit"] = limit, ["next_page"] = skipped + items.Count >= total ? null : page + 1, ["generated_at"] = DateTimeOffset.UtcNow.ToString("O"), ["execution_supported"] = false };
    }
    /// <summary>
    /// A service with no catalog listing counts as available. Otherwise it needs at least one
    /// provenance entry whose last check is not "unavailable", so an empty provenance list counts
    /// as unavailable.
    /// </summary>
    private static bool PublicSourceAvailable(SqliteConnection db, string id,
        SqliteTransaction? tx = null)
    {
        var json = Scalar(db, tx, "SELECT body_json FROM catalog_listings WHERE service_id=$id",
            ("$id", id)) as string;
        return json is null || Decode<CatalogItem>(json).Provenance.Any(
            s => s.LastCheckResult != "unavailable");
    }
    public CatalogPerformance Performance(string serviceId,
        SqliteConnection? shared = null, SqliteTransaction? tx = null)
    {
        // A connection is opened only when none is shared, and only that own connection is
        // disposed here.
        using var own = shared is null ? store.Open() : null;
        var db = shared ?? own!;
        var groups = new List<CatalogPerformanceGroup>();
        var provider = Scalar(db, tx,
                "SELECT provider FROM services WHERE id=$id",
                ("$id", serviceId)) as string ?? "";
        // An unavailable, restricted, or source-unavailable service gets an empty group list with
        // the same note, not an error.
        if (!Store.PublicIntentAvailable(db, tx, serviceId)
                || Store.IsRestricted(db, tx, serviceId, provider)
                || !PublicSourceAvailable(db, serviceId, tx))
            return new CatalogPerformance(
                "current_consented_public_cooperations", Array.Empty<CatalogPerformanceGroup>(),
                "仅自愿公开且当前可发布的记录；按语境及名片版本分组。缺反馈不算失败。确认/系统观察/分歧可重叠，不相加；测试不代表真实成交，无成功率、星级或收入推断。",
                false, false);
        using var cmd = Store.Cmd(db, @"SELECT p.id,c.context,c.service_revision,p.public_payload
FROM catalog_cooperations c JOIN catalog_public_summaries p ON p.id=c.approved_summary JOIN services s ON s.id=c.service_id
WHERE c.service_id=$id AND s.withdrawn=0 AND p.status='approved' AND p.public_payload IS NOT NULL ORDER BY c.context,c.service_revision", ("$id", serviceId));
        cmd.Transaction = tx;
        using var rd = cmd.ExecuteReader();
        var rows = new List<(string Context, int Revision, PublicCooperationSummary Summary)>();
        // Each approved summary is also filtered one by one through IndependentContentAllowed
        // before it is decoded.
        while (rd.Read()) if (IndependentContentAllowed(db, tx, "summary", rd.GetString(0)))
            rows.Add((rd.GetString(1), rd.GetInt32(2), Decode<PublicCooperationSummary>(rd.GetString(3))));
        // The query orders rows by context and revision, and GroupBy keeps first-appearance order,
        // so groups come out in that order. A null buyer outcome is counted apart from "unknown",
        // and the confirmed and disputed counts can overlap with the outcome counts.
        foreach (var grp in rows.GroupBy(r => (r.Context, r.Revision)))
        {
            var summaries = grp.Select(r => r.Summary).ToArray();
            long Outcome(string value) => summaries.LongCount(row => row.BuyerOutcome == value);
            groups.Add(new CatalogPerformanceGroup(grp.Key.Context, grp.Key.Revision, summaries.Length,
                summaries.LongCount(row => row.BuyerOutcome != null), Outcome("completed_as_agreed"),
                Outcome("completed_with_rework"), Outcome("not_completed"), Outcome("ended_without_engagement"),
                Outcome("unknown"), summaries.LongCount(row => row.BuyerOutcome == null),
                summaries.LongCount(row => row.ProviderConfirmed), 0, summaries.LongCount(row => row.Disputed)));
        }
        return new CatalogPerformance("current_consented_public_cooperations", groups.ToArray(),
            "仅自愿公开且当前可发布的记录；按语境及名片版本分组。缺反馈不算失败。确认/系统观察/分歧可重叠，不相加；测试不代表真实成交，无成功率、星级或收入推断。",
            false, false);
    }
}
