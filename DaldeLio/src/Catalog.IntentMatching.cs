/*
 * Keeps the private intent-matching side of the catalog in a SQLite store. It records operator
 * maintenance responses on intent data requests, creates the matching tables and triggers once
 * behind a meta marker, and works out which owned principal a match feed binds to. It also starts,
 * lists and changes long-running watches, stored as `long_watch` rows in `discovery_tasks`.
 * Writers guard against concurrent changes with a `version` column bumped on every change and
 * compared against the caller's expected version. Tables and change journal are shared state: the
 * triggers and the watch code write rows into `changes`, and the match pump runs under a
 * process-wide lock.
 */
using System.Data;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace DaldeLio;

public sealed partial class CatalogStore
{
    /// <summary>
    /// Runs inside the caller's transaction and leaves the commit to the caller. It loads the
    /// request, checks the expected version and the terminal state, writes the new status with a
    /// version-guarded update, then returns the loaded row with the changed fields applied.
    /// </summary>
    internal static IntentDataRequestReceipt ResolveIntentDataRequestForOperator(
        SqliteConnection db, SqliteTransaction tx, string requestId, int expectedVersion, string status, string outcome)
    {
        // A maintenance response is local, test-only bookkeeping. It does not claim
        // or clean source application, database, mailbox, endpoint or backup copies.
        IntentDataRequestContract.ValidateResolution(requestId, expectedVersion, status, outcome);
        RequireIntentDataRequests(db, tx);
        IntentDataRequestReceipt current;
        using (var load = Store.Cmd(db, "SELECT request_id,object_kind,object_id,action,status,version,target_version,description,outcome,created_at,updated_at,test_only FROM intent_data_requests WHERE request_id=$id",
            ("$id", requestId)))
        {
            load.Transaction = tx;
            using var reader = load.ExecuteReader();
            // An unknown request id gives 404 before any version or state check.
            if (!reader.Read()) throw Fault("not_found", "The private request is unavailable.", 404);
            current = IntentDataRequestRow(reader);
        }
        // Optimistic concurrency: if the caller read version 3 but the row now holds 4, the caller
        // gets 409 and must read again.
        if (current.Version != expectedVersion)
            throw Fault("intent_data_request_version_conflict", "Read the current request before recording a maintenance response.", 409);
        // Only `rejected` is refused here; any other current status, including one set by an
        // earlier response, can be overwritten by a new response.
        if (current.Status == "rejected")
            throw Fault("intent_data_request_finished", "A rejected request is terminal; no target data was changed.", 409);
        string at = DateTimeOffset.UtcNow.ToString("O");
        // No external cleanup can be proved from this bounded pilot boundary.
        string fullOutcome = "No target data was corrected or erased. Maintenance response only: " + outcome;
        // The `version=$version` condition is a second guard: if another writer bumped the version
        // after the read above, no row matches and the count check below reports a conflict.
        using (var update = Store.Cmd(db, "UPDATE intent_data_requests SET status=$status,outcome=$outcome,updated_at=$at,version=version+1 WHERE request_id=$id AND version=$version",
            ("$status", status), ("$outcome", fullOutcome), ("$at", at), ("$id", requestId), ("$version", expectedVersion)))
        {
            update.Transaction = tx;
            if (update.ExecuteNonQuery() != 1)
                throw Fault("intent_data_request_version_conflict", "The request changed; no target data was changed.", 409);
        }
        // `current.Version` equals `expectedVersion` at this point, so `expectedVersion + 1`
        // matches the `version+1` written by the update; `CreatedAt` and the other fields come
        // from the loaded row.
        return current with { Status = status, Version = expectedVersion + 1, Outcome = fullOutcome, UpdatedAt = at };
    }

