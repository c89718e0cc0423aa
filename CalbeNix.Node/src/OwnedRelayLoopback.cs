/*
 * Builds HttpClients that send requests aimed at one fixed HTTPS relay origin to a plain HTTP
 * listener on 127.0.0.1. Create turns this on only when the settings file exists, the node root
 * sits exactly two levels below a fixed test directory with no reparse point on its path, and the
 * small JSON settings name this node and an allowed port; otherwise it returns null or throws.
 * CreateBrowser skips those checks and adds a cookie container. Both use Hop, which checks each
 * logical URI, rewrites it to the loopback port and hands the caller's request back on the
 * response.
 */
using Microsoft.Extensions.Primitives;
using System.Net;
using System.Text.Json;
using System.Runtime.Versioning;

namespace CalbeNix.Node;

/// <summary>
/// Owned instrumentation only. Fixed settings select that root's internal relay
/// host. The original fixed origin/path is preserved; the handler does not parse
/// the bearer, follow redirects, or store cookies.
/// </summary>
[SupportedOSPlatform("windows")]
public static class OwnedRelayLoopback
{
    public const string FileName = "r5-owned-relay.json";

    public static HttpClient? Create(PrivateNodeRoot root)
    {
        var fixedPath = root.PathOf(FileName);
        // With no settings file the caller gets null and runs without the relay.
        if (!File.Exists(fixedPath)) return null;
        var parent = Path.GetDirectoryName(root.PathOf("identity.json"))!;
        var allowed = Path.GetFullPath(
            "D:\\Projects\\CalbeNixYellowPages\\.local\\r5\\tests");
        // Example: a root at the allowed directory plus connector-a\data gives the segments
        // connector-a and data and passes; a deeper path or one outside it yields other segments,
        // such as "..", and throws 403.
        var parts = Path.GetRelativePath(allowed, parent)
            .Split(Path.DirectorySeparatorChar);
        if (parts.Length != 2 ||
            !parts[0].StartsWith("connector-", StringComparison.Ordinal) ||
            parts[1] != "data")
        {
            throw new NodeFault(403, "owned_relay_root_required",
                "本机测试运输只适用于项目新建测试根，实际安装不接受此设置。");
        }
        // Walks every ancestor up to the drive root; a reparse point anywhere throws.
        for (var current = new DirectoryInfo(parent);
            current is not null;
            current = current.Parent)
        {
            if ((current.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Owned relay root contains a reparse point.");
        }
        using var stream = new FileStream(fixedPath, FileMode.Open,
            FileAccess.Read, FileShare.Read);
        ExecutionArtifactCollector.ValidatePinnedLocalFile(stream, fixedPath);
        // Only 1 to 512 bytes are accepted, so the int cast below cannot overflow.
        if (stream.Length is < 1 or > 512)
            throw new IOException("Owned relay settings size.");
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        var settings = JsonSerializer.Deserialize<Settings>(bytes, NodeJson.Options)
            ?? throw new IOException("Owned relay settings.");
        // The node id must match this root, and the port must be 1024 to 65535 and be neither the
        // business port nor 18171.
        if (settings.NodeId != root.Identity.NodeId ||
            settings.RelayPort is < 1024 or > 65535 ||
            settings.RelayPort is NodeApi.BusinessPort or 18171)
        {
            throw new IOException("Owned relay settings do not match this root.");
        }
        var hop = new Hop(settings.RelayPort);
        // HttpClient's own timeout is disabled, leaving only the caller's cancellation token and
        // the 5 second connect timeout.
        return new HttpClient(hop, disposeHandler: true)
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
    }

    /// <summary>
    /// Owned browser instrumentation for targeted R8 testing. Only the
    /// original fixed public origin is accepted, cookies are confined to that
    /// origin, and redirects are left to the browser.
    /// </summary>
    public static HttpClient CreateBrowser(int port, CookieContainer cookies)
    {
        // Only the port range is checked; no root or settings checks apply here.
        if (port is < 1024 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(port));
        return new HttpClient(new Hop(port, cookies), disposeHandler: true)
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
    }

    private sealed record Settings(string NodeId, int RelayPort);

    private sealed class Hop(int port, CookieContainer? cookies = null)
        : HttpMessageHandler
    {
        /// <summary>
        /// No proxy, cookies or redirects: 3xx responses reach the caller as they are, and cookies
        /// are handled by Hop itself against the logical URI.
        /// </summary>
        private readonly HttpMessageInvoker wire = new(new SocketsHttpHandler
        {
            UseProxy = false,
            UseCookies = false,
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(5)
        });

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken ct)
        {
            var logical = request.RequestUri
                ?? throw new IOException("Missing logical relay URI.");
            // Scheme, host, port 443, empty user info and fragment, and one of two path prefixes
            // must all match, or the request fails before any connection.
            if (logical.Scheme != "https" || logical.Host != "pelnoro.example" ||
                logical.Port != 443 || logical.UserInfo.Length != 0 ||
                logical.Fragment.Length != 0 ||
                (!logical.AbsolutePath.StartsWith("/_pelnoro/relay/",
                    StringComparison.Ordinal) &&
                 !logical.AbsolutePath.StartsWith("/_pelnoro_relay/v1/",
                    StringComparison.Ordinal)))
            {
                throw new IOException(
                    "Owned transport accepts only the original fixed relay origin and paths.");
            }
            using var sent = new HttpRequestMessage(request.Method,
                "http://127.0.0.1:" + port + logical.PathAndQuery);
            foreach (var header in request.Headers)
                sent.Headers.TryAddWithoutValidation(header.Key, header.Value);
            // The listener sees the logical host rather than the loopback address.
            sent.Headers.Host = "pelnoro.example";
            if (cookies is not null)
            {
                // Cookies are looked up for the logical URI, not the loopback one.
                var cookie = cookies.GetCookieHeader(logical);
                if (cookie.Length > 0) sent.Headers.Add("Cookie", cookie);
            }
            if (request.Content is not null)
            {
                // The whole body is buffered in memory before forwarding.
                var body = await request.Content.ReadAsByteArrayAsync(ct);
                sent.Content = new ByteArrayContent(body);
                // ByteArrayContent registers default content headers; the
                // original request's content headers are copied explicitly.
                foreach (var header in request.Content.Headers)
                    sent.Content.Headers.TryAddWithoutValidation(
                        header.Key, header.Value);
            }
            var response = await wire.SendAsync(sent, ct);
            if (cookies is not null &&
                response.Headers.TryGetValues("Set-Cookie", out var values))
            {
                // Each Set-Cookie value is stored against the logical URI, so later requests to
                // that origin send it back.
                foreach (var value in values) cookies.SetCookies(logical, value);
            }
            // The response points at the caller's request, since the loopback request is disposed
            // when this method returns.
            response.RequestMessage = request;
            return response;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) wire.Dispose();
            base.Dispose(disposing);
        }
    }
}
