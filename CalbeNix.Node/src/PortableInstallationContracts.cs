/*
 * Immutable records hold the inputs and outcomes of portable node operations, reporting approval,
 * installation state, file removal, stopping and deactivation as flags, strings and a lifecycle
 * status.
 */
namespace CalbeNix.Node;

/// <summary>
/// Record equality compares the array by reference, so two approvals holding equal permission lists
/// in separate arrays are not equal.
/// </summary>
public sealed record PortableLocalApproval(
    string ReviewDigest,
    string[] ApprovedAddedPermissions);

/// <summary>
/// ProgramFilesState is the only optional parameter, and it is "present" when a caller leaves it
/// out.
/// </summary>
public sealed record PortableInstallation(
    string NodeId,
    string Version,
    string ManifestSha256,
    string[] Permissions,
    string PreviousVersion,
    bool Active,
    bool ExternalDataPreserved,
    bool PublicExecutionEnabled,
    bool AiAvailable,
    string SignatureStatus,
    string ProgramFilesState = "present");

public sealed record PortableFileRemoval(
    bool ListedProgramFilesRemoved,
    bool DataPreserved,
    bool ExtraEntriesPreserved,
    int RemainingListedFiles);

public sealed record PortableStopResult(
    bool StopRequested,
    bool Stopped,
    bool DataPreserved,
    string PublicWithdrawal,
    NodeLifecycleStatus ExitPreflight);

public sealed record PortableDeactivation(
    bool StopRequested,
    bool Stopped,
    bool ProgramPointerDisabled,
    bool ProgramFilesPreserved,
    bool NodeDataPreserved,
    string PublicWithdrawal,
    NodeLifecycleStatus ExitPreflight);
