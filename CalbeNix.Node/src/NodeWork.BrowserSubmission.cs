/*
 * Turns a one-time browser invitation code into a stored browser session, then re-authenticates
 * the owner's protected credential on every later browser call before reading, approving or
 * listing plans from browser_drafts. Approval marks the draft approved in one transaction and then
 * passes an acceptance request to AcceptQuoteCore, whose callback re-reads the draft inside the
 * acceptance transaction. ReadBrowserPlan finds an existing order by replaying the same digest
 * under the key planId + "-order". CancelTask runs idempotently through Replay and SaveRequest
 * keyed by the request key. The client-scope methods build a ClientScopeReview from a live
 * standing permission and later rebuild it to check that nothing has changed.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace CalbeNix.Node;

public sealed partial class NodeWorkStore
{
    /// <summary>Redeems a browser invitation into its server-only bound session.</summary>
    BrowserSession PairBrowserInTransaction(SqliteConnection db, SqliteTransaction tx,
        string code, DateTimeOffset clock)
    {
        // Only the digest of the ASCII bytes of the code is looked up, and the query matches only
        // unused, unexpired invitations.
        string codeHash = Digest(System.Text.Encoding.ASCII.GetBytes(code));
        using var command = Sql(db, tx,
            "SELECT principal_id,credential,session_until_ms FROM browser_invitations "
            + "WHERE code_digest=$h AND used=0 AND expires_at_ms>$now",
            ("$h", codeHash), ("$now", clock.ToUnixTimeMilliseconds()));
        // The ciphertext is kept as read so that the new session row stores the same protected
        // bytes that BrowserIdentityInTransaction later unprotects.
        string principalId; string sessionCredential; long sessionUntil; byte[] ciphertext;
        using (var reader = command.ExecuteReader())
        {
            // An unknown, used or expired code gives the same 403 BrowserFault as every other
            // pairing mismatch below, so the caller cannot tell which check failed.
            if (!reader.Read()) throw BrowserFault();
            principalId = reader.GetString(0);
            ciphertext = (byte[])reader.GetValue(1);
            sessionUntil = reader.GetInt64(2);
            sessionCredential = root.UnprotectBrowserCredential(ciphertext);
        }
        // The decrypted credential must still authenticate and belong to the invitation's
        // principal, and the session end time is checked apart from the invitation's own expiry.
        var owner = access.AuthenticateInTransaction(db, tx, sessionCredential, clock);
        if (owner.PrincipalId != principalId || sessionUntil <= clock.ToUnixTimeMilliseconds())
            throw BrowserFault();
        var automatic = NodeRelayScope.CurrentAutomaticScope;
        if (automatic is not null)
            access.AssertAutomaticClientInTransaction(db, tx, automatic, owner, clock, false);
        AssertClientAccessInvitation(db, tx, codeHash, principalId, clock);
        // With 8 unrevoked, unexpired sessions for the principal, a ninth pairing fails with 429;
        // revoked or expired rows do not count toward the limit.
        if (Number(db, tx,
            "SELECT count(*) FROM browser_sessions WHERE principal_id=$p AND revoked=0 AND expires_at_ms>$now",
            ("$p", principalId), ("$now", clock.ToUnixTimeMilliseconds())) >= 8)
            throw new NodeFault(429, "browser_session_limit",
                "本客户的有效网页会话已达上限，请先退出已有会话。", false,
                "修正请求后再试。");

        // Session ids are "session-" followed by the 32 hex digits of a new GUID.
        string session = "session-" + Guid.NewGuid().ToString("N");
        // Marking the invitation used in the same transaction as the session insert lets each code
        // be redeemed once.
        Run(db, tx, "UPDATE browser_invitations SET used=1 WHERE code_digest=$h AND used=0",
            ("$h", codeHash));
        // The positional VALUES list depends on the column order of browser_sessions, and the row
        // starts with revoked=0.
        Run(db, tx, "INSERT INTO browser_sessions VALUES($id,$p,$credential,$until,0)",
            ("$id", session), ("$p", principalId), ("$credential", ciphertext), ("$until", sessionUntil));
        // Links the client-access row for this code to the new session, which
        // AssertClientAccessSession checks on later calls.
        Run(db, tx, "UPDATE browser_client_access SET session_id=$id WHERE code_digest=$hash",
            ("$id", session), ("$hash", codeHash));
        return new BrowserSession(session, principalId, sessionCredential,
            DateTimeOffset.FromUnixTimeMilliseconds(sessionUntil));
    }

    /// <summary>Rechecks the owner and its live session.</summary>
    internal BrowserSession BrowserIdentity(string session)
    {
        EnsureBrowserSchema();
        // Each lookup runs in its own transaction against the current UTC time.
        return access.Transaction((db, tx) => BrowserIdentityInTransaction(db, tx, session, DateTimeOffset.UtcNow));
    }

    BrowserSession BrowserIdentityInTransaction(SqliteConnection db, SqliteTransaction tx,
        string session, DateTimeOffset clock)
    {
        using var command = Sql(db, tx,
            "SELECT principal_id,credential,expires_at_ms FROM browser_sessions "
            + "WHERE session_id=$id AND revoked=0 AND expires_at_ms>$now",
            ("$id", session), ("$now", clock.ToUnixTimeMilliseconds()));
        string principal; string credential; long expiresAt;
        using (var reader = command.ExecuteReader())
        {
            // A missing, revoked or expired session gives BrowserFault. Because this runs on every
            // browser call, a revocation takes effect at the next request.
            if (!reader.Read()) throw BrowserFault();
            principal = reader.GetString(0);
            credential = root.UnprotectBrowserCredential((byte[])reader.GetValue(1));
            expiresAt = reader.GetInt64(2);
        }
        var authenticated = access.AuthenticateInTransaction(db, tx, credential, clock);
        // The stored credential must still authenticate to the same principal, so a credential
        // reissued to someone else fails here.
        if (authenticated.PrincipalId != principal) throw BrowserFault();
        var automatic = NodeRelayScope.CurrentAutomaticScope;
        if (automatic is not null)
            access.AssertAutomaticClientInTransaction(db, tx, automatic, authenticated, clock, false);
        // The session must also still match the client-access record written at pairing.
        AssertClientAccessSession(db, tx, session, principal, clock);
        return new BrowserSession(session, principal, credential,
            DateTimeOffset.FromUnixTimeMilliseconds(expiresAt));
    }

    internal void RevokeBrowser(string session) =>
        access.Transaction((db, tx) =>
        {
            // Only sets the flag and keeps the row. An unknown id changes nothing and raises no
            // error, and the true result only satisfies the transaction's return type.
            Run(db, tx, "UPDATE browser_sessions SET revoked=1 WHERE session_id=$id", ("$id", session));
            return true;
        });

    internal BrowserPlan ReadBrowserPlan(BrowserSession identity, string planId) =>
        access.Transaction((db, tx) =>
        {
            // The business-context check runs before authentication, and the draft query is scoped
            // to the principal, so another principal's plan id gives 404.
            NodeRelayBusinessContext.Assert(db, tx, "plan", planId);
            access.AuthenticateInTransaction(db, tx, identity.Credential, DateTimeOffset.UtcNow);
            using var command = Sql(db, tx,
                "SELECT plan_json,approved FROM browser_drafts WHERE plan_id=$id AND principal_id=$p",
                ("$id", planId), ("$p", identity.PrincipalId));
            string json; bool approved;
            using (var reader = command.ExecuteReader())
            {
                // A draft row whose plan_json is NULL is reported as missing, the same as no row.
                if (!reader.Read() || reader.IsDBNull(0))
                    throw new NodeFault(404, "browser_plan_missing", "此客户没有这个完整计划。", false,
                        "修正请求后再试。");
                json = reader.GetString(0);
                approved = reader.GetInt64(1) != 0;
            }
            var plan = JsonSerializer.Deserialize<BrowserPlan>(json, Wire)
                ?? throw StorageFault();
            // Rebuilds the same acceptance body ApproveBrowserPlan sends. Its digest under key
            // planId + "-order" tells Replay whether an order was already accepted, and if so the
            // order's task is loaded and acknowledged into Order. Otherwise Order stays null.
            byte[] accept = JsonSerializer.SerializeToUtf8Bytes(AcceptBrowserPlan(plan), Wire);
            string? order = Replay(db, tx, identity.PrincipalId,
                "accept_quote", planId + "-order", Digest(accept));
            return plan with
            {
                Approved = approved,
                Order = order is null
                    ? null
                    : Ack(Work(db, tx, identity.PrincipalId, TaskForOrder(db, tx, identity.PrincipalId, order), false), true)
            };
        });

    internal OrderAck ApproveBrowserPlan(string session, string planId, string digest,
        string? allowedServiceId = null, ClientScopeReview? allowedRelayScope = null)
    {
        // Steps run in order: session recheck, plan read, digest match, early return of an
        // existing order, expiry, offering match, approval, acceptance.
        var identity = BrowserIdentity(session);
        var plan = ReadBrowserPlan(identity, planId);
        // The digest the browser confirmed must equal the plan's terms digest, so a stale
        // confirmation cannot approve changed terms.
        if (digest != plan.Quote.TermsDigest)
            throw new NodeFault(409, "browser_plan_changed", "确认摘要不属于原计划。", false,
                "修正请求后再试。");
        // A repeated approval returns the existing order before the expiry check, so it still
        // succeeds after the plan has expired.
        if (plan.Order is not null) return plan.Order;
        if (plan.ExpiresAt <= DateTimeOffset.UtcNow)
            throw new NodeFault(409, "browser_plan_expired", "未提交的原计划已过期。", false,
                "修正请求后再试。");
        // The installed offering must still carry the plan's service version and execution
        // provider node, or the approval gets BrowserFault.
        var serviceOffering = NodeServiceOfferings.Read(root).SingleOrDefault(o => o.ServiceId == plan.ServiceId);
        if (serviceOffering is null || serviceOffering.ServiceVersion != plan.Quote.Terms.ServiceVersion
            || serviceOffering.NodeId != plan.Quote.Terms.ExecutionProviderId) throw BrowserFault();
        // The approval flag is committed in its own transaction, before AcceptQuoteCore runs.
        access.Transaction((db, tx) =>
        {
            access.AuthenticateInTransaction(db, tx, identity.Credential, DateTimeOffset.UtcNow);
            access.CurrentStanding(db, tx, plan.PermissionId, identity.PrincipalId,
                DateTimeOffset.UtcNow, true);
            // Exactly one unexpired draft row must be updated. Zero rows, such as a draft that
            // expired since the read, gives PlanExpired.
            if (Run(db, tx,
                "UPDATE browser_drafts SET approved=1 WHERE plan_id=$id AND principal_id=$p AND expires_at_ms>$now",
                ("$id", planId), ("$p", identity.PrincipalId),
                ("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())) != 1)
                throw PlanExpired();
            return true;
        });
        var request = AcceptBrowserPlan(plan);
        // The request key planId + "-order" is the one ReadBrowserPlan replays. The callback
        // re-validates the draft inside the acceptance transaction.
        return AcceptQuoteCore(identity.Credential, plan.PlanId + "-order",
            JsonSerializer.SerializeToUtf8Bytes(request, Wire), request, null,
            (db, tx, clock) => AssertBrowserPlanAcceptance(db, tx, plan, identity.PrincipalId, clock),
            allowedServiceId, allowedRelayScope);
    }

    internal static void AssertBrowserPlanAcceptance(SqliteConnection db, SqliteTransaction tx,
        BrowserPlan plan, string principal, DateTimeOffset clock)
    {
        using var command = Sql(db, tx,
            "SELECT plan_json,approved,expires_at_ms FROM browser_drafts WHERE plan_id=$id AND principal_id=$p",
            ("$id", plan.PlanId), ("$p", principal));
        using var reader = command.ExecuteReader();
        // The draft must exist with plan JSON, be approved with the value exactly 1, and be
        // unexpired at the acceptance clock. Otherwise the plan counts as expired.
        if (!reader.Read() || reader.IsDBNull(0) || reader.GetInt64(1) != 1
            || reader.GetInt64(2) <= clock.ToUnixTimeMilliseconds())
            throw PlanExpired();
        var current = JsonSerializer.Deserialize<BrowserPlan>(reader.GetString(0), Wire) ?? throw StorageFault();
        // The stored plan must keep the terms digest and grant id of the plan that was approved. A
        // mismatch is treated as a storage fault.
        if (current.Quote.TermsDigest != plan.Quote.TermsDigest
            || current.Permission.GrantId != plan.Permission.GrantId)
            throw StorageFault();
    }

    internal IReadOnlyList<string> BrowserPlanIds(BrowserSession identity) =>
        access.Transaction((db, tx) =>
        {
            access.AuthenticateInTransaction(db, tx, identity.Credential, DateTimeOffset.UtcNow);
            // Takes the 12 newest drafts by rowid before the visibility filter, so fewer than 12
            // ids can come back even when older visible drafts exist.
            using var command = Sql(db, tx,
                "SELECT plan_id FROM browser_drafts WHERE principal_id=$p AND plan_json IS NOT NULL "
                + "ORDER BY rowid DESC LIMIT 12", ("$p", identity.PrincipalId));
            using var reader = command.ExecuteReader();
            var ids = new List<string>();
            while (reader.Read())
                if (NodeRelayBusinessContext.Visible(db, tx, "plan", reader.GetString(0)))
                    ids.Add(reader.GetString(0));
            return (IReadOnlyList<string>)ids;
        });

    /// <summary>
    /// Contract "1.1" and "free" are fixed and the other fields come from the plan. The result
    /// depends only on the plan, so its serialized digest matches between read and approve.
    /// </summary>
    static AcceptQuoteRequest AcceptBrowserPlan(BrowserPlan plan) => new(
        "1.1",
        plan.Quote.Terms.QuoteId,
        plan.Quote.TermsDigest,
        plan.Permission.GrantId,
        plan.PlanId,
        "free");

    static string TaskForOrder(SqliteConnection db, SqliteTransaction tx,
        string principal, string order)
    {
        using var command = Sql(db, tx,
            "SELECT task_id FROM tasks WHERE principal_id=$p AND order_id=$o",
            ("$p", principal), ("$o", order));
        // An order with no task row for the principal is treated as a storage fault.
        return command.ExecuteScalar() as string ?? throw StorageFault();
    }

    /// <summary>
    /// One shared 403 covers pairing, session, principal and scope mismatches.
    /// </summary>
    static NodeFault BrowserFault() => new(403, "browser_access_unavailable",
        "配对、输入或原授权不符合当前服务范围，请核对原入口。", false, "修正请求后再试。");

    static NodeFault InputFault() => new(422, "browser_input_invalid",
        "输入须为服务约定的有效 JSON；表格只接受统一列的文本值，不接受公式或数值。未创建订单。", false,
        "修正请求后再试。");

    static NodeFault PlanExpired() => new(409, "browser_plan_expired",
        "未提交的原计划已过期，未创建新订单。", false, "修正请求后再试。");

    public IdempotentCancelResult CancelTask(string token, string taskId,
        string requestKey, byte[] originalBody, CancelRequest? request, DateTimeOffset? now = null)
    {
        return access.Transaction((database, transaction) =>
        {
            // Authentication, validation, the state change, the idempotency record and the event
            // all share this transaction, so a throw at any step rolls back every one of them.
            var clock = Clock(now);
            var principal = access.AuthenticateInTransaction(database, transaction, token, clock);
            // The body is validated against the request key with a 4096 limit before any task
            // lookup.
            ValidateBody(requestKey, originalBody, request, 4096);
            if (request?.ContractVersion != "1.1" || request.ReasonCode is not ("user_request" or "budget_changed" or "permission_revoked" or "test_cancel"))
                throw Invalid("invalid_cancel_request", "取消需要固定契约版本和已定义的原因。");
            if (!Id(taskId)) throw Missing();
            var before = Work(database, transaction, principal.PrincipalId, taskId, false);
            // The replay digest covers the task id and the exact body bytes, binding the request
            // key to both.
            var path = new { taskId, body = Convert.ToBase64String(originalBody) };
            var bytes = JsonSerializer.SerializeToUtf8Bytes(path, Wire);
            var replay = Replay(database, transaction, principal.PrincipalId, "cancel_task", requestKey, Digest(bytes));
            if (replay is not null)
            {
                // A replayed key whose stored result names another task gets 409. A match returns
                // the current view flagged as a replay.
                if (replay != taskId) throw new NodeFault(409, "idempotency_mismatch", "原取消请求不能更换任务。", false,
                    "修正请求后再试。");
                return new IdempotentCancelResult(CurrentTaskView(database, transaction, before), true);
            }
            bool terminal = before.State is "succeeded" or "failed" or "canceled" or "expired" or "rejected";
            // The result is 1 only when the task has no active attempt and no attempt has ever
            // been dispatched to a worker.
            bool attemptIdle = Number(database, transaction,
                "SELECT count(*) FROM tasks t WHERE t.task_id=$task AND t.active_attempt_id IS NULL AND NOT EXISTS(SELECT 1 FROM execution_attempts a WHERE a.task_id=t.task_id AND a.worker_dispatched=1)",
                ("$task", taskId)) == 1L;
            string? preparedAttempt = null;
            // A starting task can be stopped at once only if its active attempt is prepared, not
            // dispatched, and holds an active slot with the same fence.
            if (before.State == "starting")
            {
                using var prepared = Sql(database, transaction, """
SELECT a.attempt_id FROM tasks t JOIN execution_attempts a ON a.attempt_id=t.active_attempt_id
JOIN execution_slots s ON s.slot_id=a.slot_id AND s.task_id=t.task_id AND s.fence=a.fence
WHERE t.task_id=$task AND a.task_id=t.task_id AND a.profile=$profile AND a.state='prepared'
AND a.worker_dispatched=0 AND s.state='active'
""",
                    ("$task", taskId), ("$profile", Profile));
                preparedAttempt = prepared.ExecuteScalar() as string;
                // If an execution_runtime table exists and already has a row for that attempt, the
                // attempt is no longer treated as stoppable.
                if (preparedAttempt is not null && Number(database, transaction,
                    "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='execution_runtime'") != 0 &&
                    Number(database, transaction, "SELECT count(*) FROM execution_runtime WHERE attempt_id=$attempt",
                        ("$attempt", preparedAttempt)) != 0)
                    preparedAttempt = null;
            }
            // The or-pattern sits inside the is-test, so this means attemptIdle and the state is
            // one of the five listed.
            bool releaseAuthority = attemptIdle && before.State is "received" or "awaiting_acceptance"
                or "awaiting_funding" or "queued" or "paused";
            string? outcome = null;
            // For example, a queued idle task becomes canceled; a running task becomes
            // cancel_requested; a task already in cancel_requested, reconciliation_required or a
            // terminal state keeps its state, yet the request is still saved and an event logged.
            if (!terminal && (releaseAuthority || preparedAttempt is not null)) outcome = "canceled";
            else if (!terminal && before.State is not ("cancel_requested" or "reconciliation_required"))
                outcome = "cancel_requested";
            if (outcome is not null)
            {
                // A compare-and-set on the old state with a revision bump. If no row matches, the
                // state changed concurrently and the whole transaction rolls back.
                if (Run(database, transaction,
                    "UPDATE tasks SET state=$state,revision=revision+1,updated_at_ms=$now WHERE task_id=$task AND state=$old",
                    ("$state", outcome), ("$now", clock.ToUnixTimeMilliseconds()),
                    ("$task", taskId), ("$old", before.State)) != 1)
                    throw StorageFault();
                if (outcome == "canceled")
                {
                    // Stopping the prepared attempt and freeing its slot must each touch exactly
                    // one row.
                    if (preparedAttempt is not null)
                    {
                        if (Run(database, transaction,
                            "UPDATE execution_attempts SET state='stopped' WHERE attempt_id=$attempt AND profile=$profile AND state='prepared' AND worker_dispatched=0",
                            ("$attempt", preparedAttempt), ("$profile", Profile)) != 1)
                            throw StorageFault();
                        if (Run(database, transaction,
                            "UPDATE execution_slots SET state='idle',task_id=NULL,controller_instance=NULL,lease_until_ms=NULL WHERE task_id=$task AND state='active'",
                            ("$task", taskId)) != 1)
                            throw StorageFault();
                    }
                    // Held reservations for the order are released, and finding none is not an
                    // error.
                    Run(database, transaction,
                        "UPDATE grant_reservations SET state='released' WHERE order_id=$order AND state='held'",
                        ("$order", before.OrderId));
                }
            }
            // The fault hooks mark points between steps, and any of them throwing rolls back the
            // earlier writes.
            faultInjection?.Invoke("cancel_state");
            SaveRequest(database, transaction, principal.PrincipalId, "cancel_task", requestKey, bytes,
                taskId, clock);
            faultInjection?.Invoke("cancel_idempotency");
            // The event name shows whether the task was already terminal, canceled before
            // dispatch, or only asked to cancel.
            Event(database, transaction, terminal ? "task_cancel_observed_terminal" : outcome == "canceled" ? "task_canceled_before_dispatch" : "task_cancel_requested", taskId, clock);
            faultInjection?.Invoke("cancel_outbox");
            // The task is re-read after the updates, and false marks a fresh, non-replayed result.
            return new IdempotentCancelResult(CurrentTaskView(database, transaction,
                Work(database, transaction, principal.PrincipalId, taskId, false)), false);
        });
    }

    internal ClientScopeReview PrepareClientScope(string clientId, string? serviceId = null)
    {
        EnsureBrowserSchema();
        var delivery = OriginalClientDelivery(clientId);
        string credential = ReadBrowserCredential(delivery);
        // Without a service id the fixed fixture service is used.
        var selected = serviceId ?? "fixture.table.csv.v1";
        InstalledServiceCatalog.AssertNewAdmission(root, selected);
        var profile = NodeExecutionProfile.Load(root);
        // The loaded execution profile must serve the selected service and be ready.
        if (profile is null || profile.ServiceId != selected)
            throw NodeAccessStore.StandingDenied();
        profile.AssertReady();
        var descriptor = InstalledServiceCatalog.Find(selected, "1");
        string[] actions = profile.PublicProjection().AllowedActions;
        // The profile must allow exactly one action, and version "1" of the installed descriptor
        // must list it.
        if (descriptor is null || actions.Length != 1
            || !descriptor.Actions.Contains(actions[0], StringComparer.Ordinal))
            throw NodeAccessStore.StandingDenied();
        // The configured exposure, digest, version and action narrow the standing-permission
        // lookup in ReadClientScope.
        var configured = (profile.ConfiguredExposureId, profile.ConfiguredExposureDigest,
            descriptor.ServiceVersion, actions[0]);
        var scope = access.Transaction((db, tx) =>
            ReadClientScope(db, tx, delivery, credential, DateTimeOffset.UtcNow,
                requireCalls: true, selectedService: selected, configuredScope: configured));
        // The relay configuration check runs after the transaction has committed, against the
        // finished review.
        NodeRelayScope.AssertConfigured(root, scope);
        return scope;
    }

    /// <summary>Reads and structurally verifies one live non-revoked client standing.</summary>
    ClientScopeReview ReadClientScope(SqliteConnection db, SqliteTransaction tx,
        CredentialDelivery delivery, string credential, DateTimeOffset clock,
        string? originalPermission = null, bool requireCalls = true, string? selectedService = null,
        (string exposure, string digest, string version, string action)? configuredScope = null)
    {
        var principal = access.AuthenticateInTransaction(db, tx, credential, clock);
        // The credential must still belong to the delivery's principal and credential epoch, so a
        // rotated credential fails with BrowserFault.
        if (principal.PrincipalId != delivery.PrincipalId || principal.CredentialEpoch != delivery.CredentialEpoch)
            throw BrowserFault();
        // A given permission id, as AssertRelayServiceScope passes, pins the review to that
        // standing instead of searching for one.
        string? permission = originalPermission;
        if (permission is null)
        {
            if (configuredScope is not null)
            {
                var configured = configuredScope.Value;
                // Picks the lowest permission_id among unrevoked, unexpired standings that match
                // the configured scope and still have calls left.
                using var command = Sql(db, tx,
                    "SELECT permission_id FROM standing_permissions WHERE principal_id=$p AND service_id=$s AND service_version=$v AND action=$a AND exposure_id=$e AND exposure_digest=$d AND revoked=0 AND expires_at_ms>$now AND accepted_calls<maximum_calls ORDER BY permission_id LIMIT 1",
                    ("$p", principal.PrincipalId), ("$s", selectedService ?? "fixture.table.csv.v1"),
                    ("$v", configured.version), ("$a", configured.action),
                    ("$e", configured.exposure), ("$d", configured.digest),
                    ("$now", clock.ToUnixTimeMilliseconds()));
                permission = command.ExecuteScalar() as string;
            }
            else
            {
                // Without a configured scope, only the fixture service is searched.
                using var command = Sql(db, tx,
                    "SELECT permission_id FROM standing_permissions WHERE principal_id=$p AND service_id=$s AND revoked=0 AND expires_at_ms>$now AND accepted_calls<maximum_calls ORDER BY permission_id LIMIT 1",
                    ("$p", principal.PrincipalId), ("$s", "fixture.table.csv.v1"),
                    ("$now", clock.ToUnixTimeMilliseconds()));
                permission = command.ExecuteScalar() as string;
            }
        }
        if (permission is null) throw NodeAccessStore.StandingDenied();

        var policy = access.CurrentStanding(db, tx, permission, principal.PrincipalId, clock, requireCalls);
        // The review expires at the earlier of delivery and standing, so a delivery ending at
        // 10:00 with a standing ending at 12:00 gives 10:00.
        var expiresAt = new[] { delivery.ExpiresAt, policy.ExpiresAt }.Min();
        // Called with the policy's own values, so here the outcome turns on catalog support for
        // the service, version and action, and on the standing outliving the review's expiry.
        AssertReviewedStanding(policy, policy.ServiceId,
            policy.ServiceVersion, policy.Action, policy.ExposureId,
            policy.ExposureDigest, expiresAt, policy.MaximumCalls, policy.MaximumInputBytes);
        // Remaining calls are maximum minus accepted: 10 and 3 give 7. The digest starts empty so
        // it can be computed over the other fields.
        var value = new ClientScopeReview(root.Identity.NodeId, principal.PrincipalId,
            principal.CredentialEpoch, policy.PermissionId, policy.ServiceId,
            policy.ServiceVersion, policy.Action, policy.ExposureId, policy.ExposureDigest, expiresAt,
            policy.MaximumCalls, policy.MaximumCalls - policy.AcceptedCalls,
            policy.MaximumInputBytes, "");
        return value with { ReviewDigest = ScopeReviewDigest(value) };
    }

    /// <summary>Digest over every scope field of the review except the digest itself.</summary>
    internal static string ScopeReviewDigest(ClientScopeReview scope) => Digest(JsonSerializer.SerializeToUtf8Bytes(
        scope with { ReviewDigest = "" }, NodeJson.Options));

    /// <summary>Checks that the live standing still matches the reviewed scope.</summary>
    static void AssertReviewedStanding(StandingPermission policy, string serviceId,
        string serviceVersion, string action, string exposureId, string exposureDigest,
        DateTimeOffset expiresAt, int maximumCalls, long maximumInputBytes)
    {
        // The live standing may expire later than the reviewed time but not earlier, and every
        // other field must match exactly.
        if (!InstalledServiceCatalog.SupportsAction(serviceId, serviceVersion, action)
            || policy.ServiceId != serviceId || policy.ServiceVersion != serviceVersion
            || policy.Action != action || policy.ExposureId != exposureId || policy.ExposureDigest != exposureDigest
            || policy.ExpiresAt < expiresAt || policy.MaximumCalls != maximumCalls
            || policy.MaximumInputBytes != maximumInputBytes)
            throw NodeAccessStore.StandingDenied();
    }

    /// <summary>Rechecks that a relayed scope still matches the live client standing.</summary>
    internal void AssertRelayServiceScope(ClientScopeReview scope)
    {
        EnsureBrowserSchema();
        AssertScopeIdentity(scope);
        var delivery = OriginalClientDelivery(scope.ClientId);
        string credential = ReadBrowserCredential(delivery);
        // Rebuilds the review with the permission id pinned at the current time.
        var current = access.Transaction((db, tx) =>
            ReadClientScope(db, tx, delivery, credential, DateTimeOffset.UtcNow, scope.PermissionId));
        // The whole review is compared, including remaining calls and the digest, so any accepted
        // call since the review also raises this fault.
        if (current != scope)
            throw CompleteSessionFault("complete_session_scope_changed", "原客户、许可、限额或有效期已变化，请核对原范围。");
        NodeRelayScope.AssertConfigured(root, current);
    }
}
