/*
 * Decides whether a public request path may be served, using a GET-only allowlist of exact paths
 * and single-identifier patterns, and gives each path a response size cap. Allowed first refuses
 * anything that is not a plain GET path. It then accepts the bare language roots, human pages
 * under an /en or /zh prefix, unprefixed human pages, and finally the fixed API and asset list. Id
 * and OneId supply the identifier rule used by the parameterized routes.
 */
namespace CalbeNix.Shared;

public static class PublicDirectoryRoutes
{
    /// <summary>
    /// One vendored script gets 2,097,152 bytes; every other path gets 1,048,576.
    /// </summary>
    public static int MaximumResponseBytes(string path) =>
        path == "/assets/vendor/three-0.180.0/three.core.js" ? 2 * 1024 * 1024 : 1024 * 1024;

    /// <summary>
    /// The length test runs first, so s[0] is only read on a non-empty string; "a.b" passes, while
    /// ".a" and "" fail.
    /// </summary>
    static bool Id(string s) =>
        s.Length is >= 1 and <= 100 && char.IsAsciiLetterOrDigit(s[0]) &&
        s.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    /// <summary>
    /// Exactly one identifier must follow the prefix; a trailing slash or second segment fails
    /// because '/' is not an identifier character.
    /// </summary>
    static bool OneId(string path, string prefix) => path.StartsWith(prefix, StringComparison.Ordinal) && Id(path[prefix.Length..]);

    static bool Human(string path) => path is "/" or "/tasks" or "/about" or "/tasks/image-delivery" or "/capabilities" or "/ai" or "/privacy" or "/connect" ||
                                      OneId(path, "/capabilities/") || OneId(path, "/capability-gaps/");

    public static bool Allowed(string path, string method)
    {
        // Query, fragment, percent-encoding, backslash, control characters and doubled slashes are
        // refused outright, so the exact string comparisons below see the path as written.
        if (method != "GET" || string.IsNullOrEmpty(path) || !path.StartsWith('/') ||
            path.Contains("//") ||
            path.Any(c => char.IsControl(c) || c is '?' or '#' or '%' or '\\')) return false;
        if (path is "/en" or "/zh") return true;
        // path[3..] keeps the slash, so "/en/about" is checked as "/about", and "/en/" becomes "/"
        // and passes.
        if (path.StartsWith("/en/", StringComparison.Ordinal) || path.StartsWith("/zh/", StringComparison.Ordinal)) return Human(path[3..]);
        if (Human(path)) return true;
        // "/api/v1/capabilities/" is 21 characters and "/observations" is 13, so [21..^13] is the
        // id between them, and Length >= 34 keeps that slice valid. "/api/v1/sphere/regions/" is
        // 23 characters; an optional trailing "/blocks" (7 characters) is stripped before matching
        // one of the five region names.
        return path is "/api/openapi.json" or "/api/v1/services" or "/api/v1/releases/node/latest" or
            "/api/services" or "/api/changes" or "/api/schema" or "/api/feedback" or "/feedback" or
            "/connect" or "/publish" or "/llms.txt" or "/robots.txt" or
            "/api/v1/intent-card/schema" or "/api/v1/intent-card/examples" or
            "/api/v1/public-gaps/schema" or "/api/v1/tasks/image-delivery/schema" or
            "/api/v1/contributions/source-schema" or "/api/v1/semantic/status" or
            "/skills/public-contributions.txt" or "/skills/intent-cards.txt" or
            "/.well-known/ai-integration.json" or "/.well-known/pelnoro.json" or
            "/assets/site.css" or "/assets/site.js" or
            "/assets/capability-world.mjs" or "/assets/sphere-data.mjs" or "/assets/sphere-cells.mjs" or
            "/assets/sphere-layout.mjs" or "/assets/sphere-motion.mjs" or "/assets/cell-interior.mjs" or
            "/assets/sphere-renderer.mjs" or "/assets/material-presentation.mjs" or
            "/assets/sphere-focus-relation.mjs" or "/assets/public-read-scope.mjs" or
            "/assets/world-neighborhood.mjs" or "/assets/world-relationships.mjs" or "/assets/sphere.css" or
            "/assets/vendor/three-0.180.0/three.module.js" or "/assets/vendor/three-0.180.0/three.core.js" or
            "/api/v1/sphere/regions" or "/api/v1/sphere/search" ||
            (path.StartsWith("/api/v1/capabilities/", StringComparison.Ordinal) && path.EndsWith("/observations", StringComparison.Ordinal) &&
             path.Length >= 34 && Id(path[21..^13])) ||
            OneId(path, "/services/") || OneId(path, "/api/services/") ||
            OneId(path, "/api/v1/services/") || OneId(path, "/api/v1/capabilities/") ||
            OneId(path, "/api/v1/sphere/nodes/") || OneId(path, "/gaps/") ||
            OneId(path, "/bundles/") || OneId(path, "/api/v1/public-gaps/") ||
            OneId(path, "/api/v1/capability-bundles/") ||
            (path.StartsWith("/api/v1/sphere/regions/", StringComparison.Ordinal) &&
             (path[23..].EndsWith("/blocks", StringComparison.Ordinal) ? path[23..^7] : path[23..]) is
                "region-images" or "region-development" or "region-games" or "region-physical" or "region-unknown");
    }
}
