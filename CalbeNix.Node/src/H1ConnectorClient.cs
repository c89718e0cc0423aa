/*
 * Keeps a WebSocket link from the node to its paired site, reconnecting with backoff, and runs
 * dispatched tasks through the bridge. Each pass of RunAsync reads the bridge's binding, waits
 * while it is paused or revoked, connects with its token as a bearer header, does a hello/ready
 * handshake, then reads messages until the socket closes while Heartbeat pings alongside. All
 * sends pass through SendAsync, whose gate keeps task replies, progress messages and pings from
 * overlapping. The current field lets Disconnect abort whichever socket RunAsync holds.
 */
using System.IO;
using System.Net.WebSockets;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Net.Security;

namespace CalbeNix.Node;

/// <summary>
/// Connection of the node to its paired H1.0 site. It connects only to the confirmed site,
/// backs off conservatively and accepts a minimal typed task.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class H1ConnectorClient(H1CountBridge bridge, Uri site, bool isolatedDevelopment, string? testRootCertificate = null) : IDisposable
{
    private static readonly JsonSerializerOptions wire = new(NodeJson.Options) { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };
    /// <summary>
    /// ClientWebSocket does not support concurrent sends, so heartbeat and task replies share this
    /// one-slot gate.
    /// </summary>
    private readonly SemaphoreSlim send = new(1, 1);
    private ClientWebSocket? current;

    public string State { get; private set; } = "paused";
    public string? Error { get; private set; }

    /// <summary>
    /// Aborting makes RunAsync's pending receive fail, so the loop records the error and
    /// reconnects; a socket already disposed is ignored.
    /// </summary>
    public void Disconnect()
    {
        try { current?.Abort(); } catch (ObjectDisposedException) { }
    }

    public async Task RunAsync(CancellationToken stopping)
    {
        // Consecutive failed attempts fed to ReconnectDelay; reset after a successful handshake or
        // an authorization rejection.
        var failures = 0;
        // Only image upscale nodes get an artifact HTTP client; its presence also switches the
        // keep-alive timeout, the generation check and dispatch parsing below.
        using var artifactTransport = bridge.CapabilityKind == "image_upscale" ? ArtifactTransport() : null;
        while (!stopping.IsCancellationRequested)
        {
            var binding = bridge.Binding;
            // An active binding past its expiry is ended locally and the loop restarts at once,
            // with no delay.
            if (binding is { Revoked: false, RevokeRequested: false } && binding.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                bridge.EndLocalBinding(binding.BindingToken);
                State = "authorization_expired";
                Error = "connector_permission_expired";
                continue;
            }
            // A binding with a pending revoke still connects so the revoke can be sent, even when
            // paused. For a revoked binding the label follows the last error, e.g. a prior 401
            // shows binding_rejected.
            if (binding is null || binding.Revoked || (binding.Paused && !binding.RevokeRequested))
            {
                State = binding?.Revoked == true ? Error == "connector_permission_expired" ? "authorization_expired"
                    : Error == "connector_site_authorization_rejected" ? "binding_rejected"
                    : "revoked" : "paused";
                await Task.Delay(250, stopping);
                continue;
            }
            if (binding.SiteOrigin != site.GetLeftPart(UriPartial.Authority))
            {
                State = "unavailable"; Error = "connector_origin_mismatch"; await Task.Delay(1000, stopping); continue;
            }
            try
            {
                State = "connecting";
                string? generation = null;
                using (var socket = new ClientWebSocket())
                {
                    current = socket;
                    // Needed so HttpStatusCode is filled in and the 401 filter below can tell
                    // rejected authorization from other connect failures.
                    socket.Options.CollectHttpResponseDetails = true;
                    socket.Options.SetRequestHeader("Authorization", "Bearer " + binding.BindingToken);
                    socket.Options.KeepAliveInterval = H1ConnectorProtocol.Heartbeat;
                    // Image tasks disable the stalled-socket timeout; other typed tasks retain the short one.
                    socket.Options.KeepAliveTimeout = artifactTransport is null ? TimeSpan.FromSeconds(12)
                        : Timeout.InfiniteTimeSpan;
                    if (testRootCertificate is not null)
                    {
                        if (!isolatedDevelopment || site.Host != "localhost") throw H1ConnectorProtocol.Fault("connector_test_certificate_scope_invalid");
                        using var loadedRoot = X509CertificateLoader.LoadCertificateFromFile(testRootCertificate);
                        // Only the raw bytes are captured, so the callback does not keep the
                        // disposed certificate object.
                        var pinned = loadedRoot.RawData;
                        socket.Options.RemoteCertificateValidationCallback = (_,
                            certificate, _, errors) => ValidateIsolatedCertificate(certificate, errors, pinned);
                    }
                    using (var connect = CancellationTokenSource.CreateLinkedTokenSource(stopping))
                    {
                        // Connect and handshake share one 15-second limit; a timeout raises
                        // OperationCanceledException, which is treated as reconnecting because
                        // stopping is not set.
                        connect.CancelAfter(TimeSpan.FromSeconds(15));
                        try { await socket.ConnectAsync(H1ConnectorProtocol.WebSocketUri(H1ConnectorProtocol.SiteOrigin(binding.SiteOrigin, isolatedDevelopment)), connect.Token); }
                        catch (WebSocketException) when (socket.HttpStatusCode == HttpStatusCode.Unauthorized)
                        {
                            // Only the pre-upgrade authorization rejection clears a local grant. Network,
                            // origin, timeout and application errors remain ordinary reconnectable states.
                            bridge.EndLocalBinding(binding.BindingToken); State = "binding_rejected";
                            Error = "connector_site_authorization_rejected"; failures = 0; continue;
                        }
                        // The first reply must be of type ready; image nodes also need a
                        // generation that passes the TaskId check, which is later handed to
                        // ExecuteUpscaleAsync.
                        await SendAsync(socket, new H1Hello("hello", bridge.NodeId), connect.Token);
                        using var ready = await Receive(socket, connect.Token);
                        if (ready.RootElement.GetProperty("type").GetString() != "ready") throw H1ConnectorProtocol.Fault("connector_handshake_invalid");
                        if (artifactTransport is not null)
                        {
                            generation = ready.RootElement.GetProperty("generation").GetString();
                            if (!H1ConnectorProtocol.TaskId(generation)) throw H1ConnectorProtocol.Fault("connector_handshake_invalid");
                        }
                    }
                    State = "online"; Error = null; failures = 0;
                    using var connected = CancellationTokenSource.CreateLinkedTokenSource(stopping);
                    // Heartbeat has its own linked token so the finally below can stop it without
                    // stopping the node.
                    var heartbeat = Heartbeat(socket, connected.Token);
                    try
                    {
                        // A pending revocation is announced right after the handshake; the site's
                        // revoked reply is handled in the switch.
                        if (binding.RevokeRequested) await SendAsync(socket, new H1Revoke("revoke"), stopping);
                        while (socket.State == WebSocketState.Open && !stopping.IsCancellationRequested)
                        {
                            using var message = await Receive(socket, stopping);
                            var root = message.RootElement;
                            var type = root.GetProperty("type").GetString();
                            switch (type)
                            {
                                // Aborting the socket ends the read loop after the bridge records
                                // the confirmed revocation.
                                case "revoked": bridge.ConfirmRevoked(); State = "revoked"; socket.Abort(); break;
                                case "dispatch":
                                    if (artifactTransport is not null)
                                    {
                                        var imageTask = H1ConnectorProtocol.ParseUpscaleDispatch(root);
                                        var imageResult = await bridge.ExecuteUpscaleAsync(imageTask, site, generation!,
                                            artifactTransport, () => SafeSend(socket, new H1Progress("ack", imageTask.TaskId), stopping),
                                            () => SafeSend(socket, new H1Progress("running", imageTask.TaskId), stopping), stopping);
                                        await SafeSend(socket, imageResult, stopping); break;
                                    }
                                    H1Dispatch dispatch;
                                    // Any parse failure becomes connector_dispatch_invalid, which
                                    // ends this connection and leads to a reconnect.
                                    try { dispatch = H1ConnectorProtocol.ParseDispatch(root); }
                                    catch (Exception ex) when (ex is NodeFault or JsonException or InvalidOperationException or FormatException) { throw H1ConnectorProtocol.Fault("connector_dispatch_invalid"); }
                                    // Tasks run one at a time because the loop awaits each before
                                    // receiving again; SafeSend keeps a closed socket from failing
                                    // a finished task.
                                    var result = await bridge.ExecuteAsync(dispatch, () => SafeSend(socket,  new H1Progress("ack", dispatch.TaskId), stopping), () => SafeSend(socket,  new H1Progress("running", dispatch.TaskId), stopping), stopping);
                                    await SafeSend(socket,  result, stopping); break;
                                case "pong": case "stored": break;
                                // Any unknown message type ends the connection.
                                default: throw H1ConnectorProtocol.Fault("connector_message_invalid");
                            }
                        }
                    }
                    finally
                    {
                        // Stops the heartbeat and waits for it, so no ping goes to the socket once
                        // it is disposed.
                        connected.Cancel();
                        try { await heartbeat; } catch (OperationCanceledException) { }
                    }
                }
                generation = null;
            }
            catch (OperationCanceledException) when (stopping.IsCancellationRequested) { break; }
            catch (Exception ex) when (ex is WebSocketException or HttpRequestException or OperationCanceledException or JsonException or NodeFault or IOException or InvalidOperationException or KeyNotFoundException)
            {
                State = "reconnecting"; Error = ex is NodeFault f ? f.Code : "connector_connection_unavailable";
            }
            finally { current = null; }
            // failures++ passes the old count, so the first retry uses 0; the random value adds
            // jitter.
            if (!stopping.IsCancellationRequested) await Task.Delay(H1ConnectorProtocol.ReconnectDelay(failures++, Random.Shared.NextDouble()), stopping);
        }
        State = "stopped";
    }

    private HttpClient ArtifactTransport()
    {
        // Redirects, proxies and cookies are off; the same localhost-only pinned root as the
        // WebSocket applies.
        var handler = new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false, UseCookies = false };
        if (testRootCertificate is not null)
        {
            if (!isolatedDevelopment || site.Host != "localhost") throw H1ConnectorProtocol.Fault("connector_test_certificate_scope_invalid");
            using var loadedRoot = X509CertificateLoader.LoadCertificateFromFile(testRootCertificate);
            var pinned = loadedRoot.RawData;
            handler.ServerCertificateCustomValidationCallback = (_, certificate, _, errors)
                => ValidateIsolatedCertificate(certificate, errors, pinned);
        }
        return new(handler) { Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>
    /// While a revocation is pending it sends revoke instead of ping, repeating the request each
    /// interval. A paused or revoked binding, or a failed send, aborts the socket so the receive
    /// loop in RunAsync fails.
    /// </summary>
    private async Task Heartbeat(ClientWebSocket socket, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            await Task.Delay(H1ConnectorProtocol.Heartbeat, token);
            var binding = bridge.Binding;
            if (binding is null || binding.Revoked || (binding.Paused && !binding.RevokeRequested)) { socket.Abort(); break; }
            try { await SendAsync(socket, new H1Ping(binding.RevokeRequested ? "revoke" : "ping"), token); }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { socket.Abort(); break; }
        }
    }

    /// <summary>
    /// Only WebSocket and invalid-state failures are swallowed; cancellation and the size-limit
    /// fault still propagate.
    /// </summary>
    private async Task SafeSend(ClientWebSocket socket, object message, CancellationToken token)
    {
        try { await SendAsync(socket, message, token); }
        catch (Exception ex) when (ex is WebSocketException or InvalidOperationException) { }
    }

    private async Task SendAsync(ClientWebSocket socket, object message, CancellationToken token)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, wire);
        // Oversized messages are refused before the gate is taken, so they never hold it.
        if (bytes.Length > 32768) throw H1ConnectorProtocol.Fault("connector_message_limit");
        await send.WaitAsync(token);
        try { await socket.SendAsync(bytes.AsMemory(), WebSocketMessageType.Text, true, token); }
        finally { send.Release(); }
    }

    /// <summary>
    /// Joins the frames of one message; a binary or close frame is rejected and the total may not
    /// pass 32768 bytes, e.g. three 4096-byte frames plus 200 bytes make 12488 and are parsed.
    /// </summary>
    private static async Task<JsonDocument> Receive(ClientWebSocket socket, CancellationToken token)
    {
        using var buffer = new MemoryStream();
        var part = new byte[4096];
        ValueWebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(part.AsMemory(), token);
            if (result.MessageType != WebSocketMessageType.Text) throw H1ConnectorProtocol.Fault("connector_message_invalid");
            if (buffer.Length + result.Count > 32768) throw H1ConnectorProtocol.Fault("connector_message_limit");
            buffer.Write(part, 0, result.Count);
        } while (!result.EndOfMessage);
        // Depth is capped at 8 and duplicate property names raise JsonException, so such messages
        // count as a connection failure.
        var document = JsonDocument.Parse(buffer.ToArray(), new JsonDocumentOptions { MaxDepth = 8 });
        NodeJson.CheckDuplicates(document.RootElement, static () => new JsonException());
        return document;
    }

    public static bool ValidateIsolatedCertificate(X509Certificate? certificate, SslPolicyErrors errors, byte[] pinnedRoot)
    {
        // Other policy errors, such as an untrusted chain, are not rejected here because the
        // custom chain below decides trust.
        if (certificate is null || (errors & (SslPolicyErrors.RemoteCertificateNotAvailable | SslPolicyErrors.RemoteCertificateNameMismatch)) != 0) return false;
        try
        {
            using var root = X509CertificateLoader.LoadCertificate(pinnedRoot);
            // The pinned root must be a CA certificate; the chain trusts only it, skips revocation
            // and downloads, and requires the server-authentication usage.
            if (!root.Extensions.OfType<X509BasicConstraintsExtension>().Any(static c => c.CertificateAuthority)) return false;
            using var certificate2 = X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(root);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.DisableCertificateDownloads = true;
            chain.ChainPolicy.ApplicationPolicy.Add(new System.Security.Cryptography.Oid("1.3.6.1.5.5.7.3.1"));
            // The top chain element must be byte-equal to the pinned root, so a chain ending at
            // any other root fails.
            return chain.Build(certificate2) && chain.ChainElements.Count > 0 &&
                chain.ChainElements[^1].Certificate.RawData.AsSpan().SequenceEqual(pinnedRoot.AsSpan());
        }
        catch (System.Security.Cryptography.CryptographicException) { return false; }
    }
    /// <summary>
    /// Aborts any live socket before disposing the send gate.
    /// </summary>
    public void Dispose() { Disconnect(); send.Dispose(); }
}
