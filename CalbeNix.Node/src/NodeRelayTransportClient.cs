using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using CalbeNix.Shared;

namespace CalbeNix.Node;

/// <summary>
/// Records the stage, fault code and captured causes of a run that ended by throwing.
/// </summary>
public sealed record RelayWorkerFailure(
    string Stage, string Code, ConnectionExceptionCause[] Causes);

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class NodeRelayTransportClient {
    private readonly PrivateNodeRoot root; private readonly HttpClient? testClient;
    private readonly int localPort; private readonly ClientScopeReview? testServiceScope;
    private readonly AutomaticAdmissionReview? testAutomaticScope;
    /// <summary>
    /// `binding` is volatile because Active and PublicBase may read it while RunAsync sets it after
    /// commit and clears it in finally.
    /// </summary>
    private readonly NodeConnectionStore store; private volatile EndpointBinding? binding;
    private string operatorOrigin = NodeRelayTransportCheck.Origin;
    public RelayWorkerFailure? Failure { get; private set; }
    /// <summary>
    /// Active needs both a local binding and confirmation from the store that the binding is still
    /// current.
    /// </summary>
    public bool Active => binding is { } current && store.RelayStillCurrent(current);
    public string? PublicBase => Active ? binding!.BaseUrl : null;
    private string stage = "prepare";
    public NodeRelayTransportClient(PrivateNodeRoot root) {
        this.root = root; store = new NodeConnectionStore(root); localPort = NodeApi.BusinessPort;
    }
    /// <summary>
    /// Rejects ports outside 1024 to 65535, the business port itself, and receiving both scopes at
    /// once. Each rejection throws an ArgumentException with no message.
    /// </summary>
    internal NodeRelayTransportClient(PrivateNodeRoot root, HttpClient http, int nodePort,
        ClientScopeReview? serviceScope = null, string relayOrigin = NodeRelayTransportCheck.Origin,
        AutomaticAdmissionReview? automaticScope = null) : this(root)
    { if (nodePort<1024 || nodePort>65535 || nodePort == NodeApi.BusinessPort ||
        (serviceScope is not null && automaticScope is not null))
        throw new ArgumentException(); testClient=http; localPort=nodePort;
        testServiceScope=serviceScope; testAutomaticScope=automaticScope;
        operatorOrigin=RelayAddress.ValidateOrigin(relayOrigin);
    }

    public async Task RunAsync(CancellationToken token = default)
    {
        // Only a supplied test client selects the fixture path.
        bool fixture=testClient is not null;
        DateTimeOffset approvedUntil;
        ClientScopeReview? serviceScope;
        AutomaticAdmissionReview? automaticScope;
        if(fixture) {
            serviceScope=testServiceScope;
            if(serviceScope is not null) {
                // The fixture uses a no-payment fake authority.
                new NodeWorkStore(root,null,null,false,null,FakePaymentScenario.Authorized)
                    .AssertRelayServiceScope(serviceScope);
            }
            automaticScope=testAutomaticScope;
            if(automaticScope is not null) new NodeAccessStore(root).AssertAutomaticReviewForRelay(automaticScope,true);
            store.BeginOwnedProcess();
            // The approval ends at the earliest of 10 minutes from now and each scope's expiry;
            // for example, a service scope that expires in 4 minutes gives 4 minutes.
            approvedUntil=new[]{DateTimeOffset.UtcNow.AddMinutes(10),
                serviceScope?.ExpiresAt ?? DateTimeOffset.MaxValue,
                automaticScope?.ExpiresAt ?? DateTimeOffset.MaxValue}.Min();
        } else {
            // The production path takes the expiry, scopes and operator origin from the consumed
            // approval.
            var approval=root.ConsumeRelayApprovalForWorker();
            approvedUntil=approval.ExpiresAt; serviceScope=approval.ServiceScope;
            automaticScope=approval.AutomaticScope; operatorOrigin=approval.OperatorOrigin;
        }
        using var handler=NodeDirectoryTransport.CreateHandler();
        using var production=new HttpClient(handler){Timeout=Timeout.InfiniteTimeSpan};
        // The owned loopback is used only with no test client and the default origin; `http` then
        // prefers the test client, then the loopback, then production.
        using var ownedLoopback=testClient is null && operatorOrigin == NodeRelayTransportCheck.Origin
            ? OwnedRelayLoopback.Create(root) : null;
        var http=testClient ?? ownedLoopback ?? production;
        // This client is used only for forwarding to the local node. Its 4-connection cap matches
        // the 4 workers, and its connect timeout is 3 seconds.
        using var local=new HttpClient(new SocketsHttpHandler {
            UseProxy=false,AllowAutoRedirect=false,UseCookies=false,
            MaxConnectionsPerServer=4,
            ConnectTimeout=TimeSpan.FromSeconds(3)}){Timeout=Timeout.InfiniteTimeSpan};
        using var lifetime=CancellationTokenSource.CreateLinkedTokenSource(token);
        lifetime.CancelAfter(approvedUntil-DateTimeOffset.UtcNow);
        RelayOpenReply? session=null;
        bool verifiedSession=false;
        // The guard starts before the try block so that the finally block can always await it.
        var guard=StopGuard(lifetime);
        try{
            // The handshake must finish within 30 seconds; workers use the lifetime token instead,
            // not this one.
            using var startup=CancellationTokenSource.CreateLinkedTokenSource(
                lifetime.Token);startup.CancelAfter(TimeSpan.FromSeconds(30));
            // First ask only for a fresh non-secret challenge.  No token or
            // admission material is sent until this exact node answers it.
            var challenge=await Send<RelayChallenge>(HttpMethod.Get, "challenge",
                null, null, startup.Token);
            var now=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The challenge must name this node, carry valid nonces, and expire in the future but
            // no more than 65 seconds from now.
            Require(challenge.NodeId==root.Identity.NodeId&&NodeConnectionProof.IsNonce(challenge.Generation)&&
                NodeConnectionProof.IsNonce(challenge.Nonce)&&challenge.ExpiresAtMs>now&&
                challenge.ExpiresAtMs<=now+65000);
            var request=new RelayProofRequest(root.CreateRelayHandshakeProof(
                NodeRelayTransportProtocol.OpenClaims(challenge,operatorOrigin)));
            // The 256-bit one-attempt token is sent only after this verifier.
            session=await Send<RelayOpenReply>(HttpMethod.Post,"open",request,null,startup.Token);now=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The session token must be exactly 64 characters of digits or lowercase a to f (256
            // bits), and the session must expire within 10 minutes.
            Require(session.NodeId==root.Identity.NodeId&&session.Generation==challenge.Generation&&
                NodeConnectionProof.IsNonce(session.SessionId)&&session.SessionToken is { Length: 64 } and not null&&
                session.SessionToken.All(c=>char.IsAsciiDigit(c)||c is>='a'and<='f')&&session.ExpiresAtMs>now&&
                session.ExpiresAtMs<=now+600000);
            // From this point on, the finally block sends a close for the session.
            verifiedSession=true;
            var ping=await Send<RelayPing>(HttpMethod.Get,"ping",null,session.SessionToken,
                startup.Token);
            var pingNow=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The ping must belong to this exact session and must not outlive it.
            Require(ping.NodeId==session.NodeId&&ping.Generation==session.Generation&&
                ping.SessionId==session.SessionId&&NodeConnectionProof.IsNonce(ping.PingId)&&
                ping.Message=="pelnoro-handshake-ping-v1"&&ping.ExpiresAtMs>pingNow&&
                ping.ExpiresAtMs<=session.ExpiresAtMs);
            var echoRequest=new RelayProofRequest(root.CreateRelayHandshakeProof(
                NodeRelayTransportProtocol.EchoClaims(challenge,session,ping,operatorOrigin)));
            var receipt=await Send<RelayReceipt>(HttpMethod.Post,"echo",echoRequest,
                session.SessionToken,startup.Token);
            Require(receipt.NodeId==session.NodeId&&receipt.Generation==session.Generation&&
                receipt.SessionId==session.SessionId&&receipt.PingId==ping.PingId&&
                receipt.Status=="acknowledged");
            // The binding is committed only after the echo receipt is acknowledged. The lifetime
            // timer is then re-armed to the binding's expiry.
            binding=store.CommitRelay(session,approvedUntil,fixture,serviceScope,
                operatorOrigin,automaticScope);
            lifetime.CancelAfter(binding.ExpiresAt-DateTimeOffset.UtcNow);
            // The origin may initiate more than one transport request. Keep the
            // fixed number of waiters ready so a second request can rendezvous.
            await Task.WhenAll(Enumerable.Range(0,4)
                .Select(_=>WorkerAsync()));
        }catch(OperationCanceledException) when(token.IsCancellationRequested||
            approvedUntil<=DateTimeOffset.UtcNow||store.Health().StopRequested){ }
        // Local stop-newly/drain may clear the in-memory pairing while this
        // publicly verified worker runs; that one exact race is a clean drain,
        // not a failed run and not a kill.
        catch(NodeFault draining)
            when(draining.Code=="relay_original_session_mismatch" &&
                (token.IsCancellationRequested||approvedUntil<=DateTimeOffset.UtcNow||
                 store.Health().StopRequested)){ }
        catch(Exception exception){ Failure=new(stage,exception is NodeFault fail?fail.Code:"relay_transport_failed", ConnectionFailureDiagnostics.Capture(exception));throw;}
        finally { binding=null;lifetime.Cancel();store.RequestStop();await guard;
            // The finally block first clears the binding so Active turns false. It then cancels
            // the lifetime, asks the store to stop and waits for the guard, all before closing the
            // session.
            if(verifiedSession && session is not null) {
                // A fresh 3-second token is needed because the lifetime token is already
                // cancelled.
                using var cleanup=new CancellationTokenSource(TimeSpan.FromSeconds(3));
                try{await Send<JsonElement>(HttpMethod.Post,"close",null,session.SessionToken,cleanup.Token);}
                // Close is best-effort on an already invalid session/network.
                catch(Exception exception) when(exception is NodeFault or HttpRequestException or OperationCanceledException){}
            }
            // The public URL no longer exists once this owned process exits.
            if(fixture) store.EndOwnedProcess(true);
        }

        // Checks the store's health every 100 ms and cancels the lifetime on a stop request or a
        // "closed" or "unknown" state.
        async Task StopGuard(CancellationTokenSource lifetime){
            try{
                while(!lifetime.IsCancellationRequested){
                    var health=store.Health();
                    if(health.StopRequested||health.State is "closed"or"unknown")
                        lifetime.Cancel();
                    await Task.Delay(100, lifetime.Token);
                }
            }catch(OperationCanceledException) when(lifetime.IsCancellationRequested){}
        }

        // An empty poll waits 100 ms when Retry is set and otherwise polls again at once. Any
        // exception from Forward other than lifetime cancellation escapes, faults WhenAll and
        // fails the run.
        async Task WorkerAsync(){
            try{
                while(!lifetime.IsCancellationRequested){
                    var poll=await Send<RelayTransportPoll>(HttpMethod.Get,"poll",
                        null,session!.SessionToken,lifetime.Token);
                    if(poll.Request is null){if(poll.Retry)await Task.Delay(100,lifetime.Token);
                        continue;}
                    await Forward(poll.Request,Convert.FromBase64String(poll.Request.BodyBase64));
                }
            }
            catch(OperationCanceledException) when(lifetime.IsCancellationRequested){}
        }
        // Replays one relayed request against the local node under the request's own deadline and
        // posts the response back to the relay.
        async Task Forward(RelayHttpRequest request, byte[] bytes) {
            stage="forward_original_request"; var limit=DateTimeOffset.FromUnixTimeMilliseconds(
                request.ExpiresAtMs)-DateTimeOffset.UtcNow;
            // A request whose expiry has already passed is dropped with no response.
            if(limit<=TimeSpan.Zero) return;
            using var deadline=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            deadline.CancelAfter(limit);
            var headerHost=store.CurrentOriginHost()??throw Invalid();
            using var forward=new HttpRequestMessage(new HttpMethod(request.Method),
                "http://127.0.0.1:"+localPort+new Uri(binding!.BaseUrl).AbsolutePath+
                request.PathAndQuery);
            // The body is attached only for POST, so a content-type header on any other method is
            // dropped because Content is null.
            forward.Headers.Host=headerHost;if(request.Method=="POST")
                forward.Content=new ByteArrayContent(bytes);
            foreach(var header in request.Headers) {
                if(header.Name.Equals("content-type",StringComparison.OrdinalIgnoreCase))
                    forward.Content?.Headers.TryAddWithoutValidation(header.Name,header.Value);
                else forward.Headers.TryAddWithoutValidation(header.Name,header.Value);
            }
            using var response=await local.SendAsync(forward,HttpCompletionOption.ResponseHeadersRead,
                deadline.Token);
            // Local responses larger than 2097152 bytes (2 MiB) fail the forward.
            var responseBytes=await ReadBytes(response,
                2097152,deadline.Token);
            // Only allowed headers are kept, and a multi-valued header becomes one RelayHeader per
            // value. The body is sent as base64 along with its hash.
            var result=new RelayHttpResponse(request.TransportId,request.NodeId,request.Generation,
                request.SessionId,(int)response.StatusCode,response.Headers.Concat(response.Content.Headers)
                .Where(h=>NodeRelayTransportProtocol.ResponseHeaderAllowed(h.Key))
                .SelectMany(h=>h.Value.Select(v=>new RelayHeader(h.Key,v))).ToArray(),
                Convert.ToBase64String(responseBytes),NodeRelayTransportProtocol.Hash(responseBytes));
            NodeRelayTransportProtocol.ValidateResponse(result,request,operatorOrigin);
            // The binding is re-read and checked against the store, so a binding cleared during
            // forwarding aborts the response.
            var current=binding;Require(current is not null&&store.RelayStillCurrent(current));
            await Send<JsonElement>(HttpMethod.Post,"respond",result,session!.SessionToken,
                deadline.Token);
        }

        // Sets `stage` to the route, then posts JSON to the fixed relay path with an optional
        // bearer token. It throws a "relay_control_status" fault on a non-200 status and the
        // mismatch fault on a non-JSON media type. Replies are capped at `maximum`, which is 8192
        // bytes by default.
        async Task<T> Send<T>(HttpMethod method, string route, object? body,
            string? bearer, CancellationToken cancel, int maximum = 8192)
        {
            stage=route; using var request=new HttpRequestMessage(method,
                operatorOrigin+"/_pelnoro_relay/v1/"+route);
            if(bearer is not null)request.Headers.Authorization=new("Bearer",bearer);
            if(body is not null) {
                request.Content=new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body,NodeJson.Options));
                request.Content.Headers.ContentType=new("application/json");
            }
            using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancel);
            if(response.StatusCode!=HttpStatusCode.OK)throw new NodeFault(
                (int)response.StatusCode,"relay_control_status","原运输请求未收到预期回执，不重发写入。",
                false,"修正请求后再试。");
            if(response.Content.Headers.ContentType?.MediaType!="application/json")
                throw Invalid();
            var value=await ReadBytes(response,maximum,cancel);
            return NodeRelayTransportProtocol.Read<T>(value);
        }
    }

    /// <summary>
    /// The declared length is checked first and the bytes actually read are counted as well, which
    /// covers a missing or wrong Content-Length.
    /// </summary>
    private static async Task<byte[]> ReadBytes(HttpResponseMessage response,
        int maximum, CancellationToken token){
        if(response.Content.Headers.ContentLength>maximum)throw Invalid();
        await using var stream=await response.Content.ReadAsStreamAsync(token);
        using var bytes=new MemoryStream();var buffer=new byte[8192];int read;
        while((read=await stream.ReadAsync(buffer,token))>0){
            if(bytes.Length+read>maximum)throw Invalid();
            bytes.Write(buffer,0,read);
        }
        return bytes.ToArray();
    }
    /// <summary>
    /// Every validation failure uses the same 422 code, "relay_original_session_mismatch", which is
    /// the code the draining catch in RunAsync filters on.
    /// </summary>
    private static void Require(bool condition){if(!condition)throw Invalid();}
    private static NodeFault Invalid()=>new(422,"relay_original_session_mismatch",
        "运输响应与原节点、本轮绑定或固定格式不一致。",false,"修正请求后再试。");
}
