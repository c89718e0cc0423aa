/*
 * Records the life of one fenced execution attempt in SQLite: its start, lease renewal, output
 * check, rejection, failure and quarantine. Every public step opens a transaction through
 * `access.Transaction` and first calls GuardExecution. GuardExecution ties the caller's
 * ExecutionClaim to the task's active attempt, its slot, fence, controller and lease, and the
 * order's terms digest. Most steps also call ValidateExecutionAuthorization before changing rows.
 * Finished attempts go through FinishKnownExecution, which releases the slot and held
 * reservations. Attempts whose worker may still be alive go through QuarantineExecution, which
 * leaves the task in `reconciliation_required` for later reconciliation.
 */
using Microsoft.Data.Sqlite;
using CalbeNix.Fixture;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CalbeNix.Node;
public sealed partial class NodeWorkStore {
    /// <summary>
    /// Marks a dispatched attempt as started and stores the actual process facts for it. For a CLI
    /// attempt, a repeat call with identical facts is accepted without changing anything.
    /// </summary>
    public void RecordExecutionStarted(ExecutionClaim claim, int? processId, DateTimeOffset processStartedAt, string workerIdentityRef, string adapterDigest, DateTimeOffset? now = default)
        => access.Transaction(delegate (SqliteConnection database, SqliteTransaction transaction) {
            var clock = Clock(now);
            var current = GuardExecution(database, transaction, claim, clock);
            // CLI needs a positive process id, HTTP must have none, and Codex may have none or a
            // positive one. The start time may be at most 1000 ms before the attempt was created
            // and at most 1 s after the clock. Example: if CreatedAt is 5000 ms, a start at 4000
            // ms passes and 3999 ms is rejected.
            if (!Id(workerIdentityRef) || !HashText(adapterDigest) || current.Profile == CliProfile && (processId is null or <= 0) || current.Profile == HttpProfile && processId is not null || current.Profile == CodexProfile && processId is <= 0 || processStartedAt.ToUnixTimeMilliseconds() < current.CreatedAt - 1000 || processStartedAt > clock.AddSeconds(1))
                throw Invalid("invalid_execution_start", "执行登记必须绑定本次已批准适配器和实际启动事实。");
            ValidateExecutionAuthorization(database, transaction, current.Work, current.GrantId, clock);
            // An already started CLI attempt is treated as a retry. It succeeds only if the stored
            // runtime row matches every fact; HTTP and Codex attempts can never be started twice.
            if (current.AttemptState == "started") {
                if (current.Profile is HttpProfile or CodexProfile) throw ExecutionConflict("execution_start_mismatch");
                using var read = Sql(database, transaction, "SELECT process_id,process_started_at_ms,worker_identity_ref,adapter_sha256 FROM execution_runtime WHERE attempt_id=$id", ("$id", current.AttemptId));
                using var existing = read.ExecuteReader();
                if (!existing.Read() || (existing.IsDBNull(0) ? null : (int?)existing.GetInt32(0)) != processId || existing.GetInt64(1) != processStartedAt.ToUnixTimeMilliseconds() || existing.GetString(2) != workerIdentityRef || existing.GetString(3) != adapterDigest) throw ExecutionConflict("execution_start_mismatch");
                return true;
            }
            // The runtime row is inserted before the state changes. Each guarded update must then
            // hit exactly one row: the attempt must still be prepared and dispatched, and the task
            // must still be starting with this attempt active. Otherwise a conflict is raised.
            Run(database, transaction, "INSERT INTO execution_runtime VALUES($attempt,$pid,$started,$identity,$hash,$now)", ("$attempt", current.AttemptId), ("$pid", processId is null ? DBNull.Value : processId.Value), ("$started", processStartedAt.ToUnixTimeMilliseconds()), ("$identity", workerIdentityRef), ("$hash", adapterDigest), ("$now", clock.ToUnixTimeMilliseconds()));
            if (Run(database, transaction, "UPDATE execution_attempts SET state='started' WHERE attempt_id=$id AND state='prepared' AND worker_dispatched=1", ("$id", current.AttemptId)) != 1) throw ExecutionConflict("execution_start_mismatch");
            if (Run(database, transaction, "UPDATE tasks SET state='running',revision=revision+1,updated_at_ms=$now WHERE task_id=$id AND state='starting' AND active_attempt_id=$attempt", ("$id", current.Work.TaskId), ("$attempt", current.AttemptId), ("$now", clock.ToUnixTimeMilliseconds())) != 1) throw ExecutionConflict("execution_start_mismatch");
            Event(database, transaction, "fixed_execution_started", current.Work.TaskId, clock);
            return true;
        });

