/*
 * Maps three signed POST endpoints that create, read and list data-handling requests for the
 * calling account. Each handler first calls the local VerifiedWriteAsync, which gates the feature,
 * checks transport and content, reads a body of at most 8 KiB, verifies the account proof and
 * strictly deserializes it. The issuer returned by verification, never a body field, scopes the
 * catalog call, so callers reach only their own records. Only create carries a rate-limit policy.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace DaldeLio;

/// <summary>Intent Card account-data request API.</summary>
public static class IntentDataRequestApi
{
    /// <summary>Create, read and list only the caller's request records.</summary>
    public static void Map(WebApplication app, IntentAccountStore accounts,
        CatalogStore catalog, string origin, bool enabled,
        Func<HttpContext, int, Task<byte[]>> body)
    {
        // Share the low private-write budget with card writes.
        app.MapPost("/api/v1/account/data-requests/create", async (HttpContext c) =>
        {
            var (issuer, request) = await VerifiedWriteAsync<IntentDataRequestCreate>(c);
            // The catalog receives the store and verified issuer and builds the create response.
            return Results.Json(catalog.CreateIntentDataRequest(accounts,
                issuer, request), Json.Options);
        }).RequireRateLimiting("intent-card-writes");
        app.MapPost("/api/v1/account/data-requests/read", async (HttpContext c) =>
        {
            var (issuer, request) = await VerifiedWriteAsync<IntentDataRequestRead>(c);
            // Read validates its body here before the catalog lookup by request id.
            IntentDataRequestContract.Validate(request);
            return Results.Json(catalog.ReadIntentDataRequest(accounts,
                issuer, request.RequestId), Json.Options);
        });
        app.MapPost("/api/v1/account/data-requests/list", async (HttpContext c) =>
        {
            var (issuer, page) = await VerifiedWriteAsync<Page>(c);
            // Paging values come from the body; Page supplies After null and Limit 20 when they
            // are omitted.
            return Results.Json(catalog.ListIntentDataRequests(accounts,
                issuer, page.After, page.Limit), Json.Options);
        });

        async Task<(string Issuer, T Request)> VerifiedWriteAsync<T>(
            HttpContext c)
        {
            // Runs before any check can throw, so every outcome below passes through it.
            IntentAccountApi.PrivateResponse(c);
            // A disabled instance or a missing store yields 503 before transport or body checks.
            if (!enabled || accounts == null || catalog == null)
                throw new ApiFault(503, "intent_data_requests_disabled",
                    "Private data requests are disabled on this instance.");
            IntentAccountApi.SecureTransport(c, origin);
            IntentAccountApi.NoQuery(c);
            if (!c.Request.HasJsonContentType())
                throw new ApiFault(415, "json_required",
                    "Use application/json for this private request.");
            // Only a declared length is checked here; a request without Content-Length (for
            // example, chunked) skips this check and is caught at the next length check.
            if (c.Request.ContentLength is > 8 * 1024)
                throw new ApiFault(413, "payload_too_large",
                    "The bounded private request is too large.");
            var bytes = await body(c, 8 * 1024);
            // Rechecks the bytes actually read, so a 9000-byte body fails even when undeclared.
            if (bytes.Length > 8 * 1024)
                throw new ApiFault(413, "payload_too_large",
                    "The bounded private request is too large.");
            Json.ValidateBody(bytes);
            // The proof is checked against the same raw bytes that are parsed next, so the parsed
            // request is exactly the verified content.
            var verified = IntentAccountProof.Verify(c, accounts, bytes, origin);
            T request;
            try
            {
                // A literal null body deserializes to null and is turned into a JsonException, so
                // it also yields the 400 below.
                request = JsonSerializer.Deserialize<T>(bytes, Wire)
                    ?? throw new JsonException();
            }
            catch (JsonException)
            {
                throw new ApiFault(400, "intent_data_request_invalid",
                    "Use only the supported request fields; do not send credentials, identity documents or attachments.");
            }
            return (verified.Issuer, request);
        }
    }

    /// <summary>
    /// Strict numbers reject quoted values such as "20" for Limit, and unknown members fail
    /// deserialization instead of being ignored.
    /// </summary>
    private static readonly JsonSerializerOptions Wire = new(Json.Options)
    {
        NumberHandling = JsonNumberHandling.Strict,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    public sealed record Page(string After = null, int Limit = 20);
}
