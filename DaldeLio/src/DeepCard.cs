using System.Text.Json;
namespace DaldeLio;
/// <summary>Versioned, compact, auditable card layer. Unknowns remain explicit with a reason; no prose is required to be machine authority.</summary>
public sealed record DeepCondition(string Key,string Value);
/// <summary>
/// A claim carries UnknownReason when its value is unknown, so the gap stays explicit.
/// </summary>
public sealed record DeepClaim(string Key,string Value,string Conclusion,string[] EvidenceRefs,string? UnknownReason=null);
