/*
 * Keeps a SQLite journal of Codex attempts in codex_attempt_bindings and settles attempts that
 * stopped in an unknown state. Each method runs its work inside access.Transaction. A normal run
 * goes through BeginCodexAttempt, RecordCodexHost, BindCodexThread, RecordCodexTurnIntent and
 * BindCodexTurn, moving the row from thread_intent to thread_bound, turn_intent and running, with
 * RecordCodexEvent and RecordCodexFinalItem adding to it. For recovery,
 * ReadCodexReconciliationClaims lists quarantined attempts, ReadCodexReconciliationInput reloads
 * and rechecks their stored input, and CompleteKnownCodexAttempt either finishes the task as
 * failed or canceled or delivers the recorded output.
 */
using System.Data;
using System.Runtime.Versioning;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace CalbeNix.Node;

[SupportedOSPlatform("windows")]
public sealed partial class NodeWorkStore
{
    private const string CliProfile = "e2-03-fixed-cli";
    private const string HttpProfile = "e2-03-approved-http";
    /// <summary>
    /// Profile name that the reconciliation queries match on execution_attempts.profile and that
    /// BeginCodexAttempt requires.
    /// </summary>
    internal const string CodexProfile = "r2-dedicated-codex";
    private const int OutputLimit = 2097152;
    private readonly NodeObjectCapacityLimits objectLimits;
    private bool simulationMode;
    private FakePaymentAdapter simulationProvider;
    private bool notificationFailureConsumed;
    private FakePaymentScenario simulationScenario;
    private readonly NodeTransferControl transfers;
    private const string Profile = "e2-02-no-worker";
    private const long MaxMoney = 9000000000000L;
    private const int InputLimit = 1048576;
    private readonly PrivateNodeRoot root;
    private readonly NodeAccessStore access;
    private readonly Action<string> faultInjection;

