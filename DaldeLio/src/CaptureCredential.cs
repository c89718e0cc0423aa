using System.Runtime.Versioning;
using System.Text;

namespace DaldeLio;

/// <summary>
/// What one stored credential is bound to: the machine, account, preparation scope, installation
/// and scope version. It is the DPAPI entropy, so a blob opens only for the same binding.
/// </summary>
internal sealed record CaptureCredentialContext(string Machine, string Sid, string ScopeSha256, string InstallationId, int Version);

/// <summary>
/// The stored credential file as it was written: fixed path, byte length and SHA-256.
/// </summary>
internal sealed record CaptureCredentialIdentity(string Path, long Bytes, string Sha256);

/// <summary>
/// Nonsecret reference to one stored credential; the password itself never leaves the protected
/// file.
/// </summary>
internal sealed record CaptureCredentialReference(CaptureCredentialContext Context, CaptureCredentialIdentity Identity, string Protection = "dpapi_local_machine");

internal static class CaptureCredential
{
    internal static CaptureCredentialContext Context(string machine, string sid, string scopeSha, string installationId, int version)
    {
        CapturePreparationScope.Need(machine is { Length: >= 1 and <= 64 } && CapturePreparationScope.Sid(sid) && ServerLandingTrialContract.Sha(scopeSha)
            && installationId.Length == 32 && Guid.TryParseExact(installationId, "N", out _) && version is 1 or 2, "capture_credential_context");
        return new(machine, sid, scopeSha, installationId, version);
    }

    internal static byte[] Entropy(CaptureCredentialContext context) => Encoding.UTF8.GetBytes(ServerLandingTrialContract.Hash(context));

    internal static void ValidateReference(CaptureCredentialReference reference, CaptureCredentialContext context) => CapturePreparationScope.Need(reference.Context == context
        && reference.Protection == "dpapi_local_machine" && reference.Identity.Path.Equals(CaptureCredentialFile.FilePath, StringComparison.OrdinalIgnoreCase)
        && reference.Identity.Bytes is > 0 and <= 4096 && ServerLandingTrialContract.Sha(reference.Identity.Sha256), "capture_credential_reference");

    /// <summary>
    /// A selected password is 16 to 127 characters with no control characters and at least three
    /// of lower, upper, digit and symbol.
    /// </summary>
    internal static void ValidateSelectedPassword(char[] password) => CapturePreparationScope.Need(password.Length is >= 16 and <= 127 && !password.Any(char.IsControl)
        && new[] { password.Any(char.IsLower), password.Any(char.IsUpper), password.Any(char.IsDigit), password.Any(c => !char.IsLetterOrDigit(c)) }.Count(x => x) >= 3,
        "capture_selected_password_shape");

    internal static void Clear(char[] password) => Array.Clear(password);
}

/// <summary>
/// The one DPAPI credential file under the control secrets folder, and a lease that keeps the
/// control folders from being replaced while a run uses them.
/// </summary>
internal static class CaptureCredentialFile
{
    internal const string FilePath = CaptureWorkerScope.ControlRoot + @"\secrets\ZalvetiaCaptureOnce.dpapi";

    internal static CaptureCredentialIdentity InspectMetadata()
    {
        ServerLandingTrialEnvironment.SafeAncestors(FilePath);
        using var file = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        CapturePreparationScope.Need(file.Length is > 0 and <= 4096, "capture_credential_file_size");
        return new(FilePath, file.Length, Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(file)));
    }

    /// <summary>
    /// Holds the control folders and the credential file open with writes and deletes refused.
    /// Verify confirms every held descriptor is unchanged; a write lease also allows the credential
    /// file to be replaced by its owner.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal sealed class ControlLease : IDisposable
    {
        private readonly CaptureWorkerMetadata held;
        private readonly Dictionary<string, string> descriptors = new(StringComparer.OrdinalIgnoreCase);
        internal bool Writable { get; }
        internal ControlLease(bool writable)
        {
            Writable = writable; held = CaptureWorkerMetadata.ForManager();
            foreach (var path in CaptureWorkerScope.MetadataPaths.Where(p => File.Exists(p) || Directory.Exists(p)))
                descriptors[path] = ServerLandingTrialContract.BytesHash(held.Observe(path, Directory.Exists(path)));
        }
        internal void Verify()
        {
            foreach (var (path, sha) in descriptors) CaptureWorkerScope.Need(ServerLandingTrialContract.BytesHash(held.Observe(path, Directory.Exists(path))) == sha, "capture_control_lease_changed");
        }
        public void Dispose() => held.Dispose();
    }
}
