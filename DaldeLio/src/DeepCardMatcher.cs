/*
 * Turns a validated card and query into per-profile verdicts. Match validates both, then calls
 * Evaluate for every All and Any condition against each profile. Each call yields T, F or U with
 * evidence references. The per-condition states are folded into an all-state and an any-state, and
 * those two give the profile status. Claims are only read from the profile being evaluated, never
 * from sibling profiles.
 */
namespace DaldeLio;

/// <summary>
/// Card-level result record; deep inspection defaults to supported with no reason.
/// </summary>
public sealed record DeepCardMatch(string CardId, int CardVersion, string Title, string State, DeepProfileMatch[] Profiles,
    string? ReadUrl, string[] AlternativeCardIds, DateTimeOffset CheckedAt, bool DeepInspectionSupported = true,
    string? DeepInspectionReason = null);

public static class DeepCardMatcher
{
    /// <summary>
    /// Checked in order: card review state, then conflict, then support, then contradiction, then
    /// unknown.
    /// </summary>
    internal static DeepConditionResult Evaluate(DeepCard card, DeepProfile p, DeepCondition wanted)
    {
        // These axes do not silently inherit from another profile or stale version.
        if (card.ReviewState != "current")
            return new(wanted.Key, wanted.Value, "U", "Review required: " + card.ReviewState, []);
        // Only claims with the exact requested key and value in this profile count as direct
        // scope.
        var scoped = p.Claims.Where(c => c.Key == wanted.Key && c.Value == wanted.Value).ToArray();
        var support = scoped.Where(c => c.Conclusion == "supported").ToArray();
        var contradictions = scoped.Where(c => c.Conclusion == "unsupported").ToArray();
        // Direct scope preserves useful alternatives; mutually exclusive axes also get a counter-claim.
        var alternatives = wanted.Value is "true" or "false" || wanted.Key is "operation" or "invocation_mode" or "execution_location" or "text_layer"
            ? p.Claims.Where(c => c.Key == wanted.Key && c.Value != wanted.Value && c.Conclusion == "supported").ToArray() : [];
        // References come from both direct and alternative claims, so a conflict or contradiction
        // verdict still points at its evidence.
        var refs = scoped.Concat(alternatives).SelectMany(c => c.EvidenceRefs).Distinct().ToArray();
        // Asking cpu_only=true when the profile supports both true and false gives U, not T.
        if (support.Length > 0 && (contradictions.Length > 0 || alternatives.Length > 0))
            return new(wanted.Key, wanted.Value, "U", "Applicable evidence conflicts.", refs);
        if (support.Length > 0) return new(wanted.Key, wanted.Value, "T", "Supported within this profile and component version.", refs);
        if (contradictions.Length > 0 || alternatives.Length > 0) return new(wanted.Key, wanted.Value, "F", "Explicitly contradicted within this profile.", refs);
        // Reaching here means every scoped claim is "unknown", so the first one's reason is
        // reported.
        return new(wanted.Key, wanted.Value, "U", scoped.FirstOrDefault()?.UnknownReason ?? "No applicable evidence.", refs);
    }

    public static DeepProfileMatch[] Match(DeepCard card, DeepQuery query)
    {
        // Either call throws on invalid input before any profile is evaluated; their return values
        // are not needed.
        DeepCardContract.Validate(card); DeepCardContract.Query(query);
        return card.Profiles.Select(p =>
        {
            var all = query.All.Select(c => Evaluate(card, p, c)).ToArray();
            var any = query.Any.Select(c => Evaluate(card, p, c)).ToArray();
            // One F makes the whole set F, and every condition must be T for T; an empty All is
            // therefore T.
            var allState = all.Any(c => c.State == "F") ? "F" : all.All(c => c.State == "T") ? "T" : "U";
            // An empty Any imposes nothing and is T, a single T is enough, and only all F gives F.
            var anyState = any.Length == 0 ? "T" : any.Any(c => c.State == "T") ? "T" : any.All(c => c.State == "F") ? "F" : "U";
            // For example, All states [T, U] with Any states [F, T] give allState U and anyState
            // T, so the status is partial_unknown.
            var status = allState == "F" || anyState == "F" ? "conflict" : allState == "T" && anyState == "T" ? "complete_match" : "partial_unknown";
            return new DeepProfileMatch(p.ProfileId, status, [.. all, .. any], p.Recipe, p.Connection);
        }).ToArray();
    }
}
