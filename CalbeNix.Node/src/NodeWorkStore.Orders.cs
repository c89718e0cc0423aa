/*
 * Implements the quote-to-order path of the work store and the local execution bookkeeping around
 * it. A caller authenticates, quotes against one of its own input objects, then accepts the quote.
 * Acceptance spends a grant use, writes the order, its task and a held reservation, and records
 * the request key so the same key and body return the first answer. PrepareNextForTest moves
 * queued tasks into an idle slot under a fenced attempt; RecoverPreparedTestQueue returns
 * undispatched ones. CollectExecutionCore writes a result file between two transactions and then
 * records it. A separate upscale_calls journal, created on demand, records each upscale task once
 * per connection generation.
 */
using System.Text.Json;
using CalbeNix.Fixture;
using Microsoft.Data.Sqlite;

namespace CalbeNix.Node;

/// <summary>
/// Quote, order, task and receipt entry points of the work store, the test queue, the stored-object
/// reader and the upscale journal the H1 bridge keeps.
/// </summary>
public sealed partial class NodeWorkStore
{
    /// <summary>
    /// Entry point for real quotes. The shared core runs with simulation false, so the idempotency
    /// operation is create_quote and the terms are kept as the catalog built them.
    /// </summary>
    public IdempotentQuoteResult CreateQuoteIdempotent(
        string token, string key, byte[] originalBody, QuoteRequest request, DateTimeOffset? now = null) =>
        QuoteCore(token, key, originalBody, request, now, false);

    /// <summary>
    /// Quotes are immutable rows bound to one sealed input of the caller. A replayed request key
    /// returns the stored quote bytes unchanged; simulation quotes carry the fixed simulated total.
    /// </summary>
    private IdempotentQuoteResult QuoteCore(
        string? token, string? key, byte[] originalBody, QuoteRequest? request, DateTimeOffset? now, bool simulation) =>
        access.Transaction((database, transaction) =>
        {
            // One clock value per transaction is used for authentication, the validity window and
            // every timestamp written below. This keeps a quote's creation time and its expiry
            // consistent with each other.
            var clock = Clock(now);
            var principal = access.AuthenticateInTransaction(database, transaction, token!, clock);
            // Body size, key and quote validation all run before the replay lookup. A 16 KiB limit
            // applies, the same as for acceptance.
            ValidateBody(key!, originalBody, request, 16 * 1024);
            ValidateQuote(request!);
            // The replay is looked up by principal, operation name, key and body digest.
            // Simulation and real quotes pass different operation names, so the two kinds keep
            // separate key records.
            var existing = Replay(database, transaction, principal.PrincipalId,
                simulation ? "simulation_quote" : "create_quote", key!, Digest(originalBody));
            // On a replay the stored quote id is read back, so the answer comes from the stored
            // row and not from this request; true marks it as a replay.
            if (existing is not null)
                return new IdempotentQuoteResult(Response(Quote(database, transaction, principal.PrincipalId, existing)), true);
            // Admission and simulation-mode checks come after the replay branch, so a replayed key
            // still answers even if admission has been turned off since.
            RequireAdmissionEnabled(database, transaction);
            RequireServiceAdmission(database, transaction, request!.ServiceId);
            if (simulation) RequireSimulationMode(database, transaction, clock);
            var input = Metadata(database, transaction, principal.PrincipalId, request.InputRef);
            // The input object's media type must be one the service accepts; this check uses the
            // stored metadata, not anything in the request.
            if (!InstalledServiceCatalog.AcceptsInputMedia(request.ServiceId, input.MediaType))
                throw Invalid("unsupported_quote", "输入媒体类型不属于此服务。");
            var id = "quote-" + Guid.NewGuid().ToString("N");
            // Terms carry the node owner, node id and buyer principal, so the serialized quote is
            // tied to this node and this caller.
            var terms = InstalledServiceCatalog.CreateTerms(id, input, request, root.Identity.OwnerId,
                root.Identity.NodeId, principal.PrincipalId, clock);
            // Simulation terms replace the catalog terms before serialization, so the stored bytes
            // and their digest describe the simulated quote.
            if (simulation) terms = SimulationTerms(terms);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(terms, Wire);
            // The row keeps the exact serialized bytes and their digest, and acceptance compares
            // its terms digest against this stored digest. The quote stays valid for five minutes:
            // one made at t ms can be accepted while the clock is below t + 300000.
            Run(database, transaction, "INSERT INTO quotes VALUES($id,$owner,$input,$bytes,$digest,$until,$now)",
                ("$id", id), ("$owner", principal.PrincipalId), ("$input", input.ObjectId), ("$bytes", bytes),
                ("$digest", Digest(bytes)), ("$until", clock.AddMinutes(5).ToUnixTimeMilliseconds()),
                ("$now", clock.ToUnixTimeMilliseconds()));
            NodeRelayBusinessContext.Bind(database, transaction, "quote", id);
            // The request key is recorded in the same transaction as the quote row; replays
            // resolve the key to this quote id.
            SaveRequest(database, transaction, principal.PrincipalId, simulation ? "simulation_quote" : "create_quote",
                key!, originalBody, id, clock);
            return new IdempotentQuoteResult(Response(Quote(database, transaction, principal.PrincipalId, id)), false);
        });

    /// <summary>
    /// Public acceptance adds no extra acceptance step. serviceId, when given, limits acceptance to
    /// quotes for that service, and relayScope adds the relay order checks.
    /// </summary>
    public OrderAck AcceptQuote(string token, string key, byte[] originalBody, AcceptQuoteRequest request,
        DateTimeOffset? now = null, string? serviceId = null, ClientScopeReview? relayScope = null) =>
        AcceptQuoteCore(token, key, originalBody, request, now, null, serviceId, relayScope);

