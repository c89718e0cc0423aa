/*
 * Maps three owner-scoped candidate-snapshot endpoints. Each one first passes Guard, which rejects
 * a disabled instance with a 503 and applies the transport and no-query checks. The two POST
 * endpoints read a bounded JSON body, verify the account proof over those exact bytes, deserialize
 * the body strictly and delegate to CatalogStore. The GET endpoint verifies the proof over an
 * empty body and streams a stored artifact file.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;

namespace DaldeLio;

/// <summary>Private full-pool snapshot/page API.  No raw SQL or internal artifact path is exposed.</summary>
public static class CandidateSnapshotApi
{
  /// <summary>
  /// Strict handling rejects numbers sent as quoted strings.
  /// </summary>
  static readonly JsonSerializerOptions Wire = new(Json.Options) { NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict };
  public static void Map(WebApplication app, IntentAccountStore? accounts, CatalogStore? catalog,
    string origin, bool enabled, string artifactRoot, Func<HttpContext, int, Task<byte[]>> body)
  {
    static void Guard(HttpContext c, bool enabled, IntentAccountStore? accounts, CatalogStore? catalog, string origin)
    {
      // This runs before the enablement check, so it also applies to the 503 response.
      IntentAccountApi.PrivateResponse(c);
      if (!enabled || accounts is null || catalog is null)
        throw new ApiFault(503, "candidate_snapshots_disabled", "Owner-scoped full-pool snapshots are not enabled on this instance.");
      IntentAccountApi.SecureTransport(c, origin); IntentAccountApi.NoQuery(c);
    }
    async Task<(byte[] Body, AuthInfo Auth)> Verified(HttpContext c)
    {
      Guard(c, enabled, accounts, catalog, origin);
      if (!c.Request.HasJsonContentType())
        throw new ApiFault(415, "json_required", "Use application/json.");
      // The declared length is checked first. The second check, made after reading, covers
      // requests whose length is missing or understated.
      if (c.Request.ContentLength > 16384) throw new ApiFault(413, "payload_too_large", "The structured query is too large.");
      var b = await body(c, 16384); if (b.Length > 16384) throw new ApiFault(413, "payload_too_large", "The structured query is too large.");
      // The body is verified before it is deserialized, so a request that fails the proof never
      // reaches the typed parsing.
      Json.ValidateBody(b); return (b, IntentAccountProof.Verify(c, accounts, b, origin));
    }
    app.MapPost("/api/v1/candidate-snapshots/create", async (HttpContext c) =>
    {
      var (raw, auth) = await Verified(c);
      var request = JsonSerializer.Deserialize<CandidateSnapshotRequest>(raw, Wire)
        ?? throw new ApiFault(400, "candidate_request_invalid", "An exact structured request is required.");
      // Guard has already thrown if catalog or accounts is null, which makes the null-forgiving
      // operators hold.
      return Results.Json(catalog!.CreateCandidateSnapshot(accounts!, auth.Issuer, request, artifactRoot), Json.Options);
    }).RequireRateLimiting("candidate-snapshot-create");

    app.MapPost("/api/v1/candidate-snapshots/read", async (HttpContext c) =>
    {
      var (raw, auth) = await Verified(c);
      var request = JsonSerializer.Deserialize<CandidateSnapshotPageRequest>(raw, Wire)
        ?? throw new ApiFault(400, "candidate_request_invalid", "An exact snapshot/page request is required.");
      return Results.Json(catalog!.ReadCandidateSnapshot(accounts!, auth.Issuer, request, artifactRoot), Json.Options);
    });
    app.MapGet("/api/v1/candidate-snapshots/{id}/artifacts/{sha}/{format}", (HttpContext c, string id, string sha, string format) =>
    {
      Guard(c, enabled, accounts, catalog, origin); IntentAccountApi.EmptyRead(c);
      // A GET carries no body, so the proof is checked against an empty byte array after
      // EmptyRead.
      var auth = IntentAccountProof.Verify(c, accounts!, [], origin);
      var stream = catalog!.OpenCandidateSnapshotFile(accounts!, auth.Issuer, id, sha, format, artifactRoot);
      // Any format other than "sqlite" is served as gzip, and the download name is built from the
      // id and the format.
      return Results.File(stream, format == "sqlite" ? "application/vnd.sqlite3" : "application/gzip", $"{id}.{format}");
    });
  }
}
