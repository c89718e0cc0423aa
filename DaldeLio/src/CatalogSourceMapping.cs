/*
 * Registers the catalog source-mapping HTTP routes on the app: a static contract description, four
 * signed POST writers, an owner-only read by request ID and a public paged read of catalog states.
 * Every writer goes through Ingest, which calls Preface, reads the capped body, verifies the
 * account proof over those exact bytes and deserializes the typed request before handing it to the
 * matching CatalogStore method. The writing and reading flags, origin and the body reader delegate
 * are captured once by Map and shared by every route.
 */
using System.Text.Json;

namespace DaldeLio;

/// <summary>Independent source-change feature.  Mutable sources emit only selective field/freshness deltas; stable
/// reference tables remain unchanged-value commits.  Account-bound mapping contract and bounded private requests.
/// No hosted CSV/XLSX parser sits on the integrity path: table values are loaded only in the user's browser and posted
/// as already selected, immutable candidate fields.</summary>
public static class CatalogSourceMappingApi
{
    /// <summary>
    /// Copies DeepCardContract.Wire and adds strict checks, so an omitted constructor parameter or
    /// a null in a non-nullable member throws JsonException, which Ingest turns into a 400.
    /// </summary>
    private static readonly JsonSerializerOptions Wire = new(DeepCardContract.Wire)
    { RespectRequiredConstructorParameters = true, RespectNullableAnnotations = true };