    /// <summary>
    /// Creates the intent-matching schema at most once. If the marker value is `1` it returns
    /// `Initialized = false` without touching anything. Otherwise it refuses foreign state, takes a
    /// backup to an absolute path, and then creates all tables, indexes, triggers and the marker in
    /// one transaction.
    /// </summary>
    public object InitializeIntentMatching(string backup)
    {
        using (var check = store.Open())
        {
            // `as string` turns any non-string result into null, so a missing marker row reads as
            // null.
            string? schema = Scalar(check, null,
                "SELECT v FROM meta WHERE k='intent_matching_schema'") as string;
            if (schema == "1")
                return new { Initialized = false };
            // Any marker value other than `1`, or any of the three tables already present without
            // a marker, gives 409; for example, one hand-made `match_events` table yields a count
            // of 1.
            if (schema != null || Convert.ToInt32(Scalar(check, null,
                        "SELECT count(*) FROM sqlite_master WHERE type='table' AND name IN('discovery_tasks','match_events','watch_subscriptions')")) != 0)
                throw Fault("intent_matching_schema_unknown",
                    "Existing dynamic tables require compatibility mapping; nothing was overwritten.", 409);
        }
        // Runs only after the schema checks, so an already initialized store returns early without
        // its backup argument being validated; a relative path such as `backup.db` gives 400.
        if (!Path.IsPathFullyQualified(backup))
            throw Fault("intent_matching_backup_required",
                "Use an absolute new backup destination.", 400);
        // Let the backup use SQLite's supported online API without this service
        // holding its database connection gate across that filesystem copy.
        store.Backup(backup);
        // A fresh connection is opened for the DDL, because the checking connection was disposed
        // before the backup ran.
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        // The partial unique indexes allow one idempotency key per owner, at most one active
        // subscription per owner and scope with no target, and at most one per owner, scope and
        // target. Each feed token hash is also unique. The triggers add a `changes` row for every
        // service touched by a site restriction insert, update or delete, matching by id for
        // service scope and by provider for provider scope. They also add one for every service of
        // a publisher whose `enabled` flag flips.
        Run(db, tx, """
            CREATE TABLE discovery_tasks(task_id TEXT PRIMARY KEY,owner_principal_id TEXT NOT NULL REFERENCES principals(principal_id),need_service_id TEXT NULL REFERENCES services(id),task_type TEXT NOT NULL,status TEXT NOT NULL,contract_version TEXT NOT NULL,goal_summary TEXT NOT NULL,criteria_json TEXT NOT NULL,execution_preference TEXT NOT NULL,sharing_mode TEXT NOT NULL,budget_json TEXT NULL,checkpoint_json TEXT NULL,version INTEGER NOT NULL DEFAULT 1,idempotency_key TEXT NULL,created_at TEXT NOT NULL,updated_at TEXT NOT NULL,expires_at TEXT NULL);
            CREATE UNIQUE INDEX discovery_tasks_owner_key ON discovery_tasks(owner_principal_id,idempotency_key) WHERE idempotency_key IS NOT NULL;
            CREATE INDEX discovery_tasks_owner_status ON discovery_tasks(owner_principal_id,status,updated_at);
            CREATE INDEX discovery_tasks_type_status ON discovery_tasks(task_type,status,expires_at);
            CREATE TABLE match_events(match_event_id TEXT PRIMARY KEY,need_service_id TEXT NOT NULL REFERENCES services(id),capability_service_id TEXT NOT NULL REFERENCES services(id),need_revision INTEGER NOT NULL,capability_revision INTEGER NOT NULL,match_rule_version TEXT NOT NULL,match_class TEXT NOT NULL,matched_at TEXT NOT NULL,status TEXT NOT NULL,version INTEGER NOT NULL DEFAULT 1,source_state_hash TEXT NOT NULL DEFAULT '');
            CREATE UNIQUE INDEX match_events_identity ON match_events(need_service_id,capability_service_id,need_revision,capability_revision,match_rule_version);
            CREATE INDEX match_events_need_status ON match_events(need_service_id,status,matched_at);
            CREATE INDEX match_events_capability ON match_events(capability_service_id,matched_at);
            CREATE TABLE watch_subscriptions(subscription_id TEXT PRIMARY KEY,owner_principal_id TEXT NOT NULL REFERENCES principals(principal_id),target_service_id TEXT NULL REFERENCES services(id),feed_scope TEXT NOT NULL,feed_token_hash TEXT NOT NULL,token_version INTEGER NOT NULL DEFAULT 1,cursor_json TEXT NULL,status TEXT NOT NULL,version INTEGER NOT NULL DEFAULT 1,created_at TEXT NOT NULL,updated_at TEXT NOT NULL,expires_at TEXT NULL,revoked_at TEXT NULL);
            CREATE INDEX watch_subscriptions_owner ON watch_subscriptions(owner_principal_id,feed_scope,status);
            CREATE INDEX watch_subscriptions_target ON watch_subscriptions(target_service_id,feed_scope,status);
            CREATE UNIQUE INDEX watch_subscriptions_active_null ON watch_subscriptions(owner_principal_id,feed_scope) WHERE status='active' AND target_service_id IS NULL;
            CREATE UNIQUE INDEX watch_subscriptions_active_target ON watch_subscriptions(owner_principal_id,feed_scope,target_service_id) WHERE status='active' AND target_service_id IS NOT NULL;
            CREATE UNIQUE INDEX watch_subscriptions_token ON watch_subscriptions(feed_token_hash);
            CREATE INDEX changes_intent_events ON changes(event,seq);
            CREATE TRIGGER intent_match_restriction_insert AFTER INSERT ON site_restrictions BEGIN
             INSERT INTO changes(service,version,status_version,event,at) SELECT id,version,status_version,'site_scope_changed',strftime('%Y-%m-%dT%H:%M:%fZ','now') FROM services WHERE (NEW.scope='service' AND id=NEW.subject) OR (NEW.scope='provider' AND provider=NEW.subject);
            END;
            CREATE TRIGGER intent_match_restriction_update AFTER UPDATE ON site_restrictions BEGIN
             INSERT INTO changes(service,version,status_version,event,at) SELECT id,version,status_version,'site_scope_changed',strftime('%Y-%m-%dT%H:%M:%fZ','now') FROM services WHERE (NEW.scope='service' AND id=NEW.subject) OR (NEW.scope='provider' AND provider=NEW.subject);
            END;
            CREATE TRIGGER intent_match_restriction_delete AFTER DELETE ON site_restrictions BEGIN
             INSERT INTO changes(service,version,status_version,event,at) SELECT id,version,status_version,'site_scope_changed',strftime('%Y-%m-%dT%H:%M:%fZ','now') FROM services WHERE (OLD.scope='service' AND id=OLD.subject) OR (OLD.scope='provider' AND provider=OLD.subject);
            END;
            CREATE TRIGGER intent_match_publisher_state AFTER UPDATE OF enabled ON publishers WHEN OLD.enabled!=NEW.enabled BEGIN
             INSERT INTO changes(service,version,status_version,event,at) SELECT id,version,status_version,'provider_scope_changed',strftime('%Y-%m-%dT%H:%M:%fZ','now') FROM services WHERE provider=NEW.id;
            END;
            INSERT INTO meta(k,v) VALUES('intent_matching_schema','1');
            """);
        // The tables and the `intent_matching_schema` marker become visible together; if the batch
        // fails first, the uncommitted transaction is discarded with it.
        tx.Commit();
        return new { Initialized = true, Backup = backup };
    }

