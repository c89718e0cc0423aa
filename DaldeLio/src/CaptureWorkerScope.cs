using System.Text.RegularExpressions;

namespace DaldeLio;

/// <summary>
/// Fixed scope of the managed capture worker: one failure code per broken invariant, the control
/// paths the worker may only see through manager metadata, and the bootstrap binding.
/// </summary>
internal static class CaptureWorkerScope
{
    internal const string ControlRoot = @"D:\PelnoRoResearch\PELNORO-DEEP-20261021-01\server-landing-control-01";
    /// <summary>
    /// The worker has no rights on these paths, so their descriptors are captured by the manager
    /// and handed over instead of being read from the file system.
    /// </summary>
    internal static readonly string[] MetadataPaths = [ControlRoot, ControlRoot + @"\account-preparation-01", ControlRoot + @"\secrets", ControlRoot + @"\secrets\ZalvetiaCaptureOnce.dpapi"];

    internal static void Need(bool condition, string code) { if (!condition) throw new ApiFault(403, code, "The fixed capture worker scope is not verified; nothing was executed."); }

    /// <summary>
    /// The bootstrap must name this grant and artifact, a worker started by its manager after it
    /// under the grant's account, and carry metadata for exactly the fixed control paths.
    /// </summary>
    internal static void ValidateBootstrap(CaptureWorkerBootstrap bootstrap, ServerLandingGrant grant) => Need(bootstrap.Schema == "pelnoro.capture-once-bootstrap.v1"
        && bootstrap.GrantSha256 == ServerLandingTrialContract.Hash(grant) && bootstrap.ArtifactSha256 == grant.ArtifactManifestSha256
        && bootstrap.Worker.ParentPid == bootstrap.Manager.Pid && bootstrap.Worker.StartedUtc >= bootstrap.Manager.StartedUtc
        && bootstrap.Worker.Token.Sid == grant.ExpectedSid && bootstrap.Worker.ExecutableSha256 == bootstrap.Manager.ExecutableSha256
        && bootstrap.Metadata is { Length: > 0 } && bootstrap.Metadata.Length + (bootstrap.Absent?.Length ?? 0) == MetadataPaths.Length
        && bootstrap.Metadata.Select(m => m.Path).Concat(bootstrap.Absent ?? []).Order(StringComparer.OrdinalIgnoreCase).SequenceEqual(MetadataPaths.Order(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase)
        && bootstrap.Metadata.All(m => ServerLandingTrialContract.Sha(m.DescriptorSha256)), "capture_worker_bootstrap_scope");
}

/// <summary>
/// Fixed scope of the one capture account preparation.
/// </summary>
internal static class CapturePreparationScope
{
    /// <summary>
    /// The account may log on as a batch job only; every other logon kind is denied.
    /// </summary>
    internal static readonly string[] Rights = ["SeBatchLogonRight", "SeDenyInteractiveLogonRight", "SeDenyNetworkLogonRight", "SeDenyRemoteInteractiveLogonRight", "SeDenyServiceLogonRight"];

    internal static void Need(bool condition, string code) { if (!condition) throw new ApiFault(409, code, "The fixed capture preparation scope is not verified; no implicit retry."); }

    /// <summary>
    /// A local or domain account SID other than the built-in administrator.
    /// </summary>
    internal static bool Sid(string? sid) => sid is not null && Regex.IsMatch(sid, "^S-1-5-21-[0-9]+-[0-9]+-[0-9]+-[0-9]+$", RegexOptions.CultureInvariant) && !sid.EndsWith("-500", StringComparison.Ordinal);

    /// <summary>
    /// Digest of the whole preparation scope for one machine and credential version; any change
    /// to the account, rights, roots or credential policy gives another digest.
    /// </summary>
    internal static string Digest(string machine, int version) => ServerLandingTrialContract.Hash(new
    {
        schema = "pelnoro.capture-preparation-scope.v" + version, machine, account = "ZalvetiaCaptureOnce", group = "S-1-5-32-545", rights = Rights,
        controlRoot = CaptureWorkerScope.ControlRoot, testRoot = ServerLandingTrialContract.RemoteRoot,
        credential = version == 1 ? "server_only_machine_dpapi_v1_no_automatic_reset_or_rotation" : "selected_password_server_only_dpapi_v2"
    });
}
