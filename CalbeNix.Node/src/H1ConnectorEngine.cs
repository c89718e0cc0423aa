using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CalbeNix.Node;

public sealed class H1LocalAuthority
{
    readonly object sync = new();
    string? bootstrap;
    string? session;
    DateTimeOffset bootstrapExpiry;
    DateTimeOffset sessionExpiry;
    public H1LocalAuthority(DateTimeOffset? now = null)
    {
        bootstrap = NewToken();
        // This property keeps only the first token, so a later IssueBootstrap does not change it.
        BootstrapFragment = bootstrap;
        bootstrapExpiry = (now ?? DateTimeOffset.UtcNow).AddMinutes(10);
    }
    public string BootstrapFragment { get; }
    internal string IssueBootstrap(DateTimeOffset? now = null)
    {
        lock (sync)
        {
            bootstrap = NewToken();
            bootstrapExpiry = (now ?? DateTimeOffset.UtcNow).AddMinutes(10);
            return bootstrap;
        }
    }
    public string Exchange(string? candidate, DateTimeOffset? now = null)
    {
        lock (sync)
        {
            var time = now ?? DateTimeOffset.UtcNow;
            // An expired, consumed or mismatched bootstrap token all raise the same fault.
            if (time >= bootstrapExpiry || bootstrap is null || candidate is null || !Equal(candidate, bootstrap)) throw H1ConnectorProtocol.Fault("connector_bootstrap_invalid");
            // Clearing the bootstrap token makes it single-use, so a second Exchange fails until
            // IssueBootstrap runs again.
            bootstrap = null;
            session = NewToken();
            sessionExpiry = time.AddMinutes(30);
            return session;
        }
    }
    public bool Authorize(string? candidate, DateTimeOffset? now = null)
    {
        // Expiry is strict, so a check made exactly at sessionExpiry fails.
        lock (sync) return session is not null && (now ?? DateTimeOffset.UtcNow) < sessionExpiry && candidate is not null && Equal(candidate, session);
    }
    public static bool ExactLocalRequest(string? host, string? origin, int port, bool mutation)
        => host == "127.0.0.1:" + port && (mutation ? origin == "http://127.0.0.1:" + port : origin is null || origin == "http://127.0.0.1:" + port);
    /// <summary>
    /// Turns 32 random bytes into 43 URL-safe base64 characters with no padding.
    /// </summary>
    static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static bool Equal(string left, string right) => left.Length == right.Length && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(left), Encoding.UTF8.GetBytes(right));
}
/// <summary>
/// When CapabilityKind is null, it is left out of the serialized JSON.
/// </summary>
public sealed record H1ConnectorBinding(
    string SiteOrigin,
    string BindingToken,
    bool Paused,
    bool RevokeRequested,
    bool Revoked,
    string? PrincipalId = null,
    string? CredentialFile = null,
    string? PermissionId = null,
    DateTimeOffset? ExpiresAt = null,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? CapabilityKind = null);
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class H1ExecutableDigest
{
    public static string Current()
    {
        var location = typeof(FixedHttpAdapter).Assembly.Location;
        // If the assembly has no file location, the process executable path is hashed instead.
        if (string.IsNullOrEmpty(location)) location = Environment.ProcessPath ?? throw H1ConnectorProtocol.Fault("connector_binary_unavailable");
        using var stream = File.OpenRead(location);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
