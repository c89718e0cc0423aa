/*
 * Builds and checks the signed claims of a relay handshake. OpenClaims and EchoClaims assemble the
 * expected claims, and Verify accepts a three-part dot-separated proof only if its header, its
 * exact payload bytes and its ES256 signature under the given public key all match them.
 * WellFormed and the private Decode guard the inputs, and parse or crypto failures of the caught
 * kinds become false instead of exceptions.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using CalbeNix.Shared;

namespace CalbeNix.Node;

public sealed record RelayReceipt(string NodeId, string Generation, string SessionId, string PingId, string Status);
public sealed record RelayHandshakeClaims(string Purpose, string Origin, string NodeId, string Generation, string Nonce, string SessionId, string PingId, long ExpiresAtMs);
public sealed record RelayProofRequest(string Proof);

public static class RelayHandshakeProtocol
{
    public const string Origin = "https://pelnoro.example";
    public const string Prefix = "/_pelnoro_handshake/v1";
    public const string PingMessage = "pelnoro-handshake-ping-v1";
    internal const string Type = "osn-relay-handshake+jws";
    /// <summary>
    /// Open claims leave SessionId and PingId empty, as WellFormed requires for open purposes, and
    /// take their expiry from the challenge.
    /// </summary>
    public static RelayHandshakeClaims OpenClaims(RelayChallenge challenge, string origin = Origin) => new("relay-handshake-open", RelayAddress.ValidateOrigin(origin), challenge.NodeId, challenge.Generation, challenge.Nonce, "", "", challenge.ExpiresAtMs);
    /// <summary>
    /// NodeId and Generation come from the session reply, Nonce from the original challenge, and
    /// the expiry from the ping.
    /// </summary>
    public static RelayHandshakeClaims EchoClaims(RelayChallenge challenge, RelayOpenReply session, RelayPing ping, string origin = Origin) => new("relay-handshake-echo", RelayAddress.ValidateOrigin(origin), session.NodeId, session.Generation, challenge.Nonce, session.SessionId, ping.PingId, ping.ExpiresAtMs);
    public static bool WellFormed(RelayHandshakeClaims value)
    {
        // Open purposes must carry empty session and ping ids while echo purposes must carry
        // nonce-shaped ones; any other purpose string fails.
        bool result = RelayAddress.TryValidateOrigin(value.Origin, out _)
            && value.NodeId is { Length: >= 1 and <= 100 } && value.NodeId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')
            && NodeConnectionProof.IsNonce(value.Generation) && NodeConnectionProof.IsNonce(value.Nonce) && ((value.Purpose is "relay-handshake-open" or "relay-transport-open" && value.SessionId == "" && value.PingId == "") || (value.Purpose is "relay-handshake-echo" or "relay-transport-echo" && NodeConnectionProof.IsNonce(value.SessionId) && NodeConnectionProof.IsNonce(value.PingId)));
        return result;
    }
    public static bool Verify(string proof, string publicKeyPem, RelayHandshakeClaims expected, DateTimeOffset? now = null)
    {
        // The accepted expiry window is (now, now + 10 minutes]: with now at 1,000,000 ms,
        // 1,000,000 is rejected and 1,600,000 is the latest accepted.
        if (!WellFormed(expected) || expected.ExpiresAtMs <= (now ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds() || expected.ExpiresAtMs > (now ?? DateTimeOffset.UtcNow).AddMinutes(10).ToUnixTimeMilliseconds() || proof is null || proof.Length > 4096) return false;
        // The header must hold exactly alg, kid and typ (a duplicate name adds a fourth entry and
        // fails), and the payload is compared byte for byte with the expected claims serialized
        // through NodeJson.Options, so any other field order or spacing fails; the signature must
        // be 64 raw bytes over the ASCII header.payload text.
        try { string[] p = proof.Split('.'); if (p.Length != 3) return false; using JsonDocument h = JsonDocument.Parse(Decode(p[0])); JsonElement e = h.RootElement; if (e.ValueKind != JsonValueKind.Object || !e.EnumerateObject().Select(x => x.Name).Order(StringComparer.Ordinal).SequenceEqual(["alg", "kid", "typ"]) || e.GetProperty("alg").GetString() != "ES256" || e.GetProperty("typ").GetString() != Type || e.GetProperty("kid").GetString() != expected.NodeId) return false; if (!Decode(p[1]).AsSpan().SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(expected, NodeJson.Options))) return false; using ECDsa key = ECDsa.Create(); key.ImportFromPem(publicKeyPem.AsSpan()); if (key.KeySize != 256 || key.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7") return false; byte[] s = Decode(p[2]); return s.Length == 64 && key.VerifyData(Encoding.ASCII.GetBytes(p[0] + "." + p[1]), s, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation); }
        catch (Exception ex) when (ex is JsonException or FormatException or ArgumentException or InvalidOperationException or CryptographicException) { return false; }
    }
    /// <summary>
    /// Adds the padding base64 needs, e.g. 10 characters get (4 - 2) % 4 = 2 '=' signs and 8 get
    /// none, then requires NodeConnectionProof.Encode of the bytes to reproduce the text exactly.
    /// </summary>
    private static byte[] Decode(string text) { if (text.Length is < 1 or > 4096 || text.Any(c => (!char.IsAsciiLetterOrDigit(c)) && c is not '-' and not '_')) throw new FormatException(); byte[] b = Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/') + new string('=', (4 - text.Length % 4) % 4)); if (NodeConnectionProof.Encode(b) != text) throw new FormatException(); return b; }
}
