/*
 * Answers GET requests under /directory by forwarding them to a fixed loopback directory service
 * and passing the reply on only after checking it. Map registers a catch-all route that reads the
 * current connection binding on each request. The first Forward overload takes the node id and
 * secret reader from the root. The core Forward then checks the route, the binding, the target and
 * the query length. It signs the outgoing request with an HMAC over a fresh nonce, and accepts the
 * bounded reply only if it echoes that nonce and carries a matching HMAC over status, content type
 * and body digest.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using CalbeNix.Shared;
using System.Net;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace CalbeNix.Node;

[SupportedOSPlatform("windows")]
public static class NodeDirectoryPreview
{
    /// <summary>
    /// Stripped from the incoming path to form the forwarded suffix, and appended to the binding
    /// base URL to form the signed read base.
    /// </summary>
    public const string Prefix = "/directory";

    public static bool RouteAllowed(string path, string method) => NodeRemoteRoutes.DirectoryAllowed(path, method);

    internal static void Map(WebApplication app, PrivateNodeRoot root, NodeConnectionStore connections)
        => app.MapGet(Prefix + "/{**path}", context => Forward(context, root, connections.CurrentBinding(), "http://127.0.0.1:18219"));

    internal static Task Forward(
        HttpContext context, PrivateNodeRoot root, EndpointBinding? binding, string localDirectory)
        => Forward(context, root.Identity.NodeId, root.ReadDirectoryPreviewSecret, binding, localDirectory);

    internal static async Task Forward(
        HttpContext context, string expectedNodeId, Func<byte[]> readSecret,
        EndpointBinding? binding, string localDirectory)
    {
        // The route check is always given "GET", so the request method has to be checked on its
        // own as well; otherwise a HEAD or POST to an allowed path would get through.
        if (!RouteAllowed(context.Request.Path, "GET") || context.Request.Method != "GET")
            throw new NodeFault(404, "directory_preview_route_denied", "预览目录只提供明确的公开只读页面和查询。", false, "修正请求后再试。");
        // The binding must be unexpired and belong to this node, and its URL must match its mode:
        // a quick tunnel URL, or a self relay endpoint whose parsed node id equals the expected
        // one.
        if (binding is null || binding.NodeId != expectedNodeId || binding.ExpiresAt <= DateTimeOffset.UtcNow
            || !((binding.Mode is "quick_tunnel" && NodeConnectionProof.IsQuickTunnelUrl(binding.BaseUrl))
                || (binding.Mode is "self_relay" && RelayAddress.ParseEndpoint(binding.BaseUrl, out _, out var relayNode, out _) && relayNode == expectedNodeId)))
            throw new NodeFault(409, "directory_preview_connection_unverified", "预览目录尚无本轮已核实的 HTTPS 地址。", false, "修正请求后再试。");
        if (!Uri.TryCreate(localDirectory, UriKind.Absolute, out var target) || target.Scheme != Uri.UriSchemeHttp
            || target.Host != IPAddress.Loopback.ToString() || target.AbsolutePath != "/" || target.Query != ""
            || target.Fragment != "" || target.UserInfo != "")
            throw new NodeFault(422, "directory_preview_target_denied", "只读桥只连接固定本机目录。", false, "修正请求后再试。");
        // QueryString.Value includes the leading "?", so that character counts toward the 2048
        // limit.
        if (context.Request.QueryString.Value?.Length > 2048)
            throw new NodeFault(413, "directory_preview_query_limit", "预览查询超过长度限制。", false, "修正请求后再试。");
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
        // HttpClient.Timeout is infinite, so this token alone bounds the whole exchange, body read
        // included, to 10 seconds or until the client disconnects.
        stop.CancelAfter(TimeSpan.FromSeconds(10));
        // Redirects are not followed, so a 3xx reaches the check below. MaxResponseHeadersLength
        // is counted in kilobytes.
        using var client = new HttpClient(new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false, UseCookies = false, MaxResponseHeadersLength = 16, ConnectTimeout = TimeSpan.FromSeconds(3) }) { Timeout = Timeout.InfiniteTimeSpan };
        var suffix = context.Request.Path.Value![Prefix.Length..];
        using var request = new HttpRequestMessage(HttpMethod.Get, localDirectory.TrimEnd('/') + suffix + context.Request.QueryString);
        // Only a single Accept-Language value of exactly "en" or "zh" is passed on; anything else
        // is dropped.
        if (context.Request.Headers.AcceptLanguage is { Count: 1 } acceptLanguage && acceptLanguage[0] is "en" or "zh")
            request.Headers.TryAddWithoutValidation("Accept-Language", acceptLanguage[0]!);
        var secret = readSecret();
        var readBase = binding.BaseUrl + Prefix;
        // 16 random bytes become 32 lowercase hex characters, which tie the reply's proof to this
        // one request.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        request.Headers.Add("X-PelnoRo-Preview-Nonce", nonce);
        // Signs nonce, public read base, method and local path with query, one per line; the local
        // service must rebuild the same text.
        request.Headers.Add("X-PelnoRo-Preview-Request", Proof("PelnoRo preview request v1\n" + nonce + "\n" + readBase + "\nGET\n" + request.RequestUri!.PathAndQuery));
        request.Headers.Add("X-PelnoRo-Preview-Base", readBase);
        try
        {
            // Reading headers first lets the body be streamed under the size cap instead of being
            // buffered whole.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stop.Token);
            var statusCode = (int)response.StatusCode;
            if (statusCode is >= 300 and < 400) throw new NodeFault(502, "directory_preview_redirect_denied", "本机目录返回了重定向，未转发到其他地址。", false, "修正请求后再试。");
            var maximum = PublicDirectoryRoutes.MaximumResponseBytes(suffix);
            // When Content-Length is absent, the comparison is false and only the loop cap
            // applies.
            if (response.Content.Headers.ContentLength > maximum) throw new NodeFault(413, "directory_preview_response_limit", "目录响应超过只读桥限制。", false, "修正请求后再试。");
            await using var stream = await response.Content.ReadAsStreamAsync(stop.Token);
            using var bytes = new MemoryStream();
            var buffer = new byte[8192];
            int count;
            while ((count = await stream.ReadAsync(buffer, stop.Token)) > 0)
            {
                // The check runs before each write, so the buffer never grows past the maximum.
                if (bytes.Length + count > maximum) throw new NodeFault(413, "directory_preview_response_limit", "目录响应超过只读桥限制。", false, "修正请求后再试。");
                bytes.Write(buffer, 0, count);
            }
            var body = bytes.ToArray();
            // The same content-type string goes into the proof and into the reply, so it must
            // match what the local service signed.
            var contentType = response.Content.Headers.ContentType?.ToString() ?? "application/octet-stream";
            var digest = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
            var expected = Proof("PelnoRo preview response v1\n" + nonce + "\n" + readBase + "\n" + statusCode + "\n" + contentType + "\n" + digest);
            // The nonce must be echoed exactly once, and the proof must be 64 hex characters, the
            // length of an HMAC-SHA256 in hex, compared in fixed time.
            if (!(response.Headers.TryGetValues("X-PelnoRo-Preview-Nonce", out var echoed) && echoed.SingleOrDefault() == nonce
                && response.Headers.TryGetValues("X-PelnoRo-Preview-Proof", out var proof)
                && proof.SingleOrDefault() is { Length: 64 } actual && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(actual), Encoding.ASCII.GetBytes(expected)))) throw new NodeFault(502, "directory_preview_response_unverified", "本机预览响应未通过原目录来源核对，不公开替代页面。", false, "修正请求后再试。");
            // Checked again because the binding can expire during an exchange of up to 10 seconds.
            if (binding.ExpiresAt <= DateTimeOffset.UtcNow)
                throw new NodeFault(409, "directory_preview_connection_unverified", "本轮目录连接已到期。", false, "修正请求后再试。");
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = contentType;
            // Only these headers are copied; multiple values are joined with commas.
            foreach (var name in new[] { "Content-Security-Policy", "X-Content-Type-Options", "Referrer-Policy", "X-Frame-Options", "Permissions-Policy", "Link", "X-Robots-Tag" })
                if (response.Headers.TryGetValues(name, out var values)) context.Response.Headers[name] = string.Join(", ", values);
            // These overwrite whatever the local service sent, including any copied X-Robots-Tag.
            context.Response.Headers.CacheControl = "no-store";
            context.Response.Headers["X-Robots-Tag"] = "noindex, nofollow";
            await context.Response.Body.WriteAsync(body, stop.Token);
        }
        finally
        {
            // Proof captures this array, so it is wiped only after the last proof is computed.
            CryptographicOperations.ZeroMemory(secret);
        }
        // HMAC-SHA256 keyed by the preview secret over the UTF-8 message, returned as lowercase
        // hex.
        string Proof(string message) => Convert.ToHexString(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(message))).ToLowerInvariant();
    }
}
