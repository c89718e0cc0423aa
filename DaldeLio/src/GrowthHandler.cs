namespace DaldeLio;

using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// One local-first OE-GROWTH-LOOP-001 event. EventId is the idempotency key
/// (re-reporting returns the original row). The local tables carry the exact
/// agreed shape, so the later v2 (Ref/independence) and v3 (recipe/profile)
/// extensions land as additive columns rather than a new table (specs/growth.md).
/// </summary>
public sealed record GrowthEvent(
    string EventId,
    string Layer,
    GrowthAgent Agent,
    string Source,
    string SourceId,
    DateTimeOffset OccurredAt)
{
    // OE-GROWTH-LOOP-001 v2 (additive, nullable): resolution evidence and
    // truth independence, separate from the existing Agent provenance.
    // Fixtures reference capabilities by FAMILY (OE-CAPABILITY-001), e.g.
    // "directory.presence" — not the dotted record-operation fact key.
    public string? TargetId { get; init; }
    public string? TargetVersion { get; init; }
    public string? ProfileId { get; init; }
    public string? RecipeId { get; init; }
    /// <summary>
    /// Nullable so an event without a recipe stays unset instead of reading as revision zero.
    /// </summary>
    public int? RecipeRevision { get; init; }
    public string? Ref { get; init; }
    public string? Ticket { get; init; }
    public string? RootAttemptId { get; init; }
    public string? OutcomeStage { get; init; }
    /// <summary>
    /// Outcome defaults to "unknown" rather than null, so an event reported without an outcome
    /// still has a value to group and count by.
    /// </summary>
    public string Outcome { get; init; } = "unknown";
    public string? GapKind { get; init; }
    /// <summary>
    /// Defaults to an empty array, so readers can enumerate it without a null check when the
    /// initializer leaves it unset.
    /// </summary>
    public string[] ConditionKeys { get; init; } = Array.Empty<string>();
}

/// <summary>Result of a growth write: accepted, duplicate, or stored-disabled.</summary>
public sealed record GrowthWriteResult(string State, string? Reason = null);

/// <summary>
/// One row per distinct combination of the six dimensions, with Events holding how many events
/// share it.
/// </summary>
public sealed record GrowthGroup(
    string Layer,
    string AgentConfidence,
    string Source,
    // v2: separate dimensions so the aggregate is queryable without parsing
    // a display string ("green/unreviewed/accept").
    string EvidenceStatus,
    string OutcomeStage,
    string Outcome,
    long Events);

/// <summary>
/// Counts events that share a gap kind and condition keys.
/// </summary>
public sealed record GrowthGap(
    string Kind,
    string[] ConditionKeys,
    long Events);
