/*
 * Registers the authenticated intent-card HTTP endpoints and one public content-policy endpoint.
 * Every authenticated handler runs Common first. Body-carrying POST handlers then read a
 * size-bounded JSON body and verify the account proof over those exact bytes. GET handlers verify
 * the proof over an empty body. After that the request is deserialized with strict number handling
 * and passed to the catalog store with the verified issuer. The store's result is serialized with
 * Json.Options.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;

namespace DaldeLio;

public static class IntentCardApi
{
    /// <summary>
    /// 98_304 bytes is 96 KiB, the save limit; delete allows 4096 bytes and the list endpoints
    /// allow 2048.
    /// </summary>
    public const int SaveBodyLimit = 98_304;

    public static void Map(WebApplication app, IntentAccountStore? accounts, CatalogStore? catalog, string? origin,
        bool enabled, Func<HttpContext, int, Task<byte[]>> body)
    {
        async Task<byte[]> BoundedBody(HttpContext c, int limit)
        {
            if (!c.Request.HasJsonContentType()) throw new ApiFault(415, "json_required", "Use application/json for an authenticated card request.");
            // A declared Content-Length over the limit is refused before any reading. The length
            // is checked again after reading because the header may be absent or wrong.
            if (c.Request.ContentLength > limit) throw new ApiFault(413, "payload_too_large", "The bounded card request is too large.");
            var b = await body(c, limit);
            if (b.Length > limit) throw new ApiFault(413, "payload_too_large", "The bounded card request is too large.");
            Json.ValidateBody(b); return b;
        }

        // IntentAccountApi.PrivateResponse runs before the enabled check, so it also applies to
        // requests rejected with 503. The later null-forgiving uses of accounts and catalog rely
        // on this method having thrown when either is null.
        static void Common(HttpContext c, bool enabled, IntentAccountStore? accounts, CatalogStore? catalog, string? origin)
        {
            IntentAccountApi.PrivateResponse(c);
            if (!enabled || accounts is null || catalog is null) throw new ApiFault(503, "intent_writing_disabled", "Authenticated card storage is not enabled on this instance.");
            IntentAccountApi.SecureTransport(c, origin); IntentAccountApi.NoQuery(c);
        }
        async Task<Microsoft.AspNetCore.Http.IResult> Save(HttpContext c)
        {
            // The proof is verified over the raw body bytes before any parsing, so the signed
            // bytes are the ones interpreted afterwards.
            Common(c, enabled, accounts, catalog, origin); var b = await BoundedBody(c, SaveBodyLimit); var auth = IntentAccountProof.Verify(c, accounts!, b, origin!);
            using (var doc = JsonDocument.Parse(b))
            {
                var r = doc.RootElement;
                // Shape pre-check: expected_version must be a JSON number that fits an Int32 and
                // is at least 0. For example, 1.5, -1 and "3" all fail here, and so does a missing
                // card or a non-string idempotency_key.
                if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty("card", out _) || !r.TryGetProperty("idempotency_key", out var key) || key.ValueKind != JsonValueKind.String
                    || !r.TryGetProperty("expected_version", out var version) || version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out var expected) || expected < 0)
                    throw new ApiFault(400, "intent_save_invalid", "A card, idempotency_key and non-negative expected_version are required.");
            }
            // OwnerJson's strict number handling also rejects numbers written as strings during
            // typed deserialization.
            var save = JsonSerializer.Deserialize<IntentCardSave>(b, OwnerJson) ?? throw new ApiFault(400, "intent_save_invalid", "An exact card-save request is required.");
            return Microsoft.AspNetCore.Http.Results.Json(catalog!.SaveIntentCard(accounts!, auth.Issuer, save), Json.Options);
        }
        async Task<Microsoft.AspNetCore.Http.IResult> Delete(HttpContext c)
        {
            Common(c, enabled, accounts, catalog, origin); var b = await BoundedBody(c, 4096); var auth = IntentAccountProof.Verify(c, accounts!, b, origin!);
            var delete = JsonSerializer.Deserialize<IntentCardDelete>(b, OwnerJson) ?? throw new ApiFault(400, "intent_delete_invalid", "An exact confirmed card-deletion request is required.");
            return Microsoft.AspNetCore.Http.Results.Json(catalog!.DeleteOwnedIntentCard(accounts!, auth.Issuer, delete), Json.Options);
        }
        async Task<Microsoft.AspNetCore.Http.IResult> Deletions(HttpContext c)
        {
            Common(c, enabled, accounts, catalog, origin); var b = await BoundedBody(c, 2048); var auth = IntentAccountProof.Verify(c, accounts!, b, origin!);
            var request = JsonSerializer.Deserialize<IntentCardDeletionList>(b, OwnerJson) ?? throw new ApiFault(400, "intent_card_deletion_list_invalid", "A bounded owner-deletion receipt page is required.");
            return Microsoft.AspNetCore.Http.Results.Json(catalog!.ListOwnedIntentCardDeletions(accounts!, auth.Issuer, request), Json.Options);
        }
        async Task<Microsoft.AspNetCore.Http.IResult> Mine(HttpContext c)
        {
            Common(c, enabled, accounts, catalog, origin); var b = await BoundedBody(c, 2048); var auth = IntentAccountProof.Verify(c, accounts!, b, origin!);
            var list = JsonSerializer.Deserialize<OwnerList>(b, OwnerJson) ?? throw new ApiFault(400, "intent_list_invalid", "An exact owner-list request is required.");
            // Fields omitted from the JSON take the record defaults, so After is null and Limit is
            // 20.
            return Microsoft.AspNetCore.Http.Results.Json(catalog!.ListOwnedIntentCards(accounts!, auth.Issuer, list.CardType, list.After, list.Limit), Json.Options);
        }
        IResult OwnerCard(HttpContext c, string id, int? version)
        {
            Common(c, enabled, accounts, catalog, origin); IntentAccountApi.EmptyRead(c);
            // Reads carry no body, so the proof is checked over an empty byte array after
            // EmptyRead.
            var auth = IntentAccountProof.Verify(c, accounts!, Array.Empty<byte>(), origin!);
            // The id format is checked only after authentication, and a malformed id gets the same
            // 404 as an unavailable card.
            if (!Rules.IdRegex().IsMatch(id)) throw new ApiFault(404, "not_found", "The card is unavailable.");
            return Microsoft.AspNetCore.Http.Results.Json(catalog!.ReadOwnedIntentCard(accounts!, auth.Issuer, id, version), Json.Options);
        }
        // Calls neither Common nor the proof check, so the policy is served with no authentication
        // and even when card storage is disabled.
        IResult ContentPolicy() => Microsoft.AspNetCore.Http.Results.Json(new Rules.ContentPolicySpec("pelnoro.content-policy.v2.2-text.1", false, true,
            ["pornographic_distribution_or_solicitation", "real_money_gambling_transactions_or_referrals", "real_criminal_trade_recruitment_or_execution", "severe_abuse"], false,
            "bounded_zh_en_public_text_rules; unsupported_media_hidden", "low_risk_provisional_then_once_only_audited_text_disposition", 0, "owner_can_edit_resubmit_pause_or_delete"), Json.Options);
        IResult OwnerPublication(HttpContext c, string id)
        {
            Common(c, enabled, accounts, catalog, origin); IntentAccountApi.EmptyRead(c);
            var auth = IntentAccountProof.Verify(c, accounts!, Array.Empty<byte>(), origin!);
            return Microsoft.AspNetCore.Http.Results.Json(catalog!.ReadOwnedPublicationPolicy(accounts!, auth.Issuer, id), Json.Options);
        }
        IResult OwnerMetrics(HttpContext c, string id)
        {
            Common(c, enabled, accounts, catalog, origin); IntentAccountApi.EmptyRead(c);
            var auth = IntentAccountProof.Verify(c, accounts!, Array.Empty<byte>(), origin!);
            return Microsoft.AspNetCore.Http.Results.Json(catalog!.ReadOwnedIntentCardMetrics(accounts!, auth.Issuer, id), Json.Options);
        }
        IResult DeletionReceipt(HttpContext c, string id)
        {
            Common(c, enabled, accounts, catalog, origin); IntentAccountApi.EmptyRead(c);
            var auth = IntentAccountProof.Verify(c, accounts!, Array.Empty<byte>(), origin!);
            return Microsoft.AspNetCore.Http.Results.Json(catalog!.ReadOwnedIntentCardDeletion(accounts!, auth.Issuer, id), Json.Options);
        }

        // Only save and delete are attached to the "intent-card-writes" rate-limiting policy; the
        // list and read endpoints are not.
        app.MapPost("/api/v1/intent-cards/save", (Delegate)Save).RequireRateLimiting("intent-card-writes");
        app.MapPost("/api/v1/intent-cards/delete", (Delegate)Delete).RequireRateLimiting("intent-card-writes");
        app.MapPost("/api/v1/intent-cards/deletions/list", (Delegate)Deletions);
        app.MapPost("/api/v1/intent-cards/me/list", (Delegate)Mine);
        app.MapGet("/api/v1/content-policy", ContentPolicy);
        app.MapGet("/api/v1/intent-cards/me/{id}/publication", OwnerPublication);
        app.MapGet("/api/v1/intent-cards/me/{id}/metrics", OwnerMetrics);
        app.MapGet("/api/v1/intent-cards/me/{id}/deletion", DeletionReceipt);
        // A null version is passed to the store for the plain card route. The versions route below
        // accepts only integer segments because of its int constraint.
        app.MapGet("/api/v1/intent-cards/me/{id}", (HttpContext c, string id) => OwnerCard(c, id, null));
        app.MapGet("/api/v1/intent-cards/me/{id}/versions/{version:int}", (HttpContext c, string id, int version) => OwnerCard(c, id, version));
    }

    /// <summary>
    /// Copies the shared Json.Options and changes only NumberHandling to Strict.
    /// </summary>
    private static readonly JsonSerializerOptions OwnerJson = new(Json.Options) { NumberHandling = JsonNumberHandling.Strict };
    public sealed record OwnerList(string CardType, string? After = null, int Limit = 20);
}
