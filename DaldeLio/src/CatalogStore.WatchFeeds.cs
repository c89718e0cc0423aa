/*
 * Guards and helpers for watch-feed subscriptions. The validators reject a bad scope, id, expected
 * version or cursor by throwing a fault with status 400. A random bearer token is minted and
 * reduced to a SHA-256 hex digest. A stored expiry timestamp decides whether a subscription has
 * lapsed.
 */
namespace DaldeLio;

using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

public sealed partial class CatalogStore
{
    private static void FeedScope(string scope)
    {
        if (scope is not ("all" or "match_events" or "mailbox_proposals"))
            throw Fault("watch_feed_invalid", "Select all, match_events or mailbox_proposals.", 400);
    }

    private static void FeedId(string id)
    {
        if (id is null || !Rules.IdRegex().IsMatch(id))
            throw Fault("watch_feed_invalid", "Use a valid opaque subscription or card reference.", 400);
    }

    private static void FeedVersion(int version)
    {
        if (version < 1)
            throw Fault("watch_feed_invalid", "A positive expected_version is required.", 400);
    }

    private static void FeedCursor(WatchFeedCursor cursor)
    {
        if (cursor is null || cursor.MatchEvents < 0 || cursor.MailboxProposals < 0)
            throw Fault("watch_feed_cursor_invalid", "Use non-negative per-type cursors.", 400);
    }

    private static string NewFeedToken()
    {
        // 32 random bytes encode to 44 Base64 characters ending in one '=' pad. Trimming the pad
        // and swapping '+' and '/' for '-' and '_' leaves a 43-character URL-safe body after the
        // prefix.
        return "wf-" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static string FeedTokenHash(string token)
    {
        // The token's UTF-8 bytes are hashed, so the result is a fixed 64-character lowercase hex
        // string for any token.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
    }

    private static ApiFault FeedTokenRefused() =>
        Fault("watch_feed_token_invalid", "This feed credential is unavailable or no longer authorized.", 401);

    /// <summary>
    /// Unlike the other faults, this one passes the version as an extra argument to the fault.
    /// </summary>
    private static ApiFault FeedConflict(int version) =>
        new(409, "watch_feed_version_conflict", "Read the current subscription before changing its state.", version);

    private static bool FeedExpired(WatchFeedView view)
    {
        // A subscription with no expiry timestamp never lapses.
        if (view.ExpiresAt is null)
            return false;
        // A stored timestamp that cannot be parsed is reported as unavailable state (409) rather
        // than treated as expired or live.
        if (!DateTimeOffset.TryParse(view.ExpiresAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset expires))
            throw Fault("watch_feed_state_invalid", "The subscription state is unavailable.", 409);
        // An expiry equal to the current instant already counts as expired.
        return expires <= DateTimeOffset.UtcNow;
    }
}
