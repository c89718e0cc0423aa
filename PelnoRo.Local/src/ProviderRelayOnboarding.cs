/*
 * Runs a relay connection for a node in two steps. The prepare step verifies the transport
 * executable and its assembly, builds a review, and keeps it per node id. The start step takes the
 * review digest the owner approved, re-checks it, and turns the preparation into a Session. A
 * background Run then starts the provider and polls the connection store for a verified self-relay
 * binding. Status, AssertReady and DescribeStatus report readiness from the session and the store.
 * RequestEnd and StopOwned stop the worker, and Finish removes the session once the worker has
 * completed.
 */
using CalbeNix.Node;

namespace PelnoRo.Local;

internal static class ProviderRelayOnboarding
{
    /// <summary>
    /// Guards both dictionaries, and the Session fields Ending, Error and Failure when they are
    /// written.
    /// </summary>
    private static readonly object gate = new();
    // Exact-match review state is provisional. No transport process exists
    // until the separate digest-bound start call below.
    private static readonly Dictionary<string, Preparation> preparations = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds at most one session per node id. An entry stays after its worker completes, until
    /// Finish or RequireConnectionUnused removes it. While it exists, any new prepare or start
    /// fails with Busy.
    /// </summary>
    private static readonly Dictionary<string, Session> sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Keeps the provider together with the review it produced, so the start step uses that same
    /// provider instance.
    /// </summary>
    private sealed record Preparation(NodeRelayTransportProvider Provider, RelayOwnerConnectionReview Review);

    /// <summary>
    /// Checks permission, the service scope and an unused connection before verifying the files. A
    /// later prepare for the same node replaces this entry, and the earlier digest then fails at
    /// start.
    /// </summary>
    internal static RelayOwnerConnectionReview PrepareWithLimit(PrivateNodeRoot root, DateTimeOffset maximumUntil,
        ClientScopeReview serviceScope = null, string operatorOrigin = null)
    {
        RequireAvailable(root, serviceScope);
        var transport = Path.Combine(AppContext.BaseDirectory, "CalbeNix.Node.exe");
        OwnerRuntime.Verify(transport);
        OwnerRuntime.Verify(Path.ChangeExtension(transport, ".dll"));
        var provider = new NodeRelayTransportProvider(root);
        var review = provider.ReviewForLocalOwner(transport, maximumUntil, serviceScope, operatorOrigin);
        // The session check is repeated under the lock because the availability checks above ran
        // outside it.
        lock (gate) { if (sessions.ContainsKey(root.Identity.NodeId)) throw Busy(); preparations[root.Identity.NodeId] = new(provider, review); }
        return review;
    }
    /// <summary>
    /// Recomputes the automatic admission and requires it to match what the owner saw. The lease
    /// limit is taken from the automatic review's expiry.
    /// </summary>
    internal static RelayOwnerConnectionReview PrepareAutomatic(PrivateNodeRoot root,
        AutomaticAdmissionChoice choice, AutomaticAdmissionReview automatic)
    {
        var actual = new NodeAccessStore(root).PrepareAutomaticAdmission(choice);
        // Any change in digest or policy id stops here with 409, before any connection check or
        // file verification.
        if (actual.ReviewDigest != automatic.ReviewDigest || actual.PolicyId != automatic.PolicyId)
            throw new NodeFault(409, "automatic_admission_review_changed", "本轮自动范围已经变化，未启动连接。", false);
        RequireConnectionUnused(root);
        var transport = Path.Combine(AppContext.BaseDirectory, "CalbeNix.Node.exe");
        OwnerRuntime.Verify(transport);
        OwnerRuntime.Verify(Path.ChangeExtension(transport, ".dll"));
        var provider = new NodeRelayTransportProvider(root);
        var review = provider.ReviewForLocalOwner(transport, automatic.ExpiresAt,
            automaticScope:automatic);
        lock (gate) { if (sessions.ContainsKey(root.Identity.NodeId)) throw Busy(); preparations[root.Identity.NodeId] = new(provider, review); }
        return review;
    }

