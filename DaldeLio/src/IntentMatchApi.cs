/*
 * Exposes the HTTP routes for private intent matching: watches, match events and feeds. Each route
 * first passes a gate that marks the response private, refuses with 503 when matching is off or a
 * store is missing, and then checks transport and the absence of a query string. Control POSTs
 * read a bounded JSON body and verify the account proof over those exact bytes. They then
 * deserialize the body strictly and hand the verified issuer and the request to the catalog. The
 * feed pull route authenticates with a bearer token rather than an account proof.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace DaldeLio;

public static class IntentMatchApi
{
    /// <summary>
    /// Strict number handling refuses numbers sent as JSON strings, so a field like ExpectedVersion
    /// must arrive as a bare number.
    /// </summary>
    private static readonly JsonSerializerOptions Wire = new(Json.Options) { NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict };
    public static void Map(WebApplication app, IntentAccountStore accounts, CatalogStore catalog, string origin, bool enabled, Func<HttpContext, int, Task<byte[]>> body)
    {
        // PrivateResponse runs before the enabled check, so the 503 refusal is also marked
        // private.
        void Gate(HttpContext c) { IntentAccountApi.PrivateResponse(c); if (!enabled || accounts == null || catalog == null) throw new ApiFault(503, "intent_matching_disabled", "Private matching and feeds are not enabled here."); IntentAccountApi.SecureTransport(c, origin); IntentAccountApi.NoQuery(c); }
        async Task<byte[]> ControlFor(HttpContext c)
        {
            // Size is checked twice: a declared Content-Length over 8192 fails before reading, and
            // the bytes body actually returns are checked again because a request may omit or
            // misstate its length.
            Gate(c); if (!c.Request.HasJsonContentType()) throw new ApiFault(415, "json_required", "Use application/json."); if (c.Request.ContentLength is > 8192) throw new ApiFault(413, "payload_too_large", "This control request is too large."); var b = await body(c, 8192); if (b.Length > 8192) throw new ApiFault(413, "payload_too_large", "This control request is too large."); Json.ValidateBody(b); return b;
        }
        async Task<(string Actor, T Request)> AuthenticatedControl<T>(HttpContext c)
        {
            // Verify receives the raw body bytes, so the proof covers exactly what is then
            // deserialized; a body of JSON null yields null and becomes a 400.
            var b = await ControlFor(c); var auth = IntentAccountProof.Verify(c, accounts!, b, origin); var request = JsonSerializer.Deserialize<T>(b, Wire) ?? throw new ApiFault(400, "match_request_invalid", "An exact control object is required."); return (auth.Issuer, request);
        }
        void Control<T>(string path, Func<string, T, object> action)
        {
            // Every control route shares the "intent-card-writes" rate-limit policy.
            app.MapPost(path, async (HttpContext c) =>
            {
                var (actor, request) = await AuthenticatedControl<T>(c);
                return Results.Json(action(actor, request), Json.Options);
            }).RequireRateLimiting("intent-card-writes");
        }
        Control<IntentWatchStart>("/api/v1/intent-matches/watch/start", (a, q) => catalog!.StartIntentWatch(accounts!, a, q));
        Control<IntentWatchChange>("/api/v1/intent-matches/watch/change", (a, q) => catalog!.ChangeIntentWatch(accounts!, a, q));
        // GET reads have no body, so the proof is verified over an empty byte array.
        app.MapGet("/api/v1/intent-matches/watch/me", (HttpContext c) => { Gate(c); IntentAccountApi.EmptyRead(c); var a = IntentAccountProof.Verify(c, accounts!, Array.Empty<byte>(), origin); return Results.Json(catalog!.ListIntentWatches(accounts!, a.Issuer), Json.Options); });
        Control<IntentMatchList>("/api/v1/intent-matches/events/list", (a, q) => catalog!.ListIntentMatchEvents(accounts!, a, q));
        Control<IntentMatchEventChange>("/api/v1/intent-matches/events/change", (a, q) => catalog!.ChangeIntentMatchEvent(accounts!, a, q));
        Control<WatchFeedCreate>("/api/v1/intent-matches/feeds/create", (a, q) => catalog!.CreateWatchFeed(accounts!, a, q));
        Control<WatchFeedChange>("/api/v1/intent-matches/feeds/rotate", (a, q) => catalog!.RotateWatchFeed(accounts!, a, q));
        Control<WatchFeedChange>("/api/v1/intent-matches/feeds/revoke", (a, q) => catalog!.RevokeWatchFeed(accounts!, a, q));
        Control<WatchFeedAck>("/api/v1/intent-matches/feeds/ack", (a, q) => catalog!.AckWatchFeed(accounts!, a, q));
        app.MapGet("/api/v1/intent-matches/feeds/me", (HttpContext c) => { Gate(c); IntentAccountApi.EmptyRead(c); var a = IntentAccountProof.Verify(c, accounts!, Array.Empty<byte>(), origin); return Results.Json(catalog!.ListWatchFeeds(accounts!, a.Issuer), Json.Options); });
        app.MapPost("/api/v1/intent-matches/feeds/pull", async (HttpContext c) =>
        {
            // auth[7..] drops the seven-character "Bearer " prefix; the prefix match is ordinal
            // and case-sensitive, so "bearer x" is refused with 401.
            var b = await ControlFor(c); var auth = c.Request.Headers.Authorization.ToString(); if (!auth.StartsWith("Bearer ", StringComparison.Ordinal)) throw new ApiFault(401, "feed_token_required", "A private feed token in the Authorization header is required."); var q = JsonSerializer.Deserialize<WatchFeedPull>(b, Wire) ?? throw new ApiFault(400, "feed_request_invalid", "A bounded cursor request is required."); return Results.Json(catalog!.PullWatchFeed(accounts!, auth[7..], q), Json.Options);
        });
    }
}
