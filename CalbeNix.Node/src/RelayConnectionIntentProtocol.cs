/*
 * Checks relay connection intents and reservations against format and time rules, builds the
 * claims a node signs to mark an intent ready, and verifies compact ES256 signed proofs over those
 * claims. VerifyReady and VerifyReservation first run Valid or ValidReservation. They then
 * serialize the expected object with NodeJson.Options and pass the bytes to VerifyProof, which
 * accepts a proof only if its payload segment decodes to exactly those bytes. Decode turns each
 * base64url segment into bytes and throws on bad input, and VerifyProof catches that and returns
 * false.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalbeNix.Shared;
namespace CalbeNix.Node;

public static class RelayConnectionIntentProtocol
{
    public const string Purpose = "relay-intent-ready-v1";
    public const string ProofType = "osn-relay-intent-ready+jws", ReservationProofType = "osn-relay-intent-reservation+jws";
    public static string RequestEntry(string nodeId, string generation)=>NodeRelayTransportProtocol.PublicBase(nodeId,generation)+"/use/request";
    /// <summary>
    /// Appends the reference as a last path segment only when RequestReference accepts it;
    /// otherwise throws.
    /// </summary>
    public static string RequestEntry(string nodeId, string generation, string requestRef)=>RequestReference(requestRef)?RequestEntry(nodeId,generation)+"/"+requestRef:throw new ArgumentException("Exact request reference required.");
    /// <summary>
    /// With no reference this builds the base entry for the given origin; with one it recurses once
    /// for that base and appends the checked reference.
    /// </summary>
    public static string RequestEntryAt(string origin, string nodeId, string generation, string? requestRef = null)=>requestRef is null?NodeRelayTransportProtocol.PublicBase(nodeId,generation,origin)+"/use/request":RequestReference(requestRef)?RequestEntryAt(origin,nodeId,generation)+"/"+requestRef:throw new ArgumentException("Exact request reference required.");
    /// <summary>
    /// Length 40 is the 8-character "request-" prefix plus a 32-character suffix, which must also
    /// pass NodeConnectionProof.IsNonce.
    /// </summary>
    public static bool RequestReference(string? value)=>value is not null&&value.Length==40&&value.StartsWith("request-",StringComparison.Ordinal)&&NodeConnectionProof.IsNonce(value[8..]);
    /// <summary>
    /// Accepts exactly 64 lowercase hex characters; uppercase letters fail.
    /// </summary>
    public static bool Digest(string? value)=>value is not null&&value.Length==64&&value.All(c=>c is>='0'and<='9' or>='a'and<='f');
    /// <summary>
    /// Falls back to the request deadline when no separate service deadline is set.
    /// </summary>
    public static long ServiceUntil(RelayConnectionIntent value)=>value.ServiceExpiresAtMs??value.ExpiresAtMs;
    public static long ServiceUntil(RelayIntentReservation value)=>value.ServiceExpiresAtMs??value.ExpiresAtMs;
    public static bool Valid(RelayConnectionIntent? value,DateTimeOffset? now=null)
    {
        // Times are compared as Unix milliseconds; passing now makes the check reproducible.
        var clock=(now??DateTimeOffset.UtcNow).ToUnixTimeMilliseconds();
        // A missing origin falls back to a fixed default. Node IDs must be 1–100 ASCII letters,
        // digits, '-', '.' or '_'. A creation time up to 5000 ms ahead of the clock is tolerated.
        if(value is null||!RelayAddress.TryValidateOrigin(value.Origin??"https://pelnoro.com",out _)||value.NodeId is null||value.NodeId.Length<1||value.NodeId.Length>100||!value.NodeId.All(c=>char.IsAsciiLetterOrDigit(c)||c is '-'or'.'or'_')||!NodeConnectionProof.IsNonce(value.Generation)||!RequestReference(value.RequestRef)||!Digest(value.CookieDigest)||value.CreatedAtMs>clock+5000||!ValidDeadlines(value.CreatedAtMs,value.ExpiresAtMs,value.ServiceExpiresAtMs))return false;
        // A pending intent must carry no approval time and lives until ExpiresAtMs.
        if(value.State=="pending")return value.ApprovedAtMs is null&&value.ExpiresAtMs>clock;
        if(value.State is not("ready"or"approved"))return false;
        var service=value.ServiceExpiresAtMs;
        // Without a service deadline only an unapproved "ready" intent is live, bounded by the
        // request deadline; "approved" then fails.
        if(service is null)return value.State=="ready"&&value.ApprovedAtMs is null&&value.ExpiresAtMs>clock;
        // Approval must fall in [created, request deadline) and not lie in the future. For
        // example, created 1000, expires 5000 and approved 5000 fails.
        if(value.ApprovedAtMs is not{} approved||approved<value.CreatedAtMs||approved>=value.ExpiresAtMs||approved>clock)return false;
        return ServiceUntil(value)>clock;
    }
    /// <summary>
    /// The decimal casts keep the subtractions from overflowing long. For example, created 1000
    /// allows a request deadline up to 301000 and a service deadline from that value up to 601000;
    /// 601001 fails.
    /// </summary>
    static bool ValidDeadlines(long created,long requestUntil,long? serviceUntil)=>requestUntil>created&&(decimal)requestUntil-created<=300000&&(serviceUntil is null||serviceUntil>=requestUntil&&(decimal)serviceUntil.Value-created<=600000);
    /// <summary>
    /// An explicit origin overrides the intent's own, and whichever is chosen passes through
    /// RelayAddress.ValidateOrigin.
    /// </summary>
    public static RelayIntentReadyClaims ReadyClaims(RelayConnectionIntent intent,string? origin=null)=>new(Purpose,RelayAddress.ValidateOrigin(origin??intent.Origin??"https://pelnoro.com"),intent.NodeId,intent.Generation,intent.RequestRef,intent.CookieDigest,intent.ExpiresAtMs,intent.ServiceExpiresAtMs,intent.ApprovedAtMs);
    /// <summary>
    /// Uses the same origin, node, generation, reference and deadline rules as Valid, without
    /// state, approval or cookie digest checks; the request deadline itself must still be in the
    /// future.
    /// </summary>
    public static bool ValidReservation(RelayIntentReservation? value,DateTimeOffset? now=null){var clock=(now??DateTimeOffset.UtcNow).ToUnixTimeMilliseconds();return value is not null&&RelayAddress.TryValidateOrigin(value.Origin??"https://pelnoro.com",out _)&&value.NodeId is{Length:>=1and<=100}&&value.NodeId.All(c=>char.IsAsciiLetterOrDigit(c)||c is '-'or'.'or'_')&&NodeConnectionProof.IsNonce(value.Generation)&&RequestReference(value.RequestRef)&&value.CreatedAtMs<=clock+5000&&value.ExpiresAtMs>clock&&ValidDeadlines(value.CreatedAtMs,value.ExpiresAtMs,value.ServiceExpiresAtMs);}
    public static bool VerifyReady(string? proof,string publicKeyPem,RelayConnectionIntent expected,string? origin=null)
    {
        if(!Valid(expected))return false;
        // A supplied origin must equal the intent's effective origin, so a proof cannot be checked
        // under a different origin.
        if((expected.Origin??"https://pelnoro.com")!=(origin??expected.Origin??"https://pelnoro.com"))return false; var reply=ReadyClaims(expected,origin);
        // NodeId is non-null here because Valid rejects null node IDs.
        return VerifyProof(proof,publicKeyPem,expected.NodeId!,ProofType,JsonSerializer.SerializeToUtf8Bytes(reply,NodeJson.Options));
    }
    public static bool VerifyReservation(string? proof,string publicKeyPem,RelayIntentReservation expected)=>ValidReservation(expected)&&VerifyProof(proof,publicKeyPem,expected.NodeId!,ReservationProofType,JsonSerializer.SerializeToUtf8Bytes(expected,NodeJson.Options));
    static bool VerifyProof(string? proof,string publicKeyPem,string nodeId,string type,byte[] expectedPayload)
    {
        // Proofs longer than 4096 characters are refused before any parsing.
        if(proof is null||proof.Length>4096)return false;
        try
        {
            var parts=proof.Split('.');if(parts.Length!=3)return false;
            // The header must be an object whose names, sorted ordinally, are exactly alg, kid,
            // typ; an extra or repeated name fails.
            using var header=JsonDocument.Parse(Decode(parts[0]));var r=header.RootElement;if(r.ValueKind!=JsonValueKind.Object||!r.EnumerateObject().Select(p=>p.Name).Order(StringComparer.Ordinal).SequenceEqual(["alg","kid","typ"]))return false;
            // kid must equal the node ID, tying the proof to that node.
            if(r.GetProperty("alg").GetString()!="ES256"||r.GetProperty("typ").GetString()!=type||r.GetProperty("kid").GetString()!=nodeId)return false;
            // The payload is compared byte for byte, not parsed, so any change in property order
            // or spacing fails.
            if(!Decode(parts[1]).AsSpan().SequenceEqual(expectedPayload))return false;
            // Only a 256-bit key on one specific named curve is accepted.
            using var key=ECDsa.Create();key.ImportFromPem(publicKeyPem.AsSpan());if(key.KeySize!=256||key.ExportParameters(false).Curve.Oid.Value!="1.2.840.10045.3.1.7")return false;
            // The signature covers the ASCII header and payload segments joined by '.', and must
            // be the 64-byte fixed-width form.
            var signature=Decode(parts[2]);return signature.Length==64&&key.VerifyData(Encoding.ASCII.GetBytes(parts[0]+"."+parts[1]),signature,HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }catch(Exception ex)when(ex is JsonException or FormatException or ArgumentException or InvalidOperationException or CryptographicException){return false;}
    }
    static byte[] Decode(string text)
    {
        // Allows only unpadded base64url characters; empty segments or segments over 4096
        // characters throw.
        if(text.Length<1||text.Length>4096||text.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c is not('-'or'_')))throw new FormatException();
        // Restores the standard alphabet and padding, so length 6 gets two '=' and length 8 none.
        // The bytes must re-encode through NodeConnectionProof.Encode to the original text, so any
        // other spelling throws.
        var padded=text.Replace('-','+').Replace('_','/')+new string('=',(4-text.Length%4)%4);var value=Convert.FromBase64String(padded);if(NodeConnectionProof.Encode(value)!=text)throw new FormatException();return value;
    }
}
