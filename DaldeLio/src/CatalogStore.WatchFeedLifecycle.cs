/*
 * Manages watch-feed subscriptions in the watch_subscriptions table: creating, listing, rotating,
 * revoking, acknowledging and token-based pulling of match events and mailbox proposals. Each
 * owner-driven change opens a connection and transaction, loads the row through OwnedFeed and
 * FeedRow, and checks the caller's expected version. It then runs an UPDATE that repeats that
 * version in its WHERE clause, so a concurrent change affects no row and becomes FeedConflict. Raw
 * tokens are created, returned once and stored only as FeedTokenHash values, which PullWatchFeed
 * looks up. A cursor holds one sequence position per event source. The final helpers read
 * claimed-resource state from catalog_claims and catalog_requests.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Collections.Generic;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Hosting;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace DaldeLio;

public sealed partial class CatalogStore
{
    /// <summary>
    /// Maps a row whose columns follow the shared SELECT order (0 subscription_id, 1
    /// owner_principal_id, 2 target_service_id, 3 feed_scope, 4 token_version, 5 version, 6 status,
    /// 7 expires_at, 8 cursor_json, 9 revoked_at). Invalid stored state is reported as 409, not
    /// 400, because it was not supplied by the caller.
    /// </summary>
    private static StoredWatchFeed FeedRow(SqliteDataReader row, bool testOnly)
    {
        var scope = row.GetString(3); FeedScope(scope);
        // A NULL cursor reads as (0,0). A stored JSON null deserializes to null and is turned into
        // JsonException, so it gets the same 409 as malformed text. The decoded cursor is then
        // checked by FeedCursor like client input.
        WatchFeedCursor cursor; try { if (row.IsDBNull(8)) cursor = new WatchFeedCursor(0, 0); else { var text = row.GetString(8); Json.ValidateBody(Encoding.UTF8.GetBytes(text)); cursor = JsonSerializer.Deserialize<WatchFeedCursor>(text, Json.Options) ?? throw new JsonException(); } } catch (JsonException) { throw Fault("watch_feed_state_invalid", "The stored subscription cursor is unavailable.", 409); } FeedCursor(cursor);
        var view = new WatchFeedView(row.GetString(0), row.IsDBNull(2) ? null : row.GetString(2), scope, row.GetInt32(4), row.GetInt32(5), row.GetString(6), row.IsDBNull(7) ? null : row.GetString(7), cursor, testOnly);
        // Rows are inserted with both versions at 1, so any lower value or any status other than
        // active or revoked means the row is corrupt.
        if (view.TokenVersion < 1 || view.Version < 1 || view.Status is not ("active" or "revoked")) throw Fault("watch_feed_state_invalid", "The stored subscription state is unavailable.", 409);
        // The owner principal and revoked_at stay outside the view; callers use them for ownership
        // filters and revocation checks.
        return new(row.GetString(1), view, row.IsDBNull(9) ? null : row.GetString(9));
    }
    private StoredWatchFeed OwnedFeed(SqliteConnection db, SqliteTransaction tx, IntentAccountStore accounts, string actor, string id)
    {
        var owner = accounts.OwnerAccount(db, tx, actor);
        // A missing id and an id owned by another account both produce the same 404, so a caller
        // cannot tell foreign subscriptions from absent ones.
        using var select = Store.Cmd(db, "SELECT w.subscription_id,w.owner_principal_id,w.target_service_id,w.feed_scope,w.token_version,w.version,w.status,w.expires_at,w.cursor_json,w.revoked_at FROM watch_subscriptions w WHERE w.subscription_id=$id", ("$id", id)); select.Transaction = tx; using var row = select.ExecuteReader(); if (!row.Read()) throw Fault("not_found", "The subscription is unavailable.", 404);
        var feed = FeedRow(row, accounts.TestOnly);
        // Ownership holds when any principal of the actor's owner account equals the row's owner
        // principal.
        if (!owner.Principals.Any(p => p.PrincipalId == feed.Principal)) throw Fault("not_found", "The subscription is unavailable.", 404);
        return feed;
    }
    /// <summary>
    /// A stale expected version fails here, before any write, and reports the stored version.
    /// </summary>
    private static void FeedExpected(StoredWatchFeed feed, int expected) { if (feed.View.Version != expected) throw FeedConflict(feed.View.Version); }
    /// <summary>
    /// Returns the affected row count. Callers treat anything other than 1 as a lost race on the
    /// version check.
    /// </summary>
    private static int FeedUpdate(SqliteConnection db, SqliteTransaction tx, string sql, params (string, object?)[] values) { using var update = Store.Cmd(db, sql, values); update.Transaction = tx; return update.ExecuteNonQuery(); }

    public WatchFeedTokenReceipt CreateWatchFeed(IntentAccountStore accounts, string actor, WatchFeedCreate input)
    {
        accounts.RequireStore(store);
        if (input is null) throw Fault("watch_feed_invalid", "An explicit subscription request is required.", 400);
        // Target and principal references are optional and are validated only when present.
        FeedScope(input.Scope); if (input.TargetServiceId is not null) FeedId(input.TargetServiceId); if (input.PrincipalRef is not null) FeedId(input.PrincipalRef);
        // A null expiry is allowed and is stored as NULL; only a supplied expiry must lie after
        // the current UTC time.
        if (input.ExpiresAt is { } requestedExpiry && requestedExpiry <= DateTimeOffset.UtcNow) throw Fault("watch_feed_expiry_invalid", "A supplied expiry must be in the future.", 400);
        // MatchFeedPrincipal decides which principal will own the feed, and EnsureIntentMatchFloor
        // runs before any read or write in each mutating path.
        using var db = store.Open(); using var tx = db.BeginTransaction(); var principal = MatchFeedPrincipal(db, tx, accounts, actor, input.TargetServiceId, input.Scope, input.PrincipalRef); EnsureIntentMatchFloor(db, tx);
        WatchFeedView? existing = null;
        // IS rather than = lets a null target match rows whose target_service_id is NULL, so one
        // active untargeted feed per owner and scope is found too.
        using (var select = Store.Cmd(db, "SELECT w.subscription_id,w.owner_principal_id,w.target_service_id,w.feed_scope,w.token_version,w.version,w.status,w.expires_at,w.cursor_json,w.revoked_at FROM watch_subscriptions w WHERE w.owner_principal_id=$owner AND w.feed_scope=$scope AND w.target_service_id IS $target AND w.status='active'", ("$owner", principal), ("$scope", input.Scope), ("$target", input.TargetServiceId))) { select.Transaction = tx; using var row = select.ExecuteReader(); if (row.Read()) existing = FeedRow(row, accounts.TestOnly).View; }
        if (existing is not null)
        {
            var expired = FeedExpired(existing);
            // For an existing active feed, no row is written, the token string is empty and the
            // version is not bumped. The notice differs only by whether the feed has expired.
            tx.Commit(); return new(existing, "", expired ? "This subscription already exists but has expired. No token is replayed. Revoke it and explicitly create a replacement; rotation does not extend expiry." : "This active subscription already exists. Raw tokens are not retained or replayed. Explicitly rotate with its current version if the original token was lost.");
        }
        // The expiry is normalized to UTC in round-trip "O" format before storage, and a new feed
        // starts at cursor (0,0).
        var id = Id("feed-"); var raw = NewFeedToken(); var now = DateTimeOffset.UtcNow.ToString("O"); var ttl = input.ExpiresAt?.ToUniversalTime().ToString("O"); var cursor = new WatchFeedCursor(0, 0);
        // Only the token hash is inserted; token_version and version both start at 1, matching the
        // view returned.
        Run(db, tx, "INSERT INTO watch_subscriptions(subscription_id,owner_principal_id,target_service_id,feed_scope,feed_token_hash,token_version,cursor_json,status,version,created_at,updated_at,expires_at,revoked_at)\r\nVALUES($id,$owner,$target,$scope,$hash,1,$cursor,'active',1,$now,$now,$expires,NULL)", ("$id", id), ("$owner", principal), ("$target", input.TargetServiceId), ("$scope", input.Scope), ("$hash", FeedTokenHash(raw)), ("$cursor", Encode(cursor)), ("$now", now), ("$expires", ttl)); tx.Commit(); return new(new(id, input.TargetServiceId, input.Scope, 1, 1, "active", ttl, cursor, accounts.TestOnly), raw, "This raw token is returned only now. Store it privately; the database retains only its hash. This is a minimal polling feed, not an activated mailbox, email or AI wake-up guarantee.");
    }

    public WatchFeedView[] ListWatchFeeds(IntentAccountStore accounts, string actor)
    {
        // The deferred transaction keeps the listing reads together. The OwnerAccount result is
        // unused; only the call itself runs before the query.
        accounts.RequireStore(store); using var db = store.Open(); using var tx = db.BeginTransaction(true); accounts.OwnerAccount(db, tx, actor);
        // The join keeps only subscriptions whose owner principal has the actor as an 'owner' role
        // account. Revoked and expired rows are included, in creation order with id as tie-break.
        using var select = Store.Cmd(db, "SELECT w.subscription_id,w.owner_principal_id,w.target_service_id,w.feed_scope,w.token_version,w.version,w.status,w.expires_at,w.cursor_json,w.revoked_at FROM watch_subscriptions w JOIN account_principals a ON a.principal_id=w.owner_principal_id AND a.account_id=$actor AND a.role='owner' ORDER BY w.created_at,w.subscription_id", ("$actor", actor));
        select.Transaction = tx; using var row = select.ExecuteReader();
        var feeds = new List<WatchFeedView>();
        while (row.Read()) feeds.Add(FeedRow(row, accounts.TestOnly).View);
        return feeds.ToArray();
    }

    public WatchFeedTokenReceipt RotateWatchFeed(IntentAccountStore accounts, string actor, WatchFeedChange input)
    {
        accounts.RequireStore(store); if (input is null) throw Fault("watch_feed_invalid", "A subscription and expected version are required.", 400); FeedId(input.SubscriptionId); FeedVersion(input.ExpectedVersion);
        // MatchFeedPrincipal is re-run with the stored principal, so rotation also requires that
        // the actor can still act for that principal on this target and scope.
        using var db = store.Open(); using var tx = db.BeginTransaction(); var feed = OwnedFeed(db, tx, accounts, actor, input.SubscriptionId); FeedExpected(feed, input.ExpectedVersion); MatchFeedPrincipal(db, tx, accounts, actor, feed.View.TargetServiceId, feed.View.Scope, feed.Principal);
        // Revoked feeds get 409 and expired feeds 410. Rotation never changes expires_at, so an
        // expired feed can only be replaced.
        if (feed.View.Status != "active" || feed.RevokedAt is not null) throw Fault("watch_feed_revoked", "A revoked subscription cannot be rotated; explicitly create a new subscription.", 409); if (FeedExpired(feed.View)) throw Fault("watch_feed_expired", "Rotation does not extend expiry. Revoke this subscription and explicitly create a replacement.", 410); EnsureIntentMatchFloor(db, tx); var raw = NewFeedToken(); var now = DateTimeOffset.UtcNow.ToString("O");
        var expected = feed.View.Version;
        // The WHERE clause repeats the version, status and revocation checks already made in
        // memory; a change committed in between leaves zero rows updated and raises a conflict.
        if (FeedUpdate(db, tx, "UPDATE watch_subscriptions SET feed_token_hash=$hash,token_version=token_version+1,version=version+1,updated_at=$now WHERE subscription_id=$id AND owner_principal_id=$owner AND version=$v AND status='active' AND revoked_at IS NULL", ("$hash", FeedTokenHash(raw)), ("$now", now), ("$id", input.SubscriptionId), ("$owner", feed.Principal), ("$v", input.ExpectedVersion)) != 1) throw FeedConflict(expected);
        // The returned view mirrors the SQL increments with checked arithmetic; for example, token
        // version 2 and version 5 become 3 and 6.
        var view = feed.View with { TokenVersion = checked(feed.View.TokenVersion + 1), Version = checked(feed.View.Version + 1) }; tx.Commit(); return new(view, raw, "This new token is returned only now; the previous token is immediately invalid. No raw token is retained and expiry is unchanged.");
    }

    public WatchFeedView RevokeWatchFeed(IntentAccountStore accounts, string actor, WatchFeedChange input)
    {
        accounts.RequireStore(store); if (input is null) throw Fault("watch_feed_invalid", "A subscription and expected version are required.", 400); FeedId(input.SubscriptionId); FeedVersion(input.ExpectedVersion);
        // Revoking an already revoked feed returns it unchanged, without a version bump, but only
        // after the expected version matched. Expired feeds can still be revoked.
        using var db = store.Open(); using var tx = db.BeginTransaction(); var feed = OwnedFeed(db, tx, accounts, actor, input.SubscriptionId); FeedExpected(feed, input.ExpectedVersion); if (feed.View.Status == "revoked") { tx.Commit(); return feed.View; } EnsureIntentMatchFloor(db, tx); var now = DateTimeOffset.UtcNow.ToString("O"); if (FeedUpdate(db, tx, "UPDATE watch_subscriptions SET status='revoked',revoked_at=$now,updated_at=$now,version=version+1 WHERE subscription_id=$id AND owner_principal_id=$owner AND version=$v", ("$now", now), ("$id", input.SubscriptionId), ("$owner", feed.Principal), ("$v", input.ExpectedVersion)) != 1) throw FeedConflict(feed.View.Version); var view = feed.View with { Status = "revoked", Version = checked(feed.View.Version + 1) }; tx.Commit(); return view;
    }

    public WatchFeedView AckWatchFeed(IntentAccountStore accounts, string actor, WatchFeedAck input)
    {
        accounts.RequireStore(store); if (input is null) throw Fault("watch_feed_invalid", "An explicit cursor acknowledgement is required.", 400); FeedId(input.SubscriptionId); FeedVersion(input.ExpectedVersion); FeedCursor(input.Cursor);
        // Acknowledgement additionally requires RequireL1 for the actor, and is refused once the
        // feed is revoked.
        using var db = store.Open(); using var tx = db.BeginTransaction(); accounts.RequireL1(db, tx, actor); var feed = OwnedFeed(db, tx, accounts, actor, input.SubscriptionId); FeedExpected(feed, input.ExpectedVersion); if (feed.View.Status != "active" || feed.RevokedAt is not null) throw Fault("watch_feed_revoked", "The subscription is revoked.", 409);
        var target = input.Cursor; var current = feed.View.Cursor; var maximum = MaximumFeedCursor(db, tx, accounts, feed);
        // Each cursor part may only stay or advance, and not past the maximum. With current (10,4)
        // and maximum (25,4), target (20,4) passes, while (9,4) and (26,4) fail.
        if (target.MatchEvents < current.MatchEvents || target.MailboxProposals < current.MailboxProposals || target.MatchEvents > maximum.MatchEvents || target.MailboxProposals > maximum.MailboxProposals) throw Fault("watch_feed_cursor_invalid", "Acknowledgement cannot move backward or beyond this subscription's available events.", 400);
        // An unchanged cursor commits nothing new and keeps the version, so repeating an
        // acknowledgement is harmless.
        if (target == current) { tx.Commit(); return feed.View; }
        EnsureIntentMatchFloor(db, tx); var now = DateTimeOffset.UtcNow.ToString("O");
        if (FeedUpdate(db, tx, "UPDATE watch_subscriptions SET cursor_json=$cursor,updated_at=$now,version=version+1 WHERE subscription_id=$id AND owner_principal_id=$owner AND version=$v AND status='active'", ("$cursor", Encode(target)), ("$now", now), ("$id", input.SubscriptionId), ("$owner", feed.Principal), ("$v", input.ExpectedVersion)) != 1) throw FeedConflict(feed.View.Version);
        // The view carries the acknowledged cursor and a version one higher, matching the UPDATE.
        var view = feed.View with { Cursor = target, Version = checked(feed.View.Version + 1) }; tx.Commit(); return view;
    }

    private WatchFeedCursor MaximumFeedCursor(SqliteConnection db, SqliteTransaction tx, IntentAccountStore accounts, StoredWatchFeed feed)
    {
        // Counts change rows whose event is "intent_match:" followed by a match event id: the
        // first 13 characters are the prefix, and SQLite's 1-based substr from 14 gives the id. A
        // row counts only while it matches the event's current version and need revision, the need
        // is owned by the feed's principal, and it is within the optional target. Mailbox-only
        // feeds skip this and use 0.
        var match = feed.View.Scope == "mailbox_proposals" ? 0L : Convert.ToInt64(Scalar(db, tx, "SELECT COALESCE(max(c.seq),0) FROM changes c JOIN match_events m ON m.match_event_id=substr(c.event,14) JOIN intent_card_owners o ON o.service_id=m.need_service_id WHERE substr(c.event,1,13)='intent_match:' AND c.status_version=m.version AND c.service=m.need_service_id AND c.version=m.need_revision AND o.principal_id=$owner AND ($target IS NULL OR m.need_service_id=$target)", ("$owner", feed.Principal), ("$target", feed.View.TargetServiceId)), CultureInfo.InvariantCulture);
        var mailbox = feed.View.Scope == "match_events" ? 0L : ProposalMailboxMaximum(db, tx, accounts, feed.Principal, feed.View.TargetServiceId);
        // Each part is raised to at least the stored cursor, so the maximum never falls below a
        // position already acknowledged.
        return new(Math.Max(match, feed.View.Cursor.MatchEvents), Math.Max(mailbox, feed.View.Cursor.MailboxProposals));
    }

    private bool TokenFeedCurrentlyAuthorized(SqliteConnection db, SqliteTransaction tx, IntentAccountStore accounts, StoredWatchFeed feed)
    {
        // A token alone is not enough: the owning principal must still be active and, below, still
        // reachable by an owner account.
        if (!MatchPrincipalActive(db, tx, accounts, feed.Principal, false)) return false;
        var target = feed.View.TargetServiceId;
        if (target is not null)
        {
            using var type = Store.Cmd(db, "SELECT s.card_type FROM services s WHERE s.id=$id", ("$id", target)); type.Transaction = tx;
            // A target that no longer exists in services withdraws access, and a capability target
            // also needs a mailbox card.
            if (type.ExecuteScalar() is not string kind) return false;
            if (kind == "capability" && ReadMailboxCard(db, tx, target) is null) return false;
        }
        var owners = new List<string>();
        using (var select = Store.Cmd(db, "SELECT account_id FROM account_principals WHERE principal_id=$owner AND role='owner' ORDER BY account_id", ("$owner", feed.Principal))) { select.Transaction = tx; using var row = select.ExecuteReader(); while (row.Read()) owners.Add(row.GetString(0)); }
        // Owner accounts are tried in account_id order until one resolves to the same principal.
        // Faults with status 400, 401, 403 or 404 only mean that account does not qualify; other
        // faults still propagate.
        foreach (var owner in owners) try { if (MatchFeedPrincipal(db, tx, accounts, owner, feed.View.TargetServiceId, feed.View.Scope, feed.Principal) == feed.Principal) return true; } catch (ApiFault ex) when (ex.Status is 400 or 401 or 403 or 404) { }
        return false;
    }

    public WatchFeedPage PullWatchFeed(IntentAccountStore accounts, string? rawToken, WatchFeedPull input)
    {
        // The limit must be 1 to 1000. The token's format is checked before it is hashed, and all
        // token problems share one refusal.
        accounts.RequireStore(store); if (input is null || input.Limit is < 1 or > 1000) throw Fault("watch_feed_invalid", "Use a feed page limit from 1 to 1000.", 400); if (rawToken is null || !WatchTokenPattern.IsMatch(rawToken)) throw FeedTokenRefused(); using var db = store.Open(); using var tx = db.BeginTransaction(true);
        StoredWatchFeed feed; using (var select = Store.Cmd(db, "SELECT w.subscription_id,w.owner_principal_id,w.target_service_id,w.feed_scope,w.token_version,w.version,w.status,w.expires_at,w.cursor_json,w.revoked_at FROM watch_subscriptions w WHERE w.feed_token_hash=$hash", ("$hash", FeedTokenHash(rawToken)))) { select.Transaction = tx; using var row = select.ExecuteReader(); if (!row.Read()) throw FeedTokenRefused(); feed = FeedRow(row, accounts.TestOnly); }
        // Revoked, expired and no-longer-authorized feeds are refused the same way as unknown
        // tokens.
        if (feed.View.Status != "active" || feed.RevokedAt is not null || FeedExpired(feed.View) || !TokenFeedCurrentlyAuthorized(db, tx, accounts, feed)) throw FeedTokenRefused();
        // The client may pull from any cursor without changing the stored one; only AckWatchFeed
        // persists progress. The part for an event source outside the scope must be zero, as must
        // the mailbox part while ProposalSchema is false.
        var after = input.Cursor ?? feed.View.Cursor; FeedCursor(after); if ((feed.View.Scope == "match_events" && after.MailboxProposals != 0) || (feed.View.Scope == "mailbox_proposals" && after.MatchEvents != 0) || (!ProposalSchema(db, tx) && after.MailboxProposals != 0)) throw Fault("watch_feed_cursor_invalid", "Use only the event sources in this subscription and initialized domain.", 400);
        var events = new List<(long seq, WatchFeedItem item, bool proposal)>();
        // Each source fetches up to limit+1 rows past its own cursor part; the extra row shows
        // whether more remain.
        if (feed.View.Scope != "mailbox_proposals") using (var select = Store.Cmd(db, "SELECT c.seq,m.match_event_id,c.at,m.status,m.version FROM changes c JOIN match_events m ON m.match_event_id=substr(c.event,14) JOIN intent_card_owners o ON o.service_id=m.need_service_id WHERE substr(c.event,1,13)='intent_match:' AND c.status_version=m.version AND c.service=m.need_service_id AND c.version=m.need_revision AND o.principal_id=$owner AND ($target IS NULL OR m.need_service_id=$target) AND c.seq>$after ORDER BY c.seq LIMIT $limit", ("$owner", feed.Principal), ("$target", feed.View.TargetServiceId), ("$after", after.MatchEvents), ("$limit", input.Limit + 1))) { select.Transaction = tx; using var row = select.ExecuteReader(); while (row.Read()) { var status = row.GetString(3); var version = row.GetInt32(4); if (status is not ("new" or "seen" or "acted" or "dismissed" or "archived") || version < 1) throw Fault("watch_feed_state_invalid", "A feed event is unavailable.", 409); events.Add((row.GetInt64(0), new(row.GetString(1), "match_event", row.GetString(2), status, version), false)); } }
        if (feed.View.Scope != "match_events") events.AddRange(ProposalMailboxHints(db, tx, accounts, feed.Principal, feed.View.TargetServiceId, after.MailboxProposals, input.Limit + 1).Select(p => (p.seq, p.item, true)));
        // Both sources are merged by seq and cut to the limit. For limit 2, match seqs 5, 9, 12
        // and proposal seq 7 merge to 5, 7, 9, 12, giving page 5, 7 with more retained.
        events.Sort((a, b) => a.seq.CompareTo(b.seq)); var retained = events.Count > input.Limit; var page = events.Take(input.Limit).ToArray(); var matchAfter = after.MatchEvents; var mailboxAfter = after.MailboxProposals;
        // Each cursor part advances to the last seq taken from its own source, so the example
        // above yields next cursor (5,7), and an untouched source keeps its old value.
        foreach (var item in page) { if (item.proposal) mailboxAfter = item.seq; else matchAfter = item.seq; }
        // The third value is true only when nothing beyond this page was fetched.
        return new(page.Select(i => i.item).ToArray(), new(matchAfter, mailboxAfter), !retained, accounts.TestOnly);
    }

    /// <summary>
    /// Builds the operation key used for claimed-inquiry rows in catalog_requests; for id x it is
    /// the prefix followed by "x:v1".
    /// </summary>
    private static string ClaimedInquiryOperation(string id) => ClaimedInquiryPrefix + id + ":v1";

    /// <summary>
    /// Finds the newest approved claim by this actor whose locator still matches a listing claimed
    /// by the same actor, ordered by decided_at and then id. It returns null when none qualifies.
    /// </summary>
    private static string? CurrentResourceClaim(SqliteConnection db, SqliteTransaction tx, string id, string actor)
        => Scalar(db, tx, "SELECT c.id FROM catalog_claims c JOIN catalog_listings l ON l.service_id=c.service_id WHERE c.service_id=$id AND c.actor=$actor AND c.status='approved' AND c.locator=l.locator_key AND l.provider_subject=c.actor AND l.ownership_state='claimed' ORDER BY c.decided_at DESC,c.id DESC LIMIT 1", ("$id", id), ("$actor", actor)) as string;

    private static ResourceInquiryReceipt? LatestClaimedInquiry(SqliteConnection db, SqliteTransaction tx, string id, string actor)
    {
        // Among this actor's stored responses for the operation, the one with the highest numeric
        // policy_version wins.
        var raw = Scalar(db, tx,
            "SELECT response FROM catalog_requests WHERE actor=$actor AND operation=$operation ORDER BY CAST(json_extract(response,'$.policy_version') AS INTEGER) DESC LIMIT 1",
            ("$actor", actor), ("$operation", ClaimedInquiryOperation(id))) as string;
        if (raw is null) return null;
        var view = Decode<ResourceInquiryReceipt>(raw);
        // A stored receipt with a different schema, another service id or a policy version below 1
        // is treated as inconsistent state (409), not as absent.
        if (view.SchemaVersion != ClaimedInquirySchema || view.ServiceId != id || view.PolicyVersion < 1) throw Fault("resource_inquiry_receipt_invalid", "The retained inquiry-policy receipt is inconsistent.", 409);
        return view;
    }
}
