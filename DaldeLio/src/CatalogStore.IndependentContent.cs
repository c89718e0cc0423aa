/*
 * Builds the public read paths and moderation hooks for independently contributed catalog content.
 * Catalog rows are checked against stored dynamic states to find a price and a review status.
 * Observation reports are filtered by service version and scope, then passed through the content
 * gate and projection. Facts and content objects are listed in keyed pages for moderation, and
 * moderation decisions are written back to public summaries and their cooperation. The schema for
 * direct card deletion is created, checked against its exact SQL text, and required through a
 * marker row in meta.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Mail;
using System.Net.Sockets;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.WebSockets;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using Microsoft.Extensions.Hosting.WindowsServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging.EventLog;
using Microsoft.Data.Sqlite;

namespace DaldeLio;
public sealed partial class CatalogStore
{
    /// <summary>
    /// Picks the most specific target of the row: offer, then variant, then item. For example, a
    /// row with no OfferId and VariantId "v1" uses ("variant","v1"). Only states for that target
    /// are considered. A state matches only when both date bounds equal the requested ones exactly,
    /// and two nulls count as equal.
    /// </summary>
    static LightweightCatalogRow SourceProjectRow(string cardId, LightweightCatalogRow row, SourcePublicState state, string? dateFrom, string? dateTo)
    {
        var target = row.OfferId is not null ? ("offer", row.OfferId) :
            row.VariantId is not null ? ("variant", row.VariantId) : ("item", row.ItemId);
        var currentStates = state.States.Where(value => value.TargetType == target.Item1 && value.TargetId == target.Item2).ToArray();
        var matching = currentStates.FirstOrDefault(value => value.DateFrom == dateFrom && value.DateTo == dateTo);
        // Every distinct date window stored for the target is collected, not just the matching
        // one, so callers can see which windows exist.
        var scopes = currentStates.Select(value => new CatalogConditionScope(value.DateFrom, value.DateTo)).Distinct().ToArray();
        var review = row.NeedsCheck.ToList();
        if (state.Unknown) review.Add(state.Validity);
        // States exist for the target but none cover the requested window, so the stored price
        // cannot be applied without a check.
        if (currentStates.Length > 0 && matching is null) review.Add("availability_conditions_unknown");
        if (matching?.State is "expired" or "unknown") review.Add("dynamic_state_unknown");
        // Without a matching state the row keeps its own PriceInfo. At most 8 scopes are returned
        // and ConditionScopeTotal keeps the full count: 11 distinct windows give 8 listed and a
        // total of 11. MatchState becomes needs_check when any reason is present, including
        // reasons the row already carried.
        return row with
        {
            PriceInfo = matching?.PriceInfo ?? row.PriceInfo,
            DynamicState = matching,
            ConditionScopes = scopes.Take(8).ToArray(),
            ConditionScopeTotal = scopes.Length,
            StateContinuation = currentStates.Length == 0 ? null : $"/api/v1/cards/{cardId}/catalog/states?target_type={target.Item1}&target_id={Uri.EscapeDataString(target.Item2)}",
            MatchState = review.Count == 0 ? row.MatchState : "needs_check",
            NeedsCheck = review.Distinct(StringComparer.Ordinal).ToArray()
        };
    }

    /// <summary>
    /// Scope filtering runs twice. The SQL uses values taken from the raw body_json, and the loop
    /// checks the fields again after projection. A missing or malformed scope field counts as
    /// unknown and is kept, while a present field that differs excludes the report.
    /// </summary>
    public JsonObject ReadObservationContext(string serviceId, int version, string? profile = null, string? recipe = null, int? revision = null)
    {
        // Yields the field only when it is a JSON integer from 1 to int.MaxValue, otherwise NULL.
        // A NULL scope value passes the WHERE filter below.
        string ScopeNumber(string key) => "CASE WHEN json_type(body_json,'$." + key + "')='integer' AND json_extract(body_json,'$." + key + "') BETWEEN 1 AND 2147483647 THEN json_extract(body_json,'$." + key + "') END";
        string ScopeId(string key) => "CASE WHEN json_type(body_json,'$." + key + "')='text' AND length(json_extract(body_json,'$." + key + "')) BETWEEN 2 AND 64 AND instr(json_extract(body_json,'$." + key + "'),char(0))=0 AND substr(json_extract(body_json,'$." + key + "'),1,1) GLOB '[a-z0-9]' AND json_extract(body_json,'$." + key + "') NOT GLOB '*[^a-z0-9_-]*' THEN json_extract(body_json,'$." + key + "') END";
        // Accepts only positive integers. Zero, negatives, strings and missing keys all give null,
        // which counts as unknown scope.
        static int? Number(JsonObject value, string key) => value[key] is JsonValue v && v.TryGetValue<int>(out var n) && n > 0 ? n : null;
        // The same id rule as ScopeId: 2-64 characters of a-z, 0-9, '_' or '-', starting with a letter or digit.
        static string? ScopedId(JsonObject value, string key) => value[key] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length is >= 2 and <= 64 && char.IsAsciiLetterOrDigit(s[0]) && s.All(ch => char.IsAsciiLetterLower(ch) || char.IsAsciiDigit(ch) || ch is '_' or '-') ? s : null;
        // A request parameter of NULL, or a scope that is NULL in the row, lets the row through.
        // Results come newest first, and id breaks ties so the order stays stable.
        var sql = "WITH scoped AS (SELECT body_json,created_at,id," + ScopeNumber("service_version") + " AS v," + ScopeId("profile_id") + " AS p," + ScopeId("recipe_id") + " AS r," + ScopeNumber("recipe_revision") + " AS rev FROM public_capability_observations WHERE service_id=$id) " + "SELECT id,body_json FROM scoped WHERE (v IS NULL OR v=$version) AND ($profile IS NULL OR p IS NULL OR p=$profile) AND ($recipe IS NULL OR r IS NULL OR r=$recipe) AND ($revision IS NULL OR rev IS NULL OR rev=$revision) ORDER BY created_at DESC,id";
        // The content gate and projection calls below run on the same connection and transaction
        // as this reader.
        using var c = store.Open(); using var t = c.BeginTransaction(deferred: true); using var cmd = Store.Cmd(c, sql,("$id", serviceId), ("$version", version), ("$profile", profile), ("$recipe", recipe), ("$revision", revision)); cmd.Transaction = t; using var reader = cmd.ExecuteReader();
        var scoped = new JsonArray(); var unscoped = new JsonArray();
        while (reader.Read())
        {
            var id = reader.GetString(0);
            // Rows rejected by the content gate are skipped before projection and are never
            // counted toward the limit.
            if (!IndependentContentAllowed(c, t, "observation", id)) continue;
            var item = IndependentPublicProjection(c, t, "observation", id, JsonNode.Parse(reader.GetString(1)) as JsonObject ?? new JsonObject());
            // The scope is read again from the projected item, because the projection can return a
            // body that differs from the one the SQL filtered on.
            var reportedVersion = Number(item, "service_version"); var reportedProfile = ScopedId(item, "profile_id"); var reportedRecipe = ScopedId(item, "recipe_id"); var reportedRevision = Number(item, "recipe_revision");
            if (reportedVersion.HasValue && reportedVersion != version) continue;
            if (profile is not null && reportedProfile is not null && reportedProfile != profile) continue;
            if (recipe is not null && reportedRecipe is not null && reportedRecipe != recipe) continue;
            if (revision.HasValue && reportedRevision.HasValue && reportedRevision != revision) continue;
            // A report is declared only when all four scope fields are present and agree with
            // every parameter the caller supplied. For example, with no profile requested and an
            // item holding version, profile "p1", recipe "r1" and revision 3, it is declared. The
            // same item without recipe_id goes to unscoped.
            bool declared = reportedVersion == version && reportedProfile is not null && reportedRecipe is not null && reportedRevision.HasValue &&
                (profile is null || reportedProfile == profile) && (recipe is null || reportedRecipe == recipe) && (!revision.HasValue || reportedRevision == revision);
            // Each kept report is marked unverified. A 401 or 502 http_status is explained as
            // local to this report rather than a service failure.
            item["evidence_status"] = "reported_unverified"; item["scope_state"] = declared ? "matching_declared_scope" : "unknown_scope"; item["operational_interpretation"] = Number(item, "http_status") switch { 401 => "authorization_required_not_service_failure", 502 => "one_report_not_global_failure", _ => "this_observation_only" };
            if (declared) scoped.Add(item); else unscoped.Add(item);
            // Both lists share one cap of 100 reports, and rows after that are not read.
            if (scoped.Count + unscoped.Count == 100) break;
        }
        // The request parameters are echoed back, and the ones that were not given appear as JSON
        // null.
        return new JsonObject { ["schema_version"] = "pelnoro.observation-context.v1", ["service_id"] = serviceId, ["service_version"] = version, ["profile_id"] = profile, ["recipe_id"] = recipe, ["recipe_revision"] = revision, ["recent_observations"] = scoped, ["unscoped_observations"] = unscoped, ["fact_override_allowed"] = false, ["ranking_changed"] = false, ["notice"] = "Public contributor reports are content-eligible, unverified and scope-limited. Missing scope is unknown. New URLs are evidence leads, never automatic executable alternatives." };
    }

    /// <summary>
    /// Lets callers skip optional tables that do not exist instead of failing on a missing-table
    /// error.
    /// </summary>
    static bool IndependentTableExists(SqliteConnection db, SqliteTransaction tx, string table)
        => Scalar(db, tx, "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$name", ("$name", table)) is not null;

    static bool IndependentParentAvailable(SqliteConnection db, SqliteTransaction tx, string id)
    {
        // The parent must be a public, published, non-withdrawn capability card. Its provider must
        // not be disabled, and no site restriction may name the service or its provider. The
        // shared publication read predicate is appended as a further condition.
        using var command = Store.Cmd(db, "SELECT 1 FROM services s WHERE s.id=$id AND s.visibility='public' AND s.status='published' AND s.card_type='capability' AND s.withdrawn=0 AND NOT EXISTS(SELECT 1 FROM publishers b WHERE b.id=s.provider AND b.enabled=0) AND NOT EXISTS(SELECT 1 FROM site_restrictions b WHERE (b.scope='service' AND b.subject=s.id) OR (b.scope='provider' AND b.subject=s.provider)) AND " + Store.PublicationReadPredicate(db, tx), ("$id", id));
        command.Transaction = tx;
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Consent needs the contributions table to exist and a row with the same id and kind whose
    /// public_intake is the JSON literal true. A string "true" makes json_type return 'text', so it
    /// does not count.
    /// </summary>
    static bool IndependentPublicConsent(SqliteConnection db, SqliteTransaction tx, string contribution, string kind)
        => IndependentTableExists(db, tx, "public_contributions") &&
            Scalar(db, tx, "SELECT 1 FROM public_contributions WHERE id=$id AND kind=$kind AND json_type(request_json,'$.public_intake')='true'", ("$id", contribution), ("$kind", kind)) is not null;

    /// <summary>
    /// The content hash is computed from the json passed in, so a source is tied to that exact
    /// text.
    /// </summary>
    static ContentObjectSource IndependentSource(string kind, string id, int revision, string json, bool scope, string? ownerKind = null, string? ownerId = null)
        => new(kind, id, revision, Hash(json), json, scope, ownerKind, ownerId);

    // Legacy publication subjects must map the public row, never the corresponding raw intake row.
    static IEnumerable<ContentObjectSource> IndependentPublicFacts(SqliteConnection db, SqliteTransaction tx)
    {
        // Combines eight fact tables into one stream of (type, subject, target, body, revision).
        // Bodies that are NULL or '{}' are excluded. Capability facts and supplements have a fixed
        // revision of 1.
        const string sql = """
SELECT 'service' target_type,id subject,id target_id,body_json,1 revision FROM public_capability_facts WHERE body_json<>'{}' AND body_json IS NOT NULL
UNION ALL SELECT 'item',subject,target_id,body_json,quality_revision FROM catalog_source_item_facts WHERE body_json<>'{}' AND body_json IS NOT NULL
UNION ALL SELECT 'variant',subject,target_id,body_json,quality_revision FROM catalog_source_variant_facts WHERE body_json<>'{}' AND body_json IS NOT NULL
UNION ALL SELECT 'offer',subject,target_id,body_json,quality_revision FROM catalog_source_offer_facts WHERE body_json<>'{}' AND body_json IS NOT NULL
UNION ALL SELECT 'handle',subject,target_id,body_json,quality_revision FROM catalog_source_handle_relations WHERE body_json<>'{}' AND body_json IS NOT NULL
UNION ALL SELECT 'compatibility',subject,target_id,body_json,quality_revision FROM catalog_source_compatibility_relations WHERE body_json<>'{}' AND body_json IS NOT NULL
UNION ALL SELECT 'dynamic',subject,target_id,body_json,quality_revision FROM catalog_source_dynamic_states WHERE body_json<>'{}' AND body_json IS NOT NULL
UNION ALL SELECT 'supplement',subject,target_id,body_json,1 revision FROM catalog_source_public_supplements WHERE body_json<>'{}' AND body_json IS NOT NULL
ORDER BY target_type,target_id
""";
        // Step receives whether the target type falls outside the eight known types. Rows with
        // revision 0 or below are rejected. Each fact's kind becomes "<type>_fact", its object id
        // is the subject, and its owner is recorded as kind "service" with the target id.
        return EnumerateIndependent(db, tx, sql, check: r =>
        {
            var target = r.GetString(0); Step(target is not "service" and not "item" and not "variant" and not "offer" and not "handle" and not "compatibility" and not "dynamic" and not "supplement"); return r.GetInt32(4) > 0;
        }, read: r => IndependentSource($"{r.GetString(0)}_fact", r.GetString(1), r.GetInt32(4), r.GetString(3), true, "service", r.GetString(2)));
    }
    internal static bool IndependentContentOwnedByPrincipal(SqliteConnection db, SqliteTransaction tx, ContentObjectSource source, string[] principals)
    {
        // Ownership of a public fact is decided again from the current fact rows. The object id
        // and content hash must both match, so a source whose text has changed since it was read
        // is not owned.
        if (source.Kind == "public_fact")
        {
            foreach (var fact in IndependentPublicFacts(db, tx)) if (fact.ObjectId == source.ObjectId && fact.ContentHash == source.ContentHash && fact.OwnerId is not null && principals.Contains(fact.OwnerId, StringComparer.Ordinal)) return true;
            return false;
        }
        // Any other source counts only when it is owned directly by a principal in the list,
        // compared ordinally.
        return source.OwnerKind == "principal" && source.OwnerId is not null && principals.Contains(source.OwnerId, StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns up to limit objects that come after the cursor key "kind:id", and the key of the
    /// last one when another page follows.
    /// </summary>
    internal static (ContentObjectSource[] Sources, string? NextAfter) IndependentContentCandidates(SqliteConnection db, SqliteTransaction tx, string? after, int limit)
    {
        // The limit must be 1 to 32, and a cursor must be at most 180 characters and contain ':'.
        // Anything else fails with 400.
        if (limit is < 1 or > 32 || (after is not null && (after.Length > 180 || !after.Contains(':')))) throw Fault("content_cursor_invalid", "Use a stable content key and a page of at most 32 objects.", 400);
        var result = new List<ContentObjectSource>();
        var tables = new Dictionary<string,string>(StringComparer.Ordinal) { ["bundle"]="public_capability_bundles", ["correction"]="public_capability_corrections", ["observation"]="public_capability_observations", ["summary"]="catalog_public_summaries" };
        foreach (var kind in IndependentKinds)
        {
            // Skips kinds whose "kind:" prefix sorts before the cursor's prefix. For example,
            // after "observation:abc" the kind "bundle" is skipped. This resumes correctly only if
            // IndependentKinds lists the kinds in ordinal order of their prefixes.
            if (after is not null && string.CompareOrdinal(kind + ":", after[..(after.IndexOf(':') + 1)]) < 0) continue;
            if (kind == "public_fact")
            {
                // Keeps only the limit+1 smallest keys while reading all the facts, removing the
                // largest key whenever the count goes over. TryAdd keeps the first fact seen for a
                // repeated object id.
                var bounded = new SortedDictionary<string,ContentObjectSource>(StringComparer.Ordinal);
                foreach (var fact in IndependentPublicFacts(db, tx))
                {
                    var key = kind + ":" + fact.ObjectId;
                    if (after is not null && string.CompareOrdinal(key, after) <= 0) continue;
                    bounded.TryAdd(key, fact);
                    if (bounded.Count > limit + 1) bounded.Remove(bounded.Keys.Last());
                }
                foreach (var fact in bounded.Values) { result.Add(fact); if (result.Count > limit) break; }
                if (result.Count > limit) break;
                continue;
            }
            var table = tables[kind];
            if (!IndependentTableExists(db, tx, table)) continue;
            // The key "kind:id" is compared in SQL with the same form as the cursor. For kinds
            // after the cursor's kind every id passes, and for the cursor's own kind only later
            // ids pass.
            using var command = Store.Cmd(db, "SELECT id FROM " + table + " WHERE $after IS NULL OR $kind||':'||id>$after ORDER BY id", ("$after", after), ("$kind", kind));
            command.Transaction = tx;
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var source = ReadIndependentContentSource(db, tx, kind, reader.GetString(0));
                // Sources that are missing or not public in scope are skipped and do not use up
                // the page.
                if (source?.PublicScope != true) continue;
                result.Add(source);
                // Reading one item past the limit shows whether another page exists without a
                // count query.
                if (result.Count > limit) break;
            }
            if (result.Count > limit) break;
        }
        // The extra item is dropped and the cursor is taken from the last item kept. With limit 2
        // and results a, b, c, item c is removed and the next cursor is built from b. Fact kinds
        // are turned back into "public_fact" so the cursor matches the keys built for facts above.
        var overflow = result.Count > limit; if (overflow) result.RemoveAt(result.Count - 1);
        return (result.ToArray(), overflow ? (result[^1].Kind.EndsWith("_fact", StringComparison.Ordinal) ? "public_fact" : result[^1].Kind) + ":" + result[^1].ObjectId : null);
    }

    static JsonObject IndependentContributionReceipt(SqliteConnection db, SqliteTransaction tx, string kind, JsonObject response)
    {
        // The response is returned unchanged when moderation is not ready or the kind is not
        // observation, correction or bundle.
        if (!ContentModerationReady(db, tx) || kind is not ("observation" or "correction" or "bundle")) return response;
        var objectId = kind == "bundle" ? response["bundle_id"]?.GetValue<string>() : response["contribution_id"]?.GetValue<string>();
        if (objectId is not null && IndependentContentAllowed(db, tx, kind, objectId)) return response;
        // Returns a reduced receipt that does not expose the content. Nodes are copied with
        // DeepClone because a JsonNode that already has a parent cannot be added to another
        // object.
        var safe = new JsonObject { ["contribution_id"] = response["contribution_id"]?.DeepClone(), ["status"] = "content_pending_or_restricted", ["content_public"] = false };
        if (response["status_url"] is {} statusUrl) safe["status_url"] = statusUrl.DeepClone();
        if (response["duplicate"] is {} duplicate) safe["duplicate"] = duplicate.DeepClone();
        return safe;
    }

    static void IndependentTrackSummaries(SqliteConnection db, SqliteTransaction tx, string cooperation)
    {
        // All ids are collected and the reader is disposed before any summary is tracked, so
        // tracking does not run while this reader is open. Preview and superseded-preview
        // summaries are not tracked.
        var ids = new List<string>();
        using (var command = Store.Cmd(db, "SELECT id FROM catalog_public_summaries WHERE cooperation_id=$id AND status NOT IN('preview','superseded_preview')", ("$id", cooperation)))
        {
            command.Transaction = tx; using var reader = command.ExecuteReader(); while (reader.Read()) ids.Add(reader.GetString(0));
        }
        foreach (var id in ids) TrackIndependentContentObject(db, tx, "summary", id);
    }

    static void IndependentSummaryDecision(SqliteConnection db, SqliteTransaction tx, ContentObjectSource source, string decision, string reason, bool eligible)
    {
        // The summary is read again at the decided revision. A decision is dropped if the summary
        // is gone, not public, or its hash has changed since the decision was made.
        var current = ReadIndependentContentSource(db, tx, "summary", source.ObjectId, source.Revision);
        if (current is null || !current.PublicScope || current.ContentHash != source.ContentHash) return;
        // Publishing needs eligibility and an allow decision: an allow on ineligible content gives
        // content_hold, and only disallow gives content_disallowed.
        var publish = eligible && decision is "allow" or "allow_with_notice";
        var status = publish ? "approved" : decision == "disallow" ? "content_disallowed" : "content_hold";
        // The public payload is replaced only when publishing, and the row must match both id and
        // revision.
        Run(db, tx, "UPDATE catalog_public_summaries SET status=$status,reason=$reason,reviewer='automatic_content_policy',public_payload=CASE WHEN $allow=1 THEN $payload ELSE public_payload END WHERE id=$id AND revision=$revision", ("$status", status), ("$reason", reason), ("$allow", publish ? 1 : 0), ("$payload", source.PublicJson), ("$id", source.ObjectId), ("$revision", source.Revision));
        // Publishing points the cooperation at this summary. Otherwise approved_summary is cleared
        // only where it currently points at this summary, so another approved summary is left in
        // place.
        Run(db, tx, publish ? "UPDATE catalog_cooperations SET approved_summary=$id WHERE id=(SELECT cooperation_id FROM catalog_public_summaries WHERE id=$id)" : "UPDATE catalog_cooperations SET approved_summary=NULL WHERE approved_summary=$id", ("$id", source.ObjectId));
    }

    internal static void ApplyIndependentContentDisposition(SqliteConnection db, SqliteTransaction tx, ContentObjectSource source, ContentDisposition decision)
    {
        // Only summary sources are handled, and only when the decision's target matches the
        // source's target.
        if (source.Kind != "summary" || decision.Target != source.Target) return;
        IndependentSummaryDecision(db, tx, source, decision.Decision, decision.ReasonCode, decision.Eligible);
    }

    static void IndependentConfirmSummary(SqliteConnection db, SqliteTransaction tx, string id)
    {
        // When moderation is ready the summary is queued for tracking. Otherwise the policy is
        // evaluated inline and its decision alone decides eligibility.
        if (ContentModerationReady(db, tx)) { TrackIndependentContentObject(db, tx, "summary", id); return; }
        var source = ReadIndependentContentSource(db, tx, "summary", id);
        if (source?.PublicScope != true) return;
        var text = PublicationPolicyText(source.PublicJson); var policy = PublicationContentPolicy.Evaluate(text.Text, null, "unavailable");
        IndependentSummaryDecision(db, tx, source, policy.Decision, policy.ReasonCode, policy.Decision is "allow" or "allow_with_notice");
    }
    // ============================================================================
    // Owner-only direct card deletion.
    // ============================================================================
    static bool IntentCardDeletionTable(SqliteConnection db, SqliteTransaction tx, string name)
        => Scalar(db, tx, "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$name", ("$name", name)) is not null;
    /// <summary>
    /// Trims the text, removes a trailing ';' and collapses runs of whitespace to single spaces.
    /// For example, "CREATE  TABLE x (a);\n" becomes "CREATE TABLE x (a)". Letter case is not
    /// changed.
    /// </summary>
    static string NormalizeIntentCardDeletionSql(string sql) => string.Join(' ', sql.Trim().TrimEnd(';').Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
    internal static void ValidateIntentCardDeletionSchema(SqliteConnection db, SqliteTransaction tx)
    {
        // The marker alone does not authorize direct deletion. The table SQL/PK/FK/constraints
        // and its unique owner index are the actual compatibility contract.
        if (Scalar(db, tx, "SELECT v FROM meta WHERE k=$key", ("$key", IntentCardDeletionSchema)) as string != "1")
            throw Fault("intent_card_deletion_schema_unknown", "The deletion receipt schema needs compatibility mapping; nothing was overwritten.", 409);
        // The table and its owner index must both exist with SQL equal to the expected definitions
        // after normalization. Any difference fails with 409.
        foreach (var expected in new[] { ("table", "intent_card_deletions", IntentCardDeletionTableSql), ("index", "intent_card_deletion_owner_key", IntentCardDeletionRequestIndexSql) })
        {
            var sql = Scalar(db, tx, "SELECT sql FROM sqlite_master WHERE type=$type AND name=$name", ("$type", expected.Item1), ("$name", expected.Item2)) as string;
            if (sql is null || NormalizeIntentCardDeletionSql(sql) != NormalizeIntentCardDeletionSql(expected.Item3))
                throw Fault("intent_card_deletion_schema_unknown", "The deletion receipt structures need compatibility mapping; nothing was overwritten.", 409);
        }
    }
    internal static void EnsureIntentCardDeletionSchema(SqliteConnection db, SqliteTransaction tx)
    {
        var existing = Scalar(db, tx, "SELECT v FROM meta WHERE k=$key", ("$key", IntentCardDeletionSchema)) as string;
        // Both create statements, the marker insert and the final check run in the caller's
        // transaction.
        if (existing == "1") { ValidateIntentCardDeletionSchema(db, tx); return; } // idempotent startup
        // Any other marker value, or an existing table or index under either name, stops the setup
        // with 409 before anything is created.
        if (existing is not null || IntentCardDeletionTable(db, tx, "intent_card_deletions") ||
            Scalar(db, tx, "SELECT 1 FROM sqlite_master WHERE name IN('intent_card_deletion_owner_key','intent_card_deletions')") is not null)
            throw Fault("intent_card_deletion_schema_unknown", "Existing deletion structures require compatibility mapping; nothing was overwritten.", 409);
        Run(db, tx, IntentCardDeletionTableSql);
        Run(db, tx, IntentCardDeletionRequestIndexSql);
        Run(db, tx, "INSERT INTO meta(k,v) VALUES($key,'1')", ("$key", IntentCardDeletionSchema));
        ValidateIntentCardDeletionSchema(db, tx);
    }
    static void RequireIntentCardDeletions(SqliteConnection db, SqliteTransaction tx)
    {
        // A missing marker means deletion was never set up and fails with 503. Any marker other
        // than "1" fails with 409.
        var mode = Scalar(db, tx, "SELECT v FROM meta WHERE k=$key", ("$key", IntentCardDeletionSchema)) as string;
        if (mode is null) throw Fault("intent_card_deletion_disabled", "Direct owned-card deletion is not initialized here.", 503);
        if (mode != "1") throw Fault("intent_card_deletion_schema_unknown", "A different deletion receipt schema is required.", 409);
    }
}
