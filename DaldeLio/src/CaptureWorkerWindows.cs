/*
 * Takes one Windows worker process through a gated sequence: Inspect builds a plan from the grant,
 * Claim records a launch, StartSuspended starts the worker suspended under a restored batch token,
 * BindJobMetadataAndBootstrap assigns it to a job and writes its bootstrap record, and
 * ResumeAndCollect runs it and reads its receipt. Each public step first calls VerifyManager. The
 * fields claimed, owned, bound, batchProof and bootstrap carry state from one step to the next, so
 * a call made out of order fails its CaptureWorkerScope.Need check. VerifyManagerArtifact checks
 * that the size and hash of each manifest file copied under the control directory match the
 * manifest. Dispose releases the process, bootstrap handle, metadata, control lease and
 * preparation.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace DaldeLio
{
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class CaptureWorkerWindows : ICaptureWorkerOperations, IDisposable
{
    /// <summary>
    /// Reads the installation and restores the saved batch token and access details for each step
    /// that needs them; Dispose disposes it last.
    /// </summary>
    private readonly CapturePreparationWindows preparation = new();
    /// <summary>
    /// controls is created on the first inspection and verified again around later steps. metadata
    /// is also created lazily, and InspectNormalToken dereferences it, so it must be assigned
    /// before that call.
    /// </summary>
    private CaptureCredentialFile.ControlLease? controls; private CaptureWorkerMetadata? metadata;
    /// <summary>
    /// owned is assigned only by StartSuspended, not by DiagnoseSuspendedCreate. bootstrapFile is
    /// opened after the bootstrap record is written and is checked again before resume.
    /// </summary>
    private CaptureOnceMetadata? bootstrapFile; private CaptureOwnedProcess? owned; private CaptureWorkerBootstrap? bootstrap;
    /// <summary>
    /// batchProof is the restored token proof that ValidateChild requires the child's token to
    /// equal.
    /// </summary>
    private CaptureWorkerToken? batchProof; private bool claimed; private bool bound;
    /// <summary>
    /// Stays true after the worker exits, because owned is never cleared.
    /// </summary>
    public bool WorkerStarted => owned is not null;
    /// <summary>
    /// Runs the same token and artifact checks as InspectRuntime, then starts a batch process
    /// directly, without a claim and without setting owned. A non-null signature selects the signed
    /// StartBatch overload and captures a context for the result.
    /// </summary>
    internal async Task<CaptureSuspendedCreateResult> DiagnoseSuspendedCreate(string artifactSha, string? systemImageSignature = null)
    {
        // The flag is computed outside the step, so the result reports that a signature was
        // requested even when the step fails before context is assigned.
        var hasSystemImageSignature = systemImageSignature is not null;
        CaptureSystemImageContext? context = null;
        var result = await CaptureSuspendedCreateDiagnostic.RunAsync(() => CaptureStartup.Step("effective_access", () =>
        {
            // The SID returned here is later compared with the token SID of the observed manager
            // process.
            var sid = CapturePreparationWindows.CheckManager(); CaptureWorkerNative.RequireImpersonateEnabled();
            CaptureWorkerScope.Need(ServerLandingTrialContract.Sha(artifactSha), "capture_worker_artifact_digest");
            controls ??= new CaptureCredentialFile.ControlLease(false); controls.Verify();
            var inst = preparation.ReadInstalledForWorker();
            var saved = preparation.RestoreSavedBatchDetails(inst);
            // The handle and access details are disposed as soon as the block returns, which
            // happens after StartBatch has used the handle.
            using (saved.Handle) using (saved.Access)
            {
                metadata ??= CaptureWorkerMetadata.ForManager();
                // The lease is verified again after the token inspection, so a change during
                // inspection is still caught before the process starts.
                InspectNormalToken(inst.Sid, artifactSha, saved.Handle, saved.Access); controls.Verify();
                var manager = CaptureWorkerNative.Observe(null, false);
                CaptureWorkerScope.Need(manager.Executable == "D:\\PelnoRoResearch\\PELNORO-DEEP-20261021-01\\server-landing-control-01\\PelnoRo.ServerLandingTrial.exe" && manager.Token.Sid == sid, "capture_worker_manager_image");
                if (hasSystemImageSignature)
                {
                    var signature = CaptureSystemImageControl.ReadVerified(artifactSha, systemImageSignature!);
                    context = new CaptureSystemImageContext(signature, saved.Proof, manager);
                    return CaptureOwnedProcess.StartBatch(saved.Handle, signature);
                }
                return CaptureOwnedProcess.StartBatch(saved.Handle);
            }
        }), null);
        // Copies the diagnostic result with the request flag and the context, which stays null if
        // the signature branch never ran.
        return result with {SystemImageControlRequested = hasSystemImageSignature, SystemImageControl = context};
    }
    internal CaptureWorkerProbe InspectForGrant(string artifactSha) => InspectRuntime(artifactSha).Probe;
    /// <summary>
    /// Shared preflight for InspectForGrant and Inspect. It returns the installation as well, so
    /// Inspect can compare its SID with the grant.
    /// </summary>
    private (CapturePrepInstallation Installation, CaptureWorkerProbe Probe) InspectRuntime(string artifactSha)
    {
        return CaptureStartup.Step("effective_access", () =>
        {
        var sid = CapturePreparationWindows.CheckManager(); CaptureWorkerNative.RequireImpersonateEnabled();
        CaptureWorkerScope.Need(ServerLandingTrialContract.Sha(artifactSha), "capture_worker_artifact_digest");
        controls ??= new CaptureCredentialFile.ControlLease(false); controls.Verify();
        var inst = preparation.ReadInstalledForWorker();
        var saved = preparation.RestoreSavedBatchDetails(inst);
        using (saved.Handle) using (saved.Access)
        {
            metadata ??= CaptureWorkerMetadata.ForManager();
            var isolation = InspectNormalToken(inst.Sid, artifactSha, saved.Handle, saved.Access);
            controls.Verify();
            // Timestamped at the moment of inspection; the trailing flags and count are fixed
            // values here.
            return (inst, new CaptureWorkerProbe("pelnoro.capture-manager-inspection.v1", "windows-managed-batch-maximum-allowed.v1", isolation, saved.Proof,
                saved.Access.Groups, DateTimeOffset.UtcNow, false, 0, false, false, false));
        }
        });
    }
    /// <summary>
    /// Builds a plan only when the grant is schema v2, uses production_once transport, names this
    /// machine and hashes to sha. The installation SID and environment hash found by the runtime
    /// preflight must also equal the grant's.
    /// </summary>
    public CaptureWorkerPlan Inspect(string sha)
    {
        var sid = CapturePreparationWindows.CheckManager(); CaptureWorkerNative.RequireImpersonateEnabled();
        CaptureWorkerScope.Need(ServerLandingTrialContract.Sha(sha), "capture_worker_grant_digest");
        var grant = CaptureWorkerAuthorization.ReadGrant(); ServerLandingTrialContract.Validate(grant);
        CaptureWorkerScope.Need(grant.SchemaVersion == "pelnoro.server-landing-grant.v2" && grant.Transport == "production_once" && grant.ExpectedMachine == Environment.MachineName &&
            ServerLandingTrialContract.Hash(grant) == sha, "capture_worker_grant_scope");
        // AdmissionDelay is called again, with the current time, before the claim, the start and
        // the resume.
        ServerLandingTrialContract.AdmissionDelay(grant, DateTimeOffset.UtcNow); ServerLandingTrialEnvironment.RequireFreshRun("D:\\PelnoRoResearch\\PELNORO-DEEP-20261021-01\\server-landing-trial-01");
        var preflight = InspectRuntime(grant.ArtifactManifestSha256);
        CaptureWorkerScope.Need(preflight.Installation.Sid == grant.ExpectedSid && preflight.Probe.Isolation.EnvironmentSha256 == grant.EnvironmentSha256, "capture_worker_installation_or_environment_changed");
        var manager = CaptureWorkerNative.Observe(null, false);
        CaptureWorkerScope.Need(manager.Executable == "D:\\PelnoRoResearch\\PELNORO-DEEP-20261021-01\\server-landing-control-01\\PelnoRo.ServerLandingTrial.exe" && manager.Token.Sid == sid, "capture_worker_manager_image");
        return new CaptureWorkerPlan(grant, manager, preflight.Installation);
    }
    /// <summary>
    /// Allows one claim per instance. claimed is set only after the launch record is written, so a
    /// failed write leaves the instance unclaimed.
    /// </summary>
    public void Claim(CaptureWorkerPlan plan)
    {
        VerifyManager(plan); CaptureWorkerScope.Need(!claimed && owned is null, "capture_worker_already_claimed"); ServerLandingTrialContract.AdmissionDelay(plan.Grant, DateTimeOffset.UtcNow);
        CapturePreparationWindows.WriteWorkerRecord("D:\\PelnoRoResearch\\PELNORO-DEEP-20261021-01\\server-landing-control-01\\worker-launch-01.json", new {schema_version = "pelnoro.capture-worker-launch.v1", grant_sha256 = ServerLandingTrialContract.Hash(plan.Grant), manager = plan.Manager, verified_utc = DateTimeOffset.UtcNow, pre_process_control_plane = true}); claimed = true;
    }
    public CaptureWorkerProcess StartSuspended(CaptureWorkerPlan plan)
    {
        // Requiring claimed with no owned process means a second start on the same instance fails.
        VerifyManager(plan); CaptureWorkerScope.Need(claimed && owned is null, "capture_worker_not_claimed");
        var saved = preparation.RestoreSavedBatchDetails(plan.Installation);
        using (saved.Handle) using (saved.Access)
        {
        // batchProof is stored before the SID check, so ValidateChild compares the child's token
        // with this exact proof.
        batchProof = saved.Proof; CaptureWorkerScope.Need(batchProof.Sid == plan.Grant.ExpectedSid, "capture_worker_batch_sid");
        metadata ??= CaptureWorkerMetadata.ForManager();
        var isolation = InspectNormalToken(plan.Grant.ExpectedSid, plan.Grant.ArtifactManifestSha256, saved.Handle, saved.Access);
        CaptureWorkerScope.Need(isolation.Machine == plan.Grant.ExpectedMachine && isolation.EnvironmentSha256 == plan.Grant.EnvironmentSha256, "server_trial_environment_changed");
        ServerLandingTrialContract.AdmissionDelay(plan.Grant, DateTimeOffset.UtcNow);
        // owned is assigned before ValidateChild, so if validation throws, StopAndConfirm and
        // Dispose still reach the started process and a retry fails the owned-is-null check.
        owned = CaptureOwnedProcess.StartBatch(saved.Handle); var observed = CaptureWorkerNative.Observe(owned.Process, true); ValidateChild(plan, observed); return observed;
        }
    }
    /// <summary>
    /// The caller's child snapshot must equal a fresh observation of the owned process, so a
    /// snapshot taken before a change in the process is rejected.
    /// </summary>
    public void BindJobMetadataAndBootstrap(CaptureWorkerPlan plan, CaptureWorkerProcess child)
    {
        VerifyManager(plan); CaptureWorkerScope.Need(owned is not null && metadata is not null && !bound, "capture_worker_not_started");
        ValidateChild(plan, CaptureWorkerNative.Observe(owned!.Process, true));
        CaptureWorkerScope.Need(child == CaptureWorkerNative.Observe(owned.Process, true), "capture_worker_child_changed");
        owned.AssignAndVerify(); CaptureWorkerScope.Need(owned.IsOwnedJob, "capture_worker_job_binding");
        // The pipe and invariants returned by copying the metadata into the process are placed in
        // the bootstrap record.
        var (pipe, invariants) = metadata!.CopyTo(owned);
        bootstrap = new CaptureWorkerBootstrap("pelnoro.capture-once-bootstrap.v1", ServerLandingTrialContract.Hash(plan.Grant), plan.Grant.ArtifactManifestSha256, plan.Manager, child, pipe, invariants);
        CaptureWorkerScope.ValidateBootstrap(bootstrap, plan.Grant);
        // The record is written for the expected SID, then reopened, and its security descriptor
        // is validated.
        CapturePreparationWindows.WriteWorkerRecord("D:\\PelnoRoResearch\\PELNORO-DEEP-20261021-01\\server-landing-trial-01\\once-bootstrap.json", bootstrap, plan.Grant.ExpectedSid);
        bootstrapFile = CaptureOnceMetadata.OpenWorkerBootstrap();
        CapturePreparationWindows.ValidateDescriptor(bootstrapFile.Descriptor(), plan.Grant.ExpectedSid, false, true);
        // bound is set last, so any earlier failure leaves the instance unbound and resume is
        // refused.
        bound = true;
    }
    public async Task<ServerLandingReceipt> ResumeAndCollect(CaptureWorkerPlan plan, CaptureWorkerProcess child, CancellationToken token)
    {
        // Cancellation is checked once before Resume. After that, the token only governs waiting
        // for the process to exit and reading the receipt.
        VerifyManager(plan); CaptureWorkerScope.Need(bound && bootstrap is not null && owned is not null && owned.IsOwnedJob && child == CaptureWorkerNative.Observe(owned.Process, true), "capture_worker_resume_binding");
        CapturePreparationWindows.ValidateDescriptor(bootstrapFile!.Descriptor(), plan.Grant.ExpectedSid, false, true);
        ServerLandingTrialContract.AdmissionDelay(plan.Grant, DateTimeOffset.UtcNow); token.ThrowIfCancellationRequested();
        owned.Resume(); await owned.WaitExit(token); var receipt = await CaptureWorkerFiles.ReadReceipt(token); ServerLandingTrialContract.ValidateReceipt(plan.Grant, receipt); return receipt;
    }
    /// <summary>
    /// controls?.Verify is skipped when no inspection has created the lease. The manager's SID and
    /// a fresh observation must still match the plan.
    /// </summary>
    private void VerifyManager(CaptureWorkerPlan plan)
    {
        controls?.Verify(); CaptureWorkerScope.Need(CapturePreparationWindows.CheckManager() == plan.Manager.Token.Sid && CaptureWorkerNative.Observe(null, false) == plan.Manager, "capture_worker_manager_changed");
    }
    /// <summary>
    /// The child must be the owned PID, have the manager as its parent and start no earlier than
    /// the manager. It must run the trial-directory executable, whose hash must equal the
    /// manager's, and carry a token equal to batchProof.
    /// </summary>
    private void ValidateChild(CaptureWorkerPlan plan, CaptureWorkerProcess child) => CaptureWorkerScope.Need(owned is not null && child.Pid == owned.Pid &&
        child.ParentPid == plan.Manager.Pid && child.StartedUtc >= plan.Manager.StartedUtc && child.Executable == "D:\\PelnoRoResearch\\PELNORO-DEEP-20261021-01\\server-landing-trial-01\\code\\PelnoRo.ServerLandingTrial.exe" &&
        child.ExecutableSha256 == plan.Manager.ExecutableSha256 && child.Token == batchProof, "capture_worker_child_binding");
    /// <summary>
    /// The callback reuses the artifact already verified, mapping manager files to readonly checks
    /// and three control directories plus one credential file to credential checks.
    /// </summary>
    private ServerTrialIsolation InspectNormalToken(string sid, string sha, SafeAccessTokenHandle token, ServerTrialWindowsAccess access) =>
        ServerLandingTrialEnvironment.InspectManagerWorkerToken(sid, sha, token, metadata!,
            access, (artifact, check) =>
            {
                VerifyManagerArtifact(sha, null, (path, directory) => check(path, directory, "readonly"), null, artifact);
                foreach (var path in new[] { "D:\\PelnoRoResearch\\PELNORO-DEEP-20261021-01\\server-landing-control-01", "D:\\PelnoRoResearch\\PELNORO-DEEP-20261021-01\\server-landing-control-01\\account-preparation-01", "D:\\PelnoRoResearch\\PELNORO-DEEP-20261021-01\\server-landing-control-01\\secrets" })
                    check(path, true, "credential");
                check("D:\\PelnoRoResearch\\PELNORO-DEEP-20261021-01\\server-landing-control-01\\secrets\\ZalvetiaCaptureOnce.dpapi", false, "credential");
            });
    /// <summary>
    /// When controlAccess is null, each ancestor directory and each file gets its security
    /// descriptor validated directly instead.
    /// </summary>
    internal static void VerifyManagerArtifact(string sha, Action<string, bool>? workerAccess = null, Action<string, bool>? controlAccess = null,
        SafeAccessTokenHandle? readAs = null, ServerTrialArtifact? verifiedArtifact = null)
    {
        CaptureWorkerScope.Need(Path.GetFullPath(Environment.ProcessPath!) == "D:\\PelnoRoResearch\\PELNORO-DEEP-20261021-01\\server-landing-control-01\\PelnoRo.ServerLandingTrial.exe" && typeof(CaptureWorkerWindows).Assembly.Location == Path.ChangeExtension("D:\\PelnoRoResearch\\PELNORO-DEEP-20261021-01\\server-landing-control-01\\PelnoRo.ServerLandingTrial.exe", ".dll"),
            "capture_worker_manager_image");
        var root = Path.Combine("D:\\PelnoRoResearch\\PELNORO-DEEP-20261021-01\\server-landing-trial-01", "code");
        // VerifyArtifact runs only when the caller did not pass a verified artifact; workerAccess
        // and readAs are used only in that case.
        var artifact = verifiedArtifact ?? ServerLandingTrialEnvironment.VerifyArtifact(root, sha, false, workerAccess, readAs);
        CaptureWorkerScope.Need(artifact.Files.Any(f => f.Path == "PelnoRo.ServerLandingTrial.exe") && artifact.Files.Any(f => f.Path == "PelnoRo.ServerLandingTrial.dll"), "capture_worker_manager_artifact");
        foreach (var entry in artifact.Files)
        {
            // Normalising resolves relative segments. The entry "sub\a.dll" maps to the control
            // directory's sub\a.dll, while "..\x" resolves outside the directory and fails the
            // check on the next line.
            var path = Path.GetFullPath(Path.Combine("D:\\PelnoRoResearch\\PELNORO-DEEP-20261021-01\\server-landing-control-01", entry.Path));
            // The trailing separator stops a sibling directory whose name merely starts with the
            // control directory's path from passing.
            ServerLandingTrialEnvironment.SafeAncestors(path); CaptureWorkerScope.Need(path.StartsWith("D:\\PelnoRoResearch\\PELNORO-DEEP-20261021-01\\server-landing-control-01" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase), "capture_worker_manager_artifact");
            // For a file in the control directory's sub folder, this visits sub and then the
            // control directory itself, where the break ends the walk.
            for (var parent = Directory.GetParent(path); parent != null && parent.FullName.StartsWith("D:\\PelnoRoResearch\\PELNORO-DEEP-20261021-01\\server-landing-control-01", StringComparison.OrdinalIgnoreCase); parent = parent.Parent)
            {
                if (controlAccess is not null) controlAccess(parent.FullName, true);
                else CapturePreparationWindows.ValidateDescriptor(parent.GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group).GetSecurityDescriptorBinaryForm(), null, false, false);
                if (parent.FullName == "D:\\PelnoRoResearch\\PELNORO-DEEP-20261021-01\\server-landing-control-01") break;
            }
            // Both the byte length and the hash must match. The hash is computed over the whole
            // file read into memory.
            var info = new FileInfo(path); CaptureWorkerScope.Need(info.Length == entry.Bytes && ServerLandingTrialContract.BytesHash(File.ReadAllBytes(path)) == entry.Sha256, "capture_worker_manager_artifact");
            if (controlAccess is not null) controlAccess(path, false);
            else CapturePreparationWindows.ValidateDescriptor(info.GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group).GetSecurityDescriptorBinaryForm(), null, false, false);
        }
    }
    /// <summary>
    /// With no owned process, reports a confirmed stop with no exit code.
    /// </summary>
    public Task<(bool confirmed, int? exitCode)> StopAndConfirm(CancellationToken token) => owned?.StopAndConfirm(token) ?? Task.FromResult((true, (int?)null));
    /// <summary>
    /// Writes a result record only after a claim, including the receipt hash or null; the last
    /// three fields are fixed values.
    /// </summary>
    internal void RecordResult(CaptureWorkerResult result) { if (claimed) { controls!.Verify(); CapturePreparationWindows.WriteWorkerRecord("D:\\PelnoRoResearch\\PELNORO-DEEP-20261021-01\\server-landing-control-01\\worker-result-01.json", new { schema_version = "pelnoro.capture-worker-result.v1", state = result.State, reason = result.Reason, worker_started = result.WorkerStarted, worker_exit_confirmed = result.WorkerExitConfirmed, worker_exit_code = result.WorkerExitCode, receipt_sha256 = result.Receipt is null ? null : ServerLandingTrialContract.Hash(result.Receipt), normal_token_asserted = true, bootstrap_consumed = true, administrator_token_used = false }); } }
    /// <summary>
    /// Releases the process first and the preparation last.
    /// </summary>
    public void Dispose() { owned?.Dispose(); bootstrapFile?.Dispose(); metadata?.Dispose(); controls?.Dispose(); preparation.Dispose(); }
}
}
