/*
 * Builds and parses relay base URLs made of an origin, a fixed prefix, a node id and a
 * 32-character lowercase hex generation. TryValidateOrigin accepts only a bare HTTPS origin with
 * nothing beyond scheme, host and port. Base composes a URL from validated parts, and Parse
 * reverses it, checking the result against Base again. ParseEndpoint takes the origin from the URL
 * itself instead of an expected one.
 */
namespace CalbeNix.Shared;

public static class RelayAddress
{
    public const string Origin = "https://pelnoro.example";
    public const string Prefix = "/_pelnoro/relay";

    public static bool TryValidateOrigin(string? value, out string origin)
    {
        origin = "";
        // The ordinal comparison with GetLeftPart(Authority) rejects anything Uri would normalize,
        // such as a trailing slash, uppercase host or explicit default port, so the origin comes
        // back exactly as given.
        if (string.IsNullOrEmpty(value) ||
            !Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0 ||
            uri.Query.Length != 0 || uri.Fragment.Length != 0 ||
            uri.AbsolutePath != "/" || uri.Host.Length == 0 ||
            !string.Equals(value, uri.GetLeftPart(UriPartial.Authority), StringComparison.Ordinal))
            return false;
        origin = value;
        return true;
    }

    public static string ValidateOrigin(string? origin) =>
        TryValidateOrigin(origin, out var validated) ? validated : throw new ArgumentException("Exact HTTPS relay origin required.", nameof(origin));

    /// <summary>
    /// Unlike route identifiers, any allowed character may come first, so "." and "..", which as
    /// path segments denote the current or parent directory, are excluded explicitly.
    /// </summary>
    public static bool NodeId(string? value) =>
        value is { Length: >= 1 and <= 100 } &&
        value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_') &&
        value is not ("." or "..");

    /// <summary>
    /// Exactly 32 lowercase hex digits; uppercase A-F fails.
    /// </summary>
    public static bool Hex(string? value) =>
        value is { Length: 32 } && value.All(c => char.IsAsciiDigit(c) || (c >= 'a' && c <= 'f'));

    public static string PathBase(string nodeId, string generation)
    {
        if (!NodeId(nodeId) || !Hex(generation)) throw new ArgumentException("Invalid relay identity.");
        return $"{Prefix}/{nodeId}/{generation}";
    }

    public static string Base(string nodeId, string generation) => Base(Origin, nodeId, generation);
    public static string Base(string origin, string nodeId, string generation) =>
        ValidateOrigin(origin) + PathBase(nodeId, generation);

    public static bool Parse(string? value, out string nodeId, out string generation) =>
        Parse(value, Origin, out nodeId, out generation);

    public static bool Parse(string? value, string expectedOrigin, out string nodeId, out string generation)
    {
        nodeId = generation = "";
        if (!TryValidateOrigin(expectedOrigin, out var normalizedOrigin) ||
            value is null || !value.StartsWith(normalizedOrigin + Prefix + "/", StringComparison.Ordinal)) return false;
        // A trailing slash or an extra segment yields more than two parts and fails the count
        // check.
        var segments = value[(normalizedOrigin + Prefix + "/").Length..].Split('/');
        if (segments.Length != 2 || !NodeId(segments[0]) || !Hex(segments[1])) return false;
        nodeId = segments[0]; generation = segments[1];
        return value == Base(normalizedOrigin, nodeId, generation);
    }

    public static bool ParseEndpoint(string? value, out string origin, out string nodeId, out string generation)
    {
        origin = nodeId = generation = "";
        // The authority comes from Uri's normalized form, so a value with an uppercase host or
        // explicit default port fails Parse's prefix check; origin is set last, only when
        // everything else succeeded.
        return value is not null &&
               Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
               TryValidateOrigin(uri.GetLeftPart(UriPartial.Authority), out var normalizedOrigin) &&
               Parse(value, normalizedOrigin, out nodeId, out generation) &&
               (origin = normalizedOrigin) is { Length: > 0 };
    }
}
