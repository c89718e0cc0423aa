/*
 * Runs a staged relay handshake over HTTP against the node's selected relay origin. It fetches a
 * challenge, opens a session with a signed proof, long-polls for a ping and echoes a signed proof
 * back. Each reply is read into a capped buffer, decoded, and cross-checked against the node
 * identity and earlier replies. A mismatch or transport error is caught and recorded as the stage
 * reached plus captured causes, so callers receive facts rather than an exception. An
 * authenticated session is then closed under its own short timeout, and NodeRelayOperators
 * supplies the HTTP handler and turns endpoint bindings into relay origins.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text.Json.Serialization;
using CalbeNix.Shared;

namespace CalbeNix.Node;

/// <summary>
/// Stage holds the step in progress when a failure was caught, possibly with a "_tls_handshake"
/// suffix, or "authenticated_long_poll_echo_closed" after full success; HttpStatus is the status of
/// the last relevant response.
/// </summary>
public sealed record RelayHandshakeFacts(
    string Origin, DateTimeOffset CheckedAt, string NodeId,
    bool IdentityAuthenticated, bool BidirectionalTransport,
    bool SessionClosed, string Stage, int? HttpStatus,
    long PollElapsedMs, ConnectionExceptionCause[] Causes,
    string Mode = "handshake_only",
    bool BusinessForwarding = false,
    string RuntimeVersion = "unreported");

[SupportedOSPlatform("windows")]
public static class NodeRelayHandshakeClient
{
    /// <summary>
    /// The client has no timeout of its own, because the inner overload enforces a 30 second limit
    /// through a linked token; handler and client are disposed after the run.
    /// </summary>
    public static async Task<RelayHandshakeFacts> RunAsync(
        PrivateNodeRoot root, CancellationToken cancellationToken = default)
    {
        using var handler = NodeRelayOperators.CreateHandler();
        using var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        return await RunAsync(root, client, cancellationToken);
    }

    internal static async Task<RelayHandshakeFacts> RunAsync(
        PrivateNodeRoot root, HttpClient client, CancellationToken cancellationToken)
    {
        var operatorOrigin = root.SelectedRelayOrigin();
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // One 30 second budget covers every step, including the poll, which must itself last at
        // least 9.8 seconds.
        limit.CancelAfter(TimeSpan.FromSeconds(30));
        var stage = "challenge";
        int? status = null;
        var pollElapsed = 0L;
        var authenticated = false;
        var exchanged = false;
        var closed = false;
        RelayOpenReply? session = null;
        var causes = Array.Empty<ConnectionExceptionCause>();
        // Sets the captured status before checking it, so a failing step still reports the code it
        // received. Only headers are awaited first, which lets a non-200 reply, a non-JSON type or
        // a declared length over 8 KiB be rejected before the body is read.
        async Task<T> Send<T>(HttpMethod method, string route, object? body, string? token,
            CancellationToken cancel)
        {
            using var request = new HttpRequestMessage(
                method, operatorOrigin + "/_pelnoro_handshake/v1/" + route);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (token is not null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (body is not null)
            {
                request.Content = new ByteArrayContent(
                    System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(body, NodeJson.Options));
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json")
                { CharSet = "utf-8" };
            }
            using var response = await client.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, cancel);
            status = (int)response.StatusCode;
            if (response.StatusCode != HttpStatusCode.OK)
                throw new NodeFault(502, "relay_handshake_http_status",
                    "握手入口未返回预期状态。", false, "修正请求后再试。");
            if (response.Content.Headers.ContentType?.MediaType != "application/json" ||
                response.Content.Headers.ContentLength > 8 * 1024)
                throw new NodeFault(422, "relay_handshake_response_invalid",
                    "握手响应格式或大小无效。", false, "修正请求后再试。");
            await using var stream = await response.Content.ReadAsStreamAsync(cancel);
            using var bytes = new MemoryStream();
            var buffer = new byte[1024];
            int read;
            while ((read = await stream.ReadAsync(buffer, cancel)) > 0)
            {
                // Enforced per chunk, so bodies with no or false Content-Length are still capped;
                // after eight full 1024-byte reads the total is 8192, and any further byte throws
                // 413.
                if (bytes.Length + read > 8 * 1024)
                    throw new NodeFault(413, "relay_handshake_response_limit",
                        "握手响应过大。", false, "修正请求后再试。");
                bytes.Write(buffer, 0, read);
            }
            return NodeJson.ReadWithinLimit<T>(bytes.ToArray(), 8 * 1024);
        }

        try
        {
            var challenge = await Send<RelayChallenge>(HttpMethod.Get, "challenge", null, null, limit.Token);
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The challenge must expire in the future but at most 65 seconds ahead; with now at
            // 1,000,000 ms, ExpiresAtMs must fall in (1,000,000, 1,065,000].
            Require(challenge.NodeId == root.Identity.NodeId && NodeConnectionProof.IsNonce(challenge.Generation) &&
                NodeConnectionProof.IsNonce(challenge.Nonce) && challenge.ExpiresAtMs > now &&
                challenge.ExpiresAtMs <= now + 65_000);
            stage = "open";
            session = await Send<RelayOpenReply>(HttpMethod.Post, "open",
                new RelayProofRequest(root.CreateRelayHandshakeProof(
                    RelayHandshakeProtocol.OpenClaims(challenge, operatorOrigin))), null, limit.Token);
            now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The session must repeat the challenge generation, carry a 64-character lowercase hex
            // token, expire within ten minutes, and not expire before the challenge.
            Require(session.NodeId == root.Identity.NodeId &&
                session.Generation == challenge.Generation && NodeConnectionProof.IsNonce(session.SessionId) &&
                ValidToken(session.SessionToken) && session.ExpiresAtMs > now &&
                session.ExpiresAtMs <= now + 600_000 && session.ExpiresAtMs >= challenge.ExpiresAtMs);
            // Set only after the session validates; the finally block uses it to decide whether a
            // close request is sent.
            authenticated = true;
            stage = "poll";
            var watch = System.Diagnostics.Stopwatch.StartNew();
            RelayPing ping;
            try
            {
                ping = await Send<RelayPing>(HttpMethod.Get, "poll", null, session.SessionToken, limit.Token);
            }
            finally { pollElapsed = watch.ElapsedMilliseconds; }
            // A poll answered in under 9.8 seconds counts as a mismatch, so the relay must hold
            // the long poll open.
            Require(pollElapsed >= 9_800 && ping.NodeId == session.NodeId &&
                ping.Generation == session.Generation && ping.SessionId == session.SessionId &&
                NodeConnectionProof.IsNonce(ping.PingId) &&
                ping.Message == "pelnoro-handshake-ping-v1" &&
                ping.ExpiresAtMs > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() &&
                ping.ExpiresAtMs <= session.ExpiresAtMs);
            stage = "echo";
            var receipt = await Send<RelayReceipt>(HttpMethod.Post, "echo",
                new RelayProofRequest(root.CreateRelayHandshakeProof(
                    RelayHandshakeProtocol.EchoClaims(challenge, session, ping, operatorOrigin))),
                session.SessionToken, limit.Token);
            Require(receipt.NodeId == session.NodeId && receipt.Generation == session.Generation &&
                receipt.SessionId == session.SessionId && receipt.PingId == ping.PingId &&
                receipt.Status == "acknowledged");
            exchanged = true;
            stage = "transport_acknowledged";
        }
        catch (Exception exception)
        {
            // Appends to whatever stage was running, for example "open_tls_handshake".
            if (exception is HttpRequestException http && http.HttpRequestError ==
                HttpRequestError.SecureConnectionError)
                stage += "_tls_handshake";
            causes = ConnectionFailureDiagnostics.Capture(exception);
        }
        finally
        {
            // Saved because the close request overwrites the shared status.
            var originalStatus = status;
            if (authenticated && session is not null)
            {
                // Not linked to the caller's token or the 30 second limit, so the close is still
                // attempted after those have fired.
                using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                try
                {
                    var reply = await Send<RelayCloseReply>(HttpMethod.Post, "close", null,
                        session.SessionToken, cleanup.Token);
                    Require(reply.Status == "closed");
                    closed = true;
                }
                catch (Exception exception)
                {
                    // A close failure replaces stage and causes only after a successful exchange;
                    // otherwise the earlier failure stays reported.
                    if (exchanged)
                    {
                        stage = "close_failed";
                        causes = ConnectionFailureDiagnostics.Capture(exception);
                    }
                }
            }
            // Without a completed exchange, the status of the failing step is kept; after success,
            // the status from the close request stands.
            if (!exchanged) status = originalStatus;
        }
        // Both the echo and the close must have succeeded; if only the echo did, stage stays
        // "transport_acknowledged" or becomes "close_failed".
        if (exchanged && closed) stage = "authenticated_long_poll_echo_closed";
        return new RelayHandshakeFacts(
            operatorOrigin, DateTimeOffset.UtcNow, root.Identity.NodeId,
            authenticated, exchanged, closed, stage, status, pollElapsed, causes,
            "handshake_only", false, Environment.Version.ToString());
    }

    /// <summary>
    /// Exactly 64 characters of digits and lowercase a to f; uppercase hex is rejected.
    /// </summary>
    private static bool ValidToken(string token) => token is not null && token.Length == 64 &&
        token.All(static c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f');

    /// <summary>
    /// Every validation failure maps to the same 422 fault, which RunAsync's own catch turns into
    /// recorded causes.
    /// </summary>
    private static void Require(bool condition)
    {
        if (!condition)
            throw new NodeFault(422, "relay_handshake_mismatch",
                "握手回执与原节点、本次会话或固定回声不一致。", false, "修正请求后再试。");
    }

    /// <summary>
    /// Only the status field is read; it must equal "closed".
    /// </summary>
    private sealed record RelayCloseReply([property: JsonPropertyName("status")] string Status);
}

public static class NodeRelayOperators
{
    /// <summary>The default relay operator; a resource with no operator row belongs to it.</summary>
    public const string Pelnoro = "https://pelnoro.com";

    /// <summary>
    /// Relay handshakes reuse the directory transport's handler settings.
    /// </summary>
    public static SocketsHttpHandler CreateHandler() => NodeDirectoryTransport.CreateHandler();

    /// <summary>
    /// Throws 409 when the base URL does not parse as a relay endpoint or the node id it carries
    /// differs from the binding's NodeId.
    /// </summary>
    public static string BindingOrigin(EndpointBinding binding)
    {
        if (!RelayAddress.ParseEndpoint(binding.BaseUrl, out var origin, out var expectedNodeId, out _) ||
            expectedNodeId != binding.NodeId)
            throw new NodeFault(409, "relay_operator_binding_invalid", "原连接的经营者及节点无法核对。",
                false, "修正请求后再试。");
        return origin;
    }
}
