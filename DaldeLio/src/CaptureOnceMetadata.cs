using System.Runtime.Versioning;

namespace DaldeLio;

/// <summary>
/// The manager process that runs the one-time capture, as the platform observed it.
/// </summary>
internal sealed record CaptureOnceParent(int Pid, string Sid, string Executable, string ExecutableSha256, DateTimeOffset StartedUtc);

/// <summary>
/// The nonsecret once-bootstrap file, held open read-only with writes and deletes refused for as
/// long as the run needs it, so its descriptor can be checked again without reopening it.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class CaptureOnceMetadata : IDisposable
{
    internal const string BootstrapPath = ServerLandingTrialContract.RemoteRoot + @"\once-bootstrap.json";
    /// <summary>
    /// The production paths the trial account must never be able to change.
    /// </summary>
    internal static readonly string[] ProductionPaths = [ServerLandingTrialContract.ProductionRoot, ServerLandingTrialContract.ProductionData, ServerLandingTrialContract.ProductionRelease,
        ServerLandingTrialContract.ProductionDatabase, ServerLandingTrialContract.ProductionExecutable];
    private readonly FileStream file;
    private CaptureOnceMetadata(FileStream file) => this.file = file;

    internal static CaptureOnceMetadata OpenWorkerBootstrap()
    {
        ServerLandingTrialEnvironment.SafeAncestors(BootstrapPath);
        var file = new FileStream(BootstrapPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        CaptureWorkerScope.Need(file.Length is > 0 and <= 32768, "capture_worker_bootstrap_size");
        return new CaptureOnceMetadata(file);
    }

    internal byte[] Descriptor() => CaptureWorkerMetadata.Descriptor(file.SafeFileHandle);

    public void Dispose() => file.Dispose();
}
