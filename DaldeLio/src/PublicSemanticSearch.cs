/*
 * Exposes one POST endpoint that runs a public semantic catalog search from a JSON body and
 * returns the resulting page as JSON. The request is checked in order: transport, no query string,
 * JSON content type, a byte cap, then strict deserialization. Each rejection is raised as an
 * ApiFault carrying a status and code. With explicitViewOnly set, the embedding provider is picked
 * per request through LocalCpuSemanticProvider.ForRequest instead of being used directly.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace DaldeLio;

public sealed record PublicSemanticSearchRequest(string Query, CandidateCondition[]? All = null, CandidateCondition[]? Any = null,
    string Sort = "card_id", string? Cursor = null, int Limit = 50);
// Browser response: delegated identity and private company state remain out.
public sealed record PublicSemanticSearchRow(CandidateRow Candidate, double? Cosine, string SemanticState);
// CursorActorDigest and cursor material remain private API implementation state.
public sealed record PublicSemanticSearchPage(string Mode, string RequestedSort, string AppliedSort, int ScannedCount, int EligibleCount,
    int QueryRelevantCount, int HardMatchCount, int PartialOrUnknownCount,
    PublicSemanticSearchRow[] Items, string? NextCursor, bool End, string VectorCoverage, string Semantics);

public static class PublicSemanticSearchApi
{
    /// <summary>
    /// Strict number handling makes numbers sent as JSON strings, such as "Limit":"50", fail
    /// deserialization and surface as a 400 invalid_json.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions Wire = new(Json.Options)
    { NumberHandling = JsonNumberHandling.Strict };

    // Caller owns origin, CSRF when accounts are enabled, throttling, and redacted observability.
    public static void Map(WebApplication app, CatalogStore catalog, IEmbeddingProvider provider, string origin,
        bool explicitViewOnly = false)
    {
        app.MapPost("/api/v1/semantic/search", async (HttpContext c) =>
        {
            c.Response.Headers.CacheControl = "private, no-store";
            c.Response.Headers.Pragma = "no-cache";
            IntentAccountApi.SecureTransport(c, origin);
            // Any query string, even an empty key, is rejected before the body is read.
            if (c.Request.Query.Count != 0)
                throw new ApiFault(400, "unknown_query", "Send a bounded JSON search body, never private conditions in a URL.");
            if (!c.Request.HasJsonContentType()) throw new ApiFault(415, "json_required", "JSON is required.");
            using var bytes = new MemoryStream();
            var buf = new byte[4096]; int n;
            while ((n = await c.Request.Body.ReadAsync(buf, c.RequestAborted)) != 0)
            {
                // The size is checked before each write, so the buffer never exceeds 16384 bytes:
                // 16000 buffered plus a 500-byte chunk gives 413, while exactly 16384 passes.
                if (bytes.Length + n > 16384)
                    throw new ApiFault(413, "body_too_large", "Search body exceeded its technical limit.");
                bytes.Write(buf, 0, n);
            }
            PublicSemanticSearchRequest s;
            try
            {
                var b = bytes.ToArray(); Json.ValidateBody(b);
                // A literal JSON null deserializes to null and is turned into the same
                // invalid_json fault.
                s = JsonSerializer.Deserialize<PublicSemanticSearchRequest>(b, Wire) ?? throw new JsonException();
            }
            catch (JsonException)
            {
                throw new ApiFault(400, "invalid_json", "Use the documented search fields.");
            }
            var page = await catalog.SearchPublicSemantic(explicitViewOnly
                ? LocalCpuSemanticProvider.ForRequest(provider, s) : provider, s, c.RequestAborted);
            return Results.Json(page, Json.Options);
        });
    }
}

public sealed record SourceExceptionObservation(string Type, int HResult, string? HttpRequestError, string? SocketErrorCode);
