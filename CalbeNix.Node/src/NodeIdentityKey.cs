using System.Formats.Asn1;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace CalbeNix.Node;

/// <summary>
/// The node's P-256 identity key, computed in managed code (BouncyCastle) rather than through CNG,
/// so the same key files and signatures work on Windows and under Wine, whose CNG has no elliptic
/// curves. Keys are PKCS#8 DER; public keys are SubjectPublicKeyInfo PEM exactly as .NET's
/// ExportSubjectPublicKeyInfoPem writes them; signatures are ES256 raw r||s (64 bytes).
/// </summary>
internal static class NodeIdentityKey
{
    const string EcPublicKey = "1.2.840.10045.2.1";
    const string P256 = "1.2.840.10045.3.1.7";

    /// <summary>A fresh key: its PKCS#8 bytes (the caller zeroes them) and its public key PEM.</summary>
    internal static (byte[] Pkcs8, string PublicKeyPem) Generate()
    {
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        var privateKey = (ECPrivateKeyParameters)pair.Private;
        var point = ((ECPublicKeyParameters)pair.Public).Q.GetEncoded(false);
        var d = privateKey.D.ToByteArrayUnsigned();
        var scalar = new byte[32];
        d.CopyTo(scalar, 32 - d.Length);
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            writer.WriteInteger(0);
            WriteAlgorithm(writer);
            var inner = new AsnWriter(AsnEncodingRules.DER);
            using (inner.PushSequence())
            {
                inner.WriteInteger(1);
                inner.WriteOctetString(scalar);
                using (inner.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 1))) inner.WriteBitString(point);
            }
            writer.WriteOctetString(inner.Encode());
        }
        CryptographicOperations.ZeroMemory(scalar);
        CryptographicOperations.ZeroMemory(d);
        return (writer.Encode(), PublicKeyPem(point));
    }

    static void WriteAlgorithm(AsnWriter writer)
    {
        using (writer.PushSequence())
        {
            writer.WriteObjectIdentifier(EcPublicKey);
            writer.WriteObjectIdentifier(P256);
        }
    }

    static string PublicKeyPem(byte[] point) => PemEncoding.WriteString("PUBLIC KEY", SubjectPublicKeyInfo(point));

    static byte[] SubjectPublicKeyInfo(byte[] point)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            WriteAlgorithm(writer);
            writer.WriteBitString(point);
        }
        return writer.Encode();
    }

    /// <summary>The SubjectPublicKeyInfo DER of a P-256 public key PEM, as ExportSubjectPublicKeyInfo writes it; any other key is refused.</summary>
    internal static byte[] SubjectPublicKeyInfo(string publicKeyPem)
    {
        var fields = PemEncoding.Find(publicKeyPem);
        var p256 = SecNamedCurves.GetByOid(SecObjectIdentifiers.SecP256r1);
        if (publicKeyPem[fields.Label] is not "PUBLIC KEY" ||
            PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKeyPem[fields.Base64Data])) is not ECPublicKeyParameters key ||
            !key.Parameters.Curve.Equals(p256.Curve) || !key.Parameters.G.Equals(p256.G))
            throw new CryptographicException("P-256 public key required.");
        return SubjectPublicKeyInfo(key.Q.GetEncoded(false));
    }

    /// <summary>Reads a P-256 PKCS#8 key that must parse completely; anything else is refused.</summary>
    static ECPrivateKeyParameters Private(byte[] pkcs8)
    {
        var info = Org.BouncyCastle.Asn1.Pkcs.PrivateKeyInfo.GetInstance(Org.BouncyCastle.Asn1.Asn1Object.FromByteArray(pkcs8));
        if (info.GetEncoded().Length != pkcs8.Length || PrivateKeyFactory.CreateKey(info) is not ECPrivateKeyParameters key ||
            key.Parameters.Curve.FieldSize != 256 || !key.Parameters.G.Equals(SecNamedCurves.GetByOid(SecObjectIdentifiers.SecP256r1).G))
            throw new CryptographicException("P-256 PKCS#8 key required.");
        return key;
    }

    /// <summary>The public key PEM that belongs to a PKCS#8 private key.</summary>
    internal static string PublicKeyPemOf(byte[] pkcs8)
    {
        var key = Private(pkcs8);
        return PublicKeyPem(key.Parameters.G.Multiply(key.D).Normalize().GetEncoded(false));
    }

    /// <summary>ES256 over the data: SHA-256, deterministic nonce (RFC 6979), raw r||s.</summary>
    internal static byte[] Sign(byte[] pkcs8, byte[] data)
    {
        var signer = new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest()));
        signer.Init(true, Private(pkcs8));
        var rs = signer.GenerateSignature(SHA256.HashData(data));
        var signature = new byte[64];
        Fixed(rs[0]).CopyTo(signature, 0);
        Fixed(rs[1]).CopyTo(signature, 32);
        return signature;
    }

    internal static bool Verify(string publicKeyPem, byte[] data, byte[] signature)
    {
        if (signature.Length != 64) return false;
        try
        {
            var fields = PemEncoding.Find(publicKeyPem);
            if (publicKeyPem[fields.Label] is not "PUBLIC KEY") return false;
            if (PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKeyPem[fields.Base64Data])) is not ECPublicKeyParameters key ||
                key.Parameters.Curve.FieldSize != 256)
                return false;
            var signer = new ECDsaSigner();
            signer.Init(false, key);
            return signer.VerifySignature(SHA256.HashData(data), new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or InvalidCastException or IOException) { return false; }
    }

    static byte[] Fixed(BigInteger value)
    {
        var bytes = value.ToByteArrayUnsigned();
        var result = new byte[32];
        bytes.CopyTo(result, 32 - bytes.Length);
        return result;
    }
}
