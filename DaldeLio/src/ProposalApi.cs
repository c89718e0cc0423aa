/*
 * Registers the HTTP endpoints of the private proposal mailbox and passes each request to the
 * catalog store. Every route first runs the local private check. That check marks the response
 * private, fails with 503 when the feature or its stores are off, requires secure transport for
 * the origin and refuses query strings. POST bodies go through typed, which checks the JSON
 * content type and a 65536-byte cap, validates the body, verifies the proof over the raw bytes to
 * get the issuer, and then deserializes strictly. GET routes verify the same proof over an empty
 * body.
 */
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaldeLio;

public static class ProposalApi {
    /// <summary>
    /// Strict number handling rejects numbers sent as JSON strings instead of converting them.
    /// </summary>
    private static readonly JsonSerializerOptions Wire = new(Json.Options) {
        NumberHandling = JsonNumberHandling.Strict
    };

    public static void Map(WebApplication app, IntentAccountStore accounts, CatalogStore catalog, string origin,
        bool enabled, bool candidatesEnabled, string candidateRoot, string exportRoot,
        Func<HttpContext, int, Task<byte[]>> body) {
        void @private(HttpContext c) {
            IntentAccountApi.PrivateResponse(c);
            if (!enabled || accounts is null || catalog is null)
                throw new ApiFault(503, "proposal_mailbox_disabled",
                    "Structured private proposals are not enabled here.");
            IntentAccountApi.SecureTransport(c, origin);
            IntentAccountApi.NoQuery(c);
        }
        async Task<(string Issuer, T Value)> typed<T>(HttpContext c) {
            @private(c);
            if (!c.Request.HasJsonContentType())
                throw new ApiFault(415, "json_required", "Use application/json.");
            // The declared length lets an oversized request fail before it is read. The bytes
            // actually read are checked again because the header may be missing or wrong.
            if (c.Request.ContentLength is > 65536)
                throw new ApiFault(413, "payload_too_large", "The bounded proposal request is too large.");
            byte[] raw = await body(c, 65536);
            if (raw.Length > 65536)
                throw new ApiFault(413, "payload_too_large", "The bounded proposal request is too large.");
            Json.ValidateBody(raw);
            // The proof is verified over the exact bytes received and before deserialization, so
            // it covers the body as sent and not a re-encoded value.
            AuthInfo auth = IntentAccountProof.Verify(c, accounts, raw, origin);
            // A literal JSON null deserializes to null and becomes a 400.
            return (auth.Issuer, JsonSerializer.Deserialize<T>(raw, Wire)
                ?? throw new ApiFault(400, "proposal_request_invalid", "A typed exploratory proposal is required."));
        }
        // Each POST route registered here shares the intent-card-writes rate-limit policy and
        // returns the action's result as JSON. The GET routes below are not rate limited.
        void action<T>(string path, Func<string, T, object> action) {
            app.MapPost(path, async (HttpContext c) => {
                var value = await typed<T>(c);
                return Results.Json(action(value.Issuer, value.Value), Json.Options);
            }).RequireRateLimiting("intent-card-writes");
        }

        action<ProposalBroadcastStart>("/api/v1/proposals/broadcast/start", (a, q) => {
            // This check runs after typed, so authentication and parsing fail first and a
            // disabled-snapshot 503 is seen only by verified callers.
            if (!candidatesEnabled)
                throw new ApiFault(503, "candidate_snapshots_disabled",
                    "Broadcasts require the existing private candidate-snapshot capability.");
            return catalog.StartProposalBroadcast(accounts, a, q, candidateRoot);
        });
        action<ProposalBroadcastChange>("/api/v1/proposals/broadcast/change", (a, q) =>
            catalog.ChangeProposalBroadcast(accounts, a, q));
        action<ProposalInboxRead>("/api/v1/proposals/inbox/read", (a, q) =>
            catalog.ReadProposalInbox(accounts, a, q));
        action<ProposalReply>("/api/v1/proposals/reply", (a, q) =>
            catalog.ReplyProposal(accounts, a, q));
        action<ProposalTargetAck>("/api/v1/proposals/targets/ack", (a, q) =>
            catalog.AckProposalTarget(accounts, a, q));
        action<ProposalMessageChange>("/api/v1/proposals/messages/change", (a, q) =>
            catalog.ChangeProposalMessage(accounts, a, q));
        action<ProposalExportCreate>("/api/v1/proposals/exports/create", (a, q) =>
            catalog.CreateProposalExport(accounts, a, q, exportRoot));
        app.MapGet("/api/v1/proposals/broadcast/me", (HttpContext c) => {
            @private(c);
            IntentAccountApi.EmptyRead(c);
            // An empty byte array stands in for the absent body, so reads still carry a verified
            // proof and an issuer.
            AuthInfo auth = IntentAccountProof.Verify(c, accounts, Array.Empty<byte>(), origin);
            return Results.Json(catalog.ListProposalBroadcasts(accounts, auth.Issuer), Json.Options);
        });
        app.MapGet("/api/v1/proposals/exports/{id}/artifacts/{sha}/{format}", (HttpContext c,
            string id, string sha, string format) => {
            @private(c);
            IntentAccountApi.EmptyRead(c);
            AuthInfo auth = IntentAccountProof.Verify(c, accounts, Array.Empty<byte>(), origin);
            Stream file = catalog.OpenProposalExport(accounts, auth.Issuer, id, sha, format, exportRoot);
            // Any format other than sqlite is served as gzip, and the download name is the id
            // followed by the format.
            return Results.File(file, format == "sqlite" ? "application/vnd.sqlite3" : "application/gzip",
                id + "." + format);
        });
    }
}
