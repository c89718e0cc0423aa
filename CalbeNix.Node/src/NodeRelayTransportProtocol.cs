// 固定运输协议：URL、路由、标头、响应体和控制响应上限均由节点源码定死。
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using CalbeNix.Shared;

namespace CalbeNix.Node;

/// <summary>
/// Checks traffic relayed between a local proxy and a node against a fixed transport protocol
/// covering routes, headers, cookies, body encoding and digest, expiry and identity.
/// FilterRequestHeaders can clean raw request headers first, because Headers, which ValidateRequest
/// calls, rejects duplicate header names and any cookie pair whose name is not allowed.
/// ValidateRequest returns the decoded request body. ValidateResponse checks a node's reply against
/// the request it answers, tying identity, redirects and cookie paths to that node and generation.
/// Each failed check throws a NodeFault with status 422, carrying either a specific request reason
/// or a generic envelope reason.
/// </summary>
public static class NodeRelayTransportProtocol
{
    /// <summary>
    /// Default origin for every method that takes an origin parameter;
    /// RelayOwnerConnectionReview.OperatorOrigin also falls back to it.
    /// </summary>
    public const string Origin = "https://pelnoro.example";
    public const string ControlPrefix = "/_pelnoro_relay/v1";
    /// <summary>
    /// Byte limits on decoded bodies: the first applies in ValidateRequest, the second in
    /// ValidateResponse, and the last to JSON passed to Read.
    /// </summary>
    public const int RequestBodyLimit = 1_440_000, ResponseBodyLimit = 2_097_152, ControlBodyLimit = 3_000_000;

    public static string PublicBase(string nodeId, string generation, string origin = Origin) => RelayAddress.Base(origin, nodeId, generation);
    /// <summary>
    /// Same claims as the base handshake, copied with Purpose replaced by the transport-specific
    /// value; EchoClaims below does the same for the echo step.
    /// </summary>
    public static RelayHandshakeClaims OpenClaims(RelayChallenge c, string origin = Origin) => RelayHandshakeProtocol.OpenClaims(c, origin) with { Purpose = "relay-transport-open" };
    public static RelayHandshakeClaims EchoClaims(RelayChallenge c, RelayOpenReply s, RelayPing p, string origin = Origin) => RelayHandshakeProtocol.EchoClaims(c, s, p, origin) with { Purpose = "relay-transport-echo" };

    /// <summary>判定当前远程中继允许访问的方法和路径。
    /// 查询串只限 GET 的目录路由与接单确认路由，路径和查询串长度受固定上限约束。</summary>
    public static bool RouteAllowed(string method, string pathAndQuery)
    {
        // Limits apply to path and query together; control characters, backslashes and fragments
        // reject the route before it is split.
        if (pathAndQuery == null || pathAndQuery.Length > 2300 || pathAndQuery.Any(c => char.IsControl(c) || c == '\\' || c == '#')) return false;
        // Splits only at the first '?', so later '?' stay in the query; any '%' in the path is
        // refused, so percent-encoded path segments never reach the route table.
        var p = pathAndQuery.Split('?', 2); if (p[0].Contains('%') || !NodeRemoteRoutes.Allowed(p[0], method)) return false;
        if (p.Length == 1) return true;
        // The query alone gets a tighter 2048-character cap inside the 2300 overall limit.
        if (p[1].Length > 2048) return false;
        // A query is allowed only for GET, either on a directory route or as the exact query
        // operation=accept_quote on a path under /node/v1/requests/, e.g.
        // /node/v1/requests/x?operation=accept_quote.
        return method == "GET" && (NodeRemoteRoutes.DirectoryAllowed(p[0], method) || p[0].StartsWith("/node/v1/requests/", StringComparison.Ordinal) && p[1] == "operation=accept_quote");
    }

    /// <summary>只保留固定请求语境所需的标头，代理、连接等其他标头一律剥除。</summary>
    public static bool RequestHeaderAllowed(string name) { var n = name.ToLowerInvariant(); return n is "content-type" or "cookie" or "origin" or "sec-fetch-site" or "authorization" or "idempotency-key"; }
    /// <summary>只回传页面、跳转和专用 Cookie 所需的响应标头。
    /// Cookie 的名称和路径还会被独立检查，路径必须仍位于同一用户操作范围内。</summary>
    public static bool ResponseHeaderAllowed(string name) { var n = name.ToLowerInvariant(); return n is "content-type" or "x-robots-tag" or "content-disposition" or "location" or "set-cookie" or "content-security-policy" or "x-content-type-options" or "referrer-policy" or "x-frame-options" or "permissions-policy" or "link" or "refresh" or "retry-after" or "cache-control"; }

