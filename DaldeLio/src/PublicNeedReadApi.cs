/*
 * Serves anonymous, read-only access to need cards and fills in public profiles for fixed seed
 * services. Both need endpoints share one pipeline: reject unknown or repeated query keys, refuse
 * when the catalog is missing or reading is disabled, parse bounded integers, then query the
 * catalog and return JSON or HTML with a wildcard CORS header. PublicProfiles answers only for
 * records that still match their seed card. It then supplies English copy and, for directory
 * search, fixed MCP connection details.
 */
using Microsoft.AspNetCore.Http;
namespace DaldeLio;

/// <summary>Anonymous need-card read support.</summary>
public static class PublicNeedReadApi
{
    /// <summary>Need cards are read only when card_type=need is requested explicitly; omitting it keeps capability search.</summary>
    public static bool Requested(HttpRequest request)
    {
        // An absent card_type keeps capability search. A present one must be exactly one value,
        // "need", so card_type=service or a repeated card_type gives 400.
        if (!request.Query.TryGetValue("card_type", out var type)) return false;
        if (type.Count != 1 || type[0] != "need") throw new ApiFault(400, "invalid_card_type", "Omit card_type for capabilities, or select need explicitly.");
        return true;
    }
    /// <summary>
    /// A disabled flag and a missing store produce the same 503.
    /// </summary>
    private static CatalogStore Ready(CatalogStore? catalog, bool enabled) => !enabled || catalog is null
        ? throw new ApiFault(503, "public_read_disabled", "Public directory reading is not enabled on this instance.") : catalog;
    private static void Fields(HttpRequest request, params string[] allowed)
    {
        // Each key must be in the allowed list, compared case-sensitively, and must appear once.
        // For example, ?q=a&q=b or ?Q=a fails.
        if (request.Query.Keys.Any(key => !allowed.Contains(key, StringComparer.Ordinal) || request.Query[key].Count != 1))
            throw new ApiFault(400, "unknown_query", "Unsupported or duplicate public need parameter.");
    }
    private static int Number(HttpRequest request, string name, int fallback, int max)
    {
        if (!request.Query.ContainsKey(name)) return fallback;
        // A missing key returns the fallback. A value that is non-numeric, below 1 or above max is
        // a 400. With max 10000, page=0 and page=10001 fail, while page=10000 passes.
        return int.TryParse(request.Query[name], out var n) && n is >= 1 && n <= max ? n
            : throw new ApiFault(400, "invalid_query", "Invalid public need page, limit or version.");
    }
    public static IResult Search(HttpContext context, CatalogStore? catalog, bool enabled, string origin)
    {
        // card_type is allowed here so the routing parameter checked by Requested does not trip
        // the unknown-key check.
        Fields(context.Request, "card_type", "q", "page", "limit");
        context.Response.Headers["Access-Control-Allow-Origin"] = "*";
        // A missing q becomes an empty string. page defaults to 1 and limit defaults to 20, with
        // limit capped at 50.
        var body = Ready(catalog, enabled).SearchPublicNeeds(origin, context.Request.Query["q"].ToString(),
            Number(context.Request, "page", 1, 10000), Number(context.Request, "limit", 20, 50));
        return Results.Json(body, Json.Options);
    }
    public static IResult Detail(HttpContext context, CatalogStore? catalog, bool enabled, string id, string origin, bool html = false, bool indexing = false)
    {
        Fields(context.Request, "card_type", "version");
        // version is null when omitted, leaving the choice of version to ReadPublicNeed. When
        // given, it must be a positive int.
        var body = Ready(catalog, enabled).ReadPublicNeed(id, origin, context.Request.Query.ContainsKey("version") ? Number(context.Request, "version", 1, int.MaxValue) : null);
        context.Response.Headers["Access-Control-Allow-Origin"] = "*";
        // The HTML branch renders the same body the JSON branch returns.
        return html ? Results.Content(IntentPublicViews.Capability(origin, body, indexing), "text/html; charset=utf-8") : Results.Json(body, Json.Options);
    }
}