    public static void Map(WebApplication app, CatalogStore catalog, IntentAccountStore accounts, bool writing,
        bool reading, string origin, Func<HttpContext, int, Task<byte[]>> read)
    {
        // The contract is static and carries no source selection.  The browser file object never crosses HTTP.
        app.MapGet("/api/v1/intent-catalogs/source/contract", () => Results.Json(new
        {
            contract = "pelnoro.catalog.table-mapping.v1",
            mapped_fields = CatalogSourceMappingContract.Fields,
            max_upload_bytes = 4_194_304,
            max_rows = 4_000,
            formats = new[] { "UTF8 CSV", "plain XLSX selected worksheet" },
            parser = "in the user's browser; selected columns only; no formula/macro/external-link execution",
            source_change = "first source, changed field meanings/source scope/permissions only; ordinary row values use the existing approved mapping",
            concurrency = "signed owner requests; monotonic source sequence, optimistic state version, exact request replay, unchanged-value coalescing",
            watching = "no server file watcher; optional current-page read-only File System Access loop is explicitly started, bounded and stopped on account/source change",
            truth = "current parent card and safe catalog revision; independent expiring source reports are not reservations or verified capabilities",
            stored_original_bytes = 0,
            server_parser = false
        }, Json.Options));

        // Sets the private response handling first, so even the 503 below is sent with it, then
        // checks enablement before transport and query checks.
        void Preface(HttpContext c)
        {
            IntentAccountApi.PrivateResponse(c);
            // Writers need the writing flag plus both stores, and are switched off while
            // PreviewDirectoryRead.Active is set.
            if (!writing || catalog is null || accounts is null || PreviewDirectoryRead.Active)
                throw new ApiFault(503, "catalog_sources_disabled", "Catalog sources are not enabled on this instance.");
            IntentAccountApi.SecureTransport(c, origin);
            IntentAccountApi.NoQuery(c);
        }

        async Task<(T Data, string Subject)> Ingest<T>(HttpContext c)
        {
            Preface(c);
            if (!c.Request.HasJsonContentType())
                throw new ApiFault(415, "json_required", "Send selected mapped fields as JSON, never the original spreadsheet.");
            // The 4,194,304-byte cap (4 MiB) matches max_upload_bytes advertised by the contract
            // route.
            var bytes = await read(c, 4_194_304);
            // The proof is checked against the raw bytes before any parsing, so the verified
            // content is exactly what is deserialized below.
            var proof = IntentAccountProof.Verify(c, accounts, bytes, origin);
            using var raw = JsonDocument.Parse(bytes);
            // Runs the duplicate check on the parsed tree first, because typed deserialization
            // alone would not report repeated keys.
            IntentAssistContract.Duplicates(raw.RootElement);
            try
            {
                // A body that is the JSON literal null deserializes to null; throwing here routes
                // it to the same 400 as malformed input.
                return (JsonSerializer.Deserialize<T>(bytes, Wire)
                    ?? throw new JsonException(), proof.Issuer);
            }
            catch (JsonException)
            {
                throw new ApiFault(400, "catalog_source_request_invalid",
                    "Use the source mapping contract, with explicit non-null IDs and versions. Original local source bytes are not uploaded.");
            }
        }

        app.MapPost("/api/v1/intent-catalogs/source/preview", async (HttpContext c) =>
        {
            // The verified issuer, not a field in the body, is passed as the acting subject.
            var (data, subject) = await Ingest<CatalogSourcePrepare>(c);
            return Results.Json(catalog.PreviewCatalogSource(accounts, subject, data), Json.Options);
        }).RequireRateLimiting("intent-card-writes");
        app.MapPost("/api/v1/intent-catalogs/source/confirm", async (HttpContext c) =>
        {
            var (data, subject) = await Ingest<CatalogSourceConfirm>(c);
            return Results.Json(catalog.ConfirmCatalogSource(accounts, subject, data), Json.Options);
        }).RequireRateLimiting("intent-card-writes");
        app.MapPost("/api/v1/intent-catalogs/source/sync", async (HttpContext c) =>
        {
            var (data, subject) = await Ingest<CatalogSourceSync>(c);
            return Results.Json(catalog.SyncCatalogSource(accounts, subject, data), Json.Options);
        }).RequireRateLimiting("intent-card-writes");
        app.MapPost("/api/v1/intent-catalogs/source/control", async (HttpContext c) =>
        {
            var (data, subject) = await Ingest<CatalogSourceControl>(c);
            return Results.Json(catalog.ControlCatalogSource(accounts, subject, data), Json.Options);
        }).RequireRateLimiting("intent-card-writes");

        // Writer-only payload includes only the one supplied request ID.
        app.MapGet("/api/v1/intent-catalogs/source/me/{id}", (HttpContext c, string id) =>
        {
            // Uses the writer gate, so this read is unavailable whenever writes are disabled.
            Preface(c);
            IntentAccountApi.EmptyRead(c);
            // The proof is verified over an empty body, matching the EmptyRead check just above.
            var proof = IntentAccountProof.Verify(c, accounts, [], origin);
            return Results.Json(catalog.ReadOwnedCatalogSource(accounts, proof.Issuer, id), Json.Options);
        });
        app.MapGet("/api/v1/cards/{id}/catalog/states", (HttpContext c, string id) =>
        {
            // Set before the enablement check, so the 503 response is also not cached.
            c.Response.Headers.CacheControl = "no-store";
            // Public reads depend on the reading flag and need no account store.
            if (!reading || catalog is null || PreviewDirectoryRead.Active)
                throw new ApiFault(503, "catalog_reading_disabled", "Public catalog reading is not enabled here.");
            var allowed = new[] { "target_type", "target_id", "after", "limit" };
            // Rejects unknown parameters and any repeated one; for example ?limit=5&limit=6 has
            // two values and fails.
            if (c.Request.Query.Any(p => !allowed.Contains(p.Key, StringComparer.Ordinal) || p.Value.Count != 1))
                throw new ApiFault(400, "catalog_query_invalid", "Use one target_type/target_id and the returned bounded cursor.");
            var q = c.Request.Query; int limit = 50;
            // Limit defaults to 50 when absent; a non-integer value is rejected here.
            if (q.ContainsKey("limit") && !int.TryParse(q["limit"], out limit))
                throw new ApiFault(400, "catalog_query_invalid", "limit must be1–100.");
            // A missing after parameter yields null through FirstOrDefault, which is passed on as
            // the cursor.
            return Results.Json(catalog.ReadPublicCatalogStates(id, q["target_type"]!, q["target_id"]!, q["after"].FirstOrDefault(), limit), Json.Options);
        });
    }
}

/// <summary>One source column is identified by explicit CSV header or 1-based XLSX column.</summary>
public sealed record CatalogTableColumn(int Index, string Header);

/// <summary>Defaults are client mapping policy only; the server still validates and enforces the current card.</summary>
public sealed record CatalogTableDefinition(string SchemaVersion, string SourceRef, string Format, string? Sheet,
    Dictionary<string, CatalogTableColumn> Columns, CatalogTableDefaults Defaults, int FreshnessSeconds, bool Publish);
/// <summary>
/// Category, currency and unit may be null, while SourceUrl is always required by the wire options.
/// </summary>
public sealed record CatalogTableDefaults(string? Category, string? Currency, string? Unit, string SourceUrl);
