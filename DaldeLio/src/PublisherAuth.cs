/*
 * Authenticates a publisher request from a three-part bearer token. Header and claims are
 * base64url-decoded JSON, and the claims are bound to the current method, request URL, body hash
 * and a short time window. The signature is then checked against the key the store holds for the
 * issuer. Success yields an AuthInfo, and every failure surfaces as one 401 ApiFault.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using CalbeNix.Node;

namespace DaldeLio;

public static class PublisherAuth {
    private static byte[] Decode(string s) {
        // Inputs longer than 12000 characters are rejected before any decoding.
        if (s.Length > 12000) throw new FormatException();
        // Maps base64url to standard base64 and restores padding by rounding the length up to a
        // multiple of four, so a 10-character part is padded to 12 with two '='.
        return Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/').PadRight((s.Length + 3) / 4 * 4, '='));
    }
    /// <summary>
    /// Missing claims, wrong JSON types and bad base64 all throw inside the try and become the same
    /// 401 fault, while an ApiFault raised inside passes through unchanged.
    /// </summary>
    public static AuthInfo Verify(HttpContext ctx, Store store, byte[] body, string baseUrl) {
        try {
            var h = ctx.Request.Headers.Authorization.ToString();
            if (!h.StartsWith("Bearer ", StringComparison.Ordinal)) throw new FormatException();
            var p = h[7..].Split('.');
            if (p.Length != 3) throw new FormatException();
            using var hd = JsonDocument.Parse(Decode(p[0]));
            // Only ES256 headers are accepted, and any header that carries a crit member is
            // refused.
            if (hd.RootElement.GetProperty("alg").GetString() != "ES256" || hd.RootElement.TryGetProperty("crit", out _)) throw new FormatException();
            using var c = JsonDocument.Parse(Decode(p[1]));
            var cl = c.RootElement;
            var iss = cl.GetProperty("iss").GetString()!;
            var jti = cl.GetProperty("jti").GetString()!;
            var aud = cl.GetProperty("aud").GetString()!;
            var exp = cl.GetProperty("exp").GetInt64();
            var iat = cl.GetProperty("iat").GetInt64();
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // With now = 1000, iat must lie in 700..1030, exp must be at least 1000 and at most
            // iat + 300, and aud must equal baseUrl without trailing slashes plus the request
            // path, so base "B/" and path "/p" require "B/p".
            if (!Rules.IdRegex().IsMatch(iss) || jti.Length < 16 || jti.Length > 100 || exp < now || iat > now + 30 || iat < now - 300 || exp - iat > 300 || exp <= iat || aud != baseUrl.TrimEnd('/') + ctx.Request.Path || cl.GetProperty("method").GetString() != ctx.Request.Method) throw new FormatException();
            var digest = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
            if (cl.GetProperty("body_sha256").GetString() != digest) throw new FormatException();
            var pem = store.Key(iss) ?? throw new FormatException();
            if (!NodeIdentityKey.Verify(pem, Encoding.ASCII.GetBytes(p[0] + "." + p[1]), Decode(p[2]))) throw new FormatException();
            // Digest joins method, path and body hash, for example "POST:/p:" followed by 64
            // lowercase hex digits.
            return new(iss, jti, ctx.Request.Method + ":" + ctx.Request.Path + ":" + digest, exp);
        } catch (Exception ex) when (ex is not ApiFault) { throw new ApiFault(401, "invalid_publisher_proof", "公告更新需要已登记发布者的有效签名；不要提交私人密钥。"); }
    }
}
