/*
 * Runs a public contribution tool by name. The reading switch is checked first, then the four read
 * tools validate their arguments here before calling a catalog reader, and every other name needs
 * the contributions switch and passes its raw arguments to a catalog writer. The result, whichever
 * branch produced it, is serialized as one text content item.
 */
using System.Text.Json;

namespace DaldeLio;

public static partial class McpEndpoint
{
    /// <summary>
    /// The public contribution tools of PublicContributionDiscovery.Tools: each calls the catalog
    /// writer or reader of its HTTP route, behind the same switches (reads need
    /// Directory:PublicReadEnabled, writes also Directory:PublicContributionsEnabled).
    /// </summary>
    static object Contribution(CatalogStore catalog, string name, JsonElement args, string origin, bool contributions, bool reading)
    {
        // This check precedes the name dispatch, so every tool, write tools included, fails with
        // 404 when public reading is off.
        if (!reading) throw new ApiFault(404, "public_records_unavailable", "此实例未启用固定公共事实读取。");
        // An absent optional key gives null. An absent required key leaves v at its default
        // Undefined kind, which throws. A present value must be an int32 of at least 1, so 0, 1.5
        // or "3" is rejected.
        int? Number(string key, bool required) => !args.TryGetProperty(key, out var v) && !required ? null
            : v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) && n >= 1 ? n : throw new ApiFault(400, "invalid_arguments", $"Invalid {key}");
        object data;
        if (name == "get_contribution_status")
        {
            Fields(args, "contribution_id", "request_id");
            string contribution = Text(args, "contribution_id", 128), request = Text(args, "request_id", 128);
            // Exactly one identifier must be given: both empty or both present fail.
            if ((contribution.Length > 0) == (request.Length > 0)) throw new ApiFault(400, "invalid_arguments", "Give exactly one contribution_id or request_id.");
            data = catalog.ReadPublicContribution(contribution.Length > 0 ? contribution : null, request.Length > 0 ? request : null, origin);
        }
        else if (name == "get_capability_bundle") { Fields(args, "bundle_id"); data = catalog.ReadPublicBundle(Text(args, "bundle_id", 128, true), origin); }
        else if (name == "get_public_gap") { Fields(args, "gap_id"); data = catalog.ReadPublicGap(Text(args, "gap_id", 128, true), origin); }
        else if (name == "get_observation_context")
        {
            Fields(args, "service_id", "service_version", "profile_id", "recipe_id", "recipe_revision");
            // Number with required true either returns a value or throws, so .Value always has a
            // value here. Empty profile and recipe ids become null.
            data = catalog.ReadObservationContext(Text(args, "service_id", 64, true), Number("service_version", true)!.Value,
                Text(args, "profile_id", 128) is { Length: > 0 } profile ? profile : null, Text(args, "recipe_id", 128) is { Length: > 0 } recipe ? recipe : null, Number("recipe_revision", false));
        }
        else
        {
            if (!contributions) throw new ApiFault(403, "public_contributions_disabled", "此实例尚未开放公共投稿。");
            // Any name not matched above falls to WritePublicGap. For resolve_public_source,
            // IsSourceLead decides between writing a source lead and starting a public source.
            // Only the Body of the writer's result is kept.
            data = (name switch
            {
                "resolve_public_source" => PublicContributionValidation.IsSourceLead(args) ? catalog.WriteInternalSourceLead(args, origin) : catalog.BeginPublicSource(args, origin),
                "submit_capability_correction" => catalog.WritePublicCorrection(args, origin),
                "report_capability_observation" => catalog.WritePublicObservation(args, origin),
                "save_capability_bundle" => catalog.WritePublicBundle(args, origin),
                _ => catalog.WritePublicGap(args, origin)
            }).Body;
        }
        return new { content = new[] { new { type = "text", text = JsonSerializer.Serialize(data, Json.Options) } }, isError = false };
    }
}