    /// <summary>
    /// Returns true when the task ends successfully, either because it already had a result or
    /// because the recorded output is delivered here; returns false when the task ends without
    /// delivery. The caller must confirm that the original host has stopped, and the journal row
    /// must hold thread, session and turn ids and a final state.
    /// </summary>
    internal bool CompleteKnownCodexAttempt(ExecutionClaim claim, bool originalHostStopped)
    {
        if (!originalHostStopped) throw ExecutionConflict("codex_original_host_stop_unverified");
        var attempt = ReadCodexAttempt(claim.AttemptId);
        if (attempt.TaskId != claim.TaskId || attempt.InputDigest != claim.Terms.InputDigest || attempt.ThreadId is null
            || attempt.SessionId is null || attempt.TurnId is null || attempt.State is not ("completed" or "interrupted" or "failed"))
            throw ExecutionConflict("codex_original_outcome_unresolved");
        // Runs first so that a task some earlier run has already finished is neither finished
        // again nor delivered twice.
        var reconciled = access.Transaction((db, tx) =>
        {
            var work = Work(db, tx, claim.PrincipalId, claim.TaskId);
            var ctx = ExecutionOrder(db, tx, work);
            if (work.OrderId != claim.OrderId || ctx.Terms != claim.TermsDigest || Digest(JsonSerializer.SerializeToUtf8Bytes(claim.Terms, Wire)) != ctx.Terms)
                throw ExecutionConflict("codex_reconciliation_mismatch");
            // A terminal task is accepted only if its active attempt is this claim's attempt, with
            // the same fence and the Codex profile, and is already marked finished.
            var terminal = work.State is "succeeded" or "failed" or "canceled";
            if (terminal && Number(db, tx, "SELECT count(*) FROM tasks t JOIN execution_attempts a ON a.attempt_id=t.active_attempt_id WHERE t.task_id=$task AND a.attempt_id=$attempt AND a.fence=$fence AND a.state='finished' AND a.profile=$profile",
                ("$task", claim.TaskId), ("$attempt", claim.AttemptId), ("$fence", claim.Fence), ("$profile", CodexProfile)) != 1) throw ExecutionConflict("codex_reconciliation_mismatch");
            return (terminal, succeeded: terminal && work.State == "succeeded" && ExecutionResultRef(db, tx, work) is not null);
        });
        // Example: the task state is "succeeded" and has a result ref, so the method returns true
        // and skips the second transaction.
        if (reconciled.terminal) return reconciled.succeeded;
        // The flag returned here is true when the task was finished without delivery.
        var canceled = access.Transaction((db, tx) =>
        {
            var execution = GuardExecution(db, tx, claim, Clock(), requireLease: false, allowCancellation: false, allowReconciliation: true);
            var cancellation = HasOriginalCancellation(db, tx, claim);
            var available = !cancellation && Number(db, tx, "SELECT count(*) FROM principals WHERE principal_id=$buyer AND revoked=0", ("$buyer", claim.PrincipalId)) == 1;
            // Only a completed attempt whose buyer is still active and has no recorded
            // cancellation goes on to delivery.
            if (attempt.State == "completed" && available) return false;
            // Example: an interrupted attempt, a revoked buyer or a cancellation gives "canceled".
            // A failed attempt with an available buyer gives "failed". A completed attempt reaches
            // this line only when the buyer is unavailable, so it gives "canceled".
            FinishKnownExecution(db, tx, execution, !available || attempt.State == "interrupted" ? "canceled" : "failed", Clock());
            Event(db, tx, "codex_original_terminal_reconciled", claim.TaskId, Clock());
            return true;
        });
        if (canceled) return false;
        // A completed attempt with no stored output text is a storage fault, not an empty result.
        var bytes = System.Text.Encoding.UTF8.GetBytes(attempt.Result ?? throw StorageFault());
        var check = CheckExecutionArtifactCore(claim, bytes, null, true);
        // The delivery is built from the journal alone, with the "completed" status and the
        // catalog's result name. The final true argument matches the reconciliation flag passed to
        // the artifact check.
        CollectExecutionCore(claim, new(claim.TaskId, claim.AttemptId, claim.Fence, "completed",
            InstalledServiceCatalog.ResultName(claim.Terms), null, new(1, 1)), bytes, check, null, true);
        return true;
    }
    /// <summary>
    /// Any cancel_task idempotency record by this buyer for this task counts, whatever its outcome.
    /// </summary>
    private static bool HasOriginalCancellation(SqliteConnection db, SqliteTransaction tx, ExecutionClaim claim)
        => Number(db, tx, "SELECT count(*) FROM idempotency WHERE principal_id=$buyer AND operation='cancel_task' AND resource_id=$task", ("$buyer", claim.PrincipalId), ("$task", claim.TaskId)) != 0;
    /// <summary>
    /// Refuses reconciled delivery unless the bytes equal the stored output text encoded as UTF-8,
    /// byte for byte, and the journal row is completed for the same task and input. A cancellation
    /// refuses delivery, and a revoked buyer gets its own error code.
    /// </summary>
    private void AssertReconciledCodexResult(SqliteConnection db, SqliteTransaction tx, ExecutionClaim claim, byte[] bytes)
    {
        var attempt = ReadCodexBinding(db, tx, claim.AttemptId);
        if (attempt.TaskId != claim.TaskId || attempt.InputDigest != claim.Terms.InputDigest || attempt.State != "completed"
            || attempt.Result is null || !bytes.AsSpan().SequenceEqual(System.Text.Encoding.UTF8.GetBytes(attempt.Result))
            || HasOriginalCancellation(db, tx, claim))
            throw ExecutionConflict("codex_reconciliation_delivery_refused");
        if (Number(db, tx, "SELECT count(*) FROM principals WHERE principal_id=$buyer AND revoked=0", ("$buyer", claim.PrincipalId)) != 1)
            throw ExecutionConflict("codex_reconciliation_reader_revoked");
    }
    /// <summary>
    /// Checks the exposure manifest first, outside any transaction, and then checks the grant under
    /// a held lease. The standing grant for this buyer and input must match exactly one unrevoked
    /// permission for the same exposure id and digest.
    /// </summary>
    internal void AssertNativeCodexExposure(ExecutionClaim claim, ApprovedExposureHandle handle)
    {
        var current = new ExposureManifestStore(root).AssertCurrent(handle);
        if (current.Binding.Kind != "native_codex_no_environment" || current.Binding.AdapterSha256 != NativeCodexHost.PolicyDigest
            || current.Manifest.ServiceId != claim.Terms.ServiceId)
            throw ExecutionConflict("codex_exposure_mismatch");
        access.Transaction((db, tx) =>
        {
            var execution = GuardExecution(db, tx, claim, Clock(), requireLease: true, allowCancellation: false, allowReconciliation: false);
            using var cmd = Sql(db, tx, """
SELECT count(*) FROM standing_grants g JOIN standing_permissions p ON p.permission_id=g.permission_id
WHERE g.grant_id=$grant AND g.principal_id=$buyer AND g.input_ref=$input
AND p.exposure_id=$exposure AND p.exposure_digest=$digest AND p.revoked=0
""", ("$grant", execution.GrantId!), ("$buyer", claim.PrincipalId), ("$input", claim.Terms.InputRef),
                ("$exposure", handle.ExposureId), ("$digest", handle.Digest));
            if ((long)cmd.ExecuteScalar()! != 1) throw ExecutionConflict("codex_exposure_mismatch");
            return true;
        });
    }
    /// <summary>
    /// The table is created on demand. BeginCodexAttempt, ReadCodexAttempt and
    /// ReadCodexReconciliationClaims call this before touching it. The UNIQUE thread_id stops one
    /// thread from binding to two attempts. The event_count check caps the count at 4096, the same
    /// limit that RecordCodexEvent applies.
    /// </summary>
    private static void EnsureCodexJournal(SqliteConnection db, SqliteTransaction tx) => Run(db, tx, """
CREATE TABLE IF NOT EXISTS codex_attempt_bindings(
    attempt_id TEXT PRIMARY KEY REFERENCES execution_attempts(attempt_id),
    task_id TEXT NOT NULL REFERENCES tasks(task_id),input_digest TEXT NOT NULL CHECK(length(input_digest)=64),
    permit_id TEXT NOT NULL,state TEXT NOT NULL CHECK(state IN('thread_intent','thread_bound','turn_intent','running','completed','interrupted','failed','unknown')),
    thread_id TEXT UNIQUE,session_id TEXT,turn_id TEXT,output_text TEXT,usage_json TEXT,
    interrupt_requested INTEGER NOT NULL CHECK(interrupt_requested IN(0,1)),
    host_process_id INTEGER,host_principal_sid TEXT,event_count INTEGER NOT NULL DEFAULT 0 CHECK(event_count BETWEEN 0 AND 4096),final_item_id TEXT,
    updated_at_ms INTEGER NOT NULL,UNIQUE(thread_id,turn_id)) STRICT;
""");
    /// <summary>
    /// Repeat calls are idempotent. ON CONFLICT DO NOTHING keeps an existing row, and the returned
    /// flag is true only for the call that inserted it.
    /// </summary>
    internal CodexAttemptRegistration BeginCodexAttempt(ExecutionClaim claim, string permitId) => access.Transaction((db, tx) =>
    {
        EnsureCodexJournal(db, tx);
        var now = Clock();
        var execution = GuardExecution(db, tx, claim, now, requireLease: true, allowCancellation: false, allowReconciliation: false);
        ValidateExecutionAuthorization(db, tx, execution.Work, execution.GrantId!, now);
        if (execution.Profile != CodexProfile || claim.Terms.ServiceId != "text.organize.v1") throw ExecutionConflict("codex_profile_required");
        var inserted = Run(db, tx, "INSERT INTO codex_attempt_bindings(attempt_id,task_id,input_digest,permit_id,state,interrupt_requested,updated_at_ms) VALUES($id,$task,$digest,$permit,'thread_intent',0,$now) ON CONFLICT(attempt_id) DO NOTHING",
            ("$id", claim.AttemptId), ("$task", claim.TaskId), ("$digest", claim.Terms.InputDigest), ("$permit", permitId), ("$now", now.ToUnixTimeMilliseconds()));
        // The call reservation is tied to the first insert, so a retried begin never reserves a
        // second call.
        if (inserted == 1) ReserveCodexCallInTransaction(db, tx, claim, permitId, now);
        var binding = ReadCodexBinding(db, tx, claim.AttemptId);
        // On a retry, a row written with a different task, input digest or permit is treated as
        // storage corruption.
        if (binding.TaskId != claim.TaskId || binding.InputDigest != claim.Terms.InputDigest || binding.PermitId != permitId) throw StorageFault();
        return new CodexAttemptRegistration(binding, inserted == 1);
    });
    internal CodexAttemptBinding ReadCodexAttempt(string attempt) => access.Transaction((db, tx) =>
    {
        EnsureCodexJournal(db, tx);
        return ReadCodexBinding(db, tx, attempt);
    });