    internal static OwnerReply StartPreparedAfterOwnerApproval(
        PrivateNodeRoot root, string digest, CancellationToken lifetime)
    {
        Session owned; Preparation prepared;
        lock (gate)
        {
            // The digest must be 64 characters long and equal to the stored review's digest. The
            // review must also be unexpired, and no session may exist for the node.
            if (digest is null || digest.Length != 64 || sessions.ContainsKey(root.Identity.NodeId)
                || !preparations.TryGetValue(root.Identity.NodeId, out prepared)
                || digest != prepared.Review.Digest || prepared.Review.ExpiresAt <= DateTimeOffset.UtcNow)
                throw Changed();
        }
        lifetime.ThrowIfCancellationRequested();
        // The slower checks run outside the lock, so the state is validated a second time below.
        RequireAvailable(root, prepared.Review.ServiceScope, prepared.Review.AutomaticScope?.ServiceId);
        OwnerRuntime.Verify(prepared.Review.Executable);
        OwnerRuntime.Verify(Path.ChangeExtension(prepared.Review.Executable, ".dll"));
        lock (gate)
        {
            // ReferenceEquals detects a preparation that was replaced by a new prepare, or removed
            // by RequestEnd or StopOwned, during the unlocked checks.
            if (!preparations.TryGetValue(root.Identity.NodeId, out var current) || !ReferenceEquals(current, prepared)
                || sessions.ContainsKey(root.Identity.NodeId) || prepared.Review.ExpiresAt <= DateTimeOffset.UtcNow) throw Changed();
            preparations.Remove(root.Identity.NodeId);
            // The session's stop source is linked to the caller's lifetime token, so cancelling
            // that token also stops the run.
            owned = new Session(prepared, lifetime);
            sessions.Add(root.Identity.NodeId, owned);
        }
        // Not awaited. The outcome is seen only through Status and the session fields.
        _ = Task.Run(() => Run(root, owned));
        return new(true, "relay_start_requested", new {
            leaseExpires = prepared.Review.ExpiresAt,
        },
            "本人已批准本次范围，后台正在核对原节点。用 relay-status 查询；核实前不交付B入口或邀请码。");
    }
    private static async Task Run(PrivateNodeRoot root, Session owned)
    {
        Task starting = null;
        var phase = "start_original_relay_worker";
        try
        {
            owned.Stop.Token.ThrowIfCancellationRequested();
            starting = owned.Prepared.Provider.StartForLocalOwnerAsync(owned.Prepared.Review,
                owned.Prepared.Review.Digest, owned.Stop.Token);
            phase = "wait_original_relay_binding";
            var store = new NodeConnectionStore(root);
            // Waits until whichever comes first: 50 seconds from now or the review expiry. For
            // example, a review expiring in 20 seconds gives a 20-second wait.
            var deadline = new[] { DateTimeOffset.UtcNow.AddSeconds(50), owned.Prepared.Review.ExpiresAt }.Min();
            while (!starting.IsCompleted && DateTimeOffset.UtcNow < deadline)
            {
                owned.Stop.Token.ThrowIfCancellationRequested();
                var candidate = store.CurrentBinding();
                // A binding counts only if it is self_relay, belongs to this node, and the store
                // reports the endpoint verified. It is captured so Ready can later compare it with
                // the store.
                if (candidate is { Mode: "self_relay" } && candidate.NodeId == root.Identity.NodeId
                    && store.Health().EndpointVerified) { lock (gate) owned.Binding = candidate; break; }
                await Task.Delay(250, owned.Stop.Token);
            }
            // If the worker ended before a binding appeared, awaiting it rethrows the worker's
            // exception. If the worker ended normally, relay_worker_exited is raised instead.
            if (starting.IsCompleted)
            {
                await starting;
                throw new NodeFault(503, "relay_worker_exited", "原运输程序已结束，没有可用B入口。", false);
            }
            // Reached when the deadline passed with the worker still running but no binding found.
            if (owned.Binding is null)
                throw new NodeFault(503, "relay_binding_unverified", "本轮原节点未完成中继核对，不交付B入口。", false);
            // After verification the run simply lasts as long as the worker. Any failure is then
            // recorded by the catch block with the phase reached.
            phase = "wait_original_relay_lifetime"; await starting;
        }
        catch (Exception error) { lock (gate) { owned.Failure = ProviderConnectionOnboarding.DescribeFailure(phase, error); owned.Error = owned.Failure.Code; } }
        finally
        {
            // Cancelling first makes Ready false at once. The provider is stopped and awaited only
            // if it was started. Completion is set in an inner finally, so Finish and Status see
            // completion even if cleanup throws.
            owned.Stop.Cancel();
            try
            {
                if (starting is not null)
                {
                    try { owned.Prepared.Provider.Stop(); } catch (Exception error) { Record(error); }
                    try { await starting; } catch (Exception error) { Record(error); }
                }
            }
            finally { owned.Completion.TrySetResult(); }
        }

        // Records a cleanup error only when no earlier error was stored, so the first failure is
        // the one reported.
        void Record(Exception error)
        {
            lock (gate) if (owned.Error is null) { owned.Failure = ProviderConnectionOnboarding.DescribeFailure("stop_original_relay_worker", error); owned.Error = owned.Failure.Code; }
        }
    }
    /// <summary>
    /// Takes the preparation and session under the lock, then reads the store outside it. State is
    /// ready, otherwise starting_or_stopping while a session's worker runs, otherwise the store's
    /// health state.
    /// </summary>
    internal static OwnerReply Status(PrivateNodeRoot root)
    {
        Preparation prepared; Session owned;
        lock (gate) { preparations.TryGetValue(root.Identity.NodeId, out prepared); sessions.TryGetValue(root.Identity.NodeId, out owned); }
        var store = new NodeConnectionStore(root);
        var binding = store.CurrentBinding(); var health = store.Health();
        var ready = Ready(root, owned, binding, health);
        // The directory proof additionally needs the preview key file and an enabled, unexpired
        // sync target at the fixed local address.
        var directory = File.Exists(root.PathOf("directory-preview.key"))
            && new NodeDirectorySyncStore(root).Inspect().Targets.Any(target => target.Enabled
                && target.ExpiresAt > DateTimeOffset.UtcNow
                && target.BaseUrl == "http://127.0.0.1:18219");
        return new(true, "relay_status", new {
            health,
            state = ready ? "ready" : owned is not null && !owned.Completion.Task.IsCompleted
                ? "starting_or_stopping" : health.State,
            continuation = prepared?.Review,
            startAttempted = prepared is not null, providerError = owned?.Error,
            failure = owned?.Failure, workerFailure = owned?.Prepared.Provider.Failure,
            connectionProof = ready && directory ? binding.BaseUrl + "/directory/" : null,
            pairUrl = ready ? binding.BaseUrl + "/use/pair" : null,
            connectUrl = ready ? binding.BaseUrl + "/use/connect" : null,
            directoryReady = ready && directory, estimatedConnectivity = false,
            expires = ready ? new[] { binding.ExpiresAt, owned!.Prepared.Review.ExpiresAt }.Min() : (DateTimeOffset?)null,
            stopRequested = false,
            stopped = false,
        });
    }
    /// <summary>
    /// Used before producing external invitations. It throws 409 unless Ready holds.
    /// </summary>
    internal static void AssertReady(PrivateNodeRoot root)
    {
        Session owned; lock (gate) sessions.TryGetValue(root.Identity.NodeId, out owned);
        var store = new NodeConnectionStore(root);
        if (!Ready(root, owned, store.CurrentBinding(), store.Health()))
            throw new NodeFault(409, "relay_binding_unverified", "本轮原节点中继尚未核实，不生成对外邀请。", false);
    }
    /// <summary>
    /// Requires a live session with a captured binding, and an unexpired review. The store's
    /// current binding must still match the captured one, so a replaced binding reads as not ready.
    /// </summary>
    private static bool Ready(PrivateNodeRoot root, Session owned, EndpointBinding binding,
        ConnectionHealth health) => owned is not null && owned.Binding is not null && !owned.Completion.Task.IsCompleted
        && !owned.Stop.IsCancellationRequested
        && owned.Prepared.Review.ExpiresAt > DateTimeOffset.UtcNow
        && binding?.NodeId == root.Identity.NodeId && binding.Mode == "self_relay" && health.EndpointVerified
        && ProviderConnectionOnboarding.SameBinding(owned.Binding, binding);
    // Ending is only a request: it drops the pending review and asks the
    // transport worker to stop. The owner later uses relay-status to see
    // whether that worker truly finished.
    internal static OwnerReply RequestEnd(PrivateNodeRoot root)
    {
        Session owned;
        lock (gate)
        {
            preparations.Remove(root.Identity.NodeId);
            sessions.TryGetValue(root.Identity.NodeId, out owned);
        }
        // With no session, a closed store reports success. Any other state is treated as
        // unreconciled and refused.
        if (owned is null)
        {
            if (new NodeConnectionStore(root).Health().State != "closed") throw Busy();
            return new(true, "relay_closed", null,
                "未启动中继；准备已取消，原订单与服务许可保留。");
        }
        // Stop is inside try, so cancellation and Finish are still scheduled if it throws. Its
        // exception then propagates to the caller.
        try { owned.Prepared.Provider.Stop(); }
        finally
        {
            owned.Stop.Cancel();
            // Ending is created only once, so repeated end requests share one Finish task.
            lock (gate) if (owned.Ending is null)
                    owned.Ending = Finish(root, owned);
        }
        return new(true, "relay_stop_requested", null,
            "已请求原运输程序停止。用 relay-status 核对真实结束，不把停止请求算成已关闭。");
    }
    /// <summary>
    /// Removes the session only if it is still this instance, then disposes the stop source after
    /// the worker has completed.
    /// </summary>
    private static async Task Finish(PrivateNodeRoot root, Session owned)
    {
        await owned.Completion.Task;
        lock (gate) if (sessions.TryGetValue(root.Identity.NodeId, out var current)
                && ReferenceEquals(current, owned)) sessions.Remove(root.Identity.NodeId);
        owned.Stop.Dispose();
    }
    /// <summary>
    /// Removes the pending review, requests the end, then awaits the same Finish task that
    /// RequestEnd stored.
    /// </summary>
    internal static async Task StopOwned(PrivateNodeRoot root)
    {
        Session owned;
        lock (gate)
        {
            preparations.Remove(root.Identity.NodeId);
            sessions.TryGetValue(root.Identity.NodeId, out owned);
        }
        if (owned is null) return;
        RequestEnd(root);
        Task ending; lock (gate) ending = owned.Ending; await ending;
    }
    /// <summary>
    /// The permission check uses the automatic service id, else the scope's service id, else the
    /// fixed fixture id.
    /// </summary>
    private static void RequireAvailable(PrivateNodeRoot root,
        ClientScopeReview serviceScope = null, string automaticServiceId = null)
    {
        ProviderConnectionOnboarding.RequireFinitePermission(root,
            automaticServiceId ?? serviceScope?.ServiceId ?? "fixture.table.csv.v1");
        if (serviceScope is not null)
            new NodeAiClientAccess(root).AssertScopeForLocalOwner(serviceScope);
        RequireConnectionUnused(root);
    }

