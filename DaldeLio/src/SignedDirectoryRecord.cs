using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalbeNix.Node;

namespace DaldeLio;

/// <summary>
/// A record JWS whose ES256 signature was checked against the publisher's registered key.
/// PublicKeySha256 is the SHA-256 of that key's PEM text, so a later key rotation can be detected.
/// </summary>
public sealed record VerifiedDirectoryRecord(
    string Issuer,
    string Purpose,
    string PublicKeySha256,
    JsonElement Payload,
    string PayloadSha256,
    string Jws);

public static class SignedDirectoryRecord
{
    private static byte[] Decode(string s)
    {
        if (s.Length == 0 || s.Length > 131072 || s.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_'))) throw new FormatException();
        return Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/').PadRight((s.Length + 3) / 4 * 4, '='));
    }

    /// <summary>
    /// Verifies a compact record JWS signed by the publisher for one purpose (service-card,
    /// availability or withdraw) and one service id; any mismatch is a 401 or 403, never a partial
    /// record.
    /// </summary>
    public static VerifiedDirectoryRecord Verify(Store store, string issuer, string purpose, string jws, string serviceId)
    {
        JsonElement payload; byte[] body; string pem;
        try
        {
            var p = jws.Split('.');
            if (p.Length != 3) throw new FormatException();
            using var header = JsonDocument.Parse(Decode(p[0]));
            var h = header.RootElement;
            // The header holds exactly alg, typ and kid: ES256, the route's purpose and the
            // authenticated publisher.
            if (h.ValueKind != JsonValueKind.Object || h.EnumerateObject().Count() != 3 || h.GetProperty("alg").GetString() != "ES256" || h.GetProperty("typ").GetString() != purpose || h.GetProperty("kid").GetString() != issuer) throw new FormatException();
            pem = store.Key(issuer) ?? throw new FormatException();
            if (!NodeIdentityKey.Verify(pem, Encoding.ASCII.GetBytes(p[0] + "." + p[1]), Decode(p[2]))) throw new FormatException();
            body = Decode(p[1]);
            Json.ValidateBody(body);
            using var document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 32 });
            payload = document.RootElement.Clone();
        }
        catch (Exception e) when (e is not ApiFault) { throw new ApiFault(401, "invalid_record_signature", "签名公告记录无法用已登记发布者密钥核验。"); }
        if (purpose == "service-card") DirectoryWire.Validate("ServicePublication", payload);
        else if (purpose == "availability") DirectoryWire.Validate("Availability", payload);
        // The signed record must name the route's service, and a card must name its publisher.
        var bound = purpose == "service-card" ? payload.GetProperty("record") : payload;
        if (!bound.TryGetProperty("service_id", out var id) || id.GetString() != serviceId ||
            (purpose == "service-card" && (payload.GetProperty("issuer").GetString() != issuer || bound.GetProperty("publisher_id").GetString() != issuer)))
            throw new ApiFault(403, "record_scope_mismatch", "签名记录的服务或发布者与请求不符。");
        return new(issuer, purpose, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(pem))).ToLowerInvariant(), payload,
            Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant(), jws);
    }
}
