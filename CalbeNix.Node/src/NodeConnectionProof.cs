using System.Security.Cryptography;
using System.Text;

namespace CalbeNix.Node;

/// <summary>The signed answer to one identity challenge: this node's key signs node id, nonce and base URL.</summary>
public sealed record NodeIdentityProof(string NodeId, string Nonce, string BaseUrl, string PublicKeyPem, string Signature);

/// <summary>
/// Shapes shared by connection proofs: nonces are 32 lowercase hex characters, binary values travel
/// as unpadded base64url, and a quick tunnel address is an exact https://*.trycloudflare.com origin.
/// </summary>
public static class NodeConnectionProof
{
    public const string IdentityPurpose = "PelnoRo node identity proof v1";

    public static bool IsNonce(string? value) =>
        value is { Length: 32 } && value.All(c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f');

    public static string NewNonce() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    public static string Encode(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Only the bare authority is accepted, spelled exactly as the URI parser renders it: no port,
    /// path, query, user info or case variation.
    /// </summary>
    public static bool IsQuickTunnelUrl(string? value) =>
        value is { Length: <= 200 } && Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps &&
        uri.IsDefaultPort && uri.Host.EndsWith(".trycloudflare.com", StringComparison.Ordinal) && uri.Host != "trycloudflare.com" &&
        uri.UserInfo == "" && uri.AbsolutePath == "/" && uri.Query == "" && uri.Fragment == "" &&
        value == uri.GetLeftPart(UriPartial.Authority);

    internal static byte[] IdentityPayload(string nodeId, string nonce, string baseUrl) =>
        Encoding.UTF8.GetBytes(IdentityPurpose + "\n" + nodeId + "\n" + nonce + "\n" + baseUrl);

    /// <summary>Checks a proof against the expected node, nonce and address and its own public key.</summary>
    public static bool Verify(NodeIdentityProof? proof, NodeIdentity expected, string nonce, string baseUrl)
    {
        if (proof is null || proof.NodeId != expected.NodeId || proof.PublicKeyPem != expected.PublicKeyPem ||
            proof.Nonce != nonce || proof.BaseUrl != baseUrl || !IsNonce(nonce) || proof.Signature is not { Length: 86 })
            return false;
        try
        {
            var signature = Convert.FromBase64String(proof.Signature.Replace('-', '+').Replace('_', '/') + "==");
            return Encode(signature) == proof.Signature &&
                NodeIdentityKey.Verify(expected.PublicKeyPem, IdentityPayload(proof.NodeId, nonce, baseUrl), signature);
        }
        catch (Exception ex) when (ex is FormatException) { return false; }
    }
}
