/*
 * Maps three POST endpoints for email sign-in: begin, complete and device sign-out. Each handler
 * first runs Ready's checks and reads the body through the supplied delegate. It then requires a
 * JSON object with exactly the named fields and verifies the signed request with
 * IntentAccountProof. Only then does it call IntentEmailLogin or the account store. All
 * request-shape errors share one 400 fault.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace DaldeLio;

public static class IntentEmailApi
{
    public static void Map(WebApplication app, IntentAccountStore? accounts, IntentEmailLogin? login,
        string origin, Func<HttpContext,int,Task<byte[]>> body)
    {
        app.MapPost("/api/v1/account/email/begin", async (HttpContext context) => {
            var domain = Ready(context, accounts, login, origin);
            // The body delegate gets 16384 here and 1024 for sign-out.
            var bytes = await body(context, 16384);
            using var input = Parse(bytes, "email", "public_key_pem", "remember_device");
            var root = input.RootElement; var key = Text(root, "public_key_pem");
            IntentAccountProof.VerifyRegistration(context, bytes, origin, key);
            var remember = root.GetProperty("remember_device");
            // Only a JSON true or false is accepted; "true" as a string or 1 is rejected with the
            // 400 fault.
            if (remember.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw Invalid();
            var challenge = await domain.BeginAsync(Text(root, "email"), key, remember.GetBoolean(), context.RequestAborted);
            return Results.Json(challenge, Json.Options);
        }).RequireRateLimiting("intent-registration");

        app.MapPost("/api/v1/account/email/complete", async (HttpContext context) => {
            var domain = Ready(context, accounts, login, origin);
            var bytes = await body(context, 16384);
            using var input = Parse(bytes, "email", "public_key_pem", "challenge_id", "code");
            var root = input.RootElement; var key = Text(root, "public_key_pem");
            IntentAccountProof.VerifyRegistration(context, bytes, origin, key);
            return Results.Json(domain.Complete(Text(root, "challenge_id"), Text(root, "email"), key, Text(root, "code")), Json.Options);
        }).RequireRateLimiting("intent-email-complete");

        app.MapPost("/api/v1/account/email/logout", async (HttpContext context) => {
            // Ready's result is discarded, but it throws when accounts is null, which makes the
            // later accounts! uses reachable only with a store.
            Ready(context, accounts, login, origin);
            var bytes = await body(context, 1024);
            using var input = Parse(bytes, "device_key_id");
            var id = Text(input.RootElement, "device_key_id");
            var auth = IntentAccountProof.Verify(context, accounts!, bytes, origin);
            // Drops the first seven header characters and takes the segment before the first dot.
            // It then turns base64url into base64 and pads it; a 10-character segment pads to
            // (10+3)/4*4 = 12, adding two '='.
            using var document = JsonDocument.Parse(Convert.FromBase64String(context.Request.Headers.Authorization.ToString()[7..]
                .Split('.')[0].Replace('-', '+').Replace('_', '/').PadRight((context.Request.Headers.Authorization.ToString()[7..].Split('.')[0].Length + 3)/4*4, '=')));
            // The decoded header's kid must equal the device_key_id in the body before that device
            // is revoked.
            if (!document.RootElement.TryGetProperty("kid", out var kid) || kid.GetString() != id)
                throw new ApiFault(403, "email_device_mismatch", "Sign-out must be signed by that same device key.");
            return Results.Json(accounts!.RevokeEmailDevice(auth.Issuer, id), Json.Options);
        });
    }
    private static IntentEmailLogin Ready(HttpContext context, IntentAccountStore? accounts, IntentEmailLogin? login, string origin)
    {
        IntentAccountApi.PrivateResponse(context); IntentAccountApi.NoQuery(context); IntentAccountApi.SecureTransport(context, origin);
        // These checks run before the body is read, so a disabled feature answers 503 without
        // consuming the request.
        if (accounts is null || login is null) throw new ApiFault(503, "email_login_disabled",
            "Email sign-in is not enabled; no email has been sent. Existing authorized account-key access remains available.");
        return login;
    }
    private static JsonDocument Parse(byte[] bytes, params string[] fields)
    {
        try {
            Json.ValidateBody(bytes);
            var document = JsonDocument.Parse(bytes,new JsonDocumentOptions{MaxDepth=4});
            var root=document.RootElement;
            // The count check also rejects repeated names. With "email" twice the object has one
            // member too many, and a missing field fails TryGetProperty even if a duplicate evens
            // the count.
            if(root.ValueKind!=JsonValueKind.Object||root.EnumerateObject().Count()!=fields.Length||
               fields.Any(f=>!root.TryGetProperty(f, out _)) || root.EnumerateObject().Any(p=>!fields.Contains(p.Name,StringComparer.Ordinal))){
                // The document is disposed here because the caller never receives it on failure.
                document.Dispose(); throw Invalid();
            }
            return document;
        } catch (JsonException) { throw Invalid(); }
    }
    private static string Text(JsonElement value,string name) {
        // Parse has already ensured the property exists, so only a non-string type reaches this
        // 400.
        if(value.GetProperty(name).ValueKind!=JsonValueKind.String) throw Invalid();
        return value.GetProperty(name).GetString()!;
    }
    private static ApiFault Invalid() => new(400,"email_login_request_invalid","Use only the documented email sign-in fields with their correct types; do not submit passwords, private keys, identity documents or account verification flags.");
}
