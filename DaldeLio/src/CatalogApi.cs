/*
 * Registers and maps a catalog preview that only serves the local machine, on ASP.NET Core.
 * Configure sets up data-protection keys, a cookie authentication scheme and antiforgery, each
 * named with a hash of the origin. Map adds routes only when the store has a catalog. A middleware
 * sends every /catalog and /api/catalog request through Local, which demands a loopback peer whose
 * Host and scheme match the origin. State-changing handlers call Write first, then resolve the
 * caller with Actor and pass form or JSON input to CatalogStore. Map relies on the authentication
 * and antiforgery services that Configure registers.
 */
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.RateLimiting;

namespace DaldeLio;

/// <summary>
/// Holds no state of its own. Each handler gets the store and origin through closures created in
/// Map and its helper mappers.
/// </summary>
public static class CatalogApi
{
    /// <summary>
    /// One name serves three purposes: the cookie authentication scheme, the authentication type of
    /// the identities SignIn builds, and the prefix of the data-protection application name.
    /// </summary>
    const string Scheme = "PelnoRo.CatalogPreview";
    /// <summary>
    /// Does nothing when disabled. When enabled, the origin must parse as an absolute loopback URI,
    /// or startup fails with InvalidOperationException.
    /// </summary>
    public static void Configure(IServiceCollection services, string origin, string database, bool enabled)
    {
        if (!enabled) return;
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var u) || !u.IsLoopback) throw new InvalidOperationException("R5 catalog writes are an explicitly enabled loopback preview only.");
        // Takes the first 16 hex characters (8 bytes) of the SHA-256 hash of the exact origin
        // string. Origins that differ in any character, such as another port, get different cookie
        // names and key isolation.
        var scope = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(origin))).Substring(0, 16);
        // Keys persist in a catalog-session-keys folder beside the database file, so cookies
        // survive a restart of the process.
        services.AddDataProtection().SetApplicationName(Scheme + scope).PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(Path.GetDirectoryName(database)!, "catalog-session-keys")));
        services.AddAuthentication(Scheme).AddCookie(Scheme, options =>
        {
            options.Cookie.Name = "PelnoRo.Catalog." + scope; options.Cookie.HttpOnly = true; options.Cookie.SameSite = SameSiteMode.Strict;
            // SameAsRequest lets the cookie work over plain-HTTP loopback. The session lasts a
            // fixed seven days from sign-in, because sliding renewal is off.
            options.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest; options.ExpireTimeSpan = TimeSpan.FromDays(7); options.SlidingExpiration = false;
            // Unauthenticated challenges become a bare 401 instead of a redirect, since the scheme
            // defines no login page.
            options.Events.OnRedirectToLogin = c => { c.Response.StatusCode = 401; return Task.CompletedTask; };
        });
        // Write validates the token sent in this header by JSON clients, or in the form field of
        // HTML posts. The antiforgery cookie also carries the origin scope.
        services.AddAntiforgery(options => { options.HeaderName = "X-Catalog-CSRF"; options.Cookie.Name = "PelnoRo.Catalog.CSRF." + scope; options.Cookie.SameSite = SameSiteMode.Strict; options.Cookie.HttpOnly = true; });
    }
    /// <summary>
    /// Yields 404 when the store has no catalog component.
    /// </summary>
    static CatalogStore Data(Store store) => store.Catalog ?? throw new ApiFault(404, "not_found", "此预览未启用。");
    /// <summary>
    /// The caller's identity is the NameIdentifier claim placed in the cookie by SignIn. Without
    /// it, every route that needs an actor fails with 401.
    /// </summary>
    static string Actor(HttpContext c) => c.User.FindFirstValue(ClaimTypes.NameIdentifier) ?? throw new ApiFault(401, "catalog_session_required", "请从正常网页启用本浏览器会话。");
    /// <summary>
    /// Both the role claim and the configuration flag are checked on each request. Turning the flag
    /// off therefore removes editor rights from cookies already issued.
    /// </summary>
    static bool Editor(HttpContext c) => c.User.IsInRole("catalog_editor") && c.RequestServices.GetRequiredService<IConfiguration>().GetValue<bool>("Catalog:LocalEditorEnabled");
    static void Local(HttpContext c, string origin, bool write = false)
    {
        var remote = c.Connection.RemoteIpAddress;
        if (remote is null || !System.Net.IPAddress.IsLoopback(remote) || !string.Equals(c.Request.Host.Value, new Uri(origin).Authority, StringComparison.OrdinalIgnoreCase) || c.Request.Scheme != new Uri(origin).Scheme)
            throw new ApiFault(403, "catalog_preview_origin", "本机预览不接受外部来源。");
        if (write && (c.Request.Headers.Origin.Count != 1 || c.Request.Headers.Origin[0] != origin)) throw new ApiFault(403, "catalog_origin_rejected", "写入须来自本预览的准确来源。");
    }
    /// <summary>
    /// Runs the checks in a fixed order: locality and Origin (403), then the editor role (403),
    /// then antiforgery. An antiforgery failure is turned into a 400 catalog_csrf fault.
    /// </summary>
    static async Task Write(HttpContext c, string origin, bool editor = false)
    {
        Local(c, origin, true);
        if (editor && !Editor(c)) throw new ApiFault(403, "catalog_editor_required", "需要本机编辑权限。");
        try { await c.RequestServices.GetRequiredService<IAntiforgery>().ValidateRequestAsync(c); } catch (AntiforgeryValidationException) { throw new ApiFault(400, "catalog_csrf", "请刷新原页面，再提交本次内容。"); }
    }
    static async Task SignIn(HttpContext c, bool editor = false)
    {
        // Keeps an existing identifier, so signing in again to gain the editor role keeps
        // ownership of earlier data. Otherwise it creates "browser-" followed by 48 lowercase hex
        // characters from 24 random bytes.
        var id = c.User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "browser-" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        var claims = new List<Claim> { new(ClaimTypes.NameIdentifier, id) };
        // An existing editor keeps the role on re-sign-in, as long as the flag is still on.
        if (editor || Editor(c)) claims.Add(new(ClaimTypes.Role, "catalog_editor"));
        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, Scheme));
        await c.SignInAsync(Scheme, principal, new AuthenticationProperties { IsPersistent = true, ExpiresUtc = DateTimeOffset.UtcNow.AddDays(7) });
        // Replacing c.User makes later calls in the same request see the new identity. Token then
        // issues a request token bound to it, and Actor finds its identifier.
        c.User = principal;
    }
    /// <summary>
    /// Stores the antiforgery cookie on the response and returns the request token that the
    /// rendered page embeds for its next post.
    /// </summary>
    static string Token(HttpContext c)
    {
        var values = c.RequestServices.GetRequiredService<IAntiforgery>().GetAndStoreTokens(c);
        return values.RequestToken!;
    }
    static IResult Html(string html) => Results.Content(html, "text/html; charset=utf-8");
    /// <summary>
    /// Accepts only JSON content types (otherwise 415). It also lowers the server's body-size limit
    /// while that is still writable.
    /// </summary>
    static async Task<T> Read<T>(HttpContext c, int limit = 32768)
    {
        if (!c.Request.HasJsonContentType()) throw new ApiFault(415, "catalog_json_required", "该机器入口只接受JSON。");
        var sizeFeature = c.Features.Get<IHttpMaxRequestBodySizeFeature>();
        if (sizeFeature is { IsReadOnly: false }) sizeFeature.MaxRequestBodySize = limit;
        using var buffer = new MemoryStream();
        var chunk = new byte[8192]; int n;
        // Reads in 8 KB chunks and stops as soon as the total would pass the limit. Example: with
        // the default 32768, four full chunks reach exactly 32768 and are allowed, and any further
        // byte gives 413.
        while ((n = await c.Request.Body.ReadAsync(chunk, c.RequestAborted)) > 0)
        {
            if (buffer.Length + n > limit) throw new ApiFault(413, "catalog_body_limit", "请求超出本轮大小范围。");
            buffer.Write(chunk, 0, n);
        }
        var bytes = buffer.ToArray();
        Json.ValidateBody(bytes);
        // A body of literal null deserializes to null and is reported as a 400.
        return JsonSerializer.Deserialize<T>(bytes, Json.Options) ?? throw new ApiFault(400, "invalid_json", "缺少请求正文。");
    }
    /// <summary>
    /// Adds no middleware and no routes when the store has no catalog. UseAuthentication is added
    /// before the locality middleware so that c.User is filled for every catalog handler.
    /// </summary>
    public static void Map(WebApplication app, Store store, string origin)
    {
        if (store.Catalog is null) return;
        app.UseAuthentication();
        // StartsWithSegments matches /catalog and its subpaths but not /catalogue. Every matching
        // response is marked no-store.
        app.Use(async (c, next) => { if (c.Request.Path.StartsWithSegments("/catalog") || c.Request.Path.StartsWithSegments("/api/catalog")) { Local(c, origin); c.Response.Headers.CacheControl = "no-store"; } await next(); });
        app.MapGet("/catalog", (HttpContext c) => Html(CatalogViews.Start(origin, Token(c), Editor(c), c.RequestServices.GetRequiredService<IConfiguration>().GetValue<bool>("Catalog:LocalEditorEnabled"))));
        // Creating a session needs only the write checks, not an editor role. The browser then
        // returns to the start page with its cookie.
        app.MapPost("/catalog/session", async (HttpContext c) => { await Write(c, origin); await SignIn(c); return Results.Redirect("/catalog"); });
        // The flag is checked here before the role is granted. Editor still rechecks it on each
        // later request.
        app.MapPost("/catalog/local-editor", async (HttpContext c) => { await Write(c, origin); if (!app.Configuration.GetValue<bool>("Catalog:LocalEditorEnabled")) throw new ApiFault(403, "catalog_editor_disabled", "本机编辑入口未开启。"); await SignIn(c, true); return Results.Redirect("/catalog/editor"); });
        app.MapGet("/catalog/editor", (HttpContext c) => { if (!Editor(c)) throw new ApiFault(403, "catalog_editor_required", "需要本机编辑权限。"); return Html(CatalogViews.Editor(origin, Token(c))); });
        // Editor-only import. A non-blank batch_json field takes precedence; otherwise the batch
        // is built from the manual form fields.
        app.MapPost("/catalog/import/preview", async (HttpContext c) =>
        {
            await Write(c, origin, true); var form = await c.Request.ReadFormAsync();
            CatalogImport batch;
            if (!string.IsNullOrWhiteSpace(form["batch_json"]))
            {
                var raw = System.Text.Encoding.UTF8.GetBytes(form["batch_json"].ToString());
                // The 1,048,576-byte cap is measured on the UTF-8 encoding of the field, not on
                // its character count.
                if (raw.Length > 1024 * 1024) throw new ApiFault(413, "catalog_batch_limit", "批次超出范围。");
                Json.ValidateBody(raw);
                batch = JsonSerializer.Deserialize<CatalogImport>(raw, Json.Options) ?? throw new ApiFault(400, "invalid_json", "批次无效。");
            }
            else batch = CatalogViews.Manual(form);
            var preview = Data(store).Preview(Actor(c), batch);
            return Results.Redirect("/catalog/imports/" + preview.PreviewId);
        });
        // Both the pending preview and any applied result are looked up for the current actor.
        app.MapGet("/catalog/imports/{id}", (HttpContext c, string id) => Html(CatalogViews.Preview(origin, Token(c), Data(store).ReadPreview(Actor(c), id), Data(store).ReadApplied(Actor(c), id))));
        // Each selected value must parse as an integer, or the whole request fails with 400. With
        // no boxes ticked, an empty array is passed to Apply.
        app.MapPost("/catalog/imports/{id}/apply", async (HttpContext c, string id) => { await Write(c, origin, true); var form = await c.Request.ReadFormAsync(); var sel = form["selected"].Select(v => { if (!int.TryParse(v, out var n)) throw new ApiFault(400, "catalog_selection", "选择无效。"); return n; }).ToArray(); Data(store).Apply(Actor(c), id, new CatalogApply(sel)); return Results.Redirect("/catalog/imports/" + id); });

        app.MapPost("/api/catalog/v1/imports/preview", async (HttpContext c) => {
            // The JSON twin of the form import allows the same 1 MiB body.
            await Write(c, origin, true); return Results.Json(Data(store).Preview(Actor(c), await Read<CatalogImport>(c, 1024 * 1024)), Json.Options);
        });
        // Reads need no Write checks. Only the middleware's locality test and a session with an
        // actor are required.
        app.MapGet("/api/catalog/v1/imports/{id}", (HttpContext c, string id) => Results.Json(Data(store).ReadPreview(Actor(c), id), Json.Options));
        app.MapPost("/api/catalog/v1/imports/{id}/apply", async (HttpContext c, string id) => { await Write(c, origin, true); return Results.Json(Data(store).Apply(Actor(c), id, await Read<CatalogApply>(c)), Json.Options); });

        MapClaims(app, store, origin);
        MapCooperations(app, store, origin);
        MapContentModeration(app, store, origin);
        MapContentBackfill(app, store, origin);
    }
    /// <summary>
    /// JSON body for starting a backfill, read with a 4096-byte limit.
    /// </summary>
    public sealed record ContentBackfillStart(string JobId, ContentBackfillScope Scope);
    static void MapContentBackfill(WebApplication app, Store store, string origin)
    {
        app.MapGet("/api/catalog/v1/content/backfills/{id}", (HttpContext c, string id) =>
        {
            // The read route skips the Origin and antiforgery checks but still requires the editor
            // role.
            Local(c, origin, false);
            if (!Editor(c)) throw new ApiFault(403, "catalog_editor_required", "Use the existing local editor role.");
            // Called only for its check, which throws 401 when the cookie carries no identifier.
            Actor(c);
            return Results.Json(Data(store).ReadContentBackfill(id), Json.Options);
        });
        app.MapPost("/api/catalog/v1/content/backfills", async (HttpContext c) =>
        {
            await Write(c, origin, true);
            var request = await Read<ContentBackfillStart>(c, 4096);
            Actor(c);
            // The job identifier and scope come from the request. The actor is required but not
            // passed to the store.
            return Results.Json(Data(store).StartContentBackfill(request.JobId, request.Scope), Json.Options);
        });
    }
    static void MapContentModeration(WebApplication app, Store store, string origin)
    {
        // Any session can appeal, without the editor role, within an 8 KB body.
        app.MapPost("/api/catalog/v1/content/appeals", async (HttpContext c) => { await Write(c, origin); return Results.Json(Data(store).SubmitCatalogContentAppeal(Actor(c), await Read<ContentAppeal>(c, 8192)), Json.Options); });
        // Passes the fixed "catalog_actor" string together with the actor to the store.
        app.MapGet("/api/catalog/v1/content/issues/{id}", (HttpContext c, string id) => Results.Json(Data(store).ReadContentIssue("catalog_actor", Actor(c), id), Json.Options));
        // Resolving an issue requires the editor role. Its body is limited to 2048 bytes.
        app.MapPost("/api/catalog/v1/content/issues/{id}/resolve", async (HttpContext c, string id) => { await Write(c, origin, true); return Results.Json(Data(store).ResolveContentIssueForOperator(Actor(c), id, await Read<ContentIssueResolution>(c, 2048)), Json.Options); });
    }
    /// <summary>
    /// Besides the write-level locality check, it requires that the identity was authenticated by
    /// this cookie scheme and holds editor rights. A principal from any other scheme is refused
    /// even with matching claims.
    /// </summary>
    internal static string CurrentDiscoveryReviewer(HttpContext c, string origin)
    {
        Local(c, origin, write: true);
        if (c.User.Identity?.IsAuthenticated != true || c.User.Identity.AuthenticationType != Scheme || !Editor(c))
            throw new ApiFault(403, "discovery_review_authority", "Use the existing protected local catalog editor session, never a public actor/role claim.");
        var actor = Actor(c); CatalogStore.Subject(actor); return actor;
    }
    /// <summary>
    /// Reviewer checks run before Write, so a caller without authority gets 403 before any
    /// antiforgery failure.
    /// </summary>
    internal static async Task AuthorizeDiscoveryReviewAsync(HttpContext c, string origin)
    {
        CurrentDiscoveryReviewer(c, origin);
        await Write(c, origin, true);
    }
    static void MapClaims(WebApplication app, Store store, string origin)
    {
        // The manage page needs no session. It only needs the record to exist and a token for the
        // forms it renders.
        app.MapGet("/catalog/services/{id}/manage", (HttpContext c, string id) => { var r = store.Get(id) ?? throw new ApiFault(404, "not_found", "记录不可用。"); return Html(CatalogViews.Manage(origin, Token(c), r)); });
        app.MapPost("/catalog/services/{id}/claims", async (HttpContext c, string id) => {
            // The write checks run while the browser may still be anonymous. A first post then
            // creates the session before the claim is filed under the new actor.
            await Write(c, origin); if (c.User.Identity?.IsAuthenticated != true) await SignIn(c); var form = await c.Request.ReadFormAsync();
            return Html(CatalogViews.Claim(origin, Token(c), Data(store).CreateClaim(Actor(c), id, new ClaimRequest(form["request_key"].ToString())), false));
        }).RequireRateLimiting("feedback");
        // The editor state goes both to the store lookup and to the view, which decides whether to
        // show decision controls.
        app.MapGet("/catalog/claims/{id}", (HttpContext c, string id) => Html(CatalogViews.Claim(origin, Token(c), Data(store).ReadClaim(Actor(c), id, Editor(c)), Editor(c))));
        app.MapPost("/catalog/claims/{id}/decision", async (HttpContext c, string id) => {
            await Write(c, origin, true); var f = await c.Request.ReadFormAsync();
            // Each form field maps positionally to a ClaimDecision argument. A missing field
            // becomes an empty string.
            var view = Data(store).DecideClaim(Actor(c), id, new ClaimDecision(f["request_key"].ToString(), f["status"].ToString(), f["source_url"].ToString(), f["observed_challenge"].ToString(), f["verification_method"].ToString(), f["reason"].ToString()));
            return Html(CatalogViews.Claim(origin, Token(c), view, true));
        });
        app.MapPost("/catalog/services/{id}/corrections", async (HttpContext c, string id) => {
            await Write(c, origin); if (c.User.Identity?.IsAuthenticated != true) await SignIn(c); var f = await c.Request.ReadFormAsync();
            var view = Data(store).CreateCorrection(Actor(c), id, new CorrectionRequest(f["request_key"].ToString(), f["kind"].ToString(), f["description"].ToString()));
            return Results.Redirect("/catalog/corrections/" + view.CorrectionId);
        }).RequireRateLimiting("feedback");
        app.MapGet("/catalog/corrections/{id}", (HttpContext c, string id) => Html(CatalogViews.Correction(origin, Token(c), Data(store).ReadCorrection(Actor(c), id, Editor(c)), Editor(c))));
        app.MapPost("/catalog/corrections/{id}/decision", async (HttpContext c, string id) => {
            await Write(c, origin, true); var f = await c.Request.ReadFormAsync();
            var view = Data(store).DecideCorrection(Actor(c), id, new CorrectionDecision(f["request_key"].ToString(), f["status"].ToString(), f["reason"].ToString()));
            return Html(CatalogViews.Correction(origin, Token(c), view, true));
        });
        // Lists every pending claim, correction and summary. It requires the editor role but no
        // session actor.
        app.MapGet("/catalog/review", (HttpContext c) => { if (!Editor(c)) throw new ApiFault(403, "catalog_editor_required", "需要本机编辑权限。"); return Html(CatalogViews.Review(origin, Data(store).PendingClaims(), Data(store).PendingCorrections(), Data(store).PendingSummaries())); });
        app.MapGet("/catalog/services/{id}/maintain", (HttpContext c, string id) => { var r = store.Get(id) ?? throw new ApiFault(404, "not_found", "记录不可用。"); return Html(CatalogViews.Maintain(origin, Token(c), r, Data(store).MaintenanceDraft(Actor(c), id))); });
        app.MapPost("/catalog/services/{id}/maintain", async (HttpContext c, string id) => {
            await Write(c, origin);
            var form = await c.Request.ReadFormAsync();
            var r = store.Get(id) ?? throw new ApiFault(404, "not_found", "记录不可用。");
            // Starts from the actor's current draft and overrides the version and three text
            // fields. A missing or non-numeric expected_version becomes -1. The record lookup
            // above turns a missing service into 404 first.
            var item = Data(store).MaintenanceDraft(Actor(c), id) with
            {
                ExpectedVersion = int.TryParse(form["expected_version"], out var v) ? v : -1,
                Title = form["title"].ToString(), Description = form["description"].ToString(), ContactEntry = form["contact_entry"].ToString()
            };
            // Only the three listed fields are submitted for change. A missing expected_revision
            // becomes -1, and the result is discarded in favor of a redirect.
            _ = Data(store).Maintain(Actor(c), id, new CatalogMaintenance(form["request_key"].ToString(), int.TryParse(form["expected_revision"], out var e) ? e : -1, item, ["title", "description", "contact_entry"]));
            return Results.Redirect("/services/" + id);
        });
        app.MapPost("/api/catalog/v1/services/{id}/claims", async (HttpContext c, string id) => {
            await Write(c, origin); return Results.Json(Data(store).CreateClaim(Actor(c), id, await Read<ClaimRequest>(c)), Json.Options);
        }).RequireRateLimiting("feedback");
        app.MapGet("/api/catalog/v1/claims/{id}", (HttpContext c, string id) => Results.Json(Data(store).ReadClaim(Actor(c), id, Editor(c)), Json.Options));
        app.MapPost("/api/catalog/v1/claims/{id}/decision", async (HttpContext c, string id) => {
            await Write(c, origin, true); return Results.Json(Data(store).DecideClaim(Actor(c), id, await Read<ClaimDecision>(c)), Json.Options);
        });
        // Maintenance through the API needs a session and the write checks but not the editor
        // role.
        app.MapPut("/api/catalog/v1/services/{id}/maintenance", async (HttpContext c, string id) => { await Write(c, origin); return Results.Json(Data(store).Maintain(Actor(c), id, await Read<CatalogMaintenance>(c)), Json.Options); });
        // The editor state is passed so that the store can apply its own rules for editors.
        app.MapPost("/api/catalog/v1/services/{id}/withdraw", async (HttpContext c, string id) => { await Write(c, origin); return Results.Json(Data(store).WithdrawListing(Actor(c), id, await Read<CatalogWithdrawal>(c), Editor(c)), Json.Options); });
        app.MapPost("/catalog/services/{id}/withdraw", async (HttpContext c, string id) =>
        {
            await Write(c, origin); var person = await c.Request.ReadFormAsync();
            // Both counters default to -1 when absent or not numeric.
            Data(store).WithdrawListing(Actor(c), id, new CatalogWithdrawal(person["request_key"].ToString(), int.TryParse(person["expected_version"], out var v) ? v : -1, int.TryParse(person["expected_revision"], out var revision) ? revision : -1), Editor(c));
            return Results.Redirect("/");
        });
        app.MapPost("/api/catalog/v1/services/{id}/corrections", async (HttpContext c, string id) => {
            await Write(c, origin); return Results.Json(Data(store).CreateCorrection(Actor(c), id, await Read<CorrectionRequest>(c)), Json.Options);
        }).RequireRateLimiting("feedback");
        app.MapGet("/api/catalog/v1/corrections/{id}", (HttpContext c, string id) => Results.Json(Data(store).ReadCorrection(Actor(c), id, Editor(c)), Json.Options));
        app.MapPost("/api/catalog/v1/corrections/{id}/decision", async (HttpContext c, string id) => {
            await Write(c, origin, true); return Results.Json(Data(store).DecideCorrection(Actor(c), id, await Read<CorrectionDecision>(c)), Json.Options);
        });
    }
    /// <summary>
    /// A missing page gives 1. A value that does not parse or lies outside 1 to 1,000,000 gives
    /// 400. Example: page=0 and page=abc both fail.
    /// </summary>
    internal static int Page(HttpContext c) { if (!c.Request.Query.ContainsKey("page")) return 1; return int.TryParse(c.Request.Query["page"], out var n) && n is >= 1 and <= 1000000 ? n : throw new ApiFault(400, "catalog_page", "页码无效。"); }
    static void MapCooperations(WebApplication app, Store store, string origin)
    {
        // A missing row, a row without catalog data, or any other data origin yields 404.
        app.MapGet("/catalog/examples/{id}", (string id) => { var row = store.Get(id); if (row?.Catalog is not { DataOrigin: "synthetic_fixture" or "operator_test" }) throw new ApiFault(404, "not_found", "没有该示例。"); return Html(CatalogViews.ExampleContact(origin, row)); });
        // A missing service gives 404 and a withdrawn one 410. Pages hold 20 items, and the total
        // is the sum of TrackedCount over all performance groups.
        app.MapGet("/catalog/public/services/{id}", (HttpContext c, string id) => { var row = store.Get(id) ?? throw new ApiFault(404, "not_found", "记录不可用。"); if (row.Withdrawn) throw new ApiFault(410, "withdrawn", "名片已撤下。"); var p = Page(c); return Html(CatalogViews.PublicSummaries(origin, id, Data(store).PublicSummaries(id, p, 20), p, Data(store).Performance(id, null, null).Groups.Sum(g => g.TrackedCount))); });
        // HasMore is computed in long. Example: with 45 tracked, page 2 gives 40 < 45, so true;
        // page 3 gives 60 < 45, so false.
        app.MapGet("/api/catalog/v1/public/services/{id}/summaries", (HttpContext c, string id) => { var row = store.Get(id) ?? throw new ApiFault(404, "not_found", "记录不可用。"); if (row.Withdrawn) throw new ApiFault(410, "withdrawn", "名片已撤下。"); var p = Page(c); var total = Data(store).Performance(id, null, null).Groups.Sum(g => g.TrackedCount); return Results.Json(new { Items = Data(store).PublicSummaries(id, p, 20), Page = p, PageSize = 20, TrackedCount = total, HasMore = (long)p * 20 < total }, Json.Options); });
        app.MapGet("/catalog/services/{id}/record", (HttpContext c, string id) => Html(CatalogViews.SaveRecord(origin, Token(c), store.Get(id) ?? throw new ApiFault(404, "not_found", "记录不可用。"))));
        // A browser without a session sees an empty list instead of a 401.
        app.MapGet("/catalog/mine", (HttpContext c) => Html(CatalogViews.Mine(origin, c.User.Identity?.IsAuthenticated == true ? Data(store).MyCooperations(Actor(c)) : [])));
        app.MapPost("/catalog/cooperations", async (HttpContext c) => {
            await Write(c, origin); if (c.User.Identity?.IsAuthenticated != true) await SignIn(c); var person = await c.Request.ReadFormAsync();
            var view = Data(store).CreateCooperation(Actor(c), new CooperationCreate(person["request_key"].ToString(), person["service_id"].ToString(), person["need_summary"].ToString()));
            return Results.Redirect("/catalog/cooperations/" + view.CooperationId);
        });
        app.MapGet("/catalog/cooperations/{id}", (HttpContext c, string id) => Html(CatalogViews.Cooperation(origin, Token(c), Data(store).ReadCooperation(Actor(c), id))));
        app.MapPost("/catalog/cooperations/{id}/link-provider", async (HttpContext c, string id) => { await Write(c, origin); var person = await c.Request.ReadFormAsync(); Data(store).LinkProvider(Actor(c), id, new CooperationLink(person["request_key"].ToString())); return Results.Redirect("/catalog/cooperations/" + id); });
        // Agree is true only for the exact string "true". A target_revision that does not parse
        // becomes null.
        app.MapPost("/catalog/cooperations/{id}/events", async (HttpContext c, string id) => { await Write(c, origin); var p = await c.Request.ReadFormAsync(); var isFact = p["kind"] == "fact_confirmation";
            var req = isFact ? new CooperationEventRequest { IdempotencyKey = p["request_key"].ToString(), Kind = "fact_confirmation", TargetEventId = p["target_event_id"].ToString(), TargetRevision = int.TryParse(p["target_revision"], out var target) ? target : null, TargetDigest = p["target_digest"].ToString(), Agree = p["agree"] == "true" }
                : new CooperationEventRequest { IdempotencyKey = p["request_key"].ToString(), Kind = p["kind"].ToString(), Outcome = p["kind"] == "result_reported" ? p["outcome"].ToString() : null, OccurredAt = DateTimeOffset.UtcNow, Summary = p["summary"].ToString(), SupersedesEventId = string.IsNullOrEmpty(p["supersedes_event_id"]) ? null : p["supersedes_event_id"].ToString() };
            Data(store).AddCooperationEvent(Actor(c), id, req); return Results.Redirect("/catalog/cooperations/" + id); });
        app.MapPost("/catalog/cooperations/{id}/public-summary", async (HttpContext c, string id) => {
            await Write(c, origin); var p = await c.Request.ReadFormAsync();
            // A missing or non-numeric expected_revision becomes null here, unlike the -1 default
            // used by the maintenance and withdrawal forms.
            var request = new SummaryRequest(p["request_key"].ToString(), p["action"].ToString(), p["draft_id"].ToString(), p["digest"].ToString(), int.TryParse(p["expected_revision"], out var r) ? r : null);
            return Html(CatalogViews.Summary(origin, Token(c), Data(store).PublicSummary(Actor(c), id, request), false));
        });
        app.MapGet("/catalog/summaries/{id}", (HttpContext c, string id) => Html(CatalogViews.Summary(origin, Token(c), Data(store).ReadSummaryDraft(Actor(c), id, Editor(c)), Editor(c))));
        // Moderating a summary is editor-only. The resulting view is rendered with decision
        // controls.
        app.MapPost("/catalog/summaries/{id}/decision", async (HttpContext c, string id) => { await Write(c, origin, true); var p = await c.Request.ReadFormAsync(); return Html(CatalogViews.Summary(origin, Token(c), Data(store).ModerateSummary(Actor(c), id, new SummaryDecision(p["request_key"].ToString(), p["status"].ToString(), p["reason"].ToString())), true)); });
        app.MapPost("/catalog/cooperations/{id}/withdraw", async (HttpContext c, string id) => { await Write(c, origin); var p = await c.Request.ReadFormAsync(); Data(store).WithdrawSummary(Actor(c), id, new CooperationLink(p["request_key"].ToString())); return Results.Redirect("/catalog/cooperations/" + id); });
        // After deletion the browser returns to its own list, since the cooperation page no longer
        // exists.
        app.MapPost("/catalog/cooperations/{id}/delete", async (HttpContext c, string id) => { await Write(c, origin); var p = await c.Request.ReadFormAsync(); Data(store).DeleteCooperation(Actor(c), id, new CooperationLink(p["request_key"].ToString())); return Results.Redirect("/catalog/mine"); });
        // Serves the actor's cooperation as a downloadable JSON attachment with a fixed file name.
        app.MapGet("/api/catalog/v1/cooperations/{id}/export", (HttpContext c, string id) => { var json = Json.String(Data(store).ReadCooperation(Actor(c), id)); return Results.File(System.Text.Encoding.UTF8.GetBytes(json), "application/json", "pelnoro-private-record.json"); });
        app.MapGet("/api/catalog/v1/cooperations/{id}", (HttpContext c, string id) => Results.Json(Data(store).ReadCooperation(Actor(c), id), Json.Options));
        // These JSON routes mirror the form routes above and use Read's default 32 KB body limit.
        app.MapPost("/api/catalog/v1/cooperations", async (HttpContext c) => { await Write(c, origin); return Results.Json(Data(store).CreateCooperation(Actor(c), await Read<CooperationCreate>(c)), Json.Options); });
        app.MapPost("/api/catalog/v1/cooperations/{id}/link-provider", async (HttpContext c, string id) => { await Write(c, origin); return Results.Json(Data(store).LinkProvider(Actor(c), id, await Read<CooperationLink>(c)), Json.Options); });
        app.MapPost("/api/catalog/v1/cooperations/{id}/events", async (HttpContext c, string id) => { await Write(c, origin); return Results.Json(Data(store).AddCooperationEvent(Actor(c), id, await Read<CooperationEventRequest>(c)), Json.Options); });
        app.MapPost("/api/catalog/v1/cooperations/{id}/public-summary", async (HttpContext c, string id) => { await Write(c, origin); return Results.Json(Data(store).PublicSummary(Actor(c), id, await Read<SummaryRequest>(c)), Json.Options); });
        app.MapPost("/api/catalog/v1/summaries/{id}/decision", async (HttpContext c, string id) => { await Write(c, origin, true); return Results.Json(Data(store).ModerateSummary(Actor(c), id, await Read<SummaryDecision>(c)), Json.Options); });
        app.MapPost("/api/catalog/v1/cooperations/{id}/withdraw", async (HttpContext c, string id) => { await Write(c, origin); return Results.Json(Data(store).WithdrawSummary(Actor(c), id, await Read<CooperationLink>(c)), Json.Options); });
        // Deletion through the API takes its idempotency key in a JSON body, even on DELETE.
        app.MapDelete("/api/catalog/v1/cooperations/{id}", async (HttpContext c, string id) => { await Write(c, origin); return Results.Json(Data(store).DeleteCooperation(Actor(c), id, await Read<CooperationLink>(c)), Json.Options); });
    }
}
