/*
 * Exposes catalog reading, evidence, grouping and owned-catalog writing over HTTP, as JSON
 * endpoints plus HTML pages built from the same page objects. Each read route goes through one of
 * several local query readers. These readers turn off caching, refuse with 503 when reading is
 * off, the store is absent or preview mode is active, reject unknown or repeated query keys, and
 * default the limit to 25 before calling the CatalogStore. Writes pass AssertWrite, then
 * ReadJsonBody, then IntentAccountProof.Verify over the raw bytes, and only then reach the store.
 * Prepare only normalizes a document and stores nothing.
 */
using System.Text.Json;
namespace DaldeLio;
/// <summary>
/// Holds no state of its own beyond the shared deserialization options; all routes are registered
/// by Map.
/// </summary>
public static class LightweightCatalogApi
{
    /// <summary>
    /// Copies the shared wire options and makes required constructor parameters mandatory, so a
    /// save body missing one fails with JsonException and becomes the 400 below.
    /// </summary>
    static readonly JsonSerializerOptions Wire = new(DeepCardContract.Wire) { RespectRequiredConstructorParameters = true };
    /// <summary>
    /// Every handler closes over these arguments. The flags gate reads and writes per request,
    /// origin is both the exact Origin header value prepare demands and the prefix for absolute
    /// links, and read fetches the request body up to a byte cap.
    /// </summary>
    public static void Map(Microsoft.AspNetCore.Builder.WebApplication app, CatalogStore catalog, IntentAccountStore accounts,
        bool writing, bool reading, string origin,
        Func<HttpContext, int, Task<byte[]>> read)
    {
        // Validates the query for one card's catalog page and passes the filters straight to the
        // store; used by both the JSON and the HTML card route.
        LightweightCatalogPage ReadPage(HttpContext c, string id)
        {
            // Set before the availability check, so the header is already on the response when an
            // ApiFault is thrown.
            c.Response.Headers.CacheControl = "no-store";
            if (!reading || catalog is null || PreviewDirectoryRead.Active) throw new ApiFault(503,
                "catalog_reading_disabled", "Public catalog reading is not enabled here.");
            var q = c.Request.Query;
            string[] allowed = ["color", "size", "material", "date_from",
                "date_to", "after", "limit"];
            // Two checks: every key must be in the allowed list (ordinal, so "Color" fails), and
            // every key must appear exactly once. For example, ?color=red&color=blue gives Count
            // 2, and ?sort=x is unknown; both become 400.
            if (q.Keys.Any(k => !allowed.Contains(k, StringComparer.Ordinal)) ||
                q.Any(v => v.Value.Count != 1))
                throw new ApiFault(400, "catalog_query_invalid",
                    "Use color, size, material, date_from, date_to, after and limit; each at most once.");
            // Absent limit stays 25; a present but non-integer value such as limit=abc or an empty
            // limit= fails TryParse and gives 400. Only the integer format is checked here; the
            // parsed value is passed on as it is.
            int limit = 25; if (q.ContainsKey("limit") && !int.TryParse(q["limit"], out limit))
                throw new ApiFault(400, "catalog_query_invalid",
                    "limit must be 1–100.");
            // after is read with FirstOrDefault, so it is null when absent; the other filters are
            // passed as the raw query values.
            return catalog.ReadPublicLightweightCatalog(id,
                q["color"], q["size"], q["material"], q["after"].FirstOrDefault(),
                limit, q["date_from"], q["date_to"]);
        }
        // Same gate and validation as ReadPage, but with no card id; shared by the JSON search
        // route and the /catalogs HTML page.
        LightweightCatalogSearchPage ReadSearch(HttpContext c)
        {
            c.Response.Headers.CacheControl = "no-store";
            if (!reading || catalog is null || PreviewDirectoryRead.Active)
                throw new ApiFault(503, "catalog_reading_disabled",
                    "Public catalog reading is not enabled here.");
            var q = c.Request.Query;
            string[] allowed = ["color", "size", "material", "date_from",
                "date_to", "after", "limit"];
            if (q.Keys.Any(k => !allowed.Contains(k, StringComparer.Ordinal)) ||
                q.Any(v => v.Value.Count != 1))
                throw new ApiFault(400, "catalog_query_invalid",
                    "Use color, size, material, date_from, date_to, after and limit; each at most once.");
            int limit = 25; if (q.ContainsKey("limit") && !int.TryParse(q["limit"], out limit))
                throw new ApiFault(400, "catalog_query_invalid",
                    "limit must be 1–100.");
            return catalog.ReadPublicLightweightCatalogSearch(q["color"], q["size"], q["material"], q["after"].FirstOrDefault(), limit, q["date_from"], q["date_to"]);
        }
        // JSON routes serialize with Json.Options rather than the stricter Wire options used for
        // input.
        app.MapGet("/api/v1/cards/{id}/catalog",
            (HttpContext c, string id) => Results.Json(ReadPage(c, id), Json.Options));
        app.MapGet("/api/v1/intent-catalogs/search", (HttpContext c) =>
            Results.Json(ReadSearch(c), Json.Options));
        // The evidence reads the catalog page and a candidate's read_path link: after and limit,
        // and on the current read the snapshot, each at most once.
        (string? After, int Limit, string? Snapshot) EvidenceQuery(HttpContext c, bool current)
        {
            // The evidence reader applies the same availability gate as the page readers.
            c.Response.Headers.CacheControl = "no-store";
            if (!reading || catalog is null || PreviewDirectoryRead.Active)
                throw new ApiFault(503, "catalog_reading_disabled",
                    "Public catalog reading is not enabled here.");
            var q = c.Request.Query;
            // Only the current-evidence route accepts snapshot; on the plain route ?snapshot=x is
            // an unknown key and gives 400.
            string[] allowed = current ? ["after", "limit", "snapshot"] : ["after", "limit"];
            if (q.Keys.Any(k => !allowed.Contains(k, StringComparer.Ordinal)) || q.Any(v => v.Value.Count != 1))
                throw new ApiFault(400, "catalog_query_invalid", "Use the documented evidence query fields, each at most once.");
            int limit = 25; if (q.ContainsKey("limit") && !int.TryParse(q["limit"], out limit))
                throw new ApiFault(400, "catalog_query_invalid", "limit must be 1–100.");
            // Missing keys come back as null, so snapshot is always null for the non-current
            // route.
            return (q["after"].FirstOrDefault(), limit, q["snapshot"].FirstOrDefault());
        }
        app.MapGet("/api/v1/cards/{id}/catalog/evidence", (HttpContext c, string id) =>
        {
            var q = EvidenceQuery(c, false);
            return Results.Json(catalog.ReadPublicCatalogAttributeEvidence(id, q.After, q.Limit), Json.Options);
        });
        app.MapGet("/api/v1/cards/{id}/catalog/evidence/current", (HttpContext c, string id) =>
        {
            var q = EvidenceQuery(c, true);
            return Results.Json(catalog.ReadPublicCandidateAttributeEvidence(id, q.After, q.Limit, q.Snapshot), Json.Options);
        });
        // Renders the same search page as the JSON route; the raw query and origin go to the view
        // along with the language.
        app.MapGet("/catalogs", (HttpContext c) =>
        {
            var page = ReadSearch(c);
            var language = HumanLanguage.Code;
            return Results.Content(LightweightCatalogSearchViews.Public(page, c.Request.Query, language, origin),
                "text/html; charset=utf-8");
        });
        (string? Color, string? Size, string? Material, string? After, int Limit,
            string? DateFrom, string? DateTo, string? Snapshot) GroupQuery(HttpContext c, bool members)
        {
            // Group reads use the same gate but their own error code, catalog_group_query_invalid,
            // so callers can tell group query errors from catalog query errors.
            c.Response.Headers.CacheControl = "no-store";
            if (!reading || catalog is null || PreviewDirectoryRead.Active)
                throw new ApiFault(503, "catalog_reading_disabled",
                    "Public catalog reading is not enabled here.");
            var q = c.Request.Query;
            // Only the members listing accepts snapshot; the group list rejects it as an unknown
            // key.
            string[] allowed = members ? ["color", "size", "material", "date_from",
                "date_to", "after", "limit", "snapshot"] :
                ["color", "size", "material", "date_from",
                "date_to", "after", "limit"];
            if (q.Keys.Any(k => !allowed.Contains(k, StringComparer.Ordinal)) || q.Any(v => v.Value.Count != 1))
                throw new ApiFault(400, "catalog_group_query_invalid",
                    "Use the documented group query fields, each at most once.");
            int limit = 25; if (q.ContainsKey("limit") && !int.TryParse(q["limit"], out limit))
                throw new ApiFault(400, "catalog_group_query_invalid", "limit must be "
                    + "1–100.");
            return (q["color"], q["size"], q["material"], q["after"].FirstOrDefault(),
                limit, q["date_from"], q["date_to"], q["snapshot"].FirstOrDefault());
        }
        // Group list without a snapshot; shared by the JSON and HTML group routes.
        LightweightCatalogGroupPage Groups(HttpContext c)
        {
            var q = GroupQuery(c, false);
            return catalog.ReadPublicLightweightCatalogGroups(q.Color, q.Size, q.Material, q.After,
                q.Limit, q.DateFrom, q.DateTo);
        }
        // Members of one group; the snapshot from the query is passed through so paging can stay
        // on one snapshot.
        LightweightCatalogGroupMembersPage Members(HttpContext c, string groupId)
        {
            var q = GroupQuery(c, true);
            return catalog.ReadPublicLightweightCatalogGroupMembers(groupId, q.Color, q.Size, q.Material,
                q.After, q.Limit, q.DateFrom, q.DateTo, q.Snapshot);
        }
        app.MapGet("/api/v1/intent-catalogs/groups", (HttpContext c) =>
        {
            var page = Groups(c);
            return Results.Json(page, Json.Options);
        });
        app.MapGet("/api/v1/intent-catalogs/groups/{groupId}", (HttpContext c, string groupId) =>
        {
            var page = Members(c, groupId);
            return Results.Json(page, Json.Options);
        });
        // HTML twin of the group list route, built from the same Groups result.
        app.MapGet("/catalog-groups", (HttpContext c) =>
        {
            var page = Groups(c);
            var language = HumanLanguage.Code;
            return Results.Content(LightweightCatalogGroupViews.Groups(page, c.Request.Query, language, origin),
                "text/html; charset=utf-8");
        });
        app.MapGet("/catalog-groups/{groupId}", (HttpContext c, string groupId) =>
        {
            var page = Members(c, groupId);
            var language = HumanLanguage.Code;
            return Results.Content(LightweightCatalogGroupViews.Members(page, c.Request.Query,
                language, origin), "text/html; charset=utf-8");
        });
        // Static self-description with absolute URLs built from origin. It checks neither the
        // reading nor the writing flag and sets no cache header. The byte, card and attribute
        // maximums here are literals and are not read by the handlers in this file.
        app.MapGet("/api/v1/intent-catalogs/contract", () => Results.Json(new
        {
            kind = "pelnoro.catalog.document.v1",
            sample_url = origin + "/assets/catalog-document-example.json",
            editor_url = origin + "/zh/catalog-editor",
            search_contract = origin + "/api/v1/intent-catalogs/search",
            search_page = origin + "/zh/catalogs",
            group_contract = origin + "/api/v1/intent-catalogs/groups",
            group_member_contract = origin + "/api/v1/intent-catalogs/groups/{group_id}",
            group_comparison = "navigation only: same known principal "
                + "+ explicit normalized source + scoped IDs + identical static "
                + "declarations; all leaf quotes/stocks/claims remain separate; no "
                + "same-product or verification inference; "
                + "total_groups=null when not computed",
            group_completeness = "all currently eligible public indexed catalogs, "
                + "stable full-pool counts/pages; explicit unindexed card count; "
                + "no same-product inference or independent verification",
            document_maximum_bytes = 1048576,
            maximum_cards = 1000,
            maximum_attributes = 4000,
            maximum_attribute_value_characters = 4000,
            attribute_identity = "pelnoro.catalog.attributes.v1",
            search_attributes = LightweightCatalogContract.ExactFields,
            declared_coverage_states = LightweightCatalogContract.DeclaredStates,
            save_fields = new[] { "card_id", "expected_card_version", "expected_catalog_version",
                "idempotency_key", "publish", "document" },
            sign_in_required_for = "existing signed L1 account and owned capability card; "
                + "explicit complete-payload public consent; no L2 requirement",
            status_decoupling = "parent card current visibility/restrictions and "
                + "selected public revision; catalog has its own safe snapshot",
            republication = "copy next unchanged with identical conditions; changed "
                + "public snapshot returns409",
            coverage_states = "missing/uncovered/expired facts remain needs_check; known "
                + "mismatches filtered before counts/paging",
            highlights = "highlight_features are optional seller_claim; verified "
                + "flags cannot grant platform verification",
            attribute_values = "amount/minimum/maximum are decimal strings; known prices "
                + "need currency and unit; unknown is not zero",
            validation = "prepare errors identify fields; the editor retains original JSON for correction",
            file_protocol = "bounded JSON and browser-local UTF-8 CSV/plain XLSX selected-column mapping; "
                + "current-page read-only file-handle refresh or same-file reselect; source grants, TTL "
                + "and dynamic state versions",
            source_prepare_url = origin + "/api/v1/intent-catalogs/source/contract",
            evidence_prepare_url = origin + "/api/v1/intent-catalogs/evidence/contract",
            live_data = false,
            daily_public_paging_total = 0
        }, Json.Options));
        // HTML twin of the card catalog JSON route; ReadPage applies the same gate and query
        // rules.
        app.MapGet("/cards/{id}/catalog", (HttpContext c, string id) =>
        {
            string language = HumanLanguage.Code;
            var page = ReadPage(c, id);
            return Results.Content(LightweightCatalogViews.Public(page, c.Request.Query, language, origin),
                "text/html; charset=utf-8");
        });
        // Unlike save, this route does not call AssertWrite, so it works even when writing is off.
        app.MapPost("/api/v1/intent-catalogs/prepare", async (HttpContext c) =>
        {
            c.Response.Headers.CacheControl = "no-store";
            // Preparation neither consumes a save-attempt limit nor reveals whether
            // the user still has writing permission.
            if (PreviewDirectoryRead.Active || c.Request.Headers.Origin.ToString() != origin ||
                c.Request.Headers.ContainsKey("Authorization"))
                throw new ApiFault(403, "catalog_origin_required",
                    "Use this site's catalog editor. Preparation grants no publication permission.");
            // Same content-type, size, validation and duplicate-key checks as save.
            byte[] body = await ReadJsonBody(c, read);
            // The body is parsed a second time here; ReadJsonBody disposed its own JsonDocument.
            using var json = JsonDocument.Parse(body);
            var document = LightweightCatalogContract.Normalize(json.RootElement);
            // The fixed flags tell the editor that nothing was stored and nothing was counted
            // against save attempts.
            return Results.Json(new { document, save_attempts_in_24_hours = 0, publication_enabled = false, stored = false },
                Json.Options);
        });
        // The whole handler runs under the "intent-card-writes" rate-limit policy.
        app.MapPost("/api/v1/intent-catalogs/save",
            async (HttpContext c) =>
            {
                // The gate runs before the body is read, so disabled writing is refused without
                // reading any input.
                AssertWrite(c, writing, catalog, accounts, origin);
                byte[] body = await ReadJsonBody(c, read);
                // Verification receives the raw body bytes and runs before deserialization, so an
                // unverified request never reaches the typed save path.
                var auth = IntentAccountProof.Verify(c, accounts, body, origin);
                LightweightCatalogSave? save;
                try
                {
                    // A literal JSON null deserializes to null and is turned into a JsonException,
                    // so it gets the same 400 as a malformed body.
                    save = JsonSerializer.Deserialize<LightweightCatalogSave>(body, Wire) ?? throw new JsonException();
                }
                catch (JsonException) { throw new ApiFault(400, "catalog_request_invalid",
                    "Use exactly card_id, expected_card_version, expected_catalog_version, "
                    + "idempotency_key, publish and document from the public contract. "
                    + "Original editor input is retained."); }
                // The verified issuer, not any field in the body, identifies the owner to the
                // store.
                return Results.Json(catalog.SaveLightweightCatalog(accounts, auth.Issuer,
                    save), Json.Options);
            }).RequireRateLimiting("intent-card-writes");
        app.MapGet("/api/v1/intent-catalogs/me/{id}",
            (HttpContext c, string id) =>
            {
                // The owned read uses the same write gate, so it is also unavailable when writing
                // is off.
                AssertWrite(c, writing, catalog, accounts, origin);
                IntentAccountApi.EmptyRead(c);
                // An empty byte array is passed as the body, matching the EmptyRead check just
                // before it.
                var auth = IntentAccountProof.Verify(c, accounts, [], origin);
                return Results.Json(catalog.ReadOwnedLightweightCatalog(accounts, auth.Issuer, id), Json.Options);
            });
        app.MapGet("/catalog-editor", (HttpContext c) =>
        {
            string language = HumanLanguage.Code;
            // The editor page goes through PrivateResponse but not AssertWrite, so it renders even
            // when writing is off.
            IntentAccountApi.PrivateResponse(c);
            return Results.Content(LightweightCatalogViews.Editor(language, origin),
                "text/html; charset=utf-8");
        });
    }
    /// <summary>
    /// The write gate shared by save and the owned read.
    /// </summary>
    static void AssertWrite(HttpContext c, bool writing, CatalogStore? catalog, IntentAccountStore? accounts, string origin)
    {
        // Applied first, so even a 503 refusal goes out through PrivateResponse.
        IntentAccountApi.PrivateResponse(c);
        if (!writing || catalog is null || accounts is null || PreviewDirectoryRead.Active)
            throw new ApiFault(503, "catalog_writing_disabled", "Owned catalog writing is not enabled here.");
        // These checks run only once writing is known to be enabled; they use origin and reject
        // query use through NoQuery.
        IntentAccountApi.SecureTransport(c, origin); IntentAccountApi.NoQuery(c);
    }
    /// <summary>
    /// Returns the untouched bytes after structural checks, so proof verification and
    /// deserialization both see exactly what the client sent.
    /// </summary>
    static async Task<byte[]> ReadJsonBody(HttpContext c, Func<HttpContext, int, Task<byte[]>> read)
    {
        // Checked before any bytes are read, so a wrong content type costs no body read.
        if (!c.Request.HasJsonContentType()) throw new ApiFault(415, "json_required", "Use the documented catalog JSON.");
        // The cap of 1060000 exceeds the contract's 1048576-byte document maximum by 11424 bytes,
        // which leaves room for the envelope fields around the document.
        byte[] b = await read(c, 1060000);
        Json.ValidateBody(b);
        // JsonDocument.Parse throws JsonException on malformed JSON before the duplicate check
        // runs.
        using var document = JsonDocument.Parse(b);
        // The duplicate-key check runs on the root element before the bytes are returned.
        IntentAssistContract.Duplicates(document.RootElement);
        return b;
    }
}
