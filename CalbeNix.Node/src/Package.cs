/*
 * Immutable records carry a portable package through its checks: a manifest lists target, runtime,
 * flags, candidate hashes, permissions and files; a verified package pairs it with its hash and
 * size; a review compares versions and permissions before a switch.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace CalbeNix.Node;

/// <summary>
/// Record equality compares the Permissions and Files arrays by reference, so two manifests with
/// identical contents in separate arrays are unequal.
/// </summary>
public sealed record PortablePackageManifest(
    int Schema,
    string Version,
    string Target,
    string Runtime,
    string SignatureStatus,
    bool TestOnly,
    bool PublicExecutionEnabled,
    bool AiAvailable,
    string NodeCandidateSha256,
    string WorkerCandidateSha256,
    string[] Permissions,
    PortablePackageFile[] Files);

public sealed record PortableVerifiedPackage(PortablePackageManifest Manifest, string ManifestSha256, long Bytes);

public sealed record PortablePermissionDifference(string Permission, string Description, string Change);

public sealed record PortablePackageReview(
    string CurrentVersion,
    string TargetVersion,
    string SignatureStatus,
    bool HashIsTrust,
    bool TestOnly,
    bool PublicExecutionEnabled,
    bool AiAvailable,
    PortablePermissionDifference[] PermissionDifferences,
    string[] AddedPermissions,
    string ReviewDigest,
    string ManifestSha256,
    bool ControllerStopped,
    bool CanSwitch,
    NodeLifecycleStatus ExitPreflight)
{
    /// <summary>
    /// Not part of the positional constructor, so it is set only through an object initializer and
    /// stays null otherwise.
    /// </summary>
    public PortableDataCompatibilityReview? DataCompatibility { get; init; }
}