    /// <summary>
    /// Runs inside the caller's transaction. It fails with 409 when
    /// `IntentReaderCompatibility.SupportsFloor` rejects the stored floor; otherwise it tries to
    /// record the v1 floor.
    /// </summary>
    internal static void EnsureIntentMatchFloor(SqliteConnection db, SqliteTransaction tx)
    {
        string? floor = Scalar(db, tx,
            "SELECT v FROM meta WHERE k='intent_reader_floor'") as string;
        // Never downgrade an unknown/stronger private floor.
        if (!IntentReaderCompatibility.SupportsFloor(floor))
            throw Fault("intent_reader_incompatible",
                "A different private reader is required.", 409);
        // `INSERT OR IGNORE` skips the row when it conflicts with a constraint on `meta`, so an
        // existing floor is not replaced.
        Run(db, tx,
            "INSERT OR IGNORE INTO meta(k,v) VALUES('intent_reader_floor','pelnoro.intent-privacy.v1')");
    }

    /// <summary>
    /// Returns true as soon as one owner account of the principal passes the L1 check, or the L2
    /// check for this principal when `l2` is set. A principal with no owner links returns false.
    /// </summary>
    internal bool MatchPrincipalActive(
        SqliteConnection db, SqliteTransaction tx, IntentAccountStore accounts,
        string principal, bool l2 = false)
    {
        // Owner ids are collected first so the reader is disposed before the account checks run
        // further commands on the same connection.
        List<string> owners = [];
        using (var links = Store.Cmd(db, "SELECT account_id FROM account_principals WHERE principal_id=$p AND role='owner'",
            ("$p", principal)))
        {
            links.Transaction = tx;
            using var reader = links.ExecuteReader();
            while (reader.Read()) owners.Add(reader.GetString(0));
        }
        foreach (string owner in owners)
        {
            try
            {
                if (l2) accounts.RequireL2(db, tx, owner, principal);
                else accounts.RequireL1(db, tx, owner);
                return true;
            }
            catch (ApiFault containment) when (
                containment.Status is 403 or 404) { }
        }
        return false;
    }

