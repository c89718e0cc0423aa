/*
 * Records validated growth-telemetry events in SQLite and reads them back as an aggregate summary
 * rendered to JSON or HTML. A Store-backed instance can create the schema and record events; an
 * instance from ReadOnly opens a file path in read-only mode and can only summarize. TryRecord
 * checks an event, derives a semantic hash, a payload hash and an optional attempt key, then in
 * one write transaction either inserts a row or bumps the repeats or conflicts counter of an
 * existing canonical row and records an alias. ReadSummary runs all its queries in one transaction
 * and adds this instance's failure counters. Storage exceptions of the kinds in Expected become
 * "unavailable" results instead of propagating.
 */
using Microsoft.Data.Sqlite;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace DaldeLio;
public sealed class GrowthTelemetryStore
{
    /// <summary>
    /// A label is one ASCII letter or digit followed by up to 127 letters, digits or ". _ : ~ -",
    /// so 1 to 128 characters; the non-backtracking engine keeps matching time linear in the input.
    /// </summary>
    private static readonly Regex Labels = new("^[A-Za-z0-9][A-Za-z0-9._:~-]{0,127}$", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// These arrays are the closed vocabularies that TryRecord checks with Array.IndexOf, an exact
    /// ordinal match; Layers also seeds the zero counts in ReadSummary.
    /// </summary>
    private static readonly string[] Layers = { "visit", "query", "handoff", "outcome" };
    private static readonly string[] Sources = { "server", "self_test", "invited_free", "independent_external", "provider_reported", "unknown" };
    private static readonly string[] Stages = { "connection", "authorization", "installation", "execution", "output", "user_goal", "payment", "settlement" };
    private static readonly string[] Outcomes = { "unknown", "succeeded", "failed", "cancelled", "zero_match", "partial_unknown", "conflict", "candidates", "read", "selected" };
    /// <summary>
    /// store is null only for a read-only instance. The three counters belong to this instance, are
    /// changed through Interlocked so concurrent calls lose no increments, and start at zero for
    /// every new instance.
    /// </summary>
    private readonly Store? store; private readonly string? readOnlyPath; private long writeFailures, readFailures, invalidEvents;
    public GrowthTelemetryStore(Store store) => this.store = store;
    /// <summary>
    /// The path is made absolute once, so a later change of working directory does not change which
    /// file is read.
    /// </summary>
    private GrowthTelemetryStore(string path) => readOnlyPath = Path.GetFullPath(path);
    public static GrowthTelemetryStore ReadOnly(string path) => new(path);
    /// <summary>
    /// Null and empty fail the length check before the regex runs.
    /// </summary>
    internal static bool Label(string? value) => value?.Length is > 0 and <= 128 && Labels.IsMatch(value);
    private static bool Optional(string? value) => value is null || Label(value);
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes, always 64 characters.
    /// </summary>
    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    /// <summary>
    /// Only these exception types are turned into results; any other exception reaches the caller.
    /// </summary>
    private static bool Expected(Exception error) => error is SqliteException or IOException or UnauthorizedAccessException or ObjectDisposedException;
    /// <summary>
    /// Only the "server" source counts as observed; every other source, "unknown" included, is
    /// stored as unverified.
    /// </summary>
    private static string Evidence(string source) => source == "server" ? "server_observed" : "reported_unverified";
    private SqliteConnection Open()
    {
        // Without a store the file is opened read-only, unpooled, with a one-second default
        // command timeout.
        SqliteConnection db = store?.Open() ?? new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = readOnlyPath!, Mode = SqliteOpenMode.ReadOnly, DefaultTimeout = 1, Pooling = false }.ToString());
        if (db.State != ConnectionState.Open) db.Open();
        db.DefaultTimeout = 1;
        using SqliteCommand pragma = Store.Cmd(db, "PRAGMA busy_timeout=0"); pragma.ExecuteNonQuery();
        return db;
    }
    /// <summary>
    /// Every statement uses IF NOT EXISTS, so this can run before each write. The partial unique
    /// index allows at most one row per non-null attempt key, and aliases point other event ids at
    /// the canonical row they matched.
    /// </summary>
    private static void Schema(SqliteConnection db)
    {
        using SqliteCommand c = Store.Cmd(db, @"CREATE TABLE IF NOT EXISTS growth_events(
 source_id TEXT NOT NULL,event_id TEXT NOT NULL,payload_sha TEXT NOT NULL,semantic_sha TEXT NOT NULL,attempt_key TEXT,
 layer TEXT NOT NULL,agent_confidence TEXT NOT NULL,agent_basis TEXT NOT NULL,source TEXT NOT NULL,evidence_status TEXT NOT NULL,
 occurred_at TEXT NOT NULL,received_at TEXT NOT NULL,target_id TEXT,target_version TEXT,profile_id TEXT,recipe_id TEXT,recipe_revision INTEGER,
 ref_id TEXT,ticket TEXT,root_attempt_id TEXT,outcome_stage TEXT,outcome TEXT NOT NULL,gap_kind TEXT,condition_keys TEXT NOT NULL,
 repeats INTEGER NOT NULL DEFAULT 0,conflicts INTEGER NOT NULL DEFAULT 0,PRIMARY KEY(source_id,event_id));
CREATE UNIQUE INDEX IF NOT EXISTS ix_growth_attempt ON growth_events(attempt_key) WHERE attempt_key IS NOT NULL;
CREATE INDEX IF NOT EXISTS ix_growth_layer ON growth_events(layer,source,outcome_stage,outcome);
CREATE TABLE IF NOT EXISTS growth_event_aliases(
 source_id TEXT NOT NULL,event_id TEXT NOT NULL,payload_sha TEXT NOT NULL,canonical_source TEXT NOT NULL,canonical_id TEXT NOT NULL,disposition TEXT NOT NULL,
 PRIMARY KEY(source_id,event_id),FOREIGN KEY(canonical_source,canonical_id) REFERENCES growth_events(source_id,event_id));");
        c.ExecuteNonQuery();
    }
    public GrowthWriteResult TryInitialize()
    {
        // A read-only instance or an archive snapshot never creates tables.
        if (store is null || store.ArchiveSnapshot) return new("unavailable", "archive_read_only");
        try { using var db = Open(); Schema(db); return new("ready"); }
        catch (Exception error) when (Expected(error)) { Interlocked.Increment(ref writeFailures); return new("unavailable", "observation_storage_unavailable"); }
    }
    public GrowthWriteResult TryRecord(GrowthEvent? e)
    {
        // An event is rejected when an id is not a label, a vocabulary value is unknown, the agent
        // pair is not allowed, RecipeRevision is zero or negative or set without RecipeId,
        // OutcomeStage is missing on the outcome layer or present on another, there are over 32
        // condition keys or one is unregistered, or OccurredAt falls before the Unix epoch or over
        // five minutes after now. A null RecipeRevision passes the "<= 0" test.
        if (e is null || !Label(e.EventId) || !Label(e.SourceId) || Array.IndexOf(Layers, e.Layer) < 0 || Array.IndexOf(Sources, e.Source) < 0
            || e.Agent is null || !ValidAgent(e.Agent) || !Optional(e.TargetId) || !Optional(e.TargetVersion) || !Optional(e.ProfileId) || !Optional(e.RecipeId) || !Optional(e.RootAttemptId)
            || e.RecipeRevision <= 0 || (e.RecipeRevision is not null && e.RecipeId is null) || (e.OutcomeStage is not null && Array.IndexOf(Stages, e.OutcomeStage) < 0)
            || (e.Layer == "outcome" && e.OutcomeStage is null) || (e.Layer != "outcome" && e.OutcomeStage is not null)
            || Array.IndexOf(Outcomes, e.Outcome) < 0 || e.GapKind is not (null or "zero_match" or "missing_evidence" or "conflict")
            || e.ConditionKeys is null || e.ConditionKeys.Length > 32 || e.ConditionKeys.Any(k => k is null || !DeepCardContract.Values.ContainsKey(k))
            || e.OccurredAt < DateTimeOffset.UnixEpoch || e.OccurredAt > DateTimeOffset.UtcNow.AddMinutes(5))
        { Interlocked.Increment(ref invalidEvents); return new("invalid", "invalid_observation_not_a_business_rejection"); }
        // Validation runs first, so invalid events are counted even by an instance that cannot
        // write.
        if (store is null || store.ArchiveSnapshot) return new("unavailable", "archive_read_only");
        // Correlation values are stored and hashed as GrowthCorrelation.Parse returns them, not as
        // received.
        GrowthCorrelation correlation = GrowthCorrelation.Parse(e.Ref is null ? [] : [e.Ref], e.Ticket is null ? [] : [e.Ticket]);
        // Keys are deduplicated and sorted ordinally, so ["b","a","a"] and ["a","b"] give the same
        // JSON and the same hashes.
        string[] keys = e.ConditionKeys.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        string keysJson = Json.String(keys);
        // The semantic form leaves out the event id, agent, root attempt, correlation and time, so
        // two ids reporting the same fact get equal semantic hashes.
        string canonical = Json.String(new { e.Layer, e.Source, e.SourceId, e.TargetId, e.TargetVersion, e.ProfileId, e.RecipeId, e.RecipeRevision, e.OutcomeStage, e.Outcome, e.GapKind, condition_keys = keys });
        string semantic = Hash(canonical);
        // The payload hash adds agent, root attempt, correlation and the UTC occurrence time, so
        // only a byte-for-byte resend of the same observation matches it.
        string payload = Hash(Json.String(new { canonical, agent = e.Agent, e.RootAttemptId, ref_id = correlation.Ref, correlation.Ticket, occurred_at = e.OccurredAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) }));
        // The attempt key leaves out Outcome, GapKind and condition keys, so a second report for
        // the same root attempt, layer and target collides even when its outcome differs.
        string? attempt = e.RootAttemptId is null ? null : Hash(Json.String(new { e.SourceId, e.Source, e.RootAttemptId, e.Layer, e.TargetId, e.TargetVersion, e.ProfileId, e.RecipeId, e.RecipeRevision, e.OutcomeStage }));
        try
        {
            // BeginTransaction(false) begins an immediate transaction that takes the write lock up
            // front, so the lookups below and the write that follows them are atomic against other
            // writers.
            using var db = Open(); Schema(db); using var tx = db.BeginTransaction(false);
            string? conflictSource = null, existingSource = null, existingPayload = null, disposition = null, canonicalId = null;
            // An id seen before as an alias resolves to its canonical row and keeps the
            // disposition it was given then.
            using (var hit = Store.Cmd(db, "SELECT canonical_source,canonical_id,payload_sha,disposition FROM growth_event_aliases WHERE source_id=$s AND event_id=$id", ("$s", e.SourceId), ("$id", e.EventId)))
            { hit.Transaction = tx; using var r = hit.ExecuteReader(); if (r.Read()) { existingSource = r.GetString(0); canonicalId = r.GetString(1); existingPayload = r.GetString(2); disposition = r.GetString(3); } }
            if (canonicalId is null)
            {
                // Otherwise the same id or the same attempt key is looked up; ordering prefers the
                // exact id match, and the "$a IS NOT NULL" guard keeps a missing attempt key from
                // matching. conflictSource receives that row's semantic hash.
                using var match = Store.Cmd(db, "SELECT source_id,event_id,payload_sha,semantic_sha FROM growth_events WHERE (source_id=$s AND event_id=$id) OR (attempt_key=$a AND $a IS NOT NULL) ORDER BY CASE WHEN source_id=$s AND event_id=$id THEN 0 ELSE 1 END LIMIT 1",
                    ("$s", e.SourceId), ("$id", e.EventId), ("$a", attempt!));
                match.Transaction = tx; using var r = match.ExecuteReader(); if (r.Read()) { existingSource = r.GetString(0); canonicalId = r.GetString(1); existingPayload = r.GetString(2); conflictSource = r.GetString(3); }
            }
            if (canonicalId is not null)
            {
                bool exactDuplicate = canonicalId == e.EventId && existingSource == e.SourceId;
                // For a known alias, a "duplicate" alias with the same payload is a duplicate and
                // a "conflict" alias is always a conflict. For the same id, equal payload hashes
                // decide. For an attempt-key match under another id, equal semantic hashes decide.
                bool duplicate = disposition is not null ? disposition == "duplicate" && existingPayload == payload : exactDuplicate ? existingPayload == payload : conflictSource == semantic;
                // Only the counter changes; the canonical row's content stays as first recorded.
                using (var update = Store.Cmd(db, duplicate ? "UPDATE growth_events SET repeats=repeats+1 WHERE source_id=$s AND event_id=$id" : "UPDATE growth_events SET conflicts=conflicts+1 WHERE source_id=$s AND event_id=$id", ("$s", existingSource!), ("$id", canonicalId)))
                { update.Transaction = tx; update.ExecuteNonQuery(); }
                // The alias is written only the first time a non-canonical id appears, storing
                // this event's payload hash for later comparisons.
                if (!exactDuplicate && disposition is null)
                    using (var alias = Store.Cmd(db, "INSERT INTO growth_event_aliases(source_id,event_id,payload_sha,canonical_source,canonical_id,disposition) VALUES($s,$id,$payload,$cs,$cid,$disposition)",
                        ("$s", e.SourceId), ("$id", e.EventId), ("$payload", payload), ("$cs", existingSource!), ("$cid", canonicalId), ("$disposition", duplicate ? "duplicate" : "conflict")))
                    { alias.Transaction = tx; alias.ExecuteNonQuery(); }
                // The result is "duplicate" for a resent id or alias, "duplicate_attempt" for a
                // new id matching an existing attempt, and "conflict" with a reason otherwise.
                tx.Commit(); return new(duplicate ? exactDuplicate || disposition is not null ? "duplicate" : "duplicate_attempt" : "conflict", duplicate ? null : "original_observation_retained");
            }
            // received_at is the current UTC time; evidence status comes from the source, and the
            // keys are stored as their sorted JSON array.
            using var insert = Store.Cmd(db, @"INSERT INTO growth_events(source_id,event_id,payload_sha,semantic_sha,attempt_key,layer,agent_confidence,agent_basis,source,evidence_status,occurred_at,received_at,target_id,target_version,profile_id,recipe_id,recipe_revision,ref_id,ticket,root_attempt_id,outcome_stage,outcome,gap_kind,condition_keys)
VALUES($source_id,$event_id,$payload,$semantic,$attempt,$layer,$agent,$basis,$source,$evidence,$occurred,$received,$target,$version,$profile,$recipe,$revision,$ref,$ticket,$root,$stage,$outcome,$gap,$keys)",
                ("$source_id", e.SourceId), ("$event_id", e.EventId), ("$payload", payload), ("$semantic", semantic), ("$attempt", attempt), ("$layer", e.Layer), ("$agent", e.Agent.Confidence), ("$basis", e.Agent.Basis), ("$source", e.Source), ("$evidence", Evidence(e.Source)), ("$occurred", e.OccurredAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)), ("$received", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture)), ("$target", e.TargetId), ("$version", e.TargetVersion), ("$profile", e.ProfileId), ("$recipe", e.RecipeId), ("$revision", e.RecipeRevision), ("$ref", correlation.Ref), ("$ticket", correlation.Ticket), ("$root", e.RootAttemptId), ("$stage", e.OutcomeStage), ("$outcome", e.Outcome), ("$gap", e.GapKind), ("$keys", keysJson));
            insert.Transaction = tx; insert.ExecuteNonQuery(); tx.Commit(); return new("recorded");
        }
        catch (Exception error) when (Expected(error)) { Interlocked.Increment(ref writeFailures); return new("unavailable", "observation_storage_unavailable"); }
    }
    /// <summary>
    /// Confidence and basis must form one of exactly five pairs; for example ("crawler",
    /// "ua_claim") is rejected.
    /// </summary>
    private static bool ValidAgent(GrowthAgent agent) => (agent.Confidence, agent.Basis) is ("unknown", "none") or ("declared_agent", "ua_claim") or ("crawler", "crawler_ua") or ("integrated_client", "explicit_client_context") or ("human", "explicit_human_context");
    /// <summary>
    /// Runs a scalar query inside the caller's transaction and converts the result to a long.
    /// </summary>
    private static long Count(SqliteConnection db, SqliteTransaction tx, string sql) { using var c = Store.Cmd(db, sql); c.Transaction = tx; return Convert.ToInt64(c.ExecuteScalar(), CultureInfo.InvariantCulture); }
    public GrowthSummary ReadSummary()
    {
        try
        {
            // A deferred read transaction keeps every count below on one consistent view of the
            // file.
            using var db = Open(); using var tx = db.BeginTransaction(true);
            // With no events table the summary is "not_observed"; the schema is not created, so a
            // read-only file works.
            if (Count(db, tx, "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='growth_events'") == 0)
            { tx.Commit(); return Summary("not_observed", null, [], [], null, null, null, null, null, null); }
            // Every known layer starts at zero, so a layer with no events still appears.
            var layers = Layers.ToDictionary(k => k, _ => 0L, StringComparer.Ordinal);
            using (var layerCommand = Store.Cmd(db, "SELECT layer,COUNT(*) FROM growth_events GROUP BY layer")) { layerCommand.Transaction = tx; using var r = layerCommand.ExecuteReader(); while (r.Read()) layers[r.GetString(0)] = r.GetInt64(1); }
            var groups = new List<GrowthGroup>();
            using (var c = Store.Cmd(db, "SELECT layer,agent_confidence,source,evidence_status,outcome_stage,outcome,COUNT(*) FROM growth_events GROUP BY layer,agent_confidence,source,evidence_status,outcome_stage,outcome ORDER BY layer,agent_confidence,source,outcome_stage,outcome"))
            { c.Transaction = tx; using var r = c.ExecuteReader(); while (r.Read()) groups.Add(new(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.IsDBNull(4) ? null : r.GetString(4), r.GetString(5), r.GetInt64(6))); }
            var gaps = new List<GrowthGap>();
            // Because keys were sorted at write time, events with the same key set group together;
            // groups with the most events come first.
            using (var c = Store.Cmd(db, "SELECT gap_kind,condition_keys,COUNT(*) FROM growth_events WHERE gap_kind IS NOT NULL GROUP BY gap_kind,condition_keys ORDER BY COUNT(*) DESC,gap_kind,condition_keys"))
            { c.Transaction = tx; using var r = c.ExecuteReader(); while (r.Read()) gaps.Add(new(r.GetString(0), JsonSerializer.Deserialize<string[]>(r.GetString(1), Json.Options) ?? [], r.GetInt64(2))); }
            long repeats = Count(db, tx, "SELECT COALESCE(SUM(repeats),0) FROM growth_events");
            long conflicts = Count(db, tx, "SELECT COALESCE(SUM(conflicts),0) FROM growth_events");
            // Counts events that name a target but give no version.
            long version = Count(db, tx, "SELECT COUNT(*) FROM growth_events WHERE target_id IS NOT NULL AND target_version IS NULL");
            // Counts events with no ref, ticket or root attempt at all.
            long correlation = Count(db, tx, "SELECT COUNT(*) FROM growth_events WHERE ref_id IS NULL AND ticket IS NULL AND root_attempt_id IS NULL");
            // A handoff counts as lacking an outcome unless an outcome event shares its source id,
            // source and root attempt and matches target, version, profile, recipe and revision
            // with null-safe IS comparison. A handoff without a root attempt never matches, so it
            // is counted here and again as uncorrelated.
            long noOutcome = Count(db, tx, @"SELECT COUNT(*) FROM growth_events h WHERE h.layer='handoff' AND NOT EXISTS(
 SELECT 1 FROM growth_events o WHERE o.layer='outcome' AND h.root_attempt_id IS NOT NULL
  AND o.source_id=h.source_id AND o.source=h.source AND o.root_attempt_id=h.root_attempt_id
  AND o.target_id IS h.target_id AND o.target_version IS h.target_version AND o.profile_id IS h.profile_id
  AND o.recipe_id IS h.recipe_id AND o.recipe_revision IS h.recipe_revision)");
            long uncorrelated = Count(db, tx, "SELECT COUNT(*) FROM growth_events WHERE layer='handoff' AND root_attempt_id IS NULL");
            tx.Commit();
            // Any write failure seen by this instance marks the summary as partial.
            return Summary(Interlocked.Read(ref writeFailures) > 0 ? "partial_observation" : "observed", layers, groups, gaps, repeats, conflicts, version, correlation, noOutcome, uncorrelated);
        }
        catch (Exception error) when (Expected(error) || error is JsonException) { Interlocked.Increment(ref readFailures); return Summary("unavailable", null, [], [], null, null, null, null, null, null); }
    }
    /// <summary>
    /// The counters are read when the summary is built; the duplicates argument carries the sum of
    /// repeats. The schema id and caveat texts are fixed.
    /// </summary>
    private GrowthSummary Summary(string state, IReadOnlyDictionary<string, long>? layers, IReadOnlyList<GrowthGroup> groups, IReadOnlyList<GrowthGap> gaps, long? duplicates, long? conflicts, long? version, long? correlation, long? noOutcome, long? uncorrelated) => new("pelnoro.growth-summary.v1", state, DateTimeOffset.UtcNow, layers, groups, gaps, new(Interlocked.Read(ref writeFailures), Interlocked.Read(ref readFailures), Interlocked.Read(ref invalidEvents), duplicates, conflicts, version, correlation, noOutcome, uncorrelated), new[] { "Only instrumented read/resolve routes and optional reports are counted; uninstrumented visits and absent callbacks are unknown.", "Observed events are not unique AI users, execution, adoption, payment or causal growth.", "No callback means unknown; outcome stages and sources are separate. Reports remain unverified.", "Root attempts dedupe only within source and exact target/version/profile/recipe/stage; missing roots cannot identify retries.", "Storage failures and invalid-event counters cover this process instance only; historical completeness is unknown.", "Gap ranking uses registered condition keys only; no private question, condition value, IP, raw UA, ref or ticket is exposed in summaries." });
    public static string RenderJson(GrowthSummary summary) => Json.String(summary);
    public static string RenderHtml(GrowthSummary summary)
    {
        static string? Encode(string? value) => WebUtility.HtmlEncode(value);
        // Every database-derived string is HTML-encoded; a null layer map shows as a single
        // "unknown" row.
        string layers = summary.Layers is null ? "<tr><td colspan=2>unknown</td></tr>" : string.Concat(summary.Layers.Select(p => "<tr><td>" + Encode(p.Key) + "</td><td>" + p.Value.ToString(CultureInfo.InvariantCulture) + "</td></tr>"));
        string gaps = string.Concat(summary.Gaps.Select(g => "<tr><td>" + Encode(g.Kind) + "</td><td>" + Encode(string.Join(", ", g.ConditionKeys)) + "</td><td>" + g.Events.ToString(CultureInfo.InvariantCulture) + "</td></tr>"));
        // The complete JSON summary is embedded, encoded, inside a pre block.
        return "<!doctype html><html lang=\"en\"><meta charset=\"utf-8\"><title>PELNORO observed growth</title><h1>Observed growth</h1>" + $"<p>{Encode(summary.State)}; not unique users or proven adoption.</p><table><caption>Four observed layers</caption><tr><th>Layer</th><th>Events</th></tr>{layers}</table><table><caption>Gap observations</caption><tr><th>Kind</th><th>Condition keys</th><th>Events</th></tr>{gaps}</table>" + $"<h2>Same-source coverage and limitations</h2><pre>{Encode(RenderJson(summary))}</pre></html>";
    }
    public static void WriteCli(TextWriter output, GrowthSummary summary, string format = "json")
    {
        // Any format other than "json" or "html" throws before anything is written.
        output.WriteLine(format == "html" ? RenderHtml(summary) : format == "json" ? RenderJson(summary) : throw new ArgumentException("Format must be json or html.", nameof(format)));
    }
}
