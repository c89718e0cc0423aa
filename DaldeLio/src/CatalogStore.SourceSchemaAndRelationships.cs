/*
 * Adds the catalog-source tables to the SQLite store through a checked migration that takes a
 * backup first, and builds a public relationship projection for one service version. The migration
 * checks readiness and its dependencies on a plain connection, writes a backup, then checks again
 * inside a transaction before it creates the tables, sets two meta keys and validates the columns
 * and foreign keys. The projection runs its visibility check and both source scans in one
 * transaction. It caps how many rows it scans and keeps per source, then folds the kept rows into
 * per-stage, per-context and metric summaries.
 */
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace DaldeLio;

public sealed partial class CatalogStore
{
    /// <summary>
    /// Returns an anonymous object whose changed flag tells whether tables were created in this
    /// call.
    /// </summary>
    public object InitializeCatalogSources(string absoluteNewBackup)
    {
        // The first pass runs without a transaction and before any backup, so a store that is
        // already ready, incompatible or missing dependencies ends the call without writing a
        // backup file.
        using (var db = store.Open())
        {
            // An initialized store only has its columns rechecked. A relative backup path is never
            // examined on this path, so the call still returns changed=false.
            if (CatalogSourcesReady(db)) { ValidateCatalogSourcesSchema(db); return new { changed = false }; }
            // CatalogSourcesReady was false here, so a non-null marker holds some value other than
            // "1". That value, or either table existing without the marker, means unrecognized
            // structures, and they are left untouched.
            if (Scalar(db, null, "SELECT v FROM meta WHERE k=$k", ("$k", CatalogSourceSchema)) is not null
                || IndependentTableExists(db, null, "intent_catalog_sources") || IndependentTableExists(db, null,
                    "intent_catalog_dynamic_states")) throw Fault("catalog_source_schema_incompatible",
                    "Unknown source structures were preserved.", 409);
            // Requires the lightweight catalog, the intent_card_owners table and a reader floor
            // that IntentReaderCompatibility accepts. A missing floor value is passed on as null.
            if (!LightweightCatalogReady(db, null) || !IndependentTableExists(db, null, "intent_card_owners")
                || !IntentReaderCompatibility.SupportsFloor(Scalar(db, null, "SELECT v FROM meta WHERE k='intent_reader_floor'") as string))
                throw Fault("catalog_source_dependency_missing",
                    "Initialize the existing owner and lightweight catalog domains.", 409);
        }
        // The path is checked only after the state checks, so the dependency and incompatibility
        // faults take priority over this 400.
        if (!Path.IsPathFullyQualified(absoluteNewBackup))
            throw Fault("catalog_source_backup_required", "A new absolute consistent backup is required.", 400);
        // The backup is written before the write transaction opens, so it reflects the store as it
        // was before any table is created.
        store.Backup(absoluteNewBackup);
        // The state is checked again because another writer may have changed it since the first
        // pass. Passing false to BeginTransaction asks for a transaction that is not deferred.
        using (var db = store.Open())
        using (var tx = db.BeginTransaction(false))
        {
            if (CatalogSourcesReady(db, tx)) { ValidateCatalogSourcesSchema(db, tx); tx.Commit(); return new { changed = false }; }
            // This second pass looks only for the tables, not for the meta marker.
            if (IndependentTableExists(db, tx, "intent_catalog_sources") || IndependentTableExists(db, tx,
                "intent_catalog_dynamic_states")) throw Fault("catalog_source_schema_incompatible",
                "Source structures changed; no overwrite was made.", 409);
            // Dynamic-state rows are removed by cascade when their source row is deleted, and
            // body_json must be valid JSON. The index covers lookups by service, target and date
            // range.
            Run(db, tx, """
CREATE TABLE intent_catalog_sources(
 service_id TEXT PRIMARY KEY REFERENCES services(id),mapping_id TEXT NOT NULL UNIQUE,
 approved_json TEXT,approved_hash TEXT,mapping_revision INTEGER NOT NULL,sync_version INTEGER NOT NULL,
 source_sequence INTEGER NOT NULL,state TEXT NOT NULL,publish INTEGER NOT NULL,
 snapshot_hash TEXT,static_hash TEXT,catalog_version INTEGER NOT NULL,public_catalog_version INTEGER,
 last_received_at TEXT,last_error TEXT,preview_hash TEXT,preview_json TEXT,preview_at TEXT);
CREATE TABLE intent_catalog_dynamic_states(
 service_id TEXT NOT NULL REFERENCES intent_catalog_sources(service_id) ON DELETE CASCADE,
 state_key TEXT NOT NULL,mapping_revision INTEGER NOT NULL,sync_version INTEGER NOT NULL,
 source_sequence INTEGER NOT NULL,target_type TEXT NOT NULL,target_id TEXT NOT NULL,channel TEXT NOT NULL,
 date_from TEXT,date_to TEXT,body_json TEXT NOT NULL CHECK(json_valid(body_json)),observed_at TEXT NOT NULL,
 received_at TEXT NOT NULL,valid_until TEXT NOT NULL,PRIMARY KEY(service_id,state_key));
CREATE INDEX intent_catalog_state_target ON intent_catalog_dynamic_states(service_id,target_type,target_id,date_from,date_to);
""");
            // Stores "1" under the schema key, which is the exact value CatalogSourcesReady tests
            // for.
            Run(db, tx, "INSERT INTO meta(k,v) VALUES($k,'1')", ("$k", CatalogSourceSchema));
            // Inserts the reader floor if absent. An existing value stays only when it is one of
            // the two listed evidence schemas; any other value is replaced with
            // CatalogSourceSchema.
            Run(db, tx, "INSERT INTO meta(k,v) VALUES('intent_reader_floor',$floor) ON CONFLICT(k) DO UPDATE SET v=CASE WHEN meta.v IN('pelnoro.catalog-evidence.v1','pelnoro.candidate-evidence.v1') THEN meta.v ELSE excluded.v END",
                ("$floor", CatalogSourceSchema));
            // Both validations run before Commit. If either throws, the transaction is disposed
            // uncommitted and the new tables and meta rows are rolled back.
            ValidateCatalogSourcesSchema(db, tx); RequireMigrationForeignKeys(db, tx); tx.Commit();
            return new { changed = true, schemaVersion = CatalogSourceSchema };
        }
    }
    /// <summary>
    /// True only when the stored value is exactly the string "1". Null, a missing row or any other
    /// value gives false.
    /// </summary>
    internal static bool CatalogSourcesReady(SqliteConnection db, SqliteTransaction? tx = null) =>
        Scalar(db, tx, "SELECT v FROM meta WHERE k=$k", ("$k", CatalogSourceSchema)) is "1";
    /// <summary>
    /// Column names are compared in order with SequenceEqual, so a missing, extra or reordered
    /// column in either table fails.
    /// </summary>
    internal static void ValidateCatalogSourcesSchema(SqliteConnection db, SqliteTransaction? tx = null)
    {
        if (!TableColumnsForIntentMigration(db, tx, "intent_catalog_sources").Select(c => c.Name).SequenceEqual(SourceColumns)
            || !TableColumnsForIntentMigration(db, tx, "intent_catalog_dynamic_states").Select(c => c.Name).SequenceEqual(new[] {
                "service_id", "state_key", "mapping_revision", "sync_version", "source_sequence", "target_type",
                "target_id", "channel", "date_from", "date_to", "body_json", "observed_at", "received_at",
                "valid_until" }))
            throw Fault("catalog_source_schema_incompatible", "The source schema is incompatible; original records were preserved.", 409);
    }
    /// <summary>
    /// Throws a 404 unless the service version is publicly visible, then returns counts drawn from
    /// consented public records only. The profile, recipe and revision filters are skipped when
    /// null.
    /// </summary>
    public JsonObject ReadRelationshipProjection(string id, int version, string? profile = null, string? recipe = null, int? recipeRevision = null)
    {
        // scanned caps the rows read per source, eligible or not; records caps the rows kept per
        // source.
        const int scanned = 1000; const int records = 200;
        // One transaction spans the visibility check and both scans.
        using var db = store.Open(); using var tx = db.BeginTransaction(true);
        bool Table(string name) => PublicationTable(db, tx, name);
        // A null revision does not block visibility; a resolved revision must be Eligible.
        var revision = ResolvePublicationRevision(db, tx, id, version);
        // Requires version >= 1, a public, published, non-withdrawn capability card, a provider
        // not disabled, no site restriction on the service or its provider, and both availability
        // checks to pass.
        bool visible = version >= 1 && (revision is null || revision.Eligible)
            && Scalar(db, tx, "SELECT 1 FROM services s WHERE s.id=$id AND s.visibility='public' AND s.status='published' AND s.card_type='capability' AND s.withdrawn=0 AND NOT EXISTS(SELECT 1 FROM publishers b WHERE b.id=s.provider AND b.enabled=0) AND NOT EXISTS(SELECT 1 FROM site_restrictions b WHERE (b.scope='service' AND b.subject=s.id) OR (b.scope='provider' AND b.subject=s.provider))", ("$id", id)) is not null
            && Store.PublicIntentAvailable(db, tx, id) && PublicSourceAvailable(db, id, tx);
        // The same 404 is raised whichever condition failed, so the caller cannot tell which one
        // did.
        if (!visible) throw Fault("not_found", "This public relationship scope is unavailable.", 404);
        var now = DateTimeOffset.UtcNow;
        // The window starts at midnight UTC on the first day of the month three months back. A
        // time in the fifth month gives the first instant of the second month.
        var from = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, TimeSpan.Zero).AddMonths(-3).ToString("O");
        string until = now.ToString("O");
        var events = new JsonArray(); var contexts = new List<PublicCooperationSummary>();
        // truncated is shared by both source loops and is read later by Metric.
        int scan = 0; bool truncated = false;
        var warnings = new HashSet<string>(StringComparer.Ordinal);
        if (Table("public_capability_observations"))
        {
            // LIMIT 1001 is one more than scanned, so reaching a 1001st row is what marks
            // truncation. julianday compares instants rather than strings, and service_version
            // must be a JSON integer to match.
            using var cmd = Store.Cmd(db, """
SELECT id,body_json,created_at FROM public_capability_observations
WHERE service_id=$id AND julianday(created_at)>=julianday($from) AND julianday(created_at)<=julianday($until)
AND json_type(body_json,'$.service_version')='integer' AND json_extract(body_json,'$.service_version')=$version
AND ($profile IS NULL OR json_extract(body_json,'$.profile_id')=$profile)
AND ($recipe IS NULL OR json_extract(body_json,'$.recipe_id')=$recipe)
AND ($revision IS NULL OR json_extract(body_json,'$.recipe_revision')=$revision)
ORDER BY created_at DESC,id LIMIT 1001
""",
                ("$id", id), ("$version", version), ("$from", from), ("$until", until),
                ("$profile", profile), ("$recipe", recipe), ("$revision", recipeRevision));
            cmd.Transaction = tx; using var r = cmd.ExecuteReader();
            // scan increments before the content check, so blocked rows also count toward the
            // 1000. The 201st eligible row sets truncated, but blocked rows seen after that do
            // not.
            while (r.Read()) { if (++scan > scanned) { truncated = true; break; }
                string eventId = r.GetString(0);
                if (!IndependentContentAllowed(db, tx, "observation", eventId)) continue;
                if (events.Count == records) { truncated = true; break; }
                var body = JsonNode.Parse(r.GetString(1))!.AsObject();
                // Returns "" when the field is missing or is not a string.
                string Field(string name) => body[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
                string stage = Field("stage");
                // Unlisted or empty stages map to "unknown"; both execution stages share one
                // phase.
                string phase = stage switch { "connection" => "reachability", "protocol" => "protocol", "authentication" => "authorization",
                    "installation" => "installation", "capability_declaration" => "declaration",
                    "sample_execution" or "execution" => "execution", "output_check" => "output",
                    "user_confirmation" => "user_goal", _ => "unknown" };
                // Both "passed" and "task_success" count as reported success; every other outcome
                // is "unknown" except "failed".
                string reported = Field("outcome") switch { "passed" or "task_success" => "reported_success", "failed" => "reported_failure", _ => "unknown" };
                events.Add(new JsonObject { ["event_ref"] = eventId, ["kind"] = "public_observation", ["stage"] = phase,
                    ["outcome"] = reported, ["source_grade"] = "reported_unverified", ["recorded_at"] = r.GetString(2),
                    ["scope"] = "matching_declared_version_and_requested_profile_recipe",
                    ["environment_state"] = "reporter_declared_not_independently_verified" });
                // An integer http_status adds one warning. For example, 429 adds the rate-limit
                // warning, 503 adds the server-failure warning and 404 adds the
                // not-execution-proof warning. The HashSet keeps each warning only once.
                if (body["http_status"] is JsonValue http && http.TryGetValue<int>(out int status))
                    warnings.Add(status is 401 or 403 ? "reported_authorization_condition" : status == 429 ? "reported_rate_limit_condition" : status >= 500 ? "reported_server_failure_in_declared_scope" : "reported_http_status_not_execution_proof");
                if (reported == "reported_failure") warnings.Add("unverified_failure_report_in_selected_scope");
            }
        }
        // Only approved summaries with a payload count. The card version is matched against
        // service_revision, and the same window applies to created_at.
        if (Table("catalog_cooperations")) { using var cmd = Store.Cmd(db, """
SELECT p.id,p.public_payload FROM catalog_cooperations c
JOIN catalog_public_summaries p ON p.id=c.approved_summary
WHERE c.service_id=$id AND c.service_revision=$version AND p.status='approved' AND p.public_payload IS NOT NULL
AND julianday(c.created_at)>=julianday($from) AND julianday(c.created_at)<=julianday($until)
ORDER BY c.created_at DESC,c.id LIMIT 1001
""", ("$id", id), ("$version", version), ("$from", from), ("$until", until));
            // The scan counter is per source, but a cap reached here also marks the whole result
            // as incomplete.
            cmd.Transaction = tx; using var r = cmd.ExecuteReader(); int cooperationScan = 0;
            while (r.Read()) { if (++cooperationScan > scanned) { truncated = true; break; }
                if (!IndependentContentAllowed(db, tx, "summary", r.GetString(0))) continue;
                if (contexts.Count == records) { truncated = true; break; }
                contexts.Add(Decode<PublicCooperationSummary>(r.GetString(1)));
            } }
        // A null value reports "unknown". Otherwise the state is "bounded_subset" if either source
        // was truncated and "recorded" if not. Metric is only called after both loops have
        // finished.
        JsonObject Metric(long? value, string unit, string basis) => new JsonObject {
            ["state"] = value is null ? "unknown" : truncated ? "bounded_subset" : "recorded", ["value"] = value, ["unit"] = unit, ["basis"] = basis };
        var stageArray = new JsonArray();
        // Groups events by mapped phase. independently_verified is always 0 because every event is
        // graded reported_unverified.
        foreach (var group in events.OfType<JsonObject>().GroupBy(o => o["stage"]!.GetValue<string>()))
            stageArray.Add(new JsonObject { ["stage"] = group.Key,
                ["reported_success"] = group.Count(o => o["outcome"]!.GetValue<string>() == "reported_success"),
                ["reported_failure"] = group.Count(o => o["outcome"]!.GetValue<string>() == "reported_failure"),
                ["unknown"] = group.Count(o => o["outcome"]!.GetValue<string>() == "unknown"),
                ["independently_verified"] = 0, ["basis"] = "Distinct eligible contribution IDs; no inference between stages. Reporter retries with different IDs may overlap." });
        var contextArray = new JsonArray();
        // A BuyerOutcome outside the listed values is counted in none of the three outcome
        // columns.
        foreach (var group in contexts.GroupBy(s => s.Context))
            contextArray.Add(new JsonObject { ["context"] = group.Key, ["records"] = group.Count(),
                ["reported_completed"] = group.Count(s => s.BuyerOutcome is "completed_as_agreed" or "completed_with_rework"),
                ["reported_not_completed"] = group.Count(s => s.BuyerOutcome == "not_completed"),
                ["missing_or_unknown_result"] = group.Count(s => s.BuyerOutcome is null or "unknown"),
                ["bilaterally_confirmed"] = group.Count(s => s.ProviderConfirmed),
                ["disputed"] = group.Count(s => s.Disputed), ["corrected"] = group.Count(s => s.Corrected),
                ["goal_applicability"] = "Profile/recipe/environment not retained in public consented summary; unknown. Context is not an independence proof." });
        // Any disputed summary adds one warning, however many there are.
        int disputedSummaries = contexts.Count(s => s.Disputed);
        if (disputedSummaries > 0) warnings.Add("disputed_consented_public_summary");
        // event_count adds the two sources together, so 150 observations and 30 summaries give
        // 180. The basis text warns that these may overlap.
        var metrics = new JsonObject {
            ["event_count"] = Metric(events.Count + contexts.Count, "source_records", "Distinct observation IDs plus approved current cooperation public IDs; sources may describe the same real interaction and are not additive unique transactions."),
            ["distinct_counterparty_count"] = Metric(null, "principals", "Public observation contributors are not verified counterparties; retained cooperation actor keys are browser/account records, not reliably mapped independent principals."),
            ["independent_counterparty_count"] = Metric(null, "independent_principals", "No adequate independence evidence. Different accounts, AIs or endpoints are not independent people."),
            ["bilateral_confirmation_count"] = Metric(contexts.Count(s => s.ProviderConfirmed), "consented_summaries", "Current provider-confirmed buyer propositions in approved public summary scope; no independent verification inferred."),
            ["evidence_supported_outcome_count"] = Metric(null, "outcomes", "Evidence links are leads; this projection has no independently checked fulfillment receipt."),
            ["dispute_count"] = Metric(disputedSummaries, "consented_summaries", "Current approved summary explicitly carries disputed=true."),
            ["unresolved_dispute_count"] = Metric(null, "disputes", "Current public boolean does not establish resolution state."),
            ["closed_cluster_share"] = Metric(null, "ratio", "Local public records do not prove a closed multi-party cluster."),
            ["latest_independent_verification_at"] = new JsonObject { ["state"] = "unknown", ["value"] = null, ["basis"] = "No independent verification established by this projection." },
            ["recorded_actor_concentration"] = Metric(null, "ratio", "Public summary consent does not authorize linking private actor keys across records."),
            ["repeated_recorded_pair_share"] = Metric(null, "ratio", "No authorized public counterparty linkage; do not infer shared actors from private records.") };
        // Nothing is written, so the commit only ends the read transaction.
        tx.Commit();
        // complete_within_window is false when either source hit a cap. Warnings are sorted
        // ordinally so their order does not depend on the HashSet.
        return new JsonObject { ["schema_version"] = "pelnoro.relationship-projection.v1", ["service_id"] = id,
            ["card_version"] = version, ["profile_id"] = profile, ["recipe_id"] = recipe, ["recipe_revision"] = recipeRevision,
            ["view"] = "consented_public_only", ["window"] = new JsonObject { ["from"] = from, ["through"] = until,
                ["basis"] = "Retained records received/created since the start of the third prior UTC month. No unreturned outcome is converted into failure." },
            ["complete_within_window"] = !truncated, ["limits"] = new JsonObject { ["scan_per_source"] = scanned, ["eligible_per_source"] = records },
            ["metrics"] = metrics, ["stage_results"] = stageArray, ["cooperation_contexts"] = contextArray, ["events"] = events,
            ["active_warnings"] = new JsonArray(warnings.Order(StringComparer.Ordinal).Select(v => (JsonNode?)JsonValue.Create(v)).ToArray()),
            ["limitations"] = new JsonArray("Private proposals, match events, research, real identities and raw payloads are not included.",
                "Read/search/presentation creates no relationship endorsement or business success.",
                "No score, ranking override, verified success rate or permission to execute is produced.",
                "Explicit revisions may be historical authorized evidence; this does not grant new inquiry admission.") };
    }
}
