using System.Security.Cryptography;
using System.Text.Json;

namespace CalbeNix.Node;

public sealed partial class PrivateNodeRoot
{
    /// <summary>
    /// The publisher proof a directory write carries as its Bearer token: issued by the owner (the
    /// enrolled publisher), bound to this exact URL, method and body digest, valid for 60 seconds,
    /// with a fresh jti.
    /// </summary>
    public string SignDirectoryRequest(string method, string audience, byte[] body)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return Jws("JWT", Identity.OwnerId, JsonSerializer.SerializeToUtf8Bytes(new
        {
            iss = Identity.OwnerId, jti = Guid.NewGuid().ToString("N"), aud = audience, iat = now, exp = now + 60,
            method, body_sha256 = Convert.ToHexStringLower(SHA256.HashData(body))
        }));
    }
}
