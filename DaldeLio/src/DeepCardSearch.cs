/*
 * Scores how well a JSON card matches a free-text query, and tells whether a query has any search
 * goal. Score lowercases the title, summary, tags and optional profile text, rejects cards lacking
 * any synonym group the query names, then adds weighted points.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DaldeLio;

public static class DeepCardSearch
{
    /// <summary>
    /// Synonym groups: a query naming any word in a row requires the card to contain some word of
    /// that same row.
    /// </summary>
    static readonly string[][] Needs =
    [
        ["汇率", "外汇", "exchange rate", "currency rate", "frankfurter"],
        ["仓库", "github", "repository", "repositories", "repo"],
        ["正式发布", "发行版", "release", "releases"],
        ["微软", "microsoft"],
        ["mcp"]
    ];

    public static bool HasGoal(DeepQuery q) =>
        q.Task?.KnownUrls is { Length: > 0 } ||
        q.Q != null || q.All.Length > 0 || q.Any.Length > 0 || q.CardId != null;

    /// <summary>
    /// Joins strings from nested arrays with spaces; any other node gives empty text.
    /// </summary>
    static string Text(JsonNode? value) => value is JsonValue v &&
        v.TryGetValue<string>(out var x)
        ? x
        : value is JsonArray arr
        ? string.Join(" ", arr.Select(Text))
        : "";

    public static int Score(JsonObject body, DeepProfile? profile, string? query)
    {
        // Without a query, every card matches with score 1.
        if (query is null) return 1;
        var title = Text(body["title"]).ToLowerInvariant();
        var summary = string.Join(" ", new[] { "summary", "tags" }.Select(k => Text(body[k]))).ToLowerInvariant();
        var detail = profile?.Summary.ToLowerInvariant() ?? "";
        var text = title + " " + summary + " " + detail;
        var q = query.ToLowerInvariant();
        var relevant = Needs.Where(g => g.Any(q.Contains)).ToArray();
        if (profile is not null && q.Contains("mcp", StringComparison.Ordinal) && !detail.Contains("mcp", StringComparison.Ordinal)) return 0;
        if (relevant.Any(g => !g.Any(text.Contains))) return 0;
        var terms = Regex.Matches(q, @"[a-z0-9][a-z0-9_.-]+|[\p{IsCJKUnifiedIdeographs}]{2,}")
            .Select(m => m.Value).Distinct(StringComparer.Ordinal).Take(32).ToArray();
        // For example, the query "github release" with both words in the title gives 12+12 for the
        // groups, then 8+8 for the terms, for a total of 40.
        var score = relevant.Sum(g => g.Any(title.Contains) ? 12 : g.Any(detail.Contains) ? 8 : 4);
        foreach (var term in terms)
            score += title.Contains(term, StringComparison.Ordinal) ? 8 :
                detail.Contains(term, StringComparison.Ordinal) ? 4 :
                summary.Contains(term, StringComparison.Ordinal) ? 2 : 0;
        return score;
    }
}
