/*
 * Records for starting and changing an intent watch, and the view of a watch's status, version and
 * match-sequence progress.
 */
namespace DaldeLio;

public sealed record IntentWatchStart(string IdempotencyKey, CandidateNeedRef NeedRef, bool ConfirmStructuredCriteria = false);
public sealed record IntentWatchChange(string TaskId, int ExpectedVersion, string Action);
public sealed record IntentWatchView(string TaskId, string NeedServiceId, int NeedRevision, string Status, int Version, int KnownConditions, bool InitialComplete, long AfterSequence, string LastProcessedAt, string? Reason, bool TestOnly);
