/*
 * Tracks model-call attempts and their token usage under short-lived call permits, and settles
 * HTTP execution attempts left in an unknown state, with each public step running in a SQLite
 * transaction opened by access.Transaction. A permit allows one to six calls and lives at most one
 * hour. ReserveCodexCallInTransaction takes one call from a permit and opens a non-definitive
 * usage row, ChargeCodexUsage later records the usage, and FinishCodexAttempt or MarkCodexUnknown
 * closes the attempt binding. An unknown binding or attempt, or a terminal binding without
 * definitive usage, blocks new reservations, and any non-definitive usage row blocks new permits.
 * For HTTP, ReadHttpReconciliationClaims lists quarantined unknown attempts, and
 * CompleteKnownHttpAttempt checks each claim against stored order terms and runtime data before
 * settling it.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.Sqlite;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Security.Principal;
using System.IO.Compression;

namespace CalbeNix.Node;

public sealed partial class NodeWorkStore
{
    /// <summary>
    /// Finishes a binding once. A repeat with the same state, output and usage succeeds, a repeat
    /// that differs is a conflict, and only running or unknown bindings can move to a terminal
    /// state.
    /// </summary>
    internal void FinishCodexAttempt(string attempt, string thread, string turn, string state, string? output, AiUsage? usage) => access.Transaction(
        (database, transaction) =>
    {
        // Throws a 404 fault when no binding row exists, so a result can only be recorded for an
        // attempt that was bound earlier.
        var binding = ReadCodexBinding(database, transaction, attempt);
        // These checks only require non-negative counts and a total at least as large as each
        // part. Input 10, output 5 and total 12 passes.
        ValidateCodexUsage(usage);
        // Thread and turn must match the stored ones. Completed needs non-empty output,
        // interrupted and failed need null output, and output is capped at 8192 UTF-8 bytes, so
        // 3000 three-byte characters (9000 bytes) are rejected.
        if (binding.ThreadId != thread || binding.TurnId != turn ||
            state is not ("completed" or "interrupted" or "failed") ||
            (state == "completed" && string.IsNullOrEmpty(output)) ||
            (state != "completed" && output is not null) ||
            (output is not null && Encoding.UTF8.GetByteCount(output) > 8192))
            throw ExecutionConflict("codex_terminal_mismatch");
        // An already terminal binding means a replay, which must carry exactly the stored outcome
        // and then succeeds without writing.
        if (binding.State is "completed" or "interrupted" or "failed")
        {
            // Usage is compared with the type's own != operator against the value deserialized
            // from the stored JSON.
            if (binding.State != state || binding.Result != output || binding.Usage != usage)
                throw ExecutionConflict("codex_terminal_mismatch");
            return true;
        }
        // Any other stored state is neither open nor terminal, so it cannot be finished here.
        if (binding.State is not ("running" or "unknown"))
            throw ExecutionConflict("codex_terminal_mismatch");
        // Usage is written as JSON with the Wire options, the same options ReadCodexBinding uses
        // to read it back.
        Run(database, transaction,
            "UPDATE codex_attempt_bindings SET state=$state,output_text=$output,usage_json=$usage,updated_at_ms=$now WHERE attempt_id=$id", (
            "$id", attempt), ("$state", state), ("$output", output is null ? DBNull.Value : output), ("$usage",
            usage is null ? DBNull.Value : JsonSerializer.Serialize(usage, Wire)),
            ("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        return true;
    });
    /// <summary>
    /// Moves a still-open binding to unknown. The WHERE clause leaves a terminal binding untouched
    /// and raises no error for it.
    /// </summary>
    internal void MarkCodexUnknown(string attempt) => access.Transaction(
        (database, transaction) =>
    {
        // Called only for its 404 fault on a missing binding; the row it returns is not used.
        ReadCodexBinding(database, transaction, attempt);
        Run(database, transaction,
            "UPDATE codex_attempt_bindings SET state='unknown',updated_at_ms=$now WHERE attempt_id=$id AND state NOT IN('completed','interrupted','failed')",
            ("$id", attempt), ("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        return true;
    });
    private static void ValidateCodexUsage(AiUsage? usage)
    {
        if (usage is not null && (usage.InputTokens < 0 || usage.OutputTokens < 0 ||
            usage.TotalTokens < usage.InputTokens || usage.TotalTokens < usage.OutputTokens ||
            usage.TotalTokens > 1_000_000_000))
            throw CodexAppServerTransport.Fault("codex_usage_invalid");
    }
    /// <summary>
    /// Maps one binding row by column position, so the SELECT column order must stay in step with
    /// the CodexAttemptBinding constructor arguments. A nonzero interrupt_requested reads as true.
    /// </summary>
    private static CodexAttemptBinding ReadCodexBinding(SqliteConnection database, SqliteTransaction transaction, string attempt)
    {
        using var command = Sql(database, transaction, "SELECT attempt_id,task_id,input_digest,permit_id,state,thread_id,session_id,turn_id,output_text,usage_json,interrupt_requested,host_process_id,host_principal_sid,event_count,final_item_id FROM codex_attempt_bindings WHERE attempt_id=$id", ("$id", attempt));
        using var reader = command.ExecuteReader();
        if (!reader.Read()) throw new NodeFault(404, "codex_binding_missing", "没有原尝试持久绑定；不能导入任意线程。", false, "修正请求后再试。");
        return new(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4),
            reader.IsDBNull(5) ? null : reader.GetString(5), reader.IsDBNull(6) ? null : reader.GetString(6),
            reader.IsDBNull(7) ? null : reader.GetString(7), reader.IsDBNull(8) ? null : reader.GetString(8),
            reader.IsDBNull(9) ? null : JsonSerializer.Deserialize<AiUsage>(reader.GetString(9), Wire),
            reader.GetInt64(10) != 0, reader.IsDBNull(11) ? null : reader.GetInt32(11),
            reader.IsDBNull(12) ? null : reader.GetString(12), reader.GetInt32(13),
            reader.IsDBNull(14) ? null : reader.GetString(14));
    }
    /// <summary>
    /// Creates the permit and usage tables if they are absent, and every method here that touches
    /// them calls this first. The CHECK keeps reserved_calls between zero and maximum_calls. The
    /// primary key gives each attempt at most one usage row, tied to one permit.
    /// </summary>
    private static void EnsureCodexPermits(SqliteConnection db, SqliteTransaction tx)
    {
        Run(db, tx, """
CREATE TABLE IF NOT EXISTS codex_call_permits(
    permit_id TEXT PRIMARY KEY,model TEXT NOT NULL,maximum_calls INTEGER NOT NULL CHECK(maximum_calls BETWEEN 1 AND 6),
    reserved_calls INTEGER NOT NULL CHECK(reserved_calls BETWEEN 0 AND maximum_calls),
    expires_at_ms INTEGER NOT NULL,revoked INTEGER NOT NULL CHECK(revoked IN(0,1))) STRICT;
CREATE TABLE IF NOT EXISTS codex_call_usage(
    attempt_id TEXT PRIMARY KEY REFERENCES execution_attempts(attempt_id),permit_id TEXT NOT NULL REFERENCES codex_call_permits(permit_id),
    usage_json TEXT,definitive INTEGER NOT NULL CHECK(definitive IN(0,1)),updated_at_ms INTEGER NOT NULL) STRICT;
""");
    }
    /// <summary>
    /// Validates before any transaction opens. The model must pass the identifier check with limit
    /// 100, calls must be 1 to 6, and the expiry must be after now and no more than one hour ahead,
    /// so an expiry 61 minutes out is refused.
    /// </summary>
    public CodexCallPermit ApproveCodexCalls(string model, int maximumCalls, DateTimeOffset expiresAt)
    {
        var now = DateTimeOffset.UtcNow;
        if (!OpenAiResponsesCodec.Identifier(model, 100) || maximumCalls is < 1 or > 6 ||
            expiresAt <= now || expiresAt > now.AddHours(1))
            throw CodexPermitFault();
        return access.Transaction(
        (database, transaction) =>
        {
            EnsureCodexPermits(database, transaction);
            // 每个新许可都只覆盖已知使用；未知了结必须先被重新验收，不能由更新的许可改写历史。
            if (Number(database, transaction, "SELECT count(*) FROM codex_call_usage WHERE definitive=0") != 0)
                throw new NodeFault(409, "codex_original_usage_unresolved", "原模型调用或用量仍待核对，不能用新许可绕过。", false, "修正请求后再试。");
            // Approval revokes every still-active permit, so after this transaction the new permit
            // is the only unrevoked one.
            Run(database, transaction, "UPDATE codex_call_permits SET revoked=1 WHERE revoked=0");
            // The id is random, and the row starts with zero reserved calls and not revoked.
            var id = "codex-permit-" + Guid.NewGuid().ToString("N"); Run(database, transaction,
                "INSERT INTO codex_call_permits VALUES($id,$model,$max,0,$expiry,0)", ("$id", id),
                ("$model", model), ("$max", maximumCalls), ("$expiry", expiresAt.ToUnixTimeMilliseconds()));
            return new CodexCallPermit(id, model, maximumCalls, 0, expiresAt, false);
        });
    }
    /// <summary>
    /// Throws the 403 permit fault when the id is unknown.
    /// </summary>
    public CodexCallPermit ReadCodexPermit(string permitId) => access.Transaction(
        (database, transaction) =>
    {
        EnsureCodexPermits(database, transaction);
        return ReadCodexPermit(database, transaction, permitId);
    });
    /// <summary>
    /// Raises a 409 while an earlier model call is unresolved, and writes nothing.
    /// </summary>
    public void AssertNewCodexCallsAvailable() => access.Transaction((database, transaction) =>
    {
        EnsureCodexPermits(database, transaction);
        AssertNewCodexCallsAvailable(database, transaction);
        return true;
    });
    /// <summary>
    /// Counts usage rows whose binding or attempt is unknown, or whose binding is terminal while
    /// usage is still non-definitive. Because of the inner joins, a usage row without a matching
    /// binding or execution attempt is not counted.
    /// </summary>
    private static void AssertNewCodexCallsAvailable(SqliteConnection database, SqliteTransaction transaction)
    {
        EnsureCodexJournal(database, transaction);
        if (Number(database, transaction, """
SELECT count(*) FROM codex_call_usage u
JOIN codex_attempt_bindings b ON b.attempt_id=u.attempt_id
JOIN execution_attempts a ON a.attempt_id=u.attempt_id
WHERE b.state='unknown' OR a.state='unknown'
   OR (b.state IN('completed','interrupted','failed') AND u.definitive=0)
"""
) != 0)
            throw new NodeFault(409, "codex_original_usage_unresolved", "原 AI 调用结果或终结用量待核对；暂停新的 AI 调用，确定性工具仍可运行。", false, "修正请求后再试。");
    }
    /// <summary>
    /// Revoking an unknown id raises the permit fault instead of doing nothing. Revoking a permit
    /// that is already revoked succeeds.
    /// </summary>
    public void RevokeCodexCalls(string permitId) => access.Transaction(
        (database, transaction) =>
    {
        EnsureCodexPermits(database, transaction);
        ReadCodexPermit(database, transaction, permitId);
        Run(database, transaction, "UPDATE codex_call_permits SET revoked=1 WHERE permit_id=$id", ("$id", permitId));
        return true;
    });
    /// <summary>
    /// Revokes every active permit without checking usage, unlike approval, which refuses while
    /// usage is unresolved.
    /// </summary>
    public void RevokeAllCodexCalls() => access.Transaction(
        (database, transaction) =>
    {
        EnsureCodexPermits(database, transaction);
        Run(database, transaction, "UPDATE codex_call_permits SET revoked=1 WHERE revoked=0");
        return true;
    });
    private static CodexCallPermit ReadCodexPermit(SqliteConnection db, SqliteTransaction tx, string id)
    {
        using var c = Sql(db,tx,"SELECT model,maximum_calls,reserved_calls,expires_at_ms,revoked FROM codex_call_permits WHERE permit_id=$id",("$id",id));
        using var r=c.ExecuteReader(); if(!r.Read()) throw CodexPermitFault();
        return new(id,r.GetString(0),r.GetInt32(1),r.GetInt32(2),DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(3)),r.GetInt64(4)!=0);
    }
    /// <summary>
    /// Reserves one call for a claimed execution inside the caller's transaction, so the
    /// reservation commits or rolls back together with the caller's work.
    /// </summary>
    internal void ReserveCodexCallInTransaction(SqliteConnection db, SqliteTransaction tx, ExecutionClaim claim,string permitId,DateTimeOffset clock)
    {
        EnsureCodexPermits(db,tx);
        // The execution guard and authorization check run first, so a rejected claim never uses up
        // a call.
        var e=GuardExecution(db,tx,claim,clock,true,false,false); ValidateExecutionAuthorization(db,tx,e.Work,e.GrantId,clock);
        // Only the Codex profile with service text.organize.v1 may reserve calls.
        if(e.Profile!=CodexProfile || claim.Terms.ServiceId!="text.organize.v1") throw CodexPermitFault();
        using var existing=Sql(db,tx,"SELECT permit_id FROM codex_call_usage WHERE attempt_id=$attempt",("$attempt",claim.AttemptId));
        // An attempt that already has a usage row returns without charging the permit again, as
        // long as it names the same permit. Naming a different permit is a fault.
        if(existing.ExecuteScalar() is string stored){if(stored!=permitId) throw CodexPermitFault(); return;}
        // The unresolved-usage check runs only for a first reservation, after the retry shortcut.
        AssertNewCodexCallsAvailable(db,tx);
        // The conditional UPDATE reserves atomically: it changes the row only while the permit is
        // unrevoked, unexpired at the claim clock and below its cap. With maximum 2 and reserved 2
        // it changes zero rows and the fault follows.
        if(Run(db,tx,"UPDATE codex_call_permits SET reserved_calls=reserved_calls+1 WHERE permit_id=$id AND revoked=0 AND expires_at_ms>$now AND reserved_calls<maximum_calls",("$id",permitId),("$now",clock.ToUnixTimeMilliseconds()))!=1) throw CodexPermitFault();
        // The usage row starts with null usage and definitive=0, which blocks new permits until
        // ChargeCodexUsage records definitive usage.
        Run(db,tx,"INSERT INTO codex_call_usage VALUES($attempt,$permit,NULL,0,$now)",("$attempt",claim.AttemptId),("$permit",permitId),("$now",clock.ToUnixTimeMilliseconds()));
    }
    /// <summary>
    /// Uses the wall clock, not a claim clock, to check that the permit is still active and that
    /// the attempt's usage row belongs to this permit.
    /// </summary>
    internal void AssertCodexCallCanContinue(string attemptId,string permitId) => access.Transaction((db,tx)=>
    {
        EnsureCodexPermits(db,tx);var permit=ReadCodexPermit(db,tx,permitId);
        if(permit.Revoked||permit.ExpiresAt<=DateTimeOffset.UtcNow||Number(db,tx,"SELECT count(*) FROM codex_call_usage WHERE attempt_id=$attempt AND permit_id=$permit",("$attempt",attemptId),("$permit",permitId))!=1) throw CodexPermitFault();
        return true;
    });
    internal void ChargeCodexUsage(string attemptId,AiUsage? usage,bool definitive)=>access.Transaction((db,tx)=>
    {
        EnsureCodexPermits(db,tx);
        // Stricter than ValidateCodexUsage: the total must equal input plus output, and the sum is
        // first checked for long overflow. Input 10 and output 5 require a total of 15.
        if(usage is not null&&(usage.InputTokens<0||usage.OutputTokens<0||usage.InputTokens>long.MaxValue-usage.OutputTokens||usage.TotalTokens!=usage.InputTokens+usage.OutputTokens)) throw CodexPermitFault();
        string? old;int complete;
        using(var c=Sql(db,tx,"SELECT usage_json,definitive FROM codex_call_usage WHERE attempt_id=$attempt",("$attempt",attemptId)))
        {
            // A missing usage row means no call was reserved, which is a permit fault.
            using var r=c.ExecuteReader(); if(!r.Read()) throw CodexPermitFault();
            old=r.IsDBNull(0)?null:r.GetString(0);complete=r.GetInt64(1)!=0?1:0;
        }
        var encoded=usage is null?null:JsonSerializer.Serialize(usage,Wire);
        // Once a row is definitive, non-definitive reports are ignored. A definitive report must
        // serialize to exactly the stored JSON text, or it is a fault.
        if(complete!=0){if(definitive && encoded!=old) throw CodexPermitFault();return true;}
        // A definitive report with null usage is stored as non-definitive, so the row keeps
        // blocking new permits and calls.
        Run(db,tx,"UPDATE codex_call_usage SET usage_json=$usage,definitive=$complete,updated_at_ms=$now WHERE attempt_id=$attempt",("$usage",encoded is null?DBNull.Value:encoded),("$complete",definitive&&usage is not null?1:0),("$now",DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),("$attempt",attemptId));
        return true;
    });
    /// <summary>
    /// Shared 403 fault for permit approval, lookup, reservation, continuation and usage-charge
    /// failures.
    /// </summary>
    private static NodeFault CodexPermitFault()=>new(403,"codex_call_permission_unavailable","专用模型的有限许可、原尝试或真实用量无法核对；不发新调用。",false,"修正请求后再试。");
    /// <summary>
    /// Lists HTTP attempts that await reconciliation, at most two per call, oldest attempt first.
    /// </summary>
    public IReadOnlyList<ExecutionClaim> ReadHttpReconciliationClaims() => access.Transaction((database, transaction) =>
    {
        // When the execution_runtime table was never created, there is nothing to reconcile, so an
        // empty list is returned instead of letting the query fail.
        if (Number(database, transaction, "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='execution_runtime'") == 0) return [];
        List<(string Task,string Principal,string Attempt,int Slot,long Fence,string Controller,long Lease)> rows=[];
        // Selects only reconciliation_required tasks whose active attempt is unknown, uses the
        // HTTP profile, is fenced to a quarantined slot and runs under the approved-http-fixture
        // worker.
        using var command = Sql(database, transaction, """
SELECT t.task_id,t.principal_id,a.attempt_id,a.slot_id,a.fence,s.controller_instance,s.lease_until_ms
FROM tasks t JOIN execution_attempts a ON a.attempt_id=t.active_attempt_id
JOIN execution_slots s ON s.slot_id=a.slot_id AND s.task_id=t.task_id AND s.fence=a.fence
JOIN execution_runtime r ON r.attempt_id=a.attempt_id AND r.worker_identity_ref='approved-http-fixture'
WHERE t.state='reconciliation_required' AND a.state='unknown' AND a.profile=$profile
AND s.state='quarantined' ORDER BY a.created_at_ms LIMIT 2
""", ("$profile", HttpProfile));
        // Rows are buffered and the reader is disposed before the per-row Work and ExecutionOrder
        // queries run.
        using (var reader = command.ExecuteReader()) while (reader.Read())
        {
            // A null controller or lease on a selected slot is treated as a storage fault.
            if (reader.IsDBNull(5) || reader.IsDBNull(6)) throw StorageFault();
            rows.Add((reader.GetString(0),reader.GetString(1),reader.GetString(2),reader.GetInt32(3),
                reader.GetInt64(4),reader.GetString(5),reader.GetInt64(6)));
        }
        List<ExecutionClaim> claims=[];
        foreach (var row in rows)
        {
            var work=Work(database,transaction,row.Principal,row.Task,false); var order=ExecutionOrder(database,transaction,work);
            // Services without original HTTP receipt support are dropped, so fewer claims than
            // selected rows can come back.
            if(InstalledServiceCatalog.SupportsOriginalHttpReceipt(work.Terms.ServiceId))
                claims.Add(new(row.Task,work.OrderId,row.Principal,row.Attempt,row.Slot,row.Fence,row.Controller,
                    Stamp(DateTimeOffset.FromUnixTimeMilliseconds(row.Lease)),work.Terms,order.Terms));
        }
        return claims;
    });
    /// <summary>
    /// Re-validates the claim and reports the task state. The last flag is true only when the task
    /// succeeded and a stored result reference exists.
    /// </summary>
    internal FixedHttpReconcileResult ReadHttpReconciliationStatus(ExecutionClaim claim,string adapterDigest)=>access.Transaction<FixedHttpReconcileResult>((database,transaction)=>
    {
        AssertHttpOriginal(database,transaction,claim,adapterDigest);var work=Work(database,transaction,claim.PrincipalId,claim.TaskId,false);
        var settled=work.State is "succeeded" or "failed" or "canceled";
        // A settled task must have its attempt marked finished. An unsettled one goes through the
        // execution guard with reconciliation allowed and no lease required.
        if(settled)
        {
            if(Number(database,transaction,"SELECT count(*) FROM execution_attempts WHERE attempt_id=$attempt AND state='finished'",("$attempt",claim.AttemptId))!=1) throw ExecutionConflict("http_reconciliation_mismatch");
        }
        else GuardExecution(database,transaction,claim,Clock(),requireLease:false,allowReconciliation:true);
        return new(claim.TaskId,claim.AttemptId,work.State,settled&&work.State=="succeeded"&&ExecutionResultRef(database,transaction,work)!=null);
    });
    /// <summary>
    /// Checks that the claim names the task's original HTTP attempt. Ids and adapter digest must be
    /// well formed, the order id and terms digest must match, and the claim's terms must re-hash to
    /// the stored digest. Exactly one active attempt must match slot, fence, profile, dispatch
    /// flag, fixture worker, null process id and adapter digest.
    /// </summary>
    private void AssertHttpOriginal(SqliteConnection database,SqliteTransaction transaction,ExecutionClaim claim,string adapterDigest)
    {
        if(claim is null||claim.Terms is null||!Id(claim.TaskId)||!Id(claim.AttemptId)||!Id(claim.PrincipalId)||!HashText(adapterDigest)) throw ExecutionConflict("http_reconciliation_mismatch");
        var work=Work(database,transaction,claim.PrincipalId,claim.TaskId,false);var order=ExecutionOrder(database,transaction,work);
        if(work.OrderId!=claim.OrderId||order.Terms!=claim.TermsDigest||!InstalledServiceCatalog.SupportsOriginalHttpReceipt(work.Terms.ServiceId)||Digest(JsonSerializer.SerializeToUtf8Bytes<QuoteTerms>(claim.Terms,Wire))!=order.Terms||
            Number(database,transaction,"SELECT count(*) FROM tasks t JOIN execution_attempts a ON a.attempt_id=t.active_attempt_id\nJOIN execution_runtime r ON r.attempt_id=a.attempt_id\nWHERE t.task_id=$task AND a.task_id=t.task_id AND a.attempt_id=$attempt AND a.slot_id=$slot\nAND a.fence=$fence AND a.profile=$profile AND a.worker_dispatched=1\nAND r.worker_identity_ref='approved-http-fixture' AND r.process_id IS NULL AND r.adapter_sha256=$digest",
            ("$task",claim.TaskId),("$attempt",claim.AttemptId),("$slot",claim.SlotId),("$fence",claim.Fence),("$profile",HttpProfile),("$digest",adapterDigest))!=1) throw ExecutionConflict("http_reconciliation_mismatch");
    }
    internal byte[] ReadHttpReconciliationInput(ExecutionClaim claim,string adapterDigest)
    {
        // The status read validates the claim before any input bytes are returned.
        ReadHttpReconciliationStatus(claim,adapterDigest);return ReadExecutionInputCore(claim,null,false,true);
    }
    /// <summary>
    /// Settles an HTTP attempt whose outcome is now known. If the task has already left
    /// reconciliation_required, its current status is returned unchanged, so repeated calls do
    /// nothing further.
    /// </summary>
    internal FixedHttpReconcileResult CompleteKnownHttpAttempt(ExecutionClaim claim,string adapterDigest,HttpFixtureResponse? response,byte[]? csv,bool stopped)
    {
        var initial=ReadHttpReconciliationStatus(claim,adapterDigest);if(initial.State!="reconciliation_required") return initial;
        var terminal=access.Transaction((database,transaction)=>
        {
            AssertHttpOriginal(database,transaction,claim,adapterDigest);var slot=GuardExecution(database,transaction,claim,Clock(),requireLease:false,allowReconciliation:true);
            // A refused delivery ends the attempt as canceled, and a stop without refusal ends it
            // as failed. Otherwise this transaction writes nothing.
            var canceled=HttpDeliveryRefused(database,transaction,claim);if(!stopped&&!canceled) return false;
            FinishKnownExecution(database,transaction,slot,canceled?"canceled":"failed",Clock());Event(database,transaction,"http_original_terminal_reconciled",claim.TaskId,Clock());return true;
        });
        if(!terminal)
        {
            // With no terminal shortcut, both the fixture response and the CSV are required. The
            // artifact is then checked and collected in reconciliation mode, outside the
            // transaction above.
            if(response is null||csv is null) throw ExecutionConflict("http_original_outcome_unresolved");
            var check=CheckExecutionArtifactCore(claim,csv,null,reconciliation:true);CollectExecutionCore(claim,response.Completion,csv,check,null,reconciliation:true);
        }
        // Status is read again so the caller sees the state after settlement.
        return ReadHttpReconciliationStatus(claim,adapterDigest);
    }
}
