/*
 * Positional record for one assessed link: endpoints, declared state, compatibility, verification
 * and reasons.
 */
namespace DaldeLio;

public sealed record RecipeLinkAssessment(
    string From,
    string To,
    string DeclaredState,
    string Compatibility,
    string Verification,
    string[] Reasons);
