/*
 * Builds an authorization for a capture worker on one fixed machine from a bootstrap JSON file, a
 * landing grant and an open bootstrap metadata handle. Open checks the machine name, parses and
 * scopes the bootstrap and grant, and then hands them to the constructor. The constructor
 * validates the handle's descriptor, stores its hash, and runs Verify once before creating
 * Metadata. Verify can be called again later to confirm that the machine, descriptor, process
 * identity and assembly location have not changed. The instance owns the handle and Metadata, and
 * Dispose releases both.
 */
using System;
using System.IO;
using System.Runtime.Versioning;
using System.Text;

namespace DaldeLio;

[SupportedOSPlatform("windows")]
internal sealed class CaptureWorkerAuthorization : IDisposable
{
    private readonly CaptureOnceMetadata bootstrapFile;
    private readonly CaptureWorkerBootstrap bootstrap;
    /// <summary>
    /// Hash taken at construction; every later Verify compares a fresh descriptor read against it.
    /// </summary>
    private readonly string descriptorSha;
    internal ServerLandingGrant Grant { get; }
    internal CaptureWorkerMetadata Metadata { get; }

    private CaptureWorkerAuthorization(CaptureOnceMetadata file, CaptureWorkerBootstrap body, ServerLandingGrant grant)
    {
        bootstrapFile = file;
        bootstrap = body;
        Grant = grant;
        // The descriptor must be hashed before Verify, because Verify compares against
        // descriptorSha. Metadata comes last, so a failing Verify leaves nothing of it to release.
        byte[] descriptor = file.Descriptor();
        CapturePreparationWindows.ValidateDescriptor(descriptor, grant.ExpectedSid, false, true);
        descriptorSha = ServerLandingTrialContract.BytesHash(descriptor);
        Verify();
        Metadata = CaptureWorkerMetadata.ForWorker(body);
    }

    internal static CaptureWorkerAuthorization Open()
    {
        CaptureWorkerScope.Need(Environment.MachineName.Equals(
            "WIN-CAPTURE01", StringComparison.OrdinalIgnoreCase), "capture_worker_fixed_server_only");
        var file = CaptureOnceMetadata.OpenWorkerBootstrap();
        // Any failure, including one thrown by the constructor, disposes the handle and rethrows.
        // On success, ownership of the handle passes to the new instance.
        try
        {
            CaptureWorkerBootstrap body = ServerLandingTrialContract.Parse<CaptureWorkerBootstrap>(
                ReadFixed("D:\\PelnoRoResearch\\PELNORO-DEEP-20261021-01\\server-landing-trial-01\\once-bootstrap.json", 32768));
            ServerLandingGrant grant = ReadGrant();
            ServerLandingTrialContract.Validate(grant);
            // This machine compare is ordinal, which is stricter than the case-insensitive
            // fixed-name check above.
            CaptureWorkerScope.Need(grant.SchemaVersion == "pelnoro.server-landing-grant.v2"
                && grant.Transport == "production_once" && grant.ExpectedMachine == Environment.MachineName,
                "capture_worker_grant_scope");
            CaptureWorkerScope.ValidateBootstrap(body, grant);
            return new CaptureWorkerAuthorization(file, body, grant);
        }
        catch { file.Dispose(); throw; }
    }

    /// <summary>Invariants: the machine is unchanged, the bootstrap descriptor bytes are unchanged, the current process is the bootstrap worker of its manager inside the job and the assembly sits at the fixed output location.</summary>
    internal void Verify()
    {
        CaptureWorkerScope.Need(Environment.MachineName == Grant.ExpectedMachine, "capture_worker_machine_changed");
        CaptureWorkerScope.ValidateBootstrap(bootstrap, Grant);
        byte[] descriptor = bootstrapFile.Descriptor();
        CapturePreparationWindows.ValidateDescriptor(descriptor, Grant.ExpectedSid, false, true);
        CaptureWorkerScope.Need(ServerLandingTrialContract.BytesHash(descriptor) == descriptorSha, "capture_worker_bootstrap_changed");
        CaptureWorkerProcess current = CaptureWorkerNative.Observe(null, true);
        // The observed process must equal the bootstrap's worker, its parent PID must be the
        // manager's PID, and it must be running inside the job.
        CaptureWorkerScope.Need(current == bootstrap.Worker && current.ParentPid == bootstrap.Manager.Pid && CaptureOwnedProcess.CurrentInJob(),
            "capture_worker_native_binding");
        // ChangeExtension turns the fixed .exe path into the .dll beside it. The compare is
        // ordinal, so any difference in case fails.
        CaptureWorkerScope.Need(typeof(CaptureWorkerAuthorization).Assembly.Location ==
            Path.ChangeExtension("D:\\PelnoRoResearch\\PELNORO-DEEP-20261021-01\\server-landing-trial-01\\code\\PelnoRo.ServerLandingTrial.exe", ".dll"),
            "capture_worker_wrong_assembly");
    }

    internal static ServerLandingGrant ReadGrant() => CaptureWorkerFiles.ReadGrant();
    private static string ReadFixed(string path, int maximum)
    {
        ServerLandingTrialEnvironment.SafeAncestors(path);
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The length must be between 1 and maximum (32768 for the bootstrap). The int.MaxValue
        // bound keeps the cast below from overflowing.
        CaptureWorkerScope.Need(file.Length is > 0 and <= int.MaxValue && file.Length <= maximum, "capture_worker_input_size");
        var bytes = new byte[(int)file.Length];
        file.ReadExactly(bytes);
        // ReadExactly fills the buffer or throws. A further byte means the file grew after its
        // length was read.
        CaptureWorkerScope.Need(file.ReadByte() == -1, "capture_worker_input_changed");
        return new UTF8Encoding(false, true).GetString(bytes);
    }
    /// <summary>
    /// Metadata is released first, then the bootstrap handle it was built alongside.
    /// </summary>
    public void Dispose() { Metadata.Dispose(); bootstrapFile.Dispose(); }
}

internal sealed record CaptureWorkerToken(string Sid, string AuthenticationId, int LogonType, bool Primary);