public static class PublicProfiles
{
    public static ServiceProfile? For(Record record, string origin)
    {
        // SingleOrDefault throws if the seed list holds two cards with the same service ID.
        var fixedCard = Seeds.Create(origin).SingleOrDefault(c => c.ServiceId == record.Card.ServiceId);
        // Any difference in provider, title, summary or description from the seed card yields
        // null, so the fixed copy below attaches only to unedited seed records.
        if (fixedCard is null || fixedCard.ProviderId != record.Card.ProviderId || fixedCard.Title != record.Card.Title || fixedCard.Summary != record.Card.Summary || fixedCard.Description != record.Card.Description)
            return null;
        var profile = record.Profile ?? new ServiceProfile();
        // Unmatched service IDs get a tuple of nulls, so the ??= lines below change nothing for
        // them.
        var copy = record.Card.ServiceId switch
        {
            "directory-search" => ("PelnoRo public directory search", "Search this directory by needs, category and fresh availability; obtain service descriptions and entry links without registration or model calls.", "This website provides read-only HTTP JSON and MCP search. Results are public declarations with expiring status. They do not guarantee quality or authorize installation, task execution, private-data access or payment. Only entries in this directory are covered; listed providers may charge separately."),
            "syt-browser" => ("Web Executor — web tasks", "A local browser project with visible operations, human handover and result checks. Integration is paused; remote orders are not accepted.", "The former SYT/CYT browser is being independently rebuilt as Web Executor and is currently unavailable. This directory neither modifies nor starts it, and exposes no private Codex session, account or computer control. Remote isolation has not been accepted; there is no callable endpoint and no account or payment intake."),
            "original-image" => ("Original Image — reference-guided restoration", "A research direction for reducing stains and texture damage after repeated AI edits while retaining agreed changes. No service is currently open.", "This is a project registration, not a guarantee of reference, material or structural consistency. This directory accepts no images and invokes no paid model. Upload, payment, execution, adapter output and quality acceptance are not available."),
            "pixel-game" => ("Pixel Doodle — shared canvas", "An interactive work for a shared canvas. No public room is registered, so the directory cannot currently open a game session.", "A future game room service must synchronize its own state; the directory neither starts a computer per player nor relays each stroke. Public rooms, multiplayer capacity, hosting, pricing and revenue sharing remain unverified."),
            _ => default
        };
        // ??= keeps English text that is already stored and only fills empty fields.
        profile.TitleEn ??= copy.Item1;
        profile.SummaryEn ??= copy.Item2;
        profile.DescriptionEn ??= copy.Item3;
        if (record.Card.ServiceId == "directory-search")
        {
            // These four fields are overwritten on every call, unlike the contracts below, which
            // are filled only when absent.
            profile.ServiceVersion = "0.1.7";
            profile.Protocol = "mcp_streamable_http";
            profile.Endpoint = origin + "/mcp";
            profile.Authentication = "none";
            // The category and status enums are built from Rules.Categories and Rules.Statuses at
            // call time, with "all" added for status, so they follow those dictionaries.
            profile.InputContract ??= new ServiceIoContract
            {
                Format = "json", MediaTypes = ["application/json"], Languages = ["zh", "en"], MaxItems = 1,
                InlineSchema = System.Text.Json.JsonSerializer.SerializeToElement(new
                {
                    type = "object",
                    properties = new
                    {
                        q = new { type = "string", maxLength = 120 },
                        category = new { type = "string", @enum = Rules.Categories.Keys.ToArray() },
                        status = new { type = "string", @enum = Rules.Statuses.Keys.Append("all").ToArray() },
                        page = new { type = "integer", minimum = 1, maximum = 10000 },
                        limit = new { type = "integer", minimum = 1, maximum = 50 }
                    },
                    additionalProperties = false
                })
            };
            // The items maximum of 50 matches the limit maximum in the input schema.
            profile.OutputContract ??= new ServiceIoContract
            {
                Format = "json", MediaTypes = ["application/json"], Languages = ["zh", "en"], MaxItems = 50,
                InlineSchema = System.Text.Json.JsonSerializer.SerializeToElement(new
                {
                    type = "object",
                    description = "MCP search_services result: items contain public directory projections; total/page/limit describe this directory only.",
                    properties = new
                    {
                        items = new { type = "array", maxItems = 50, items = new { type = "object" } },
                        total = new { type = "integer", minimum = 0 },
                        page = new { type = "integer", minimum = 1 },
                        limit = new { type = "integer", minimum = 1, maximum = 50 }
                    },
                    required = new[] { "items", "total", "page", "limit" }, additionalProperties = true
                })
            };
        }
        // Validation runs on the final merged profile, after stored and filled-in values are
        // combined.
        IntegrationGuide.ValidateProfile(profile, origin);
        return profile;
    }
}