    /// <summary>
    /// Lists up to 20 Codex attempts, oldest first, whose task needs reconciliation, whose attempt
    /// is unknown and whose slot is quarantined under the same fence.
    /// </summary>
    public IReadOnlyList<ExecutionClaim> ReadCodexReconciliationClaims() => access.Transaction((db, tx) =>
    {
        EnsureCodexJournal(db, tx);
        var rows = new List<ExecutionClaim>();
        // Rows are staged first so that the reader is closed before Work and ExecutionOrder run
        // their own queries on the connection.
        var staged = new List<(string Task, string Principal, string Attempt, int Slot, long Fence, string Controller, long LeaseUntil)>();
        using (var cmd = Sql(db, tx, """
SELECT t.task_id,t.principal_id,a.attempt_id,a.slot_id,a.fence,s.controller_instance,s.lease_until_ms
FROM tasks t JOIN execution_attempts a ON a.attempt_id=t.active_attempt_id
JOIN execution_slots s ON s.slot_id=a.slot_id AND s.task_id=t.task_id AND s.fence=a.fence
JOIN codex_attempt_bindings b ON b.attempt_id=a.attempt_id AND b.task_id=t.task_id
WHERE t.state='reconciliation_required' AND a.state='unknown' AND a.profile=$profile
AND s.state='quarantined' ORDER BY a.created_at_ms LIMIT 20
""", ("$profile", CodexProfile)))
        using (var reader = cmd.ExecuteReader())
            while (reader.Read())
            {
                // A quarantined slot without a controller or lease expiry cannot form a claim, so
                // it is treated as a storage fault.
                if (reader.IsDBNull(5) || reader.IsDBNull(6)) throw StorageFault();
                staged.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetInt32(3), reader.GetInt64(4), reader.GetString(5), reader.GetInt64(6)));
            }
        foreach (var item in staged)
        {
            var work = Work(db, tx, item.Principal, item.Task);
            var ctx = ExecutionOrder(db, tx, work);
            rows.Add(new ExecutionClaim(item.Task, work.OrderId, item.Principal, item.Attempt, item.Slot, item.Fence, item.Controller,
                Stamp(DateTimeOffset.FromUnixTimeMilliseconds(item.LeaseUntil)), work.Terms, ctx.Terms));
        }
        return rows;
    });
    /// <summary>
    /// Reloads the original input for a reconciled claim. Inside the transaction it checks the
    /// claim against the journal, the order terms digest and the object metadata. Outside it, the
    /// method checks the file on disk against that metadata.
    /// </summary>
    internal ShortTextInput ReadCodexReconciliationInput(ExecutionClaim claim)
    {
        var staged = access.Transaction((db, tx) =>
        {
            var attempt = ReadCodexBinding(db, tx, claim.AttemptId);
            var work = Work(db, tx, claim.PrincipalId, claim.TaskId);
            var ctx = ExecutionOrder(db, tx, work);
            if (attempt.TaskId != claim.TaskId || attempt.InputDigest != claim.Terms.InputDigest || work.OrderId != claim.OrderId || ctx.Terms != claim.TermsDigest
                || Digest(JsonSerializer.SerializeToUtf8Bytes(claim.Terms, Wire)) != ctx.Terms || work.Terms.ServiceId != "text.organize.v1")
                throw StorageFault();
            var metadata = Metadata(db, tx, claim.PrincipalId, work.Terms.InputRef);
            // The stored object must be JSON of 1 to 8192 bytes, and its recorded hash must equal
            // the digest in the journal. An 8193-byte object is rejected.
            if (metadata.MediaType != "application/json" || metadata.SizeBytes is < 1 or > 8192 || metadata.Sha256 != attempt.InputDigest) throw StorageFault();
            using var cmd = Sql(db, tx, "SELECT storage_key FROM objects WHERE object_id=$id AND principal_id=$owner",
                ("$id", metadata.ObjectId), ("$owner", claim.PrincipalId));
            return (metadata, StorageKey: (string)cmd.ExecuteScalar()!);
        });
        // Accepts only the key shape objects/{id}.json for this object id, so another path cannot
        // be read.
        if (staged.StorageKey != $"objects/{staged.metadata.ObjectId}.json") throw StorageFault();
        // FileShare.Read lets other readers open the file but refuses writers while it is being
        // checked and read.
        using var file = new FileStream(root.PathOf(staged.StorageKey), FileMode.Open, FileAccess.Read, FileShare.Read);
        ExecutionArtifactCollector.ValidatePinnedLocalFile(file, root.PathOf(staged.StorageKey));
        // Besides the size match, the file must still carry the ReadOnly attribute.
        if (file.Length != staged.metadata.SizeBytes || !File.GetAttributes(root.PathOf(staged.StorageKey)).HasFlag(FileAttributes.ReadOnly))
            throw StorageFault();
        var bytes = new byte[(int)file.Length];
        file.ReadExactly(bytes);
        // Rehashes the bytes actually read and compares them as lowercase hex with the stored
        // SHA-256.
        if (Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant() != staged.metadata.Sha256)
            throw StorageFault();
        return ShortTextServiceDefinition.Input(bytes);
    }
    /// <summary>
    /// Allowed only while the row is in thread_intent and has no process id. A null process id must
    /// come with a null SID. A positive one needs a SID that starts with "S-1-5-21-" and is at most
    /// 200 characters. A zero or negative id is rejected.
    /// </summary>
    internal void RecordCodexHost(string attempt, int? processId, string? sid) => access.Transaction((db, tx) =>
    {
        var binding = ReadCodexBinding(db, tx, attempt);
        if (binding.State != "thread_intent" || binding.ProcessId is not null || processId <= 0
            || (processId is null ? sid is not null : sid is null || !sid.StartsWith("S-1-5-21-", StringComparison.Ordinal) || sid.Length > 200))
            throw ExecutionConflict("codex_host_mismatch");
        Run(db, tx, "UPDATE codex_attempt_bindings SET host_process_id=$pid,host_principal_sid=$sid,updated_at_ms=$now WHERE attempt_id=$id", ("$pid", (object?)processId ?? DBNull.Value), ("$sid", (object?)sid ?? DBNull.Value), ("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), ("$id", attempt));
        return true;
    });
    /// <summary>
    /// Identifiers are checked before the row is read. A repeat call with the same thread and
    /// session succeeds without a write. A different pair is a conflict.
    /// </summary>
    internal void BindCodexThread(string attempt, string thread, string session) => access.Transaction((db, tx) =>
    {
        if (!OpenAiResponsesCodec.Identifier(thread, 200) || !OpenAiResponsesCodec.Identifier(session, 200)) throw CodexAppServerTransport.Fault("codex_thread_identity_invalid");
        var binding = ReadCodexBinding(db, tx, attempt);
        if (binding.ThreadId is not null) { if (binding.ThreadId != thread || binding.SessionId != session) throw ExecutionConflict("codex_thread_mismatch"); return true; }
        if (binding.State is not ("thread_intent" or "unknown")) throw ExecutionConflict("codex_thread_mismatch");
        // An unknown row records the ids but keeps its unknown state. Only thread_intent moves to
        // thread_bound.
        Run(db, tx, "UPDATE codex_attempt_bindings SET thread_id=$thread,session_id=$session,state=CASE WHEN state='unknown' THEN state ELSE 'thread_bound' END,updated_at_ms=$now WHERE attempt_id=$id",
            ("$thread", thread), ("$session", session), ("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), ("$id", attempt));
        return true;
    });
    /// <summary>
    /// Moves thread_bound to turn_intent under a held lease and a valid grant, and only when new
    /// calls are available. A second call fails because the state is no longer thread_bound.
    /// </summary>
    internal void RecordCodexTurnIntent(ExecutionClaim claim) => access.Transaction((db, tx) =>
    {
        var now = Clock();
        var execution = GuardExecution(db, tx, claim, now, requireLease: true, allowCancellation: false, allowReconciliation: false);
        ValidateExecutionAuthorization(db, tx, execution.Work, execution.GrantId!, now);
        var binding = ReadCodexBinding(db, tx, claim.AttemptId);
        if (binding.State != "thread_bound" || binding.ThreadId is null || binding.TurnId is not null) throw ExecutionConflict("codex_original_send_unresolved");
        AssertNewCodexCallsAvailable(db, tx);
        Run(db, tx, "UPDATE codex_attempt_bindings SET state='turn_intent',updated_at_ms=$now WHERE attempt_id=$id", ("$id", claim.AttemptId), ("$now", now.ToUnixTimeMilliseconds()));
        return true;
    });
    /// <summary>
    /// The thread must equal the bound thread, so a row with no thread always fails. Binding the
    /// same turn again is a no-op. turn_intent moves to running, and an unknown row keeps its
    /// state.
    /// </summary>
    internal void BindCodexTurn(string attempt, string thread, string turn) => access.Transaction((db, tx) =>
    {
        if (!OpenAiResponsesCodec.Identifier(turn, 200)) throw CodexAppServerTransport.Fault("codex_turn_identity_invalid");
        var binding = ReadCodexBinding(db, tx, attempt);
        if (binding.ThreadId != thread) throw ExecutionConflict("codex_turn_mismatch");
        if (binding.TurnId is not null) { if (binding.TurnId != turn) throw ExecutionConflict("codex_turn_mismatch"); return true; }
        if (binding.State is not ("turn_intent" or "unknown")) throw ExecutionConflict("codex_turn_mismatch");
        Run(db, tx, "UPDATE codex_attempt_bindings SET turn_id=$turn,state=CASE WHEN state='unknown' THEN state ELSE 'running' END,updated_at_ms=$now WHERE attempt_id=$id", ("$turn", turn), ("$id", attempt), ("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        return true;
    });
    /// <summary>
    /// Usage is validated before the limit is checked. Example: at 4095 events the call raises the
    /// count to 4096, and the next call faults. A null usage keeps the previous usage_json through
    /// coalesce.
    /// </summary>
    internal void RecordCodexEvent(string attempt, AiUsage? usage) => access.Transaction((db, tx) =>
    {
        var binding = ReadCodexBinding(db, tx, attempt);
        ValidateCodexUsage(usage);
        if (binding.EventCount >= 4096) throw CodexAppServerTransport.Fault("codex_event_limit");
        Run(db, tx, "UPDATE codex_attempt_bindings SET event_count=event_count+1,usage_json=coalesce($usage,usage_json),updated_at_ms=$now WHERE attempt_id=$id",
            ("$id", attempt), ("$usage", usage is null ? DBNull.Value : (object)JsonSerializer.Serialize(usage, Wire)), ("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        return true;
    });
    /// <summary>
    /// Needs the bound thread and turn, a running or unknown state, and text of 1 to 8192 UTF-8
    /// bytes. Once a final item is stored, only an identical item and text may be written again.
    /// Neither the state nor updated_at_ms changes.
    /// </summary>
    internal void RecordCodexFinalItem(string attempt, string thread, string turn, string item, string text) => access.Transaction((db, tx) =>
    {
        var binding = ReadCodexBinding(db, tx, attempt);
        if (binding.ThreadId != thread || binding.TurnId != turn || binding.State is not ("running" or "unknown")
            || !OpenAiResponsesCodec.Identifier(item, 200) || text is not { Length: > 0 } || System.Text.Encoding.UTF8.GetByteCount(text) > 8192
            || (binding.FinalItemId is not null && (binding.FinalItemId != item || binding.Result != text)))
            throw ExecutionConflict("codex_final_item_mismatch");
        Run(db, tx, "UPDATE codex_attempt_bindings SET final_item_id=$item,output_text=$text WHERE attempt_id=$id", ("$item", item), ("$text", text), ("$id", attempt));
        return true;
    });
    /// <summary>
    /// The binding is read before the update. The flag is then set to 1 whatever the row's state,
    /// and setting it again leaves it at 1.
    /// </summary>
    internal void RequestCodexInterrupt(string attempt) => access.Transaction((db, tx) =>
    {
        ReadCodexBinding(db, tx, attempt);
        Run(db, tx, "UPDATE codex_attempt_bindings SET interrupt_requested=1 WHERE attempt_id=$id", ("$id", attempt));
        return true;
    });
}
