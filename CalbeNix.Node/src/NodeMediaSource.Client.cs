/*
 * Fetches the media list, a preview's metadata, or an original's bytes from the local reference
 * source, sending a bearer credential with each request. All three calls go through GetAsync. It
 * maps 404 and 410 to a resource-unavailable fault and other failures to one 503
 * source-unavailable fault. It copies the body through the session's wrapped stream, up to a byte
 * cap. The callers then check the result: the list for item count and resource ids, the original
 * for length and SHA-256.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using PelnoRo.Reference;

namespace CalbeNix.Node;

/// <summary>
/// Reads the owner's reference media source on 127.0.0.1:18171 with the stored private reference
/// credential. Every body passes through the node's transfer session, so the node's payload
/// budgets and pause apply to it.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class NodeMediaSource : IDisposable
{
    internal const string Origin = "http://127.0.0.1:18171";
    private const int MaximumListBytes = 1024 * 1024;
    private const int MaximumImageBytes = 1024 * 1024;
    private static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };
    /// <summary>
    /// Called once per request. The array it returns is cleared after use, so a provider that hands
    /// back a shared array would find it zeroed.
    /// </summary>
    private readonly Func<char[]> credential;
    private readonly HttpClient client;

    internal NodeMediaSource(Func<char[]> credential, HttpMessageHandler? transport)
    {
        this.credential = credential;
        // Passing true means the client disposes whichever handler it holds, including one
        // supplied by the caller.
        client = new HttpClient(transport ?? new SocketsHttpHandler
        {
            UseProxy = false, AllowAutoRedirect = false, UseCookies = false
        }, true) { BaseAddress = new Uri(Origin), Timeout = TimeSpan.FromSeconds(15) };
    }

    internal async Task<MediaIndex> ListAsync(NodeTransferSession session, CancellationToken ct)
    {
        var bytes = await GetAsync("/reference/v1/media", session, MaximumListBytes, ct);
        var index = Parse<MediaIndex>(bytes);
        // A list is refused when Items is missing, has more than 32 entries, or any entry is null
        // or fails the resource id check. Every one of these cases raises the same 503 fault.
        if (index.Items is null || index.Items.Length > 32 || index.Items.Any(x => x is null || !NodeMediaContract.ResourceId(x.ResourceId)))
            throw Unavailable();
        return index;
    }

    /// <summary>The source answers metadata only for a preview; no pixels are decoded here.</summary>
    internal async Task<JsonElement> PreviewAsync(NodeTransferSession session, MediaResourceView view, long grantRevision, CancellationToken ct)
    {
        var bytes = await GetAsync(ResourcePath(view, grantRevision, "preview"), session, MaximumListBytes, ct);
        using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 8 });
        return document.RootElement.Clone();
    }

    /// <summary>
    /// The original must have exactly the listed length and SHA-256; any other bytes are refused.
    /// </summary>
    internal async Task<byte[]> ReadOriginalAsync(NodeTransferSession session, MediaResourceView view, long grantRevision, CancellationToken ct)
    {
        var bytes = await GetAsync(ResourcePath(view, grantRevision, "original"), session, MaximumImageBytes, ct);
        // The hash is compared as lowercase hex, so view.Sha256 must be lowercase to match. On a
        // mismatch the buffer is zeroed before the 502 fault is thrown.
        if (bytes.Length != view.ByteLength || Convert.ToHexStringLower(SHA256.HashData(bytes)) != view.Sha256)
        {
            CryptographicOperations.ZeroMemory(bytes);
            throw new NodeFault(502, "media_source_integrity_failed", "来源返回的内容与获准清单不一致。", false, "修正请求后再试。");
        }
        return bytes;
    }

    private static string ResourcePath(MediaResourceView view, long grantRevision, string mode) =>
        $"/reference/v1/media/{view.ResourceId}/versions/{view.Version}/grants/{grantRevision}/{mode}";

    private async Task<byte[]> GetAsync(string path, NodeTransferSession session, int maximum, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        var secret = credential();
        // The finally block zeroes the char array even if building the header throws. The string
        // made from it remains in the header.
        try { request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", new string(secret)); }
        finally { Array.Clear(secret); }
        try
        {
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
                throw new NodeFault(404, "media_resource_unavailable", "该获准资源当前不可读取。", false, "修正请求后再试。");
            // A declared Content-Length over the cap fails here. A response without a length is
            // still caught by the running count in the loop.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > maximum) throw Unavailable();
            await using var body = session.Wrap(await response.Content.ReadAsStreamAsync(ct), false);
            using var copy = new MemoryStream();
            var buffer = new byte[16 * 1024];
            int read;
            while ((read = await body.ReadAsync(buffer, ct)) > 0)
            {
                // With the 1 MiB cap of 1,048,576 bytes, a 16,384-byte read arriving after
                // 1,040,000 bytes would reach 1,056,384. That exceeds the cap, so it throws before
                // writing.
                if (copy.Length + read > maximum) throw Unavailable();
                copy.Write(buffer, 0, read);
            }
            return copy.ToArray();
        }
        catch (Exception error) when (error is HttpRequestException or IOException
            || error is OperationCanceledException && !ct.IsCancellationRequested)
        {
            throw Unavailable();
        }
    }

    private static T Parse<T>(byte[] bytes) where T : class
    {
        // A body of JSON null deserializes to null and is refused like malformed JSON.
        try { return JsonSerializer.Deserialize<T>(bytes, Wire) ?? throw Unavailable(); }
        catch (JsonException) { throw Unavailable(); }
    }

    private static NodeFault Unavailable() => new(503, "media_source_unavailable",
        "本机参考来源暂不可读；未认定违规，不自动重试。", true, "确认参考工具已启动后再试。");

    public void Dispose() => client.Dispose();
}