    /// <summary>
    /// Decides which of the actor's principals a feed subscription belongs to, taken from an
    /// explicit reference, from the target card's owner, or from the actor's only principal. It
    /// then checks that the scope and target fit each other.
    /// </summary>
    internal string MatchFeedPrincipal(
        SqliteConnection db, SqliteTransaction tx, IntentAccountStore accounts,
        string actor, string? target, string scope, string? principalRef = null)
    {
        accounts.RequireStore(store);
        IntentOwnerAccountView owner = accounts.RequireL1(db, tx, actor);
        // Any scope outside the three literal values gives 400 before the target is looked up.
        if (scope is not "all" and not "match_events" and not "mailbox_proposals")
            throw Fault("feed_scope_invalid",
                "Select an explicit supported feed scope.", 400);
        string? principal = principalRef;
        string? targetKind = null, targetBody = null;
        bool targetPublic = false;
        if (target != null)
        {
            string? targetPrincipal = null;
            // The third column is 1 only for a public, published, non-withdrawn capability whose
            // provider is not disabled and which has no service or provider site restriction. A
            // card without an owner row or a `public_capabilities` row yields no result.
            using (var card = Store.Cmd(db, """
                SELECT o.principal_id,s.card_type,
                (s.visibility='public' AND s.status='published' AND s.card_type='capability' AND s.withdrawn=0 AND
                 NOT EXISTS(SELECT 1 FROM publishers b WHERE b.id=s.provider AND b.enabled=0) AND
                 NOT EXISTS(SELECT 1 FROM site_restrictions b WHERE (b.scope='service' AND b.subject=s.id)
                  OR (b.scope='provider' AND b.subject=s.provider))),p.body_json
                FROM intent_card_owners o JOIN services s ON s.id=o.service_id
                JOIN public_capabilities p ON p.service_id=s.id WHERE s.id=$id
                """, ("$id", target)))
            {
                card.Transaction = tx;
                using var reader = card.ExecuteReader();
                if (reader.Read())
                {
                    targetPrincipal = reader.GetString(0);
                    targetKind = reader.GetString(1);
                    targetPublic = reader.GetBoolean(2);
                    targetBody = reader.GetString(3);
                }
            }
            // For a capability, the public flag and body are replaced by the mailbox card. The
            // target counts as public only when a mailbox exists and belongs to the same principal
            // as the card owner, and the body is reduced to its `inquiry_policy`.
            if (targetKind == "capability")
            {
                var mailbox = ReadMailboxCard(db, tx, target);
                targetPublic = mailbox != null && mailbox.Principal == targetPrincipal;
                targetBody = targetPublic ? Encode(new { intent_card = new { inquiry_policy = mailbox!.Policy } }) : null;
            }
            CatalogStore.MailboxCard? proposalCard = null;
            // When the card has no owner row, a mailbox card alone can supply the principal and is
            // treated as a public capability.
            if (targetPrincipal == null)
            {
                proposalCard = ReadMailboxCard(db, tx, target);
                if (proposalCard != null)
                {
                    targetPrincipal = proposalCard.Principal;
                    targetKind = "capability";
                    targetPublic = true;
                    targetBody = Encode(new { intent_card = new { inquiry_policy = proposalCard.Policy } });
                }
            }
            // A target owned by a principal other than the one named in `principalRef` gives the
            // same 404 as an unknown target.
            if (targetPrincipal == null || (principal != null && principal != targetPrincipal))
                throw Fault("not_found",
                    "The feed target is unavailable.", 404);
            principal = targetPrincipal;
        }
        // Owners with several principals must name one private local namespace.
        principal ??= owner.Principals.Length == 1 ? owner.Principals[0].PrincipalId : null;
        // The resolved principal must belong to the actor, so a target owned by another account
        // also ends in 404.
        if (principal == null || !owner.Principals.Any(
                p => p.PrincipalId == principal))
            throw Fault("not_found",
                "Select an owned principal or target.", 404);
        // Match feeds accept no target or a need target; a capability target gives 400.
        if (scope == "match_events" && targetKind is not (null or "need"))
            throw Fault("feed_target_invalid",
                "Match feeds bind needs or the principal scope.", 400);
        // The mailbox-policy check applies to every capability target, whatever the scope. It also
        // applies to `mailbox_proposals` when `ProposalSchema` returns false. Requests without a
        // target pass.
        if ((scope == "mailbox_proposals" && !ProposalSchema(db, tx)) || targetKind == "capability")
        {
            // Because of short-circuiting, `Parse` runs only for a public capability, whose body
            // was set just above. The policy must be `manual_mailbox` or `agent_auto`.
            if (target != null && (targetKind != "capability" || !targetPublic ||
                 System.Text.Json.Nodes.JsonNode.Parse(targetBody!)?["intent_card"]?["inquiry_policy"]?.GetValue<string>()
                 is not ("manual_mailbox" or "agent_auto")))
                throw Fault("feed_target_invalid",
                    "A supplier target needs an explicitly enabled public mailbox policy; manual_mailbox requires no endpoint.", 400);
        }
        return principal;
    }

