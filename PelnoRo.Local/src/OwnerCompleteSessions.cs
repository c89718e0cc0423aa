/*
 * Keeps per-node owner session state in static maps guarded by one lock, and serves the owner
 * commands that reserve a one-time request entry on the relay, watch it in the background, prepare
 * and start a reviewed session, report status and end it. Entry checks the relay's /health reply,
 * reserves an intent with a proof built from the root, stores a Waiting record and launches Watch,
 * which waits on the node's coordinator for the matching browser request. For creates one
 * coordinator per node on first use; its approval callback shows a local dialog whose text comes
 * from Describe. End bumps a per-node revision and cancels any preparation or waiting entry, so a
 * preparation that finishes afterwards drops its reservation instead of publishing it. A test
 * scope can install an owned transport for a node, and disposing that scope stops everything and
 * retires the node id.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Net.Http;
using System.Windows.Forms;
using CalbeNix.Node;
using CalbeNix.Shared;

namespace PelnoRo.Local;

// Local owner session lifecycle: one reserved request entry per node, awaited in the background.
internal static class OwnerCompleteSessions
{
    /// <summary>
    /// One lock for every map below. OwnedFor takes it again from inside For, which works because
    /// Monitor locks are reentrant.
    /// </summary>
    private static readonly object gate = new();
    /// <summary>
    /// One coordinator per node id, created by For; entries are removed only when an owned test
    /// scope is disposed.
    /// </summary>
    private static readonly Dictionary<string, OwnerCompleteSessionCoordinator> sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Latest reserved entry per node. A stopped or finished entry stays here until a later Entry
    /// replaces it or a test scope removes it.
    /// </summary>
    private static readonly Dictionary<string, Waiting> waiting = new(StringComparer.Ordinal);
    /// <summary>
    /// Nodes whose EntryCore is between its first lock and its finally block; blocks a second
    /// concurrent preparation and drives the "preparing_entry" status phase.
    /// </summary>
    private static readonly HashSet<string> entryPreparing = new(StringComparer.Ordinal);
    /// <summary>
    /// Counter bumped by End. EntryCore reads it before its awaits and refuses to publish if it
    /// changed, so an End during preparation wins.
    /// </summary>
    private static readonly Dictionary<string, long> entryRevision = new(StringComparer.Ordinal);
    /// <summary>
    /// Token source of the in-flight preparation, kept so End can cancel it from another thread.
    /// </summary>
    private static readonly Dictionary<string, CancellationTokenSource> entryStops = new(StringComparer.Ordinal);
    /// <summary>
    /// Metadata failure from the last preparation, cleared when a new preparation starts; Status
    /// prefers it over the watcher's own failure.
    /// </summary>
    private static readonly Dictionary<string, MetadataFailureFacts> entryFailures = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, OwnedTransport> ownedTransports = new(StringComparer.Ordinal);
    private static readonly HashSet<string> retiredOwnedNodes = new(StringComparer.Ordinal);

    /// <summary>
    /// Returns the node's test transport or null. Throws for a retired node, and when the
    /// registered directory differs (case-insensitively) from this root's identity directory, so
    /// another root with the same node id cannot use it.
    /// </summary>
    private static OwnedTransport? OwnedFor(PrivateNodeRoot root)
    {
        lock (gate)
        {
            if (retiredOwnedNodes.Contains(root.Identity.NodeId))
                throw new InvalidOperationException("The owned test transport has ended.");
            var owned = ownedTransports.GetValueOrDefault(root.Identity.NodeId);
            if (owned is not null &&
                !string.Equals(owned.Root, Path.GetDirectoryName(root.PathOf("identity.json")), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The owned test identity belongs to another root.");
            return owned;
        }
    }

    /// <summary>
    /// Registers a test transport for a node and returns a scope that undoes it. Only accepted when
    /// the node has no session, waiting entry, preparation, owned transport or retirement, so no
    /// existing state is replaced.
    /// </summary>
    internal static IAsyncDisposable UseOwnedTransportForTests(
        PrivateNodeRoot root,
        Func<string, object?, CancellationToken, Task<JsonElement>> exchange,
        ICompleteSessionTransport transport,
        Action<CompleteSessionReview> observe)
    {
        var current = Path.GetDirectoryName(root.PathOf("identity.json"))!;
        // The prefix ends with a directory-name stem, so only directories whose name under the
        // tests folder starts with that stem pass the StartsWith check.
        var fixedPrefix = Path.Combine("D:\\Projects\\CalbeNixYellowPages", ".local", "r4", "tests") + Path.DirectorySeparatorChar + "single-consent-owner-session-";
        if (!current.StartsWith(fixedPrefix, StringComparison.OrdinalIgnoreCase) || transport is not IAsyncDisposable)
            throw new ArgumentException("Only a fresh owned session test root and disposable local transport are allowed.");
        lock (gate)
        {
            if (sessions.ContainsKey(root.Identity.NodeId) || waiting.ContainsKey(root.Identity.NodeId) ||
                entryPreparing.Contains(root.Identity.NodeId) || ownedTransports.ContainsKey(root.Identity.NodeId) ||
                retiredOwnedNodes.Contains(root.Identity.NodeId))
                throw new InvalidOperationException("Original session state is preserved.");
            ownedTransports.Add(root.Identity.NodeId, new(current, transport, exchange, observe));
        }
        return new OwnedTransportScope(root);
    }

    /// <summary>
    /// The transport is chosen once, when the coordinator is created: the owned test transport if
    /// registered, otherwise a new OriginalCompleteSessionTransport.
    /// </summary>
    private static OwnerCompleteSessionCoordinator For(PrivateNodeRoot root)
    {
        OwnedTransport? owned;
        lock (gate)
        {
            owned = OwnedFor(root);
            if (!sessions.TryGetValue(root.Identity.NodeId, out var coordinator))
                sessions[root.Identity.NodeId] = coordinator = new(
                    root,
                    owned?.Transport ?? new OriginalCompleteSessionTransport(root),
                    (review, ct) =>
                    {
                        // Runs when the coordinator needs the owner's approval: notifies the test
                        // observer, then prefixes the dialog text with a loopback notice when
                        // OwnedRelayLoopback.Create returns one, a simulated-client notice for an
                        // owned transport without loopback, or nothing, followed by Describe. The
                        // loopback is disposed when the callback returns.
                        owned?.Observe(review);
                        using var loopback = OwnedRelayLoopback.Create(root);
                        var decision = (loopback is not null
                                ? "本机自建数据检查：实际安装与运输子进程，仅回环和合成表格；不连接公网或真实A，不调用模型或收费。\r\n\r\n"
                                : owned is null ? "" : "本机自建数据检查：模拟需求方，仅回环通信；不连接公网或真实A，不提交订单、运行工具或模型。\r\n\r\n")
                            + Describe(review);
                        // Only DialogResult.OK approves; every other dialog result counts as a
                        // refusal.
                        return Task.FromResult(OwnerScopeConfirmation.Show(
                            decision,
                            "本人批准本次完整连接",
                            ct,
                            "允许本次连接") == DialogResult.OK);
                    });
            return coordinator;
        }
    }

    // Returns once the entry is reserved; a background watcher then waits for the browser request.
    internal static async Task<OwnerReply> Entry(
        PrivateNodeRoot root, string client, CancellationToken ct, string? serviceId = null)
    {
        // Without a test exchange, calls go to the relay control API through ControlForRoot, GET
        // when the body is null and POST otherwise, against the origin read once here.
        var owned = OwnedFor(root);
        var operatorOrigin = root.SelectedRelayOrigin();
        return await EntryCore(
            root, client, ct,
            owned?.Exchange ?? ((route, body, cancellationToken) => OriginalCompleteSessionTransport.ControlForRoot<JsonElement>(
                root,
                body is null ? HttpMethod.Get : HttpMethod.Post,
                route, body, cancellationToken, operatorOrigin)),
            serviceId, operatorOrigin);
    }

    /// <summary>
    /// Several status aliases share Status and several end aliases share End. An unknown action
    /// throws from the switch expression itself, so the caller gets an exception rather than a
    /// faulted task.
    /// </summary>
    internal static Task<OwnerReply> HandleCommand(
        PrivateNodeRoot root, OwnerRequest request, CancellationToken lifetime) =>
        request.Action switch
        {
            "session-entry" => Entry(root, request.Client, lifetime, request.Service),
            "prepare-session" => Prepare(root, request.Client, request.RequestId, lifetime, request.Service),
            "start-session" => Start(root, request.ReviewDigest, lifetime),
            "session-status" or "connection-status" or "relay-status" or "pending-client-handshakes" =>
                Task.FromResult(Status(root)),
            "end-connection" or "end-session" or "end-relay" => Task.FromResult(End(root)),
            _ => throw new NodeFault(400, "unsupported_owner_action", "此会话入口只接受原固定管理动作。", false,
                "修正请求后再试。")
        };

    // Test entry with a caller-supplied exchange.
    internal static Task<OwnerReply> EntryForTests(PrivateNodeRoot root, string client, CancellationToken ct,
        Func<string, object?, CancellationToken, Task<JsonElement>> exchange, string? serviceId = null) =>
        EntryCore(root, client, ct, exchange, serviceId);

    /// <summary>
    /// Shared body of Entry and EntryForTests. It reserves the node's preparation slot under the
    /// lock, does the relay calls outside it, then publishes the Waiting record under the lock
    /// again, re-checking that no End happened in between.
    /// </summary>
    private static async Task<OwnerReply> EntryCore(PrivateNodeRoot root, string client, CancellationToken ct,
        Func<string, object?, CancellationToken, Task<JsonElement>> exchange, string? serviceId = null, string? operatorOrigin = null)
    {
        if (string.IsNullOrWhiteSpace(client))
            throw new NodeFault(400, "complete_session_client_required",
                "A的AI需明确选择原受邀客户，不把首位来访者当成客户。", false, "修正请求后再试。");
        operatorOrigin ??= root.SelectedRelayOrigin();
        // The scope is resolved before any locking; its ServiceId is compared against an existing
        // entry and its ExpiresAt caps the reservation below.
        var scope = new NodeAiClientAccess(root).PrepareScopeForLocalOwner(client, serviceId);
        long entryRev = 0;
        CancellationTokenSource? startup = null;
        lock (gate)
        {
            // A live entry (not stopped, service deadline still ahead) is returned again for the
            // same client and service, so repeated Entry calls give the same URL; any other client
            // or service gets 409.
            if (waiting.TryGetValue(root.Identity.NodeId, out var existing) && !existing.Stop.IsCancellationRequested &&
                RelayConnectionIntentProtocol.ServiceUntil(existing.Reservation) > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            {
                if (existing.Client != client || existing.ServiceId != scope.ServiceId)
                    throw new NodeFault(409, "complete_session_busy", "当前会合入口已属于原准确客户，不替换身份。", false, "修正请求后再试。");
                return EntryReply(root, existing);
            }
            // A stopped or expired entry whose watcher is still running blocks a new entry until
            // that watcher finishes.
            if (waiting.TryGetValue(root.Identity.NodeId, out var awaiting) && !awaiting.Task.IsCompleted)
                throw new NodeFault(409, "complete_session_busy", "原申请尚在收束，不创建第二条连接。", false, "修正请求后再试。");
            if (!entryPreparing.Add(root.Identity.NodeId))
                throw new NodeFault(409, "complete_session_busy", "准确入口正在准备，请查询，不重复提交。", false, "修正请求后再试。");
            entryRev = entryRevision.GetValueOrDefault(root.Identity.NodeId);
            // Linked to the caller's token, so both the caller and End can cancel the awaits
            // below.
            entryStops[root.Identity.NodeId] = startup = CancellationTokenSource.CreateLinkedTokenSource(ct);
            entryFailures.Remove(root.Identity.NodeId);
        }
        try
        {
        var startupToken = startup.Token;
        var health = await exchange("/health", null, startupToken);
        startupToken.ThrowIfCancellationRequested();
        string? relayNodeId = null, generation = null;
        // request_entry must be an absolute https URL on exactly the operator origin, with no
        // query or fragment, ending in /use/request, whose prefix parses as this node's relay
        // address, and equal to the URL RequestEntryAt rebuilds from it. Any deviation gives 409
        // and nothing is reserved.
        if (!health.TryGetProperty("request_entry", out var requestEntry) || requestEntry.GetString() is not { } entry ||
            !Uri.TryCreate(entry, UriKind.Absolute, out var entryUri) || entryUri.Scheme != "https" ||
            entryUri.GetLeftPart(UriPartial.Authority) != operatorOrigin || entryUri.Query.Length != 0 || entryUri.Fragment.Length != 0 ||
            !entry.EndsWith("/use/request", StringComparison.Ordinal) ||
            !RelayAddress.Parse(entry[..^"/use/request".Length], operatorOrigin, out relayNodeId, out generation) ||
            relayNodeId != root.Identity.NodeId || entry != RelayConnectionIntentProtocol.RequestEntryAt(operatorOrigin, relayNodeId, generation))
            throw new NodeFault(409, "relay_request_entry_unavailable", "现有服务器没有本节点的受控申请入口。", false, "修正请求后再试。");
        var now = DateTimeOffset.UtcNow;
        // serviceMs must be in the future and not after relayMs, and relayMs at most ten minutes
        // ahead. With now = 0, service = 120000 and relay = 300000 it passes; relay = 660000
        // fails.
        if (!health.TryGetProperty("expires_at_ms", out var relayDeadline) || !relayDeadline.TryGetInt64(out var relayMs) ||
            !health.TryGetProperty("service_expires_at_ms", out var serviceDeadline) || !serviceDeadline.TryGetInt64(out var serviceMs) ||
            serviceMs <= now.ToUnixTimeMilliseconds() || serviceMs > relayMs || relayMs > now.AddMinutes(10).ToUnixTimeMilliseconds())
            throw new NodeFault(409, "relay_service_deadline_unavailable", "需核对原服务器明确的服务截止与总时限，不推定或延长。", false, "修正请求后再试。");
        // hard is the earlier of the scope expiry and the service deadline; the intent lasts at
        // most five minutes within it. Scope in 20 min and service in 9 min give hard = 9 min and
        // intent = 5 min; service in 3 min gives 3 min for both.
        var hard = new[] { scope.ExpiresAt, DateTimeOffset.FromUnixTimeMilliseconds(serviceMs) }.Min();
        var intentTtl = new[] { now.AddMinutes(5), hard }.Min();
        // The request ref is random per reservation. Origin is left null for the default origin
        // literal, and EntryReply falls back to that same literal when rebuilding the URL.
        var reservation = new RelayIntentReservation(
            relayNodeId,
            generation,
            "request-" + Guid.NewGuid().ToString("N"),
            now.ToUnixTimeMilliseconds(),
            intentTtl.ToUnixTimeMilliseconds(),
            hard.ToUnixTimeMilliseconds())
        {
            Origin = operatorOrigin == "https://pelnoro.com" ? null : operatorOrigin
        };
        // Reserves the request entry; the server must echo the exact reservation back.
        var proofReply = await exchange("/intent-reserve", new RelayIntentReservationRequest(
            reservation, root.CreateRelayIntentReservationProof(reservation)), startupToken);
        // Record equality compares every field, so any change in the server's reply rejects the
        // reservation.
        if (JsonSerializer.Deserialize<RelayIntentReservation>(proofReply, NodeJson.Options) != reservation)
            throw new NodeFault(409, "relay_intent_reservation_changed", "原服务器未确认准确会合入口，不交付替代地址。", false, "修正请求后再试。");
        // Created from the caller's token, not from startup, because startup is disposed in
        // finally while this entry must outlive it.
        var owned = new Waiting(client, reservation, ct, scope.ServiceId);
        lock (gate)
        {
            // An End or cancellation during the awaits leaves the reservation unpublished: the new
            // entry's token source is disposed and cancellation is reported to the caller.
            if (startupToken.IsCancellationRequested || entryRevision.GetValueOrDefault(relayNodeId) != entryRev)
            { owned.Stop.Dispose(); throw new OperationCanceledException("The entry was ended.", startupToken); }
            // A previous entry can be replaced only once its watcher has finished; it is then
            // cancelled and disposed.
            if (waiting.TryGetValue(relayNodeId, out var previousEntry) && !previousEntry.Task.IsCompleted)
                throw new NodeFault(409, "complete_session_busy", "原申请仍在处理，不替换浏览器。", false, "修正请求后再试。");
            previousEntry?.Stop.Cancel();
            previousEntry?.Stop.Dispose();
            waiting[relayNodeId] = owned;
        }
        // Watch starts outside the lock. Until this assignment the stored entry's Task is the
        // completed default from Waiting.
        owned.Task = Watch(root, owned);
        return EntryReply(root, owned);
        }
        catch (CompleteSessionMetadataException metadataFault)
        {
            // Failure facts are kept only if no End or cancellation happened, so an ended
            // preparation is not reported as a metadata failure.
            lock (gate)
                if (entryRevision.GetValueOrDefault(root.Identity.NodeId) == entryRev && !startup.IsCancellationRequested)
                    entryFailures[root.Identity.NodeId] = metadataFault.Facts;
            throw;
        }
        finally
        {
            // Runs on every path, including the early throws, so the slot and the stop handle
            // never stay behind.
            lock (gate)
            {
                entryPreparing.Remove(root.Identity.NodeId);
                entryStops.Remove(root.Identity.NodeId);
            }
            startup.Dispose();
        }
    }

    /// <summary>
    /// Builds the entry reply from the coordinator status. The phases awaiting_owner, starting and
    /// ready mean the browser request already arrived, so the entry is no longer shown as waiting.
    /// The reply is rejected when the watcher recorded an error or the phase is declined or failed.
    /// </summary>
    private static OwnerReply EntryReply(PrivateNodeRoot root, Waiting value)
    {
        var full = For(root).Status();
        var state = JsonSerializer.SerializeToElement(full.State, NodeJson.Options);
        var rawPhase = state.GetProperty("phase").GetString();
        var terminal = rawPhase is "awaiting_owner" or "starting" or "ready";
        var notCompleted = !value.Task.IsCompleted && !value.Stop.IsCancellationRequested && !terminal;
        var accepted = value.Error is null && rawPhase is not "declined" and not "failed";
        var data = new
        {
            RequestEntry = RelayConnectionIntentProtocol.RequestEntryAt(value.Reservation.Origin ?? "https://pelnoro.com", value.Reservation.NodeId, value.Reservation.Generation, value.Reservation.RequestRef),
            RequestRef = value.Reservation.RequestRef,
            ExpiresAtMilliseconds = value.Reservation.ExpiresAtMs,
            ServiceExpiresAtMilliseconds = RelayConnectionIntentProtocol.ServiceUntil(value.Reservation),
            Phase = notCompleted ? "waiting_browser" : rawPhase,
            BrowserWaiting = notCompleted,
            Error = value.Error,
            KeepsBackgroundAfterClosingPanel = rawPhase is "starting" or "ready",
            PresentationSurface = "local_card",
            PresentsOwnerApprovalInChat = false
        };
        return new OwnerReply(accepted, "complete_session_entry", data,
            value.Error is not null
                ? $"本次入口已停止：{value.Error}。保留原申请，不自动重新申请或扩大范围。"
                : notCompleted
                    ? "B的AI使用这个一次性会合网址。A只等待本次准确申请，到达后自动显示一张完整授权卡；无需转传邀请码或申请编号。"
                    : full.NextAction);
    }

    /// <summary>
    /// Completes without throwing. Cancellation through its own Stop token is silent, a metadata
    /// failure keeps its facts, and any other exception, including a cancellation not from Stop,
    /// stores the NodeFault code or the type name.
    /// </summary>
    private static async Task Watch(PrivateNodeRoot root, Waiting owned)
    {
        var ct = owned.Stop.Token;
        try
        {
            await For(root).WaitForReservedAsync(
                owned.Client, owned.Reservation, ct, owned.ServiceId);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (CompleteSessionMetadataException fault)
        {
            owned.Error = fault.Facts.Code;
            owned.Failure = fault.Facts;
        }
        catch (Exception fault)
        {
            owned.Error = fault is NodeFault node ? node.Code : fault.GetType().Name;
        }
    }

    internal static async Task<OwnerReply> Prepare(PrivateNodeRoot root, string client, string? request,
        CancellationToken ct, string? serviceId = null)
    {
        // Only null rejects the request id; an empty string is passed on to PrepareAsync.
        if (string.IsNullOrWhiteSpace(client) || request is null)
            throw new NodeFault(400, "complete_session_fields_required", "需指定原受邀客户和B本次准确request_id，不自动选择来访者。",
                false, "修正请求后再试。");
        var review = await For(root).PrepareAsync(client, request, ct, serviceId);
        return new OwnerReply(
            true,
            "complete_session_prepared",
            new { Review = review, PresentationSurface = "local_card", PresentsOwnerApprovalInChat = false },
            "准备不启动运输；start-session绑定此review_digest，由本人在一张卡内核对全部范围。当前宿主不能用AI文字冒充确认。");
    }

    /// <summary>
    /// A missing digest becomes an empty string, leaving the check to StartAsync.
    /// </summary>
    internal static Task<OwnerReply> Start(PrivateNodeRoot root, string? digest, CancellationToken ct) =>
        For(root).StartAsync(digest ?? "", ct);

    /// <summary>
    /// Phase precedence is preparing, then waiting for the browser, then metadata failure, then the
    /// coordinator phase. The message uses a different order: failure, watcher error, preparing,
    /// waiting.
    /// </summary>
    internal static OwnerReply Status(PrivateNodeRoot root)
    {
        var full = For(root).Status();
        Waiting? owned;
        bool preparing;
        MetadataFailureFacts? failure;
        lock (gate)
        {
            waiting.TryGetValue(root.Identity.NodeId, out owned);
            preparing = entryPreparing.Contains(root.Identity.NodeId);
            entryFailures.TryGetValue(root.Identity.NodeId, out failure);
        }
        // Preparation failures from entryFailures win over those recorded by the watcher.
        failure ??= owned?.Failure;
        var state = JsonSerializer.SerializeToElement(full.State, NodeJson.Options);
        var phase = state.GetProperty("phase").GetString();
        var waitingForBrowser = owned is not null && !owned.Task.IsCompleted && !owned.Stop.IsCancellationRequested &&
                                phase is not "awaiting_owner" and not "starting" and not "ready";
        var data = new
        {
            Session = full,
            Relay = ProviderRelayOnboarding.Status(root),
            Phase = preparing ? "preparing_entry" : waitingForBrowser ? "waiting_browser" : failure is not null ? "metadata_failed" : phase,
            BrowserWaiting = waitingForBrowser,
            Error = owned?.Error,
            MetadataFailure = failure
        };
        return new OwnerReply(true, "session_status", data, failure is not null
            ? $"本次连接准备未完成：{failure.RouteKind} / {failure.Stage}。具体安全错误已保留；不自动重发或新开连接。"
            : owned?.Error is not null ? $"本次入口已停止：{owned.Error}。不自动重开；原任务与历史保留。"
            : preparing ? "正在准备本次准确会合入口，尚未开启运输。"
            : waitingForBrowser ? "本次准确申请正在自动衔接；请查看本机授权卡或连接状态，关闭面板不停止后台。"
            : full.NextAction);
    }

    /// <summary>
    /// Bumps the revision first, so a preparation still running sees the change, then cancels
    /// outside the lock. The coordinator is ended even when there is no entry.
    /// </summary>
    internal static OwnerReply End(PrivateNodeRoot root)
    {
        Waiting? owned;
        CancellationTokenSource? preparation;
        lock (gate)
        {
            entryRevision[root.Identity.NodeId] = entryRevision.GetValueOrDefault(root.Identity.NodeId) + 1;
            preparation = entryStops.GetValueOrDefault(root.Identity.NodeId);
            waiting.TryGetValue(root.Identity.NodeId, out owned);
        }
        preparation?.Cancel();
        owned?.Stop.Cancel();
        return For(root).End();
    }

    /// <summary>
    /// Order matters: End cancels, then the watcher, the coordinator's completion and the relay
    /// onboarding are awaited in turn.
    /// </summary>
    internal static async Task StopOwned(PrivateNodeRoot root)
    {
        End(root);
        Waiting? owned;
        lock (gate) waiting.TryGetValue(root.Identity.NodeId, out owned);
        if (owned is not null) await owned.Task;
        await For(root).Completion;
        await ProviderRelayOnboarding.StopOwned(root);
    }

    /// <summary>
    /// One reserved entry. Stop is linked to the caller's token. Task, Error and Failure are
    /// written by Watch and read by Status and EntryReply without the lock.
    /// </summary>
    private sealed class Waiting(
        string client, RelayIntentReservation reservation, CancellationToken lifetime, string? serviceId)
    {
        internal readonly string Client = client;
        internal readonly string? ServiceId = serviceId;
        internal readonly RelayIntentReservation Reservation = reservation;
        /// <summary>
        /// Disposed when the entry is replaced, when publishing is refused, or when a test scope
        /// removes it.
        /// </summary>
        internal readonly CancellationTokenSource Stop = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        internal Task Task = Task.CompletedTask;
        internal string? Error;
        internal MetadataFailureFacts? Failure;
    }

    private sealed record OwnedTransport(
        string Root,
        ICompleteSessionTransport Transport,
        Func<string, object?, CancellationToken, Task<JsonElement>> Exchange,
        Action<CompleteSessionReview> Observe);

    /// <summary>
    /// Disposal runs at most once thanks to Interlocked.Exchange. It reads the transport before
    /// stopping, disposes it, clears the node's state and retires the node id, after which
    /// OwnedFor, and so For and Entry, throw for that node.
    /// </summary>
    private sealed class OwnedTransportScope(PrivateNodeRoot root) : IAsyncDisposable
    {
        private int disposed;

        public async ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            var owned = OwnedFor(root)!;
            await StopOwned(root);
            await ((IAsyncDisposable)owned.Transport).DisposeAsync();
            lock (gate)
            {
                if (waiting.Remove(root.Identity.NodeId, out var value)) value.Stop.Dispose();
                sessions.Remove(root.Identity.NodeId);
                entryFailures.Remove(root.Identity.NodeId);
                entryRevision.Remove(root.Identity.NodeId);
                ownedTransports.Remove(root.Identity.NodeId);
                retiredOwnedNodes.Add(root.Identity.NodeId);
            }
        }
    }

    /// <summary>
    /// Builds the approval text. Three fixture service ids get readable labels and any other id
    /// gets a generic one; the intent deadline and round end are shown in local time, followed by
    /// the node id and the review digest.
    /// </summary>
    private static string Describe(CompleteSessionReview value) =>
        $"客户：{value.Client.ClientId}\r\n" +
        $"本次浏览器申请：{value.Intent.RequestRef}\r\n" +
        $"服务：{(value.Client.ServiceId == "fixture.table.csv.v1" ? "免费表格转CSV"
             : value.Client.ServiceId == "fixture.table.count.v1" ? "按列分组计数"
             : value.Client.ServiceId == "image.delivery.v1" ? "图像规格统一与导出" : "已配置服务")}" +
        $"（{value.Client.ServiceId} / {value.Client.ServiceVersion}）\r\n" +
        $"动作：{value.Client.Action}\r\n" +
        $"开放范围：{value.Client.ExposureId}\r\n" +
        $"开放范围摘要：{value.Client.ExposureDigest}\r\n" +
        $"连接范围：{value.Transport.Scope}\r\n" +
        $"剩余次数：{value.Client.RemainingCalls}（原上限{value.Client.MaximumCalls}）；" +
        $"单次资料最多{value.Client.MaximumInputBytes}字节\r\n" +
        $"本次申请须在此前批准：{DateTimeOffset.FromUnixTimeMilliseconds(value.Intent.ExpiresAtMs).ToLocalTime():yyyy-MM-dd HH:mm:ss}\r\n" +
        $"本轮最晚结束：{value.ExpiresAt.ToLocalTime():yyyy-MM-dd HH:mm:ss}\r\n\r\n" +
        "允许本浏览器与原节点自动握手，并在上述原有限许可内自动下单、固定工具执行、核验及私有领取。" +
        "仅处理本次上传的自造非敏感资料。\r\n" +
        $"A主动连接已选经营者{value.Transport.OperatorOrigin}；该经营者可见转送内容。" +
        "费用上限0 USD，不使用AI模型，不公开发布。\r\n" +
        "不改变原身份、权限或额度；不提权，不改网络、证书、Windows权限或私人目录。" +
        "关闭面板不停止后台，明确结束或到期停止连接。\r\n\r\n" +
        $"允许后不再单独弹出运输或客户连接确认；更换客户或扩大范围必须重新批准。\r\n节点：{value.NodeId}\r\n确认号：{value.Digest}";
}