    /// <summary>过滤请求中不被允许的标头，只保留专用 Cookie，并把多个 Cookie 标头合并为一个。
    /// 超出数量、长度或带控制字符的标头被拒绝。</summary>
    public static RelayHeader[] FilterRequestHeaders(IEnumerable<RelayHeader> headers)
    {
        Require(headers != null, "relay_request_header_shape_invalid"); var source = headers.ToArray(); Require(source.All(h => h != null && h.Name != null && h.Value != null), "relay_request_header_shape_invalid");
        // Each cookie header keeps only name=value pairs with an allowed name, e.g. "a=1;
        // <allowed>=x" becomes "<allowed>=x"; a cookie header left empty is dropped, and other
        // allowed headers pass unchanged.
        var filtered = source.Where(h => RequestHeaderAllowed(h.Name)).Select(h => h.Name.Equals("cookie", StringComparison.OrdinalIgnoreCase) ? h with { Value = string.Join("; ", h.Value.Split(';', StringSplitOptions.TrimEntries).Where(p => p.Contains('=') && CookieName(p.Split('=', 2)[0]))) } : h).Where(h => !h.Name.Equals("cookie", StringComparison.OrdinalIgnoreCase) || h.Value.Length > 0).ToArray();
        HeaderBounds(filtered, false);
        var cookies = filtered.Where(h => h.Name.Equals("cookie", StringComparison.OrdinalIgnoreCase)).ToArray();
        // With zero or one cookie header there is nothing to merge.
        if (cookies.Length < 2) return filtered;
        var value = string.Join("; ", cookies.Select(h => h.Value));
        // The merged cookie header takes the position of the first cookie header and later cookie
        // headers are dropped, so the result holds exactly one.
        var next = new List<RelayHeader>(); bool placed = false; foreach (var h in filtered) if (!h.Name.Equals("cookie", StringComparison.OrdinalIgnoreCase)) next.Add(h); else if (!placed) { next.Add(h with { Value = value }); placed = true; }
        // Checked again because the merged value can exceed the 4096-character per-value limit
        // even when each part did not.
        HeaderBounds(next.ToArray(), false);
        return next.ToArray();
    }
    /// <summary>
    /// Lowercase hex is required, because Body compares against a digest that may contain only
    /// lowercase hex digits.
    /// </summary>
    public static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>校验本地代理转交的请求。
    /// 路由、标头、正文摘要、正文大小、过期和专用令牌约束全部通过后才解码正文交给当前节点网关。</summary>
    public static byte[] ValidateRequest(RelayHttpRequest request, string origin = Origin)
    {
        Require(request != null && Identity(request.TransportId, request.NodeId, request.Generation, request.SessionId), "relay_request_identity_invalid"); Require(RouteAllowed(request.Method, request.PathAndQuery), "relay_request_route_invalid");
        // Expiry must be in the future and at most 35 seconds ahead of now.
        Require(request.ExpiresAtMs > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() && request.ExpiresAtMs <= DateTimeOffset.UtcNow.AddSeconds(35).ToUnixTimeMilliseconds(), "relay_request_expiry_invalid"); Headers(request.Headers, false, request.NodeId, request.Generation, origin);
        // Paths starting with /use are treated as browser paths, which may not carry bearer
        // authorization or an idempotency key.
        var withdrawal = request.PathAndQuery.StartsWith("/use", StringComparison.Ordinal);
        Require(!withdrawal || !request.Headers.Any(h => h.Name.Equals("authorization", StringComparison.OrdinalIgnoreCase) || h.Name.Equals("idempotency-key", StringComparison.OrdinalIgnoreCase)), "relay_request_browser_auth_denied");
        // A POST on those paths must carry an Origin equal to the expected origin; Headers has
        // already rejected duplicate Origin headers, so SingleOrDefault sees at most one.
        if (withdrawal && request.Method == "POST") Require(request.Headers.SingleOrDefault(h => h.Name.Equals("origin", StringComparison.OrdinalIgnoreCase))?.Value == origin, "relay_request_origin_required");
        // The body is decoded and digest-checked before a GET is required to have an empty body.
        var body = Body(request.BodyBase64, request.Sha256, RequestBodyLimit, true); Require(request.Method != "GET" || body.Length == 0, "relay_request_get_body_denied"); return body;
    }

