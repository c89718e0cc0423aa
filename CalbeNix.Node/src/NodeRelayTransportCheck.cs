/*
 * Makes one GET request to the health path of the checked origin and reports what it found as
 * RelayTransportFacts. The whole check has a 15-second limit, and it follows no redirects and uses
 * no proxy or cookies. The local `stage` value moves forward as each step starts, so any early
 * return or caught exception reports the last step reached. A 200 response body of at most 2048
 * bytes is parsed as JSON and counts as verified only when its version and four fixed fields
 * match. Every exit builds its result through Result.
 */
using System.Net;
using System.Text.Json;

namespace CalbeNix.Node;

/// <summary>
/// Bounded user-initiated reachability proof for the directory layer only; it
/// never enables service traffic, a listener, a session, or automatic reconnect.
/// </summary>
public static class NodeRelayTransportCheck {
    public const string Origin = "https://pelnoro.example";
    /// <summary>
    /// The site checked; PELNORO_NODE_RELAY_CHECK_ORIGIN replaces the real origin only to point
    /// the check at a local stand-in.
    /// </summary>
    private static string CheckOrigin =>
        Environment.GetEnvironmentVariable("PELNORO_NODE_RELAY_CHECK_ORIGIN") is { Length: > 0 } configured ? configured : Origin;
    public static async Task<RelayTransportFacts> CheckAsync(
        CancellationToken cancellationToken = default)
    {
        bool received = false;
        int? status = null;
        // Starting at "https_connect" means any failure before response headers arrive is reported
        // as a connection-stage failure.
        string stage = "https_connect";
        JsonElement root = default;
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source also cancels when the caller's token does, and one 15-second timer
        // covers connecting, headers and the body read.
        limit.CancelAfter(TimeSpan.FromSeconds(15));
        try {
            using var handler = new HttpClientHandler {
                AllowAutoRedirect = false, UseProxy = false, UseCookies = false
            };
            // With an infinite client timeout, the linked `limit` token is the only time bound.
            using var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            using var response = await client.GetAsync(CheckOrigin + "/health",
                HttpCompletionOption.ResponseHeadersRead, limit.Token);
            received = true;
            status = (int)response.StatusCode;
            stage = "existing_health_response";
            // The Content-Length comparison is false when the header is absent, so bodies of
            // unknown length pass here and are bounded by the read loop instead.
            if (response.StatusCode != HttpStatusCode.OK ||
                response.Content.Headers.ContentLength > 2048)
                return Result(received, status, [], stage, false, null);
            await using var stream = await response.Content.ReadAsStreamAsync(limit.Token);
            using var buffer = new MemoryStream();
            var bytes = new byte[512];
            int read;
            while ((read = await stream.ReadAsync(bytes, limit.Token)) != 0) {
                // For example, four full 512-byte reads fill exactly 2048 bytes, and one more byte
                // makes 2049, which ends the check.
                if (buffer.Length + read > 2048) {
                    stage = "health_body_limit";
                    return Result(received, status, [], stage, false, null);
                }
                buffer.Write(bytes.AsSpan(0, read));
            }
            stage = "verify_existing_health";
            using var document = JsonDocument.Parse(buffer.ToArray(), new JsonDocumentOptions {
                MaxDepth = 8
            });
            root = document.RootElement;
            var version = root.TryGetProperty("version", out var v) &&
                v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            // A version such as "1.2.3" is kept, while "v1", an empty value or a 25-character
            // value is cleared to null, which later makes `valid` false.
            if (version is null || version.Length is < 1 or > 24 ||
                !version.All(c => char.IsAsciiDigit(c) || c == '.')) version = null;
            bool valid = version is not null && TextEquals("status", "ok") &&
                TextEquals("scope", "directory_only") && FalseField("payments") &&
                FalseField("node_execution");
            stage = valid ? "strict_https_existing_site_verified" : "unexpected_health_response";
            return Result(received, status, [], stage, valid, version);
        } catch (HttpRequestException exception)
            when (exception.HttpRequestError is HttpRequestError.SecureConnectionError) {
            stage = "tls_handshake";
            return Result(received, status, ConnectionFailureDiagnostics.Capture(exception),
                stage, false, null);
        } catch (Exception exception) {
            return Result(received, status, ConnectionFailureDiagnostics.Capture(exception),
                stage, false, null);
        }
        // These helpers read the captured `root`, which is assigned before validation and points
        // into a document that exists only inside the try block.
        bool TextEquals(string name, string expected) =>
            root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String &&
            value.GetString() == expected;
        bool FalseField(string name) =>
            root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.False;
    }

    /// <summary>
    /// Stamps the current UTC time and reads CheckOrigin again for each result.
    /// </summary>
    private static RelayTransportFacts Result(bool received, int? status,
        ConnectionExceptionCause[] causes, string stage,
        bool valid, string? version) =>
        new(CheckOrigin, "/health", DateTimeOffset.UtcNow, received, status, valid, version, stage,
            causes);
}