    /// <summary>
    /// Serializes the checkpoint with `Encode`; `StartIntentWatch` stores the result in
    /// `checkpoint_json`.
    /// </summary>
    private static string EncodeWatchCheckpoint(
        SqliteConnection db, SqliteTransaction tx, WatchCheckpoint point) => Encode(point);

    /// <summary>
    /// Builds the client view from the stored JSON. The need version comes from the criteria, and
    /// the condition count is `All` plus `Any`: for example 2 plus 3 gives 5. The progress fields
    /// come from the decoded checkpoint.
    /// </summary>
    private static IntentWatchView WatchView(
        string id, string need, string status, int version, string criteria,
        string checkpoint, bool testOnly)
    {
        var parsedCriteria = Decode<WatchCriteria>(criteria);
        var parsedCheckpoint = Decode<WatchCheckpoint>(checkpoint);
        return new(id, need, parsedCriteria.NeedRef.Version, status, version,
            parsedCriteria.All.Length + parsedCriteria.Any.Length,
            parsedCheckpoint.InitialComplete, parsedCheckpoint.AfterSequence,
            parsedCheckpoint.LastProcessedAt, parsedCheckpoint.Reason,
            testOnly);
    }

    /// <summary>
    /// The need id goes into `service`, the need revision into `version` and the match version into
    /// `status_version`. For example, event id `m1` is journaled as `intent_match:m1`.
    /// </summary>
    private static void JournalMatch(
        SqliteConnection db, SqliteTransaction tx, string eventId, string need,
        int needRevision, int version, string at)
        // A generic changes.service value lets every v1 reader poll and sync
        // without learning that the row concerns a match or its ordinary need.
        => Run(db, tx,
               "INSERT INTO changes(service,version,status_version,event,at) VALUES($need,$r,$v,$event,$at)",
               ("$need", need), ("$r", needRevision), ("$v", version),
               ("$event", "intent_match:" + eventId), ("$at", at));

