/*
 * Sends one HTTP request through a SocketsHttpHandler whose connect callback resolves the host,
 * refuses the whole result if any address is not public, and keeps a stream only when its peer
 * matches the dialed, resolved address. The response body is read through a counting stream capped
 * at wireLimit, while a copy loop gathers at most decodedLimit plus one byte to spot oversize.
 * Dispatch and observer-failure counters are shared across calls through Interlocked. A handler
 * factory, when given, wraps the handler, marks the transport offline and fixes the reported
 * connected address.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace DaldeLio;

public sealed record ProgrammaticConnectedStream(Stream Stream, IPAddress Peer);
public sealed class ProgrammaticStreamException(string code, long observed, bool known, Exception inner) : IOException(code, inner) { public string Code { get; } = code; public long ObservedBytes { get; } = observed; public bool OutcomeKnown { get; } = known; }
public sealed class ProgrammaticHttpTransport : IProgrammaticBoundedTransport, IProgrammaticTransport
{
    private readonly Func<string, CancellationToken, Task<IPAddress[]>> resolver;
    private readonly Func<IPAddress, int, CancellationToken, ValueTask<ProgrammaticConnectedStream>> connector;
    private readonly Func<SocketsHttpHandler, Func<string, int, CancellationToken, ValueTask<Stream>>, HttpMessageHandler>? factory;
    /// <summary>
    /// Incremented with Interlocked and read with Volatile.Read, so concurrent sends don't lose
    /// counts.
    /// </summary>
    private int externalDispatches, documentDispatches, protocolDispatches, activityObserverFailures;
    public int ExternalDispatchAttempts => Volatile.Read(ref externalDispatches);
    public int DocumentExternalDispatchAttempts => Volatile.Read(ref documentDispatches);
    public int ProtocolExternalDispatchAttempts => Volatile.Read(ref protocolDispatches);
    public bool IsOffline => factory is not null;
    public int ActivityObserverFailures => Volatile.Read(ref activityObserverFailures);
    /// <summary>
    /// Exceptions from the observer are swallowed and counted, so a faulty observer can't fail the
    /// request.
    /// </summary>
    private void ObserveActivity(Action<string, long, long>? observer, long start, long end)
    {
        if (observer is null) return;
        try { observer("request_to_response_headers_wall", start, end); }
        catch (Exception) { Interlocked.Increment(ref activityObserverFailures); }
    }
    /// <summary>
    /// Uses system DNS and real TCP sockets with no factory, so IsOffline is false.
    /// </summary>
    public ProgrammaticHttpTransport() : this(async (h, t) => await Dns.GetHostAddressesAsync(h, t), Connect, null) { }
    internal ProgrammaticHttpTransport(
        Func<string, CancellationToken, Task<IPAddress[]>> resolver,
        Func<IPAddress, int, CancellationToken, ValueTask<ProgrammaticConnectedStream>> connector,
        Func<SocketsHttpHandler, Func<string, int, CancellationToken, ValueTask<Stream>>, HttpMessageHandler>? factory) { this.resolver = resolver; this.connector = connector; this.factory = factory; }
    /// <summary>
    /// The socket is disposed on any failure, including cancellation or a missing remote endpoint,
    /// before rethrowing; on success the NetworkStream owns it.
    /// </summary>
    private static async ValueTask<ProgrammaticConnectedStream> Connect(IPAddress ip, int port, CancellationToken token)
    {
        Socket socket = new(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        try { await socket.ConnectAsync(ip, port, token); var peer = (socket.RemoteEndPoint as IPEndPoint)?.Address ?? throw new IOException("Missing connected peer"); return new(new NetworkStream(socket, true), peer); }
        catch { socket.Dispose(); throw; }
    }
    /// <summary>
    /// The unbounded path always throws, so callers must go through SendBoundedAsync with limits.
    /// </summary>
    public Task<ProgrammaticResponse> SendAsync(ProgrammaticRequest request, CancellationToken token) => throw new ProgrammaticPolicyException("reservation_required");
    public Task<ProgrammaticResponse> SendBoundedAsync(ProgrammaticRequest request, int wireLimit, int decodedLimit, Action<long>? onObserved, CancellationToken token) => SendBoundedAsync(request, wireLimit, decodedLimit, onObserved, token, null);
    public async Task<ProgrammaticResponse> SendBoundedAsync(ProgrammaticRequest request, int wireLimit, int decodedLimit, Action<long>? onObserved, CancellationToken token, Action<string, long, long>? activityObserver)
    {
        // Counters rise before the cancellation check, so a call cancelled up front still counts
        // as an attempt.
        Interlocked.Increment(ref externalDispatches); if (request.Purpose == ProgrammaticRequestPurpose.DocumentGet) Interlocked.Increment(ref documentDispatches); ProgrammaticManifestStore.ExternalPurposeAttemptForTest?.Invoke(request.Purpose); token.ThrowIfCancellationRequested();
        HttpRequestMessage message = new(HttpMethod.Parse(request.Method), request.Url);
        foreach (var header in request.Headers ?? new Dictionary<string, string>())
        {
            // Rejects a NUL in the name, CR or LF in the value, name characters outside '!'..'~',
            // or any header the request collection refuses.
            if (header.Key.Contains('\0') || header.Value.Any(c => c is '\n' or '\r') ||
                header.Key.Any(c => c < '!' || c > '~') ||
                !message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                throw new ProgrammaticPolicyException("malformed_header");
        }
        if (request.Body is not null) message.Content = new ByteArrayContent(request.Body);
        IPAddress[]? proof = null; IPAddress? connected = null;
        async ValueTask<Stream> AssignedAsync(string host, int port, CancellationToken ct)
        {
            // An empty answer or a single non-public address fails the whole lookup rather than
            // being filtered out.
            IPAddress[] addresses = await resolver(host, ct).WaitAsync(ct); if (addresses.Length == 0 || addresses.Any(a => !PublicSourceReader.IsPublicAddress(a))) throw new ProgrammaticPolicyException("source_private_address"); proof = addresses;
            Exception? lastFailure = null;
            foreach (IPAddress ip in addresses)
            {
                // The peer must be public, equal to the dialed address and among the resolved
                // ones; otherwise the stream is disposed and the policy exception escapes, since
                // only SocketException moves on to the next address.
                try { var result = await connector(ip, port, ct).AsTask().WaitAsync(ct); if (!PublicSourceReader.IsPublicAddress(result.Peer) || !ip.Equals(result.Peer) || !addresses.Contains(result.Peer)) { result.Stream.Dispose(); throw new ProgrammaticPolicyException("source_dns_binding"); } connected = result.Peer; return result.Stream; }
                catch (SocketException failure) { lastFailure = failure; }
            }
            throw new HttpRequestException("Public connection failed", lastFailure);
        }
        // No decompression keeps counts in wire bytes; no redirects keeps each hop its own
        // dispatch.
        SocketsHttpHandler handler = new() { AutomaticDecompression = DecompressionMethods.None, AllowAutoRedirect = false, ConnectCallback = (context, ct) => AssignedAsync(context.DnsEndPoint.Host, context.DnsEndPoint.Port, ct) };
        using HttpClient client = new(factory?.Invoke(handler, AssignedAsync) ?? handler);
        // With a factory the connected address is fixed (loopback for loopback URLs), overwriting
        // anything the callback set.
        if (factory is not null) connected = new Uri(request.Url).IsLoopback ? IPAddress.Loopback : IPAddress.Parse("198.51.100.10");
        async Task<HttpResponseMessage> SendHttpAsync()
        {
        long headerStarted = Stopwatch.GetTimestamp();
        // ResponseHeadersRead leaves the body unread so it can be pulled through the counting
        // stream; timing is reported in finally, even when the send throws.
        try { return await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token).WaitAsync(token); }
        finally { ObserveActivity(activityObserver, headerStarted, Stopwatch.GetTimestamp()); }
        }
        using HttpResponseMessage raw = await SendHttpAsync();
        var status = (int)raw.StatusCode;
        // EnsureSuccessStatusCode throws for 401, 403 and 407; a Retry-After header only throws
        // when the status is also not 2xx.
        if (status is 401 or 403 or 407 || raw.Headers.RetryAfter is not null) raw.EnsureSuccessStatusCode();
        var headers = Headers(raw);
        if (headers.Keys.Any(k => k.Any(c => c < '!' || c > '~')) || headers.Values.Any(v => v.Any(c => c == '\n' || c == '\r'))) throw new ProgrammaticPolicyException("malformed_header");
        // Records the latest cumulative total and forwards it to the caller's callback.
        long observed = 0; Action<long> count = n => { observed = n; onObserved?.Invoke(n); };
        using Counted wire = new(await raw.Content.ReadAsStreamAsync(token).WaitAsync(token), wireLimit, count);
        // A non-identity encoding or a Content-Range header still lets bytes be collected, but
        // BodyComplete ends up false.
        bool compressed = raw.Content.Headers.ContentEncoding.Any(v => !v.Equals("identity", StringComparison.OrdinalIgnoreCase)) || headers.ContainsKey("content-range");
        // A declared length over the cap skips collection entirely; with decodedLimit 1000 and
        // Content-Length 5000 the body stays empty.
        bool oversized = !compressed && raw.Content.Headers.ContentLength is long declared && declared > decodedLimit;
        Stream decoded = new NonOwning(wire); using MemoryStream collected = new();
        byte[] buffer = new byte[65536];
        while (!oversized)
        {
            // Reading at most one byte past decodedLimit minus collected lets one extra zero or short
            // read show the end; with a 100 byte cap and 100 collected, limit is 1.
            int limit = (int)Math.Min(buffer.Length, decodedLimit + 1L - collected.Length);
            // Also ends at the wire cap, since the counting stream returns 0 there.
            int amount = await decoded.ReadAsync(buffer.AsMemory(0, limit), token).AsTask().WaitAsync(token); if (amount == 0) break;
            collected.Write(buffer, 0, amount); oversized = collected.Length > decodedLimit;
        }
        // For compressed or oversized bodies, keeps reading up to the wire cap so the observed
        // count covers what was read.
        long final = observed; if (compressed || oversized) while (observed <= wireLimit) { int drained = await wire.ReadAsync(buffer, token).AsTask().WaitAsync(token); if (drained == 0) break; final += drained; count(final); if (observed > wireLimit) break; }
        // For plain, in-limit bodies, reads on until the inner stream ends; with wireLimit 100 and
        // a 150 byte body the cap stops reads at 100 without NaturalEnd, so drainNatural becomes
        // false.
        bool drainNatural = !compressed && !oversized; if (observed <= wireLimit) { while (drainNatural && !wire.NaturalEnd) { int drained = await wire.ReadAsync(buffer, token).AsTask().WaitAsync(token); if (drained == 0) break; final += drained; count(final); } if (drainNatural) drainNatural = wire.NaturalEnd; }
        // Complete only when plain, within both caps and ended naturally.
        return new(status, collected.ToArray(), headers.GetValueOrDefault("Content-Type") ?? "application/octet-stream", headers) { ResolutionProof = proof?.Select(a => a.ToString()).ToArray() ?? [], ConnectedAddress = connected?.ToString() ?? "", ObservedResponseBytes = observed, BodyComplete = !compressed && observed <= wireLimit && collected.Length <= decodedLimit && drainNatural };
    }
    /// <summary>
    /// Content headers overwrite same-named response headers; repeated values are comma-joined, and
    /// lookups ignore case.
    /// </summary>
    private static Dictionary<string, string> Headers(HttpResponseMessage response)
    {
        Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
        foreach (var header in response.Headers) values[header.Key] = string.Join(",", header.Value);
        foreach (var header in response.Content.Headers) values[header.Key] = string.Join(",", header.Value);
        return values;
    }
    /// <summary>
    /// Trims each read to the bytes left under the limit and, once there, returns 0 without
    /// touching the inner stream, so NaturalEnd stays false and a cap is told apart from a real
    /// end.
    /// </summary>
    private sealed class Counted(Stream inner, int limit, Action<long> observed) : Stream
    {
        private long total;
        public bool NaturalEnd { get; private set; }
        public override bool CanRead => true; public override bool CanSeek => false; public override bool CanWrite => false; public override long Length => throw new NotSupportedException(); public override long Position { get => total; set => throw new NotSupportedException(); }
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token = default) { if (total >= limit) return 0; int amount = await inner.ReadAsync(buffer[..(int)Math.Min(buffer.Length, limit - total)], token).AsTask().WaitAsync(token); if (amount == 0) NaturalEnd = true; total += amount; observed(total); return amount; }
        /// <summary>
        /// The sync path blocks on the async one, so both count alike.
        /// </summary>
        public override int Read(byte[] b, int o, int c) => ReadAsync(b.AsMemory(o, c)).AsTask().GetAwaiter().GetResult();
        public override void Flush() { } public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException(); public override void SetLength(long n) => throw new NotSupportedException(); public override void Write(byte[] b, int o, int c) => throw new NotSupportedException();
    }
    /// <summary>
    /// Forwards reads without overriding Dispose, leaving the inner stream to its own owner.
    /// </summary>
    private sealed class NonOwning(Stream inner) : Stream
    {
        public override bool CanRead => true; public override bool CanSeek => false; public override bool CanWrite => false; public override long Length => throw new NotSupportedException(); public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token = default) => inner.ReadAsync(buffer, token);
        public override int Read(byte[] b, int o, int c) => inner.Read(b, o, c);
        public override void Flush() { } public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException(); public override void SetLength(long n) => throw new NotSupportedException(); public override void Write(byte[] b, int o, int c) => throw new NotSupportedException();
    }
}
