/*
 * Sends one claimed execution attempt as a single JSON POST to a fixed approved endpoint and
 * stores the checked completion through the work store. Which configuration applies, fixture or
 * local image proxy, is decided by the public constructor that built the adapter. RunAsync asserts
 * the exposure, reads the input, opens a transfer session and records the start before posting;
 * only then does it read a bounded answer, parse it against the claim, check the output and
 * collect it. ReconcileAsync is fixture-only. It rebuilds the same request bytes to recompute
 * their digest, then asks the endpoint with GET what became of the earlier attempt. Both paths
 * share RequestBytes, ParseResponse and ReadBounded, so the digest and the acceptance rules are
 * identical. The HttpClient belongs to the instance and is released by Dispose.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace CalbeNix.Node;

/// <summary>
/// The HTTP sibling of FixedCliAdapter. It sends one claimed attempt to the approved loopback
/// endpoint (the reference tool's /fixture/v1/transform or /fixture/v1/count on 127.0.0.1:18171,
/// or an owner's local image proxy), checks the answer against the claim and stores it through
/// the work store. An attempt whose answer was lost after sending is left for reconciliation,
/// which asks the same endpoint with GET for the original outcome and never sends it again.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class FixedHttpAdapter : IDisposable
{
    /// <summary>
    /// Worker identity passed to RecordExecutionStarted: this one when the fixture config is set,
    /// the next one when the proxy config is set.
    /// </summary>
    private const string FixtureIdentity = "approved-http-fixture";
    private const string ProxyIdentity = "approved-local-http-proxy";
    /// <summary>
    /// Upper bound in bytes on any response body, enforced by ReadBounded against both the declared
    /// Content-Length and the bytes actually copied.
    /// </summary>
    private const int MaximumResponseBytes = 2_812_588;
    private readonly NodeWorkStore work;
    private readonly ExposureExecutionGate exposure;
    private readonly ApprovedExposureHandle handle;
    /// <summary>
    /// Exactly one of fixture and proxy is set, depending on the public constructor used. Endpoint,
    /// AdapterSha256, Assert, RequestBytes and ParseResponse branch on fixture being non-null and
    /// otherwise dereference proxy.
    /// </summary>
    private readonly ApprovedHttpFixtureConfig? fixture;
    private readonly ApprovedLocalHttpProxyConfig? proxy;
    /// <summary>
    /// Owned by this instance; its Timeout comes from the chosen config, and a timeout surfaces as
    /// a TaskCanceledException while the caller's token is still clear.
    /// </summary>
    private readonly HttpClient client;

    /// <summary>
    /// Chains to the shared constructor, which builds the client, and only then stores the fixture
    /// config.
    /// </summary>
    public FixedHttpAdapter(NodeWorkStore work, ApprovedHttpFixtureConfig config, ExposureManifestStore manifestStore,
        ApprovedExposureHandle approvedExposure, HttpMessageHandler? transport = null)
        : this(work, manifestStore, approvedExposure, transport, config.Timeout)
    {
        fixture = config;
    }

    /// <summary>
    /// Same as the fixture constructor, but leaves fixture null so every branch takes the proxy
    /// path.
    /// </summary>
    public FixedHttpAdapter(NodeWorkStore work, ApprovedLocalHttpProxyConfig config, ExposureManifestStore manifestStore,
        ApprovedExposureHandle approvedExposure, HttpMessageHandler? transport = null)
        : this(work, manifestStore, approvedExposure, transport, config.Timeout)
    {
        proxy = config;
    }

    /// <summary>
    /// When a transport handler is passed in, it replaces the SocketsHttpHandler below, so the
    /// no-proxy, no-redirect and no-cookie settings then depend on the handler given.
    /// </summary>
    private FixedHttpAdapter(NodeWorkStore work, ExposureManifestStore manifestStore, ApprovedExposureHandle approvedExposure,
        HttpMessageHandler? transport, TimeSpan timeout)
    {
        this.work = work;
        // Each adapter builds its own gate over the manifest store; all exposure assertions in
        // this class go through it.
        exposure = new ExposureExecutionGate(manifestStore);
        handle = approvedExposure;
        // No proxy, redirects or cookies: only the approved loopback endpoint can answer.
        client = new HttpClient(transport ?? new SocketsHttpHandler
        {
            UseProxy = false, AllowAutoRedirect = false, UseCookies = false
        }) { Timeout = timeout };
    }

    /// <summary>
    /// Both values come from whichever config is set, so posting and reconciliation address the
    /// same endpoint and adapter hash.
    /// </summary>
    private string Endpoint => fixture?.Endpoint ?? proxy!.Endpoint;
    private string AdapterSha256 => fixture?.AdapterSha256 ?? proxy!.AdapterSha256;

    /// <summary>
    /// RunAsync calls this three times: with 0 before the input is read, with the real input length
    /// once it is known, and with 0 again after the response. The exposure is therefore checked
    /// again after the request rather than only before it.
    /// </summary>
    private void Assert(ExecutionClaim claim, int inputBytes)
    {
        if (fixture is not null) exposure.AssertHttp(handle, fixture, claim, inputBytes);
        else exposure.AssertLocalHttpProxy(handle, proxy!, claim, inputBytes);
    }

    /// <summary>
    /// Returns null when the attempt has been recorded as failed or left unknown. A 409 NodeFault,
    /// a NodeFault from the output checks after the request, and the caller's own cancellation
    /// reach the caller as exceptions.
    /// </summary>
    public async Task<HttpFixtureResult?> RunAsync(ExecutionClaim claim, CancellationToken cancellationToken = default)
    {
        byte[] requestBytes;
        NodeTransferSession transfer;
        try
        {
            Assert(claim, 0);
            // The input is read only after the first assertion passes, and its length is asserted
            // before any request bytes are built.
            var input = work.ReadExecutionInput(claim);
            Assert(claim, input.Length);
            requestBytes = RequestBytes(claim, input);
            // The body goes out under the task's transfer session; a paused owner limit stops the attempt before it starts.
            transfer = work.OpenTaskTransfer(claim.TaskId);
            // The process id is null because no local process is started. The identity string and
            // adapter hash record which endpoint configuration ran.
            work.RecordExecutionStarted(claim, null, DateTimeOffset.UtcNow,
                fixture is not null ? FixtureIdentity : ProxyIdentity, AdapterSha256);
        }
        catch (NodeFault fault) when (fault.Status is not 409)
        {
            // A 409 NodeFault from the setup steps passes through without any failure recorded
            // here. Every other NodeFault marks the attempt input_unsupported with the final flag
            // true and is rethrown.
            work.FailExecution(claim, "input_unsupported", true);
            throw;
        }
        HttpFixtureResponse response;
        byte[] content;
        try
        {
            // The body is NodeTransferHttpContent bound to the transfer session opened above, so
            // the upload runs under that task's transfer accounting.
            using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint) { Content = new NodeTransferHttpContent(requestBytes, transfer) };
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            // Each config supplies its own Authorization header value.
            request.Headers.Authorization = fixture?.Authorization() ?? proxy!.Authorization();
            // ResponseHeadersRead leaves the body unread so ReadBounded can apply its size limit
            // while copying, instead of HttpClient buffering the whole body first.
            using var answer = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (answer.StatusCode != HttpStatusCode.OK)
            {
                // The endpoint refused before doing the work, so nothing is left running.
                work.FailExecution(claim, "adapter_failed", true);
                // Nothing is stored for a non-200 answer, and its body is never read.
                return null;
            }
            // A body over the size limit makes ReadBounded throw IOException, which lands in the
            // transport branch below as worker_unknown rather than invalid_completion.
            var bytes = await ReadBounded(answer, cancellationToken);
            (response, content) = ParseResponse(claim, bytes);
        }
        catch (Exception error) when (error is HttpRequestException or IOException or TaskCanceledException)
        {
            // The request may have reached the endpoint; the outcome stays unknown for reconciliation.
            work.FailExecution(claim, error is TaskCanceledException && !cancellationToken.IsCancellationRequested
                ? "worker_timeout" : "worker_unknown", false);
            // After recording the outcome, the caller's own cancellation is rethrown. A client
            // timeout (recorded above as worker_timeout) or any other transport error returns
            // null.
            if (cancellationToken.IsCancellationRequested) throw;
            return null;
        }
        catch (Exception error) when (error is JsonException or FormatException or NodeFault)
        {
            // A malformed or mismatching completion, including base64 that is not valid or not
            // canonical, is recorded with the final flag true, unlike the transport failures
            // above.
            work.FailExecution(claim, "invalid_completion", true);
            return null;
        }
        // These checks run outside both try blocks. A NodeFault thrown here propagates to the
        // caller without FailExecution being called in this method.
        exposure.AssertOutput(handle, content.Length);
        var check = work.CheckExecutionArtifact(claim, content);
        Assert(claim, 0);
        // The only recipient asserted is the node id of the approved exposure handle.
        work.AssertExecutionRecipients(claim, [handle.NodeId]);
        // Collection stores the completion and content together with the artifact check computed
        // just above.
        var stored = work.CollectExecution(claim, response.Completion, content, check);
        return new HttpFixtureResult(stored, check);
    }

    /// <summary>
    /// Asks the fixture for the original attempt with the exact request digest. A finished
    /// original is collected; one the endpoint reports stopped or never saw ends as stopped; a
    /// running or unknown one stays in reconciliation.
    /// </summary>
    public async Task<FixedHttpReconcileResult> ReconcileAsync(ExecutionClaim claim, CancellationToken cancellationToken = default)
    {
        // Only the fixture configuration can be queried for an earlier attempt; a proxy adapter is
        // refused with 422 and sends nothing.
        if (fixture is null)
            throw new NodeFault(422, "http_reconciliation_unsupported", "该接头尚无原任务查询能力；保留未知，不重发。", false, "修正请求后再试。");
        // Any status other than reconciliation_required is returned unchanged, and no request is
        // made.
        var status = work.ReadHttpReconciliationStatus(claim, fixture.AdapterSha256);
        if (status.State != "reconciliation_required") return status;
        var input = work.ReadHttpReconciliationInput(claim, fixture.AdapterSha256);
        // RequestBytes is deterministic, so this is the lowercase hex SHA-256 of exactly the body
        // RunAsync posted for this claim and input.
        var digest = Hash(RequestBytes(claim, input));
        // A GET to the same endpoint with no body; the attempt is identified only by the four
        // headers below.
        using var request = new HttpRequestMessage(HttpMethod.Get, Endpoint);
        request.Headers.Authorization = fixture.Authorization();
        request.Headers.Add("PelnoRo-Task", claim.TaskId);
        request.Headers.Add("PelnoRo-Attempt", claim.AttemptId);
        request.Headers.Add("PelnoRo-Fence", claim.Fence.ToString(CultureInfo.InvariantCulture));
        request.Headers.Add("PelnoRo-Request-Digest", digest);
        using var answer = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // A 404 means the endpoint has no record of the attempt, so it is completed as stopped
        // with no response or content.
        if (answer.StatusCode == HttpStatusCode.NotFound)
            return work.CompleteKnownHttpAttempt(claim, fixture.AdapterSha256, null, null, true);
        // Any other non-200 status leaves the attempt in reconciliation unchanged.
        if (answer.StatusCode != HttpStatusCode.OK) return status;
        var bytes = await ReadBounded(answer, cancellationToken);
        using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 16 });
        var root = document.RootElement;
        // A missing property or a value of the wrong JSON kind makes GetProperty, GetString or
        // GetInt64 throw; that exception propagates from this method, as does the 409 for a
        // mismatch.
        if (root.GetProperty("task_id").GetString() != claim.TaskId || root.GetProperty("attempt_id").GetString() != claim.AttemptId
            || root.GetProperty("fencing_token").GetInt64() != claim.Fence || root.GetProperty("request_digest").GetString() != digest)
            throw new NodeFault(409, "http_reconciliation_mismatch", "原任务查询结果与本次尝试不一致；保留未知。", false, "修正请求后再试。");
        switch (root.GetProperty("state").GetString())
        {
            case "stopped":
                return work.CompleteKnownHttpAttempt(claim, fixture.AdapterSha256, null, null, true);
            case "completed":
                // The embedded payload is serialized back to bytes and run through the same
                // ParseResponse as a live answer, so the same claim, fence and canonical base64
                // rules apply.
                var (response, content) = ParseResponse(claim,
                    JsonSerializer.SerializeToUtf8Bytes(root.GetProperty("conversation_payload"), NodeJson.Options));
                return work.CompleteKnownHttpAttempt(claim, fixture.AdapterSha256, response, content, false);
            // A running, unknown or unrecognized state, or a missing state value, keeps the
            // attempt in reconciliation.
            default:
                return status;
        }
    }

    /// <summary>The same claim and input always give the same bytes, so the reference tool's request digest can be recomputed.</summary>
    private byte[] RequestBytes(ExecutionClaim claim, byte[] input)
    {
        // The fixture body carries the input's hash and base64 alongside the claim's parameters.
        // With fixed options and record shapes, equal inputs produce equal bytes and therefore
        // equal digests.
        if (fixture is not null)
            return JsonSerializer.SerializeToUtf8Bytes(new HttpFixtureRequest(claim.TaskId, claim.AttemptId, claim.Fence,
                Hash(input), Convert.ToBase64String(input), claim.Terms.Parameters), NodeJson.Options);
        // The proxy accepts only image delivery parameters, and only an input whose media type
        // ImageDeliveryServiceDefinition recognizes from its bytes.
        if (claim.Terms.Parameters is not ImageDeliveryParameters image)
            throw new NodeFault(422, "input_unsupported", "本机图片接头只接受图片交付参数。", false, "修正请求后再试。");
        var media = ImageDeliveryServiceDefinition.Media(input)
            ?? throw new NodeFault(422, "input_unsupported", "输入不是获准的图片格式。", false, "修正请求后再试。");
        return JsonSerializer.SerializeToUtf8Bytes(new LocalHttpProxyRequest(claim.TaskId, claim.AttemptId, claim.Fence,
            new LocalHttpProxyInput(claim.Terms.InputRef, media, input.Length, Hash(input), Convert.ToBase64String(input)), image),
            NodeJson.Options);
    }

    /// <summary>
    /// The completion must name this exact attempt and fence and report success for output.csv
    /// (or the proxy's declared output); canonical base64 only.
    /// </summary>
    private (HttpFixtureResponse Response, byte[] Content) ParseResponse(ExecutionClaim claim, byte[] bytes)
    {
        // A JSON null body or a missing ContentBase64 is turned into JsonException, so the caller
        // treats it as an invalid completion.
        var response = JsonSerializer.Deserialize<HttpFixtureResponse>(bytes, NodeJson.Options) ?? throw new JsonException();
        var completion = response.Completion;
        var content = Convert.FromBase64String(response.ContentBase64 ?? throw new JsonException());
        // Re-encoding the decoded bytes must reproduce the sent text exactly. For example, "Q Q=="
        // decodes to one byte, but that byte re-encodes as "QQ==", so the answer is refused.
        if (completion is null || completion.TaskId != claim.TaskId || completion.AttemptId != claim.AttemptId
            || completion.FencingToken != claim.Fence || completion.ExecutionStatus != "completed"
            || completion.SafeErrorCode is not null || completion.Meter is null
            || content.Length < 1 || Convert.ToBase64String(content) != response.ContentBase64)
            throw new JsonException();
        // For the proxy, the declared output must match the received content in size, SHA-256 and
        // sniffed media type.
        if (proxy is not null && (response.Output is not { } output || output.SizeBytes != content.Length
            || output.Sha256 != Hash(content) || ImageDeliveryServiceDefinition.Media(content) != output.MediaType))
            throw new JsonException();
        return (response, content);
    }

    /// <summary>
    /// The declared Content-Length is checked first, then the running total is checked before each
    /// 16 KiB chunk is kept. A body with no Content-Length still fails as soon as the copied bytes
    /// plus the next chunk exceed the limit.
    /// </summary>
    private static async Task<byte[]> ReadBounded(HttpResponseMessage answer, CancellationToken cancellationToken)
    {
        if (answer.Content.Headers.ContentLength > MaximumResponseBytes) throw new IOException("http_fixture_response_limit");
        await using var stream = await answer.Content.ReadAsStreamAsync(cancellationToken);
        using var copy = new MemoryStream();
        var buffer = new byte[16 * 1024];
        int read;
        while ((read = await stream.ReadAsync(buffer, cancellationToken)) > 0)
        {
            if (copy.Length + read > MaximumResponseBytes) throw new IOException("http_fixture_response_limit");
            copy.Write(buffer, 0, read);
        }
        return copy.ToArray();
    }

    /// <summary>
    /// Lowercase hex, 64 characters, used both for input hashes and for the reconciliation request
    /// digest.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>
    /// HttpClient built on a handler disposes that handler with itself, including a transport
    /// passed to a constructor.
    /// </summary>
    public void Dispose() => client.Dispose();
}
