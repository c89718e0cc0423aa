/*
 * Sends bounded JSON control requests to a relay operator over HTTP and turns failures into
 * structured facts about where they stopped. ReadIntent, RecordApproval and MarkReady go through
 * ControlForRoot, which takes the origin from the root unless one is given and uses an
 * OwnedRelayLoopback client when the origin is the fixed one. ControlCore does the request work:
 * it times the call, links the caller's token to a per-request deadline, caps the response body,
 * maps error replies to faults, and wraps other failures. Prepare, Start, ReadyBinding and Stop
 * instead delegate to ProviderRelayOnboarding or NodeConnectionStore on the same root.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using CalbeNix.Node;

namespace PelnoRo.Local;

/// <summary>
/// Describes one failed control request: the route kind, the last stage reached, elapsed time, the
/// status if headers arrived, which token cancelled, the captured causes, the fault code, and
/// whether a reservation may already have reached the server.
/// </summary>
internal sealed record MetadataFailureFacts(
    string RouteKind,
    string Stage,
    long ElapsedMs,
    int? HttpStatus,
    bool CallerCancelled,
    bool DeadlineExpired,
    ConnectionExceptionCause[] Causes,
    string Code,
    bool ReservationOutcomeUnknown);

internal sealed class CompleteSessionMetadataException : Exception
{
    public CompleteSessionMetadataException(MetadataFailureFacts facts) : base("The bounded metadata request failed.")
    {
        Facts = facts;
    }
    internal MetadataFailureFacts Facts { get; }
}

internal sealed class OriginalCompleteSessionTransport(PrivateNodeRoot root) : ICompleteSessionTransport
{
    private readonly PrivateNodeRoot root = root;

    /// <summary>
    /// The client has no timeout of its own because ControlCore enforces a deadline through its
    /// token; callers dispose each client.
    /// </summary>
    private static HttpClient Client()
        => new(NodeRelayOperators.CreateHandler()) { Timeout = Timeout.InfiniteTimeSpan };

    internal static async Task<T> Control<T>(HttpMethod method, string route,
        object? body, CancellationToken ct)
    {
        using var http = Client();
        return await ControlCore<T>(http, method, route, body, ct, TimeSpan.FromSeconds(10), "https://pelnoro.example");
    }

    internal static async Task<T> ControlForRoot<T>(PrivateNodeRoot root, HttpMethod method,
        string route, object? body, CancellationToken ct, string? operatorOrigin = null)
    {
        var origin = operatorOrigin ?? root.SelectedRelayOrigin();
        // Exactly one of owned and actual is created, so the null-forgiving operator holds, and
        // the using declarations dispose whichever one exists.
        using var owned = origin == "https://pelnoro.example" ? OwnedRelayLoopback.Create(root) : null;
        using var actual = owned is null ? Client() : null;
        return await ControlCore<T>(owned ?? actual!, method, route, body, ct, TimeSpan.FromSeconds(10), origin);
    }

    internal static Task<T> ControlForTests<T>(HttpClient http, HttpMethod method,
        string route, object? body, CancellationToken ct, TimeSpan timeout)
        => ControlCore<T>(http, method, route, body, ct, timeout, "https://pelnoro.example");

    private static async Task<T> ControlCore<T>(HttpClient http, HttpMethod method,
        string route, object? body, CancellationToken ct, TimeSpan timeout, string operatorOrigin)
    {
        // Routes that are not listed, such as "/intent/{ref}", count as read_intent.
        var kind = route switch { "/health" => "health", "/intent-reserve" => "reserve", "/intent-ready" => "ready", _ => "read_intent" };
        // stage is advanced before each step so that a failure records the last step reached;
        // status stays null until headers arrive.
        var stage = "prepare_request"; int? status = null;
        var clock = Stopwatch.StartNew();
        // The deadline starts here, so the timeout (10 seconds outside tests) covers sending,
        // reading and decoding together.
        using var deadline = new CancellationTokenSource(timeout);
        using var requestStop = CancellationTokenSource.CreateLinkedTokenSource(ct, deadline.Token);
        var token = requestStop.Token;
        // Caller cancellation and the waiting-browser fault propagate unchanged. Anything else,
        // including a deadline cancellation or another NodeFault, is wrapped with its fault code
        // or relay_control_failed. The reservation outcome is flagged unknown only for reserve
        // once the stage has passed prepare_request.
        try
        {
            using var request = new HttpRequestMessage(method, operatorOrigin + "/_pelnoro_relay/v1" + route);
            if (body is not null)
                request.Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body, NodeJson.Options));
            if (request.Content is not null)
                request.Content.Headers.ContentType = new("application/json");
            stage = "send_headers";
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            status = (int)response.StatusCode;
            stage = "read_body";
            await using var input = await response.Content.ReadAsStreamAsync(token);
            using var buffer = new MemoryStream(); var bytes = new byte[2048]; int n;
            // The limit is checked before each write, so the buffer never exceeds 8192 bytes;
            // after four full 2048-byte reads the buffer holds 8192, and any further data throws
            // relay_intent_limit, even on an error response.
            while ((n = await input.ReadAsync(bytes, token)) > 0)
            {
                if (buffer.Length + n > 8192) throw new NodeFault(413, "relay_intent_limit", "连接元数据超过固定范围。", false, "修正请求后再试。");
                buffer.Write(bytes, 0, n);
            }
            stage = "decode";
            if (!response.IsSuccessStatusCode)
            {
                // Only a 409 whose JSON code is relay_intent_waiting_browser gets that fault; an
                // unparseable body or any other non-success status ends at
                // relay_intent_unavailable.
                if (response.StatusCode == HttpStatusCode.Conflict)
                    try
                    {
                        using var error = JsonDocument.Parse(buffer.ToArray());
                        if (error.RootElement.TryGetProperty("code", out var code)
                            && code.GetString() == "relay_intent_waiting_browser")
                            throw new NodeFault(409, "relay_intent_waiting_browser",
                                "原申请尚待B的实际浏览器提交。", false, "修正请求后再试。");
                    }
                    catch (JsonException) { }
                    throw new NodeFault(409, "relay_intent_unavailable",
                        "现有服务器没有这次有效申请，不自动开启连接或重新申请。",
                        false, "修正请求后再试。");
            }
            return NodeRelayTransportProtocol.Read<T>(buffer.ToArray());
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (NodeFault exact) when (exact.Code == "relay_intent_waiting_browser") { throw; }
        catch (Exception exception) { throw new CompleteSessionMetadataException(new(kind, stage, clock.ElapsedMilliseconds, status,
            ct.IsCancellationRequested, deadline.IsCancellationRequested, ConnectionFailureDiagnostics.Capture(exception),
            exception is NodeFault fault ? fault.Code : "relay_control_failed", kind == "reserve" && stage != "prepare_request")); }
    }

    public Task<RelayConnectionIntent> ReadIntent(string requestRef, CancellationToken ct)
        => ReadIntent(requestRef, ct, root.SelectedRelayOrigin());

    public Task<RelayConnectionIntent> ReadIntent(string requestRef, CancellationToken ct, string operatorOrigin)
    {
        // The reference is validated before it is appended to the route path.
        if (!RelayConnectionIntentProtocol.RequestReference(requestRef))
            throw new NodeFault(400, "relay_intent_invalid", "需指定当前准确申请。", false, "修正请求后再试。");
        return ControlForRoot<RelayConnectionIntent>(root, HttpMethod.Get, "/intent/" + requestRef, null, ct, operatorOrigin);
    }

    public RelayOwnerConnectionReview Prepare(DateTimeOffset until, ClientScopeReview scope)
        => ProviderRelayOnboarding.PrepareWithLimit(root, until, scope, null);

    public RelayOwnerConnectionReview Prepare(DateTimeOffset until, ClientScopeReview scope, string operatorOrigin)
        => ProviderRelayOnboarding.PrepareWithLimit(root, until, scope, operatorOrigin);

    public async Task RecordApproval(RelayConnectionIntent approved, CancellationToken ct)
    {
        var updated = await ControlForRoot<RelayConnectionIntent>(root, HttpMethod.Post, "/intent-ready", new RelayIntentReadyRequest(
            RelayConnectionIntentProtocol.ReadyClaims(approved),
            root.CreateRelayIntentReadyProof(approved), true), ct, approved.Origin ?? "https://pelnoro.example");
        // Record equality means the server must echo the exact intent with only State changed to
        // approved.
        if (updated != approved with { State = "approved" })
            throw new NodeFault(409, "relay_intent_approval_mismatch", "原服务器未确认这项准确批准，不启动替代连接。", false, "修正请求后再试。");
    }

    public void Start(RelayOwnerConnectionReview review, CancellationToken ct)
    {
        // Start is keyed by the digest of the prepared review, and a rejected reply surfaces its
        // code as a 409.
        var reply = ProviderRelayOnboarding.StartPreparedAfterOwnerApproval(root, review.Digest, ct);
        if (!reply.Ok)
            throw new NodeFault(409, reply.Code, "原运输未接受本次已批准范围。", false, "修正请求后再试。");
    }

    public EndpointBinding? ReadyBinding()
    {
        try
        {
            // A NodeFault from AssertReady or the store means not ready and yields null; other
            // exceptions still propagate.
            ProviderRelayOnboarding.AssertReady(root);
            return new NodeConnectionStore(root).CurrentBinding();
        }
        catch (NodeFault) { return null; }
    }

    public async Task MarkReady(RelayConnectionIntent intent, CancellationToken ct)
    {
        var returned = await ControlForRoot<RelayConnectionIntent>(root, HttpMethod.Post, "/intent-ready", new RelayIntentReadyRequest(
            RelayConnectionIntentProtocol.ReadyClaims(intent), root.CreateRelayIntentReadyProof(intent),
            false), ct, intent.Origin ?? "https://pelnoro.example");
        // The false flag distinguishes readiness from approval, and the reply must be the same
        // intent with State ready.
        if (returned != intent with { State = "ready" })
            throw new NodeFault(409, "relay_intent_ready_mismatch",
                "原服务器未确认这项准确申请，不交付其他入口。",
                false, "修正请求后再试。");
    }

    public void Stop() => ProviderRelayOnboarding.RequestEnd(root);
}
