using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using CalbeNix.Shared;

namespace CalbeNix.Node;

/// <summary>
/// Outbound HTTP for directory and relay calls: no proxy, no redirects, no cookies, TLS 1.2 or
/// later, and a bounded connect time. Directory targets are exact HTTPS origins or the owner's
/// local directory on 127.0.0.1:18219.
/// </summary>
public static class NodeDirectoryTransport
{
    public const string LocalDirectory = "http://127.0.0.1:18219";

    public static SocketsHttpHandler CreateHandler() => new()
    {
        UseProxy = false,
        AllowAutoRedirect = false,
        UseCookies = false,
        AutomaticDecompression = DecompressionMethods.None,
        ConnectTimeout = TimeSpan.FromSeconds(10),
        PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        MaxResponseHeadersLength = 64,
        SslOptions = new SslClientAuthenticationOptions
        {
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            CertificateRevocationCheckMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck
        }
    };

    /// <summary>True for the owner's local trial directory on loopback, the one target that is not a public HTTPS origin.</summary>
    public static bool IsControlledLoopback(string directory) => directory == LocalDirectory;

    public static string ValidateOrigin(string directory) =>
        IsControlledLoopback(directory) || RelayAddress.TryValidateOrigin(directory, out _)
            ? directory
            : throw new NodeFault(422, "directory_origin_invalid", "目录地址必须是准确的 HTTPS 来源或本机目录。");
}
