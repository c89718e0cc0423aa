/*
 * Runs one owner-approved relay session at a time. A reservation or request reference is read back
 * from the transport and checked against this node and the local client's scope, then frozen into
 * a review whose digest the caller must echo. StartAsync checks the review again, asks the owner
 * through the confirm callback, records the approval and starts the transport. A background
 * Complete task then waits for a ready binding before the phase becomes ready. All mutable fields
 * are guarded by gate, and End bumps revision and cancels the live operation so that a preparation
 * still in flight cannot publish its result.
 */
namespace PelnoRo.Local;

using System.Text.Json;
using CalbeNix.Node;
using CalbeNix.Shared;

/// <summary>
/// The confirm callback returns whether the owner approved the review. It receives the operation's
/// linked token, so End can cancel a pending prompt.
/// </summary>
internal sealed class OwnerCompleteSessionCoordinator(PrivateNodeRoot root,
    ICompleteSessionTransport transport,
    Func<CompleteSessionReview, CancellationToken, Task<bool>> confirm) {
    private const string DefaultOrigin = "https://relay.example";
    private readonly PrivateNodeRoot root = root;
    private readonly ICompleteSessionTransport transport = transport;
    private readonly Func<CompleteSessionReview, CancellationToken, Task<bool>> confirm = confirm;
    /// <summary>
    /// Guards every mutable field below. Transport, confirm and node-access calls run outside it,
    /// so state is checked again after each await.
    /// </summary>
    private readonly object gate = new();
    private CompleteSessionReview? prepared;
    private CancellationTokenSource? operation;
    private Task? running;
    /// <summary>
    /// Holds one of idle, prepared, awaiting_owner, starting, ready, declined, failed or ended.
    /// Reply reports it as is.
    /// </summary>
    private string phase = "idle";
    private string? error;
    private MetadataFailureFacts? metadataFailure;
    /// <summary>
    /// preparing is set only while PrepareAsync awaits. consumed makes a repeated StartAsync return
    /// status instead of prompting again. deciding is set while StartAsync runs.
    /// </summary>
    private bool preparing, consumed, deciding;
    /// <summary>
    /// Only End increments this. PrepareAsync drops its result if the value moved during its
    /// awaits.
    /// </summary>
    private long revision;

    internal async Task<OwnerReply> WaitForReservedAsync(string clientId, RelayIntentReservation reservation,
        CancellationToken ct, string? serviceId = null) {
        RelayConnectionIntent intent = default!;
        if (!RelayConnectionIntentProtocol.ValidReservation(reservation) || reservation.NodeId != root.Identity.NodeId)
            throw Invalid();
        // Polls until the reservation expires. A relay that keeps answering waiting_browser is
        // retried every 750 ms until ExpiresAtMs passes, which ends in relay_intent_expired.
        while (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < reservation.ExpiresAtMs) {
            ct.ThrowIfCancellationRequested();
            try {
                intent = await transport.ReadIntent(reservation.RequestRef, ct,
                    reservation.Origin ?? DefaultOrigin);
            } catch (NodeFault f) when (f.Code == "relay_intent_waiting_browser") {
                // Only the waiting_browser fault is retried. Any other fault propagates to the
                // caller.
                await Task.Delay(750, ct);
                continue;
            }
            // Every identifying field of the relay's intent must equal the reservation. A missing
            // origin on either side compares as DefaultOrigin.
            if ((intent.Origin ?? DefaultOrigin) != (reservation.Origin ?? DefaultOrigin) ||
                    intent.NodeId != reservation.NodeId || intent.Generation != reservation.Generation ||
                    intent.RequestRef != reservation.RequestRef || intent.CreatedAtMs != reservation.CreatedAtMs ||
                    intent.ExpiresAtMs != reservation.ExpiresAtMs ||
                    RelayConnectionIntentProtocol.ServiceUntil(intent) != RelayConnectionIntentProtocol.ServiceUntil(reservation))
                throw Invalid();
            var review = await PrepareAsync(clientId, reservation.RequestRef, ct, serviceId,
                reservation.Origin ?? DefaultOrigin);
            // PrepareAsync reads the intent a second time. Record inequality means the relay
            // changed it between the two reads.
            if (review.Intent != intent) throw Invalid();
            // Approval starts at once with the digest just produced, so the waiting caller needs
            // no second request.
            return await StartAsync(review.Digest, ct);
        }
        throw new NodeFault(410, "relay_intent_expired",
            "本次会合入口已到期，不重新申请或续期。", false, "修正请求后再试。");
    }

    internal async Task<CompleteSessionReview> PrepareAsync(string clientId, string requestRef, CancellationToken ct,
        string? serviceId = null, string? operatorOrigin = null) {
        if (!RelayConnectionIntentProtocol.RequestReference(requestRef)) throw Invalid();
        long version;
        lock (gate) {
            // Reclaims a finished operation only when no decision is running, the background task
            // is done and the phase is terminal. A session in ready stays busy until End sets
            // ended.
            if (operation is not null && !deciding && (running is null || running.IsCompleted) &&
                    phase is "ended" or "declined" or "failed") {
                operation.Dispose();
                operation = null;
                running = null;
            }
            if (preparing || operation is not null)
                throw new NodeFault(409, "complete_session_busy", "原完整申请正在处理，请查询或结束，不重复准备。", false,
                    "修正请求后再试。");
            preparing = true;
            // After a cancel/end race the old cancellation observer must not reject this new exchange.
            version = revision;
        }
        try {
            var expectedOperator = operatorOrigin ?? root.SelectedRelayOrigin();
            var intent = await transport.ReadIntent(requestRef, ct, expectedOperator);
            // The origin the relay returns must be exactly the one the owner expects; a missing
            // origin counts as DefaultOrigin.
            if ((intent.Origin ?? DefaultOrigin) != expectedOperator) throw Invalid();
            var scope = new NodeAiClientAccess(root).PrepareScopeForLocalOwner(clientId, serviceId);
            RequireIntent(intent, requestRef);
            // Only a pending intent is accepted, and its service deadline may not outlast the
            // client's scope. For example, a ServiceUntil at 12:05 fails against a scope expiring
            // at 12:00.
            if (intent.State != "pending" ||
                    RelayConnectionIntentProtocol.ServiceUntil(intent) > scope.ExpiresAt.ToUnixTimeMilliseconds()) throw Invalid();
            // This is the single service deadline committed with the answer.
            var expiresAt = DateTimeOffset.FromUnixTimeMilliseconds(RelayConnectionIntentProtocol.ServiceUntil(intent));
            var transportReview = transport.Prepare(expiresAt, scope, intent.Origin ?? DefaultOrigin);
            // The transport's review must echo node, origin, scope and deadline, and the deadline
            // may lie at most 10 minutes ahead. A ServiceUntil 15 minutes away is rejected here.
            if (transportReview.NodeId != root.Identity.NodeId ||
                    transportReview.OperatorOrigin != (intent.Origin ?? DefaultOrigin) ||
                    transportReview.ServiceScope != scope || transportReview.ExpiresAt != expiresAt ||
                    transportReview.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(10))
                throw Invalid();
            // The digest hashes the same record with an empty Digest, so the hash never covers
            // itself; with then fills Digest in.
            var review = new CompleteSessionReview(root.Identity.NodeId, scope, intent, transportReview, expiresAt, "") with {
                Digest = NodeRelayTransportProtocol.Hash(JsonSerializer.SerializeToUtf8Bytes(
                    new CompleteSessionReview(root.Identity.NodeId, scope, intent, transportReview, expiresAt, ""), NodeJson.Options)) };
            ct.ThrowIfCancellationRequested();
            lock (gate) {
                // An End that ran during the awaits has changed revision, so this preparation is
                // discarded rather than stored.
                if (revision != version)
                    throw new OperationCanceledException("The exact preparation was ended.", ct);
                prepared = review;
                consumed = false;
                phase = "prepared";
                error = null;
                metadataFailure = null;  // never resurrect an older approval/metadata failure
            }
            return review;
        } finally {
            // Cleared on success, failure and cancellation alike, so a failed preparation does not
            // leave the coordinator busy.
            lock (gate) preparing = false;
        }
    }

    internal async Task<OwnerReply> StartAsync(string digest, CancellationToken ct) {
        CompleteSessionReview review;
        CancellationTokenSource owned;
        lock (gate) {
            review = prepared ?? throw Invalid();
            if (!RelayConnectionIntentProtocol.Digest(digest) || digest != review.Digest) throw Invalid();
            // The digest was already used, so current status is returned and the owner is not
            // asked twice.
            if (consumed) return Reply();
            // A new preparation in flight may replace prepared, so starting the old review is
            // refused.
            if (review.ExpiresAt <= DateTimeOffset.UtcNow || preparing) throw Invalid();
            consumed = true;
            deciding = true;
            // Linked to the caller's token so that both the caller and End (through operation) can
            // cancel everything below.
            operation = owned = CancellationTokenSource.CreateLinkedTokenSource(ct);
            phase = "awaiting_owner";
        }
        try {
            // The intent and scope are confirmed against current state before the owner is
            // prompted.
            await Revalidate(review, owned.Token);
            bool approved = await confirm(review, owned.Token);
            if (!approved) {
                lock (gate) {
                    // A refusal caused by cancellation reports ended instead of declined.
                    phase = owned.IsCancellationRequested ? "ended" : "declined";
                }
                return new OwnerReply(false, "owner_approval_required", null,
                    "未开启运输、客户会话或任务；同一申请不会再次弹窗。");
            }
            // Persist the only answer's decision time.
            RelayConnectionIntent approvedIntent = review.Intent.ServiceExpiresAtMs is null
                ? review.Intent
                : review.Intent with {
                    State = "ready",
                    ApprovedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };
            if (!RelayConnectionIntentProtocol.Valid(approvedIntent)) throw Invalid();
            RevalidateScope(review, owned.Token);
            // Without ServiceExpiresAtMs nothing is recorded at the relay; the unchanged intent is
            // instead checked once more for exact equality.
            if (approvedIntent.ServiceExpiresAtMs is null) {
                await Revalidate(review, owned.Token);
            } else {
                await transport.RecordApproval(approvedIntent, owned.Token);
                RevalidateScope(review, owned.Token);
            }
            owned.Token.ThrowIfCancellationRequested();
            // The transport starts outside the lock. The second cancellation check under the lock
            // sends an End that raced this start into the catch, which stops the transport.
            transport.Start(review.Transport, owned.Token);
            lock (gate) {
                owned.Token.ThrowIfCancellationRequested();
                phase = "starting";
                // Completion exposes this thread-pool task, and PrepareAsync treats it as finished
                // only once it has completed.
                running = Task.Run(() => Complete(review, approvedIntent, owned.Token));
                return Reply();
            }
        } catch (Exception exc) {
            lock (gate) {
                // Any failure after consumed was set leaves a terminal phase and stops the
                // transport. Cancellation returns status; other errors are rethrown.
                phase = owned.IsCancellationRequested ? "ended" : "failed";
                error = Code(exc);
                metadataFailure = (exc as CompleteSessionMetadataException)?.Facts;
            }
            transport.Stop();
            if (exc is OperationCanceledException) return Status();
            throw;
        } finally {
            lock (gate) deciding = false;
        }
    }

    private async Task Complete(CompleteSessionReview review, RelayConnectionIntent approvedIntent, CancellationToken ct) {
        try {
            // Waits for at most 50 seconds or until the review expires, whichever is sooner,
            // polling the binding every 100 ms.
            var deadline = new[] { DateTimeOffset.UtcNow.AddSeconds(50), review.ExpiresAt }.Min();
            EndpointBinding? binding = null;
            while (DateTimeOffset.UtcNow < deadline) {
                ct.ThrowIfCancellationRequested();
                var current = transport.ReadyBinding();
                if (current is not null) { binding = current; break; }
                await Task.Delay(100, ct);
            }
            // The binding must be a self_relay for this node whose address parses to the same node
            // and generation, and it must last at least until the review expires.
            if (binding is null || binding.NodeId != review.NodeId || binding.Mode != "self_relay" ||
                    !RelayAddress.Parse(binding.BaseUrl, review.Transport.OperatorOrigin, out var relayNode,
                        out var relayGeneration) || relayNode != review.NodeId || relayGeneration != review.Intent.Generation ||
                    binding.ExpiresAt < review.ExpiresAt) throw Invalid();
            // Publishing the binding is not enough. Record in the one node that new relay bytes are
            // permitted for exactly this declared service before opening the private customer/task gate.
            ct.ThrowIfCancellationRequested();
            // The node records the approved intent before MarkReady tells the relay, so relay
            // traffic is never marked ready ahead of the node's record.
            new NodeAiClientAccess(root).CompleteApprovedIntentForLocalOwner(review.Client, approvedIntent);
            ct.ThrowIfCancellationRequested();
            await transport.MarkReady(approvedIntent, ct);
            ct.ThrowIfCancellationRequested();
            lock (gate) {
                ct.ThrowIfCancellationRequested();
                phase = "ready";
            }
        } catch (Exception exc) {
            lock (gate) {
                // A cancellation from End or the caller reports ended; anything else reports
                // failed.
                phase = ct.IsCancellationRequested ? "ended" : "failed";
                error = Code(exc);
                metadataFailure = (exc as CompleteSessionMetadataException)?.Facts;
            }
            transport.Stop();
        }
    }

    /// <summary>
    /// Re-checks scope and deadline, then requires the relay's current intent to equal the reviewed
    /// one exactly.
    /// </summary>
    private async Task Revalidate(CompleteSessionReview review, CancellationToken ct) {
        RevalidateScope(review, ct);
        RequireIntent(review.Intent, review.Intent.RequestRef);
        if (await transport.ReadIntent(review.Intent.RequestRef, ct,
            review.Intent.Origin ?? DefaultOrigin) != review.Intent)
            throw Invalid();
    }

    private void RevalidateScope(CompleteSessionReview review, CancellationToken ct) {
        ct.ThrowIfCancellationRequested();
        if (review.ExpiresAt <= DateTimeOffset.UtcNow) throw Invalid();
        // Reruns the local client access check for the reviewed scope.
        new NodeAiClientAccess(root).AssertScopeForLocalOwner(review.Client);
    }

    private void RequireIntent(RelayConnectionIntent intent, string reference) {
        if (!RelayConnectionIntentProtocol.Valid(intent) || intent.NodeId != root.Identity.NodeId ||
                intent.RequestRef != reference) throw Invalid();
    }

    /// <summary>
    /// ReadyBinding is read outside the lock. A ready phase whose deadline has passed or whose
    /// binding has vanished is lowered to ended.
    /// </summary>
    internal OwnerReply Status() {
        bool ready;
        lock (gate) ready = phase == "ready";
        if (ready) {
            var current = transport.ReadyBinding();
            lock (gate) {
                if (phase == "ready" && prepared is not null &&
                        (prepared.ExpiresAt <= DateTimeOffset.UtcNow || current is null)) phase = "ended";
            }
        }
        lock (gate) return Reply();
    }

    /// <summary>
    /// The success flag is false only for declined and failed. The entry URL is built only in
    /// ready, which is reached only after prepared was set.
    /// </summary>
    private OwnerReply Reply() => new(phase is "prepared" or "awaiting_owner" or "starting" or "ready" or "ended" or "idle",
        "complete_session_status", new {
            phase, error, metadataFailure, requestRef = prepared?.Intent.RequestRef,
            clientId = prepared?.Client.ClientId, approveBefore = prepared?.ExpiresAt,
            requestExpiresAtMs = prepared?.Intent.ExpiresAtMs,
            runtimeMode = "local_card", noTask = false,
            requestEntryUrl = phase == "ready"
                ? RelayConnectionIntentProtocol.RequestEntryAt(
                    prepared!.Transport.OperatorOrigin, prepared.NodeId,
                    prepared.Intent.Generation, prepared.Intent.RequestRef)
                : null,
            canResume = false, canChrome = false
        },
        $"连接状态：{phase}。{(phase == "ready" ? "已批准客户的AI可在原有限范围内自动下单和私有领取。" : "尚无可使用的已批准连接。")}当前宿主没有可核验的AI对话确认回执，使用一张本机完整授权卡；关闭面板不停止后台。");

    /// <summary>
    /// Bumps revision and marks the digest consumed, so neither a pending preparation nor a
    /// replayed StartAsync can revive the session. The cancel runs outside the lock.
    /// </summary>
    internal OwnerReply End() {
        CancellationTokenSource? current;
        lock (gate) {
            revision++;
            current = operation;
            consumed = true;
            phase = "ended";
        }
        current?.Cancel();
        transport.Stop();
        return new OwnerReply(true, "complete_session_stop_requested", null,
            "已请求原运输停止；查询真实状态，原历史和未知任务保留，不自动重开。");
    }

    /// <summary>
    /// Returns the background Complete task if one was started, otherwise an already completed
    /// task.
    /// </summary>
    internal Task Completion {
        get {
            lock (gate) return running ?? Task.CompletedTask;
        }
    }

    /// <summary>
    /// Maps an exception to the error code shown in status, falling back to the exception's type
    /// name.
    /// </summary>
    private static string Code(Exception failure) => failure switch {
        NodeFault fault => fault.Code,
        CompleteSessionMetadataException metadata => metadata.Facts.Code,
        OperationCanceledException => "operation_canceled",
        _ => failure.GetType().Name
    };

    /// <summary>
    /// One shared fault covers every mismatch, so callers cannot tell which check failed.
    /// </summary>
    private static NodeFault Invalid() => new(409, "complete_session_review_changed",
        "准确申请、原客户或有限范围已变化，不自动替换、续期或放行。", false, "修正请求后再试。");
}
