/*
 * Registers five POST endpoints under the resource-claims path for claiming a catalog service,
 * reading and verifying that claim, and reading or saving the service's maintenance data. Every
 * handler first runs the shared Authenticate step, which yields the caller's issuer and the raw
 * request bytes. Each handler then deserializes those exact bytes into a small request record and
 * passes the issuer and fields to a CatalogStore method, returning its result as JSON. Writes and
 * verification carry rate-limit policies, while the two read endpoints have none.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;

namespace DaldeLio;

public static class IntentResourceClaimApi
{
    /// <summary>
    /// The writing flag does not stop the routes from being mapped; it is checked on every request
    /// inside Authenticate. The body delegate is called with a byte cap.
    /// </summary>
    public static void Map(WebApplication app, IntentAccountStore accounts, CatalogStore catalog, string origin, bool writing,
        Func<HttpContext, int, Task<byte[]>> body)
    {
        app.MapPost("/api/v1/resource-claims/begin", async (HttpContext context) =>
        {
            var (issuer, raw) = await Authenticate(context, accounts, catalog, origin, writing, body);
            // A body holding only the JSON literal null deserializes to null and becomes a 400
            // here rather than a null reference further on.
            var request = JsonSerializer.Deserialize<BeginRequest>(raw, Json.Options) ??
                throw new ApiFault(400, "resource_claim_invalid", "Missing claim request.");
            return Results.Json(catalog.BeginIntentResourceClaim(accounts, issuer, request.ServiceId, new(request.IdempotencyKey)), Json.Options);
        }).RequireRateLimiting("intent-registration");
        app.MapPost("/api/v1/resource-claims/read", async (HttpContext context) =>
        {
            var (issuer, raw) = await Authenticate(context, accounts, catalog, origin, writing, body);
            var request = JsonSerializer.Deserialize<ClaimRequestBody>(raw, Json.Options) ??
                throw new ApiFault(400, "resource_claim_invalid", "Missing claim reference.");
            return Results.Json(catalog.ReadIntentResourceClaim(accounts, issuer, request.ClaimId), Json.Options);
        });
        app.MapPost("/api/v1/resource-claims/verify", async (HttpContext context) =>
        {
            var (issuer, raw) = await Authenticate(context, accounts, catalog, origin, writing, body);
            var request = JsonSerializer.Deserialize<ClaimRequestBody>(raw, Json.Options) ??
                throw new ApiFault(400, "resource_claim_invalid", "Missing claim reference.");
            // The verify handler fetches public content through a new PublicSourceReader for each
            // request, and that fetch is cancelled when the client disconnects.
            var result = await catalog.VerifyIntentResourceClaimAsync(accounts, issuer, request.ClaimId, new PublicSourceReader(), context.RequestAborted);
            return Results.Json(result, Json.Options);
        }).RequireRateLimiting("intent-registration");
        app.MapPost("/api/v1/resource-claims/maintenance/read", async (HttpContext context) =>
        {
            var (issuer, raw) = await Authenticate(context, accounts, catalog, origin, writing, body);
            var request = JsonSerializer.Deserialize<MaintenanceRead>(raw, Json.Options) ??
                throw new ApiFault(400, "resource_update_invalid", "Missing resource reference.");
            return Results.Json(catalog.ReadIntentResourceMaintenance(accounts, issuer, request.ServiceId), Json.Options);
        });
        app.MapPost("/api/v1/resource-claims/maintenance/save", async (HttpContext context) =>
        {
            // The save handler allows 32768 bytes, four times the 8192 default used by the other
            // endpoints.
            var (issuer, raw) = await Authenticate(context, accounts, catalog, origin, writing, body,
                32768);
            var request = JsonSerializer.Deserialize<IntentResourceMaintenanceEdit>(raw, Json.Options) ??
                throw new ApiFault(400, "resource_update_invalid", "Missing resource update.");
            return Results.Json(catalog.SaveIntentResourceMaintenance(accounts, issuer, request), Json.Options);
        }).RequireRateLimiting("intent-card-writes");
    }

    /// <summary>
    /// The response and transport checks run before the enabled check, so a disabled instance still
    /// applies them. The body is read before the proof is verified because verification takes the
    /// raw bytes. Callers parse the same bytes the proof was checked against.
    /// </summary>
    private static async Task<(string Issuer, byte[] Body)> Authenticate(HttpContext context, IntentAccountStore? accounts, CatalogStore? catalog,
        string origin, bool writing, Func<HttpContext, int, Task<byte[]>> body, int maximum = 8192)
    {
        IntentAccountApi.PrivateResponse(context);
        IntentAccountApi.SecureTransport(context, origin);
        IntentAccountApi.NoQuery(context);
        // Either store may be null here, and this returns 503 instead of failing later.
        if (!writing || accounts is null || catalog is null)
            throw new ApiFault(503, "resource_claims_disabled", "Resource claims are not enabled on this instance.");
        var raw = await body(context, maximum);
        var auth = IntentAccountProof.Verify(context, accounts, raw, origin);
        return (auth.Issuer, raw);
    }

    /// <summary>
    /// These private records give the JSON shape of each request body, read with Json.Options.
    /// </summary>
    private sealed record BeginRequest(string ServiceId, string IdempotencyKey);
    private sealed record ClaimRequestBody(string ClaimId);
    private sealed record MaintenanceRead(string ServiceId);
}
