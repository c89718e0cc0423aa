/*
 * Maps private account routes (status, registration, owner read and owner export) onto the web
 * app, after handing the email routes to IntentEmailApi.Map with the same store, origin and body
 * reader. Each route first calls PrivateResponse so replies carry no-store headers, then runs
 * guard helpers that throw ApiFault when the store is disabled, when plain HTTP comes from off
 * loopback, or when a query string or unexpected body is present. Registration reads a bounded
 * body and checks its JSON shape field by field. It then verifies a request proof over those exact
 * bytes before the store records a pending account. Owner routes learn who the caller is only from
 * IntentAccountProof.Verify and pass its Issuer to the store.
 */
using System.Text;
using System.Text.Json;

namespace DaldeLio;

public static class IntentAccountApi
{
    /// <summary>
    /// 16 * 1024 = 16384 bytes, used three ways: as a Content-Length precheck, as the read cap
    /// given to the body delegate, and as a recheck on the bytes that delegate returns.
    /// </summary>
    public const int RegistrationBodyLimit = 16 * 1024;

    public static void Map(
        WebApplication app,
        IntentAccountStore? accounts,
        string origin,
        Func<HttpContext, int, Task<byte[]>> body,
        bool cardWritingEnabled = false,
        bool proposalMailboxEnabled = false,
        IntentEmailLogin? emailLogin = null)
    {
        IntentEmailApi.Map(app, accounts, emailLogin, origin, body);

        // The status route works even when accounts is null and skips SecureTransport, so it
        // answers over plain HTTP. Its flags are derived from which dependencies were passed; for
        // example, a store with no emailLogin yields active_login_method
        // "pending_key_control_only" and email_delivery "not_enabled".
        app.MapGet("/api/v1/account/status", (HttpContext context) =>
        {
            PrivateResponse(context);
            NoQuery(context);
            EmptyRead(context);
            return Results.Json(new
            {
                registration_available = accounts is not null,
                active_login_method = accounts is null ? "not_enabled" : emailLogin is null
                    ? "pending_key_control_only"
                    : "email_code",
                email_login_available = emailLogin is not null,
                email_delivery = emailLogin is null
                    ? "not_enabled"
                    : emailLogin.TestOnly ? "local_fixture_no_real_email" : "transactional_email",
                authority_model = "ES256 request proof bound to origin, exact path, method and body; " +
                    "not a browser login session",
                access_semantics = emailLogin is null
                    ? "Email delivery is not configured; existing authorized keys remain usable"
                    : "Email-code control establishes L1 only; it never grants a principal identity badge",
                verification_semantics = "No automatic real-principal verification is provided by these routes",
                verification_needs_real_email = emailLogin is not null && !emailLogin.TestOnly,
                persistent_network_sync = false,
                account_private_data = new
                {
                    stored_field_categories = new[]
                    {
                        "email", "public_key", "principal_display_name",
                        "verification_status_and_opaque_audit_references"
                    },
                    access = "authenticated owner or trusted local operator only; never the public directory",
                    modification = "not_configured_by_these_routes",
                    deletion = "signed owner data-request routes when enabled, plus operator contact in /privacy; " +
                        "received/needs_info/rejected never claim correction or erasure",
                    export = "owner_account_summary_only",
                    not_exported_or_published = "identity documents, private keys, passwords or private task files"
                },
                automatic_expiry = false,
                task_card_writing = cardWritingEnabled && accounts is not null,
                test_fixture_disclosed = accounts?.TestOnly ?? false,
                direct_human_proposals = proposalMailboxEnabled,
                statement = "Pending registration is not L1 or L2. No public account list, counts or personal " +
                    "information is returned. Test-only evidence never represents a real participant."
            }, DaldeLio.Json.Options);
        });

        app.MapPost("/api/v1/account/register", async (HttpContext context) =>
        {
            PrivateResponse(context);
            // Enabled runs before SecureTransport, so a disabled instance reports 503 whatever the
            // transport.
            var domain = Enabled(accounts);
            SecureTransport(context, origin);
            NoQuery(context);
            if (!context.Request.HasJsonContentType())
                throw new ApiFault(415, "json_required", "Account registration requires application/json.");
            // A missing Content-Length (for example a chunked body) gives null and passes this
            // check, so the limit then rests on the body delegate and the length check below.
            if (context.Request.ContentLength is > RegistrationBodyLimit)
                throw new ApiFault(413, "payload_too_large", "Account registration exceeds the bounded request limit.");
            byte[] bytes;
            JsonDocument document;
            try
            {
                bytes = await body(context, RegistrationBodyLimit);
                if (bytes.Length > RegistrationBodyLimit)
                    throw new ApiFault(413, "payload_too_large", "Account registration exceeds the bounded request limit.");
                DaldeLio.Json.ValidateBody(bytes);
                // Malformed JSON, or nesting deeper than 4 levels, makes Parse throw
                // JsonException, which is turned into the same generic 400 as any other shape
                // error.
                document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 4 });
            }
            catch (JsonException)
            {
                throw InvalidRegistration();
            }
            // Disposing the document releases its pooled buffers; every string the handler needs
            // is read with GetString inside this block first.
            using (document)
            {
                var input = document.RootElement;
                string[] allowed = ["public_key_pem", "email", "display_name", "principal_kind", "idempotency_key"];
                if (input.ValueKind is not JsonValueKind.Object)
                    throw InvalidRegistration();
                // JsonDocument keeps duplicate property names, so this set catches them with
                // ordinal comparison. For example, {"email":"a","email":"b"} fails on the second
                // email because Add returns false. Unknown names and non-string values are
                // rejected in the same test.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var field in input.EnumerateObject())
                {
                    if (!allowed.Contains(field.Name, StringComparer.Ordinal) || !seen.Add(field.Name) ||
                        field.Value.ValueKind is not JsonValueKind.String)
                        throw InvalidRegistration();
                }
                // After the loop every seen name is allowed and unique, so this check makes all
                // five fields required.
                if (allowed.Any(field => !seen.Contains(field)))
                    throw InvalidRegistration();
                // GetProperty cannot miss and GetString cannot return null here, because each name
                // was seen exactly once with a String value.
                string Field(string name) => input.GetProperty(name).GetString()!;

                var publicKeyPem = Field("public_key_pem");
                // The proof is checked against the raw request bytes and the public key taken from
                // the same body before the store is touched, so a request that fails verification
                // never reaches RegisterPending.
                IntentAccountProof.VerifyRegistration(context, bytes, origin, publicKeyPem);
                var receipt = domain.RegisterPending(publicKeyPem, Field("email"), Field("display_name"),
                    Field("principal_kind"), Field("idempotency_key"));
                return Results.Json(receipt, DaldeLio.Json.Options);
            }
        }).RequireRateLimiting("intent-registration");

        app.MapGet("/api/v1/account/me", (HttpContext context) =>
        {
            PrivateResponse(context);
            var domain = Enabled(accounts);
            SecureTransport(context, origin);
            NoQuery(context);
            EmptyRead(context);
            // The account is chosen only from the verified proof's Issuer, never from
            // client-supplied parameters, which NoQuery and EmptyRead have already ruled out.
            var auth = IntentAccountProof.Verify(context, domain, [], origin);
            return Results.Json(domain.OwnerAccount(auth.Issuer), DaldeLio.Json.Options);
        });

        app.MapGet("/api/v1/account/me/export", (HttpContext context) =>
        {
            PrivateResponse(context);
            var domain = Enabled(accounts);
            SecureTransport(context, origin);
            NoQuery(context);
            EmptyRead(context);
            var auth = IntentAccountProof.Verify(context, domain, [], origin);
            // The export wraps the same OwnerAccount summary that /me returns, adding a schema
            // label and a scope note. Results.File sends it as a download named
            // pelnoro-owner-account.json.
            object export = new
            {
                schema = "pelnoro.owner-account-export.v1",
                scope = "owner_account_summary_only",
                owner_account = domain.OwnerAccount(auth.Issuer),
                not_included = "This contains only the authenticated account summary and its associated " +
                    "principal summaries. It is not an export of all user data, private cards, research, " +
                    "verification evidence or mailbox content."
            };
            return Results.File(Encoding.UTF8.GetBytes(DaldeLio.Json.String(export)),
                "application/json; charset=utf-8", "pelnoro-owner-account.json");
        });
    }

    private static void NoStore(HttpContext context)
    {
        context.Response.Headers.CacheControl = "private, no-store";
        context.Response.Headers.Pragma = "no-cache";
        if (!context.Response.Headers.Vary.ToString().Split(',')
                .Any(value => value.Trim().Equals("Authorization", StringComparison.OrdinalIgnoreCase)))
            context.Response.Headers.Append("Vary", "Authorization");
    }

    /// <summary>
    /// The headers are applied now and again in an OnStarting callback, so they are back in place
    /// at the moment headers are sent, even if something changed them in between.
    /// </summary>
    internal static void PrivateResponse(HttpContext context)
    {
        NoStore(context);
        context.Response.OnStarting(() =>
        {
            NoStore(context);
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Returns the non-null store, or throws a 503 fault so each route's later code can rely on a
    /// store being present.
    /// </summary>
    private static IntentAccountStore Enabled(IntentAccountStore? accounts) =>
        accounts ?? throw new ApiFault(503, "intent_accounts_disabled",
            "Private account registration and reads are not enabled on this instance.");

    internal static void SecureTransport(HttpContext context, string origin)
    {
        if (context.Request.IsHttps)
            return;
        var remote = context.Connection.RemoteIpAddress;
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var configured) || !configured.IsLoopback ||
            remote is null || !System.Net.IPAddress.IsLoopback(remote))
            throw new ApiFault(426, "account_https_required",
                "Private account requests require HTTPS; HTTP is allowed only for an explicitly loopback site and loopback caller.");
    }

    internal static void NoQuery(HttpContext context)
    {
        if (context.Request.QueryString.HasValue)
            throw new ApiFault(400, "query_not_allowed",
                "Account routes do not accept query parameters; identity comes only from a verified request proof.");
    }

    /// <summary>
    /// Any one of three signals rejects the request: a positive Content-Length, a Transfer-Encoding
    /// header, or the server's body-detection feature reporting CanHaveBody. An explicit
    /// Content-Length of 0 passes, and a missing feature gives null, which does not count as true.
    /// </summary>
    internal static void EmptyRead(HttpContext context)
    {
        if (context.Request.ContentLength is > 0 || context.Request.Headers.ContainsKey("Transfer-Encoding") ||
            context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpRequestBodyDetectionFeature>()?.CanHaveBody == true)
            throw new ApiFault(400, "account_read_body_not_allowed", "Account reads require an empty request body.");
    }

    /// <summary>
    /// One fault covers every registration shape error, so the response does not reveal which check
    /// failed.
    /// </summary>
    private static ApiFault InvalidRegistration() => new(400, "invalid_account_registration",
        "Registration accepts only public_key_pem, email, display_name, principal_kind and " +
        "idempotency_key, each exactly once as a string. Do not submit tier, verified flags, " +
        "identity documents or a private key.");
}