    /// <summary>
    /// Extends the slot lease to 30 seconds past the clock. This only works while the slot is still
    /// active for the same task, fence and controller, so a superseded controller gets
    /// `stale_execution_fence`.
    /// </summary>
    public void RenewExecutionLease(ExecutionClaim claim, DateTimeOffset? now = default) => access.Transaction(delegate (SqliteConnection database, SqliteTransaction transaction) {
        var clock = Clock(now);
        var current = GuardExecution(database, transaction, claim, clock);
        ValidateExecutionAuthorization(database, transaction, current.Work, current.GrantId, clock);
        if (Run(database, transaction, "UPDATE execution_slots SET lease_until_ms=$lease WHERE slot_id=$slot AND task_id=$task AND fence=$fence AND controller_instance=$controller AND state='active'", ("$lease", clock.AddSeconds(30).ToUnixTimeMilliseconds()), ("$slot", current.SlotId), ("$task", current.Work.TaskId), ("$fence", current.Fence), ("$controller", current.Controller)) != 1) throw ExecutionConflict("stale_execution_fence");
        return true;
    });

    /// <summary>
    /// Public entry point; runs the provider check without reconciliation, so GuardExecution
    /// requires a live lease.
    /// </summary>
    public ProviderCheck CheckExecutionArtifact(ExecutionClaim claim, byte[] csv, DateTimeOffset? now = default)
        => CheckExecutionArtifactCore(claim, csv, now, reconciliation: false);

    /// <summary>
    /// Reads the attempt's input first, then opens a separate transaction to fetch the task terms.
    /// A lease is demanded only outside reconciliation, and the `reconciliation_required` state is
    /// accepted only during it.
    /// </summary>
    private ProviderCheck CheckExecutionArtifactCore(ExecutionClaim claim, byte[] csv, DateTimeOffset? now, bool reconciliation) {
        var input = ReadExecutionInputCore(claim, now, requireAuthorization: false, reconciliation);
        var terms = access.Transaction(delegate (SqliteConnection database, SqliteTransaction transaction) {
            var current = GuardExecution(database, transaction, claim, Clock(now), reconciliation is false, allowReconciliation: reconciliation);
            return current.Work.Terms;
        });
        // No rows are written; the returned report is later passed to collection or rejection by
        // the caller.
        return ProviderReport(terms, input, csv);
    }

    /// <summary>
    /// Public wrapper that collects outside reconciliation.
    /// </summary>
    public ObjectMetadata CollectExecution(ExecutionClaim claim, AdapterCompletion completion, byte[] csv, ProviderCheck check, DateTimeOffset? now = default)
        => CollectExecutionCore(claim, completion, csv, check, now, reconciliation: false);

    /// <summary>
    /// Stores a failed provider check instead of the artifact, then finishes the attempt as failed.
    /// Outside reconciliation the attempt must be started and the task running. In both modes
    /// exactly one runtime row must exist.
    /// </summary>
    private void RecordRejectedExecutionArtifact(ExecutionClaim claim, AdapterCompletion completion, ProviderCheck check, DateTimeOffset? now, bool reconciliation = false) {
        EnsureExecutionSchema();
        access.Transaction(delegate (SqliteConnection database, SqliteTransaction transaction) {
            var clock = Clock(now);
            var current = GuardExecution(database, transaction, claim, clock, reconciliation is false, allowReconciliation: reconciliation);
            if (!reconciliation && (current.AttemptState != "started" || current.Work.State != "running") || Number(database, transaction, "SELECT count(*) FROM execution_runtime WHERE attempt_id=$id", ("$id", current.AttemptId)) != 1)
                throw ExecutionConflict("execution_not_started");
            // The check must be a failing one computed against these exact terms: same input
            // digest, policy id and policy revision. A passing check or one for other terms is
            // refused as a storage fault.
            if (check.Passed || current.Work.Terms.InputDigest != check.InputDigest ||
                current.Work.Terms.VerificationPolicy.PolicyId != check.PolicyId ||
                current.Work.Terms.VerificationPolicy.Revision != check.PolicyRevision)
                throw StorageFault();
            // Keeps the serialized check and completion together with their digests, so the
            // withheld result can still be explained without storing the CSV itself.
            Run(database, transaction,
                "INSERT INTO execution_rejections VALUES($task,$attempt,$owner,$input,$result,$policy,$revision,$check,$completion,$now)",
                ("$task", current.Work.TaskId), ("$attempt", current.AttemptId), ("$owner", current.Work.Buyer),
                ("$input", check.InputDigest), ("$result", check.ResultDigest), ("$policy", check.PolicyId),
                ("$revision", check.PolicyRevision), ("$check", JsonSerializer.Serialize(check, Wire)),
                ("$completion", JsonSerializer.Serialize(completion, Wire)), ("$now", clock.ToUnixTimeMilliseconds()));
            FinishKnownExecution(database, transaction, current, "failed", clock);
            Event(database, transaction, "provider_check_rejected_artifact_withheld", current.Work.TaskId, clock);
            return true;
        });
    }

