/*
 * Runs a local simulated payment flow for orders whose quote terms match the simulation contract,
 * gated by the node's simulation flag and the latest expiry in the simulation_mode table.
 * SimulationTerms rewrites a quote to a fixed USD 200 total with a single manual simulation
 * payment option, and later reads of payment state go through Simulation, which throws when an
 * order has no simulation_payments row. Payment actions, buyer verification and received events
 * share one pattern: validate and detect replays in one transaction, call the provider or read
 * stored objects outside any transaction, then re-check and commit in a final transaction. Failed
 * payment actions are marked unknown and handed to the recovery worker.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using CalbeNix.Fixture;

namespace CalbeNix.Node;

public sealed partial class NodeWorkStore
{
    /// <summary>
    /// When the flag is off, this reports disabled and inactive without opening a transaction.
    /// Otherwise it reports active only when the latest expiry is strictly after SimulationNow.
    /// </summary>
    public SimulationModeStatus InspectSimulationPayments()
    {
        if (!simulationMode) return new(false, false, null, "simulation");
        return access.Transaction((d, t) =>
        {
            // coalesce turns an empty simulation_mode table into 0. That reads as inactive, and
            // the expiry stamp below becomes null instead of the Unix epoch.
            var expiry = Number(d, t, "SELECT coalesce(max(expires_at_ms),0) FROM simulation_mode");
            return new SimulationModeStatus(
                true,
                expiry > SimulationNow.ToUnixTimeMilliseconds(),
                expiry == 0 ? null : Stamp(DateTimeOffset.FromUnixTimeMilliseconds(expiry)),
                "simulation");
        });
    }

    /// <summary>
    /// Every simulated write path calls this guard. It throws simulation_disabled, which
    /// SimulationFault maps to 403, when the flag is off or the latest expiry is at or before now.
    /// Equality counts as expired: an expiry of 1000 ms with now at 1000 ms fails.
    /// </summary>
    void RequireSimulationMode(SqliteConnection d, SqliteTransaction t, DateTimeOffset now)
    {
        if (!simulationMode || Number(d, t, "SELECT coalesce(max(expires_at_ms),0) FROM simulation_mode") <= now.ToUnixTimeMilliseconds())
            throw SimulationFault("simulation_disabled");
    }

    public static bool IsSimulationTerms(QuoteTerms terms) =>
        SimulationPaymentContract.IsSimulationTerms(terms);

    /// <summary>
    /// The basis must carry a USD total cap of at least 200 minor units. For example, a cap of USD
    /// 199 throws simulation_budget_required, while a cap of USD 500 yields terms quoting exactly
    /// USD 200. Every other field is copied through the with expression.
    /// </summary>
    static QuoteTerms SimulationTerms(QuoteTerms basis)
    {
        var cap = basis.TotalCap;
        if (cap == null || cap.Currency != "USD" || cap.AmountMinor < 200)
            throw SimulationFault("simulation_budget_required");
        var terms = basis with
        {
            QuotedTotal = new NodeMoney("USD", 200),
            PaymentOptions =
            [
                new("fixture_sim_manual", "simulation", "manual_after_buyer_verification", new ProtectionDescriptor(
                    "none_disclosed",
                    null,
                    null,
                    "本机模拟付款，不是真实收款、资金托管或交易担保。",
                    false))
            ]
        };
        // The rewritten terms are checked again against the shared contract, so a basis whose
        // other fields do not fit simulation is rejected rather than returned.
        if (!IsSimulationTerms(terms)) throw SimulationFault("simulation_terms_invalid");
        return terms;
    }

    /// <summary>
    /// The clock defaults to SimulationNow, so quote timestamps use the same clock as the mode and
    /// authorization-expiry checks. The final true selects the simulation path in QuoteCore.
    /// </summary>
    public IdempotentQuoteResult CreateSimulationQuoteIdempotent(
        string? token, string? key, byte[] originalBody, QuoteRequest? request,
        DateTimeOffset? now = null) =>
        QuoteCore(token, key, originalBody, request, now ?? SimulationNow, true);

    /// <summary>
    /// Seeds the order's simulation_payments row in state prepared, with a fresh sim-pay- object id
    /// and the terms digest copied from the order. The mode check runs first, so no row is created
    /// once simulation has expired.
    /// </summary>
    void InsertSimulationOrder(SqliteConnection d, SqliteTransaction t, string order, string task, DateTimeOffset clock)
    {
        RequireSimulationMode(d, t, clock);
        using var c = Sql(d, t, "SELECT terms_digest FROM orders WHERE order_id=$order", ("$order", order));
        var termsDigest = (string)c.ExecuteScalar()!;
        // The values are positional and must follow the table's column order. The NOT EXISTS guard
        // keeps the first object id when the call repeats. Verification starts as 'pending', which
        // SimulationVerification and VerifySimulationResult rely on.
        Run(d, t,
            "INSERT INTO simulation_payments SELECT $order,$object,'prepared',0,0,0,NULL,'pending',NULL,0,$digest,NULL,NULL WHERE NOT EXISTS(SELECT 1 FROM simulation_payments WHERE order_id=$order)",
            ("$order", order), ("$object", "sim-pay-" + Guid.NewGuid().ToString("N")), ("$digest", termsDigest));
    }

    /// <summary>
    /// Follows the task through its order to the accepted quote's stored terms. It returns
    /// "simulation" only when those bytes deserialize to simulation terms; a missing row or
    /// non-byte value gives "free".
    /// </summary>
    static string TaskSimulationMode(SqliteConnection d, SqliteTransaction t, string task)
    {
        using var c = Sql(d, t, "SELECT q.terms_bytes FROM tasks t JOIN orders o ON o.order_id=t.order_id JOIN quotes q ON q.quote_id=o.quote_id WHERE t.task_id=$task", ("$task", task));
        return c.ExecuteScalar() is byte[] bytes && SimulationPaymentContract.IsSimulationTerms(JsonSerializer.Deserialize<QuoteTerms>(bytes, Wire)!)
            ? "simulation"
            : "free";
    }

    /// <summary>
    /// Orders with non-simulation terms pass untouched. Simulation orders need active mode and an
    /// authorized payment whose authorization expiry is present and strictly later than now; a null
    /// expiry or an equal timestamp throws simulation_funding_required.
    /// </summary>
    void AssertSimulationFunds(SqliteConnection d, SqliteTransaction t, WorkRow work, DateTimeOffset now)
    {
        if (!IsSimulationTerms(work.Terms)) return;
        RequireSimulationMode(d, t, now);
        var operation = Simulation(d, t, work.OrderId);
        if (operation.State != "authorized" || operation.Expires is not long exp || exp <= now.ToUnixTimeMilliseconds())
            throw SimulationFault("simulation_funding_required");
    }

    /// <summary>
    /// Builds the shared view, then replaces mode, verification and result reference with values
    /// from the simulation row and the execution record.
    /// </summary>
    TaskView SimulationTaskView(SqliteConnection d, SqliteTransaction t, WorkRow work) =>
        View(work) with
        {
            Mode = "simulation",
            Verification = SimulationVerification(d, t, work, Simulation(d, t, work.OrderId)),
            ResultRef = ExecutionResultRef(d, t, work)
        };

    /// <summary>
    /// The amount is fixed at USD 200 and the fee at USD 0. Protection comes from the first payment
    /// option, which SimulationTerms makes the only one. An unknown payment state adds
    /// simulation_payment_result to the pending list and raises the reconciliation flag, which a
    /// reconciliation_required work state also raises.
    /// </summary>
    Receipt SimulationReceipt(SqliteConnection d, SqliteTransaction t, WorkRow work)
    {
        var row = Simulation(d, t, work.OrderId);
        return new Receipt(
            "1.1", work.OrderId, work.TaskId, work.State,
            SimulationVerification(d, t, work, row),
            new PaymentView("simulation", row.Object, "FakePaymentAdapter", row.State, new NodeMoney("USD", 200), row.Refunded, "not_applicable", work.Terms.PaymentOptions[0].Protection),
            ExecutionResultRef(d, t, work),
            new NodeMoney("USD", 0),
            row.State == "unknown" ? ["simulation_payment_result"] : [],
            row.State == "unknown" || work.State == "reconciliation_required",
            Stamp(DateTimeOffset.FromUnixTimeMilliseconds(work.UpdatedAt)));
    }

    /// <summary>
    /// A pending row returns the policy's pending result. Otherwise the stored status, revision and
    /// result digest are combined with checked_at_ms, which VerifySimulationResult writes in the
    /// same update that leaves pending.
    /// </summary>
    VerificationResult SimulationVerification(
        SqliteConnection d,
        SqliteTransaction t,
        WorkRow work,
        SimulationRow row)
    {
        if (row.Verification == "pending")
            return PendingVerification(work.Terms);
        using var c = Sql(d, t, "SELECT checked_at_ms FROM simulation_payments WHERE order_id=$id", ("$id", work.OrderId));
        var checkedAt = (long)c.ExecuteScalar()!;
        return new(
            work.Terms.VerificationPolicy.PolicyId,
            row.PolicyRevision,
            row.Verification,
            work.Terms.VerificationPolicy.Scope,
            work.Buyer,
            ExecutionResultRef(d, t, work),
            row.ResultDigest,
            [],
            Stamp(DateTimeOffset.FromUnixTimeMilliseconds(checkedAt)));
    }

    /// <summary>
    /// Each action passes a fixed amount: authorize and capture use 200, query and void use 0, and
    /// refund uses the requested amount. The intent's AmountMinor must equal this value except on
    /// the first authorize.
    /// </summary>
    public SimulationPaymentResult AuthorizeSimulationPayment(string? token, string order, string? key, byte[] body, SimulationActionRequest? request) =>
        SimulationAction(token, order, key, body, request, "authorize", 200);

    public SimulationPaymentResult QuerySimulationPayment(string? token, string order, string? key, byte[] body, SimulationActionRequest? request) =>
        SimulationAction(token, order, key, body, request, "query", 0);

    public SimulationPaymentResult VoidSimulationPayment(string? token, string order, string? key, byte[] body, SimulationActionRequest? request) =>
        SimulationAction(token, order, key, body, request, "void", 0);

    public SimulationPaymentResult RefundSimulationPayment(string? token, string order, string? key, byte[] body, SimulationRefundRequest? request) =>
        SimulationAction(token, order, key, body, request, "refund", request!.AmountMinor);

    public SimulationPaymentResult CaptureSimulationPayment(string? token, string order, string? key, byte[] body, SimulationVerifyRequest? request) =>
        SimulationAction(token, order, key, body, request, "capture", 200);

    /// <summary>
    /// Stage one returns a tuple: the prepared provider operation (null means a replay), whether to
    /// pre-record an operation row, and the request digest. Stage two calls the provider outside
    /// any transaction. Stage three applies the snapshot and saves the idempotency key.
    /// </summary>
    SimulationPaymentResult SimulationAction<T>(string? token, string order, string? key, byte[] body, T? request, string purpose, long amount)
    {
        var original = access.Transaction<(FakePaymentOperation?, bool, string)>((d, t) =>
        {
            var now = SimulationNow;
            var principal = access.AuthenticateInTransaction(d, t, token, now);
            var work = WorkByOrder(d, t, principal.PrincipalId, order);
            // This enforces contract version 1.1 and the request type, throwing
            // simulation_request_invalid otherwise, and yields the terms digest the intent must
            // carry.
            var termsDigest = SimulationRequestDigest(request);
            ValidateBody(key, body, request!, 4096);
            RequireSimulationMode(d, t, now);
            var intent = JsonSerializer.Deserialize<IntendedTransition>(body, Wire);
            // The first authorize, taken while the order is still quote_accepted, skips the intent
            // check. Every other call needs an intent whose action, expected order state, terms
            // digest and amount all match; for example, capture needs amount 200.
            if ((purpose != "authorize" || work.State != "quote_accepted") &&
                (intent is null || intent.Action != purpose || intent.ExpectedState != work.State || intent.TermsDigest != termsDigest || intent.AmountMinor != amount))
                throw SimulationFault("simulation_transition_mismatch");
            AssertSimulationRequest(d, t, work, termsDigest, now, true);
            var operation = Simulation(d, t, order);
            // A void is accepted only while the payment row is still prepared.
            if (purpose == "void" && operation.State != "prepared")
                throw SimulationFault("simulation_transition_mismatch");
            // This is the funding barrier. The state-guarded update moves the order to
            // funding_pending, and a change count other than 1 means another transaction moved the
            // order first.
            if (purpose == "authorize" && work.State == "quote_accepted")
            {
                using var ready = Sql(d, t, "SELECT state FROM simulation_payments WHERE order_id=$order", ("$order", order));
                if (ready.ExecuteScalar() as string != "prepared")
                    throw SimulationFault("simulation_payment_state_invalid");
                Run(d, t,
                    "UPDATE orders SET state='funding_pending',state_version=state_version+1,updated_at_ms=$now WHERE order_id=$order AND buyer=$buyer AND state='quote_accepted'",
                    ("$now", now.ToUnixTimeMilliseconds()), ("$order", order), ("$buyer", principal.PrincipalId));
                if (Change(d, t) != 1L) throw SimulationFault("simulation_funding_barrier_lost");
                var accepted = WorkByOrder(d, t, principal.PrincipalId, order);
                InsertSimulationOrder(d, t, accepted.OrderId, accepted.TaskId, now);
                using var task = Sql(d, t, "SELECT task_id FROM orders WHERE order_id=$order", ("$order", order));
                Event(d, t, "order_funding_pending", (string)task.ExecuteScalar()!, now);
                // The order is reloaded so the state comparison below and the pre-record flag
                // returned at the end see funding_pending.
                work = WorkByOrder(d, t, principal.PrincipalId, order);
            }
            // The order state and the payment row state must be the same string, compared
            // ordinally.
            if (!string.Equals(work.State, operation.State, StringComparison.Ordinal))
                throw SimulationFault("simulation_transition_mismatch");
            // A query is always prepared with amount 0, whatever amount was passed in.
            var providerOperation = purpose == "query"
                ? simulationProvider!.Prepare(order, operation.Object, "query", body, 0)
                : simulationProvider!.Prepare(order, operation.Object, purpose, body, amount);
            var requestDigest = Digest(body);
            // Idempotency records are scoped by principal, simulation_<purpose>, key and body
            // digest, and return the bound order id. A key reused for another order throws.
            var existing = Replay(d, t, principal.PrincipalId, purpose == "query" ? "simulation_query" : "simulation_" + purpose, key!, requestDigest);
            if (existing is not null)
            {
                if (existing != order) throw SimulationFault("simulation_replay_mismatch");
                // A refund replay returns without comparing responses. Other replays must match
                // the stored response digest and the provider's expected state.
                if (purpose == "refund") return (null, false, requestDigest);
                using var r = Sql(d, t,
                    "SELECT response_digest FROM simulation_payment_operations WHERE order_id=$order AND operation_key=$key AND purpose=$purpose",
                    ("$order", order), ("$key", key!), ("$purpose", purpose));
                var responseDigest = r.ExecuteScalar() as string;
                var digest = Digest(providerOperation.Body);
                if (responseDigest != digest || operation.State != providerOperation.ExpectedState)
                    throw SimulationFault("simulation_replay_mismatch");
                return (null, false, requestDigest);
            }
            // Pre-recording is requested only for an authorize that has just crossed the funding
            // barrier.
            return (providerOperation, purpose == "authorize" && work.State == "funding_pending", requestDigest);
        });
        // Replays are answered from the current payment row, with replayed set to true.
        if (original.Item1 is null)
            return access.Transaction((d, t) => Result(d, t, order, purpose, true));
        try
        {
            // This optional test hook fires at a named point before the provider call. Any
            // exception it throws takes the catch path below.
            faultInjection?.Invoke("simulation_operation_recorded");
            // The pending operation is written as unknown before the provider runs, so a crash
            // afterward still leaves a row for recovery.
            access.Transaction((d, t) =>
            {
                if (original.Item2)
                    Run(d, t, "INSERT INTO simulation_payment_operations VALUES($order,$object,'unknown',$digest,$body,$state,$key,1)",
                        ("$order", order), ("$object", original.Item1!.ObjectId), ("$digest", Digest(original.Item1.Body)), ("$body", original.Item1.Body), ("$state", original.Item1.ExpectedState), ("$key", key!));
                return true;
            });
            // The provider is called outside any database transaction. A query only reads the
            // provider's state; other purposes apply the prepared operation.
            var snapshot = purpose == "query" ? simulationProvider!.Query(original.Item1.ObjectId) : simulationProvider!.Apply(original.Item1);
            // The final transaction re-authenticates against the current clock. It then requires
            // the snapshot's object id to equal the stored one, and for a pre-recorded authorize
            // that the applied result matches the request, before recording anything.
            return access.Transaction((d, t) =>
            {
                var now = SimulationNow;
                var principal = access.AuthenticateInTransaction(d, t, token, now);
                using (var o = Sql(d, t, "SELECT object_id FROM simulation_payments WHERE order_id=$order", ("$order", order)))
                    if (o.ExecuteScalar() as string != snapshot.ObjectId)
                        throw SimulationFault("simulation_result_binding_mismatch");
                if (original.Item2 && !simulationProvider!.AppliedMatchesRequest(original.Item1!, snapshot))
                    throw SimulationFault("simulation_result_binding_mismatch");
                ApplySimulationSnapshot(d, t, snapshot);
                Run(d, t, "UPDATE simulation_payment_operations SET state='complete' WHERE order_id=$order AND object_id=$object AND request_key=$key AND purpose=$purpose",
                    ("$order", order), ("$object", snapshot.ObjectId), ("$key", key!), ("$purpose", purpose));
                // Saving the request key last makes a later retry with the same key take the
                // replay path.
                SaveRequest(d, t, principal.PrincipalId, purpose == "query" ? "simulation_query" : "simulation_" + purpose, key!, body, order, now);
                return Result(d, t, order, purpose, false);
            });
        }
        catch (Exception)
        {
            // Any failure after stage one lands here, including binding mismatches thrown in the
            // final transaction. The operation is marked unknown, recovery is requested, and the
            // current state is returned as not replayed.
            return access.Transaction((d, t) =>
            {
                Run(d, t, "UPDATE simulation_payment_operations SET state='unknown' WHERE order_id=$order AND operation_key=$key AND purpose=$purpose",
                    ("$order", order), ("$key", key!), ("$purpose", purpose));
                new NodeRecoveryWorker(access).Request(d, t, principal: "simulation");
                return Result(d, t, order, purpose, false);
            });
        }
    }

    /// <summary>
    /// Checks the request in one transaction, reads the input and output objects and runs catalog
    /// verification outside it, then re-checks every binding before recording, because the order
    /// may change in between.
    /// </summary>
    public SimulationPaymentResult VerifySimulationResult(string? token, string order, string? key, byte[] body, SimulationVerifyRequest? request)
    {
        var prepared = access.Transaction((d, t) =>
        {
            var now = SimulationNow;
            var principal = access.AuthenticateInTransaction(d, t, token, now);
            var work = WorkByOrder(d, t, principal.PrincipalId, order);
            // Only the version and type check matters here; the returned digest is not used.
            SimulationRequestDigest(request);
            ValidateBody(key, body, request!, 4096);
            RequireSimulationMode(d, t, now);
            AssertSimulationRequest(d, t, work, request!.TermsDigest, now, true);
            var resultRef = ExecutionResultRef(d, t, work);
            // The work must have succeeded with a result reference, the policy revision must be
            // current, and the claimed digest must be well formed.
            if (work.State != "succeeded" || resultRef is null || request.PolicyRevision != work.Terms.VerificationPolicy.Revision || !HashText(request.ResultDigest))
                throw SimulationFault("simulation_result_binding_mismatch");
            // The stored object metadata must report the same SHA-256 the buyer claims.
            var output = Metadata(d, t, principal.PrincipalId, resultRef);
            if (output.Sha256 != request.ResultDigest)
                throw SimulationFault("simulation_result_binding_mismatch");
            return (work, resultRef);
        });
        var input = ReadObject(token, prepared.work.Terms.InputRef, SimulationNow);
        var output = ReadObject(token, prepared.resultRef, SimulationNow);
        var checkedResult = InstalledServiceCatalog.Verify(prepared.work.Terms, input, output);
        return access.Transaction((d, t) =>
        {
            var now = SimulationNow;
            var principal = access.AuthenticateInTransaction(d, t, token, now);
            var current = WorkByOrder(d, t, principal.PrincipalId, order);
            RequireSimulationMode(d, t, now);
            AssertSimulationRequest(d, t, current, request!.TermsDigest, now, true);
            // These checks repeat against fresh state. The result reference must be unchanged, the
            // output digest must match the claim, and the input digest must equal the terms'
            // InputDigest.
            if (current.State != "succeeded" || ExecutionResultRef(d, t, current) != prepared.resultRef || Digest(output) != request.ResultDigest
                || Digest(input) != current.Terms.InputDigest || request.PolicyRevision != current.Terms.VerificationPolicy.Revision)
                throw SimulationFault("simulation_result_binding_mismatch");
            // The digest covers both the order and the base64 body, so one key reused for another
            // order gives a different digest.
            var requestDigest = Digest(JsonSerializer.SerializeToUtf8Bytes(new { order, body = Convert.ToBase64String(body) }, Wire));
            var existing = Replay(d, t, principal.PrincipalId, "simulation_buyer_verify", key!, requestDigest);
            if (existing is not null)
            {
                if (existing != order) throw SimulationFault("simulation_replay_mismatch");
                return Result(d, t, order, "complete", true);
            }
            var row = Simulation(d, t, order);
            // A verification can be recorded only once. The pending guard in the update below
            // repeats this at the SQL level.
            if (row.Verification != "pending")
                throw SimulationFault("simulation_verification_already_recorded");
            // Only the catalog check decides between approved and rejected. The JSON audit records
            // input and output digests, the policy, the recipient and the result.
            var status = checkedResult.Passed ? "approved" : "rejected";
            Run(d, t, "UPDATE simulation_payments SET verification_status=$status,result_digest=$digest,policy_revision=$revision,buyer_check_json=$check,checked_at_ms=$now WHERE order_id=$order AND verification_status='pending'",
                ("$status", status), ("$digest", request.ResultDigest), ("$revision", request.PolicyRevision), ("$check", JsonSerializer.Serialize(new { inputDigest = Digest(input), outputDigest = Digest(output), policyId = current.Terms.VerificationPolicy.PolicyId, revision = request.PolicyRevision, recipient = current.Buyer, scope = current.Terms.VerificationPolicy.Scope, passed = checkedResult.Passed, buyerCheck = true }, Wire)), ("$now", now.ToUnixTimeMilliseconds()), ("$order", order));
            SaveRequest(d, t, principal.PrincipalId, "simulation_buyer_verify", key!, JsonSerializer.SerializeToUtf8Bytes(new { order, body = Convert.ToBase64String(body) }, Wire), order, now);
            // The event name ends in approved or rejected, following the recorded status.
            Event(d, t, "simulation_buyer_verification_" + status, current.TaskId, now);
            return Result(d, t, order, "complete", false);
        });
    }

    /// <summary>
    /// Event intake needs simulation mode and a provider-valid event whose object matches the
    /// stored row and the fixed account, channel and mode. The stored state then comes from a fresh
    /// provider query, not from the event body.
    /// </summary>
    public SimulationPaymentResult ReceiveSimulationEventForLocalTest(FakePaymentEvent value)
    {
        if (!simulationMode || simulationProvider is null || !simulationProvider.ValidEvent(value))
            throw SimulationFault("simulation_event_signature_invalid");
        var digest = Digest(JsonSerializer.SerializeToUtf8Bytes(value, Wire));
        var replay = access.Transaction((d, t) =>
        {
            var current = Simulation(d, t, value.Object.OrderId);
            if (current.Object != value.Object.ObjectId || value.Object.Account != "fixture-account" || value.Object.Channel != "fixture-manual" || value.Object.Mode != "simulation")
                throw SimulationFault("simulation_event_object_mismatch");
            using var c = Sql(d, t, "SELECT digest,processed FROM simulation_received_events WHERE event_id=$id", ("$id", value.EventId));
            using var r = c.ExecuteReader();
            // A known event id with a different digest throws. The same digest returns whether it
            // was already processed, and that value becomes the replayed flag.
            if (r.Read()) { if (r.GetString(0) != digest) throw SimulationFault("simulation_event_replay_mismatch"); return r.GetInt64(1) == 1; }
            // A new event is stored as unprocessed before the provider query, so a failure before
            // the final transaction leaves it visibly unprocessed.
            Run(d, t, "INSERT INTO simulation_received_events VALUES($id,$object,$digest,0)", ("$id", value.EventId), ("$object", value.Object.ObjectId), ("$digest", digest));
            return false;
        });
        var snapshot = simulationProvider.Query(value.Object.ObjectId);
        return access.Transaction((d, t) =>
        {
            ApplySimulationSnapshot(d, t, snapshot);
            ResolveSimulationUnknown(d, t, snapshot);
            // The processed flag is set in the same transaction that applies the snapshot.
            Run(d, t, "UPDATE simulation_received_events SET processed=1 WHERE event_id=$id", ("$id", value.EventId));
            return Result(d, t, value.Object.OrderId, "complete", replay);
        });
    }

    /// <summary>
    /// In the NotificationFailed scenario, the first call returns false without delivering. The
    /// consumed flag on this store instance makes every later call deliver.
    /// </summary>
    public bool DeliverSimulationNotificationsForLocalTest()
    {
        if (!simulationMode) throw SimulationFault("simulation_disabled");
        if (simulationScenario == FakePaymentScenario.NotificationFailed && !notificationFailureConsumed)
        {
            notificationFailureConsumed = true;
            return false;
        }
        DeliverLocalNotifications();
        return true;
    }

    // 外部事件只能把两条写入开始前已知的未知转移解决；新的或未匹配转移继续需要恢复。
    static void ResolveSimulationUnknown(SqliteConnection d, SqliteTransaction t, FakePaymentSnapshot value) => Run(d, t,
        "UPDATE simulation_payment_operations SET state='complete' WHERE order_id=$order AND state IN('unknown','prepared') AND EXISTS(SELECT 1 FROM simulation_provider_operations p WHERE p.order_id=simulation_payment_operations.order_id AND p.object_id=simulation_payment_operations.object_id AND p.account=simulation_payment_operations.account AND p.mode=simulation_payment_operations.mode AND p.channel=simulation_payment_operations.channel AND p.operation_key=simulation_payment_operations.request_key AND p.purpose=simulation_payment_operations.purpose AND p.body_digest=simulation_payment_operations.body_digest AND p.amount_minor=simulation_payment_operations.amount_minor) AND (purpose='authorize' OR purpose='capture' AND $captured=200 OR purpose='void' AND $state='voided' OR purpose='refund' AND $state IN('partially_refunded','refunded','refund_pending'))",
        ("$order", value.OrderId), ("$captured", value.CapturedMinor), ("$state", value.State));

    /// <summary>
    /// The terms must be simulation terms with a well-formed digest. The execution order's terms
    /// and the payment row's terms digest must both equal the request's digest. When asked, the
    /// buyer's grant is validated against the stored input, cap, service and action.
    /// </summary>
    void AssertSimulationRequest(SqliteConnection d, SqliteTransaction t, WorkRow work, string termsDigest, DateTimeOffset now, bool requireGrant)
    {
        if (!IsSimulationTerms(work.Terms) || !HashText(termsDigest))
            throw SimulationFault("simulation_terms_invalid");
        var execution = ExecutionOrder(d, t, work);
        if (execution.Terms != termsDigest || Simulation(d, t, work.OrderId).TermsDigest != termsDigest)
            throw SimulationFault("simulation_terms_digest_mismatch");
        if (requireGrant)
            access.ValidateGrantInTransaction(d, t, new(work.Buyer, 1), Probe(execution.GrantId, work.Terms.InputRef, work.Terms.TotalCap!, work.Terms.ServiceId, work.Terms.Action), now, false);
    }

    static string SimulationRequestDigest<T>(T request) => request switch
    {
        SimulationActionRequest r when r.ContractVersion == "1.1" => r.TermsDigest,
        SimulationVerifyRequest r when r.ContractVersion == "1.1" => r.TermsDigest,
        SimulationRefundRequest r when r.ContractVersion == "1.1" => r.TermsDigest,
        _ => throw SimulationFault("simulation_request_invalid")
    };

    /// <summary>
    /// Reads the payment row, mapping nullable authorization expiry and result digest to null. It
    /// throws simulation_order_required when the order has no row.
    /// </summary>
    static SimulationRow Simulation(SqliteConnection d, SqliteTransaction t, string order)
    {
        using var c = Sql(d, t, "SELECT order_id,object_id,state,captured_minor,refunded_minor,provider_revision,authorization_expires_ms,verification_status,result_digest,policy_revision,terms_digest FROM simulation_payments WHERE order_id=$id", ("$id", order));
        using var r = c.ExecuteReader();
        if (!r.Read()) throw SimulationFault("simulation_order_required");
        return new(r.GetString(0), r.GetString(1), r.GetString(2), r.GetInt64(3), r.GetInt64(4), r.GetInt64(5), r.IsDBNull(6) ? null : r.GetInt64(6), r.GetString(7), r.IsDBNull(8) ? null : r.GetString(8), r.GetInt64(9), r.GetString(10));
    }

    /// <summary>
    /// The shared response reports the fixed USD 200 amount and not_applicable protection, taking
    /// the remaining fields from the current row.
    /// </summary>
    static SimulationPaymentResult Result(SqliteConnection d, SqliteTransaction t, string order, string operation, bool replayed)
    {
        var r = Simulation(d, t, order);
        return new(order, "simulation", r.State, r.Object, new("USD", 200), r.Captured, r.Refunded, "not_applicable", r.Verification, operation, replayed);
    }

    /// <summary>
    /// Returns the scalar only when it is a string; null or any other type throws StorageFault.
    /// </summary>
    static string Text(SqliteConnection d, SqliteTransaction t, string sql, params (string, object)[] args)
    {
        using var c = Sql(d, t, sql, args);
        return c.ExecuteScalar() as string ?? throw StorageFault();
    }

    /// <summary>
    /// simulation_disabled maps to 403 and every other code to 409. The fault carries fixed
    /// explanatory and retry-guidance text and a false flag.
    /// </summary>
    static NodeFault SimulationFault(string code) => new(
        code == "simulation_disabled" ? 403 : 409,
        code,
        "本机模拟付款条件尚未满足；不代表真实收费、结算或履约保障。",
        false,
        "保留原订单、机构对象和请求键，核对原状态；不换键重付。",
        null);
}
