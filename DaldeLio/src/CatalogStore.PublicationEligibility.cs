/*
 * Tracks whether each catalog service may be published, using three SQLite tables, and also
 * cancels proposal broadcasts. The one-time migration first backs up the database. It then creates
 * the tables, a change trigger and the schema marker, and walks all services. For each card that
 * is public, has a valid source and is not deleted, it marks the latest review as a provisional
 * allow and points the state row at it. Readers map single rows into records. The updates shown
 * are guarded by a version or generation column, so a lost race becomes a 409 fault. Timestamps
 * are stored as round-trip UTC text.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace DaldeLio;

public sealed partial class CatalogStore
{
    /// <summary>
    /// Cancellation is the only change this method applies. The whole read, check and update runs
    /// in one transaction, and the caller must send the version it last read; a stale version fails
    /// with 409 before anything is written.
    /// </summary>
    public ProposalBroadcastView ChangeProposalBroadcast(IntentAccountStore accounts, string actor, ProposalBroadcastChange input)
    {
        ProposalContract.Validate(input);
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        var stored = Broadcast(db, tx, input.BroadcastId, accounts.TestOnly);
        // The actor must resolve to the broadcast's sender principal before the version is even
        // compared, so an unauthorized caller learns nothing about version state.
        ProposalPrincipal(db, tx, accounts, actor, stored.View.SenderPrincipalId, true);
        if (stored.View.Version != input.ExpectedVersion) throw Fault("proposal_version_conflict", "Read the current broadcast version.", 409);
        // Cancelling twice is idempotent. The existing view is returned, and the transaction is
        // disposed without a commit because nothing was written.
        if (stored.View.Status == "cancelled") return stored.View;
        // The WHERE clause repeats the version check, so a concurrent writer that bumped the
        // version between the read and this update makes the statement touch zero rows instead of
        // overwriting its change.
        using var update = Store.Cmd(db, "UPDATE proposal_broadcasts SET status='cancelled',cancelled_at=$at,version=version+1 WHERE broadcast_id=$id AND version=$v",
            ("$at", DateTimeOffset.UtcNow.ToString("O")), ("$id", input.BroadcastId), ("$v", input.ExpectedVersion));
        update.Transaction = tx;
        if (update.ExecuteNonQuery() != 1) throw Fault("proposal_version_conflict", "The broadcast changed.", 409);
        // Re-reading inside the same transaction returns the bumped version and the cancelled_at
        // value exactly as stored.
        var view = Broadcast(db, tx, input.BroadcastId, accounts.TestOnly).View;
        tx.Commit();
        return view;
    }

    /// <summary>
    /// Records one fan-out batch. It stores the new spec and status, adds `added` to target_count
    /// and bumps the version, all conditioned on the version held in `b`. The caller therefore has
    /// to pass the snapshot it actually read. For example, a snapshot at version 4 updates only
    /// while the row is still at 4 and leaves it at 5.
    /// </summary>
    static void ProposalBroadcastAdvance(SqliteConnection db, SqliteTransaction tx, StoredBroadcast b, ProposalFanout spec, string status, int added)
    {
        using var cmd = Store.Cmd(db, "UPDATE proposal_broadcasts SET fanout_json=$spec,status=$s,target_count=target_count+$added,version=version+1 WHERE broadcast_id=$id AND version=$v",
            ("$spec", Encode(spec)), ("$s", status), ("$added", added), ("$id", b.View.BroadcastId), ("$v", b.View.Version));
        // Throwing here lets the surrounding transaction roll back, so targets inserted for this
        // batch are not committed without the matching progress row.
        cmd.Transaction = tx; if (cmd.ExecuteNonQuery() != 1) throw Fault("proposal_version_conflict", "Fan-out progress changed; its batch was not committed.", 409);
    }
    /// <summary>
    /// A supplied clock value is normalized to UTC, so callers can pass any offset and stored
    /// comparisons still line up.
    /// </summary>
    static DateTimeOffset PublicationNow(DateTimeOffset? now) => (now ?? DateTimeOffset.UtcNow).ToUniversalTime();
    /// <summary>
    /// All stored publication timestamps go through this round-trip "O" format in UTC, so they
    /// compare correctly as text and parse back exactly with PublicationDate.
    /// </summary>
    static string PublicationTime(DateTimeOffset value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
    static DateTimeOffset PublicationDate(string value) => DateTimeOffset.ParseExact(value, "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    /// <summary>
    /// Only real tables count; views or indexes with the same name do not.
    /// </summary>
    static bool PublicationTable(SqliteConnection db, SqliteTransaction? tx, string name) => Scalar(db, tx, "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$name", ("$name", name)) is not null;
    /// <summary>
    /// Tells "not migrated yet" apart from "migrated by an unknown schema". A missing or non-text
    /// meta value returns false. A different schema string throws instead, because guessing
    /// eligibility from unknown tables could publish cards by mistake.
    /// </summary>
    static bool PublicationReady(SqliteConnection db, SqliteTransaction? tx)
    {
        if (Scalar(db, tx, "SELECT v FROM meta WHERE k=$key", ("$key", PublicationSchemaKey)) is not string value) return false;
        if (value != PublicationEligibilitySchema) throw Fault("publication_schema_unknown", "The publication eligibility schema is not supported; no public qualification was inferred.", 409);
        return true;
    }
    static void RequirePublicationReady(SqliteConnection db, SqliteTransaction? tx) { if (!PublicationReady(db, tx)) throw Fault("publication_not_initialized", "Publication eligibility requires its explicit local migration.", 409); }
    /// <summary>
    /// Rejects null as well as anything the shared id pattern refuses, with a 400.
    /// </summary>
    static void PublicationId(string? value) { if (value is null || !Rules.IdRegex().IsMatch(value)) throw Fault("publication_id_invalid", "Use an existing opaque card or review identifier.", 400); }
    static void PublicationCode(string? value, string field)
    {
        // Accepts 1 to 100 characters, each an ASCII letter, a digit, '-', '.' or '_'. Empty text,
        // an underscore-free sentence with spaces, or a 101-character code is rejected with 400,
        // and the message names the field.
        if (value is null || value.Length is < 1 or > 100 || value.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or '_'))) throw Fault("publication_metadata_invalid", "Use a bounded public policy identifier or safe reason code for " + field + ".", 400);
    }
    internal static string PublicationNativeContentHash(string raw)
    {
        // JSON null or a non-object root throws, because `as JsonObject` yields null for them.
        var root = JsonNode.Parse(raw) as JsonObject ?? throw new JsonException("A native card object is required.");
        // These availability and queue fields are dropped before hashing, so status-only edits do
        // not produce a new content hash and do not force a new review.
        foreach (var field in new[] { "availability", "status_ttl_seconds", "capacity", "queue_minutes_min", "queue_minutes_max" }) root.Remove(field);
        return Hash(CanonicalNode(root).ToJsonString(Json.Options));
    }
    public void InitializePublicationEligibility(string absoluteBackupPath)
    {
        // The backup path must be absolute, and it must name a file other than the live database
        // (checked below).
        if (string.IsNullOrWhiteSpace(absoluteBackupPath) || !Path.IsPathFullyQualified(absoluteBackupPath)) throw Fault("publication_backup_required", "An absolute new migration backup path is required.", 400);
        using var db = store.Open();
        // A database that is already migrated is only re-checked, which makes the method safe to
        // call repeatedly.
        if (PublicationReady(db, null)) { ValidatePublicationSchema(db, null); return; }
        // Publication tables without the meta marker mean a partial or foreign migration. It stops
        // before taking a backup and leaves those tables untouched.
        if (PublicationTables.Any(t => PublicationTable(db, null, t))) throw Fault("publication_schema_incomplete", "Unrecognized publication tables were preserved; migration was not started.", 409);
        // The comparison ignores case, so a path that differs from the database file only in
        // letter case is also refused.
        if (string.Equals(Path.GetFullPath(absoluteBackupPath), Path.GetFullPath(db.DataSource), StringComparison.OrdinalIgnoreCase)) throw Fault("publication_backup_required", "The migration backup must be a different new file.", 400);
        // The backup is taken before the transaction opens. It therefore stays on disk even if the
        // migration below rolls back.
        store.Backup(absoluteBackupPath);
        using var tx = db.BeginTransaction();
        // Both checks are repeated inside the transaction because another process may have
        // migrated the file since the first check.
        if (PublicationReady(db, tx)) { ValidatePublicationSchema(db, tx); tx.Commit(); return; }
        if (PublicationTables.Any(t => PublicationTable(db, tx, t))) throw Fault("publication_schema_incomplete", "Unrecognized publication tables were preserved; migration was not started.", 409);
        // The state table's final CHECK makes published_revision and published_review_id null
        // together or set together. Revisions are keyed by service and revision, and reviews
        // reference them through a composite foreign key. The second index serves lookups of
        // pending work by technical state and deadline.
        Run(db, tx, """
CREATE TABLE publication_eligibility_state(
 service_id TEXT PRIMARY KEY REFERENCES services(id),
 current_revision INTEGER NOT NULL CHECK(current_revision>0),current_hash TEXT NOT NULL CHECK(length(current_hash)=64),
 current_card_type TEXT NOT NULL CHECK(current_card_type IN('capability','need')),public_scope INTEGER NOT NULL CHECK(public_scope IN(0,1)),
 generation INTEGER NOT NULL CHECK(generation>0),published_revision INTEGER,published_review_id TEXT,
 version INTEGER NOT NULL CHECK(version>0),updated_at TEXT NOT NULL,
 CHECK((published_revision IS NULL)=(published_review_id IS NULL)));
CREATE TABLE publication_eligibility_revisions(
 service_id TEXT NOT NULL REFERENCES services(id),revision INTEGER NOT NULL CHECK(revision>0),
 content_hash TEXT NOT NULL CHECK(length(content_hash)=64),content_source TEXT NOT NULL CHECK(content_source IN('archive','native','unavailable')),
 card_type TEXT NOT NULL CHECK(card_type IN('capability','need')),legacy_card_json TEXT NOT NULL CHECK(json_valid(legacy_card_json)),
 first_seen_at TEXT NOT NULL,deadline_at TEXT NOT NULL,retry_count INTEGER NOT NULL CHECK(retry_count BETWEEN 0 AND 3),
 PRIMARY KEY(service_id,revision));
CREATE TABLE publication_eligibility_reviews(
 review_id TEXT PRIMARY KEY,service_id TEXT NOT NULL,revision INTEGER NOT NULL,content_hash TEXT NOT NULL CHECK(length(content_hash)=64),
 policy_version TEXT NOT NULL,generation INTEGER NOT NULL CHECK(generation>0),version INTEGER NOT NULL CHECK(version>0),
 decision TEXT NOT NULL CHECK(decision IN('allow','allow_with_notice','hold','disallow')),reason_code TEXT NOT NULL,
 technical_state TEXT NOT NULL CHECK(technical_state IN('queued','running','completed','unavailable','unsupported')),
 queued_at TEXT NOT NULL,deadline_at TEXT NOT NULL,retry_count INTEGER NOT NULL CHECK(retry_count BETWEEN 0 AND 3),
 valid_until TEXT,completed_at TEXT,FOREIGN KEY(service_id,revision) REFERENCES publication_eligibility_revisions(service_id,revision));
CREATE INDEX publication_eligibility_review_card ON publication_eligibility_reviews(service_id,revision);
CREATE INDEX publication_eligibility_review_pending ON publication_eligibility_reviews(technical_state,deadline_at);
""");
        Run(db, tx, "INSERT INTO meta(k,v) VALUES($key,$schema)", ("$key", PublicationSchemaKey), ("$schema", PublicationEligibilitySchema));
        // The reader floor is inserted, or raised to the intent-publication value, unless the
        // stored value is one of the four listed identifiers, which are then kept as they are.
        Run(db, tx, "INSERT INTO meta(k,v) VALUES('intent_reader_floor',$floor) ON CONFLICT(k) DO UPDATE SET v=CASE WHEN meta.v IN('pelnoro.content-moderation.v1','pelnoro.catalog-source.v1','pelnoro.catalog-evidence.v1','pelnoro.candidate-evidence.v1') THEN meta.v ELSE excluded.v END",
            ("$floor", "pelnoro.intent-publication.v1"));
        // The trigger fires only when the published pointer or public scope really changes; IS NOT
        // also treats a switch between null and a value as a change. The change row uses the
        // published revision, or the service's own version when that is null, so readers see a
        // withdrawal too.
        Run(db, tx, """
CREATE TRIGGER publication_public_revision_changed AFTER UPDATE OF published_revision,published_review_id,public_scope ON publication_eligibility_state
 WHEN OLD.published_revision IS NOT NEW.published_revision OR OLD.published_review_id IS NOT NEW.published_review_id OR OLD.public_scope!=NEW.public_scope BEGIN
  INSERT INTO changes(service,version,status_version,event,at)
   SELECT id,COALESCE(NEW.published_revision,version),status_version,'publication_eligibility_changed',strftime('%Y-%m-%dT%H:%M:%fZ','now') FROM services WHERE id=NEW.service_id;
END;
""");
        // The spatial read index is given the publication tables so its invalidation also covers
        // writes to them.
        SpatialReadIndex.InstallInvalidation(db, tx, PublicationTables);
        var now = PublicationNow(null);
        List<string> ids = [];
        // Service ids are collected first and the reader is closed before the per-service reads
        // and writes below.
        using (var cmd = Store.Cmd(db, "SELECT id FROM services ORDER BY id")) { cmd.Transaction = tx; using var row = cmd.ExecuteReader(); while (row.Read()) ids.Add(row.GetString(0)); }
        foreach (var id in ids)
        {
            // Every service gets its tracked revision. Only public, validly sourced, non-deleted
            // ones go on to be published provisionally.
            TrackPublicationRevision(db, tx, id, now);
            var current = PublicationReadCurrent(db, tx, id);
            if (!current.PublicScope || !current.SourceValid || current.Deleted) continue;
            var state = PublicationReadState(db, tx, id);
            // The latest review of the current revision is used; rowid order picks the most
            // recently inserted row.
            var task = PublicationLatestReview(db, tx, id, current.Revision)!;
            // The review becomes allow_with_notice with reason legacy_provisional and technical
            // state unavailable, valid until its own deadline. The existing publication survives
            // the migration only for a bounded time rather than being approved for good.
            Run(db, tx, "UPDATE publication_eligibility_reviews SET decision='allow_with_notice',reason_code='legacy_provisional',technical_state='unavailable',valid_until=deadline_at,completed_at=$now,version=version+1 WHERE review_id=$review AND version=$version", ("$now", PublicationTime(now)), ("$review", task.ReviewId), ("$version", task.Version));
            // The generation guard ties the published pointer to the state row read a moment
            // earlier. Changing these columns fires the trigger above and records a change.
            Run(db, tx, "UPDATE publication_eligibility_state SET published_revision=$revision,published_review_id=$review,version=version+1,updated_at=$now WHERE service_id=$id AND generation=$generation", ("$revision", current.Revision), ("$review", task.ReviewId), ("$now", PublicationTime(now)), ("$id", id), ("$generation", state.Generation));
        }
        // Schema and foreign-key checks run before the commit. A failure in either throws, and the
        // disposed transaction undoes the whole migration.
        ValidatePublicationSchema(db, tx);
        RequireMigrationForeignKeys(db, tx);
        tx.Commit();
    }
    static void ValidatePublicationSchema(SqliteConnection db, SqliteTransaction? tx)
    {
        // Column names are compared in order and by exact case. A missing table, an extra column
        // or a reordered column all count as an incomplete schema.
        Dictionary<string, string[]> expected = new(StringComparer.Ordinal) { { PublicationTables[0], ["service_id", "current_revision", "current_hash", "current_card_type", "public_scope", "generation", "published_revision", "published_review_id", "version", "updated_at"] }, { PublicationTables[1], ["service_id", "revision", "content_hash", "content_source", "card_type", "legacy_card_json", "first_seen_at", "deadline_at", "retry_count"] }, { PublicationTables[2], ["review_id", "service_id", "revision", "content_hash", "policy_version", "generation", "version", "decision", "reason_code", "technical_state", "queued_at", "deadline_at", "retry_count", "valid_until", "completed_at"] } };
        foreach (var descriptor in expected) if (!PublicationTable(db, tx, descriptor.Key) || !TableColumnsForIntentMigration(db, tx, descriptor.Key).Select(c => c.Name).SequenceEqual(descriptor.Value, StringComparer.Ordinal)) throw Fault("publication_schema_incomplete", "Publication metadata is incomplete; original records were preserved.", 409);
    }
    /// <summary>
    /// Returns null for an unknown service id. Otherwise it derives the current revision, its
    /// content hash, whether the card is publicly visible and whether its content source can be
    /// trusted for review.
    /// </summary>
    static PublicationCurrent? PublicationReadCurrent(SqliteConnection db, SqliteTransaction? tx, string id)
    {
        string raw; int revision; string cardType, visibility, status, provider; bool withdrawn;
        using (var command = Store.Cmd(db, "SELECT body,version,card_type,visibility,status,provider,withdrawn FROM services WHERE id=$id", ("$id", id)))
        { command.Transaction = tx; using var row = command.ExecuteReader(); if (!row.Read()) return null; raw = row.GetString(0); revision = row.GetInt32(1); cardType = row.GetString(2); visibility = row.GetString(3); status = row.GetString(4); provider = row.GetString(5); withdrawn = row.GetInt32(6) != 0; }
        var deleted = false; var native = false;
        // A body that is not JSON is neither native nor deleted; the parse error is swallowed.
        // Only an object whose origin_kind is the string "deleted" counts as deleted.
        try { using var document = JsonDocument.Parse(raw); native = document.RootElement.ValueKind == JsonValueKind.Object; deleted = native && document.RootElement.TryGetProperty("origin_kind", out var origin) && origin.ValueKind == JsonValueKind.String && origin.GetString() == "deleted"; } catch (JsonException) { }
        // A restriction on either the service itself or its provider removes the card from public
        // scope.
        var restricted = Scalar(db, tx, "SELECT 1 FROM site_restrictions WHERE (scope='service' AND subject=$id) OR (scope='provider' AND subject=$provider) LIMIT 1", ("$id", id), ("$provider", provider)) is not null;
        var disabled = Scalar(db, tx, "SELECT 1 FROM publishers WHERE id=$provider AND enabled=0", ("$provider", provider)) is not null;
        // All six conditions must hold. For example, a public, published card whose provider has
        // enabled=0 is out of scope.
        var publicScope = visibility == "public" && status == "published" && !withdrawn && !restricted && !disabled && !deleted;
        // The archive lookup runs only when the archive table exists, so databases without it fall
        // through to the native path.
        var archive = PublicationTable(db, tx, "public_capabilities") ? Scalar(db, tx, "SELECT body_json FROM public_capabilities WHERE service_id=$id", ("$id", id)) as string : null;
        if (archive is null)
        {
            var owned = PublicationTable(db, tx, "intent_card_owners") && Scalar(db, tx, "SELECT 1 FROM intent_card_owners WHERE service_id=$id", ("$id", id)) is not null;
            // Without an archive, a native object body is hashed after dropping its status fields,
            // while any other body is hashed as raw text. A card with an owner row is labelled
            // unavailable and is never a valid source.
            return new(id, revision, native ? PublicationNativeContentHash(raw) : Hash(raw), cardType, publicScope, native && !owned, owned ? "unavailable" : "native", raw, null, deleted);
        }
        var archiveRevision = PublicationTable(db, tx, "public_capability_revisions") ? Scalar(db, tx, "SELECT body_json FROM public_capability_revisions WHERE service_id=$id AND version=$revision", ("$id", id), ("$revision", revision)) as string : null;
        // The archived body must equal the archive revision stored for this exact version, and the
        // service body must be a JSON object. Otherwise the archive is treated as an unavailable
        // source.
        var sourceValid = archiveRevision == archive && native;
        // A body that fails the published-body check with a JSON or API fault is downgraded to
        // unavailable; other exceptions still propagate.
        if (sourceValid) { try { PublishedBodyObject(archive, id, revision); } catch (Exception ex) when (ex is JsonException or ApiFault) { sourceValid = false; } }
        // The archive text is hashed as stored, not canonicalized, so any byte difference in it
        // yields a new hash.
        return new(id, revision, Hash(archive), cardType, publicScope, sourceValid, sourceValid ? "archive" : "unavailable", raw, archive, deleted);
    }
    static PublicationState? PublicationReadState(SqliteConnection db, SqliteTransaction? tx, string id)
    {
        using var command = Store.Cmd(db, "SELECT current_revision,current_hash,current_card_type,public_scope,generation,published_revision,published_review_id,version FROM publication_eligibility_state WHERE service_id=$id", ("$id", id));
        command.Transaction = tx; using var row = command.ExecuteReader(); if (!row.Read()) return null;
        // Null published columns map to null fields. Generation is read as a 64-bit value, and the
        // other counters as 32-bit ones.
        return new(row.GetInt32(0), row.GetString(1), row.GetString(2), row.GetInt32(3) != 0, row.GetInt64(4), row.IsDBNull(5) ? null : row.GetInt32(5), row.IsDBNull(6) ? null : row.GetString(6), row.GetInt32(7));
    }
    static PublicationRevision? PublicationReadRevision(SqliteConnection db, SqliteTransaction? tx, string id, int revision)
    {
        using var command = Store.Cmd(db, "SELECT content_hash,content_source,card_type,legacy_card_json,first_seen_at,deadline_at,retry_count FROM publication_eligibility_revisions WHERE service_id=$id AND revision=$revision", ("$id", id), ("$revision", revision));
        // Both stored timestamps are parsed exactly, so a value not written through
        // PublicationTime throws here.
        command.Transaction = tx; using var row = command.ExecuteReader(); return row.Read() ? new(revision, row.GetString(0), row.GetString(1), row.GetString(2), row.GetString(3), PublicationDate(row.GetString(4)), PublicationDate(row.GetString(5)), row.GetInt32(6)) : null;
    }
    /// <summary>
    /// Column positions must match the SELECT lists below. Index 13 is valid_until, and
    /// completed_at is not part of the record.
    /// </summary>
    static PublicationReviewTask PublicationReviewRow(SqliteDataReader row) => new(row.GetString(0), row.GetString(1), row.GetInt32(2), row.GetString(3), row.GetString(4), row.GetInt64(5), row.GetInt32(6), row.GetString(7), row.GetString(8), row.GetString(9), PublicationDate(row.GetString(10)), PublicationDate(row.GetString(11)), row.GetInt32(12), row.IsDBNull(13) ? null : PublicationDate(row.GetString(13)));
    static PublicationReviewTask? PublicationReadTask(SqliteConnection db, SqliteTransaction? tx, string id)
    {
        using var command = Store.Cmd(db, "SELECT review_id,service_id,revision,content_hash,policy_version,generation,version,decision,reason_code,technical_state,queued_at,deadline_at,retry_count,valid_until FROM publication_eligibility_reviews WHERE review_id=$id", ("$id", id));
        command.Transaction = tx; using var row = command.ExecuteReader(); return row.Read() ? PublicationReviewRow(row) : null;
    }
    static PublicationReviewTask? PublicationLatestReview(SqliteConnection db, SqliteTransaction? tx, string id, int revision, bool decidedOnly = false)
    {
        // With decidedOnly, only reviews carrying a completed_at are considered. This lets callers
        // find the last real decision even when a newer queued review exists.
        using var command = Store.Cmd(db, "SELECT review_id,service_id,revision,content_hash,policy_version,generation,version,decision,reason_code,technical_state,queued_at,deadline_at,retry_count,valid_until FROM publication_eligibility_reviews WHERE service_id=$id AND revision=$revision" + (decidedOnly ? " AND completed_at IS NOT NULL" : "") + " ORDER BY rowid DESC LIMIT 1", ("$id", id), ("$revision", revision));
        command.Transaction = tx; using var row = command.ExecuteReader(); return row.Read() ? PublicationReviewRow(row) : null;
    }
    static PublicationReviewTask PublicationCreateTask(SqliteConnection db, SqliteTransaction? tx, PublicationCurrent current, long generation, string policy, int retries, DateTimeOffset now, DateTimeOffset deadline)
    {
        // The review id is freshly generated with a readable prefix.
        var review = Id("publication-review-"); var time = PublicationTime(now); var dead = PublicationTime(deadline);
        // A new review starts at version 1 as a queued hold, so nothing is published until it is
        // decided. Its reason records whether the source was valid (review_pending) or not
        // (original_revision_unavailable).
        Run(db, tx, "INSERT INTO publication_eligibility_reviews(review_id,service_id,revision,content_hash,policy_version,generation,version,decision,reason_code,technical_state,queued_at,deadline_at,retry_count,valid_until,completed_at)\nVALUES($review,$id,$revision,$hash,$policy,$generation,1,'hold',$reason,'queued',$now,$deadline,$retries,NULL,NULL)", ("$review", review), ("$id", current.Id), ("$revision", current.Revision), ("$hash", current.Hash), ("$policy", policy), ("$generation", generation), ("$reason", current.SourceValid ? "review_pending" : "original_revision_unavailable"), ("$now", time), ("$deadline", dead), ("$retries", retries));
        // The row just inserted is read back, so the caller gets the stored values in the same
        // record shape as other reads.
        return PublicationReadTask(db, tx, review)!;
    }
}
