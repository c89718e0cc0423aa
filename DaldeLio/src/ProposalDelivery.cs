/*
 * Declares immutable positional records for proposal delivery data: inbox items, pages of items
 * with counts and a continuation cursor, statistics from one pump step, and a per-target status
 * view.
 */
namespace DaldeLio;

/// <summary>
/// Record equality compares the RelatedServiceIds array by reference, so items with equal contents
/// in separate arrays are unequal; TargetVersion is 0 when omitted.
/// </summary>
public sealed record ProposalInboxItem(
    string Kind,
    string Id,
    string BroadcastId,
    string ThreadId,
    string SenderPrincipalId,
    string RecipientPrincipalId,
    string[] RelatedServiceIds,
    string MessageType,
    ProposalPayload Payload,
    string CreatedAt,
    string ExpiresAt,
    string DeliveryStatus,
    int Version,
    long Sequence,
    int TargetVersion = 0);

/// <summary>
/// View holds a fixed descriptive string unless a caller passes one.
/// </summary>
public sealed record ProposalInboxPage(
    ProposalInboxItem[] Items,
    long Total,
    long MessageCount,
    Dictionary<string, long> StatusCounts,
    string NextCursor,
    bool End,
    bool TestOnly,
    string View = "Owner-selected objective view; exploratory proposals, no official ranking or binding transaction");

public sealed record ProposalPumpStep(
    bool DidWork,
    int ExaminedCandidates,
    int AddedTargets,
    double WriteWaitMilliseconds,
    double ElapsedMilliseconds);

public sealed record ProposalTargetView(
    string BroadcastId,
    string PrincipalRef,
    string DeliveryStatus,
    int Version);
