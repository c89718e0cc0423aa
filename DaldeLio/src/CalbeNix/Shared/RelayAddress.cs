/*
 * Builds and parses relay endpoint URLs made of an exact HTTPS origin, a fixed prefix, a node id
 * and a 32-character lowercase hex generation. Parse splits a candidate and then requires it to
 * equal the string Base rebuilds from the parts, so only the canonical form passes. ParseEndpoint
 * takes the origin from the value itself rather than from a configured one.
 */
namespace CalbeNix.Shared;

public static class RelayAddress
{
    public const string Origin = "https://pelnoro.com";
    public const string Prefix = "/_pelnoro/relay";

    /// Accepts only an exact HTTPS origin: no userinfo, path, query, or fragment.
    public static bool TryValidateOrigin(string? value, out string origin)
    {
        origin = "";
        // Uri normalizes the authority, so comparing the raw value to GetLeftPart rejects a
        // trailing slash, uppercase host or explicitly written default port.
        if (string.IsNullOrEmpty(value) || !Uri.TryCreate(value, UriKind.Absolute, out var url)
            || url.Scheme != Uri.UriSchemeHttps || url.UserInfo.Length != 0 || url.Query.Length != 0
            || url.Fragment.Length != 0 || url.AbsolutePath != "/" || url.Host.Length == 0
            || !string.Equals(value, url.GetLeftPart(UriPartial.Authority), StringComparison.Ordinal)) return false;
        origin = value;
        return true;
    }
    public static string ValidateOrigin(string? origin)
        => TryValidateOrigin(origin, out var valid) ? valid : throw new ArgumentException("Exact HTTPS relay origin required.", nameof(origin));
    public static bool NodeId(string? value)
        => value is { Length: >= 1 and <= 100 } && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_') && value is not ("." or "..");
    /// <summary>
    /// Uppercase hex letters fail, so every generation has exactly one accepted spelling.
    /// </summary>
    public static bool Hex(string? value) => value is { Length: 32 } && value.All(c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f');
    public static string PathBase(string nodeId, string generation)
        => NodeId(nodeId) && Hex(generation) ? $"{Prefix}/{nodeId}/{generation}" : throw new ArgumentException("Invalid relay identity.");
    public static string Base(string nodeId, string generation) => Base(Origin, nodeId, generation);
    public static string Base(string origin, string nodeId, string generation) => ValidateOrigin(origin) + PathBase(nodeId, generation);
    public static bool Parse(string? value, out string nodeId, out string generation) => Parse(value, Origin, out nodeId, out generation);
    public static bool Parse(string? value, string expectedOrigin, out string nodeId, out string generation)
    {
        nodeId = ""; generation = "";
        // The expected origin is validated first, and the prefix match includes the trailing slash
        // so "/_pelnoro/relayX" cannot match.
        if (!TryValidateOrigin(expectedOrigin, out var origin) || value is null || !value.StartsWith(origin + Prefix + "/", StringComparison.Ordinal)) return false;
        // A trailing slash adds an empty third segment, so the count check rejects it.
        var parts = value[(origin.Length + Prefix.Length + 1)..].Split('/');
        if (parts.Length != 2 || !NodeId(parts[0]) || !Hex(parts[1])) return false;
        nodeId = parts[0]; generation = parts[1];
        // The round trip catches anything Base would not produce from the same parts.
        return value == Base(origin, nodeId, generation);
    }
    public static bool ParseEndpoint(string? value, out string origin, out string nodeId, out string generation)
    {
        origin = ""; nodeId = ""; generation = "";
        // If the host has uppercase letters, the normalized origin passes validation but the
        // prefix match in Parse then fails.
        if (value is null || !Uri.TryCreate(value, UriKind.Absolute, out var url)
            || !TryValidateOrigin(url.GetLeftPart(UriPartial.Authority), out var expected)
            || !Parse(value, expected, out var parsedNodeId, out var parsedGeneration)) return false;
        origin = expected; nodeId = parsedNodeId; generation = parsedGeneration;
        return true;
    }
}
