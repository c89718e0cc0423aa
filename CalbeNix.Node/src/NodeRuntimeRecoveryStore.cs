/*
 * Declares three immutable positional records that carry identifiers, a digest string, sizes and
 * flags, with record value equality and no other logic.
 */
namespace CalbeNix.Node;

public sealed record NodeRecoveryExportReceipt(
    string NodeId,
    string OwnerId,
    string RecoveryId,
    string PackageSha256,
    long PackageBytes,
    bool SourceRetired);

/// <summary>
/// Unlike the two receipts, this carries a file count and byte total instead of boolean flags.
/// </summary>
public sealed record NodeRecoveryImportReview(
    string NodeId,
    string OwnerId,
    string RecoveryId,
    string ReviewDigest,
    int FileCount,
    long TotalBytes);

public sealed record NodeRecoveryImportReceipt(
    string NodeId,
    string OwnerId,
    string RecoveryId,
    string PackageSha256,
    bool Paused,
    bool AuthorityRestored);