    /// <summary>
    /// Accepting binds the exact quoted terms, one use of the task grant and a held reservation of
    /// the full cap into one order and its task, all in one transaction. The same request key with
    /// the same body returns the original order.
    /// </summary>
    private OrderAck AcceptQuoteCore(string token, string key, byte[] originalBody, AcceptQuoteRequest request,
        DateTimeOffset? now, Action<SqliteConnection, SqliteTransaction, DateTimeOffset>? acceptance,
        string? allowedServiceId, ClientScopeReview? relayScope) =>
        access.Transaction((database, transaction) =>
        {
            // The same clock serves the expiry test and all rows written, so created_at and the
            // comparison with valid_until use one instant.
            var clock = Clock(now);
            var principal = access.AuthenticateInTransaction(database, transaction, token, clock);
            ValidateBody(key, originalBody, request, 16 * 1024);
            // Only contract 1.1 is accepted, and every reference must have a valid format before
            // the store is consulted.
            if (request.ContractVersion != "1.1" || !Id(request.QuoteId) || !HashText(request.TermsDigest)
                || !Id(request.GrantId) || !Id(request.BudgetReservationRef) || !Id(request.PaymentOptionId))
                throw Invalid("invalid_accept_quote", "接受订单需要原报价、条款摘要、任务许可和预算预留引用。");
            // The replay check comes before every state check below. A repeated key with the same
            // body therefore returns the original order even after the quote has expired or
            // admission has closed.
            var existing = Replay(database, transaction, principal.PrincipalId, "accept_quote", key, Digest(originalBody));
            if (existing is not null) return Ack(WorkByOrder(database, transaction, principal.PrincipalId, existing), true);
            RequireAdmissionEnabled(database, transaction);
            // Loads the quote only among the caller's own quotes, so another principal's quote id
            // cannot be accepted.
            var quote = Quote(database, transaction, principal.PrincipalId, request.QuoteId);
            var terms = quote.Terms;
            // The terms digest must equal the stored quote digest exactly, and the chosen payment
            // option must be listed in the terms. Either mismatch is a non-retryable 409.
            if (quote.Digest != request.TermsDigest || terms.PaymentOptions.All(o => o.OptionId != request.PaymentOptionId))
                throw new NodeFault(409, "quote_terms_mismatch", "接受内容不属于原报价条款。", false, "修正请求后再试。");
            // The comparison is inclusive: when valid_until equals the clock, the quote already
            // counts as expired.
            if (quote.ValidUntil <= clock.ToUnixTimeMilliseconds())
                throw new NodeFault(409, "quote_expired", "原报价已过期，未创建订单。", false, "重新报价后再接受。");
            // Service restriction is checked before admission, so a relay caller gets the scope
            // denial rather than an admission error.
            if (allowedServiceId is not null && terms.ServiceId != allowedServiceId) throw NodeRelayScope.Denied();
            RequireServiceAdmission(database, transaction, terms.ServiceId);
            if (relayScope is not null)
                AssertRelayOrderScope(database, transaction, token, terms, request.GrantId, relayScope, clock);
            // The optional acceptance hook runs inside this transaction after all quote checks and
            // before anything is written.
            acceptance?.Invoke(database, transaction, clock);
            // A quote yields at most one order; another request key for an accepted quote is a
            // conflict, not a second order.
            if (Number(database, transaction, "SELECT count(*) FROM orders WHERE quote_id=$quote", ("$quote", quote.Terms.QuoteId)) != 0)
                throw new NodeFault(409, "quote_already_accepted", "原报价已有订单，请按原请求键查询。", false, "修正请求后再试。");
            // The grant is probed against the quote's input, total cap, service and action, so a
            // grant for other work or a smaller cap is refused.
            access.ValidateGrantInTransaction(database, transaction, principal,
                Probe(request.GrantId, terms.InputRef, terms.TotalCap, terms.ServiceId, terms.Action), clock);
            // The grant's single use and the standing allowance are spent with the order.
            if (Run(database, transaction, "UPDATE grants SET remaining_uses=remaining_uses-1 WHERE grant_id=$id AND principal_id=$owner AND remaining_uses>0",
                    ("$id", request.GrantId), ("$owner", principal.PrincipalId)) != 1)
                throw StorageFault();
            // Reached only after the UPDATE above took exactly one use. A grant already at zero
            // remaining uses throws there, so the standing allowance is not consumed.
            access.ConsumeStandingGrant(database, transaction, request.GrantId, principal.PrincipalId, clock);
            var order = "order-" + Guid.NewGuid().ToString("N");
            var task = "task-" + Guid.NewGuid().ToString("N");
            // The order row stores the quote digest and the budget reservation reference as given;
            // the reference was format-checked above.
            Run(database, transaction, "INSERT INTO orders VALUES($id,$quote,$owner,$grant,$budget,$digest,$now)",
                ("$id", order), ("$quote", terms.QuoteId), ("$owner", principal.PrincipalId), ("$grant", request.GrantId),
                ("$budget", request.BudgetReservationRef), ("$digest", quote.Digest), ("$now", clock.ToUnixTimeMilliseconds()));
            // Simulation orders wait for simulated funding; free orders go straight to the queue.
            Run(database, transaction, "INSERT INTO tasks VALUES($id,$order,$owner,$state,1,$now,$now,NULL)",
                ("$id", task), ("$order", order), ("$owner", principal.PrincipalId),
                ("$state", IsSimulationTerms(terms) ? "awaiting_funding" : "queued"), ("$now", clock.ToUnixTimeMilliseconds()));
            // The hold is the quote's full total cap in minor units, held per order against the
            // grant; RejectIneligibleQueued releases it if the task is rejected.
            Run(database, transaction, "INSERT INTO grant_reservations VALUES($order,$grant,$amount,'held')",
                ("$order", order), ("$grant", request.GrantId), ("$amount", terms.TotalCap.AmountMinor));
            if (IsSimulationTerms(terms)) InsertSimulationOrder(database, transaction, order, task, clock);
            // Fault hook after every order row is written but before the key is saved; the
            // transaction has not yet returned at this point.
            faultInjection?.Invoke("accept_order");
            // The key is recorded against the order id, which LookupRequest and later replays use
            // to find this order.
            SaveRequest(database, transaction, principal.PrincipalId, "accept_quote", key, originalBody, order, clock);
            Event(database, transaction, "order_accepted", task, clock);
            return Ack(WorkByOrder(database, transaction, principal.PrincipalId, order), false);
        });

