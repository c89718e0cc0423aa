/*
 * Fixes the media service identity and resource id format used by the media routes.
 */
namespace CalbeNix.Node;

public static class NodeMediaContract
{
    public const string ServiceId = "reference.media.read.v1", ServiceVersion = "1", Action = "read";
    public static bool IsRead(string service, string version, string action) => service == ServiceId && version == ServiceVersion && action == Action;

    /// <summary>
    /// Requires 38 characters: "media-" (6) plus 32 lowercase hex digits, so uppercase hex fails.
    /// </summary>
    public static bool ResourceId(string? id) => id is { Length: 38 } && id.StartsWith("media-", StringComparison.Ordinal) && id[6..].All(char.IsAsciiHexDigitLower);
}

public sealed record NodeMediaGrantInfo(string GrantId, int RemainingReads, DateTimeOffset ExpiresAt);
