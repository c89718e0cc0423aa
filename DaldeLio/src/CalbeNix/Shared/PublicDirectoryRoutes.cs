/*
 * Decides whether a GET path belongs to a fixed allowlist of public pages, static assets and
 * read-only API routes, and gives each path a response size cap. Allowed first rejects unsafe path
 * shapes, then tries exact matches, then prefixes followed by a single identifier. Human pages can
 * also be reached under a "/en" or "/zh" language prefix, which is stripped before the same
 * human-page check runs.
 */
namespace CalbeNix.Shared;

public static class PublicDirectoryRoutes
{
    /// <summary>
    /// One asset path gets 2 MiB (2,097,152 bytes); every other path, allowed or not, gets 1 MiB
    /// (1,048,576).
    /// </summary>
    public static int MaximumResponseBytes(string path) => path == "/assets/vendor/three-0.180.0/three.core.js" ? 2 * 1024 * 1024 : 1024 * 1024;
    /// <summary>
    /// The first-character test rejects "." and "..", because dots are allowed only after a leading
    /// letter or digit.
    /// </summary>
    private static bool Id(string s) => s.Length is >= 1 and <= 100 && char.IsAsciiLetterOrDigit(s[0]) && s.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');
    /// <summary>
    /// '/' is not an identifier character, so "/capabilities/a/b" fails, and an empty remainder
    /// fails the length check.
    /// </summary>
    private static bool OneId(string path, string prefix) => path.StartsWith(prefix, StringComparison.Ordinal) && Id(path[prefix.Length..]);
    private static bool Human(string path) => path is "/" or "/tasks" or "/about" or "/privacy" or "/connect" or "/tasks/image-delivery" or "/capabilities" or "/ai" || OneId(path, "/capabilities/") || OneId(path, "/capability-gaps/");
    public static bool Allowed(string path, string method)
    {
        // Rejecting '%' keeps percent-encoded slashes or dots out, and rejecting '?' and '#' means
        // no query or fragment reaches the matching below.
        if (method != "GET" || string.IsNullOrEmpty(path) || !path.StartsWith('/') || path.Contains("//", StringComparison.Ordinal) || path.Any(c => char.IsControl(c) || c is '?' or '#' or '%' or '\\')) return false;
        if (path is "/en" or "/zh") return true;
        // Slicing from index 3 keeps the leading slash, so "/en/tasks" is checked as "/tasks" and
        // "/en/" as "/".
        if (path.StartsWith("/en/", StringComparison.Ordinal) || path.StartsWith("/zh/", StringComparison.Ordinal)) return Human(path[3..]);
        if (Human(path)) return true;
        if (path is "/assets/site.css" or "/assets/site.js" or "/assets/sphere.css"
            or "/assets/capability-world.mjs" or "/assets/sphere-data.mjs"
            or "/assets/sphere-cells.mjs" or "/assets/sphere-layout.mjs"
            or "/assets/sphere-motion.mjs" or "/assets/cell-interior.mjs"
            or "/assets/sphere-renderer.mjs" or "/assets/material-presentation.mjs"
            or "/assets/sphere-focus-relation.mjs"
            or "/assets/public-read-scope.mjs"
            or "/assets/world-neighborhood.mjs"
            or "/assets/world-relationships.mjs"
            or "/assets/vendor/three-0.180.0/three.module.js" or "/assets/vendor/three-0.180.0/three.core.js") return true;
        if (path is "/api/openapi.json" or "/api/v1/services" or "/api/services" or "/api/changes" or "/api/schema"
            or "/api/v1/sphere/regions" or "/api/v1/sphere/search") return true;
        if (path is "/connect" or "/publish" or "/llms.txt" or "/robots.txt"
            or "/.well-known/ai-integration.json" or "/.well-known/pelnoro.json"
            or "/skills/public-contributions.txt" or "/skills/intent-cards.txt"
            or "/api/v1/releases/node/latest" or "/api/v1/intent-card/examples" or "/api/v1/intent-card/schema"
            or "/api/v1/public-gaps/schema" or "/api/v1/semantic/status"
            or "/api/v1/contributions/source-schema" or "/api/v1/tasks/image-delivery/schema") return true;
        if (path is "/feedback" or "/api/feedback") return true;
        // The length check guarantees at least one character between prefix and suffix before the
        // range is taken, e.g. "/api/v1/capabilities/abc/observations" yields "abc".
        if (path.StartsWith("/api/v1/capabilities/", StringComparison.Ordinal) && path.EndsWith("/observations", StringComparison.Ordinal)
            && path.Length > "/api/v1/capabilities/".Length + "/observations".Length
            && Id(path["/api/v1/capabilities/".Length..^"/observations".Length])) return true;
        // Each prefix accepts exactly one identifier segment after it and nothing deeper.
        foreach (var prefix in new[] { "/services/", "/api/services/", "/api/v1/services/", "/api/v1/capabilities/", "/api/v1/sphere/nodes/", "/gaps/", "/bundles/", "/api/v1/public-gaps/", "/api/v1/capability-bundles/" })
            if (OneId(path, prefix)) return true;
        if (path.StartsWith("/api/v1/sphere/regions/", StringComparison.Ordinal))
        {
            var id = path["/api/v1/sphere/regions/".Length..];
            // Dropping the 7-character "/blocks" lets a region and its blocks path match the same
            // fixed keys; any other suffix fails the key test.
            var key = id.EndsWith("/blocks", StringComparison.Ordinal) ? id[..^7] : id;
            return key is "region-images" or "region-development" or "region-games" or "region-physical" or "region-unknown";
        }
        return false;
    }
}
