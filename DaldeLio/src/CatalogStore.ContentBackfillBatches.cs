/*
 * Runs content backfill jobs in bounded batches, creates exact followup jobs from a finished
 * parent job, and writes content issue records. A batch runs under BackfillGate in several short
 * transactions: it recovers earlier work, picks the next keys, and reserves each key by inserting
 * a 'reserved' attempt and advancing the job cursor. It then finishes that attempt in
 * BackfillProcessAttempt and at the end recomputes the job state. A followup is bound to its
 * parent by version, reserved count and a SHA-256 hash of the parent's ledger rows. It needs
 * InitializeContentBackfillFollowups to have backed up the database and set the selection schema
 * first. The issue helpers validate actors, replay idempotent requests by request digest,
 * rate-limit account actors and insert issue rows.
 */
using Microsoft.Data.Sqlite;

namespace DaldeLio;

public sealed partial class CatalogStore
{
    /// <summary>
    /// Returns the job as read after the batch, the number of keys this call counted as done, and
    /// whether the job is still active, so the caller knows whether to call again.
    /// </summary>
    public ContentBackfillBatch ProcessContentBackfillBatch(string jobId, int limit = 32, DateTimeOffset? now = null)
    {
        BackfillId(jobId);
        // The limit is checked before any database work, so a bad limit never opens a transaction.
        if (limit < 1 || limit > 32) throw Fault("backfill_batch_limit", "A scoped batch processes at most 32 items.", 400);
        ContentBackfillJob? job;
        DateTimeOffset at;
        int done;
        // The same gate is taken by StartContentBackfillFollowup, so batches and followup creation
        // never interleave inside this process.
        lock (BackfillGate)
        {
            at = PublicationNow(now);
            // In Microsoft.Data.Sqlite, BeginTransaction(false) is not deferred, so the write lock
            // is taken at once; the key lookup below passes true and only reads.
            using (var db = store.Open())
            using (var tx = db.BeginTransaction(false))
            {
                RequireBackfill(db, tx);
                job = BackfillRead(db, tx, jobId);
                // An inactive job does no work and reports no further work, but the read
                // transaction is still committed before returning.
                if (job.State != "active") { tx.Commit(); return new ContentBackfillBatch(job, 0, false); }
                // Work that BackfillRecover reports as done uses up part of this call's limit; the
                // job is read again because recovery can change its counters.
                done = BackfillRecover(db, tx, jobId, limit, at);
                job = BackfillRead(db, tx, jobId);
                tx.Commit();
            }
            BackfillKey[] keys;
            using (var db = store.Open())
            using (var tx = db.BeginTransaction(true)) keys = BackfillNextKeys(db, tx, job, Math.Min(limit - done, Math.Max(0, job.Scope.MaxItems - job.Reserved)));
            foreach (var target in keys)
            {
                BackfillAttempt? reserved = null;
                using (var db = store.Open())
                using (var tx = db.BeginTransaction(false))
                {
                    var fresh = BackfillRead(db, tx, jobId);
                    // Each key is checked again in its own transaction: it is dropped if the job
                    // left 'active', the budget is spent, or the cursor already reached or passed
                    // this key, so no key is reserved twice.
                    if (fresh.State != "active" || fresh.Reserved >= fresh.Scope.MaxItems || (fresh.Cursor is not null && string.CompareOrdinal(target.Key, fresh.Cursor) <= 0)) { tx.Commit(); continue; }
                    var source = BackfillSource(db, tx, target);
                    // For an exact followup the expected hash comes from the matching selection
                    // target (Single throws if the key is missing); otherwise it is the live hash
                    // of a public source, or null, which turns off the content_changed check.
                    var expected = fresh.Scope.Selection is { } selection ? selection.Targets.Single(t => TargetKey(t) == target.Key).ExpectedContentHash : source?.PublicScope == true ? source.ContentHash : null;
                    Run(db, tx, "INSERT INTO content_backfill_attempts(job_id,target_key,kind,object_id,revision,content_hash,outcome,reserved_at) VALUES($job,$key,$kind,$id,$v,$hash,'reserved',$now)",
                        ("$job", jobId), ("$key", target.Key), ("$kind", target.Kind), ("$id", target.Id), ("$v", target.Revision), ("$hash", expected), ("$now", PublicationTime(at)));
                    // The reservation is committed before the attempt is processed, so a crash
                    // after this point leaves a 'reserved' attempt, and the later state step keeps
                    // the job active because of it.
                    Run(db, tx, "UPDATE content_backfill_jobs SET cursor=$key,reserved_count=reserved_count+1,version=version+1,updated_at=$now WHERE job_id=$id", ("$key", target.Key), ("$now", PublicationTime(at)), ("$id", jobId));
                    reserved = new BackfillAttempt(target, expected); tx.Commit();
                }
                if (reserved is null) continue;
                // done counts every reservation, including those that finish as skipped or
                // unknown.
                done++; BackfillProcessAttempt(jobId, job.Scope, reserved, at);
            }
            using (var db = store.Open())
            using (var tx = db.BeginTransaction(false))
            {
                job = BackfillRead(db, tx, jobId);
                // Any attempt still in 'reserved' keeps the job active, whatever the cursor or
                // budget say.
                var pending = Scalar(db, tx, "SELECT 1 FROM content_backfill_attempts WHERE job_id=$id AND outcome='reserved' LIMIT 1", ("$id", jobId)) is not null;
                var more = BackfillNextKeys(db, tx, job, 1).Length > 0;
                // The order of checks matters: pending beats everything, then no next key means
                // 'completed', then a spent budget means 'exhausted'; for example 100 of 100
                // reserved with keys left and nothing pending gives 'exhausted'.
                var state = pending ? "active" : !more ? "completed" : job.Reserved >= job.Scope.MaxItems ? "exhausted" : "active";
                if (state != job.State) Run(db, tx, "UPDATE content_backfill_jobs SET state=$state,version=version+1,updated_at=$now WHERE job_id=$id", ("$state", state), ("$now", PublicationTime(at)), ("$id", jobId));
                job = BackfillRead(db, tx, jobId); tx.Commit();
                // The version is bumped only when the state actually changes.
                return new ContentBackfillBatch(job, done, job.State == "active");
            }
        }
    }

