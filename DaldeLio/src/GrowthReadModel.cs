/*
 * Declares immutable records that hold one growth summary snapshot, with per-layer counts keyed by
 * string, groups, gaps, coverage counts and limitation notes.
 */
namespace DaldeLio;

public sealed record GrowthSummary(
    string SchemaVersion,
    string State,
    DateTimeOffset GeneratedAt,
    IReadOnlyDictionary<string, long> Layers,
    IReadOnlyList<GrowthGroup> Groups,
    IReadOnlyList<GrowthGap> Gaps,
    GrowthCoverage Coverage,
    string[] Limitations);

/// <summary>
/// The three current-instance counts are never null, while the observation and handoff counts are
/// nullable, so null can be told apart from a count of zero.
/// </summary>
public sealed record GrowthCoverage(
    long CurrentInstanceWriteFailures,
    long CurrentInstanceReadFailures,
    long CurrentInstanceInvalidEvents,
    long? DuplicateObservations,
    long? ConflictingObservations,
    long? MissingTargetVersion,
    long? MissingCorrelation,
    long? HandoffsWithoutObservedOutcome,
    long? UncorrelatedHandoffs);
