/*
 * Publishes reviewed depth ("deep card") onto an editor-owned public card as a new version, reads
 * published cards with their depth, answers resolve queries against depth profiles, derives
 * one-step recipe contracts from cached documentation, and prepares synthetic discovery
 * inspection. Publishing runs inside the caller's SQLite transaction. It checks the card's version
 * and ownership, archives the previous body, records a replayable request and receipt, then
 * rewrites the listing, the public body and the revision history. Resolving reads cards through
 * DeepPublished, scores each one in ResolveMatch, and groups the results by match state under a
 * snapshot hash. A recipe built by CachedDocumentationRecipe targets the version number that
 * PublishDeepCardIn will produce next.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Buffers;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.Sockets;
using System.Data;
using System.Security.AccessControl;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Net.Security;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Data.Sqlite;
using System.Threading.RateLimiting;

namespace DaldeLio;

public sealed partial class CatalogStore
{
    /// <summary>
    /// Caller owns db and tx, so every write below commits or rolls back together. The order
    /// matters: validate, replay, check version and ownership, build the new body, record the
    /// request, archive the old body, then save the listing, body and revisions.
    /// </summary>
    internal PublicContributionResult PublishDeepCardIn(SqliteConnection db, SqliteTransaction tx, string requestId, string actor, string serviceId, int expectedVersion, DeepCard deep, string origin, RecipeContractSet? recipeContracts = null, RecipeScenarioSet? recipeScenarios = null, int? preservedDepthBaseVersion = null)
    {
        // Only this exact actor string may publish depth; any other caller gets a 403 before
        // anything is validated or read.
        if (actor != "pelnoro-deep-maintainer") throw Fault("deep_maintainer_required", "Only the local maintained importer can publish depth.", 403);
        Rules.Text(requestId, 8, 128, "request_id");
        DeepCardContract.Validate(deep);
        if (recipeContracts is not null)
            RecipeContract.Validate(recipeContracts, serviceId, deep.CardVersion, deep);
        if (recipeScenarios is not null)
            RecipeScenarioContract.Validate(recipeScenarios, deep.CardVersion);
        // The request node holds every input so a retry can be matched to the earlier call.
        // Optional keys are added only when supplied, so a call without them builds the same node
        // each time.
        var request = JsonSerializer.SerializeToNode(new { request_id = requestId, service_id = serviceId, expected_version = expectedVersion, actor, deep }, Json.Options)!.AsObject();
        if (recipeContracts is not null) request["recipe_contracts"] = JsonSerializer.SerializeToNode(recipeContracts, Json.Options);
        if (recipeScenarios is not null) request["recipe_scenarios"] = JsonSerializer.SerializeToNode(recipeScenarios, Json.Options);
        if (preservedDepthBaseVersion is not null)
            request["preserved_reviewed_depth_base_version"] = preservedDepthBaseVersion.Value;
        // When PublicReplay finds an earlier result for this request, its body is returned with
        // status 200 and nothing below runs, so a retry is not refused by the version check that
        // its own first run made stale.
        if (PublicReplay(db, tx, "deep_card", request) is { } old) return new PublicContributionResult(200, old.Body);
        var current = Active(db, tx, serviceId);
        // Optimistic concurrency: the caller must name the active version it read. The fault
        // carries the current version so the caller can reread.
        if (current.Version != expectedVersion) throw new ApiFault(409, "version_conflict", "Read the current card before maintaining depth.", current.Version);
        // Both conditions are required. A missing listing row makes Scalar yield no string, which
        // also fails as not unclaimed.
        if (!EditorOwned(current) || Scalar(db, tx, "SELECT ownership_state FROM catalog_listings WHERE service_id=$id", ("$id", serviceId)) as string != "unclaimed")
            throw Fault("deep_not_editor_owned", "Signed or claimed cards are preserved.", 409);
        // storedBody stays unmodified here; it is the exact text archived as the previous version
        // further down.
        var storedBody = Scalar(db, tx, "SELECT body_json FROM public_capabilities WHERE service_id=$id", ("$id", serviceId)) as string ?? throw Fault("not_public_source", "Depth requires an existing public-source card.", 409);
        var body = JsonNode.Parse(storedBody)!.AsObject();
        // checked makes a version at int.MaxValue throw instead of wrapping. Example: active
        // version 4 gives nextVersion 5, and deep.CardVersion must then be 5.
        var nextVersion = checked(current.Version + 1);
        if (deep.CardVersion != nextVersion) throw Fault("deep_version_mismatch", "Depth card_version must equal the resulting original card version.", 400);
        // One ISO 8601 round-trip timestamp is shared by the body, the archive, the listing and
        // both revision rows.
        var now = DateTimeOffset.UtcNow.ToString("O"); body["deep_card"] = JsonSerializer.SerializeToNode(deep, Json.Options); body["version"] = nextVersion; body["updated_at"] = now;
        if (recipeContracts is not null)
            body["recipe_contracts"] = JsonSerializer.SerializeToNode(recipeContracts, Json.Options);
        if (recipeScenarios is not null)
            body["recipe_scenarios"] = JsonSerializer.SerializeToNode(recipeScenarios, Json.Options);
        // Inherited-depth bookkeeping only runs when a preserved base version is given and the
        // stored body already has a programmatic object; otherwise that object is left as it was.
        if (preservedDepthBaseVersion is not null &&
            body["programmatic"] is JsonObject inheritedState)
        {
            inheritedState["last_good_version"] = nextVersion;
            inheritedState["preserved_reviewed_depth_base_version"] = preservedDepthBaseVersion.Value;
            inheritedState["last_good_basis"] = "unchanged_reviewed_depth_inherited; new_pending_claims_not_promoted";
        }
        var contributionId = Id("contribution-");
        // Evidence source URLs are de-duplicated for the receipt; the card's version in the
        // receipt is the new one.
        var response = Receipt(contributionId, "published", origin, serviceId, nextVersion, null, ["deep_card"], deep.Evidence.Select(e => e.SourceUrl).Distinct().ToArray(), null, false);
        response["maintainer"] = actor;
        // The request row is written with the response as it stands here; SavePublicReceipt later
        // stores it again with the preserved-base and archive keys added.
        InsertPublicRequest(db, tx, contributionId, "deep_card", request, response);
        if (preservedDepthBaseVersion is not null)
            response["preserved_reviewed_depth_base_version"] = preservedDepthBaseVersion.Value;
        // expectedVersion equals current.Version at this point, so the pre-edit body is archived
        // under the version it actually carried.
        response["previous_version_archive"] = PreservePublicBeforeImage(
            db, tx, serviceId, expectedVersion, storedBody, contributionId, now);
        SavePublicReceipt(db, tx, contributionId, response);
        var source = body["source_url"]!.GetValue<string>();
        // checked_at is parsed with the invariant culture; a body without source_check.checked_at
        // throws here and the caller's transaction is not committed.
        var item = PublicCatalogItem(body, source, serviceId, DateTimeOffset.Parse(body["source_check"]!["checked_at"]!.GetValue<string>(), CultureInfo.InvariantCulture));
        // The catalog revision advances by one alongside the card version.
        SaveListing(db, tx, serviceId, item, current, current.CatalogRevision + 1, actor, now, PublicLegacyCard(body, serviceId));
        Run(db, tx, "UPDATE public_capabilities SET body_json=$body,updated_at=$now WHERE service_id=$id", ("$body", body.ToJsonString(Json.Options)), ("$now", now), ("$id", serviceId));
        // Together with the archive above, the revision table now holds both the previous and the
        // new version of this card.
        Run(db, tx, "INSERT INTO public_capability_revisions(service_id,version,body_json,contribution_id,created_at) VALUES($id,$v,$body,$c,$now)", ("$id", serviceId), ("$v", nextVersion), ("$body", body.ToJsonString(Json.Options)), ("$c", contributionId), ("$now", now));
        TrackPublicationRevision(db, tx, serviceId);
        return new PublicContributionResult(200, response);
    }

    /// <summary>
    /// Archives the current public body under (serviceId, version) before it is replaced. It first
    /// checks that the body's own service_id and version match the arguments. If a revision row
    /// already exists it must hold the identical text; otherwise the raw text is inserted. It
    /// returns a description of the archive.
    /// </summary>
    private static JsonObject PreservePublicBeforeImage(
        SqliteConnection db, SqliteTransaction tx, string serviceId, int version,
        string raw, string contributionId, string now)
    {
        var source = JsonNode.Parse(raw)!.AsObject();
        if (source["service_id"]?.GetValue<string>() != serviceId || source["version"]?.GetValue<int>() != version)
            throw Fault("public_revision_identity_mismatch", "The current public body does not match its identity and version.", 409);
        var existing = Scalar(db, tx, "SELECT body_json FROM public_capability_revisions WHERE service_id=$id AND version=$v", ("$id", serviceId), ("$v", version)) as string;
        // The comparison is exact string equality, so a stored revision that differs only in JSON
        // formatting still counts as a conflict.
        if (existing is not null && existing != raw) throw Fault("public_revision_conflict", "The archived revision differs from the current public body; neither was overwritten.", 409);
        if (existing is null)
            Run(db, tx, "INSERT INTO public_capability_revisions(service_id,version,body_json,contribution_id,created_at) VALUES($id,$v,$body,$c,$now)", ("$id", serviceId), ("$v", version), ("$body", raw), ("$c", contributionId), ("$now", now));
        // basis and saved_in_this_maintenance tell whether this call wrote the archive row or
        // found an identical one already present.
        return new JsonObject { ["service_id"] = serviceId, ["version"] = version, ["body_sha256"] = Hash(raw), ["basis"] = existing is null ? "current_body_saved_before_maintenance" : "existing_exact_revision", ["saved_in_this_maintenance"] = existing is null, ["recorded_at"] = now, ["original_body_updated_at"] = source["updated_at"]?.DeepClone() };
    }

    /// <summary>
    /// Two modes. With cardId it reads one card: the requested version, or the active version when
    /// none is given. Without it, it lists every public, published, non-withdrawn capability whose
    /// publisher is not disabled and which has no service or provider restriction. Results are
    /// ordered by id.
    /// </summary>
    public (JsonObject Body, DeepCard Deep)[] DeepPublished(string origin, string? cardId = null, int? version = null, bool tolerateUnreadableDepth = false)
    {
        // In the single-card case bad data is not tolerated, and the current public body is
        // required only when no explicit version was asked for. Listing reads tolerate both.
        JsonObject Read(SqliteConnection db, SqliteTransaction tx, string serviceId, int serviceVersion, bool projectPublic, bool requirePublicSource) =>
            ReadCapabilityVersionIn(
                db,
                tx,
                serviceId,
                origin,
                serviceVersion,
                tolerateBadData: projectPublic,
                currentBody: requirePublicSource);
        if (cardId is not null)
        {
            // Deferred transaction: the active-version lookup and the read run in one transaction
            // on one connection.
            using var db = store.Open(); using var tx = db.BeginTransaction(true);
            return [FromStored(Read(db, tx, cardId, version ?? Active(db, tx, cardId).Version, false, version is null), tolerateUnreadableDepth)];
        }
        var list = new List<(JsonObject, DeepCard)>();
        using (var db = store.Open()) using (var tx = db.BeginTransaction(true))
        using (var scope = Store.Cmd(db, Store.PublicIdentitySelect(db, tx) +
            " WHERE s.visibility='public' AND s.status='published' AND s.card_type='capability' AND s.withdrawn=0 AND NOT EXISTS(SELECT 1 FROM publishers b WHERE b.id=s.provider AND b.enabled=0) AND NOT EXISTS(SELECT 1 FROM site_restrictions b WHERE (b.scope='service' AND b.subject=s.id) OR (b.scope='provider' AND b.subject=s.provider)) ORDER BY s.id"))
        {
            scope.Transaction = tx;
            using var r = scope.ExecuteReader();
            while (r.Read())
                list.Add(FromStored(Read(db, tx, r.GetString(0), r.GetInt32(1), true, true), true));
        }
        return [.. list];
    }

    /// <summary>
    /// A read card with its depth. Unreadable depth fails a single read but, when tolerated, is
    /// carried as empty "missing" depth so a listing keeps the card as legacy_profile_only.
    /// </summary>
    static (JsonObject Body, DeepCard Deep) FromStored(JsonObject body, bool tolerateUnreadableDepth)
    {
        DeepCard? deep;
        // A body already marked with read_failure skips depth parsing and falls through to the
        // placeholder below.
        try { deep = body["read_failure"] is null ? ParseDepth(body) : null; }
        catch (JsonException) when (tolerateUnreadableDepth) { deep = null; }
        // The placeholder has no profiles and no evidence, so ResolveMatch yields either no_match
        // or legacy_profile_only for it. Its card version mirrors the body version.
        return (body, deep ?? new DeepCard("pelnoro.deep-card.v1", "pelnoro.conditions.v1", body["version"]!.GetValue<int>(), DateTimeOffset.UnixEpoch, "missing", [], []));
    }

    private sealed record DeepResolved(string CardId, int CardVersion, string Title, string State, int Score, DeepProfileMatch[] Profiles, string ReadUrl, DateTimeOffset CheckedAt);

    /// <summary>
    /// One card against a query: no_match when its text does not fit the query words,
    /// legacy_profile_only without depth profiles, not_checked when the depth is not current, else
    /// the best profile state (complete_match, then partial_unknown, then conflict). The score is
    /// the best profile's text score.
    /// </summary>
    static DeepResolved ResolveMatch(JsonObject body, DeepCard deep, DeepQuery query, string origin)
    {
        var id = body["service_id"]!.GetValue<string>(); var version = body["version"]!.GetValue<int>();
        var title = body["title"] is JsonValue t && t.TryGetValue<string>(out var text) ? text : id;
        // Example: origin ending in "/" is trimmed, so id "abc" at version 3 reads at origin +
        // "/api/v1/capabilities/abc?version=3".
        var readUrl = origin.TrimEnd('/') + "/api/v1/capabilities/" + id + "?version=" + version;
        // Without profiles the body alone is scored; otherwise the highest score across all
        // profiles is taken.
        var score = deep.Profiles.Length == 0 ? DeepCardSearch.Score(body, null, query.Q) : deep.Profiles.Max(p => DeepCardSearch.Score(body, p, query.Q));
        if (score == 0) return new(id, version, title, "no_match", 0, [], readUrl, deep.UpdatedAt);
        if (deep.Profiles.Length == 0) return new(id, version, title, "legacy_profile_only", score, [], readUrl, deep.UpdatedAt);
        // A stale depth set by ParseDepth, or any review state other than current, stops detailed
        // matching and yields not_checked.
        if (deep.ReviewState != "current" || deep.CardVersion != version) return new(id, version, title, "not_checked", score, [], readUrl, deep.UpdatedAt);
        var profiles = DeepCardMatcher.Match(deep, query);
        // Precedence: one complete profile beats any partial one; conflict is returned only when
        // neither exists.
        var state = profiles.Any(p => p.State == "complete_match") ? "complete_match" : profiles.Any(p => p.State == "partial_unknown") ? "partial_unknown" : "conflict";
        return new(id, version, title, state, score, profiles, readUrl, deep.UpdatedAt);
    }

    public static DeepCard? ParseDepth(JsonObject body)
    {
        // Returns null when the body has no deep_card. Malformed depth raises JsonException to the
        // caller, which FromStored may absorb.
        var raw = body["deep_card"]; if (raw is null) return null;
        var d = JsonSerializer.Deserialize<DeepCard>(raw.ToJsonString(), DeepCardContract.Wire);
        // Example: body version 6 with depth card_version 5 comes back marked stale; matching
        // versions keep the stored review state.
        return d is not null && d.CardVersion != body["version"]!.GetValue<int>() ? d with { ReviewState = "stale" } : d;
    }


    /// <summary>
    /// Validates the query first; an invalid query never reaches the store.
    /// </summary>
    public object ResolveDeep(DeepQuery query, string origin)
    {
        DeepCardContract.Query(query);
        // A query with a task gets the task answer; without one the legacy resolve shape stays.
        if (query.Task is not null) return ResolveTask(query, origin);
        var source = DeepPublished(origin, query.CardId, query.CardVersion);
        // The snapshot hashes one line per card of id, version and body hash, in DeepPublished's
        // id order, so any edit to any read body changes it.
        var snapshot = Hash(string.Join("\n", source.Select(x => $"{x.Body["service_id"]}:{x.Body["version"]}:{Hash(x.Body.ToJsonString(Json.Options))}")));
        // no_match cards are dropped. The rest are sorted by score descending with ordinal card id
        // as a stable tie-break.
        var matches = source.Select(x => ResolveMatch(x.Body, x.Deep, query, origin))
            .Where(m => m.State != "no_match")
            .OrderByDescending(m => m.Score).ThenBy(m => m.CardId, StringComparer.Ordinal).ToArray();
        var complete = matches.Where(m => m.State == "complete_match").ToArray();
        // total and complete_total count all non-no_match and complete results, while each group
        // list is capped at query.Limit; next_cursor is the constant 0.
        return new
        {
            protocol = "pelnoro.resolve.v1",
            conditions = "pelnoro.conditions.v1",
            snapshot,
            total = matches.Length,
            complete_total = complete.Length,
            complete = complete.Take(query.Limit).ToArray(),
            partial_unknown = matches.Where(m => m.State == "partial_unknown").Take(query.Limit).ToArray(),
            conflict = matches.Where(m => m.State == "conflict").Take(query.Limit).ToArray(),
            not_checked = matches.Where(m => m.State == "not_checked").Take(query.Limit).ToArray(),
            legacy_profile_only = matches.Where(m => m.State == "legacy_profile_only").Take(query.Limit).ToArray(),
            next_cursor = 0
        };
    }

    /// <summary>
    /// Returns null unless the gap request is one of the two recipe codes, depth and profile are
    /// present, the card has not moved past the request's version, and the depth has exactly one
    /// profile. It then tries three known documentation sources in turn. A source matches only on
    /// exact URL, exact connection entry, the exact supported-claim set and all required text
    /// markers. The match yields a one-step recipe for the next card version.
    /// </summary>
    internal static (DeepCard Deep, RecipeContractSet Contracts)? CachedDocumentationRecipe(
        PublicGapWork work,
        CachedPublicEvidence read)
    {
        if ((work.Request.Code != "structured_recipe_unknown" &&
             work.Request.Code != "recipe_evidence_review") ||
            work.Depth is not { } deep ||
            work.Profile is not { } profile ||
            work.CurrentVersion != work.Request.Subject.CardVersion ||
            deep.Profiles.Length != 1)
            return null;
        // Evidence counts only when it comes from the same source URL and covers a task_id key
        // (trimmed, case-insensitive) equal to the request's recipe id.
        var recipeEvidence = deep.Evidence.Where(e =>
            e.SourceUrl == read.SourceUrl &&
            e.Covers.Any(f => f.Key.Trim().ToLowerInvariant() == "task_id" &&
                f.Value == work.Request.Subject.Profile?.RecipeId)).ToArray();
        bool ConditionsMatch(params DeepCondition[] expected)
        {
            // Only claims concluded as supported take part. Their count must equal the expected
            // count and every expected key/value pair must appear, compared case-insensitively.
            var actual = profile.Claims.Where(c => c.Conclusion == "supported").ToArray();
            return actual.Length == expected.Length &&
                expected.All(e => actual.Any(a =>
                    string.Equals(a.Key, e.Key, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(a.Value, e.Value, StringComparison.OrdinalIgnoreCase)));
        }
        // Markers are matched ordinally and case-sensitively against the cached text, which is why
        // some are written in HTML-escaped form.
        bool RawContains(params string[] markers) =>
            read.Text is { } raw &&
            markers.All(m => raw.Contains(m, StringComparison.Ordinal));
        string id; RecipeInvocation invoke; RecipeIo input; RecipeIo output;
        RecipeRetrieval retrieval; RecipeSuccessCheck[] checks;
        if (read.SourceUrl == "https://pandoc.org/MANUAL.html" &&
            profile.Connection.Entry == read.SourceUrl &&
            ConditionsMatch(new DeepCondition("operation", "convert_document"),
                new DeepCondition("input_format", "markdown"),
                new DeepCondition("output_format", "docx"),
                new DeepCondition("invocation_mode", "cli")) &&
            RawContains("command-line tool", "<code>markdown</code>", "<code>docx</code>", "-o</code>", "-f/--from", "-t/--to"))
        {
            id = "convert-markdown-docx";
            invoke = new RecipeInvocation("cli", "pandoc", null, ["local_process"], null, null, null, null, null, null, null, null,
                new RecipeCost(null, null, null));
            input = new RecipeIo("markdown", null, "markdown_document", null, null, null, null, null, []);
            output = new RecipeIo("docx", null, "word_processing_document", null, null, null, null, null, []);
            retrieval = new RecipeRetrieval("file", "client_owned_output");
            checks = [new("exit_code", "0"), new("file_exists", "client_owned_output")];
        }
        else if (read.SourceUrl == "https://github.com/jsvine/pdfplumber/blob/stable/README.md" &&
            profile.Connection.Entry == "python:pdfplumber.open" &&
            ConditionsMatch(new DeepCondition("operation", "extract_tables"),
                new DeepCondition("input_format", "pdf"), new DeepCondition("output_structure", "table"),
                new DeepCondition("invocation_mode", "sdk")) &&
            RawContains("pdfplumber.open", "extract_tables", "list of lists of lists", "table -&gt; row -&gt; cell"))
        {
            id = "extract-page-tables";
            invoke = new RecipeInvocation("sdk", "page.extract_tables", null, ["python"], null, null, null, null, null, null, null, null,
                new RecipeCost(null, null, null));
            input = new RecipeIo(null, null, "pdfplumber_page_object", null, null, null, null, null, []);
            output = new RecipeIo(null, null, "tables_rows_cells_text", null, null, null, null, null, []);
            retrieval = new RecipeRetrieval(null, null);
            checks = [];
        }
        else if (read.SourceUrl == "https://github.com/ocrmypdf/OCRmyPDF" &&
            profile.Connection.Entry == "ocrmypdf" &&
            ConditionsMatch(new DeepCondition("operation", "ocr"), new DeepCondition("input_format", "pdf"),
                new DeepCondition("output_format", "searchable_pdf"), new DeepCondition("invocation_mode", "cli")) &&
            RawContains("OCRmyPDF adds an OCR text layer", "ocrmypdf", "input.pdf", "output.pdf"))
        {
            id = "add-pdf-text-layer";
            invoke = new RecipeInvocation("cli", "ocrmypdf", null, ["local_process"], null, null, null, null, null, null, null, null,
                new RecipeCost(null, null, null));
            input = new RecipeIo("pdf", null, "pdf_document_for_ocr", null, null, null, null, null, []);
            output = new RecipeIo("searchable_pdf", null, "pdf_with_searchable_text_layer", null, null, null, null, null, []);
            retrieval = new RecipeRetrieval("file", "client_owned_output");
            checks = [new("exit_code", "0"), new("file_exists", "client_owned_output")];
        }
        else return null;
        // The recipe targets the version the card will have once published. PublishDeepCardIn
        // requires depth card_version to equal the active version plus one, and the active version
        // equals this subject version per the guard above.
        var profileVersion = checked(work.Request.Subject.CardVersion + 1);
        var reference = new RecipeReference(work.Request.Subject.CardId, profileVersion,
            profile.ProfileId, profile.ComponentVersion, profile.Recipe.RecipeId, profile.Recipe.Revision);
        var step = new RecipeStep(id, reference, invoke, input, output, retrieval, checks,
            [new RecipeAlternative("return_unknown", "runtime_or_output_unverified", null)],
            recipeEvidence.Select(e => e.EvidenceId).ToArray());
        var recipe = new StructuredRecipe(reference, [step], [], new RecipePolicy(null, null, null, null, null, null, null, null, null, null, null));
        var contracts = new RecipeContractSet("pelnoro.recipe-contracts.v1", profileVersion, [recipe]);
        // Depth is copied with the new version and a fresh timestamp so the pair can be passed
        // straight to PublishDeepCardIn.
        var postReview = deep with { CardVersion = profileVersion, UpdatedAt = DateTimeOffset.UtcNow };
        // Validation runs against the post-review depth, so an inconsistent recipe throws here
        // rather than at publish time.
        RecipeContract.Validate(contracts, reference.CardId, profileVersion, postReview);
        return (postReview, contracts);
    }

    /// <summary>
    /// Runs in one write transaction. If the synthetic-scope check throws, disposal without Commit
    /// leaves no tables created.
    /// </summary>
    internal void InitializeDiscoveryInspection()
    {
        using var db = store.Open(); using var tx = db.BeginTransaction();
        RequireSyntheticDiscovery(db, tx);
        Run(db, tx, """
CREATE TABLE IF NOT EXISTS discovery_candidate_reviews(candidate_id TEXT PRIMARY KEY REFERENCES unknown_discovery_candidates(id),version INTEGER NOT NULL,status TEXT NOT NULL,receipt_id TEXT NOT NULL REFERENCES public_contributions(id),candidate_sha TEXT NOT NULL,source_sha TEXT,reviewer TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS discovery_inspection_plans(id TEXT PRIMARY KEY,candidate_id TEXT NOT NULL REFERENCES unknown_discovery_candidates(id),review_receipt_id TEXT NOT NULL,review_version INTEGER NOT NULL,candidate_sha TEXT NOT NULL,source_sha TEXT,scenario TEXT NOT NULL,profile_id TEXT NOT NULL,target_id TEXT,target_version INTEGER,create_identity INTEGER NOT NULL,status TEXT NOT NULL,generation INTEGER NOT NULL DEFAULT 1,attempt_id TEXT,fixture_sha TEXT,source_receipt_id TEXT,evidence_json TEXT,draft_json TEXT,reason TEXT);
CREATE TABLE IF NOT EXISTS discovery_inspection_executions(execution_key TEXT PRIMARY KEY,plan_id TEXT NOT NULL UNIQUE REFERENCES discovery_inspection_plans(id),attempt_id TEXT NOT NULL UNIQUE);
""");
        tx.Commit();
    }

    /// <summary>
    /// Two conditions must both hold: the meta scope flag equals synthetic_offline_v1, and every
    /// service has a listing whose data_origin is synthetic_fixture or operator_test. A service
    /// with no listing at all also counts against the zero.
    /// </summary>
    internal void RequireSyntheticDiscovery(SqliteConnection db, SqliteTransaction tx)
    {
        if (Scalar(db, tx, "SELECT v FROM meta WHERE k='discovery_inspection_scope'") as string != "synthetic_offline_v1" ||
            Convert.ToInt64(Scalar(db, tx, "SELECT count(*) FROM services s WHERE NOT EXISTS(SELECT 1 FROM catalog_listings l WHERE l.service_id=s.id AND json_extract(l.body_json,'$.data_origin') IN('synthetic_fixture','operator_test'))")) != 0)
            throw Fault("discovery_synthetic_scope", "This entry is exclusively for explicitly synthetic stores, never real or45-card data.", 403);
    }

    /// <summary>
    /// Loads a discovery candidate with its receipt, relation state and the task id taken from the
    /// receipt's response JSON. It then checks the caller may see that task and that the task is
    /// pending_review before parsing the lead.
    /// </summary>
    internal (DiscoveryLead Lead, string Sha, string TaskId, string ReceiptId, string State)
        InspectionCandidate(SqliteConnection db, SqliteTransaction tx, string id, string origin)
    {
        string raw, taskId, receiptId, state;
        using (var q = Store.Cmd(db, "SELECT c.body_json,c.contribution_id,c.relation_state,json_extract(p.response_json,'$.discovery_task_id') FROM unknown_discovery_candidates c JOIN public_contributions p ON p.id=c.contribution_id WHERE c.id=$id", ("$id", id)))
        {
            q.Transaction = tx; using var r = q.ExecuteReader();
            // An unknown candidate id, or one without a matching contribution row, is reported as
            // 404.
            if (!r.Read()) throw Fault("not_found", "No pending candidate receipt.", 404);
            raw = r.GetString(0); receiptId = r.GetString(1); state = r.GetString(2); taskId = r.GetString(3);
        }
        DiscoveryVisibility(db, tx, taskId, origin);
        if (Scalar(db, tx, "SELECT status FROM unknown_discovery_tasks WHERE id=$id", ("$id", taskId)) as string != "pending_review")
            throw Fault("discovery_task_not_reviewable", "Only completed unverified discovery receipts enter this review slice.", 409);
        var lead = UnknownDiscoveryContract.Lead(JsonSerializer.Deserialize<JsonElement>(raw)!);
        // The hash is taken over the stored text, so later steps can pin the candidate to these
        // exact bytes.
        return (lead, Hash(raw), taskId, receiptId, state);
    }
}
