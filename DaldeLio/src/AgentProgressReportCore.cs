/*
 * Immutable record shapes for a run report, used only to carry data. One holds the counts
 * attributed to a single run against a baseline, one holds a grouped failure and one summarizes a
 * registry window.
 */
namespace DaldeLio;

/// <summary>
/// Only Status, BaselineSha256 and KnownMutations are required. Every count defaults to null, so an
/// unset count stays distinct from zero. Scope defaults to fixed text describing how the counts are
/// meant.
/// </summary>
public sealed record ProgrammaticRunAttribution(
    string Status, string BaselineSha256, int KnownMutations, int? NewResources = null,
    int? UpdatedResources = null, int? RepeatedResources = null, int? NewGoalResources = null,
    int? E2Upgrades = null, int? NewSources = null, int? NewProfiles = null,
    int? NewCapabilities = null, int? NewLocalPackages = null,
    string Scope = "One immutable pre-execution baseline plus this run's atomic before/after mutations; counts use independent IDs and stable semantic keys, never final catalog differences. External writes are excluded. New goal includes this run's E0 to eligible remote promotion; E1 to E2 upgrades and packages are separate. Missing historical baseline or mutation evidence remains unknown.");

public sealed record ProgrammaticFailureGroup(string Kind, string Phase, string Reason, string SourceId, int RawEvents);

/// <summary>
/// The completeness flags, cursors, timestamps and record counts are nullable, so they can be left
/// unset. UnknownFields has no default and must always be supplied.
/// </summary>
public sealed record ProgrammaticRegistryWindowSummary(
    string WindowId, int PageEvents, string Scope, string Since, string Status, bool? CoveredFromStart,
    bool? WindowComplete, string? CursorIn, string? CursorOut, string? CursorState, string? ObservedMaxUpdatedAt,
    string? CommittedSince, string? AutomaticCut, long? RawRecords, long? SkippedRecords,
    string[] UnknownFields);