    /// <summary>
    /// Only a fixed set of error codes is accepted, and the same code is written as the event name.
    /// </summary>
    public void FailExecution(ExecutionClaim claim, string safeCode, bool workerStopped, DateTimeOffset? now = default) {
        if (safeCode is not ("worker_timeout" or "adapter_failed" or "worker_unknown" or "worker_stopped" or "output_limit" or "input_unsupported" or "invalid_completion" or "storage_failure" or "unsupported_boundary"))
            throw Invalid("invalid_execution_error", "只能记录固定、安全的执行错误代码。");
        access.Transaction(delegate (SqliteConnection database, SqliteTransaction transaction) {
            var clock = Clock(now);
            // The lease is not required here, and a task in `cancel_requested` is accepted, so
            // failures can still be recorded after the lease has lapsed or cancellation has begun.
            var current = GuardExecution(database, transaction, claim, clock, requireLease: false, allowCancellation: true);
            // A stopped worker ends the attempt: as canceled if cancellation was requested,
            // otherwise as failed. If the worker is not known to have stopped, the attempt is
            // quarantined instead, so its slot is not freed while the process might still run.
            if (workerStopped) FinishKnownExecution(database, transaction, current, current.Work.State == "cancel_requested" ? "canceled" : "failed", clock);
            else QuarantineExecution(database, transaction, current.Work.TaskId, current.AttemptId, clock);
            Event(database, transaction, safeCode, current.Work.TaskId, clock);
            return true;
        });
    }

