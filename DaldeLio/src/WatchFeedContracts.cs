/*
 * Declares immutable record types for a watch feed's subscriptions, cursors, pages and tokens,
 * with no logic beyond what records generate.
 */
namespace DaldeLio;

/// <summary>
/// Both positions default to zero, so new WatchFeedCursor() equals new WatchFeedCursor(0, 0) by
/// value.
/// </summary>
public sealed record WatchFeedCursor(long MatchEvents = 0, long MailboxProposals = 0);
public sealed record WatchFeedAck(string SubscriptionId, int ExpectedVersion, WatchFeedCursor Cursor);
/// <summary>
/// ExpiresAt is a string here, unlike the DateTimeOffset in WatchFeedCreate.
/// </summary>
public sealed record WatchFeedView(string SubscriptionId, string TargetServiceId, string Scope, int TokenVersion, int Version, string Status, string ExpiresAt, WatchFeedCursor Cursor, bool TestOnly);
public sealed record WatchFeedTokenReceipt(WatchFeedView Subscription, string Token, string Notice);
/// <summary>
/// A default pull has no cursor and a Limit of 50, and the record does not check Limit's range.
/// </summary>
public sealed record WatchFeedPull(WatchFeedCursor? Cursor = null, int Limit = 50);
public sealed record WatchFeedItem(string EventId, string Type, string OccurredAt, string Status, int Version);
public sealed record WatchFeedPage(WatchFeedItem[] Items, WatchFeedCursor NextCursor, bool End, bool TestOnly);
/// <summary>
/// TargetServiceId and PrincipalRef are optional narrowing; a null ExpiresAt asks for no expiry.
/// </summary>
public sealed record WatchFeedCreate(string Scope, string? TargetServiceId = null, string? PrincipalRef = null, DateTimeOffset? ExpiresAt = null);
public sealed record WatchFeedChange(string SubscriptionId, int ExpectedVersion);