    /// <summary>
    /// Validates the request, then in one write transaction resolves the owner, checks the need and
    /// replays an earlier watch with the same key. If there is none, it records the reader floor
    /// and inserts a new `long_watch` task that starts after the current end of the change journal.
    /// </summary>
    public IntentWatchView StartIntentWatch(
        IntentAccountStore accounts, string actor, IntentWatchStart input)
    {
        if (input.IdempotencyKey == null || input.NeedRef == null)
            throw Fault("watch_invalid",
                "A stable key and exact owned need are required.", 400);
        if (!input.ConfirmStructuredCriteria)
            throw Fault("watch_confirmation_required",
                "Explicitly start matching this saved version's structured conditions; saving a card alone does not start a watch.", 400);
        // Only the idempotency key and need reference go into the snapshot; the other request
        // fields stay null.
        var snapshot = new CandidateSnapshotRequest(
            input.IdempotencyKey, input.NeedRef, null, null, null, null);
        // Reapply the bounded private-query validation. A matching, visibility
        // and withdrawal check plus the current need revision are proved below
        // inside this write transaction.
        ValidateCandidates(snapshot);
        accounts.RequireStore(store);
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        // `Item1` is the owner principal used for the key lookup and the insert; `Item2` and
        // `Item3` become the stored criteria.
        var owner = CandidateOwnerQuery(db, tx, accounts, actor, snapshot);
        // Because the need is checked before the replay lookup, retrying a key after the need has
        // changed gives 409 rather than the stored watch.
        RequireWatchNeed(db, tx, input.NeedRef);
        using (var existing = Store.Cmd(db, """
            SELECT task_id,need_service_id,status,version,criteria_json,
                   checkpoint_json,task_type
            FROM discovery_tasks WHERE owner_principal_id=$p AND idempotency_key=$key
            """, ("$p", owner.Item1), ("$key", input.IdempotencyKey)))
        {
            existing.Transaction = tx;
            using var reader = existing.ExecuteReader();
            // Same key, same task type and same need returns the stored watch unchanged without a
            // second insert; a different type or need gives 409.
            if (reader.Read())
            {
                if (reader.GetString(6) != "long_watch")
                    throw Fault("watch_request_conflict",
                        "This key already identifies a different task type.", 409);
                var criteria = Decode<WatchCriteria>(reader.GetString(4));
                if (criteria.NeedRef != input.NeedRef)
                    throw Fault("watch_request_conflict",
                        "This key already identifies another watch.", 409);
                return WatchView(
                    reader.GetString(0), reader.GetString(1), reader.GetString(2),
                    reader.GetInt32(3), reader.GetString(4), reader.GetString(5),
                    accounts.TestOnly);
            }
        }
        EnsureIntentMatchFloor(db, tx);
        string id = Id("watch-"), at = DateTimeOffset.UtcNow.ToString("O");
        // The `Scope` of each `Item2` condition is cleared before it is stored.
        string criteriaJson = Encode(new WatchCriteria(
            input.NeedRef, owner.Item2.Select(
            c => c with { Scope = null }).ToArray(), owner.Item3));
        // The new checkpoint records the highest `seq` already in `changes`, or 0 on an empty
        // journal; with rows up to seq 120, the watch starts from 120.
        long floor = Convert.ToInt64(Scalar(db, tx,
            "SELECT COALESCE(max(seq),0) FROM changes"));
        var point = new WatchCheckpoint(floor, null, false, null, null, null, null);
        string checkpoint = EncodeWatchCheckpoint(db, tx, point);
        // New watches always start at version 1 with status `waiting_for_match`. The unique
        // `owner,idempotency_key` index rejects a concurrent insert that reuses the key.
        Run(db, tx, """
            INSERT INTO discovery_tasks(
              task_id,owner_principal_id,need_service_id,task_type,status,contract_version,
              goal_summary,criteria_json,execution_preference,sharing_mode,budget_json,
              checkpoint_json,version,idempotency_key,created_at,updated_at,expires_at)
            VALUES(
              $id,$p,$need,'long_watch','waiting_for_match',$contract,
              'Confirmed structured need',$criteria,'programmatic','private_only',NULL,
              $checkpoint,1,$key,$at,$at,NULL)
            """, ("$id", id), ("$p", owner.Item1), ("$need", input.NeedRef.CardId),
            ("$contract", "pelnoro.intent-match.v2"), ("$criteria", criteriaJson),
            ("$checkpoint", checkpoint), ("$key", input.IdempotencyKey), ("$at", at));
        tx.Commit();
        // The view is built from the same JSON strings that were just stored, so it matches what a
        // later listing returns.
        return WatchView(
            id, input.NeedRef.CardId, "waiting_for_match", 1, criteriaJson, checkpoint,
            accounts.TestOnly);
    }

