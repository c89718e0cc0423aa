/*
 * Exposes content moderation over HTTP. Map registers JSON routes for reading a content target,
 * filing reports and appeals, and reading the caller's own issue, plus one HTML review page.
 * Handlers run the local guard helpers first and throw ApiFault to reject a request, then pass the
 * work to CatalogStore. Signed requests are verified over the raw body bytes, so the body is read
 * before it is deserialized.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace DaldeLio;

public sealed record ResourceInquirySettings(
    string PrincipalRef,
    string InquiryPolicy,
    string? AgentEndpoint = null,
    InquiryReceivingRules? InquiryRules = null);
public sealed record ResourceInquiryChange(
    int ExpectedPolicyVersion,
    ResourceInquirySettings Settings);
public sealed record ResourceInquiryReceipt(
    string SchemaVersion,
    string ServiceId,
    string ClaimId,
    int PolicyVersion,
    int ServiceVersion,
    int CatalogRevision,
    ResourceInquirySettings Inquiry,
    string UpdatedAt,
    bool TestOnly);

public static class ContentModerationApi
{
    public static void Map(
        WebApplication app,
        IntentAccountStore? accounts,
        CatalogStore? catalog,
        string origin,
        bool enabled,
        Func<HttpContext, int, Task<byte[]>> body
    )
    {
        // Marks the response private before the 503 check, and checks the query only after it, so
        // a disabled instance answers 503 even when a query string is present.
        void Available(HttpContext c) { IntentAccountApi.PrivateResponse(c); if (!enabled || catalog is null) throw new ApiFault(503, "content_review_disabled", "Content review is not enabled on this instance."); IntentAccountApi.NoQuery(c); }
        IntentAccountStore Domain(HttpContext c) { IntentAccountApi.SecureTransport(c, origin); return accounts ?? throw new ApiFault(503, "intent_accounts_disabled", "Accounts are not enabled on this instance."); }
        // Rejects non-JSON content types with 415 before any read, passes 8192 to the supplied
        // body reader and validates the bytes. The raw bytes are returned so proof checks run over
        // exactly what was sent.
        async Task<byte[]> Body(HttpContext c) { if (!c.Request.HasJsonContentType()) throw new ApiFault(415, "json_required", "Use application/json."); var b = await body(c, 8192); Json.ValidateBody(b); return b; }
        // This route skips Available, so it applies its own query rule: at most one revision value
        // and nothing else, so ?revision=2&revision=3 or ?x=1 gives 400.
        app.MapGet("/api/v1/content/{kind}/{id}/target", (HttpContext c, string kind, string id, int? revision) => { c.Response.Headers.CacheControl = "no-store"; if (!enabled || catalog is null) throw new ApiFault(503, "content_review_disabled", "Content review is not enabled on this instance."); if (c.Request.Query.Any(p => p.Key != "revision" || p.Value.Count != 1)) throw new ApiFault(400, "query_not_allowed", "Use only an optional exact revision."); return Results.Json(catalog.ReadCurrentContentTarget(kind, id, revision), Json.Options); });
        // An Authorization header makes the report account-bound: the proof is verified over the
        // body bytes and its issuer is passed on. Without the header the report is anonymous. A
        // header sent while accounts are disabled gives 503 from Domain.
        app.MapPost("/api/v1/content/reports", async (HttpContext c) => { Available(c); var b = await Body(c); string? issuer = null; if (c.Request.Headers.Authorization.Count > 0) { var domain = Domain(c); issuer = IntentAccountProof.Verify(c, domain, b, origin).Issuer; } var report = JsonSerializer.Deserialize<ContentReport>(b, Json.Options) ?? throw new ApiFault(400, "content_report_invalid", "A concrete content report is required."); return Results.Json(issuer is null ? catalog.SubmitAnonymousContentReport(report) : catalog.SubmitContentReport(accounts!, issuer, report), Json.Options); }).RequireRateLimiting("content-reviews");
        app.MapPost("/api/v1/content/appeals", async (HttpContext c) =>
        {
            // Appeals always need a verified account proof, and it is checked before the body is
            // deserialized.
            Available(c); var domain = Domain(c); var b = await Body(c); var session = IntentAccountProof.Verify(c, domain, b, origin);
            var appeal = JsonSerializer.Deserialize<ContentAppeal>(b, Json.Options) ?? throw new ApiFault(400, "content_appeal_invalid", "A bounded context request is required.");
            return Results.Json(catalog.SubmitContentAppeal(domain, session.Issuer, appeal), Json.Options);
        }).RequireRateLimiting("content-reviews");
        // The proof is verified over an empty body. OwnerAccount runs on the issuer before the
        // lookup, which is scoped to that account.
        app.MapGet("/api/v1/content/issues/me/{id}", (HttpContext c, string id) => { Available(c); IntentAccountApi.EmptyRead(c); var domain = Domain(c); var session = IntentAccountProof.Verify(c, domain, [], origin); domain.OwnerAccount(session.Issuer); return Results.Json(catalog.ReadContentIssue("account", session.Issuer, id), Json.Options); });
        // A bad kind, an id that fails the id pattern, or a revision of zero or less all give the
        // same 404. A missing revision passes, since null is not <= 0.
        app.MapGet("/content-review/{kind}/{id}", (HttpContext c, string kind, string id, int? revision) => { c.Response.Headers.CacheControl = "no-store"; if (kind is not ("card" or "observation" or "correction" or "bundle" or "summary" or "public_fact") || !Rules.IdRegex().IsMatch(id) || revision is <= 0) throw new ApiFault(404, "not_found", "This content target is unavailable."); return Results.Content(ContentReviewViews.Render(kind, id, revision, origin), "text/html; charset=utf-8"); });
    }
}

public sealed record ContentTarget(
    string Kind,
    string ObjectId,
    int Revision,
    string ContentHash);