    /// <summary>
    /// A completed session is cleared and disposed here, so a finished run does not block a new
    /// prepare. A running one throws Busy.
    /// </summary>
    private static void RequireConnectionUnused(PrivateNodeRoot root)
    {
        if (new NodeConnectionStore(root).Health().State != "closed") throw Busy();
        lock (gate)
        {
            if (!sessions.TryGetValue(root.Identity.NodeId, out var current)) return;
            if (!current.Completion.Task.IsCompleted) throw Busy();
            sessions.Remove(root.Identity.NodeId); current.Stop.Dispose();
        }
    }

    /// <summary>
    /// Returns null for a missing or expired preparation. Expired entries are not removed here.
    /// </summary>
    internal static RelayOwnerConnectionReview PendingReview(PrivateNodeRoot root)
    {
        lock (gate) return preparations.GetValueOrDefault(root.Identity.NodeId)?.Review
            is { } review && review.ExpiresAt > DateTimeOffset.UtcNow ? review : null;
    }
    internal static string PendingDigest(PrivateNodeRoot root)
        => PendingReview(root)?.Digest;

    /// <summary>
    /// When ready, shows the connect URL and the binding expiry in local time. Otherwise it shows
    /// the store state and the session error or a default hint.
    /// </summary>
    internal static string DescribeStatus(PrivateNodeRoot root)
    {
        Session owned; lock (gate) sessions.TryGetValue(root.Identity.NodeId, out owned);
        var store = new NodeConnectionStore(root);
        var health = store.Health(); var binding = store.CurrentBinding();
        if (!Ready(root, owned, binding, health))
            return "连接事实：" + health.State + "\r\n"
                + (owned?.Error ?? "尚无已核实B入口。准备后只需本人确认准确的本轮范围。");
        return "原节点中继核对通过。\r\n" + binding.BaseUrl
            + "/use/connect\r\n有效至：" + binding.ExpiresAt.ToLocalTime()
            + "\r\n关闭此面板不结束连接。";
    }
    /// <summary>
    /// Builds the text the owner confirms. Service lines appear only with a service scope, the
    /// closing paragraph depends on whether an automatic scope is present, and the digest comes
    /// last.
    /// </summary>
    internal static string Describe(RelayOwnerConnectionReview review)
        => "节点：" + review.NodeId
            + "\r\n本次经营者：" + review.OperatorOrigin
            + "\r\n固定程序：" + review.Executable
            + "\r\n程序 SHA-256：" + review.Sha256
            + "\r\n程序集 SHA-256：" + review.AssemblySha256
            + "\r\n最晚结束：" + review.ExpiresAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")
            + (review.ServiceScope is { } service
                ? "\r\n服务：" + service.ServiceId + " / " + service.ServiceVersion
                    + "\r\n动作：" + service.Action
                    + "\r\n开放范围：" + service.ExposureId
                    + "\r\n开放范围摘要：" + service.ExposureDigest
                : "")
            + "\r\n连接范围：" + review.Scope
            + (review.AutomaticScope is null
                ? "\r\n\r\nA主动通过HTTPS连接已有服务器，仅原受邀客户和免费固定工具、自造非敏感样本。"
                : "\r\n\r\nA主动连接已有HTTPS经营者；仅本轮明确组范围内的新客户和免费固定表格，不增加其它服务或电脑目录。")
            + "\r\n服务器运营者可看到转送内容。原许可、队列、核验和私有领取仍在A，连接不增加任务权限。"
            + "\r\n不调用模型、不收费、不公开发布，不改网络、证书、Windows权限或私人目录；最长十分钟，不自动续期。"
            + "\r\n面板关闭不停止本次运输；明确结束或到期才停止，未知的原任务继续保留核对。"
            + "\r\n确认号：" + review.Digest;

    /// <summary>
    /// Busy gives 409 and Changed gives 423. Both are built with false as their final argument.
    /// </summary>
    private static NodeFault Busy() => new(409, "connection_reconciliation_required",
        "原连接尚未证实关闭，不重复启动或抹掉未知事实。", false);
    private static NodeFault Changed() => new(423, "owner_connection_review_changed",
        "本次准备已改变或过期，需重新准备并由本人确认准确范围。", false);
    /// <summary>
    /// Completion runs continuations asynchronously, so awaiting code such as Finish does not run
    /// inline inside Run's finally.
    /// </summary>
    private sealed class Session(Preparation prepared, CancellationToken lifetime)
    {
        internal readonly Preparation Prepared = prepared;
        internal readonly CancellationTokenSource Stop = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        internal readonly TaskCompletionSource Completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Binding is set once verification succeeds. Error and Failure hold the recorded failure.
        /// Ending is the Finish task started by RequestEnd.
        /// </summary>
        internal EndpointBinding Binding; internal string Error; internal ProviderConnectionOnboarding.ConnectionFailure Failure; internal Task Ending;
    }
}