    /// <summary>
    /// Answers only for an order this caller accepted under the request key; an unknown key is 404
    /// so the caller may send the original request.
    /// </summary>
    public OrderAck LookupRequest(string token, string requestKey, DateTimeOffset? now = null) =>
        access.Transaction((database, transaction) =>
        {
            var principal = access.AuthenticateInTransaction(database, transaction, token, Clock(now));
            // Validates the key's format before the lookup.
            Key(requestKey);
            using var command = Sql(database, transaction,
                "SELECT resource_id FROM idempotency WHERE principal_id=$owner AND operation='accept_quote' AND request_key=$key",
                ("$owner", principal.PrincipalId), ("$key", requestKey));
            // Only a string resource id counts as a hit; anything else raises Missing (404). A
            // found order is always flagged as a replay.
            if (command.ExecuteScalar() is not string order) throw Missing();
            return Ack(WorkByOrder(database, transaction, principal.PrincipalId, order), true);
        });

    public TaskView GetTask(string token, string taskId, DateTimeOffset? now = null) =>
        access.Transaction((database, transaction) =>
        {
            var principal = access.AuthenticateInTransaction(database, transaction, token, Clock(now));
            // A malformed id raises the same Missing as an unknown one, so the two cases answer
            // identically.
            if (!Id(taskId)) throw Missing();
            return CurrentTaskView(database, transaction, Work(database, transaction, principal.PrincipalId, taskId));
        });

    /// <summary>
    /// Free orders report a zero known cost and no payment attempt; simulation orders report their
    /// simulated payment.
    /// </summary>
    public Receipt GetReceipt(string token, string orderId, DateTimeOffset? now = null) =>
        access.Transaction((database, transaction) =>
        {
            var principal = access.AuthenticateInTransaction(database, transaction, token, Clock(now));
            // A malformed order id gives Missing as well, before any order lookup.
            if (!Id(orderId)) throw Missing();
            var work = WorkByOrder(database, transaction, principal.PrincipalId, orderId);
            // Simulation orders build their receipt from the simulated payment instead of the free
            // payment view below.
            if (IsSimulationTerms(work.Terms)) return SimulationReceipt(database, transaction, work);
            var view = CurrentTaskView(database, transaction, work);
            // A free receipt has a payment view of kind free with no attempt, protection taken
            // from the first payment option, zero known cost in the order's currency and no
            // charges. Reconciliation is flagged only when the task state is
            // reconciliation_required.
            return new Receipt("1.1", work.OrderId, work.TaskId, work.State, view.Verification,
                new PaymentView("free", null!, "none", "not_applicable", work.Terms.QuotedTotal, 0, "not_applicable",
                    work.Terms.PaymentOptions[0].Protection),
                view.ResultRef, new NodeMoney(work.Currency, 0), [], work.State == "reconciliation_required", view.UpdatedAt);
        });

    /// <summary>
    /// Reads a sealed object of the caller after checking its size, read-only flag and digest
    /// against the stored metadata.
    /// </summary>
    public byte[] ReadObject(string? token, string id, DateTimeOffset? now = null)
    {
        // Metadata and storage key are read inside one transaction; the file itself is read
        // afterwards, with no transaction open.
        var reference = access.Transaction((database, transaction) =>
        {
            var principal = access.AuthenticateInTransaction(database, transaction, token!, Clock(now));
            var metadata = Metadata(database, transaction, principal.PrincipalId, id);
            using var command = Sql(database, transaction,
                "SELECT storage_key FROM objects WHERE object_id=$id AND principal_id=$owner",
                ("$id", metadata.ObjectId), ("$owner", principal.PrincipalId));
            return (metadata, StorageKey: (string)command.ExecuteScalar()!);
        });
        // The storage key must begin with objects/, the object id and a dot. For object abc that
        // is "objects/abc." as in "objects/abc.csv", so a row cannot point at another object's
        // file.
        if (!reference.StorageKey.StartsWith("objects/" + reference.metadata.ObjectId + ".", StringComparison.Ordinal))
            throw StorageFault();
        try
        {
            var path = root.PathOf(reference.StorageKey);
            // Sealed objects are set read-only when written, so a writable file is treated as a
            // storage fault.
            if ((File.GetAttributes(path) & FileAttributes.ReadOnly) == 0) throw StorageFault();
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The size on disk must equal the recorded size before any bytes are read; the digest
            // is compared after the read.
            if (file.Length != reference.metadata.SizeBytes) throw StorageFault();
            // checked turns a length above int.MaxValue into an OverflowException, which the catch
            // below maps to a storage fault.
            var bytes = new byte[checked((int)file.Length)];
            file.ReadExactly(bytes);
            if (Digest(bytes) != reference.metadata.Sha256) throw StorageFault();
            return bytes;
        }
        catch (NodeFault) { throw; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OverflowException) { throw StorageFault(); }
    }

