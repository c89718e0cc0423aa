/*
 * Runs one temporary outbound connection per node in two owner-driven steps. Prepare stores a
 * reviewed provider plan. RequestStart shows that exact plan to the owner and, on OK, turns it
 * into a session. The background Run then starts the process, waits for a candidate, checks node
 * identity and the directory preview, and marks the session ready until the process ends. Two
 * dictionaries keyed by node id, both guarded by one lock, hold the pending plan and the live
 * session. Status, RequestEnd and StopOwned read or end that session, and Finish removes it only
 * after Run signals Completion.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using CalbeNix.Node;
namespace PelnoRo.Local;

/// <summary>
/// A narrow owner-controlled lifetime around one existing finite permission and one already verified content.
/// It owns nothing that survives the program, uses the original Node/server, and cannot Approve service actions.
/// </summary>
internal static class ProviderConnectionOnboarding
{
    /// <summary>
    /// Every read or write of preparations, sessions and OwnedSession.Ending in this class happens
    /// under this one lock.
    /// </summary>
    static readonly object gate = new();
    /// <summary>
    /// Holds at most one pending plan per node id, compared ordinally; a later Prepare overwrites
    /// it, so the earlier digest then fails RequirePreparation.
    /// </summary>
    static readonly Dictionary<string, Preparation> preparations = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds at most one session per node. An entry outlives Run until Finish or RequireAvailable
    /// removes it, so Status can still report its last error.
    /// </summary>
    static readonly Dictionary<string, OwnedSession> sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Pairs the provider instance that will actually run with the review the owner is shown, so
    /// the start uses exactly the reviewed provider.
    /// </summary>
    private sealed record Preparation(
        CloudflaredConnectionProvider Provider,
        OwnerConnectionReview Review);
    /// <summary>
    /// Run writes this state on a background thread while Status and ShowInvitations read it
    /// without the lock, which is why Ready is volatile.
    /// </summary>
    sealed class OwnedSession
    {
        internal readonly Preparation Prepared;
        internal readonly CancellationTokenSource Stop;
        /// <summary>
        /// Continuations run asynchronously, so Finish awaiting this task does not resume inline
        /// inside Run's finally block when TrySetResult is called.
        /// </summary>
        internal readonly TaskCompletionSource Completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Created once by RequestEnd under gate, so repeated end requests and StopOwned all await
        /// the same Finish task.
        /// </summary>
        internal Task? Ending;
        internal volatile bool Ready;
        internal string? Error;
        internal ConnectionFailure? Failure;
        public OwnedSession(Preparation prepared, CancellationToken lifetime)
        {
            Prepared = prepared;
            // Linked to the caller's lifetime, so cancelling that token also stops the session;
            // Finish or RequireAvailable disposes it.
            Stop = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        }
    }
    /// <summary>Created only by the owner-run process from provenance-verified files; not a caller capability.</summary>
    internal static OwnerReply Prepare(PrivateNodeRoot root, string executable)
    {
        if (string.IsNullOrWhiteSpace(executable))
            throw new NodeFault(400, "connection_program_required", "AI需提供已经获准的固定连接程序位置；不用本人挑文件，不自动下载。");
        // Checked before the review is built, so no plan is stored without a finite permission, a
        // preview key and a closed connection store.
        RequireAvailable(root);
        var provider = new CloudflaredConnectionProvider(root);
        var review = provider.ReviewForLocalOwner(executable);
        lock (gate)
        {
            // An existing session blocks preparation; otherwise any older plan for this node is
            // replaced.
            if (sessions.ContainsKey(root.Identity.NodeId)) throw Busy();
            preparations[root.Identity.NodeId] = new Preparation(provider, review);
        }
        // The returned review carries the digest that RequestStart must echo back unchanged.
        return new OwnerReply(true, "connection_prepared", review,
            "尚未启动或批准。用 start-connection 和此 review_digest 发起准确范围的本人确认；普通准备不需要调试按钮。");
    }
    /// <summary>Owner-thread UI flow. The background task has no UI and performs no blocking rendezvous.</summary>
    internal static OwnerReply RequestStart(Form owner, PrivateNodeRoot root, string digest, CancellationToken lifetime)
    {
        var prepared = RequirePreparation(root, digest);
        lifetime.ThrowIfCancellationRequested();
        RequireAvailable(root);
        // The dialog is modal. Any answer but OK returns without touching the dictionaries, so the
        // plan stays available for another attempt until it expires.
        if (OwnerScopeConfirmation.Show(Describe(prepared.Review) + "\r\n\r\n是否批准这一准确范围？",
                "本人批准本轮临时连接", lifetime, "确定", "取消", 330) != DialogResult.OK)
            return new OwnerReply(false, "owner_approval_required", null, "没有启动连接或续期任何服务许可。");
        // Checked again because the dialog may have stayed open long enough for permissions to
        // lapse or for a connection to open.
        lifetime.ThrowIfCancellationRequested();
        RequireAvailable(root);
        OwnedSession owned;
        lock (gate)
        {
            // Revalidate both identity and still-unexpired lifetime without exposing an externally forgeable token.
            if (!preparations.TryGetValue(root.Identity.NodeId, out var latest) || latest != prepared ||
                sessions.ContainsKey(root.Identity.NodeId) ||
                prepared.Review.ExpiresAt <= DateTimeOffset.UtcNow) throw Changed();
            // Removing the plan makes one approval start at most one session.
            preparations.Remove(root.Identity.NodeId);
            owned = new OwnedSession(prepared, lifetime);
            sessions.Add(root.Identity.NodeId, owned);
        }
        // Run catches its own exceptions and records them on the session, so the discarded task
        // carries no unobserved fault.
        _ = Task.Run(() => Run(root, owned));
        // Only the expiry is returned; readiness must be polled through Status.
        return new OwnerReply(true, "connection_start_requested", new { prepared.Review.ExpiresAt },
            "本人已批准本次准确范围，后台正在核对。用 connection-status 查询；未核实前没有B入口或配对邀请。");
    }
    static async Task Run(PrivateNodeRoot root, OwnedSession owned)
    {
        // Stays null if starting fails, and the finally block uses that to skip Stop.
        Task? processLifetime = null;
        // Names the step in progress so a failure records where it happened.
        string phase = "start_owned_connection";
        try
        {
            var prepared = owned.Prepared;
            owned.Stop.Token.ThrowIfCancellationRequested();
            processLifetime = prepared.Provider.StartForLocalOwnerAsync(prepared.Review, prepared.Review.Digest, owned.Stop.Token);
            phase = "wait_original_candidate";
            var store = new NodeConnectionStore(root);
            // Polls every 250 ms for at most 50 seconds, so about 200 polls. The loop also exits
            // early on a candidate or on process exit, and cancellation makes Task.Delay throw
            // into the catch.
            var until = DateTimeOffset.UtcNow.AddSeconds(50);
            while (store.CurrentCandidate() is null && !processLifetime.IsCompleted && DateTimeOffset.UtcNow < until)
                await Task.Delay(250, owned.Stop.Token);
            if (processLifetime.IsCompleted)
            {
                // Awaiting a finished process rethrows its fault; if it ended without one, the 503
                // below reports the exit.
                await processLifetime;
                throw new NodeFault(503, "connection_process_exited", "本次连接已结束，没有可用B入口。");
            }
            owned.Stop.Token.ThrowIfCancellationRequested();
            phase = "verify_original_node_identity";
            var binding = await store.VerifyCandidateAsync(prepared.Review.ExpiresAt, owned.Stop.Token);
            // All three must hold: same node id, provider health reports a verified endpoint, and
            // the provider's binding is identical to the verified one.
            if (binding.NodeId != root.Identity.NodeId || !prepared.Provider.Health().EndpointVerified ||
                !SameBinding(binding, prepared.Provider.CurrentBinding()))
                throw new NodeFault(409, "connection_identity_not_verified", "地址没有通过原节点核对，不交付B入口。");
            phase = "verify_original_directory_preview";
            // Redirects, proxy and cookies are off, so a 3xx response fails the OK check instead
            // of being followed to another address.
            using (var http = new HttpClient(new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false, UseCookies = false }))
            {
                http.Timeout = TimeSpan.FromSeconds(10);
                // Headers are enough because only the status code is judged; the body is never
                // read.
                using var preview = await http.GetAsync(binding.BaseUrl + "/directory/", HttpCompletionOption.ResponseHeadersRead, owned.Stop.Token);
                if (preview.StatusCode != System.Net.HttpStatusCode.OK)
                    throw new NodeFault(503, "directory_preview_not_prepared", "原本机预览没有通过只读桥核对，不交付替代页面。");
            }
            owned.Stop.Token.ThrowIfCancellationRequested();
            // Set only after every check passes; Status and ShowInvitations both require it.
            owned.Ready = true;
            phase = "wait_owned_connection_lifetime";
            // A normal process exit falls through to finally with no error recorded.
            await processLifetime;
        }
        catch (Exception error)
        {
            // Error mirrors the failure code so Status can expose a short last_error.
            owned.Failure = DescribeFailure(phase, error);
            owned.Error = owned.Failure.Code;
        }
        finally
        {
            // Cleared before teardown so concurrent readers stop reporting ready at once.
            owned.Ready = false;
            owned.Stop.Cancel();
            try
            {
                if (processLifetime is not null)
                {
                    // Stop and the final await fail independently. A stop failure is recorded only
                    // when nothing failed earlier, so the first cause is kept.
                    try { owned.Prepared.Provider.Stop(); }
                    catch (Exception error) { SetStopFailureIfNeeded(error); }
                    try { await processLifetime; }
                    catch (Exception error) { SetStopFailureIfNeeded(error); }
                    void SetStopFailureIfNeeded(Exception error)
                    {
                        if (owned.Error is null)
                        {
                            owned.Failure = DescribeFailure("stop_original_connection", error);
                            owned.Error = (error as NodeFault)?.Code ?? "connection_stop_not_verified";
                            // Overwrites DescribeFailure's default code, so a non-NodeFault stop
                            // error reads connection_stop_not_verified rather than
                            // connection_not_verified.
                            owned.Failure = owned.Failure with { Code = owned.Error };
                        }
                    }
                }
            }
            finally { owned.Completion.TrySetResult(); }
        }
    }
    /// <summary>
    /// Exact verified non-secret evidence for the original hot provider. It never includes the cloudflared
    /// process environment, Windows identity, endpoints, request history, credentials, or natural content.
    /// </summary>
    internal sealed record ConnectionFailure(
        string Phase,
        string Code,
        string Reason,
        int HResult,
        int? OsError,
        string? HttpError,
        string[] Methods,
        ConnectionExceptionCause[] Causes,
        ConnectionVerificationFailure Verification);
    /// <summary>
    /// Code selection example: an HttpClient timeout throws TaskCanceledException, which is an
    /// OperationCanceledException, so the code is connection_canceled; a NodeFault keeps its own
    /// code.
    /// </summary>
    internal static ConnectionFailure DescribeFailure(string phase, Exception error) => new(phase,
        (error as NodeFault)?.Code ?? (error is OperationCanceledException ? "connection_canceled" : "connection_not_verified"),
        error.GetType().Name, error.HResult, OwnerRuntime.NativeOsError(error),
        (error as HttpRequestException)?.HttpRequestError.ToString(), OwnerRuntime.FailureMethods(error),
        ConnectionFailureDiagnostics.Capture(error), ConnectionFailureDiagnostics.Verification(error));
    internal static OwnerReply Status(PrivateNodeRoot root)
    {
        Preparation? prepared;
        OwnedSession? owned;
        // Only dictionary lookups happen under the lock; store reads happen outside it.
        lock (gate)
        {
            preparations.TryGetValue(root.Identity.NodeId, out prepared);
            sessions.TryGetValue(root.Identity.NodeId, out owned);
        }
        var store = new NodeConnectionStore(root);
        var health = store.Health();
        var binding = store.CurrentBinding();
        // Reports ready only when the session and the store agree: ready flag set, not finished or
        // cancelled, review unexpired, endpoint verified and the binding for this node.
        var activeOwned = owned is not null && owned.Ready && !owned.Completion.Task.IsCompleted &&
            !owned.Stop.IsCancellationRequested && owned.Prepared.Review.ExpiresAt > DateTimeOffset.UtcNow &&
            health.EndpointVerified && binding?.NodeId == root.Identity.NodeId;
        return new OwnerReply(true, "connection_status", new
        {
            health,
            connection_state = activeOwned ? "ready" : owned is not null && !owned.Completion.Task.IsCompleted
                ? "starting_or_stopping" : health.State,
            plan = prepared?.Review,
            prepared = prepared is not null,
            last_error = owned?.Error,
            failure = owned?.Failure,
            directory_preview_url = activeOwned ? binding!.BaseUrl + "/directory/" : null,
            pairing_base_url = activeOwned ? binding!.BaseUrl + "/use/pair" : null,
            expires_at = activeOwned ? new[] { binding!.ExpiresAt, owned!.Prepared.Review.ExpiresAt }.Min() : null as DateTimeOffset?,
            invitations_returned = false,
            invitation_endpoint_return = false,
        }, null);
    }
    /// <summary>
    /// Compares the two bindings as serialized bytes under the same options, so every value must
    /// match; an empty BindingJws on the expected side always fails.
    /// </summary>
    internal static bool SameBinding(EndpointBinding expected, EndpointBinding? actual) => actual is not null &&
        !string.IsNullOrEmpty(expected.BindingJws) &&
        JsonSerializer.SerializeToUtf8Bytes(expected, NodeJson.Options).SequenceEqual(
            JsonSerializer.SerializeToUtf8Bytes(actual, NodeJson.Options));
    /// <summary>Called only from an owner-controlled panel. Background lifetimes never own the UI.</summary>
    internal static OwnerReply RequestEnd(PrivateNodeRoot root)
    {
        OwnedSession? owned;
        lock (gate)
        {
            // Ending always drops any pending plan, even when no session exists.
            preparations.Remove(root.Identity.NodeId);
            sessions.TryGetValue(root.Identity.NodeId, out owned);
        }
        if (owned is null)
        {
            // With no session but a store that is not closed, the state is unknown, so this
            // refuses rather than reporting closed.
            if (new NodeConnectionStore(root).Health().State != "closed")
                throw Busy();
            return new OwnerReply(true, "connection_closed", null, "未启动连接；准备已取消，服务许可和历史未改。");
        }
        // If Stop throws, the finally still cancels and schedules Finish before the exception
        // propagates.
        try { owned.Prepared.Provider.Stop(); }
        finally
        {
            owned.Stop.Cancel();
            lock (gate) owned.Ending ??= Finish(root, owned);
        }
        // Acknowledges only the request; actual closure is confirmed later through Status.
        return new OwnerReply(true, "connection_stop_requested", null,
            "入口已停止，原进程正在核对结束。用 connection-status 查真实事实，不把请求停止当已停止。");
    }
    static async Task Finish(PrivateNodeRoot root, OwnedSession owned)
    {
        await owned.Completion.Task;
        // Removes the entry only if it is still this session, so a newer session added after
        // RequireAvailable cleared this one is left alone.
        lock (gate) if (sessions.TryGetValue(root.Identity.NodeId, out var current) && current == owned)
                sessions.Remove(root.Identity.NodeId);
        owned.Stop.Dispose();
    }
    internal static async Task StopOwned(PrivateNodeRoot root)
    {
        // The relay is stopped before this provider's own plan and session.
        await ProviderRelayOnboarding.StopOwned(root);
        Preparation? preparation;
        OwnedSession? session;
        lock (gate)
        {
            // At shutdown a not-yet-consumed preparation is mechanically unreachable: a later confirmation uses
            // another explicit endpoint request and revalidates the concrete provider/review before any hot call.
            preparations.Remove(root.Identity.NodeId);
            sessions.TryGetValue(root.Identity.NodeId, out session);
        }
        if (session is null) return;
        RequestEnd(root);
        Task done;
        // Reads the Finish task that RequestEnd just scheduled, then waits for the process to end.
        lock (gate) done = session.Ending!;
        await done;
    }
    /// <summary>
    /// True if any automatic admission, or any standing permission held by an unrevoked principal
    /// with an unexpired credential, is unrevoked, unexpired, has calls left, matches serviceId
    /// (null matches any) and matches a current offering's id and version. Example: AcceptedCalls 5
    /// with MaximumCalls 5 is excluded.
    /// </summary>
    static bool FinitePermission(PrivateNodeRoot root, string? serviceId)
    {
        var access = new NodeAccessStore(root);
        var principals = access.ListPrincipals();
        var offerings = NodeServiceOfferings.Read(root);
        var now = DateTimeOffset.UtcNow;
        return access.ListAutomaticAdmissions().Any(p => !p.Revoked && p.ExpiresAt > now &&
                p.AcceptedCalls < p.MaximumCalls && (serviceId is null || p.ServiceId == serviceId) &&
                offerings.Any(o => o.ServiceId == p.ServiceId && o.ServiceVersion == p.ServiceVersion)) ||
            access.ListStandingPermissions().Any(p => (serviceId is null || p.ServiceId == serviceId) &&
                !p.Revoked && p.ExpiresAt > now && p.AcceptedCalls < p.MaximumCalls &&
                principals.Any(person => person.PrincipalId == p.PrincipalId && !person.Revoked &&
                    person.CredentialExpiresAt > now) &&
                offerings.Any(o => o.ServiceId == p.ServiceId && o.ServiceVersion == p.ServiceVersion));
    }
    internal static void RequireFinitePermission(PrivateNodeRoot root, string? serviceId = null)
    {
        if (!FinitePermission(root, serviceId)) throw new NodeFault(423,
            "connection_finite_permission_required", "先由本人批准对应服务的原有限范围；连接准备不会续期或增加任务授权。");
    }
    static void RequireAvailable(PrivateNodeRoot root)
    {
        RequireFinitePermission(root);
        // Only the key file's presence is checked here, not its contents.
        if (!File.Exists(root.PathOf("directory-preview.key")))
            throw new NodeFault(423, "directory_preview_not_prepared", "AI先调用固定publish入口，取得本人的本机预览名片批准；无需本人打开调试窗口。");
        if (new NodeConnectionStore(root).Health().State != "closed") throw Busy();
        lock (gate)
        {
            // A finished session is cleared and its token disposed so a new start can proceed, but
            // a running one is reported busy.
            if (!sessions.TryGetValue(root.Identity.NodeId, out var ended)) return;
            if (!ended.Completion.Task.IsCompleted) throw Busy();
            sessions.Remove(root.Identity.NodeId);
            ended.Stop.Dispose();
        }
    }
    static Preparation RequirePreparation(PrivateNodeRoot root, string? digest)
    {
        lock (gate)
        {
            // Any mismatch yields the same Changed fault: a live session, a digest that is not 64
            // characters or not current, or an expired plan.
            if (sessions.ContainsKey(root.Identity.NodeId) || digest is null || digest.Length != 64 ||
                !preparations.TryGetValue(root.Identity.NodeId, out var candidate) ||
                candidate.Review.Digest != digest || candidate.Review.ExpiresAt <= DateTimeOffset.UtcNow)
                throw Changed();
            return candidate;
        }
    }
    /// <summary>
    /// Local diagnostic/manual fallback. The normal provider is the AI-driven server path above. These per-user
    /// local credentials are the existing organization proof; no internet Authorization/mTLS/ASN is invented.
    /// </summary>
    internal static void ShowInvitations(Form owner, PrivateNodeRoot root)
    {
        // The public response intentionally never states how these were issued. Public browser handoff is blocked
        // until the subordinate original provider is ready; the local diagnostic can still be used on the machine.
        var connection = new NodeConnectionStore(root);
        var binding = connection.CurrentBinding();
        // When the store is closed, invitations are still issued for the local entry, and the
        // remote line says no connection is approved.
        if (connection.Health().State != "closed")
        {
            // Self-relay bindings are checked by the relay; otherwise the same readiness
            // conditions as Status apply.
            if (binding?.Mode == "self_relay") ProviderRelayOnboarding.AssertReady(root);
            else
            {
                OwnedSession? owned;
                lock (gate) sessions.TryGetValue(root.Identity.NodeId, out owned);
                if (owned is null || !owned.Ready || owned.Completion.Task.IsCompleted || owned.Stop.IsCancellationRequested ||
                    owned.Prepared.Review.ExpiresAt <= DateTimeOffset.UtcNow ||
                    binding?.NodeId != root.Identity.NodeId || !connection.Health().EndpointVerified)
                    throw new NodeFault(409, "connection_identity_not_verified", "本轮原节点和只读预览尚未核实，不生成对外邀请。");
            }
        }
        var delivery = LocalJourneySetup.Read(root).Clients;
        // Exactly two clients must exist; no identity is created to fill a gap.
        if (delivery.Length != 2) throw new NodeFault(409, "browser_clients_unavailable",
            "两个原受邀客户未准备，不创建新身份或许可。");
        var store = new NodeWorkStore(root);
        // Each opening of the panel issues fresh invitations, one per client.
        var invitations = delivery.Select(store.IssueBrowserInvitation).ToArray();
        using var panel = new Form { Text = "手动配对备用 · 客户1/2不是设备A/B", Width = 620, Height = 350 };
        panel.Controls.Add(new TextBox
        {
            Multiline = true, ReadOnly = true, Dock = DockStyle.Fill,
            Text = "本机入口：http://127.0.0.1:18170/use/pair\r\n" +
                (binding is null ? "远程入口：尚未获准并核对连接" : "远程入口：" + binding.BaseUrl + "/use/pair") + "\r\n\r\n" +
                string.Join("\r\n\r\n", invitations.Select((i, index) => "客户" + (index + 1) +
                    "（不是设备A/B）：" + i.PrincipalId + "\r\n一次邀请码：" + i.Code +
                    "\r\n有效至：" + i.ExpiresAt.ToLocalTime())) +
                "\r\n\r\n这是手动备用入口。正常使用由AI申请连接，机主批准准确申请后由程序交付私密会话，无需使用此窗口。关闭此窗口不停止后台或连接。",
        });
        // The panel is modal and is disposed when closed; closing it does not end the connection.
        panel.ShowDialog(owner);
    }
    /// <summary>
    /// 409 signals a connection in an unverified state; Changed uses 423 for a missing or stale
    /// plan.
    /// </summary>
    static NodeFault Busy() => new(409, "connection_reconciliation_required",
        "原连接尚未证实关闭或仍待核对；不重复启动，不把未知改成已关闭。");
    static NodeFault Changed() => new(423, "owner_connection_review_changed",
        "没有当前有效的准确准备结果；由AI重新准备后，本人确认该次范围，不接受外部传入已批准标志。");
    /// <summary>
    /// Builds the approval text shown by RequestStart, ending with the same digest that Prepare
    /// returned, so the owner confirms that exact review.
    /// </summary>
    internal static string Describe(OwnerConnectionReview plan) =>
        "节点：" + plan.NodeId + "\r\n本轮Windows身份：" + plan.OwnerSid +
        "\r\n固定程序：" + plan.Executable + "\r\n版本：" + plan.Version + "\r\nSHA-256：" + plan.Sha256 +
        "\r\n最晚结束：" + plan.ExpiresAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") +
        "\r\n\r\n仅受邀/use和原允许的业务接口，以及/directory本机实际预览公开GET。管理、测试、目录写入和MCP不开放。\r\n服务原认证和有限许可仍生效，不新增或续期任务许可、模型额度。仅非敏感自造样本；Cloudflare可见明文。\r\n不购买、不下载替代程序，不向正式黄页发布，不改网络或DNS。面板关闭不影响本次有限连接；到期或明确结束关闭。\r\n确认号：" +
        plan.Digest;
}