    /// <summary>
    /// Shared admission check. It returns an ExecutionRow only when the claim matches the live
    /// bindings for the task's active attempt; stale or malformed claims surface as conflicts, not
    /// as validation errors.
    /// </summary>
    private ExecutionRow GuardExecution(SqliteConnection database, SqliteTransaction transaction, ExecutionClaim? claim, DateTimeOffset clock, bool requireLease = true, bool allowCancellation = false, bool allowReconciliation = false) {
        // Slot ids are limited to 1 or 2, and the fence to 1 through MaxMoney.
        if (claim is null || !Id(claim.TaskId) || !Id(claim.OrderId) || !Id(claim.PrincipalId) || !Id(claim.AttemptId) || !Id(claim.ControllerInstance) ||
            claim.SlotId is < 1 or > 2 || claim.Fence is < 1 or > MaxMoney || !HashText(claim.TermsDigest))
            throw ExecutionConflict("stale_execution_fence");
        var work = Work(database, transaction, claim.PrincipalId, claim.TaskId, byOrder: false);
        // The order must match. The task state must be starting or running, unless the caller
        // allows cancellation or reconciliation.
        if (work.OrderId != claim.OrderId || work.State is not ("starting" or "running") && !(allowCancellation && work.State == "cancel_requested") && !(allowReconciliation && work.State == "reconciliation_required")) throw ExecutionConflict("stale_execution_fence");
        // Joins the task's active attempt to the slot holding the same slot id and fence. In
        // reconciliation the slot must be quarantined; otherwise it must be active.
        using var bound = Sql(database, transaction,
            "SELECT a.attempt_id,a.slot_id,a.fence,s.controller_instance,s.lease_until_ms,a.profile,a.state,a.created_at_ms\r\n" +
            "FROM tasks t JOIN execution_attempts a ON a.attempt_id=t.active_attempt_id\r\n" +
            "JOIN execution_slots s ON s.slot_id=a.slot_id AND s.task_id=t.task_id AND s.fence=a.fence\r\n" +
            "WHERE t.task_id=$task AND a.task_id=t.task_id AND a.worker_dispatched=1 AND s.state=$slot_state", ("$task", work.TaskId), ("$slot_state", allowReconciliation ? "quarantined" : "active"));
        using var row = bound.ExecuteReader();
        // A null controller or lease means the slot was released. In reconciliation only Codex or
        // HTTP attempts in state `unknown` qualify; otherwise the attempt must be prepared or
        // started.
        if (!row.Read() || row.IsDBNull(3) || row.IsDBNull(4) || row.GetString(0) != claim.AttemptId || row.GetInt32(1) != claim.SlotId ||
            row.GetInt64(2) != claim.Fence || row.GetString(3) != claim.ControllerInstance || row.GetString(5) is not (CliProfile or HttpProfile or CodexProfile) ||
            (allowReconciliation ? row.GetString(5) is not (CodexProfile or HttpProfile) || row.GetString(6) != "unknown" : row.GetString(6) is not ("prepared" or "started")))
            throw ExecutionConflict("stale_execution_fence");
        var lease = row.GetInt64(4);
        var profile = row.GetString(5);
        var attemptState = row.GetString(6);
        var attemptCreatedAt = row.GetInt64(7);
        // The reader is closed before further queries run on the same transaction.
        row.Close();
        // Checked against the lease read above, so an expired slot is refused even if its row
        // still says active.
        if (requireLease && lease <= clock.ToUnixTimeMilliseconds()) throw ExecutionConflict("execution_lease_expired");
        var order = ExecutionOrder(database, transaction, work);
        // The claim's digest must equal the order's digest, and re-serializing the claim's terms
        // with the Wire options must hash to that same digest. This binds the terms object the
        // worker carries to the ordered terms.
        if (order.Terms != claim.TermsDigest || claim.Terms is null || Digest(JsonSerializer.SerializeToUtf8Bytes(claim.Terms, Wire)) != order.Terms) throw ExecutionConflict("execution_terms_mismatch");
        ValidateExecutionTerms(work.Terms);
        return new(work, claim.AttemptId, claim.SlotId, claim.Fence, claim.ControllerInstance, lease, profile, attemptState, attemptCreatedAt, order.GrantId, order.Terms);
    }

    /// <summary>
    /// Returns the order's grant and terms digest, and also checks that the order's quote still
    /// hashes to the same terms. A missing order or a mismatch is treated as a storage fault.
    /// </summary>
    private static (string GrantId, string Terms) ExecutionOrder(SqliteConnection database, SqliteTransaction transaction, WorkRow work) {
        using var read = Sql(database, transaction, "SELECT grant_id,terms_digest,quote_id FROM orders WHERE order_id=$id AND principal_id=$owner", ("$id", work.OrderId), ("$owner", work.Buyer));
        using var row = read.ExecuteReader();
        if (!row.Read()) throw StorageFault();
        var grant = row.GetString(0);
        var terms = row.GetString(1);
        var quoteId = row.GetString(2);
        row.Close();
        if (Quote(database, transaction, work.Buyer, quoteId).Digest != terms) throw StorageFault();
        return (grant, terms);
    }

    /// <summary>
    /// Requires a fresh authority for the buyer before the attempt can advance. The buyer must be
    /// unrevoked and hold, at its current credential epoch, an unrevoked node-access credential for
    /// this node that has not expired. Otherwise a 403 is raised.
    /// </summary>
    private long ValidateExecutionAuthorization(SqliteConnection database, SqliteTransaction transaction, WorkRow work, string grant, DateTimeOffset clock) {
        using var principal = Sql(database, transaction,
            "SELECT p.credential_epoch FROM principals p WHERE p.principal_id=$owner AND p.revoked=0 AND EXISTS(\r\n" +
            "    SELECT 1 FROM credentials c WHERE c.principal_id=p.principal_id AND c.credential_epoch=p.credential_epoch\r\n" +
            "    AND c.revoked=0 AND c.purpose='node-access' AND c.node_audience=$audience AND c.expires_at_ms>$now)",
            ("$owner", work.Buyer), ("$audience", root.Identity.NodeId), ("$now", clock.ToUnixTimeMilliseconds()));
        if (principal.ExecuteScalar() is not long epoch)
            throw new NodeFault(403, "execution_authorization_unavailable", "没有可开始新动作的新鲜主体授权。", false, "修正请求后再试。");
        // The grant is checked with `requireUses: false`, so the grant's uses are not required
        // here.
        access.ValidateGrantInTransaction(database, transaction, new AuthenticatedNodePrincipal(work.Buyer, epoch), Probe(grant, work.Terms.InputRef, work.Terms.TotalCap, work.Terms.ServiceId, work.Terms.Action), clock, requireUses: false);
        // Exactly one held reservation for this order and grant must equal the total cap; after
        // FinishKnownExecution releases it, this check fails.
        if (Number(database, transaction, "SELECT count(*) FROM grant_reservations WHERE order_id=$order AND grant_id=$grant AND amount_minor=$cap AND state='held'", ("$order", work.OrderId), ("$grant", grant), ("$cap", work.Terms.TotalCap.AmountMinor)) != 1) throw StorageFault();
        AssertSimulationFunds(database, transaction, work, clock);
        return epoch;
    }