    /// <summary>
    /// Returns null when backfill is not ready or no job is active.
    /// </summary>
    internal ContentBackfillBatch? ProcessNextContentBackfillBatch(int limit = 32)
    {
        using var db = store.Open();
        if (!BackfillReady(db, null)) return null;
        // The oldest active job is picked first, with job_id breaking ties on equal created_at.
        var id = Scalar(db, null, "SELECT job_id FROM content_backfill_jobs WHERE state='active' ORDER BY created_at,job_id LIMIT 1") as string;
        return id is null ? null : ProcessContentBackfillBatch(id, limit);
    }

    /// <summary>
    /// Finishes one reserved attempt in its own transaction. A source that is gone, no longer
    /// public or changed since reservation is skipped; one outside the scope is skipped, or unknown
    /// when its scope cannot be told. Otherwise the bounded local rules decide it: allowed content
    /// counts as checked, held or disallowed content as restricted.
    /// </summary>
    private void BackfillProcessAttempt(string jobId, ContentBackfillScope scope, BackfillAttempt attempt, DateTimeOffset now)
    {
        using var db = store.Open(); using var tx = db.BeginTransaction(false);
        var source = BackfillSource(db, tx, attempt.Target);
        if (source is null || !source.PublicScope) BackfillFinishAttempt(db, tx, jobId, attempt.Target, "skipped", "not_public", now);
        else if (attempt.Hash is not null && attempt.Hash != source.ContentHash) BackfillFinishAttempt(db, tx, jobId, attempt.Target, "skipped", "content_changed", now);
        else if (!BackfillMatches(db, tx, scope, source, now, out var unknown)) BackfillFinishAttempt(db, tx, jobId, attempt.Target, unknown ? "unknown" : "skipped", unknown ? "scope_unknown" : "outside_scope", now);
        else
        {
            // The current content decision id, if any, is passed to DecideContent along with a
            // fresh evaluation of the source.
            var disposition = DecideContent(db, tx, source, EvaluateContent(source), ContentDecision(db, tx, source)?.DecisionId, false, now);
            // Outcomes map as follows: allow and allow_with_notice become checked, hold and
            // disallow become restricted, and any other decision is recorded as unknown.
            var outcome = disposition.Decision is "allow" or "allow_with_notice" ? "checked" : disposition.Decision is "hold" or "disallow" ? "restricted" : "unknown";
            BackfillFinishAttempt(db, tx, jobId, attempt.Target, outcome, disposition.ReasonCode, now, disposition.DecisionId);
        }
        tx.Commit();
    }

