/*
 * Defines the records exchanged with a local HTTP image proxy, plus a config that checks the
 * endpoint, contract, timeout, credential and adapter digest once at construction and refuses
 * invalid values with a 422 NodeFault. The config keeps the credential in an owned char array that
 * Dispose zeroes. Authorization turns that array into a Bearer header, or returns null when it is
 * empty, and cannot be used after Dispose.
 */
using System.Net.Sockets;
using System.Text.Json;

namespace CalbeNix.Node;

public sealed record LocalHttpProxyContract(string Method, string InputSchema, string OutputSchema, long MaximumDecodedPixels);
public sealed record LocalHttpProxyInput(string ObjectId, string MediaType, long SizeBytes, string Sha256, string ContentBase64);
public sealed record LocalHttpProxyRequest(string TaskId, string AttemptId, long FencingToken, LocalHttpProxyInput Input, ImageDeliveryParameters Parameters);
public sealed record LocalHttpProxyOutput(string MediaType, long SizeBytes, string Sha256);

public sealed class ApprovedLocalHttpProxyConfig : IDisposable
{
    private readonly char[] credential;
    private bool disposed;
    public string Endpoint { get; }
    public string AdapterSha256 { get; }
    public TimeSpan Timeout { get; }
    public LocalHttpProxyContract Contract { get; }

    /// <summary>
    /// The timeout must lie between 1 and 60 seconds inclusive. The adapter digest must be exactly
    /// 64 lowercase hex characters, so an uppercase digest is rejected.
    /// </summary>
    public ApprovedLocalHttpProxyConfig(string endpoint, LocalHttpProxyContract contract, TimeSpan timeout,
        ReadOnlyMemory<char> applicationCredential, string adapterSha256)
    {
        // An empty credential is accepted and means no Authorization header is sent; CR, LF and
        // NUL are refused so the value cannot break a header line.
        if (!IsEndpoint(endpoint) || !IsContract(contract) || timeout < TimeSpan.FromSeconds(1) || timeout > TimeSpan.FromSeconds(60) ||
            applicationCredential.Length > 256 || applicationCredential.Span.Contains('\r') || applicationCredential.Span.Contains('\n') || applicationCredential.Span.Contains('\0') ||
            adapterSha256 is not { Length: 64 } || adapterSha256.Any(c => !(c is >= '0' and <= '9' || c is >= 'a' and <= 'f')))
            throw new NodeFault(422, "local_http_proxy_config_invalid", "Provider must bind one loopback image POST, schema, finite timeout and adapter digest.", false, "修正请求后再试。");
        Endpoint = endpoint; Contract = contract; Timeout = timeout; AdapterSha256 = adapterSha256;
        // The credential is copied into an owned array so Dispose can clear it.
        credential = applicationCredential.ToArray();
    }

    /// <summary>
    /// Both schema strings must match exactly, the method must be POST and the pixel cap must be
    /// positive, so a MaximumDecodedPixels of 0 fails.
    /// </summary>
    public static bool IsContract(LocalHttpProxyContract c) =>
        c is { Method: "POST", InputSchema: "pelnoro.image-input.v1", OutputSchema: "pelnoro.image-output.v1", MaximumDecodedPixels: > 0 };

    public static bool IsEndpoint(string text)
    {
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme != "http" || uri.Host != "127.0.0.1" ||
            uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 || uri.Port <= 0 ||
            uri.Port is 22 or 23 or 135 or 139 or 445 or 3389 or 5985 or 5986 or NodeApi.BusinessPort ||
            uri.AbsolutePath.Length <= 0 || text.Contains('\\') ||
            uri.AbsolutePath.Split('/').Any(s => Uri.UnescapeDataString(s) is "." or ".."))
            return false;
        return true;
    }

    internal System.Net.Http.Headers.AuthenticationHeaderValue? Authorization()
    {
        // Calling this after Dispose throws instead of reading the zeroed array.
        ObjectDisposedException.ThrowIf(disposed, this);
        // This builds a new string from the credential each call, and that string is not cleared
        // by Dispose.
        return credential.Length == 0 ? null : new("Bearer", new string(credential));
    }

    /// <summary>
    /// Repeated calls do nothing, because the array is cleared only on the first call.
    /// </summary>
    public void Dispose() { if (disposed) return; disposed = true; Array.Clear(credential); }
}