    /// <summary>
    /// The need must exist as a `need` card with a `public_capabilities` row. Its version must
    /// equal the requested one, and it must not be withdrawn, paused, archived or expired. For
    /// example, a request for version 4 while 5 is stored gives 409.
    /// </summary>
    private static void RequireWatchNeed(SqliteConnection db, SqliteTransaction tx, CandidateNeedRef n)
    {
        using var load = Store.Cmd(db, """
            SELECT s.version,s.status,s.withdrawn,json_extract(p.body_json,'$.intent_card.expires_at')
            FROM services s JOIN public_capabilities p ON p.service_id=s.id
            WHERE s.id=$id AND s.card_type='need'
            """, ("$id", n.CardId));
        load.Transaction = tx;
        using var reader = load.ExecuteReader();
        if (!reader.Read() || reader.GetInt32(0) != n.Version ||
            reader.GetBoolean(2) || reader.GetString(1) is "paused" or "archived" or "expired") throw Fault(
                "watch_need_changed",
                "Read and explicitly select the current active need version; paused or expired needs are not watched.",
                409);
        // An expiry equal to or earlier than now is rejected; a missing `expires_at` means the
        // need never expires here.
        if (!reader.IsDBNull(3) && DateTimeOffset.Parse(reader.GetString(3)) <= DateTimeOffset.UtcNow)
            throw Fault(
                "watch_need_changed",
                "Read and explicitly select the current active need version; paused or expired needs are not watched.",
                409);
    }

    /// <summary>
    /// Uses a deferred, read-only transaction. It lists every `long_watch` task whose owning
    /// principal is linked to the actor's account with role `owner`.
    /// </summary>
    public IntentWatchView[] ListIntentWatches(IntentAccountStore accounts, string actor)
    {
        accounts.RequireStore(store);
        using var db = store.Open();
        using var tx = db.BeginTransaction(deferred: true);
        // The actor's account is checked before any task rows are read.
        accounts.OwnerAccount(db, tx, actor);
        List<IntentWatchView> watches = [];
        // Sorting by `created_at` and then `task_id` keeps a stable order when two watches share a
        // timestamp.
        using var load = Store.Cmd(db, """
            SELECT t.task_id,t.need_service_id,t.status,t.version,t.criteria_json,t.checkpoint_json
            FROM discovery_tasks t WHERE t.task_type='long_watch'
            AND EXISTS(SELECT 1 FROM account_principals a WHERE a.principal_id=t.owner_principal_id
            AND a.account_id=$a AND a.role='owner') ORDER BY t.created_at,t.task_id
            """, ("$a", actor));
        load.Transaction = tx;
        using var reader = load.ExecuteReader();
        while (reader.Read())
            watches.Add(WatchView(
                reader.GetString(0), reader.GetString(1), reader.GetString(2),
                reader.GetInt32(3), reader.GetString(4), reader.GetString(5),
                accounts.TestOnly));
        return watches.ToArray();
    }

