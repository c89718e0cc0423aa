/*
 * Completes browser connection handshakes against a client scope the owner already approved, and
 * hands queued tasks to execution slots under a lease and a fence number. CompleteApprovedIntent
 * checks the scope and stored service range first. Then, in one transaction, it checks the intent
 * against the endpoint binding, detects conflicting request rows, and either reuses an existing
 * approval or inserts a request row and approves it. PrepareNextExecution claims the lowest idle
 * slot and the fairest queued task, raises the slot fence, and records the attempt. The claim it
 * returns is what AssertExecutionCanContinue, ReadExecutionInput and AssertExecutionRecipients
 * later pass to GuardExecution, while ReconcileControllerRestart quarantines dispatched attempts
 * held by another controller instance.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using CalbeNix.Shared;

namespace CalbeNix.Node;

public sealed partial class NodeWorkStore
{
    /// <summary>
    /// Throws a non-retryable 409 unless the scope exists, belongs to this node, carries a
    /// well-formed digest, and recomputing ScopeReviewDigest over its fields gives back that same
    /// digest; a field edited after review changes the recomputed value and is rejected.
    /// </summary>
    private void AssertScopeIdentity(ClientScopeReview scope)
    {
        if (scope is null || scope.NodeId != root.Identity.NodeId
            || !RelayConnectionIntentProtocol.Digest(scope.ReviewDigest)
            || ScopeReviewDigest(scope) != scope.ReviewDigest) throw CompleteSessionFault(
            "complete_session_scope_changed",
            "需使用本人已批准的原完整范围，不更换客户或许可。");
    }
    /// <summary>
    /// Approves an exact relay connection intent under a previously approved scope; an identical
    /// retry returns the existing approval, while anything that differs from the stored request or
    /// approval is refused rather than overwritten.
    /// </summary>
    internal BrowserHandshakeStatus CompleteApprovedIntent(
        ClientScopeReview scope,
        RelayConnectionIntent intent)
    {
        // The schema and the scope's self-consistency are checked before any state is read, so a
        // tampered scope never reaches the delivery or credential lookups.
        EnsureBrowserSchema(); AssertScopeIdentity(scope);
        if (!NodeExecutionProfile.StoredRelayServiceScopeMatches(root, scope))
            throw CompleteSessionFault(
                "complete_session_scope_changed",
                "原已配置服务范围已变化，请重新核对原许可。");
        // The delivery and credential are read once, outside the transaction, and the same values
        // are handed to every scope read and approval call below.
        CredentialDelivery delivery = OriginalClientDelivery(scope.ClientId);
        string credential = ReadBrowserCredential(delivery);
        InstalledServiceCatalog.AssertNewAdmission(root, scope.ServiceId);
        return access.Transaction((database, transaction) =>
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // Rejects an intent that fails protocol validation at this instant or names another
            // node, and rejects a scope that has expired; an intent that carries a service expiry
            // must also be in state "ready".
            if (!RelayConnectionIntentProtocol.Valid(intent, now)
                || intent.NodeId != scope.NodeId || scope.ExpiresAt <= now
                || intent.ServiceExpiresAtMs is not null && intent.State != "ready")
                throw CompleteSessionFault(
                    "complete_session_intent_invalid",
                    "准确申请或原批准范围已失效，不自动续期。");
            // A missing service expiry stays null and is compared as null against any stored
            // approval, so an approval made with an expiry does not match a retry without one.
            DateTimeOffset? serviceUntil = intent.ServiceExpiresAtMs is { } encodedServiceUntil
                ? DateTimeOffset.FromUnixTimeMilliseconds(encodedServiceUntil) : null;
            // The binding is read inside the transaction with the same clock value, so the checks
            // below and the inserted request row see one consistent endpoint revision.
            EndpointBinding binding = ClientAccessBinding(
                database, transaction, now);
            // The node and generation parsed from the binding's base URL must equal the intent's,
            // and the service end must fit both the binding and the scope. Example: binding
            // expires at 1000 ms, scope at 900 ms, intent service end 950 ms, so 950 > 900 and the
            // intent is refused.
            if (!RelayAddress.Parse(
                    binding.BaseUrl, intent.Origin ?? "https://relay-host.example",
                    out string expectedNode, out string expectedGeneration)
                || expectedNode != intent.NodeId
                || expectedGeneration != intent.Generation
                || RelayConnectionIntentProtocol.ServiceUntil(intent)
                    > binding.ExpiresAt.ToUnixTimeMilliseconds()
                || RelayConnectionIntentProtocol.ServiceUntil(intent)
                    > scope.ExpiresAt.ToUnixTimeMilliseconds())
                throw CompleteSessionFault(
                    "complete_session_binding_changed",
                    "只接受本人已批准节点和本轮连接中的准确申请。");
            // Request rows are looked up separately by reference and by cookie digest, so a cookie
            // that is already attached to a different reference is caught as well.
            BrowserHandshakeRow? exactReference = HandshakeRequest(
                database, transaction, "request_ref=$value",
                intent.RequestRef);
            BrowserHandshakeRow? exactCookie = HandshakeRequest(
                database, transaction, "cookie_digest=$value",
                intent.CookieDigest);
            // An existing row for this reference must match the intent's cookie, binding,
            // revision, creation and expiry exactly, and an existing row for this cookie must
            // carry this reference; replaying the exact same intent passes, and any drift is a
            // conflict.
            if (exactReference is not null
                && (exactReference.CookieDigest != intent.CookieDigest
                    || exactReference.BindingId != binding.BindingId
                    || exactReference.Revision != binding.EndpointRevision
                    || exactReference.CreatedAt.ToUnixTimeMilliseconds()
                        != intent.CreatedAtMs
                    || exactReference.ExpiresAt.ToUnixTimeMilliseconds()
                        != intent.ExpiresAtMs)
                || exactCookie is not null
                    && exactCookie.Reference != intent.RequestRef)
                throw CompleteSessionFault(
                    "complete_session_request_conflict",
                    "原申请或浏览器凭据已绑定其他内容，不覆盖、不重新签发。");
            // When an approval already exists the scope is read without requiring calls, so a
            // retry is not refused just because calls were used after the first approval.
            bool alreadyApproved = exactReference?.ApprovedReview is not null;
            ClientScopeReview currentScope = ReadClientScope(
                database, transaction, delivery, credential, now,
                scope.PermissionId, requireCalls: !alreadyApproved);
            if (alreadyApproved)
            {
                // A retry must present the stored scope and service expiry. Current remaining
                // calls may only have fallen, and every other field must be unchanged. Example:
                // approved with 5 calls, now 3, passes; now 6, rejected. The comparison copies the
                // approved calls and digest in before testing equality.
                if (exactReference!.ApprovedReview!.ApprovedScope != scope
                    || exactReference.ApprovedReview.ServiceExpiresAt != serviceUntil
                    || currentScope.RemainingCalls > scope.RemainingCalls
                    || (currentScope with
                        {
                            RemainingCalls = scope.RemainingCalls,
                            ReviewDigest = scope.ReviewDigest
                        }) != scope)
                    throw CompleteSessionFault(
                        "complete_session_scope_changed",
                        "原批准客户或范围已变化，不复用为新授权。");
                // The stored review is reloaded so the approval call gets the original review
                // digest instead of a newly built one.
                BrowserHandshakeReview approvedReview = ApprovedHandshakeReview(
                    database, transaction, exactReference, scope.ClientId, now);
                return ApproveBrowserHandshakeInTransaction(
                    database, transaction, delivery, credential, scope.ClientId,
                    exactReference, approvedReview.ReviewDigest, now, scope, serviceUntil);
            }
            // For a first approval the freshly read scope must equal the approved scope field for
            // field, remaining calls and digest included.
            if (currentScope != scope)
                throw CompleteSessionFault(
                    "complete_session_scope_changed",
                    "批准后原客户、许可、限额或有效期已变化，请核对原操作。");
            // A new request row is inserted only when none exists for this reference; a row found
            // by reference was already proven consistent above.
            if (exactReference is null)
            {
                // At most 8 unexpired requests with no delivery yet may wait on one binding; the
                // ninth gets a 429 instead of a new row.
                using (SqliteCommand count = Sql(
                       database, transaction,
                       "SELECT count(*) FROM browser_handshake_requests WHERE binding_id=$binding AND delivery_ref IS NULL AND expires_at_ms>$now",
                       ("$binding", binding.BindingId),
                       ("$now", now.ToUnixTimeMilliseconds())))
                    if (Convert.ToInt64(count.ExecuteScalar()) >= 8)
                        throw HandshakeFault(
                            "browser_handshake_pending_limit",
                            "本轮待批准连接已满，不新增身份或许可。",
                            429);
                // The last three columns start as NULL, and the row is read back so the approval
                // below works on the stored form rather than on the intent.
                Run(database, transaction,
                    "INSERT INTO browser_handshake_requests VALUES($ref,$cookie,$binding,$revision,$created,$expires,NULL,NULL,NULL)",
                    ("$ref", intent.RequestRef), ("$cookie", intent.CookieDigest),
                    ("$binding", binding.BindingId),
                    ("$revision", binding.EndpointRevision),
                    ("$created", intent.CreatedAtMs),
                    ("$expires", intent.ExpiresAtMs));
                exactReference = RequireHandshakeRequest(
                    database, transaction, intent.RequestRef);
            }
            // The review is built from the client review read in this transaction, and its digest
            // becomes the approval's reference.
            BrowserHandshakeReview review = NewHandshakeReview(
                exactReference, ClientReview(
                    database, transaction, delivery, credential, now,
                    scope.PermissionId, serviceUntil), scope, serviceUntil);
            return ApproveBrowserHandshakeInTransaction(
                database, transaction, delivery, credential, scope.ClientId,
                exactReference!, review.ReviewDigest, now, scope, serviceUntil);
        });
    }
    /// <summary>
    /// Every complete-session fault is a 409 marked non-retryable, since repeating the same request
    /// cannot succeed.
    /// </summary>
    private static NodeFault CompleteSessionFault(string code, string message) =>
        new(409, code, message, retryable: false, "修正请求后再试。");

    /// <summary>
    /// Creates the execution tables and indexes idempotently. Triggers abort any update of results
    /// or runtime rows and any update or delete of rejection rows. Digest columns must be 64
    /// characters and JSON columns must be valid JSON. The lambda returns true only because
    /// Transaction needs a value.
    /// </summary>
    private void EnsureExecutionSchema() => access.Transaction((database, transaction) =>
    {
        Run(database, transaction,
            """
            CREATE TABLE IF NOT EXISTS execution_runtime(
                attempt_id TEXT PRIMARY KEY REFERENCES execution_attempts(attempt_id),
                process_id INTEGER CHECK(process_id IS NULL OR process_id>0),
                process_started_at_ms INTEGER NOT NULL,worker_identity_ref TEXT NOT NULL,
                adapter_sha256 TEXT NOT NULL CHECK(length(adapter_sha256)=64),registered_at_ms INTEGER NOT NULL) STRICT;
            CREATE UNIQUE INDEX IF NOT EXISTS execution_task_owned ON tasks(task_id,principal_id);
            CREATE TABLE IF NOT EXISTS execution_results(
                task_id TEXT PRIMARY KEY,attempt_id TEXT NOT NULL UNIQUE REFERENCES execution_attempts(attempt_id),
                object_id TEXT NOT NULL UNIQUE,principal_id TEXT NOT NULL,
                input_digest TEXT NOT NULL CHECK(length(input_digest)=64),result_digest TEXT NOT NULL CHECK(length(result_digest)=64),
                policy_id TEXT NOT NULL,policy_revision INTEGER NOT NULL CHECK(policy_revision>=1),
                provider_check_json TEXT NOT NULL CHECK(json_valid(provider_check_json)),
                completion_json TEXT NOT NULL CHECK(json_valid(completion_json)),created_at_ms INTEGER NOT NULL,
                FOREIGN KEY(task_id,principal_id) REFERENCES tasks(task_id,principal_id),
                FOREIGN KEY(object_id,principal_id) REFERENCES objects(object_id,principal_id)) STRICT;
            CREATE TRIGGER IF NOT EXISTS immutable_execution_result_update BEFORE UPDATE ON execution_results
                BEGIN SELECT RAISE(ABORT,'immutable_execution_result'); END;
            CREATE TRIGGER IF NOT EXISTS immutable_execution_runtime_update BEFORE UPDATE ON execution_runtime
                BEGIN SELECT RAISE(ABORT,'immutable_execution_runtime'); END;
            CREATE TABLE IF NOT EXISTS execution_rejections(
                task_id TEXT PRIMARY KEY,attempt_id TEXT NOT NULL UNIQUE REFERENCES execution_attempts(attempt_id),
                principal_id TEXT NOT NULL,input_digest TEXT NOT NULL CHECK(length(input_digest)=64),
                result_digest TEXT NOT NULL CHECK(length(result_digest)=64),policy_id TEXT NOT NULL,
                policy_revision INTEGER NOT NULL CHECK(policy_revision>=1),
                provider_check_json TEXT NOT NULL CHECK(json_valid(provider_check_json)),
                completion_json TEXT NOT NULL CHECK(json_valid(completion_json)),created_at_ms INTEGER NOT NULL,
                FOREIGN KEY(task_id,principal_id) REFERENCES tasks(task_id,principal_id)) STRICT;
            CREATE TRIGGER IF NOT EXISTS immutable_execution_rejection_update BEFORE UPDATE ON execution_rejections
                BEGIN SELECT RAISE(ABORT,'immutable_execution_rejection'); END;
            CREATE TRIGGER IF NOT EXISTS immutable_execution_rejection_delete BEFORE DELETE ON execution_rejections
                BEGIN SELECT RAISE(ABORT,'immutable_execution_rejection'); END;
            """); return true;
    });

    /// <summary>
    /// Atomically claims one queued task for a controller, or returns null when paused without
    /// draining, when no slot is idle, or when no task qualifies.
    /// </summary>
    public ExecutionClaim? PrepareNextExecution(
        string controllerInstance, string profile, DateTimeOffset? now = null,
        string? allowedPrincipal = null, string? allowedService = null)
    {
        // The controller and any principal filter must be valid ids, the profile must be one of
        // the three fixed adapters, and any service filter must name an installed version "1"
        // service.
        if (!Id(controllerInstance)
            || profile is not (CliProfile or HttpProfile or CodexProfile)
                || allowedPrincipal is not null
                && !Id(allowedPrincipal)
                || allowedService is not null
                && InstalledServiceCatalog.Find(allowedService, "1") is null)
            throw Invalid("unsupported_execution_profile",
                "只能由本机控制器领取已批准的固定适配器任务。");
        // The Codex profile and the text.organize.v1 service filter go together both ways: Codex
        // with no filter is refused, and CLI filtered to text.organize.v1 is refused; CLI with no
        // filter passes, and the SQL below keeps text tasks from it.
        if ((profile == CodexProfile) != (allowedService == "text.organize.v1"))
            throw Invalid("unsupported_execution_profile",
                "短文任务只能由专用 Codex 接头领取。");
        EnsureExecutionSchema();
        return access.Transaction((database, transaction) =>
        {
            DateTimeOffset at = Clock(now);
            // Expired executions are quarantined before the pause check and slot selection, so the
            // idle-slot query sees their current state.
            QuarantineExpiredExecutions(database, transaction, at);
            if (IsPaused(database, transaction) && !IsDraining(database, transaction)) return null;
            RejectIneligibleQueued(database, transaction, at);
            long? slot = null;
            // The lowest-numbered idle slot is chosen, so claims fill slots in a fixed order.
            using (var idle = Sql(database, transaction,
                       "SELECT slot_id FROM execution_slots WHERE state='idle' ORDER BY slot_id LIMIT 1"))
                if (idle.ExecuteScalar() is long value) slot = value;
            if (slot is null) return null;
            string? taskId = null; string? buyer = null;
            // Fair dispatch: principals never dispatched sort as 0 and go first, then the oldest
            // last dispatch, then principal id, task creation and task id to break ties.
            using (var select = Sql(database, transaction,
                       """
                       SELECT t.task_id,t.principal_id FROM tasks t JOIN orders o ON o.order_id=t.order_id JOIN quotes q ON q.quote_id=o.quote_id
                       LEFT JOIN principal_dispatch p ON p.principal_id=t.principal_id
                       WHERE t.state='queued' AND ($principal IS NULL OR t.principal_id=$principal)
                       AND ($service IS NULL OR json_extract(q.terms_bytes,'$.service_id')=$service)
                       AND (($profile=$codex AND json_extract(q.terms_bytes,'$.service_id')=$text)
                           OR ($profile!=$codex AND json_extract(q.terms_bytes,'$.service_id')!=$text))
                       ORDER BY coalesce(p.last_dispatched_at_ms,0),t.principal_id,t.created_at_ms,t.task_id LIMIT 1
                       """, ("$principal", (object?)allowedPrincipal ?? DBNull.Value),
                           ("$service", (object?)allowedService ?? DBNull.Value),
                           ("$profile", profile), ("$codex", CodexProfile),
                           ("$text", "text.organize.v1")))
                using (var reader = select.ExecuteReader())
                    if (reader.Read())
                    { taskId = reader.GetString(0); buyer = reader.GetString(1); }
            if (taskId is null) return null;
            // Work, order boundary, authorization and terms are all validated before anything is
            // written, so a failing task leaves the slot and the queue unchanged.
            var work = Work(database, transaction, buyer!, taskId, byOrder: false);
            var boundary = ExecutionOrder(database, transaction, work);
            ValidateExecutionAuthorization(database, transaction, work,
                boundary.GrantId, at);
            ValidateExecutionTerms(work.Terms);
            // The fence rises by one per claim, e.g. 7 becomes 8, and is stored on both slot and
            // attempt, so a holder of an older claim no longer matches the slot.
            long fence = checked(Number(database, transaction,
                "SELECT fence FROM execution_slots WHERE slot_id=$slot", ("$slot", slot.Value)) + 1);
            if (fence > MaxMoney) throw StorageFault();
            string attemptId = "attempt-" + Guid.NewGuid().ToString("N");
            // The lease runs 30 seconds from the claim time.
            long until = at.AddSeconds(30).ToUnixTimeMilliseconds();
            // Both updates repeat their expected state in the WHERE clause and must touch exactly
            // one row; otherwise the fault aborts the whole transaction.
            if (Run(database, transaction,
                    "UPDATE execution_slots SET task_id=$task,fence=$fence,state='active',controller_instance=$controller,lease_until_ms=$lease WHERE slot_id=$slot AND state='idle'",
                    ("$task", taskId), ("$fence", fence), ("$controller", controllerInstance),
                    ("$lease", until), ("$slot", slot.Value)) != 1) throw StorageFault();
            if (Run(database, transaction,
                    "UPDATE tasks SET state='starting',revision=revision+1,updated_at_ms=$now,active_attempt_id=$attempt WHERE task_id=$task AND state='queued'",
                    ("$now", at.ToUnixTimeMilliseconds()), ("$attempt", attemptId), ("$task", taskId)) != 1)
                throw StorageFault();
            Run(database, transaction, "INSERT INTO execution_attempts VALUES($attempt,$task,$slot,$fence,$profile,'prepared',1,$now)",
                ("$attempt", attemptId), ("$task", taskId), ("$slot", slot.Value), ("$fence", fence),
                ("$profile", profile), ("$now", at.ToUnixTimeMilliseconds()));
            // Dispatch stamps strictly increase even when the clock stalls or steps back. Example:
            // now 5000 and the highest stored stamp 5000 give 5001, keeping the fair ordering
            // stable.
            long markedAt = Math.Max(at.ToUnixTimeMilliseconds(),
                checked(Number(database, transaction,
                    "SELECT coalesce(max(last_dispatched_at_ms),0) FROM principal_dispatch") + 1));
            Run(database, transaction,
                "INSERT INTO principal_dispatch VALUES($owner,$now) ON CONFLICT(principal_id) DO UPDATE SET last_dispatched_at_ms=excluded.last_dispatched_at_ms",
                ("$owner", buyer), ("$now", markedAt));
            Event(database, transaction, "fixed_execution_dispatch_registered", taskId, at);
            return new ExecutionClaim(taskId, work.OrderId, buyer!, attemptId, (int)slot.Value,
                fence, controllerInstance, Stamp(DateTimeOffset.FromUnixTimeMilliseconds(until)),
                work.Terms, boundary.Terms);
        });
    }

    /// <summary>
    /// Re-checks a live claim: the lease must still hold, cancellation turns into a conflict, and
    /// the grant is validated again at the current time.
    /// </summary>
    public void AssertExecutionCanContinue(ExecutionClaim claim) => access.Transaction((database, transaction) =>
    {
        DateTimeOffset now = Clock(null);
        ExecutionRow row = GuardExecution(database, transaction, claim, now, requireLease: true);
        if (row.Work.State == "cancel_requested") throw ExecutionConflict("execution_canceled");
        ValidateExecutionAuthorization(database, transaction, row.Work, row.GrantId, now);
        return true;
    });

    /// <summary>
    /// Quarantines every dispatched attempt whose active slot, with a matching fence, is held by
    /// any controller other than the one now starting and whose task is still starting, running or
    /// cancel-requested.
    /// </summary>
    public void ReconcileControllerRestart(string controllerInstance)
    {
        if (!Id(controllerInstance)) throw Invalid("invalid_controller", "无效控制器身份。");
        EnsureExecutionSchema();
        access.Transaction((database, transaction) =>
        {
            var stale = new List<(string TaskId, string AttemptId)>();
            // Matches are collected into a list first, so the reader is closed before the
            // quarantine commands run.
            using (var select = Sql(database, transaction,
                       "SELECT t.task_id,a.attempt_id FROM tasks t JOIN execution_attempts a ON a.attempt_id=t.active_attempt_id\r\nJOIN execution_slots s ON s.task_id=t.task_id AND s.slot_id=a.slot_id AND s.fence=a.fence\r\nWHERE s.state='active' AND s.controller_instance!=$controller AND a.worker_dispatched=1\r\nAND a.profile IN($cli,$http,$codex) AND t.state IN('starting','running','cancel_requested')",
                       ("$controller", controllerInstance), ("$cli", CliProfile), ("$http", HttpProfile),
                       ("$codex", CodexProfile)))
                using (var reader = select.ExecuteReader())
                    while (reader.Read()) stale.Add((reader.GetString(0), reader.GetString(1)));
            foreach (var item in stale)
                QuarantineExecution(database, transaction, item.TaskId, item.AttemptId,
                    Clock(null));
            return true;
        });
    }
    /// <summary>
    /// The normal path reads the input only while the lease holds and the grant still validates.
    /// </summary>
    public byte[] ReadExecutionInput(ExecutionClaim claim, DateTimeOffset? now = null)
        => ReadExecutionInputCore(claim, now, requireAuthorization: true);

    /// <summary>
    /// Runs in three phases: a transaction confirms the claim and fetches the storage key, the file
    /// is read with no transaction held, and a second transaction confirms the claim again, so a
    /// lease lost during the read still fails. Reconciliation mode drops the lease requirement.
    /// </summary>
    private byte[] ReadExecutionInputCore(ExecutionClaim claim, DateTimeOffset? now,
        bool requireAuthorization, bool reconciliation = false)
    {
        var reference = access.Transaction((database, transaction) =>
        {
            DateTimeOffset at = Clock(now);
            ExecutionRow row = GuardExecution(database, transaction, claim, at,
                requireLease: !reconciliation, allowCancellation: false,
                allowReconciliation: reconciliation);
            if (requireAuthorization)
                ValidateExecutionAuthorization(database, transaction, row.Work,
                    row.GrantId, at);
            ObjectMetadata metadata = Metadata(database, transaction,
                row.Work.Buyer, row.Work.Terms.InputRef);
            // The metadata must show a media type accepted for the service, a size from 1 to
            // InputLimit, and the digest fixed in the order terms.
            if (!InstalledServiceCatalog.AcceptsInputMedia(row.Work.Terms.ServiceId,
                    metadata.MediaType)
                || metadata.SizeBytes is < 1 or > InputLimit
                || metadata.Sha256 != row.Work.Terms.InputDigest) throw StorageFault();
            using var command = Sql(database, transaction,
                "SELECT storage_key FROM objects WHERE object_id=$id AND principal_id=$owner",
                ("$id", metadata.ObjectId), ("$owner", row.Work.Buyer));
            return (metadata, StorageKey: (string)command.ExecuteScalar()!);
        });
        // The storage key must be exactly "objects/" plus the object id plus the extension for its
        // media type.
        if (reference.StorageKey != "objects/" + reference.metadata.ObjectId
            + InstalledServiceCatalog.InputExtension(reference.metadata.MediaType))
            throw StorageFault();
        byte[] bytes;
        try
        {
            string path = root.PathOf(reference.StorageKey);
            FileInfo info = new(path);
            // The file must exist, have the recorded size and be marked read-only, and its length
            // is checked again on the opened stream.
            if (!info.Exists || info.Length != reference.metadata.SizeBytes
                || (info.Attributes & FileAttributes.ReadOnly) == 0) throw StorageFault();
            using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (input.Length != reference.metadata.SizeBytes) throw StorageFault();
            // The checked cast makes inputs too large for an array throw OverflowException, which
            // the catch below maps to a storage fault.
            bytes = new byte[checked((int)input.Length)];
            input.ReadExactly(bytes);
            root.PathOf(reference.StorageKey);
            // The bytes read are hashed and must match the recorded SHA-256, so a file changed on
            // disk is refused.
            if (NodeWorkStore.Digest(bytes) != reference.metadata.Sha256) throw StorageFault();
        }
        catch (NodeFault) { throw; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or OverflowException)
        { throw StorageFault(); }
        // Repeats the guard and authorization check after the read, so bytes are returned only if
        // the claim still held after the file was read.
        access.Transaction((database, transaction) =>
        {
            DateTimeOffset at = Clock(now);
            ExecutionRow row = GuardExecution(database, transaction, claim, at,
                requireLease: !reconciliation, allowCancellation: false,
                allowReconciliation: reconciliation);
            if (requireAuthorization) ValidateExecutionAuthorization(database, transaction,
                row.Work, row.GrantId, at);
            return true;
        });
        return bytes;
    }

    /// <summary>
    /// Validates the data recipients for a claim: this node first, then at most one distinct remote
    /// id, checked against the grant inside a transaction.
    /// </summary>
    public void AssertExecutionRecipients(ExecutionClaim claim, string[] exactRecipients,
        DateTimeOffset? now = null)
    {
        if (exactRecipients is null || exactRecipients.Length is < 1 or > 2)
            throw Invalid("invalid_execution_recipients",
                "执行数据接收方只能是本节点及一个明确远端对象。");
        // Checks run on a copy, so the caller changing its array later cannot alter what was
        // validated. Example: [this node, "remoteB"] passes; ["remoteB"] or [this node, this node]
        // is refused.
        string[] recipients = (string[])exactRecipients.Clone();
        if (recipients[0] != root.Identity.NodeId
            || recipients.Any(value => !Id(value) || !char.IsAsciiLetterOrDigit(value[0]))
            || (recipients.Length == 2 && recipients[1] == root.Identity.NodeId))
            throw Invalid("invalid_execution_recipients",
                "执行数据接收方必须按本节点、远端对象顺序给出且不能重复。");
        access.Transaction((database, transaction) =>
        {
            DateTimeOffset at = Clock(now);
            ExecutionRow row = GuardExecution(database, transaction, claim, at,
                requireLease: true, allowCancellation: false);
            // The grant version returned here identifies the principal for the recipient check
            // below.
            long grantVersion = ValidateExecutionAuthorization(database, transaction,
                row.Work, row.GrantId, at);
            // The grant is checked again with the exact recipient list attached. A grant that does
            // not allow these recipients fails here; its use was already spent with the order.
            ProbeRequest request = Probe(row.GrantId, row.Work.Terms.InputRef,
                row.Work.Terms.TotalCap, row.Work.Terms.ServiceId, row.Work.Terms.Action)
                with { DataRecipients = recipients };
            access.ValidateGrantInTransaction(database, transaction,
                new AuthenticatedNodePrincipal(row.Work.Buyer, grantVersion), request, at, requireUses: false);
            return true;
        });
    }
}
