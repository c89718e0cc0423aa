/*
 * Finds public gaps that are due for review and leases one of them inside a single SQLite
 * transaction, and checks whether a recorded gap review saw a changed or already reinspected
 * documentation source. ClaimCachedPublicGap reads the due 'received' gaps in creation order and
 * drops any that fail the group, cooldown or scope checks. It builds a candidate for each
 * remaining gap, then ranks the candidates and moves the first one whose cached review attempt can
 * begin to 'pending_review'. ObservedGapDocumentIn returns the newest gap_review
 * source-maintenance record for one source and profile identity. The two Has… methods compare that
 * record with the card's evidence hash or with a fresh read.
 */
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace DaldeLio;

public sealed partial class CatalogStore
{
    /// <summary>
    /// Uses the same due condition as the first query in ClaimCachedPublicGap: status 'received'
    /// and next_review_ms at or before now, in Unix milliseconds. A true result means a claim will
    /// have ids to inspect, though every one of them may still be filtered out.
    /// </summary>
    internal bool HasPendingPublicGap()
    {
        using var db = store.Open();
        return Convert.ToInt64(Scalar(db, null, "SELECT count(*) FROM public_gaps WHERE status='received' AND next_review_ms <=$now", ("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()))) > 0;
    }

    internal PublicGapWork? ClaimCachedPublicGap(
        string origin,
        bool allowFresh = false,
        DeepInspectionBudget? budget = null)
    {
        using var db = store.Open();
        // In Microsoft.Data.Sqlite, passing false for deferred starts an immediate transaction, so
        // the write lock is held from the first read. Two claimers therefore cannot both see and
        // lease the same gap.
        using var tx = db.BeginTransaction(false);
        var now = DateTimeOffset.UtcNow;
        var ids = new List<string>();
        using (var cmd = Store.Cmd(
                   db,
                   "SELECT id FROM public_gaps WHERE status='received' AND next_review_ms <=$now ORDER BY created_at,id",
                   ("$now", now.ToUnixTimeMilliseconds())))
        {
            // A command on a connection with an active transaction must be enlisted in it, or
            // executing the command throws.
            cmd.Transaction = tx;
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) ids.Add(reader.GetString(0));
        }
        var candidates = new List<(JsonObject GapView, PublicGapRequest Request, DeepCard Card, DeepProfile Profile, int CardVersion,
            string Source, DateTimeOffset? DocumentCollectedAt, bool? WantedForRequestedProfile, bool ExternalWorkPending,
                bool ColdDocumentation)>();
        foreach (var id in ids)
        {
            try
            {
                var gapView = GapView(db, tx, id, origin);
                var request = GapRequest(gapView);
                var gaps = MatchingGaps(db, tx, request, origin, GapIdentity(request, origin, db, tx, GapChecker, "pelnoro.conditions.v1"));
                // Skips the gap when any gap in its matching group is already under review, or
                // when this gap is not the first 'received' gap of the group. As a result, at most
                // one gap per group is leased at a time.
                if (gaps.Any(v => v["status"]!.GetValue<string>() == "pending_review")
                    || gaps.FirstOrDefault(v => v["status"]!.GetValue<string>() == "received")?["gap_id"]!.GetValue<string>() is not { } matchedGap
                    || matchedGap != id) continue;
                var cooldown = SemanticCooldownAt(db, tx, gaps);
                // Pushes the gap's next review out to the cooldown time instead of claiming it.
                // The update survives because the transaction is committed at the end even when
                // nothing is claimed.
                if (cooldown > now.ToUnixTimeMilliseconds())
                {
                    Run(db, tx, "UPDATE public_gaps SET next_review_ms=$next WHERE id=$id",
                        ("$next", cooldown), ("$id", id));
                    continue;
                }
                var card = ValidateGapScope(request, origin, db, tx);
                var profile = card?.Profiles.SingleOrDefault(p => p.ProfileId == request.Subject.Profile?.ProfileId);
                var version = Active(db, tx, request.Subject.CardId).Version;
                var currentRecipes = ReadCapabilityVersion(db, tx, request.Subject.CardId, origin, request.Subject.CardVersion);
                // Documentation evidence for the requested profile at its component version. It
                // must cover the condition key when one is set, and it is limited to the listed
                // evidence ids when that list is non-empty. The result is empty when the card has
                // no matching profile.
                var documents = profile is null ? Enumerable.Empty<DeepEvidence>() : card!.Evidence.Where(e =>
                    e.EvidenceType == "documentation" && e.ProfileIds.Contains(profile.ProfileId)
                    && e.SourceVersion == profile.ComponentVersion
                    && (request.ConditionKey is null || e.Covers.Any(c => c.Key == request.ConditionKey))
                    && (request.EvidenceIds.Length == 0 || request.EvidenceIds.Contains(e.EvidenceId)));
                // Documents are sorted only when a condition key is set: oldest CollectedAt first,
                // then SourceUrl, then EvidenceId, both compared ordinally.
                var orderedDocuments = request.ConditionKey is null ? documents
                    : documents.OrderBy(e => e.CollectedAt).ThenBy(e => e.SourceUrl, StringComparer.Ordinal)
                        .ThenBy(e => e.EvidenceId, StringComparer.Ordinal);
                var document = orderedDocuments.FirstOrDefault();
                // Falls back to the capability version's source_url. When neither exists, the 409
                // fault is caught below and the gap is marked 'checked'.
                var source = document?.SourceUrl
                             ?? (currentRecipes["source_url"]?.GetValue<string>()
                                 ?? throw Fault("gap_scope_invalid", "No fixed public source is available.", 409));
                var currentRecipeSet = currentRecipes["recipe_contracts"] as JsonObject;
                // True only when recipe_contracts.card_version is an int equal to the active card
                // version. For example, an active version of 5 with card_version 5 gives true,
                // while 4 or a missing value gives false.
                var recipeStateOpen = currentRecipeSet?["card_version"] is JsonValue sourceVersion
                                      && sourceVersion.TryGetValue<int>(out var recipeSource) && recipeSource == version;
                var observed = document is null ? null : ObservedGapDocumentIn(db, tx, request, document.SourceUrl, origin, gaps);
                // True when the latest recorded observation's hash differs from the selected
                // document's ContentSha256.
                var changed = observed is not null && observed.Value.Document["observed_sha256"]!.GetValue<string>()
                              != document!.ContentSha256;
                var requestedReview = false;
                // Looks for a cached documentation recipe only when a fresh run is allowed, the
                // code is recipe_evidence_review, the profile exists, the recipe state is not
                // open, the source has not changed, and a budget is given. It checks at most eight
                // documents, in the unsorted filter order.
                if (allowFresh && request.Code == "recipe_evidence_review" && profile is not null && !recipeStateOpen && !changed
                    && budget is not null)
                {
                    // Placeholder work with an empty attempt id, built only so
                    // CachedDocumentationRecipe can be evaluated.
                    var work = new PublicGapWork(
                        id,
                        gapView["workflow_version"]!.GetValue<int>(),
                        "",
                        request,
                        card!,
                        profile,
                        version,
                        false,
                        false);
                    foreach (var cachedDocument in documents.Take(8))
                    {
                        var cached = budget.CachedGapEvidence(cachedDocument);
                        if (cached is not null && CachedDocumentationRecipe(work, cached) is not null)
                        {
                            requestedReview = true;
                            break;
                        }
                    }
                }
                // Example: with the recipe state not open, no change and a cached recipe found,
                // requestedReview is true, so memoryReview is false.
                var memoryReview = allowFresh && request.Code == "recipe_evidence_review"
                    && profile is not null && (recipeStateOpen || changed || !requestedReview);
                var freshMemoryScan = memoryReview && DeepInspectionBudget.FreshGapBudgetAvailableIn(db, tx);
                // ColdDocumentation is true only when a memory review applies and the fresh gap
                // budget is available.
                candidates.Add((gapView, request, card!, profile!, version, source,
                    document?.CollectedAt, GapDemandIn(db, tx, gaps), memoryReview, memoryReview && freshMemoryScan));
            }
            catch (ApiFault error) when (error.Status is 403 or 404 or 409)
            {
                // Retires a gap whose scope cannot be resolved. It bumps workflow_version and
                // clears the lease, but only if the gap is still 'received'.
                Run(db, tx,
                    "UPDATE public_gaps SET status='checked',workflow_version=workflow_version+1,fact_assessment='unresolved:public_scope_unavailable',lease_until_ms=NULL,updated_at=$now WHERE id=$id AND status='received'",
                    ("$id", id), ("$now", now.ToString("O")));
            }
        }
        // UTC midnight as an ISO string. It is compared as text against started_at to count
        // today's cache-only runs.
        var day = new DateTimeOffset(now.UtcDateTime.Date, TimeSpan.Zero).ToString("O");
        var cacheOnlyScans = Convert.ToInt64(Scalar(db, tx,
            "SELECT count(*) FROM deep_inspection_runs WHERE batch IN('daily_cache','daily_review') AND started_at >=$day",
            ("$day", day)));
        // True on every tenth run of the day, when the count is 9, 19, 29 and so on.
        var coldOpportunity = cacheOnlyScans % 10 == 9;
        // On a cold opportunity, gaps not wanted for their profile come first. Otherwise the order
        // is wanted, then unknown, then not wanted. Ties go to the earliest document collection
        // time, with gaps that have no document last, then created_at, then gap_id.
        foreach (var candidate in candidates
                     .OrderBy(c => coldOpportunity && c.WantedForRequestedProfile == false ? 0
                         : c.WantedForRequestedProfile == true ? 1 : c.WantedForRequestedProfile is null ? 2 : 3)
                     .ThenBy(c => c.DocumentCollectedAt ?? DateTimeOffset.MaxValue)
                     .ThenBy(c => c.GapView["created_at"]!.GetValue<string>(), StringComparer.Ordinal)
                     .ThenBy(c => c.GapView["gap_id"]!.GetValue<string>(), StringComparer.Ordinal))
        {
            var gapId = candidate.GapView["gap_id"]!.GetValue<string>();
            var workflowVersion = candidate.GapView["workflow_version"]!.GetValue<int>();
            var attemptId = DeepInspectionBudget.CachedGapAttemptId(gapId, workflowVersion);
            // When the attempt cannot begin, the next ranked candidate is tried.
            if (!DeepInspectionBudget.BeginCachedGapReviewIn(db, tx, attemptId, gapId, candidate.Source,
                    candidate.Profile?.ProfileId ?? "unresolved",
                    candidate.Profile?.ComponentVersion ?? "unresolved", now, candidate.ColdDocumentation)) continue;
            var gapRequest = (JsonObject)JsonNode.Parse(
                (string)Scalar(db, tx, "SELECT request_json FROM public_gaps WHERE id=$id", ("$id", gapId))!)!;
            gapRequest["worker_attempt_id"] = attemptId;
            // The status and workflow_version guards make the lease apply only to the exact state
            // that was read. The lease lasts 15 minutes and the next review is set 24 hours out.
            Run(db, tx,
                "UPDATE public_gaps SET request_json=$request,status='pending_review',workflow_version=workflow_version+1,lease_until_ms=$lease,next_review_ms=$next,updated_at=$now WHERE id=$id AND status='received' AND workflow_version=$version",
                ("$request", gapRequest.ToJsonString(Json.Options)), ("$lease", now.AddMinutes(15).ToUnixTimeMilliseconds()),
                ("$next", now.AddHours(24).ToUnixTimeMilliseconds()), ("$now", now.ToString("O")),
                ("$id", gapId), ("$version", workflowVersion));
            tx.Commit();
            // The returned version is workflowVersion + 1, which matches the bump just written.
            // The last flag marks external work only for memory reviews that are not cold.
            return new PublicGapWork(gapId, workflowVersion + 1, attemptId, candidate.Request, candidate.Card,
                candidate.Profile, candidate.CardVersion,
                candidate.ColdDocumentation,
                candidate.ExternalWorkPending && !candidate.ColdDocumentation);
        }
        // Committing even when nothing is claimed keeps the cooldown updates and the 'checked'
        // markings.
        tx.Commit();
        return null;
    }

    /// <summary>
    /// Returns null when the request has no profile. Otherwise, for each matching gap, it takes the
    /// newest gap_review record for this source URL and profile identity that has an observed hash
    /// and a reinspection reason. It returns the record with the greatest created_at across all
    /// gaps.
    /// </summary>
    private (JsonObject Document, string Observed)? ObservedGapDocumentIn(
        SqliteConnection db,
        SqliteTransaction? tx,
        PublicGapRequest request,
        string source,
        string origin,
        List<JsonObject>? matches = null)
    {
        var identity = request.Subject.Profile;
        if (identity is null) return null;
        matches ??= MatchingGaps(db, tx, request, origin, GapIdentity(request, origin, db, tx, GapChecker, "pelnoro.conditions.v1"));
        (JsonObject Document, string Observed)? latest = null;
        foreach (var row in matches)
        {
            using var cmd = Store.Cmd(db,
                "SELECT json_extract(p.response_json,'$.processing_result.source_maintenance'),p.created_at FROM public_contributions p JOIN public_gap_contributions g ON g.contribution_id=p.id WHERE g.gap_id=$gap AND p.kind='gap_review' AND json_extract(p.response_json,'$.processing_result.source_maintenance.source_url')=$url AND json_extract(p.response_json,'$.processing_result.source_maintenance.profile_id')=$profile AND json_extract(p.response_json,'$.processing_result.source_maintenance.component_version')=$component AND json_extract(p.response_json,'$.processing_result.source_maintenance.recipe_id')=$recipe AND json_extract(p.response_json,'$.processing_result.source_maintenance.recipe_revision')=$revision AND json_extract(p.response_json,'$.processing_result.source_maintenance.observed_sha256') IS NOT NULL AND json_extract(p.response_json,'$.processing_result.source_maintenance.reinspection_reason') IS NOT NULL ORDER BY p.created_at DESC,p.id DESC LIMIT 1",
                ("$gap", row["gap_id"]!.GetValue<string>()), ("$url", source),
                ("$profile", identity.ProfileId), ("$component", identity.ComponentVersion),
                ("$recipe", identity.RecipeId), ("$revision", identity.RecipeRevision));
            cmd.Transaction = tx;
            using var reader = cmd.ExecuteReader();
            if (!reader.Read()) continue;
            var observed = reader.GetString(1);
            // Timestamps are compared ordinally as text. On equal values the earlier-matched gap
            // is kept.
            if (latest is null || StringComparer.Ordinal.Compare(observed, latest.Value.Observed) > 0)
                latest = (JsonNode.Parse(reader.GetString(0))!.AsObject(), observed);
        }
        return latest;
    }

    internal bool HasObservedChangedGapDocument(PublicGapWork work, string origin)
    {
        // Takes the first documentation evidence that fits the profile and the evidence id list,
        // without the condition-key filter or ordering used when claiming. It returns false when
        // there is none or when Depth is null.
        var document = work.Depth?.Evidence.FirstOrDefault(e =>
            e.EvidenceType == "documentation" && e.ProfileIds.Contains(work.Profile.ProfileId)
            && e.SourceVersion == work.Profile.ComponentVersion
            && (work.Request.EvidenceIds.Length == 0 || work.Request.EvidenceIds.Contains(e.EvidenceId)));
        if (document is null) return false;
        using var db = store.Open();
        using var tx = db.BeginTransaction(true);
        var observed = ObservedGapDocumentIn(db, tx, work.Request, document.SourceUrl, origin);
        return observed is not null
               && observed.Value.Document["observed_sha256"]!.GetValue<string>() != document.ContentSha256;
    }

    internal bool HasReinspectedGapDocument(PublicGapWork work, PublicSourceRead read, string origin)
    {
        using var db = store.Open();
        using var tx = db.BeginTransaction(true);
        var observed = ObservedGapDocumentIn(db, tx, work.Request, read.Document.Url, origin);
        // True only when the latest observation matches the read's hash and final URL, and no
        // 'recheck' request was recorded for this gap after that observation.
        return observed is not null && observed.Value.Document["observed_sha256"]!.GetValue<string>() == read.Sha256
               && observed.Value.Document["observed_url"]?.GetValue<string>() == read.Document.FinalUrl
               && Convert.ToInt64(Scalar(db, tx,
                      "SELECT count(*) FROM public_contributions p JOIN public_gap_contributions g ON g.contribution_id=p.id WHERE g.gap_id=$gap AND p.kind='gap_review' AND json_extract(p.request_json,'$.action')='recheck' AND p.created_at>$seen",
                      ("$gap", work.Id), ("$seen", observed.Value.Observed))) == 0;
    }
}