    private static void ValidateExecutionTerms(QuoteTerms terms) => InstalledServiceCatalog.ValidateExecutionTerms(terms);

    /// <summary>
    /// Builds the provider check report with the policy ids and the digests of input and output.
    /// Image delivery output goes straight to the catalog verifier; every other service must first
    /// pass the CSV checks.
    /// </summary>
    private static ProviderCheck ProviderReport(QuoteTerms terms, byte[] input, byte[] csv) {
        if (terms.ServiceId == "image.delivery.v1") {
            var image = InstalledServiceCatalog.Verify(terms, input, csv);
            return new(terms.VerificationPolicy.PolicyId, terms.VerificationPolicy.Revision, image.VerifierId,
                image.Version, Digest(input), Digest(csv), image.Passed, image.Reasons.ToArray());
        }
        // Rejects empty output, output larger than OutputLimit, and output starting with the three
        // bytes the message names as a BOM.
        if (csv is null || csv.Length is < 1 or > OutputLimit || csv.AsSpan().StartsWith(new byte[] { 239, 187, 191 }))
            throw Invalid("invalid_execution_artifact", "结果必须是有限且不含 BOM 的 UTF-8 CSV。");
        try {
            // A strict UTF-8 decoder throws on any invalid byte sequence, so malformed output is
            // turned into a validation error here. The decoded text is discarded.
            _ = new UTF8Encoding(false, true).GetString(csv);
        }
        catch (DecoderFallbackException) {
            throw Invalid("invalid_execution_artifact", "结果必须是有效 UTF-8 CSV。");
        }
        var result = InstalledServiceCatalog.Verify(terms, input, csv);
        return new(terms.VerificationPolicy.PolicyId, terms.VerificationPolicy.Revision, result.VerifierId, result.Version, Digest(input), Digest(csv), result.Passed, result.Reasons.ToArray());
    }

    /// <summary>
    /// Accepts only a completed completion for this task, attempt and fence that names the
    /// catalog's result artifact and has no error code. Its meter must show 0 to 10000 input and
    /// output records.
    /// </summary>
    private static void ValidateCompletion(ExecutionClaim claim, AdapterCompletion? completion)
    {
        if (claim is null || completion is null || completion.TaskId != claim.TaskId || completion.AttemptId != claim.AttemptId ||
            completion.FencingToken != claim.Fence || completion.ExecutionStatus != "completed" || completion.ArtifactName != InstalledServiceCatalog.ResultName(claim.Terms) || completion.SafeErrorCode is not null || completion.Meter is null ||
            completion.Meter.InputRecords is < 0 or > 10000 || completion.Meter.OutputRecords is < 0 or > 10000)
            throw Invalid("invalid_adapter_completion", "完成声明必须精确绑定当前任务、尝试、栅栏和固定产物。");
    }