    /// <summary>
    /// Builds the same key string that batches compare with the job cursor, from kind, object id
    /// and revision.
    /// </summary>
    private static string TargetKey(ContentBackfillTarget t) => new BackfillKey(t.Kind, t.ObjectId, t.Revision).Key;
    /// <summary>
    /// Accepts only exactly 64 lowercase hex characters, which is the form BackfillLedgerHash
    /// returns; uppercase hex is rejected.
    /// </summary>
    private static bool FollowupHash(string? value) => value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    private static void ValidateBackfillSelection(ContentBackfillScope scope)
    {
        var s = scope.Selection;
        // A scope without a selection (an ordered-range job) has nothing to check here.
        if (s is null) return;
        BackfillId(s.ParentJobId);
        // A selection needs 1 to 10000 targets, no more than the scope's MaxItems, a parent
        // version of at least 1, and a well-formed parent ledger hash.
        if (s.ParentVersion < 1 || s.ParentReserved < 0 || !FollowupHash(s.ParentLedgerHash) || s.Targets is not { Length: > 0 } || s.Targets.Length > 10000 || s.Targets.Length > scope.MaxItems) throw Fault("followup_selection_invalid", "A bounded exact selection and parent ledger binding are required.", 400);
        var seen = new HashSet<string>(StringComparer.Ordinal); string? previous = null;
        foreach (var t in s.Targets)
        {
            // Each target must use a kind the scope allows, a valid id, a positive revision, a
            // well-formed or null hash, and a retained outcome of unknown or unconsumed.
            if (!scope.Kinds.Contains(t.Kind, StringComparer.Ordinal) || !Rules.IdRegex().IsMatch(t.ObjectId) || t.Revision < 1 || t.ExpectedContentHash is not null && !FollowupHash(t.ExpectedContentHash) || t.PreviousOutcome is not ("unknown" or "unconsumed")) throw Fault("followup_target_invalid", "Exact public identities, versions and retained outcomes are required.", 400);
            var key = TargetKey(t);
            // Keys must rise strictly in ordinal order, because batches skip any key at or below
            // the cursor; an unsorted list would silently lose targets.
            if (!seen.Add(key) || previous is not null && string.CompareOrdinal(previous, key) >= 0) throw Fault("followup_target_duplicate", "Exact targets must be unique and ordered.", 400);
            previous = key;
        }
    }
    public void InitializeContentBackfillFollowups(string absoluteBackupPath)
    {
        // Only a fully qualified path is accepted, so the backup never lands relative to the
        // working directory.
        if (!Path.IsPathFullyQualified(absoluteBackupPath)) throw Fault("backfill_backup_required", "Use an absolute new consistent backup path.", 400);
        using var db = store.Open(); RequireBackfill(db, null);
        // If the selection schema is already set, the call returns early with no new backup, so
        // repeating it is harmless.
        if (Scalar(db, null, "SELECT v FROM meta WHERE k='content_backfill_schema'") as string == BackfillSelectionSchema) return;
        // The paths are compared in full and case-insensitively, so the backup cannot overwrite
        // the live database file.
        if (Path.GetFullPath(absoluteBackupPath).Equals(Path.GetFullPath(db.DataSource), StringComparison.OrdinalIgnoreCase)) throw Fault("backfill_backup_required", "Preserve the original database with a different new backup.", 400);
        // The backup is written before the migration transaction starts, so it holds the
        // pre-migration state.
        store.Backup(absoluteBackupPath);
        using var tx = db.BeginTransaction(false); RequireBackfill(db, tx);
        // This partial unique index lets at most one job name any given parent_job_id in its
        // selection; rows without a selection are not indexed.
        Run(db, tx, "CREATE UNIQUE INDEX IF NOT EXISTS content_backfill_one_followup ON content_backfill_jobs(json_extract(scope_json,'$.selection.parent_job_id')) WHERE json_extract(scope_json,'$.selection.parent_job_id') IS NOT NULL");
        Run(db, tx, "UPDATE meta SET v=$v WHERE k='content_backfill_schema'", ("$v", BackfillSelectionSchema));
        RequireMigrationForeignKeys(db, tx); tx.Commit();
    }
    /// <summary>
    /// Hashes the job row and then its attempts ordered by target_key, so the same ledger always
    /// gives the same hash.
    /// </summary>
    private static string BackfillLedgerHash(SqliteConnection db, SqliteTransaction tx, string job)
    {
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        void Add(string sql)
        {
            using var c = Store.Cmd(db, sql, ("$id", job)); c.Transaction = tx; using var r = c.ExecuteReader();
            while (r.Read())
            {
                var values = new object?[r.FieldCount]; for (var i = 0; i < values.Length; i++) values[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                var encoded = System.Text.Encoding.UTF8.GetBytes(Encode(values));
                // Each row is written as its UTF-8 byte length in ASCII decimal, a colon, then the
                // bytes; for example a 12-byte encoding adds "12:" first, so row boundaries cannot
                // blur.
                hash.AppendData(System.Text.Encoding.ASCII.GetBytes(encoded.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":")); hash.AppendData(encoded);
            }
        }
        // Version and all counters are hashed too, so any state change or new attempt changes the
        // result.
        Add("SELECT job_id,scope_json,scope_hash,state,version,cursor,upper_key,reserved_count,checked_count,restricted_count,unknown_count,created_at,updated_at FROM content_backfill_jobs WHERE job_id=$id");
        Add("SELECT job_id,target_key,kind,object_id,revision,content_hash,outcome,reason_code,decision_id,reserved_at,completed_at FROM content_backfill_attempts WHERE job_id=$id ORDER BY target_key");
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }
    public string ReadContentBackfillLedgerHash(string jobId)
    {
        // The job is read first so a missing job fails before hashing, and both queries run in one
        // deferred transaction.
        BackfillId(jobId); using var db = store.Open(); using var tx = db.BeginTransaction(true); RequireBackfill(db, tx); BackfillRead(db, tx, jobId); return BackfillLedgerHash(db, tx, jobId);
    }
    public ContentBackfillJob StartContentBackfillFollowup(string jobId, string parentJobId, int expectedParentVersion, int expectedParentReserved, int maximumTargets, string expectedParentLedgerHash)
    {
        BackfillId(jobId); BackfillId(parentJobId);
        // The followup must differ from its parent, allow 1 to 10000 targets, and carry a
        // well-formed expected ledger hash.
        if (jobId == parentJobId || maximumTargets < 1 || maximumTargets > 10000 || !FollowupHash(expectedParentLedgerHash)) throw Fault("followup_binding_required", "Use a distinct bounded followup bound to the retained parent ledger.", 400);
        lock (BackfillGate)
        {
            using var db = store.Open(); using var tx = db.BeginTransaction(false); RequireBackfill(db, tx);
            // Creation is refused with 409 until InitializeContentBackfillFollowups has set the
            // selection schema.
            if (Scalar(db, tx, "SELECT v FROM meta WHERE k='content_backfill_schema'") as string != BackfillSelectionSchema) throw Fault("followup_not_initialized", "Back up and enable exact followup support first.", 409);
            var parent = BackfillRead(db, tx, parentJobId);
            var ledger = BackfillLedgerHash(db, tx, parentJobId);
            // The parent must be finished and match the caller's version, reserved count and
            // ledger hash, so a followup is only issued against the exact result the caller saw.
            if (parent.State is not ("completed" or "exhausted") || parent.Version != expectedParentVersion || parent.Reserved != expectedParentReserved || ledger != expectedParentLedgerHash) throw Fault("followup_parent_changed", "The parent result changed; no allowance was issued.", 409);
            if (Scalar(db, tx, "SELECT job_id FROM content_backfill_jobs WHERE json_extract(scope_json,'$.selection.parent_job_id')=$parent", ("$parent", parentJobId)) is string existingFollowup)
            {
                var existing = BackfillRead(db, tx, existingFollowup);
                // Repeating the same request returns the existing followup; any other id, bound or
                // ledger for this parent is refused.
                if (existingFollowup != jobId || existing.Scope.MaxItems != maximumTargets || existing.Scope.Selection?.ParentLedgerHash != ledger) throw Fault("followup_already_bound", "This parent already has its exact bounded followup; no second allowance was issued.", 409);
                tx.Commit(); return existing;
            }
            if (Scalar(db, tx, "SELECT 1 FROM content_backfill_jobs WHERE job_id=$id", ("$id", jobId)) is not null) throw Fault("backfill_scope_conflict", "This job ID already exists; original work was preserved.", 409);
            var targets = new SortedDictionary<string, ContentBackfillTarget>(StringComparer.Ordinal); var retained = new HashSet<string>(StringComparer.Ordinal);
            using (var r = Store.Cmd(db, "SELECT target_key,kind,object_id,revision,outcome FROM content_backfill_attempts WHERE job_id=$id ORDER BY target_key", ("$id", parentJobId)))
            {
                // Every parent attempt key is retained, and the attempts that ended unknown become
                // targets with no expected hash yet.
                r.Transaction = tx; using var row = r.ExecuteReader(); while (row.Read()) { retained.Add(row.GetString(0)); if (row.GetString(4) == "unknown") { var t = new ContentBackfillTarget(row.GetString(1), row.GetString(2), row.GetInt32(3), null, "unknown"); targets.Add(TargetKey(t), t); } }
            }
            // A legacy parent has its original ordered range. An exact followup
            // parent consumed a different immutable selection, so those
            // historical targets never spuriously reappear; only its retained
            // unknowns can be selected, without replacing their provenance.
            if (retained.Count != parent.Reserved) throw Fault("followup_parent_inconsistent", "Parent spending does not match its retained attempts.", 409);
            var candidates = parent.Scope.Selection is null ? BackfillKeys(db, tx, parent.Scope.Kinds) : parent.Scope.Selection.Targets.Select(t => new BackfillKey(t.Kind, t.ObjectId, t.Revision));
            // A candidate is added if it is at or below the parent's upper key, not yet attempted,
            // and, for a range parent, after its cursor; TryAdd keeps an existing unknown entry
            // with the same key.
            foreach (var t in candidates) if (string.CompareOrdinal(t.Key, parent.UpperKey) <= 0 && (parent.Scope.Selection is not null || parent.Cursor is null || string.CompareOrdinal(t.Key, parent.Cursor) > 0) && !retained.Contains(t.Key)) targets.TryAdd(t.Key, new ContentBackfillTarget(t.Kind, t.Id, t.Revision, null, "unconsumed"));
            // The new bound must cover every collected target, and at least one target is needed.
            if (targets.Count < 1 || targets.Count > maximumTargets) throw Fault("followup_budget_exceeded", "The exact followup must fit the explicitly supplied new bound.", 409);
            // Identity is authoritative, not retained intent: if a target is
            // still selectable, the followup must check the live public object
            // rather than repeat a stale parent obligation.
            foreach (var key in targets.Keys.ToArray()) { var cur = targets[key]; var s = BackfillSource(db, tx, new BackfillKey(cur.Kind, cur.ObjectId, cur.Revision)); targets[key] = cur with { ExpectedContentHash = s?.PublicScope == true ? s.ContentHash : null }; }
            var selection = new ContentBackfillSelection(parentJobId, parent.Version, parent.Reserved, ledger, [.. targets.Values]);
            // The followup inherits the parent scope, with the new bound and the exact selection
            // replacing the old ones.
            var scope = BackfillScope(parent.Scope with { MaxItems = maximumTargets, Selection = selection });
            var encoded = Encode(scope); var now = PublicationTime(DateTimeOffset.UtcNow);
            // The new job starts active at version 1 with no cursor; its upper key is the largest
            // target key, since the sorted dictionary orders keys ordinally.
            Run(db, tx, "INSERT INTO content_backfill_jobs(job_id,scope_json,scope_hash,state,version,cursor,upper_key,reserved_count,checked_count,restricted_count,unknown_count,created_at,updated_at) VALUES($id,$scope,$hash,'active',1,NULL,$upper,0,0,0,0,$now,$now)", ("$id", jobId), ("$scope", encoded), ("$hash", Hash(encoded)), ("$upper", targets.Keys.Last()), ("$now", now));
            tx.Commit(); return ReadContentBackfill(jobId);
        }
    }
    private static void RequireContentEnabled(SqliteConnection db, SqliteTransaction tx)
    { if (!ContentModerationReady(db, tx)) throw Fault("content_not_initialized", "Content review is not enabled.", 409); }
    /// <summary>
    /// Returns the key unchanged after checking the key, the actor kind, and an actor that is not
    /// blank and at most 128 characters.
    /// </summary>
    private static string IssueKey(string actorKind, string actor, string key)
    {
        DirectoryPublications.ValidateKey(key); PublicationCode(actorKind, "actor_kind");
        if (string.IsNullOrWhiteSpace(actor) || actor.Length > 128) throw Fault("content_actor_invalid", "Use an authenticated actor.", 400);
        return key;
    }
    /// <summary>
    /// Column order must match the SELECT in ReplayIssue; decision_id may be null, and request_hash
    /// is not part of the receipt.
    /// </summary>
    private static ContentIssueReceipt IssueRow(SqliteDataReader row) => new(row.GetString(0), row.GetString(1),
        new ContentTarget(row.GetString(2), row.GetString(3), row.GetInt32(4), row.GetString(5)), row.GetString(6), row.GetString(7), row.GetInt32(8), row.IsDBNull(9) ? null : row.GetString(9), ContentActions);
    private static ContentIssueReceipt? ReplayIssue(SqliteConnection db, SqliteTransaction tx, string actorKind, string actor, string key, string digest)
    {
        using var command = Store.Cmd(db, "SELECT issue_id,kind,object_kind,object_id,revision,content_hash,status,reason_code,version,decision_id,request_hash FROM content_issues WHERE actor_kind=$kind AND actor_id=$actor AND idempotency_key=$key", ("$kind", actorKind), ("$actor", actor), ("$key", key)); command.Transaction = tx;
        using var row = command.ExecuteReader(); if (!row.Read()) return null;
        // A stored request under the same actor and key with a different digest is a conflict; an
        // equal digest replays the stored receipt.
        if (row.GetString(10) != digest) throw Fault("content_request_conflict", "This request key already identifies different input.", 409);
        return IssueRow(row);
    }
    private static void IssueRate(SqliteConnection db, SqliteTransaction tx, string actorKind, string actor)
    {
        // Anonymous actors are exempt from this limit.
        if (actorKind == "anonymous") return;
        // A rolling window of ten minutes, compared through julianday; with 10 issues already in
        // the window the next one is refused with 429.
        if (Convert.ToInt64(Scalar(db, tx, "SELECT count(*) FROM content_issues WHERE actor_kind=$kind AND actor_id=$actor AND julianday(created_at)>julianday($after)", ("$kind", actorKind), ("$actor", actor), ("$after", PublicationTime(DateTimeOffset.UtcNow.AddMinutes(-10))))) >= 10L)
            throw Fault("content_issue_rate_limited", "Too many content-review requests; ordinary publishing remains available.", 429);
    }
    private static ContentIssueReceipt StoreIssue(SqliteConnection db, SqliteTransaction tx, string actorKind, string actor, string operation, ContentTarget target,
        string category, string evidence, string context, string status, string reason, string? decision, string key, string digest, int? offset = null, int? length = null)
    {
        var issue = Id("content-issue-");
        // Only a hash of the evidence is stored, the content hash is lowercased, and the new issue
        // starts at version 1.
        Run(db, tx, "INSERT INTO content_issues(issue_id,actor_kind,actor_id,kind,object_kind,object_id,revision,content_hash,category,evidence_hash,anchor_offset,anchor_length,context_kind,status,reason_code,decision_id,version,idempotency_key,request_hash,created_at)\r\nVALUES($issue,$actor_kind,$actor,$operation,$kind,$id,$v,$hash,$category,$evidence,$offset,$length,$context,$status,$reason,$decision,1,$key,$digest,$now)",
            ("$issue", issue), ("$actor_kind", actorKind), ("$actor", actor), ("$operation", operation), ("$kind", target.Kind), ("$id", target.ObjectId), ("$v", target.Revision), ("$hash", target.ContentHash.ToLowerInvariant()), ("$category", category), ("$evidence", Hash(evidence)),
            ("$offset", offset), ("$length", length), ("$context", context), ("$status", status), ("$reason", reason), ("$decision", decision), ("$key", key), ("$digest", digest), ("$now", PublicationTime(DateTimeOffset.UtcNow)));
        return new ContentIssueReceipt(issue, operation, target, status, reason, 1, decision, ContentActions);
    }
    public ContentIssueReceipt SubmitAnonymousContentReport(ContentReport input)
    { return WriteContentReport("anonymous", "anonymous", input); }
    public ContentIssueReceipt SubmitContentReport(IntentAccountStore accounts, string actor, ContentReport input)
    { accounts.RequireStore(store); using (var db = store.Open()) using (var transaction = db.BeginTransaction(true)) accounts.RequireL1(db, transaction, actor); return WriteContentReport("account", actor, input); }
}
