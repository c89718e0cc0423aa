/*
 * Keeps per-owner research tasks and their ordered trace records in SQLite, using the
 * discovery_tasks table plus two tables that InitializeIntentResearch creates once. That
 * initialization needs the intent matching schema marker, and it takes a backup before creating
 * anything; the other methods expect its tables to exist. Each public method opens its own
 * connection and transaction, then loads the task through OwnResearch, which only finds tasks
 * whose principal the actor holds with the owner role. Writes finish in ResearchCAS, which bumps
 * the task version so that a caller holding a stale version fails. Start idempotency keys,
 * per-item client keys and batch hashes let a repeated request return the stored state instead of
 * writing again.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace DaldeLio;

public sealed partial class CatalogStore
{
    /// <summary>
    /// Returns ok=false with no change when the marker is already "1". It refuses when the marker
    /// has any other value, when either table exists without a marker, or when the intent matching
    /// marker is not "1".
    /// </summary>
    public object InitializeIntentResearch(string backup)
    {
        using (var db = store.Open())
        {
            var schema = Scalar(db, null, "SELECT v FROM meta WHERE k='intent_research_schema'") as string;
            if (schema == "1") return new { ok = false };
            if (schema is not null || Convert.ToInt32(Scalar(db, null, "SELECT count(*) FROM sqlite_master WHERE type='table' AND name IN('discovery_trace_items','research_recipes')")) != 0)
                throw Fault("research_schema_unknown", "Existing research structures need compatibility mapping; nothing was overwritten.", 409);
            if (Scalar(db, null, "SELECT v FROM meta WHERE k='intent_matching_schema'") as string != "1")
                throw Fault("research_dependency_missing", "Initialize the existing private task domain first.", 409);
        }

        // A relative destination such as "backups/x.db" is rejected with 400 before any backup is
        // attempted.
        if (!Path.IsPathFullyQualified(backup)) throw Fault("research_backup_required", "Use a new absolute consistent backup destination.", 400);
        store.Backup(backup);
        using var db2 = store.Open();
        // Passing false starts an immediate transaction. All tables, indexes and the marker row
        // are written in it, so a failing statement leaves neither tables nor marker once the
        // uncommitted transaction is disposed.
        using var tx = db2.BeginTransaction(false);
        // The unique index on task_id plus the JSON client_key lets each client key appear once
        // per task. The research_recipes_request index does the same for request_key per owner.
        // Rows whose JSON lacks the key index as NULL, which SQLite treats as distinct in a unique
        // index.
        Run(db2, tx, "CREATE TABLE discovery_trace_items(trace_item_id TEXT PRIMARY KEY,task_id TEXT NOT NULL REFERENCES discovery_tasks(task_id),sequence INTEGER NOT NULL,actor_type TEXT NOT NULL,action_type TEXT NOT NULL,source_url TEXT NULL,source_host TEXT NULL,parent_trace_item_id TEXT NULL REFERENCES discovery_trace_items(trace_item_id),service_id TEXT NULL REFERENCES services(id),evidence_ref TEXT NULL,visibility TEXT NOT NULL,sharing_mode TEXT NOT NULL,result_status TEXT NULL,metadata_json TEXT NULL,created_at TEXT NOT NULL);\r\n" +
            "CREATE UNIQUE INDEX discovery_trace_task_sequence ON discovery_trace_items(task_id,sequence);\r\n" +
            "CREATE UNIQUE INDEX discovery_trace_client_key ON discovery_trace_items(task_id,json_extract(metadata_json,'$.client_key'));\r\n" +
            "CREATE INDEX discovery_trace_host ON discovery_trace_items(source_host,created_at);\r\n" +
            "CREATE INDEX discovery_trace_service ON discovery_trace_items(service_id,created_at);\r\n" +
            "CREATE INDEX discovery_trace_visibility ON discovery_trace_items(visibility,created_at);\r\n" +
            "CREATE TABLE research_recipes(recipe_id TEXT NOT NULL,version INTEGER NOT NULL,owner_principal_id TEXT NOT NULL REFERENCES principals(principal_id),source_task_id TEXT NULL REFERENCES discovery_tasks(task_id),visibility TEXT NOT NULL,status TEXT NOT NULL,problem_schema_json TEXT NOT NULL,steps_json TEXT NOT NULL,tool_versions_json TEXT NULL,evidence_refs_json TEXT NULL,verification_json TEXT NULL,sharing_policy TEXT NOT NULL,created_at TEXT NOT NULL,updated_at TEXT NOT NULL,PRIMARY KEY(recipe_id,version));\r\n" +
            "CREATE INDEX research_recipes_owner_status ON research_recipes(owner_principal_id,status,updated_at);\r\n" +
            "CREATE INDEX research_recipes_visibility_status ON research_recipes(visibility,status,updated_at);\r\n" +
            "CREATE UNIQUE INDEX research_recipes_request ON research_recipes(owner_principal_id,json_extract(verification_json,'$.request_key'));\r\n" +
            "INSERT INTO meta(k,v) VALUES('intent_research_schema','1');");
        tx.Commit();
        return new { ok = true, backup };
    }

    /// <summary>
    /// Gives a 64-character lowercase hex SHA-256 of the UTF-8 text. It is used as a fingerprint to
    /// tell whether two encoded requests or batches are identical.
    /// </summary>
    private static string ResearchHash(string value) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Column positions must follow the order of ResearchColumns. Index 2 is the criteria JSON, of
    /// which only NeedRef is kept; 7 is the budget, 8 the optional checkpoint and 11 the optional
    /// expiry. The final text is a fixed note attached to every view.
    /// </summary>
    private static ResearchTaskView ResearchView(SqliteDataReader r, bool test) => new(r.GetString(0), r.GetString(1), Decode<ResearchCriteria>(r.GetString(2)).NeedRef, r.GetString(3), r.GetInt32(4), r.GetString(5), r.GetString(6), Decode<ResearchBudget>(r.GetString(7)), r.IsDBNull(8) ? null : Decode<ResearchCheckpoint>(r.GetString(8)), r.GetString(9), r.GetString(10), r.IsDBNull(11) ? null : r.GetString(11), test, "No site executor; resume hands the saved contract to the owner's AI");

    /// <summary>
    /// A missing id and a task the actor does not own both give the same 404. With write=true it
    /// calls RequireL1 instead of OwnerAccount, and it also rejects expired tasks.
    /// </summary>
    private ResearchTaskView OwnResearch(SqliteConnection db, SqliteTransaction tx, IntentAccountStore accounts, string actor, string id, bool write = false)
    {
        accounts.RequireStore(store);
        if (write) accounts.RequireL1(db, tx, actor);
        else accounts.OwnerAccount(db, tx, actor);
        using var cmd = Store.Cmd(db, $"SELECT {ResearchColumns} FROM discovery_tasks WHERE task_id=$id AND task_type='discovery' AND EXISTS(SELECT 1 FROM account_principals a WHERE a.principal_id=owner_principal_id AND a.account_id=$actor AND a.role='owner')", ("$id", id), ("$actor", actor));
        cmd.Transaction = tx;
        using var r = cmd.ExecuteReader();
        if (!r.Read()) throw Fault("not_found", "This private research task is unavailable.", 404);
        var task = ResearchView(r, accounts.TestOnly);
        // Expiry is enforced only on writes, so a task whose expires_at lies one second in the
        // past gives 410 on append or change but is still readable.
        if (write && task.ExpiresAt is not null && DateTimeOffset.Parse(task.ExpiresAt) <= DateTimeOffset.UtcNow)
            throw Fault("research_expired", "This contract has expired; it will not execute.", 410);
        return task;
    }

    private static void ResearchWritable(ResearchTaskView t)
    {
        // Only AppendIntentResearch calls this check. Tasks in active, checkpoint_saved, partial
        // or blocked accept new trace batches.
        if (t.Status is "cancelled" or "archived" or "completed" or "paused") throw Fault("research_not_active", "Read the current task and explicitly resume if allowed; no result was appended.", 409);
    }

    private static void ResearchCAS(SqliteConnection db, SqliteTransaction tx, ResearchTaskView t, int expected, string status, ResearchCheckpoint? checkpoint)
    {
        // Tasks start at version 1, so an expected version below 1 can never match. The same
        // version is repeated in the UPDATE's WHERE clause, so a row changed in between updates
        // zero rows and fails. For example, expected 3 stores version 4.
        if (expected < 1 || t.Version != expected) throw Fault("research_version_conflict", "Read the current task before reconciling this change.", 409);
        using var cmd = Store.Cmd(db, "UPDATE discovery_tasks SET status=$s,checkpoint_json=$c,updated_at=$at,version=version+1 WHERE task_id=$id AND task_type='discovery' AND version=$v", ("$s", status), ("$c", checkpoint is null ? null : Encode(checkpoint)), ("$at", DateTimeOffset.UtcNow.ToString("O")), ("$id", t.TaskId), ("$v", expected));
        cmd.Transaction = tx;
        if (cmd.ExecuteNonQuery() != 1) throw Fault("research_version_conflict", "The task version changed.", 409);
    }

    private static void ResearchCheckpointRef(SqliteConnection db, SqliteTransaction tx, string task, ResearchCheckpoint? checkpoint)
    {
        // A null checkpoint, or one without LastTraceItemId, passes. Otherwise the id must name
        // exactly one trace item of this same task.
        var last = checkpoint?.LastTraceItemId;
        if (last is not null && Convert.ToInt32(Scalar(db, tx, "SELECT count(*) FROM discovery_trace_items WHERE task_id=$task AND trace_item_id=$id", ("$task", task), ("$id", last))) != 1) throw Fault("research_checkpoint_invalid", "A checkpoint can only reference a trace in this task.", 400);
    }

    public ResearchTaskView StartIntentResearch(IntentAccountStore accounts, string actor, ResearchStart input)
    {
        IntentResearchContract.Validate(input);
        accounts.RequireStore(store);
        using var db = store.Open();
        // An immediate transaction holds the write lock from the start, so no other writer can
        // insert the same idempotency key between the duplicate check and the insert.
        using var tx = db.BeginTransaction(false);
        var owner = accounts.RequireL1(db, tx, actor);
        string principal;
        if (input.NeedRef is not null)
        {
            // With a need reference, the principal comes from the candidate owner query, and an
            // explicit PrincipalRef must equal it.
            var snapshot = CandidateOwnerQuery(db, tx, accounts, actor, new CandidateSnapshotRequest(input.IdempotencyKey, input.NeedRef, null, null, null, null));
            RequireWatchNeed(db, tx, input.NeedRef);
            principal = snapshot.Item1;
            if (input.PrincipalRef is not null && input.PrincipalRef != principal) throw Fault("not_found", "The selected principal is unavailable.", 404);
        }
        else
        {
            // Without a need reference, PrincipalRef is used, or else the only principal when the
            // owner has exactly one. The chosen value must be one of the owner's principals.
            principal = input.PrincipalRef ?? (owner.Principals.Length == 1 ? owner.Principals[0].PrincipalId : "");
            if (!owner.Principals.Any(p => p.PrincipalId == principal)) throw Fault("not_found", "Select an owned principal.", 404);
        }
        // The hash of the whole encoded input is stored in the criteria, so a later request with
        // the same key can be compared as a whole.
        var hash = ResearchHash(Encode(input));
        using (var dup = Store.Cmd(db, "SELECT task_id,task_type,criteria_json FROM discovery_tasks WHERE owner_principal_id=$p AND idempotency_key=$key", ("$p", principal), ("$key", input.IdempotencyKey)))
        {
            dup.Transaction = tx;
            using var r = dup.ExecuteReader();
            if (r.Read())
            {
                // A reused key with a different task type or a different input hash is a 409. An
                // identical request returns the existing task unchanged.
                if (r.GetString(1) != "discovery" || Decode<ResearchCriteria>(r.GetString(2)).CreateHash != hash) throw Fault("research_request_conflict", "This key already identifies a different contract.", 409);
                var first = r.GetString(0);
                r.Close();
                return OwnResearch(db, tx, accounts, actor, first);
            }
        }
        EnsureIntentMatchFloor(db, tx);
        var id = Id("research-");
        var now = DateTimeOffset.UtcNow.ToString("O");
        // New tasks start at version 1 in checkpoint_saved, with no checkpoint and no expiry.
        Run(db, tx, "INSERT INTO discovery_tasks(task_id,owner_principal_id,need_service_id,task_type,status,contract_version,goal_summary,criteria_json,execution_preference,sharing_mode,budget_json,checkpoint_json,version,idempotency_key,created_at,updated_at,expires_at) VALUES($id,$p,$need,'discovery','checkpoint_saved',$contract,$goal,$criteria,'user_ai_first',$sharing,$budget,NULL,1,$key,$at,$at,NULL)", ("$id", id), ("$p", principal), ("$need", input.NeedRef?.CardId), ("$contract", "pelnoro.research.v1"), ("$goal", input.GoalSummary), ("$criteria", Encode(new ResearchCriteria(input.NeedRef, hash))), ("$sharing", input.SharingMode), ("$budget", Encode(input.Budget)), ("$key", input.IdempotencyKey), ("$at", now));
        // The view is read back from the stored row inside the transaction, before the commit.
        var task = OwnResearch(db, tx, accounts, actor, id);
        tx.Commit();
        return task;
    }

    public ResearchTaskView[] ListIntentResearch(IntentAccountStore accounts, string actor)
    {
        accounts.RequireStore(store);
        using var db = store.Open();
        using var tx = db.BeginTransaction(true);
        accounts.OwnerAccount(db, tx, actor);
        // Ties in created_at are ordered by task_id, so the listing order is stable. All owned
        // tasks are returned, with no paging.
        using var cmd = Store.Cmd(db, $"SELECT {ResearchColumns} FROM discovery_tasks WHERE task_type='discovery' AND EXISTS(SELECT 1 FROM account_principals a WHERE a.principal_id=owner_principal_id AND a.account_id=$a AND a.role='owner') ORDER BY created_at,task_id", ("$a", actor));
        cmd.Transaction = tx;
        using var r = cmd.ExecuteReader();
        var result = new List<ResearchTaskView>();
        while (r.Read()) result.Add(ResearchView(r, accounts.TestOnly));
        return result.ToArray();
    }

    public ResearchTaskView ChangeIntentResearch(IntentAccountStore accounts, string actor, ResearchChange input)
    {
        IntentResearchContract.Validate(input);
        using var db = store.Open();
        using var tx = db.BeginTransaction(false);
        var task = OwnResearch(db, tx, accounts, actor, input.TaskId, true);
        // Cancelled or archived tasks accept only archive. Other actions are refused before the
        // action name is even validated.
        if (task.Status is "cancelled" or "archived" && input.Action != "archive") throw Fault("research_terminal", "Create a new contract for another research task.", 409);
        var status = input.Action switch
        {
            "checkpoint" => task.Status == "paused" ? "paused" : "checkpoint_saved",
            "resume" => "active",
            "pause" => "paused",
            "cancel" => "cancelled",
            "archive" => "archived",
            "complete" => "completed",
            "partial" => "partial",
            "blocked" => "blocked",
            _ => throw Fault("research_action_invalid", "Use a documented research action.", 400)
        };
        // Completing needs a conclusion, either in this request's checkpoint or in the one already
        // stored.
        if (input.Action == "complete" && input.Checkpoint is null && task.Checkpoint is null) throw Fault("research_conclusion_required", "Record the actual conclusion or unresolved reason in a checkpoint before completing.", 400);
        // A completed task may only be archived or resumed to active.
        if (task.Status == "completed" && status is not ("archived" or "active")) throw Fault("research_terminal", "Explicit resume or archive is required for a completed task.", 409);
        ResearchCheckpointRef(db, tx, task.TaskId, input.Checkpoint);
        // A new checkpoint replaces the stored one, and without one the stored checkpoint is kept.
        // For example, pausing at expected version 2 stores paused at version 3.
        ResearchCAS(db, tx, task, input.ExpectedVersion, status, input.Checkpoint ?? task.Checkpoint);
        var updated = OwnResearch(db, tx, accounts, actor, task.TaskId);
        tx.Commit();
        return updated;
    }

    public ResearchTaskView AppendIntentResearch(IntentAccountStore accounts, string actor, ResearchAppend input)
    {
        IntentResearchContract.Validate(input);
        using var db = store.Open();
        using var tx = db.BeginTransaction(false);
        var task = OwnResearch(db, tx, accounts, actor, input.TaskId, true);
        // The hash covers every item and the checkpoint, and it is copied into each inserted
        // item's metadata. That lets a retry of the same batch be recognised item by item.
        var batchHash = ResearchHash(Encode(new { items = input.Items, checkpoint = input.Checkpoint }));
        var replayed = 0;
        foreach (var item in input.Items)
        {
            // Each client key that already exists in the task must carry this batch's hash. A key
            // reused by another batch is a 409.
            var metadata = Scalar(db, tx, "SELECT metadata_json FROM discovery_trace_items WHERE task_id=$t AND json_extract(metadata_json,'$.client_key')=$key", ("$t", task.TaskId), ("$key", item.ClientKey)) as string;
            if (metadata is null) continue;
            if (Decode<ResearchMetadata>(metadata).BatchHash != batchHash) throw Fault("research_trace_conflict", "A trace client key already identifies another batch.", 409);
            replayed++;
        }
        // A full replay returns the current task without writing. This runs before the status and
        // version checks, so a retry still succeeds after the task was paused or its version
        // advanced. An empty Items array also takes this path.
        if (replayed == input.Items.Length) return task;
        // Some keys known and others new means a changed batch; it is refused rather than partly
        // appended.
        if (replayed != 0) throw Fault("research_trace_conflict", "A trace batch is only replayed as an identical whole.", 409);
        ResearchWritable(task);
        if (task.Version != input.ExpectedVersion) throw Fault("research_version_conflict", "Read this task before appending another batch.", 409);
        var count = Convert.ToInt64(Scalar(db, tx, "SELECT count(*) FROM discovery_trace_items WHERE task_id=$t", ("$t", task.TaskId)));
        var reads = Convert.ToInt64(Scalar(db, tx, "SELECT count(*) FROM discovery_trace_items WHERE task_id=$t AND action_type='source_read_reported'", ("$t", task.TaskId)));
        // Budgets count stored plus new items. For example, 8 stored, MaxTraceItems 10 and a batch
        // of 3 gives 11 > 10, and nothing is saved.
        if (count + input.Items.Length > task.Budget.MaxTraceItems || reads + input.Items.Count(i => i.ActionType == "source_read_reported") > task.Budget.MaxReportedReads) throw Fault("research_budget_exhausted", "The declared trace/read budget is exhausted; no partial batch was saved.", 409);
        // Sequences continue from the task's current maximum, or from 0 when the task is empty, so
        // the first item gets 1.
        var sequence = Convert.ToInt64(Scalar(db, tx, "SELECT COALESCE(max(sequence),0) FROM discovery_trace_items WHERE task_id=$t", ("$t", task.TaskId)));
        string? lastId = null;
        foreach (var item in input.Items)
        {
            var depth = 0;
            if (item.ParentTraceItemId is not null)
            {
                // A parent must be an existing item of this task. The child's depth is the
                // parent's depth plus one, and items without a parent have depth 0.
                var parent = Scalar(db, tx, "SELECT metadata_json FROM discovery_trace_items WHERE task_id=$task AND trace_item_id=$id", ("$task", task.TaskId), ("$id", item.ParentTraceItemId)) as string ?? throw Fault("research_parent_invalid", "A parent must already exist in this same task.", 400);
                depth = Decode<ResearchMetadata>(parent).Depth + 1;
            }
            // With MaxDepth 2, a chain of depths 0, 1 and 2 is accepted but a further child at 3
            // is rejected. Items inserted earlier in the batch are discarded with the uncommitted
            // transaction.
            if (depth > task.Budget.MaxDepth) throw Fault("research_depth_exhausted", "The task's declared hop budget was reached.", 409);
            if (item.ServiceId is not null)
            {
                var version = store.ReadPublicRecord(db, tx, item.ServiceId);
                // A service reference must match the version of the currently public record. A
                // missing record or an older revision gives 409.
                if (version is null || item.ServiceRevision != version.Version) throw Fault("research_reference_changed", "Select the exact currently public capability version.", 409);
            }
            var url = item.SourceUrl is null ? null : IntentResearchContract.ValidateSourceUrl(item.SourceUrl, false);
            var id = Id("trace-");
            var at = DateTimeOffset.UtcNow.ToString("O");
            // Without an explicit result, evidence_submitted items default to that status and
            // every other item to claimed_by_agent.
            var result = item.ResultStatus ?? (item.ActionType == "evidence_submitted" ? "evidence_submitted" : "claimed_by_agent");
            // Every row is stored as owner_agent and private under the task's sharing mode.
            // IdnHost stores the ASCII (punycode) form of the host. The metadata keeps the client
            // key, batch hash, depth and full item for replay and later reads.
            Run(db, tx, "INSERT INTO discovery_trace_items(trace_item_id,task_id,sequence,actor_type,action_type,source_url,source_host,parent_trace_item_id,service_id,evidence_ref,visibility,sharing_mode,result_status,metadata_json,created_at) VALUES($id,$t,$seq,'owner_agent',$action,$url,$host,$parent,$service,$evidence,'private',$sharing,$result,$metadata,$at)", ("$id", id), ("$t", task.TaskId), ("$seq", ++sequence), ("$action", item.ActionType), ("$url", url), ("$host", url is null ? null : new Uri(url).IdnHost), ("$parent", item.ParentTraceItemId), ("$service", item.ServiceId), ("$evidence", item.EvidenceRef), ("$sharing", task.SharingMode), ("$result", result), ("$metadata", Encode(new ResearchMetadata(item.ClientKey, batchHash, depth, item))), ("$at", at));
            lastId = id;
            // Public facts are tracked only when the task shares public facts. The fact URL is
            // validated again with the other flag before the fact is hashed.
            if (task.SharingMode == "shared_public_facts" && item.PublicFact is { } fact)
            {
                var safe = fact with { Url = IntentResearchContract.ValidateSourceUrl(fact.Url, true) };
                TrackIndependentContentObject(db, tx, "public_fact", Hash(Encode(safe)));
            }
        }
        // The checkpoint is this request's if given, else the stored one, else a default note
        // stating that no site research ran.
        var checkpoint = input.Checkpoint ?? task.Checkpoint ?? new ResearchCheckpoint("Submitted observable records; no site research was executed.", null, null, null);
        // Only a newly supplied checkpoint has its trace reference checked here.
        if (input.Checkpoint is not null) ResearchCheckpointRef(db, tx, task.TaskId, input.Checkpoint);
        // A checkpoint without a last trace id is pointed at the final item inserted in this
        // batch.
        if (checkpoint.LastTraceItemId is null) checkpoint = checkpoint with { LastTraceItemId = lastId };
        // An append always leaves the task in checkpoint_saved, whatever non-terminal status it
        // had before, such as blocked or partial.
        ResearchCAS(db, tx, task, input.ExpectedVersion, "checkpoint_saved", checkpoint);
        var updated = OwnResearch(db, tx, accounts, actor, task.TaskId);
        tx.Commit();
        return updated;
    }

    public ResearchTracePage ReadIntentResearch(IntentAccountStore accounts, string actor, ResearchRead input)
    {
        IntentResearchContract.Validate(input);
        using var db = store.Open();
        using var tx = db.BeginTransaction(true);
        var task = OwnResearch(db, tx, accounts, actor, input.TaskId);
        var items = new List<ResearchTraceView>();
        // Paging is keyset by sequence. One row beyond Limit is fetched only to learn whether
        // another page exists.
        using (var cmd = Store.Cmd(db, "SELECT trace_item_id,sequence,actor_type,action_type,source_url,source_host,parent_trace_item_id,service_id,evidence_ref,result_status,metadata_json,created_at FROM discovery_trace_items WHERE task_id=$t AND sequence>$after ORDER BY sequence LIMIT $limit", ("$t", task.TaskId), ("$after", input.After), ("$limit", input.Limit + 1)))
        {
            cmd.Transaction = tx;
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var metadata = Decode<ResearchMetadata>(r.GetString(10));
                items.Add(new(r.GetString(0), r.GetInt64(1), r.GetString(2), r.GetString(3), r.IsDBNull(4) ? null : r.GetString(4), r.IsDBNull(5) ? null : r.GetString(5), r.IsDBNull(6) ? null : r.GetString(6), r.IsDBNull(7) ? null : r.GetString(7), r.IsDBNull(8) ? null : r.GetString(8), r.IsDBNull(9) ? null : r.GetString(9), metadata.Record, metadata.Depth, r.GetString(11)));
            }
        }
        // With Limit 20 and 21 rows returned, the 21st is dropped and the 20th item's sequence
        // becomes the next After value.
        var hasMore = items.Count > input.Limit;
        if (hasMore) items.RemoveAt(items.Count - 1);
        ResearchStatistics statistics;
        // These statistics cover the whole task, not just this page. count(DISTINCT source_url)
        // skips NULL URLs, and each sum counts the rows where its comparison is true.
        using (var cmd = Store.Cmd(db, "SELECT count(*),count(DISTINCT source_url),COALESCE(sum(action_type='source_read_reported'),0),COALESCE(sum(action_type='candidate_included'),0),COALESCE(sum(action_type='candidate_excluded'),0),COALESCE(max(json_extract(metadata_json,'$.depth')),0) FROM discovery_trace_items WHERE task_id=$t", ("$t", task.TaskId)))
        {
            cmd.Transaction = tx;
            using var r = cmd.ExecuteReader();
            r.Read();
            // Two fields are fixed: a 0 and a text saying the owner's external AI is not measured.
            statistics = new(r.GetInt64(0), r.GetInt64(1), r.GetInt64(2), r.GetInt64(3), r.GetInt64(4), r.GetInt64(5), 0, "unknown; site does not measure the owner's external AI");
        }
        // Exclusions come only from items on this page, labelled by sequence, with fallbacks when
        // the reason or result is missing.
        var exclusions = items.Where(r => r.ActionType == "candidate_excluded").Select(r => new ResearchExclusion($"source-{r.Sequence}", r.ServiceId, r.Record.TechnicalReason ?? "Unknown technical reason", r.ResultStatus ?? "unresolved")).ToArray();
        // The cursor is null when no further page exists, and the completeness flag is true only
        // then.
        return new(task, items.ToArray(), hasMore ? items[^1].Sequence : null, !hasMore, statistics, exclusions);
    }
}
