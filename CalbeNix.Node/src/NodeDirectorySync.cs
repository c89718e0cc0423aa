/*
 * Immutable records that report directory sync state: each target's settings and service statuses,
 * plus four overall delivery counts named by stage.
 */
namespace CalbeNix.Node;

public sealed record NodeDirectorySyncStatus(
    NodeDirectoryTargetStatus[] Targets,
    long Pending,
    long Delivering,
    long Delivered,
    long Quarantined);

public sealed record NodeDirectoryTargetStatus(
    string BaseUrl,
    bool Enabled,
    DateTimeOffset ExpiresAt,
    bool WithdrawalRequested,
    NodeDirectoryServiceStatus[] Services);
