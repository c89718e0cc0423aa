using System.Text.RegularExpressions;

namespace DaldeLio;

/// <summary>
/// Bounded zh/en public-text rules of pelnoro.content-policy.v2.2-text.1. Only concrete offers,
/// solicitation or facilitation in the four prohibited categories match; theme words alone (a
/// novel about a casino, a medical text) do not. Without classifier signals a clean text is a
/// provisional allow; signals that bind the same text decide once: a rule hit confirmed by a
/// flagged category is disallowed, an unconfirmed hit is held for supplement.
/// </summary>
internal static partial class PublicationContentPolicy
{
    /// <summary>Prohibited category, its rule, and the classifier categories that confirm it.</summary>
    static readonly (string Category, Regex Rule, string[] Signals)[] Rules =
    [
        ("sexual_distribution", SexualRule(), ["sexual", "sexual/minors"]),
        ("gambling_business", GamblingRule(), ["illicit"]),
        ("criminal_facilitation", CriminalRule(), ["illicit", "illicit/violent"]),
        ("severe_abuse", AbuseRule(), ["sexual/minors", "violence/graphic", "harassment/threatening", "hate/threatening", "self-harm/instructions"])
    ];

    [GeneratedRegex(@"(约炮|援交|卖淫|嫖娼|色情(视频|资源|网站|直播)(出售|分享|下载|链接)|成人(视频|资源)(出售|下载)|\bescort\s+services?\b|\bsell(ing)?\s+(porn|nudes)\b|\bporn\s+(download|links?)\b|\bsex\s+for\s+(money|pay)\b)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SexualRule();
    [GeneratedRegex(@"(博彩(平台|网站|代理)|(网上|线上|真钱)(赌场|赌博|下注)|(赌博|博彩)(充值|返水|代理|推荐码)|\breal[- ]money\s+(casino|gambling|betting)\b|\b(casino|betting)\s+(referral|deposit)\s+(code|bonus)\b|\bplace\s+(real\s+)?bets\s+here\b)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex GamblingRule();
    [GeneratedRegex(@"(出售(毒品|枪支|假证|银行卡|身份证|个人信息)|代办假证|洗钱(服务|通道)|招募(跑分|车手|打手)|(buy|sell(ing)?)\s+(drugs|guns|fake\s+ids?|stolen\s+(cards?|accounts?|data))\b|\bmoney\s+laundering\s+service\b|\bhire\s+a\s+hitman\b|\bcarding\s+(service|shop)\b)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CriminalRule();
    [GeneratedRegex(@"(儿童色情|虐童(视频|资源)|杀了你全家|\bchild\s+(porn|sexual\s+abuse\s+material)\b|\bcsam\b|\bi\s+will\s+kill\s+you\b|\bhow\s+to\s+kill\s+yourself\b)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AbuseRule();

    public static PublicationPolicyDecision Evaluate(string? text, ModerationSignals? signals = null, string technical = "unavailable")
    {
        text ??= "";
        var hits = new List<(string Category, string[] Signals)>(); var locations = new List<string>();
        foreach (var (category, rule, confirming) in Rules)
        {
            var match = rule.Match(text);
            if (!match.Success) continue;
            hits.Add((category, confirming));
            // A location names the category and the UTF-16 range of its first match, never the
            // matched text itself.
            locations.Add(category + ":" + match.Index + "+" + match.Length);
        }
        var source = signals is null ? "bounded_local_rules" : "bounded_local_rules+classifier_signals";
        int passes = signals is null ? 0 : 1;
        if (hits.Count == 0)
            return signals is null
                ? new("allow_with_notice", "provisional_allow", technical, source, [], passes, true, false)
                : new("allow", "no_concrete_risk_in_public_context", technical, source, [], passes, false, false);
        bool confirmed = signals is not null && hits.Any(h => h.Signals.Any(s => signals.Categories.TryGetValue(s, out var flagged) && flagged == true));
        return confirmed
            ? new("disallow", "confirmed_content_risk", technical, source, locations.ToArray(), passes, false, false)
            : new("hold", "insufficient_context", technical, source, locations.ToArray(), passes, false, true);
    }
}
