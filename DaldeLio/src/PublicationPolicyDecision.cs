/*
 * Immutable positional record bundling one policy decision with its reason, state, source,
 * locations, pass count and two flags.
 */
namespace DaldeLio;

/// <summary>
/// Record equality compares Locations by array reference, not by element contents.
/// </summary>
internal sealed record PublicationPolicyDecision(
    string Decision,
    string ReasonCode,
    string TechnicalState,
    string Source,
    string[] Locations,
    int ContextPasses,
    bool Provisional,
    bool NeedsSupplement);