    /// <summary>
    /// Maps the action to a status, then in one transaction loads the watch, checks ownership,
    /// version and terminal state, and rechecks the need on resume. It writes the change with a
    /// version-guarded update and returns the updated view.
    /// </summary>
    public IntentWatchView ChangeIntentWatch(
        IntentAccountStore accounts, string actor, IntentWatchChange input)
    {
        // Zero or a negative version gives 400 before the database is opened.
        if (input.ExpectedVersion < 1)
            throw Fault("watch_version_required", "A positive expected_version is required.", 400);
        // No check against the current status is made besides the terminal one, so pausing an
        // already paused watch still succeeds and bumps the version.
        string status = input.Action switch
        {
            "pause" => "paused",
            "resume" => "waiting_for_match",
            "cancel" => "cancelled",
            "archive" => "archived",
            _ => throw Fault("watch_action_invalid",
                "Select pause, resume, cancel or archive.", 400)
        };
        accounts.RequireStore(store);
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        var owner = accounts.RequireL1(db, tx, actor);
        using var load = Store.Cmd(db,
            "SELECT need_service_id,owner_principal_id,status,version,criteria_json,checkpoint_json FROM discovery_tasks WHERE task_id=$id AND task_type='long_watch'", ("$id", input.TaskId));
        load.Transaction = tx;
        string need, owned, current, criteria, checkpoint;
        int version;
        using (var reader = load.ExecuteReader())
        {
            // Another owner's watch gives the same 404 as a missing one.
            if (!reader.Read() || !owner.Principals.Any(
                p => p.PrincipalId == reader.GetString(1)))
                throw Fault("not_found",
                    "The watch is unavailable.", 404);
            need = reader.GetString(0); owned = reader.GetString(1);
            current = reader.GetString(2); version = reader.GetInt32(3);
            criteria = reader.GetString(4); checkpoint = reader.GetString(5);
        }
        // The fault carries the stored version so the client can read it and retry.
        if (version != input.ExpectedVersion)
            throw new ApiFault(409, "version_conflict",
                "Read the watch before changing it.",
                currentVersion: version);
        // Paused watches can be resumed, but cancelled or archived ones cannot be changed again.
        if (current is "cancelled" or "archived")
            throw Fault("watch_terminal",
                "Create a new explicitly confirmed watch instead of reviving a terminal task.", 409);
        // Only resume rechecks the need, so a watch whose need has since changed or expired cannot
        // restart; pause, cancel and archive do not check it.
        if (input.Action == "resume")
            RequireWatchNeed(db, tx, Decode<WatchCriteria>(criteria).NeedRef);
        // `RETURNING` yields the new version, for example 4 after 3. If no row matches,
        // `Convert.ToInt32` of a null result is 0 and the check below gives 409.
        int changed = Convert.ToInt32(Scalar(db, tx,
            "UPDATE discovery_tasks SET status=$status,version=version+1,updated_at=$at WHERE task_id=$id AND version=$v RETURNING version",
            ("$status", status), ("$at", DateTimeOffset.UtcNow.ToString("O")),
            ("$id", input.TaskId), ("$v", version)));
        if (changed != version + 1)
            throw Fault("version_conflict", "The watch changed.", 409);
        tx.Commit();
        // The checkpoint is returned unchanged because status changes do not touch it.
        return WatchView(input.TaskId, need, status, changed, criteria, checkpoint, accounts.TestOnly);
    }

    /// <summary>
    /// Holds `matchPumpGate` for the whole of `PumpIntentMatchesIn`, so a second caller in this
    /// process waits; by default each run works on a batch of 32.
    /// </summary>
    public int PumpIntentMatches(
        IntentAccountStore accounts, int batchSize = 32)
    {
        // Serialize concurrent pump runs at the store boundary before either
        // reads or checkpoints a batch.
        lock (matchPumpGate) return PumpIntentMatchesIn(accounts, batchSize);
    }
}
