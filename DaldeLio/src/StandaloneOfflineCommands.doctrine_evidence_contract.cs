/*
 * Holds one run's evidence counts, failure groups and Registry window summaries as an immutable
 * record.
 */
namespace DaldeLio;

/// <summary>
/// The four nullable counts default to null when not supplied, and Scope defaults to a caveat
/// string, so each serialized summary explains its raw-event counts unless a caller overrides it.
/// </summary>
public sealed record ProgrammaticEvidenceSummary(
    int RawFailureEvents,
    ProgrammaticFailureGroup[] FailureGroups,
    int UnattributedFailureEvents,
    int StaleRejectedEvents,
    int NeedsReviewEvents,
    int RegistryPageEvents,
    int UnattributedRegistryPageEvents,
    ProgrammaticRegistryWindowSummary[] RegistryWindows,
    int? NGoal = null,
    int? RegistryBaselineNewResources = null,
    int? OverlapCompletions = null,
    int? IndexHits = null,
    string Scope = "Persisted raw events for this run, including overlapping failures; groups and page rows are not unique sources or resource yield. Windows expose latest recorded progress, not an authoritative Registry boundary. Missing source IDs and unproved baseline/new/repeat/index attribution remain unknown.");
