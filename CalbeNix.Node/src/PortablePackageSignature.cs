using System.Security.Cryptography;
using System.Text;

namespace CalbeNix.Node;

public sealed record PortableManifestSignature(int Schema, string KeyId, string Algorithm,
    string ManifestSha256, string Signature);

public static class PortablePackageSignature
{
    public const string Filename = "portable-manifest.signature.json";
    public const string Algorithm = "ecdsa-p256-sha256";

    // The release key is pinned in source; never read it from the uploaded package.
    public static PortablePublisherTrust ReleaseTrust => new(
        "c2e5aeee099c8b236d173856d118b59cde05903b97f81a8b008faba186f01e38", """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE5+EQZ3pRuwMyaSqaqy4JrtZg2PkT
        SpRxKWB6DFwOrZOFJ2TGcYsPWBnh2p7m5dMp8w5yHmbYbmk/kGIjL3WluQ==
        -----END PUBLIC KEY-----
        """)!;

    public static byte[] SigningPayload(byte[] manifest)
    {
        if (manifest.Length is < 1 or > 256_000)
            throw PortableNodePackage.Fault("portable_signature_invalid", "签名清单大小无效。", 403);
        // The fixed ASCII prefix, including its trailing NUL, is signed together with the
        // manifest, so a signature made for other data under the same key does not verify here.
        return Encoding.ASCII.GetBytes("PELNORO portable-manifest v1\0").Concat(manifest).ToArray();
    }

    public static void Verify(byte[] manifest, byte[] signatureDocument, PortablePublisherTrust? trust)
    {
        if (trust is null)
            throw PortableNodePackage.Fault("portable_publisher_not_pinned", "尚未配置可信发布者，不能把包内公钥当成来源证明。", 403);
        var signature = NodeJson.ReadWithinLimit<PortableManifestSignature>(signatureDocument, 8192,
            "schema", "key_id", "algorithm", "manifest_sha256", "signature");
        try
        {
            // NodeIdentityKey computes in managed code: Wine's CNG has no elliptic curves.
            var publicKey = NodeIdentityKey.SubjectPublicKeyInfo(trust.PublicKeyPem);
            // Every check must pass before the signature is tested: the pinned key must be a
            // P-256 key whose SPKI hash equals KeyId, and the document must name this
            // schema, algorithm and key and carry the manifest's hash.
            if (trust.KeyId != PortableNodePackage.Hash(publicKey) ||
                signature.Schema != 1 || signature.Algorithm != Algorithm || signature.KeyId != trust.KeyId ||
                signature.ManifestSha256 != PortableNodePackage.Hash(manifest) || signature.Signature is null)
                throw Invalid();
            var bytes = Convert.FromBase64String(signature.Signature);
            // IEEE P1363 format is two 32-byte P-256 integers concatenated, so any other length is
            // refused before verifying.
            if (bytes.Length != 64 || !NodeIdentityKey.Verify(trust.PublicKeyPem, SigningPayload(manifest), bytes)) throw Invalid();
        }
        catch (Exception exception) when (exception is CryptographicException or ArgumentException or FormatException)
        {
            throw Invalid();
        }
    }

    internal static byte[] Read(string directory)
    {
        var path = Path.Combine(directory, Filename);
        // The path is checked for links before it is opened.
        PortableNodePackage.CheckNoLinks(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Only 1 to 8192 bytes are accepted, the same limit Verify applies when parsing, so the
        // int cast cannot overflow.
        if (stream.Length is < 1 or > 8192) throw Invalid();
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    private static NodeFault Invalid() => PortableNodePackage.Fault(
        "portable_signature_invalid", "发布者、清单或签名不匹配，原程序保持不变。", 403);
}
