/*
 * Binds an HttpClient and a WebSocket factory to one local site origin, optionally pinning a root
 * certificate read from a file. SendAsync rejects other authorities and redirects, caps bodies at
 * 4 MiB, and returns the status with a parsed JSON root, or a default value when the body isn't
 * strict UTF-8 JSON.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
namespace CalbeNix.Node;

[SupportedOSPlatform("windows")]
internal sealed class LocalSiteTransport : IDisposable
{
    /// <summary>
    /// Throws on invalid bytes so that malformed UTF-8 raises DecoderFallbackException, which
    /// SendAsync catches.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private readonly HttpClient http;
    private readonly byte[]? pinnedRoot;
    internal Uri Origin { get; }

    internal LocalSiteTransport(Uri origin, string? fixtureCertificate)
    {
        Origin = origin;
        // With redirects off, a 3xx reaches SendAsync, which rejects it; cookies and proxy are off
        // so each request goes straight to the origin.
        var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false };
        if (fixtureCertificate is not null) {
            // A fixture certificate is accepted only for host localhost and a fully qualified
            // path; otherwise 422.
            if (origin.Host != "localhost" || !Path.IsPathFullyQualified(fixtureCertificate)) throw LocalBridgeDaemon.Fault(422, "local_test_certificate_scope_invalid");
            using var root = X509CertificateLoader.LoadCertificateFromFile(fixtureCertificate);
            // Only the raw bytes are kept, so the loaded certificate can be disposed while both
            // validation callbacks still use them.
            pinnedRoot = root.RawData;
            handler.ServerCertificateCustomValidationCallback = (_, certificate, _, errors) => H1ConnectorClient.ValidateIsolatedCertificate(certificate, errors, pinnedRoot);
        }
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
    }

    internal ClientWebSocket Socket(string token)
    {
        var ws = new ClientWebSocket();
        ws.Options.CollectHttpResponseDetails = true;
        ws.Options.SetRequestHeader("Authorization", "Bearer " + token);
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(24);
        if (pinnedRoot is not null) ws.Options.RemoteCertificateValidationCallback = (_, certificate, _, errors) => H1ConnectorClient.ValidateIsolatedCertificate(certificate, errors, pinnedRoot);
        return ws;
    }

    internal async Task<Reply> SendAsync(HttpRequestMessage request, CancellationToken stop)
    {
        if (request.RequestUri?.GetLeftPart(UriPartial.Authority) != Origin.GetLeftPart(UriPartial.Authority)) throw LocalBridgeDaemon.Fault(403, "local_site_origin_mismatch");
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(stop);
        // This deadline also bounds the body read loop below, not only the send.
        cts.CancelAfter(TimeSpan.FromSeconds(20));
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
        var status = (int)response.StatusCode;
        if (status is >= 300 and < 400) throw LocalBridgeDaemon.Fault(502, "local_site_redirect_rejected");
        var length = response.Content.Headers.ContentLength;
        // The declared length is only an early check; the loop re-checks the bytes actually read,
        // since the header may be absent.
        if (length > 4L * 1024 * 1024) throw LocalBridgeDaemon.Fault(502, "local_site_response_limit");
        await using var stream = await response.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
        using var body = new MemoryStream();
        var buffer = new byte[8192]; int n;
        while ((n = await stream.ReadAsync(buffer, cts.Token).ConfigureAwait(false)) > 0) {
            if (body.Length + n > 4L * 1024 * 1024) throw LocalBridgeDaemon.Fault(502, "local_site_response_limit");
            body.Write(buffer, 0, n);
        }
        try {
            var bytes = body.ToArray();
            // Run only to validate the UTF-8; the count is discarded.
            Utf8.GetCharCount(bytes);
            using var doc = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 24, AllowDuplicateProperties = false });
            // Cloned because the root element would be unusable once the document is disposed.
            return new((int)response.StatusCode, doc.RootElement.Clone());
        } catch (Exception ex) when (ex is JsonException or DecoderFallbackException)
        { return new((int)response.StatusCode, default); }
    }

    public void Dispose() => http.Dispose();
    /// <summary>
    /// Value is the default JsonElement when the body failed UTF-8 or JSON parsing.
    /// </summary>
    internal sealed record Reply(int Status, JsonElement Value);
}