    /// <summary>校验节点返回的响应并解码其正文。
    /// 身份、状态码、响应头、Cookie 名称与路径以及跳转路径都须处于本轮范围之内。</summary>
    public static byte[] ValidateResponse(RelayHttpResponse response, RelayHttpRequest request, string origin = Origin)
    {
        // Identity fields must match the request exactly; a mismatch or a status outside 200–599
        // gives the generic envelope fault.
        Require(response.TransportId == request.TransportId && response.NodeId == request.NodeId && response.Generation == request.Generation && response.SessionId == request.SessionId && response.Status is >= 200 and <= 599);
        Headers(response.Headers, true, response.NodeId, response.Generation, origin);
        foreach (var h in response.Headers)
        {
            if (h.Name.Equals("location", StringComparison.OrdinalIgnoreCase))
            {
                var basePath = RelayAddress.PathBase(response.NodeId, response.Generation);
                // A redirect must stay under this node and generation's path base, and the
                // remainder must itself be a route allowed for GET, query rules included.
                Require(h.Value.StartsWith(basePath + "/", StringComparison.Ordinal) && RouteAllowed("GET", h.Value[basePath.Length..]), null);
            }
            if (h.Name.Equals("set-cookie", StringComparison.OrdinalIgnoreCase))
            {
                // The cookie name is everything before the first '='.
                Require(CookieName(h.Value.Split('=', 2)[0]), "relay_response_cookie_name_invalid");
                var parts = h.Value.Split(';', StringSplitOptions.TrimEntries);
                // A Domain attribute is refused, and exactly one Path attribute is required; its
                // value after "path=" must equal the path base plus "/use".
                Require(!parts.Any(p => p.StartsWith("domain=", StringComparison.OrdinalIgnoreCase)) && parts.Count(p => p.StartsWith("path=", StringComparison.OrdinalIgnoreCase)) == 1 && parts.Single(p => p.StartsWith("path=", StringComparison.OrdinalIgnoreCase))[5..] == RelayAddress.PathBase(response.NodeId, response.Generation) + "/use", "relay_response_cookie_path_invalid");
            }
            // Only a Refresh value of exactly "3" is accepted.
            if (h.Name.Equals("refresh", StringComparison.OrdinalIgnoreCase)) Require(h.Value == "3");
        }
        return Body(response.BodyBase64, response.Sha256, ResponseBodyLimit);
    }