    /// <summary>
    /// Stores a checked result as a sealed object of the buyer and finishes the attempt as
    /// succeeded. A failed provider check is recorded as a rejection and the artifact is withheld.
    /// </summary>
    private ObjectMetadata CollectExecutionCore(ExecutionClaim claim, AdapterCompletion completion, byte[] csv,
        ProviderCheck check, DateTimeOffset? now, bool reconciliation)
    {
        // The completion is validated against the claim before the execution schema is ensured or
        // any artifact check runs.
        ValidateCompletion(claim, completion);
        EnsureExecutionSchema();
        // The artifact must be 1 to OutputLimit bytes, and its SHA-256 must equal the result
        // digest named in the provider check.
        if (check is null || csv is null || csv.Length is < 1 or > OutputLimit || check.ResultDigest != Digest(csv))
            throw Invalid("invalid_execution_artifact", "结果与提供方检查不一致。");
        if (!check.Passed)
        {
            // A failed check is recorded as a rejection before the 422 is thrown, so the task ends
            // failed and no object is created.
            RecordRejectedExecutionArtifact(claim, completion, check, now, reconciliation);
            throw new NodeFault(422, "provider_check_rejected", "提供方检查未通过；结果已扣留，任务按失败结束。", false,
                "核对原输入和服务约定，不重发原任务。");
        }
        // The extension and media type come from the quoted terms, so the file name and object row
        // match the service's result type.
        var id = "test-object-" + Guid.NewGuid().ToString("N");
        var relative = "objects/" + id + InstalledServiceCatalog.ResultExtension(claim.Terms);
        var media = InstalledServiceCatalog.ResultMedia(claim.Terms);
        // The first transaction only re-checks the attempt and reserves capacity for the object.
        // The file is written after it returns, so no transaction is open during disk I/O.
        access.Transaction((database, transaction) =>
        {
            var clock = Clock(now);
            // Outside reconciliation the guard requires a live attempt; in reconciliation it
            // allows the reconciled state instead.
            var current = GuardExecution(database, transaction, claim, clock, !reconciliation, allowReconciliation: reconciliation);
            AssertCollectable(database, transaction, current, check, reconciliation, clock);
            ReserveObjectCapacity(database, transaction, current.Work.Buyer, id, relative, csv.Length, check.ResultDigest,
                "output", null!, null!, current.AttemptId, clock);
            return true;
        });
        try
        {
            var path = root.PathOf(relative);
            // CreateNew refuses an existing path. Flush(true) writes the data through to disk
            // before the file is marked read-only, the flag ReadObject later requires.
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(csv);
                stream.Flush(true);
            }
            File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.ReadOnly);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw StorageFault(); }
        // Fault hook between the file write and the transaction that records it.
        faultInjection?.Invoke("collect_file_written");
        // The second transaction repeats the guard and collectable checks, because the task may
        // have changed while the file was being written. Only then are the object row, the result
        // row and the committed capacity written.
        return access.Transaction((database, transaction) =>
        {
            var clock = Clock(now);
            var current = GuardExecution(database, transaction, claim, clock, !reconciliation, allowReconciliation: reconciliation);
            AssertCollectable(database, transaction, current, check, reconciliation, clock);
            // During reconciliation of the Codex profile, the artifact is also compared with what
            // the reconciled run recorded.
            if (reconciliation && current.Profile == CodexProfile) AssertReconciledCodexResult(database, transaction, claim, csv);
            Run(database, transaction, "INSERT INTO objects VALUES($id,$owner,$storage,$media,$size,$sha,1,$now)",
                ("$id", id), ("$owner", current.Work.Buyer), ("$storage", relative), ("$media", media),
                ("$size", (long)csv.Length), ("$sha", check.ResultDigest), ("$now", clock.ToUnixTimeMilliseconds()));
            NodeRelayBusinessContext.BindOutput(database, transaction, id, current.Work.OrderId);
            Run(database, transaction,
                "INSERT INTO execution_results VALUES($task,$attempt,$object,$owner,$input,$result,$policy,$revision,$check,$completion,$now)",
                ("$task", current.Work.TaskId), ("$attempt", current.AttemptId), ("$object", id), ("$owner", current.Work.Buyer),
                ("$input", check.InputDigest), ("$result", check.ResultDigest), ("$policy", check.PolicyId),
                ("$revision", check.PolicyRevision), ("$check", JsonSerializer.Serialize(check, Wire)),
                ("$completion", JsonSerializer.Serialize(completion, Wire)), ("$now", clock.ToUnixTimeMilliseconds()));
            // Capacity is committed for the object before the attempt is finished as succeeded, in
            // the same transaction.
            CommitObjectCapacity(database, transaction, id, current.Work.Buyer);
            FinishKnownExecution(database, transaction, current, "succeeded", clock);
            return new ObjectMetadata(id, current.Work.Buyer, media, csv.Length, check.ResultDigest, true);
        });
    }

    /// <summary>
    /// Outside reconciliation the attempt must have started and still hold a fresh authorization;
    /// in both modes the check must bind the task's input and policy.
    /// </summary>
    private void AssertCollectable(SqliteConnection database, SqliteTransaction transaction, ExecutionRow current,
        ProviderCheck check, bool reconciliation, DateTimeOffset clock)
    {
        // Operator precedence: outside reconciliation the attempt must be started and the task
        // running. In both modes exactly one execution_runtime row must exist for the attempt.
        if (!reconciliation && (current.AttemptState != "started" || current.Work.State != "running")
            || Number(database, transaction, "SELECT count(*) FROM execution_runtime WHERE attempt_id=$id", ("$id", current.AttemptId)) != 1)
            throw ExecutionConflict("execution_not_started");
        // The check must name the task's own input digest and verification policy id and revision.
        // A mismatch is a storage fault, not a conflict.
        if (current.Work.Terms.InputDigest != check.InputDigest
            || current.Work.Terms.VerificationPolicy.PolicyId != check.PolicyId
            || current.Work.Terms.VerificationPolicy.Revision != check.PolicyRevision)
            throw StorageFault();
        // Fresh authorization is required only outside reconciliation, so reconciling a result
        // does not depend on a grant or credential that is still live.
        if (!reconciliation) ValidateExecutionAuthorization(database, transaction, current.Work, current.GrantId, clock);
    }

    /// <summary>
    /// Queued tasks whose buyer, credential or task grant can no longer authorize a start would
    /// stop the queue at the authorization check; they end as rejected and release their hold.
    /// </summary>
    private void RejectIneligibleQueued(SqliteConnection database, SqliteTransaction transaction, DateTimeOffset clock)
    {
        // Matching rows are collected and the reader closed before any update runs on the same
        // connection.
        var rows = new List<(string Task, string Order)>();
        // A queued task is ineligible when its principal is revoked, when its order's grant is
        // missing, revoked or expired at the clock, or when the principal lacks an unrevoked
        // node-access credential of its current epoch for this node that outlives the clock.
        using (var select = Sql(database, transaction, """
SELECT t.task_id,t.order_id FROM tasks t JOIN orders o ON o.order_id=t.order_id
JOIN principals p ON p.principal_id=t.principal_id LEFT JOIN grants g ON g.grant_id=o.grant_id
WHERE t.state='queued' AND (p.revoked=1 OR g.grant_id IS NULL OR g.revoked=1 OR g.expires_at_ms<=$now
OR NOT EXISTS(SELECT 1 FROM credentials c WHERE c.principal_id=p.principal_id AND c.credential_epoch=p.credential_epoch
AND c.revoked=0 AND c.purpose='node-access' AND c.node_audience=$audience AND c.expires_at_ms>$now))
""", ("$now", clock.ToUnixTimeMilliseconds()), ("$audience", root.Identity.NodeId)))
        using (var reader = select.ExecuteReader())
            while (reader.Read()) rows.Add((reader.GetString(0), reader.GetString(1)));
        foreach (var (task, order) in rows)
        {
            // The state guard lets each task change only once; any row count other than 1 is a
            // storage fault.
            if (Run(database, transaction, "UPDATE tasks SET state='rejected',revision=revision+1,updated_at_ms=$now WHERE task_id=$task AND state='queued'",
                    ("$now", clock.ToUnixTimeMilliseconds()), ("$task", task)) != 1) throw StorageFault();
            // The release is conditional on the hold still being held, so a count of zero is
            // accepted here.
            Run(database, transaction, "UPDATE grant_reservations SET state='released' WHERE order_id=$order AND state='held'", ("$order", order));
            Event(database, transaction, "task_rejected_authorization_ended", task, clock);
        }
    }

    /// <summary>
    /// Reserves the next queued task in an idle slot for a local test without dispatching any
    /// worker; returns null when paused, no slot is idle or nothing is queued.
    /// </summary>
    public PreparedTask? PrepareNextForTest(string controllerInstance, DateTimeOffset? now = null)
    {
        // The controller identity is checked before any transaction opens.
        if (!Id(controllerInstance)) throw Invalid("invalid_controller", "无效控制器身份。");
        return access.Transaction<PreparedTask?>((database, transaction) =>
        {
            var at = Clock(now);
            // A paused node prepares nothing unless it is also draining.
            if (IsPaused(database, transaction) && !IsDraining(database, transaction)) return null;
            // Ineligible tasks are rejected first, so the selection below cannot pick a task that
            // would fail authorization.
            RejectIneligibleQueued(database, transaction, at);
            // Picks the lowest idle slot id; no idle slot means null and nothing changes.
            if (Sql(database, transaction, "SELECT slot_id FROM execution_slots WHERE state='idle' ORDER BY slot_id LIMIT 1").ExecuteScalar() is not long slot)
                return null;
            string? task = null, buyer = null;
            // The buyer dispatched longest ago goes first, with never dispatched counting as 0.
            // Principal id, creation time and task id break ties. For example, if buyer A was last
            // dispatched at 500 and buyer B never, B's oldest queued task is chosen.
            using (var select = Sql(database, transaction, """
SELECT t.task_id,t.principal_id FROM tasks t LEFT JOIN principal_dispatch p ON p.principal_id=t.principal_id
WHERE t.state='queued' ORDER BY coalesce(p.last_dispatched_at_ms,0),t.principal_id,t.created_at_ms,t.task_id LIMIT 1
"""))
            using (var reader = select.ExecuteReader())
                if (reader.Read()) { task = reader.GetString(0); buyer = reader.GetString(1); }
            if (task is null) return null;
            // Each new use of the slot raises its fence by one, so an attempt holding an older
            // fence no longer matches the slot; checked stops overflow.
            var fence = checked(Number(database, transaction, "SELECT fence FROM execution_slots WHERE slot_id=$slot", ("$slot", slot)) + 1);
            var attempt = "attempt-" + Guid.NewGuid().ToString("N");
            // Both updates are guarded by state. If either one changes anything but exactly one
            // row, the whole preparation fails as a storage fault.
            if (Run(database, transaction,
                    "UPDATE execution_slots SET task_id=$task,fence=$fence,state='active',controller_instance=$controller,lease_until_ms=$lease WHERE slot_id=$slot AND state='idle'",
                    ("$task", task), ("$fence", fence), ("$controller", controllerInstance),
                    ("$lease", at.AddSeconds(30).ToUnixTimeMilliseconds()), ("$slot", slot)) != 1
                || Run(database, transaction,
                    "UPDATE tasks SET state='starting',revision=revision+1,updated_at_ms=$now,active_attempt_id=$attempt WHERE task_id=$task AND state='queued'",
                    ("$now", at.ToUnixTimeMilliseconds()), ("$attempt", attempt), ("$task", task)) != 1)
                throw StorageFault();
            // The attempt starts as prepared with worker_dispatched 0, the exact shape
            // RecoverPreparedTestQueue looks for.
            Run(database, transaction, "INSERT INTO execution_attempts VALUES($attempt,$task,$slot,$fence,$profile,'prepared',0,$now)",
                ("$attempt", attempt), ("$task", task), ("$slot", slot), ("$fence", fence), ("$profile", Profile),
                ("$now", at.ToUnixTimeMilliseconds()));
            // The stamp is the larger of the clock and one past the highest stored stamp, so each
            // preparation gets a strictly newer value even within one millisecond or after a clock
            // step back. For example, with clock 1000 and stored maximum 1000, the buyer gets 1001
            // and moves behind all others.
            Run(database, transaction,
                "INSERT INTO principal_dispatch VALUES($owner,$now) ON CONFLICT(principal_id) DO UPDATE SET last_dispatched_at_ms=excluded.last_dispatched_at_ms",
                ("$owner", buyer!), ("$now", Math.Max(at.ToUnixTimeMilliseconds(),
                    checked(Number(database, transaction, "SELECT coalesce(max(last_dispatched_at_ms),0) FROM principal_dispatch") + 1))));
            Event(database, transaction, "test_task_prepared", task, at);
            return new PreparedTask(task, (int)slot, fence);
        });
    }

    /// <summary>
    /// Returns test-prepared tasks that never reached a worker to the queue and frees their slots;
    /// the caller holds the controller lock, so no live controller still reads them.
    /// </summary>
    public int RecoverPreparedTestQueue(DateTimeOffset? now = null) => access.Transaction((database, transaction) =>
    {
        // One clock value stamps every task returned to the queue in this pass.
        var at = Clock(now);
        var rows = new List<(string Task, string Attempt, long Slot)>();
        // A task is matched only while its slot still holds this task at the attempt's fence, so a
        // slot already reused by a later attempt is left alone.
        using (var select = Sql(database, transaction, """
SELECT t.task_id,a.attempt_id,a.slot_id FROM tasks t JOIN execution_attempts a ON a.attempt_id=t.active_attempt_id
JOIN execution_slots s ON s.slot_id=a.slot_id AND s.task_id=t.task_id AND s.fence=a.fence
WHERE t.state='starting' AND a.profile=$profile AND a.state='prepared' AND a.worker_dispatched=0 AND s.state='active'
""", ("$profile", Profile)))
        using (var reader = select.ExecuteReader())
            while (reader.Read()) rows.Add((reader.GetString(0), reader.GetString(1), reader.GetInt64(2)));
        foreach (var (task, attempt, slot) in rows)
        {
            // Three guarded steps: stop the attempt, free the slot, requeue the task. If any of
            // them does not change exactly one row, the whole recovery fails.
            if (Run(database, transaction, "UPDATE execution_attempts SET state='stopped' WHERE attempt_id=$attempt AND state='prepared' AND worker_dispatched=0", ("$attempt", attempt)) != 1
                || Run(database, transaction, "UPDATE execution_slots SET state='idle',task_id=NULL,controller_instance=NULL,lease_until_ms=NULL WHERE slot_id=$slot AND task_id=$task AND state='active'", ("$slot", slot), ("$task", task)) != 1
                || Run(database, transaction, "UPDATE tasks SET state='queued',revision=revision+1,updated_at_ms=$now,active_attempt_id=NULL WHERE task_id=$task AND state='starting' AND active_attempt_id=$attempt",
                    ("$now", at.ToUnixTimeMilliseconds()), ("$task", task), ("$attempt", attempt)) != 1)
                throw StorageFault();
            Event(database, transaction, "test_queue_lease_released", task, at);
        }
        // Returns the number of tasks put back in the queue; zero when nothing was prepared.
        return rows.Count;
    });

    /// <summary>Rows changed by the last statement on this connection.</summary>
    private static long Change(SqliteConnection database, SqliteTransaction transaction) =>
        Number(database, transaction, "SELECT changes()");

    /// <summary>
    /// Writes a provider snapshot onto the order's simulated payment. An older revision never
    /// overwrites a newer one, so late events cannot roll the state back; once funds are
    /// authorized the waiting task joins the queue.
    /// </summary>
    private static void ApplySimulationSnapshot(SqliteConnection database, SqliteTransaction transaction, FakePaymentSnapshot snapshot)
    {
        // The guard is <=, so a snapshot of equal revision is applied again, while an older one
        // changes nothing. A missing authorization expiry is stored as NULL.
        Run(database, transaction,
            "UPDATE simulation_payments SET state=$state,captured_minor=$captured,refunded_minor=$refunded,provider_revision=$revision,authorization_expires_ms=$expires WHERE order_id=$order AND object_id=$object AND provider_revision<=$revision",
            ("$state", snapshot.State), ("$captured", snapshot.CapturedMinor), ("$refunded", snapshot.RefundedMinor),
            ("$revision", snapshot.Revision), ("$expires", (object?)snapshot.AuthorizationExpiresMs ?? DBNull.Value),
            ("$order", snapshot.OrderId), ("$object", snapshot.ObjectId));
        // The task update uses the wall clock and moves only tasks still awaiting_funding, so
        // repeating an authorized snapshot does nothing further.
        if (snapshot.State == "authorized")
            Run(database, transaction,
                "UPDATE tasks SET state='queued',revision=revision+1,updated_at_ms=$now WHERE order_id=$order AND state='awaiting_funding'",
                ("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), ("$order", snapshot.OrderId));
    }

    /// <summary>
    /// Builds, or returns again for the same request key, one browser plan: the input object, a
    /// one-use task permission and a free quote under the client's standing permission. Nothing
    /// is ordered until the plan is approved.
    /// </summary>
    internal BrowserPlan PrepareBrowserPlan(string session, string requestKey, string serviceId, byte[] input,
        ClientScopeReview? relayScope = null)
    {
        // Resolves the browser session to its principal and credential before any check on the
        // request.
        var identity = BrowserIdentity(session);
        Key(requestKey);
        var descriptor = InstalledServiceCatalog.Find(serviceId, "1");
        // Refused: an unknown service, a service without exactly one action, image.delivery.v1, or
        // a relay scope made for another service.
        if (descriptor is null || descriptor.Actions.Count != 1 || serviceId == "image.delivery.v1"
            || relayScope is not null && relayScope.ServiceId != serviceId)
            throw BrowserFault();
        // Input must be 1 to InputLimit bytes.
        if (input is null || input.Length is < 1 or > InputLimit) throw InputFault();
        // Any NodeFault, fixture table error or JSON error raised during the input checks becomes
        // the same input fault.
        TransformParameters parameters;
        try
        {
            if (serviceId == ShortTextServiceDefinition.ServiceId)
            {
                ShortTextServiceDefinition.Input(input);
                parameters = new ShortTextParameters(ShortTextServiceDefinition.Format);
            }
            else
            {
                // Table services take their columns from the first row, with mode "reject", and
                // the service must support those parameters.
                parameters = new TransformParameters(BrowserColumns(input), "reject");
                if (!InstalledServiceCatalog.SupportsParameters(serviceId, parameters)) throw InputFault();
                FixtureTable.ValidateInput(input, new TableParameters(parameters.Columns, "reject"));
            }
        }
        catch (Exception ex) when (ex is NodeFault or FixtureTableException or JsonException) { throw InputFault(); }
        // The hash covers the service id and the base64 input, so the same key reused with another
        // service or input yields a different hash.
        var plan = new BrowserPlanPreparation
        {
            store = this, identity = identity, key = requestKey, serviceId = serviceId,
            hash = Digest(JsonSerializer.SerializeToUtf8Bytes(new { serviceId, input = Convert.ToBase64String(input) }, Wire))
        };
        // The relay scope's permission is used when given; otherwise the client's first live
        // permission for the service. Both are read against the wall clock.
        plan.policy = access.Transaction((database, transaction) => access.CurrentStanding(database, transaction,
            relayScope?.PermissionId ?? BrowserPermission(database, transaction, identity.PrincipalId, serviceId),
            identity.PrincipalId, DateTimeOffset.UtcNow, true));
        plan.draft = access.Transaction(plan.FindOrCreateDraft);
        // A draft that already holds plan JSON is returned as stored, so a repeated key skips the
        // upload, permission and quote steps below.
        if (plan.draft.PlanJson is not null) return ReadBrowserPlan(identity, plan.draft.PlanId);
        var upload = new InputObjectRequest("1.1", "application/json", Convert.ToBase64String(input), Digest(input));
        // Each step uses a key derived from the request key (-input, -permission, -quote).
        // Rerunning the plan after a partial failure reaches the same idempotency records as the
        // first run.
        var stored = UploadInputIdempotent(identity.Credential, requestKey + "-input",
            JsonSerializer.SerializeToUtf8Bytes(upload, Wire), upload);
        var permissionRequest = new TaskPermissionRequest("1.1", plan.policy.PermissionId, stored.Object.ObjectId);
        var permission = CreateTaskPermission(identity.Credential, requestKey + "-permission",
            JsonSerializer.SerializeToUtf8Bytes(permissionRequest, Wire), permissionRequest);
        // The quote uses the service's only action, a zero USD maximum and "none_disclosed", which
        // makes it a free quote.
        var quoteRequest = new QuoteRequest("1.1", serviceId, descriptor.ServiceVersion, descriptor.Actions[0],
            stored.Object.ObjectId, parameters, new NodeMoney("USD", 0), "none_disclosed");
        var quote = CreateQuoteIdempotent(identity.Credential, requestKey + "-quote",
            JsonSerializer.SerializeToUtf8Bytes(quoteRequest, Wire), quoteRequest);
        // The plan is assembled from the draft and the quote and stored in a third transaction,
        // then read back like any stored plan.
        plan.plan = new BrowserPlan(plan.draft.PlanId, identity.PrincipalId, serviceId, plan.draft.PermissionId, quote.Quote,
            permission, plan.draft.ExpiresAt, false, null!);
        access.Transaction(plan.StorePlan);
        return ReadBrowserPlan(identity, plan.draft.PlanId);
    }

    /// <summary>The first live standing permission of the client for the service, with calls left.</summary>
    private static string BrowserPermission(SqliteConnection database, SqliteTransaction transaction, string principal, string serviceId)
    {
        // Live means not revoked, not expired and accepted_calls below maximum_calls. The lowest
        // permission id wins, and no match raises StandingDenied.
        using var command = Sql(database, transaction,
            "SELECT permission_id FROM standing_permissions WHERE principal_id=$p AND service_id=$s AND revoked=0 AND expires_at_ms>$now AND accepted_calls<maximum_calls ORDER BY permission_id LIMIT 1",
            ("$p", principal), ("$s", serviceId), ("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        return command.ExecuteScalar() as string ?? throw NodeAccessStore.StandingDenied();
    }

    /// <summary>Column names of a table input, in the order of its first row.</summary>
    private static string[] BrowserColumns(byte[] input)
    {
        // The parse depth is capped at 32 levels.
        using var document = JsonDocument.Parse(input, new JsonDocumentOptions { MaxDepth = 32 });
        // The root must be a non-empty array whose first element is an object; anything else is an
        // input fault.
        if (document.RootElement is not { ValueKind: JsonValueKind.Array } rows || rows.GetArrayLength() == 0
            || rows[0].ValueKind != JsonValueKind.Object)
            throw InputFault();
        return rows[0].EnumerateObject().Select(column => column.Name).ToArray();
    }

    /// <summary>
    /// Created on first use by each journal method. There is one row per task and generation,
    /// states are limited to the five listed, and result_json must be valid JSON when present.
    /// </summary>
    private static void EnsureUpscaleJournal(SqliteConnection database, SqliteTransaction transaction) => Run(database, transaction, """
CREATE TABLE IF NOT EXISTS upscale_calls(
    task_id TEXT NOT NULL,generation TEXT NOT NULL,
    state TEXT NOT NULL CHECK(state IN('claimed','started','succeeded','failed','unknown')),
    process_started INTEGER NOT NULL CHECK(process_started IN(0,1)),result_json TEXT CHECK(result_json IS NULL OR json_valid(result_json)),
    updated_at_ms INTEGER NOT NULL,PRIMARY KEY(task_id,generation)) STRICT;
""");

    /// <summary>
    /// Claims one dispatched upscale task for this binding generation. A task claimed before
    /// returns its stored result; one claimed but never finished returns unknown instead of running
    /// the engine a second time.
    /// </summary>
    internal H1TaskResult? ClaimUpscale(H2UpscaleDispatch task, string generation) => access.Transaction((database, transaction) =>
    {
        // The table is ensured before the ids are validated; both ids must pass Id before the
        // journal is read.
        EnsureUpscaleJournal(database, transaction);
        if (!Id(task.TaskId) || !Id(generation)) throw Invalid("invalid_upscale_task", "放大任务需要原任务和连接代次。");
        // A NULL result means the task was claimed or started but never finished. That case
        // answers unknown with local_execution_unavailable, so the engine is not run twice for
        // this generation.
        using (var command = Sql(database, transaction, "SELECT result_json FROM upscale_calls WHERE task_id=$task AND generation=$generation",
            ("$task", task.TaskId), ("$generation", generation)))
        using (var reader = command.ExecuteReader())
            if (reader.Read())
                return reader.IsDBNull(0)
                    ? new H1TaskResult("result", task.TaskId, "unknown", null, null, "local_execution_unavailable")
                    : JsonSerializer.Deserialize<H1TaskResult>(reader.GetString(0), Wire) ?? throw StorageFault();
        // With no earlier row a claim is written, and null tells the caller to run the task
        // itself.
        Run(database, transaction, "INSERT INTO upscale_calls VALUES($task,$generation,'claimed',0,NULL,$now)",
            ("$task", task.TaskId), ("$generation", generation), ("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        return null;
    });

    internal void MarkUpscaleStarted(string taskId, string generation) => access.Transaction((database, transaction) =>
    {
        EnsureUpscaleJournal(database, transaction);
        // Only a claimed row can become started. A second call, or one for an unclaimed task,
        // changes no row and raises upscale_claim_mismatch.
        if (Run(database, transaction,
                "UPDATE upscale_calls SET state='started',process_started=1,updated_at_ms=$now WHERE task_id=$task AND generation=$generation AND state='claimed'",
                ("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), ("$task", taskId), ("$generation", generation)) != 1)
            throw ExecutionConflict("upscale_claim_mismatch");
        return true;
    });

    /// <summary>The first recorded outcome of a claim stands; a later one changes nothing.</summary>
    internal void FinishUpscale(H1TaskResult result, string generation) => access.Transaction((database, transaction) =>
    {
        EnsureUpscaleJournal(database, transaction);
        // Only the three final states may be recorded; anything else is a storage fault.
        if (result.State is not ("succeeded" or "failed" or "unknown")) throw StorageFault();
        // The result_json IS NULL guard keeps the first outcome. A later call updates no row and
        // still returns normally.
        Run(database, transaction,
            "UPDATE upscale_calls SET state=$state,result_json=$result,updated_at_ms=$now WHERE task_id=$task AND generation=$generation AND result_json IS NULL",
            ("$state", result.State), ("$result", JsonSerializer.Serialize(result, Wire)),
            ("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), ("$task", result.TaskId), ("$generation", generation));
        return true;
    });

    internal UpscaleStats ReadUpscaleStats() => access.Transaction((database, transaction) =>
    {
        EnsureUpscaleJournal(database, transaction);
        // Reports all journal rows, the rows whose process was started, and the ten most recently
        // updated.
        return new UpscaleStats(Number(database, transaction, "SELECT count(*) FROM upscale_calls"),
            Number(database, transaction, "SELECT count(*) FROM upscale_calls WHERE process_started=1"),
            RecentCalls(database, transaction, "SELECT state,updated_at_ms FROM upscale_calls ORDER BY updated_at_ms DESC LIMIT 10"));
    });

    /// <summary>The ten most recently changed tasks of this node, state and time only.</summary>
    internal IReadOnlyList<H1RecentCall> ReadH1RecentCalls() => access.Transaction((database, transaction) =>
        RecentCalls(database, transaction, "SELECT state,updated_at_ms FROM tasks ORDER BY updated_at_ms DESC LIMIT 10"));

    /// <summary>
    /// Column 0 must be the state text and column 1 a time in Unix milliseconds; the time is
    /// formatted through Stamp.
    /// </summary>
    private static IReadOnlyList<H1RecentCall> RecentCalls(SqliteConnection database, SqliteTransaction transaction, string sql)
    {
        var calls = new List<H1RecentCall>();
        using var command = Sql(database, transaction, sql);
        using var reader = command.ExecuteReader();
        while (reader.Read()) calls.Add(new H1RecentCall(reader.GetString(0), Stamp(DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(1)))));
        return calls;
    }
}

/// <summary>
/// State and formatted update time of one row, as RecentCalls reads them.
/// </summary>
internal sealed record H1RecentCall(string State, string UpdatedAt);

/// <summary>
/// Journal row count, process start count and the recent rows, as built by ReadUpscaleStats.
/// </summary>
internal sealed record UpscaleStats(long Tasks, long ProcessStarts, IReadOnlyList<H1RecentCall> Recent);
