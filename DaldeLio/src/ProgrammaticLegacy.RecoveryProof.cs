/*
 * Two immutable positional records hold evidence for a recovery import: file paths, SHA-256
 * digests, byte sizes and size limits. Being records, they compare by value across all fields.
 */
namespace DaldeLio;

public sealed record ProgrammaticLegacyRecoveryProvenance(
    string OriginalState, string ObservationScope, string ProofSha256, string FailedWireSha256,
    string OriginalDeliverySha256, string ArchiveSha256, string ManifestSha256, string SnapshotSha256,
    long SnapshotBytes, string BaselineMapSha256, string BaselineSha256);

/// <summary>
/// ArchiveBytes and SnapshotBytes are long, as are the maximum expanded and compressed byte limits.
/// </summary>
public sealed record ProgrammaticLegacyRecoveryProof(
    string SchemaVersion, string RunId, string RequestSha256, string PolicySha256,
    string FailedWirePath, string FailedWireSha256, string ArchivePath, string ArchiveSha256,
    long ArchiveBytes, string NativeProofPath, string NativeProofSha256, string DeliverySha256,
    string ManifestSha256, string SnapshotSha256, long SnapshotBytes, string BaselineMapSha256,
    string BaselineSha256, long MaximumExpandedBytes, long MaximumCompressedBytes);