    /// <summary>
    /// Ends the attempt in the given state. It moves the task, finishes the attempt, releases the
    /// slot and frees held reservations. Every step but the last must change exactly one row.
    /// </summary>
    private static void FinishKnownExecution(SqliteConnection database, SqliteTransaction transaction, ExecutionRow current, string state, DateTimeOffset clock) {
        // The `unknown` state and the quarantined slot are accepted only for a Codex or HTTP
        // attempt that is already `unknown`, which is the reconciliation path.
        var reconciled = current.AttemptState == "unknown" && current.Profile is CodexProfile or HttpProfile;
        if (Run(database, transaction, "UPDATE tasks SET state=$state,revision=revision+1,updated_at_ms=$now WHERE task_id=$task AND active_attempt_id=$attempt AND (state IN('starting','running','cancel_requested') OR ($reconciled=1 AND state='reconciliation_required'))", ("$state", state), ("$now", clock.ToUnixTimeMilliseconds()), ("$task", current.Work.TaskId), ("$attempt", current.AttemptId), ("$reconciled", reconciled ? 1 : 0)) != 1)
            throw ExecutionConflict("stale_execution_fence");
        if (Run(database, transaction, "UPDATE execution_attempts SET state='finished' WHERE attempt_id=$id AND (state IN('prepared','started') OR ($reconciled=1 AND state='unknown'))", ("$id", current.AttemptId), ("$reconciled", reconciled ? 1 : 0)) != 1) throw ExecutionConflict("stale_execution_fence");
        // Clearing task, controller and lease makes any later GuardExecution with the old claim
        // fail on the null columns.
        if (Run(database, transaction, "UPDATE execution_slots SET state='idle',task_id=NULL,controller_instance=NULL,lease_until_ms=NULL WHERE slot_id=$slot AND task_id=$task AND fence=$fence AND controller_instance=$controller AND state=$slot_state", ("$slot", current.SlotId), ("$task", current.Work.TaskId), ("$fence", current.Fence), ("$controller", current.Controller), ("$slot_state", reconciled ? "quarantined" : "active")) != 1) throw ExecutionConflict("stale_execution_fence");
        // Affected rows are not counted, so an order with no held reservation still finishes.
        Run(database, transaction, "UPDATE grant_reservations SET state='released' WHERE order_id=$id AND state='held'", ("$id", current.Work.OrderId));
        Event(database, transaction, "fixed_execution_" + state, current.Work.TaskId, clock);
    }

    /// <summary>
    /// Moves the task to `reconciliation_required`, the attempt to `unknown` and every slot of the
    /// task to `quarantined`. Row counts are not checked, so a task outside the listed states keeps
    /// its state while the attempt and slots still change.
    /// </summary>
    private static void QuarantineExecution(SqliteConnection database, SqliteTransaction transaction, string task, string attempt, DateTimeOffset clock) {
        Run(database, transaction, "UPDATE tasks SET state='reconciliation_required',revision=revision+1,updated_at_ms=$now WHERE task_id=$task AND active_attempt_id=$attempt AND state IN('starting','running','cancel_requested')", ("$now", clock.ToUnixTimeMilliseconds()), ("$task", task), ("$attempt", attempt));
        Run(database, transaction, "UPDATE execution_attempts SET state='unknown' WHERE attempt_id=$attempt", ("$attempt", attempt));
        Run(database, transaction, "UPDATE execution_slots SET state='quarantined' WHERE task_id=$task", ("$task", task));
        Event(database, transaction, "fixed_execution_unknown", task, clock);
    }

    /// <summary>
    /// Finds active slots whose lease has passed and whose dispatched attempt of a known profile is
    /// still the task's active one, for a task still starting, running or awaiting cancellation.
    /// </summary>
    private static void QuarantineExpiredExecutions(SqliteConnection database, SqliteTransaction transaction, DateTimeOffset clock) {
        var rows = new List<(string task, string attempt)>();
        using (var stale = Sql(database, transaction,
            "SELECT t.task_id,a.attempt_id FROM execution_slots s JOIN tasks t ON t.task_id=s.task_id\r\n" +
            "JOIN execution_attempts a ON a.attempt_id=t.active_attempt_id AND a.task_id=t.task_id AND a.slot_id=s.slot_id AND a.fence=s.fence\r\n" +
            "WHERE s.state='active' AND s.lease_until_ms<=$now AND a.worker_dispatched=1 AND a.profile IN($cli,$http,$codex)\r\n" +
            "    AND t.state IN('starting','running','cancel_requested')",
            ("$now", clock.ToUnixTimeMilliseconds()), ("$cli", CliProfile), ("$http", HttpProfile), ("$codex", CodexProfile)))
        using (var found = stale.ExecuteReader())
            while (found.Read()) rows.Add((found.GetString(0), found.GetString(1)));
        // Rows are gathered first so the reader is disposed before QuarantineExecution issues its
        // updates on the same transaction.
        foreach (var (task, attempt) in rows) QuarantineExecution(database, transaction, task, attempt, clock);
    }
}