    /// <summary>统一限制运输标头的数量、名称、值和合计大小。
    /// 请求与响应共用同一输入规则，防止异常标头集合绕过转发前后的固定协议边界。</summary>
    public static void Headers(RelayHeader[] values, bool response, string nodeId, string generation, string origin = Origin)
    {
        // The origin is checked before any header is examined.
        RelayAddress.ValidateOrigin(origin);
        HeaderBounds(values, response); var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var h in values)
        {
            // Response failures pass a null reason and so raise the generic envelope fault instead
            // of a request-specific one.
            Require(response ? ResponseHeaderAllowed(h.Name) : RequestHeaderAllowed(h.Name), response ? null : "relay_request_header_not_allowed");
            // Names are compared case-insensitively; only response Set-Cookie headers may repeat.
            Require((response && h.Name.Equals("set-cookie", StringComparison.OrdinalIgnoreCase)) || names.Add(h.Name), response ? null : "relay_request_header_duplicate");
            // Every pair must be named and allowed, so unfiltered browser cookies fail here.
            if (!response && h.Name.Equals("cookie", StringComparison.OrdinalIgnoreCase)) Require(h.Value.Split(';', StringSplitOptions.TrimEntries).All(p => p.Contains('=') && CookieName(p.Split('=', 2)[0])), "relay_request_cookie_invalid");
            // The fault classifies the bad value as opaque null, empty or nonmatching without
            // including it.
            if (!response && h.Name.Equals("origin", StringComparison.OrdinalIgnoreCase) && h.Value != origin) throw new NodeFault(422, "relay_request_origin_invalid", "运输请求的来源不符合本轮要求。origin_class=" + (h.Value == "null" ? "opaque_null" : h.Value.Length == 0 ? "empty" : "nonmatching") + "。", false, "修正请求后再试。");
            if (!response && h.Name.Equals("sec-fetch-site", StringComparison.OrdinalIgnoreCase)) { var v = h.Value; Require(v == "same-origin" || v == "none", "relay_request_fetch_site_invalid"); }
            // "Bearer " is 7 characters, so the token after it must be exactly 43 characters.
            if (!response && h.Name.Equals("authorization", StringComparison.OrdinalIgnoreCase)) Require(h.Value.StartsWith("Bearer ", StringComparison.Ordinal) && h.Value.Length == 50, "relay_request_authorization_invalid");
            if (!response && h.Name.Equals("idempotency-key", StringComparison.OrdinalIgnoreCase)) { var n = h.Value.Length; Require(n is >= 1 and <= 200 && h.Value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'), "relay_request_request_key_invalid"); }
        }
    }

    /// <summary>
    /// At most 24 headers, names plus values at most 8192 characters in total, each name 1–64
    /// characters, each value at most 4096 with no control characters.
    /// </summary>
    private static void HeaderBounds(RelayHeader[] values, bool response)
    { Require(values != null && values.Length <= 24 && values.All(h => h != null && h.Name != null && h.Value != null), response ? null : "relay_request_header_shape_invalid"); Require(values.Sum(h => h.Name.Length + h.Value.Length) <= 8192, response ? null : "relay_request_headers_too_large"); foreach (var h in values) Require(h.Name is not null and { Length: >= 1 and <= 64 } && h.Value is not null and { Length: <= 4096 } && !h.Value.Any(char.IsControl), response ? null : "relay_request_header_format_invalid"); }
    /// <summary>
    /// Three fixed names are allowed, plus the buyer name followed by "C1", "C2" or "C3".
    /// </summary>
    private static bool CookieName(string value) => value is "PelnoRo.Buyer" or "PelnoRo.Form" or "PelnoRo.Pending" || (value.StartsWith("PelnoRo.BuyerC", StringComparison.Ordinal) && value["PelnoRo.BuyerC".Length..] is "1" or "2" or "3");
    private static bool Identity(string id, string node, string gen, string session) => RelayAddress.Hex(id) && RelayAddress.NodeId(node) && RelayAddress.Hex(gen) && RelayAddress.Hex(session);
    /// <summary>
    /// The text limit is the Base64 length of the byte maximum, e.g. 1,440,000 bytes gives 480,000
    /// × 4 = 1,920,000 characters; re-encoding the bytes and comparing rejects non-canonical Base64
    /// such as embedded whitespace, and the lowercase digest must equal the SHA-256 of the bytes.
    /// </summary>
    private static byte[] Body(string text, string digest, int maximum, bool request = false) { Require(text != null, request ? "relay_request_body_format_invalid" : null); Require(text.Length <= ((maximum + 2) / 3) * 4, request ? "relay_request_body_size_invalid" : null); Require(digest is { Length: 64 } && digest.All(c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f'), request ? "relay_request_body_digest_invalid" : null); byte[] bytes; try { bytes = Convert.FromBase64String(text); } catch (FormatException) { throw request ? Fault("relay_request_body_format_invalid") : Fault(); } Require(bytes.Length <= maximum, request ? "relay_request_body_size_invalid" : null); Require(Convert.ToBase64String(bytes) == text, request ? "relay_request_body_format_invalid" : null); Require(Hash(bytes) == digest, request ? "relay_request_body_digest_invalid" : null); return bytes; }
    /// <summary>
    /// Duplicate property names are rejected on a parse limited to depth 32 before deserializing; a
    /// JSON error or a null result becomes the generic fault.
    /// </summary>
    public static T Read<T>(byte[] bytes) { Require(bytes.Length <= ControlBodyLimit); try { using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 32 }); NodeJson.CheckDuplicates(document.RootElement, Fault); return JsonSerializer.Deserialize<T>(bytes, NodeJson.Options) ?? throw Fault(); } catch (JsonException) { throw Fault(); } }
    /// <summary>
    /// DoesNotReturnIf lets the compiler treat the condition as true after the call.
    /// </summary>
    private static void Require([DoesNotReturnIf(false)] bool value, string? reason = null) { if (!value) throw Fault(reason); }
    /// <summary>
    /// Reasons starting with relay_request_ get the request message, and any other named reason
    /// gets the response cookie message.
    /// </summary>
    private static NodeFault Fault(string? reason) => reason == null ? Fault() : new NodeFault(422, reason, reason.StartsWith("relay_request_", StringComparison.Ordinal) ? "运输请求的范围、来源或格式不符合本轮要求。" : "运输响应的专用 Cookie 名称或路径不符合本轮范围。", false, "修正请求后再试。");
    private static NodeFault Fault() => new(422, "relay_transport_envelope_invalid", "运输请求超出固定路由、身份、字段或大小范围。", false, "修正请求后再试。");
}
