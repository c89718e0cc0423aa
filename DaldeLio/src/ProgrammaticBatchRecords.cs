using System.Text.Json.Serialization;

namespace DaldeLio;

/// <summary>
/// One pinned input or archive member: its relative path, exact byte length and SHA-256.
/// </summary>
public sealed record ProgrammaticBatchFile(string Path, long Bytes, string Sha256);

/// <summary>
/// One approved service: documents are read only under DocumentOrigin + DocumentPathPrefix, and
/// protocol requests only at the listed metadata endpoints.
/// </summary>
public sealed record ProgrammaticBatchService(string ServiceId, string DocumentOrigin, string DocumentPathPrefix, string[] MetadataEndpoints);

/// <summary>
/// Control record that enables one run. InstallMode and LegacyEntryBefore are present only for a
/// timing refresh of an installed task.
/// </summary>
public sealed record ProgrammaticBatchAuthority(
    string? SchemaVersion,
    bool Enabled,
    bool SyntheticOnly,
    string? RunId,
    string? RequestSha256,
    string? PolicySha256,
    string? ArtifactManifestSha256,
    string? ControlRecordPath,
    string? ApprovalEvidenceRef,
    ProgrammaticBatchFile[] ControlInputs,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? InstallMode = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ProgrammaticBatchFile? LegacyEntryBefore = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    DateTimeOffset? ApprovedAtUtc = null);

/// <summary>
/// One parsed fixed task action: clock, status, run, receipt or file.
/// </summary>
public sealed record ProgrammaticBatchCommand(string Action, string? RunId, string? RequestSha256, string? PolicySha256, string? FileId, long Offset, string? AuthoritySha256);

/// <summary>
/// Sealed outcome of one batch run. A failed run never publishes, never executes a capability and
/// carries no archive manifest.
/// </summary>
public sealed record ProgrammaticBatchReceipt(
    string SchemaVersion,
    string RunId,
    string RequestSha256,
    string PolicySha256,
    string State,
    ProgrammaticRunReport? Report,
    string[] Missing,
    string DeliveryManifestSha256,
    long ElapsedMilliseconds,
    bool Published,
    bool CapabilityExecuted,
    string? ArchiveManifestSha256);
