/*
 * Checks a signed request proof carried in the Authorization header: a compact three-part token
 * whose ES256 signature must come from a key returned by a lookup. Both public entry points pass
 * into VerifyCore, which checks structure, time window, audience, method and body hash before it
 * asks the lookup for a key. Registration accepts only the key being proposed, while ordinary
 * calls ask the account store. Every listed parse or crypto failure becomes the same 401 fault.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalbeNix.Node;
namespace DaldeLio;

public static class IntentAccountProof
{
    /// <summary>
    /// The issuer is "reg-" plus the first 24 lowercase hex digits of SHA-256 over the re-exported
    /// PEM, 28 characters in all, so it depends on the normalised key rather than on how the caller
    /// wrapped the PEM text.
    /// </summary>
    public static string RegistrationIssuer(string publicKeyPem)
    {
        try { return "reg-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(PublicKey(publicKeyPem)))).Substring(0, 24); }
        catch (Exception error) when (IsProofError(error)) { throw Refused(); }
    }

    public static AuthInfo VerifyRegistration(
        Microsoft.AspNetCore.Http.HttpContext context,
        byte[] body,
        string origin,
        string proposedPublicKeyPem)
    {
        var issuer = RegistrationIssuer(proposedPublicKeyPem);
        // The lookup yields the proposed key only for this exact issuer and only when the header
        // has no kid; any other case returns null, which fails the proof.
        return VerifyCore(context, body, origin, (claimed, kid) => claimed == issuer && kid == null ? proposedPublicKeyPem : null, issuer);
    }

    public static AuthInfo Verify(
        Microsoft.AspNetCore.Http.HttpContext context,
        IntentAccountStore accounts,
        byte[] body,
        string origin)
    {
        return VerifyCore(
            context,
            body,
            origin,
            (issuer, kid) => issuer.Length < 8 || !issuer.StartsWith("acct-", StringComparison.Ordinal) ? null : accounts.Key(issuer, kid),
            null);
    }

    private static AuthInfo VerifyCore(
        Microsoft.AspNetCore.Http.HttpContext context,
        byte[] body,
        string origin,
        Func<string, string?, string?> lookup,
        string? expectedIssuer)
    {
        try
        {
            // The audience and the returned binding use only the path, so a request with any query
            // string is refused instead of leaving the query unsigned.
            if (!context.Request.QueryString.HasValue && context.Request.Headers.Authorization.Count == 1)
            {
                var header = context.Request.Headers.Authorization[0];
                if (header == null || !header.StartsWith("Bearer ", StringComparison.Ordinal) || header.Length > 8192)
                    throw new FormatException();
                // Skips the 7 characters of "Bearer "; an empty part or a fourth dot fails.
                var components = header[7..].Split('.');
                if (components.Length != 3) throw new FormatException();
                var headerBytes = Decode(components[0], 1024);
                var claimsBytes = Decode(components[1], 4096);
                // An ES256 signature is 64 bytes, which is 86 base64url characters, well under the
                // 128-character cap.
                var signature = Decode(components[2], 128);
                if (signature.Length != 64) throw new FormatException();
                Json.ValidateBody(headerBytes);
                Json.ValidateBody(claimsBytes);
                using var headerJson = JsonDocument.Parse(headerBytes, new JsonDocumentOptions { MaxDepth = 4 });
                using var claimsJson = JsonDocument.Parse(claimsBytes, new JsonDocumentOptions { MaxDepth = 4 });
                Exact(headerJson.RootElement, ["alg"], ["typ", "kid"]);
                if (Text(headerJson.RootElement, "alg") != "ES256"
                    || (headerJson.RootElement.TryGetProperty("typ", out var type) && (type.ValueKind != JsonValueKind.String || type.GetString() != "JWT")))
                    throw new FormatException();
                string? kid = null;
                if (headerJson.RootElement.TryGetProperty("kid", out var keyId))
                {
                    kid = keyId.ValueKind == JsonValueKind.String ? keyId.GetString() : null;
                    // A kid, when present, must be exactly 64 lowercase hex digits; uppercase hex
                    // is refused.
                    if (kid == null || kid.Length != 64 || kid.Any(c => !char.IsAsciiHexDigitLower(c))) throw new FormatException();
                }
                var claims = claimsJson.RootElement;
                Exact(claims, ["iss", "jti", "aud", "iat", "exp", "method", "body_sha256"], []);
                var issuer = Text(claims, "iss");
                var nonce = Text(claims, "jti");
                var audience = Text(claims, "aud");
                var method = Text(claims, "method");
                var requestHash = Text(claims, "body_sha256");
                var issued = Number(claims, "iat");
                var expires = Number(claims, "exp");
                // With now = 1000, iat must lie in 700..1030, and exp must exceed 1000 and iat and
                // be at most iat + 300. An iat of 700 would therefore need exp > 1000 and ≤ 1000,
                // which is impossible.
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // TrimEnd strips every trailing slash, so origin "o//" with path "/p" expects aud
                // "o/p".
                if (!Rules.IdRegex().IsMatch(issuer) || expectedIssuer != null && issuer != expectedIssuer
                    || nonce.Length < 16 || nonce.Length > 100 || nonce.Any(char.IsControl)
                    || issued > now + 30 || issued < now - 300 || expires <= now || expires <= issued || expires > issued + 300
                    || audience != origin.TrimEnd('/') + context.Request.Path || method != context.Request.Method)
                    throw new FormatException();
                var actualHash = Convert.ToHexStringLower(SHA256.HashData(body));
                if (requestHash != actualHash) throw new FormatException();
                // The key lookup runs only after every cheap check has passed; a null key is a
                // refusal.
                var publicKey = lookup(issuer, kid) ?? throw new FormatException();
                // The signature covers the header and claims exactly as sent in encoded form, not
                // re-serialised JSON.
                if (!NodeIdentityKey.Verify(PublicKey(publicKey), Encoding.ASCII.GetBytes(components[0] + "." + components[1]), signature))
                    throw new FormatException();
                // The last value ties the proof to method, path and body hash, for example
                // "POST:/p:" followed by the 64-digit hash.
                return new(issuer, nonce, context.Request.Method + ":" + context.Request.Path + ":" + actualHash, expires);
            }
            throw new FormatException();
        }
        catch (Exception error) when (IsProofError(error)) { throw Refused(); }
    }

    /// <summary>
    /// Exceptions of other types are not turned into the 401 fault and propagate unchanged.
    /// </summary>
    private static bool IsProofError(Exception error) =>
        error is FormatException or JsonException or ArgumentException or CryptographicException
            or InvalidOperationException or OverflowException;

    /// <summary>
    /// One fault serves every failure, so the response never reveals which check rejected the
    /// proof.
    /// </summary>
    private static ApiFault Refused() => new(401, "invalid_account_proof", "A valid account-key request proof is required. Key control is not contact or identity verification; never submit a private key.");

    private static string PublicKey(string? pem)
    {
        // Rejects null, anything over 2048 characters, text not starting with the public-key
        // header, and any text containing "PRIVATE".
        if (pem == null || pem.Length > 2048 || !pem.StartsWith("-----BEGIN PUBLIC KEY-----", StringComparison.Ordinal) || pem.Contains("PRIVATE", StringComparison.Ordinal)) throw new FormatException();
        // Only P-256 keys are accepted, matching the ES256 check on alg; any other throws. The
        // key comes back re-exported, as ExportSubjectPublicKeyInfoPem writes it.
        return PemEncoding.WriteString("PUBLIC KEY", NodeIdentityKey.SubjectPublicKeyInfo(pem));
    }

    private static byte[] Decode(string value, int maximum)
    {
        // Only the base64url alphabet is allowed, and a length of 4n+1 can never be valid base64.
        if (value.Length < 1 || value.Length > maximum || value.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_') || value.Length % 4 == 1)
            throw new FormatException();
        // Restores standard base64 and pads to a multiple of 4: six characters become eight, with
        // two "=".
        return Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/').PadRight((value.Length + 3) / 4 * 4, '='));
    }

    private static void Exact(JsonElement value, string[] required, string[] optional)
    {
        if (value.ValueKind != JsonValueKind.Object) throw new FormatException();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
            if (!seen.Add(property.Name) || (!Array.Exists(required, name => string.Equals(name, property.Name, StringComparison.Ordinal)) && !Array.Exists(optional, name => string.Equals(name, property.Name, StringComparison.Ordinal)))) throw new FormatException();
        // Every required name must appear; optional ones may be absent.
        if (required.Any(name => !seen.Contains(name))) throw new FormatException();
    }

    private static string Text(JsonElement value, string name) => value.GetProperty(name).ValueKind == JsonValueKind.String ? value.GetProperty(name).GetString()! : throw new FormatException();
    /// <summary>
    /// Fractional numbers or values outside the long range fail TryGetInt64 and become a
    /// FormatException.
    /// </summary>
    private static long Number(JsonElement value, string name) => value.GetProperty(name).ValueKind == JsonValueKind.Number && value.GetProperty(name).TryGetInt64(out var result) ? result : throw new FormatException();
}

/// <summary>
/// Positional records with value equality over all listed members; they hold no logic here.
/// </summary>
public sealed record IntentRegistrationReceipt(string AccountId, string PrincipalId, int Version, int PrincipalVersion, string Status, string Assurance, bool TestOnly);
public sealed record IntentPrincipalAccountView(string PrincipalId, string Kind, string DisplayName, string VerificationStatus, string? VerificationSource, DateTimeOffset? VerifiedAt, DateTimeOffset? VerificationExpiresAt, int Version, string Assurance, bool TestOnly);
