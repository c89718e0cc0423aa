/*
 * Runs a fixed set of "--capture-chain-" command-line switches, each printing one JSON document
 * and setting an exit code. TryRun matches the argument array against exact patterns and
 * dispatches to one handler; any exception becomes a failure document from Failure with exit 2. A
 * refused argument shape keeps exit 64. For the local preparation switch, PrepareLocal reads a
 * probe file, ValidateProbe checks its digest, scope and clock, and RequestFromProbe builds the
 * request; request.json and grant.json are then written once each. RequireDenied and Failure share
 * a private key that carries a logon diagnostic through exception data, and ParseLogonFailure
 * accepts a failure document with the same fields.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DaldeLio;

internal static class CaptureChainCommands
{
    internal static CaptureWorkerProbe ValidateProbe(string text, string sha, DateTimeOffset sent, DateTimeOffset received)
    {
        // The size cap is checked before hashing, and && short-circuits, so oversized text is
        // never hashed. The digest covers the UTF-8 bytes of the text as passed in.
        CaptureWorkerScope.Need(
            Encoding.UTF8.GetByteCount(text) <= 131072 &&
            ServerLandingTrialContract.BytesHash(Encoding.UTF8.GetBytes(text)) == sha,
            "capture_chain_probe_digest");
        // Parsing happens only after the digest matches, so unverified text is never deserialized.
        var probe = ServerLandingTrialContract.Parse<CaptureWorkerProbe>(text);
        // The probe must describe a state before anything ran: no worker started, zero source
        // requests, no account or credential change and not execution-ready. The isolation SID
        // must equal the token SID.
        CaptureWorkerScope.Need(
            probe.Schema == "pelnoro.capture-manager-inspection.v1" &&
            probe.CanonicalPolicy == "windows-managed-batch-maximum-allowed.v1" &&
            probe.Isolation.Scope == "managed_batch_artifact_permissions_and_hash" &&
            probe.Isolation.Machine == ServerLandingTrialContract.Machine &&
            probe.Isolation.Sid == probe.Token.Sid &&
            CapturePreparationScope.Sid(probe.Token.Sid) &&
            probe.Token.Primary &&
            probe.Token.LogonType == 4 &&
            ServerLandingTrialContract.Sha(probe.Isolation.EnvironmentSha256) &&
            ServerLandingTrialContract.Sha(probe.Isolation.ArtifactManifestSha256) &&
            ServerLandingTrialContract.Sha(probe.Isolation.ArchiveSha256) &&
            !probe.WorkerStarted && probe.SourceRequests == 0 &&
            !probe.AccountChanged && !probe.CredentialChanged && !probe.ExecutionReady,
            "capture_chain_probe_scope");
        // The identity check runs against the token SID and groups recorded in the probe, not
        // against this process, so no impersonation is in play.
        ServerLandingTrialEnvironment.CheckIdentity(
            probe.Token.Sid,
            probe.ActualGroups.Select(g => g.Sid).ToArray(),
            impersonating: false);
        ServerLandingTrialEnvironment.ManagedFingerprintGroups(probe.ActualGroups);
        // All three timestamps must carry a zero offset. Example: sent 10:00:00Z and received
        // 10:02:30Z passes the three-minute limit, but received 10:03:01Z fails. The current time
        // must not be before received and must stay within StartWindow of it.
        CaptureWorkerScope.Need(
            sent.Offset == TimeSpan.Zero && received.Offset == TimeSpan.Zero &&
            probe.ObservedUtc.Offset == TimeSpan.Zero && received >= sent &&
            received - sent <= TimeSpan.FromMinutes(3) &&
            DateTimeOffset.UtcNow >= received && DateTimeOffset.UtcNow - received <= ServerLandingTrialContract.StartWindow,
            "capture_chain_probe_clock");
        return probe;
    }

    internal static ServerTrialPreparation RequestFromProbe(
        CaptureWorkerProbe probe, string sha, DateTimeOffset sent, DateTimeOffset received, string parentSha, string diagnosticSha)
    {
        // The clock binds the three times to the environment digest. It also binds them to a hash
        // over the artifact digest and both transport times, so a different artifact or timing
        // yields a different clock hash.
        var clock = new ServerTrialClock(
            sent, probe.ObservedUtc, received, probe.Isolation.EnvironmentSha256,
            ServerLandingTrialContract.Hash(new { Artifact = sha, Sent = sent, Received = received }));
        // The parent and diagnostic receipt digests come from the caller. The manifest,
        // environment, SID and machine all come from the probe that has already been validated.
        var request = new ServerTrialPreparation(
            "fixed-managed-chain-20261022-01", parentSha, diagnosticSha,
            probe.Isolation.ArtifactManifestSha256, probe.Isolation.EnvironmentSha256,
            probe.Token.Sid, probe.Isolation.Machine, clock);
        // Validating before returning means callers never receive a request that fails the
        // contract.
        ServerLandingTrialContract.Validate(request);
        return request;
    }

    /// <summary>
    /// The four types are tried in a fixed order. The first one not proven denied throws out of
    /// RequireDenied, so ToArray stops and later types are not attempted. Each record has Denied
    /// set to true because it is only built after RequireDenied returns.
    /// </summary>
    internal static CaptureDeniedLogon[] VerifyDeniedLogonTypes(Func<int, (bool Succeeded, int Error)> attempt)
        => new[] { 2, 3, 5, 8 }.Select(kind =>
        {
            var (succeeded, error) = attempt(kind);
            RequireDenied(kind, succeeded, error);
            return new CaptureDeniedLogon(kind, true, error);
        }).ToArray();

    internal static void RequireDenied(int logonType, bool succeeded, int error)
    {
        // An unsupported type is rejected before its result is examined.
        CaptureWorkerScope.Need(logonType is 2 or 3 or 5 or 8, "capture_chain_unsupported_logon_type");
        // ERROR_LOGON_TYPE_NOT_GRANTED is the well-known local Windows result.
        if (!succeeded && error == 1385) return;
        // A success, or a failure with any other error code, becomes a 409 fault.
        var fault = new ApiFault(
            409, "capture_chain_logon_denial_unknown",
            "A prohibited logon was not proven denied by the account logon-right policy.");
        // The diagnostic is stored under a private key object, so only Failure in this class can
        // recover it and no other entry can collide with it.
        fault.Data[LogonDiagnosticKey] = new CaptureLogonDiagnostic(logonType, succeeded, error);
        throw fault;
    }

    /// <summary>
    /// This key is compared by reference identity; it is a fresh object, and no other code can
    /// obtain it.
    /// </summary>
    private static readonly object LogonDiagnosticKey = new();

    internal static bool TryRun(string[] args, out int exit)
    {
        // 64 stays as the exit code when the arguments start with the prefix but match no pattern.
        exit = 64;
        // Returning false leaves other argument handling to the caller, and exit has no meaning
        // then.
        if (args.Length == 0 || !args[0].StartsWith("--capture-chain-", StringComparison.Ordinal))
            return false;
        try
        {
            // The list patterns require the exact count and order, so extra or reordered arguments
            // fall through to the refusal below.
            if (args is ["--capture-chain-support"])
            {
                if (!OperatingSystem.IsWindows()) throw new ApiFault(403, "capture_chain_windows_only", "Windows required.");
                RequireManagerImage();
                CaptureWorkerNative.RequireImpersonateEnabled();
                var availability = CapturePreparationWindows.ApiAvailability();
                // Every reported API must be present; any single false value rejects the whole
                // check.
                CaptureWorkerScope.Need(availability.Values.All(x => x), "capture_chain_api_unavailable");
                // The sshd file is only checked for existence and version; the version is null
                // when the file is absent.
                var sshd = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    "System32", "OpenSSH", "sshd.exe");
                Console.WriteLine(Json.String(new
                {
                    Schema = "pelnoro.capture-chain-support.v1",
                    Machine = Environment.MachineName,
                    EnvironmentSha256 = CapturePreparationScope.Digest(
                        ServerLandingTrialContract.Machine, 1),
                    ArchitectureAndFilesystem = true,
                    TokenAndPermissions = true,
                    ApiAvailabilityPresentOnlyNotInvoked = availability,
                    SshdPath = sshd,
                    SshdVersion = File.Exists(sshd) ? FileVersionInfo.GetVersionInfo(sshd).FileVersion : null,
                    SshdStatus = "unknown_not_read_or_changed",
                    SourceRequests = 0,
                    SourceRepeated = false
                }));
                exit = 0;
                return true;
            }
            if (args is ["--capture-chain-logon-types"])
            {
                if (!OperatingSystem.IsWindows()) throw new ApiFault(403, "capture_chain_windows_only", "Windows required.");
                RequireManagerImage();
                using var preparation = new CapturePreparationWindows();
                var state = preparation.Inspect();
                // The installation must be verified before any logon attempt. The null-forgiving
                // use below relies on this check.
                CaptureWorkerScope.Need(
                    state.ProtectedReceiptValid && state.CredentialMetadataVerified && state.Installation is not null,
                    "capture_worker_installation_unverified");
                Console.WriteLine(Json.String(preparation.VerifyDeniedLogonTypes(state.Installation!)));
                exit = 0;
                return true;
            }
            // The times are parsed with DateTimeOffset.Parse. A string without an offset takes the
            // local offset, which then fails the zero-offset clock check unless local time is UTC.
            // An unparseable value throws a non-ApiFault, which becomes the generic failure code.
            if (args is ["--capture-chain-prepare-local", "--probe", var probePath,
                "--sha256", var sha, "--sent", var sent, "--received", var received,
                "--authorize-one-server-trial"])
            {
                Console.WriteLine(Json.String(PrepareLocal(
                    probePath, sha, DateTimeOffset.Parse(sent), DateTimeOffset.Parse(received))));
                exit = 0;
                return true;
            }
            // This path only reads the receipt and grant and validates the receipt against the
            // grant; it opens no budget.
            if (args is ["--capture-chain-check-receipt"])
            {
                const string root = @"D:\Projects\CalbeNixYellowPages\.local\worktrees\pelnoro-deep-v1";
                var control = Path.Combine(root, ".local", "server-landing-trial-20261021-01", "control");
                using var file = File.OpenRead(Path.Combine(control, "receipt.json"));
                var receipt = ServerTrialReceiptWire.ReadAsync(file, CancellationToken.None).GetAwaiter().GetResult();
                var grant = ServerLandingTrialContract.Parse<ServerLandingGrant>(
                    File.ReadAllText(Path.Combine(control, "grant.json")));
                ServerLandingTrialContract.ValidateReceipt(grant, receipt);
                Console.WriteLine(Json.String(new
                {
                    Result = "complete_receipt_validated_no_budget_access",
                    ReceiptSha256 = ServerLandingTrialContract.Hash(receipt)
                }));
                exit = 0;
                return true;
            }
            if (args is ["--capture-chain-seal-local", "--grant-sha256", var grantSha])
            {
                const string root = @"D:\Projects\CalbeNixYellowPages\.local\worktrees\pelnoro-deep-v1";
                // The digest format is checked before any file is touched. If grant.json is
                // missing, FileInfo.Length throws, and that ends in the generic failure code.
                CaptureWorkerScope.Need(ServerLandingTrialContract.Sha(grantSha), "capture_chain_local_scope");
                var grantPath = Path.Combine(root, ".local", "server-landing-trial-20261021-01", "control", "grant.json");
                var grantInfo = new FileInfo(grantPath);
                CaptureWorkerScope.Need(grantInfo.Length is > 0 and <= 32768, "capture_chain_grant_size");
                var grant = ServerLandingTrialContract.Parse<ServerLandingGrant>(File.ReadAllText(grantPath));
                ServerLandingTrialContract.Validate(grant);
                // The grant's own hash must equal the supplied digest, so the operator must name
                // exactly the grant on disk.
                CaptureWorkerScope.Need(grant.Transport == "production_once" &&
                    ServerLandingTrialContract.Hash(grant) == grantSha, "capture_chain_grant_digest");
                var budget = new DeepInspectionBudget(PdfplumberResearchCapture.OpenVerifiedExistingLedger(root));
                // The cancellation is keyed by the grant digest that was checked above.
                budget.CancelServerLandingTrial(grantSha);
                Console.WriteLine(Json.String(new
                {
                    Result = "original_slot_sealed_unknown_or_already_terminal",
                    AccountRestored = false,
                    EnvironmentCleaned = false
                }));
                exit = 0;
                return true;
            }
            if (args is ["--capture-chain-seal-admission-unknown"])
            {
                const string root = @"D:\Projects\CalbeNixYellowPages\.local\worktrees\pelnoro-deep-v1";
                var requestPath = Path.Combine(
                    root, ".local", "server-landing-trial-20261021-01", "control", "request.json");
                // A missing request file stops the run under this error code before the budget is
                // opened.
                CaptureWorkerScope.Need(File.Exists(requestPath), "capture_chain_admission_unknown_allowance_retained");
                var requestInfo = new FileInfo(requestPath);
                CaptureWorkerScope.Need(requestInfo.Length is > 0 and <= 32768, "capture_chain_request_size");
                var request = ServerLandingTrialContract.Parse<ServerTrialPreparation>(File.ReadAllText(requestPath));
                ServerLandingTrialContract.Validate(request);
                CaptureWorkerScope.Need(request.ExpectedMachine == ServerLandingTrialContract.Machine,
                    "capture_chain_request_scope");
                var budget = new DeepInspectionBudget(
                    PdfplumberResearchCapture.OpenVerifiedExistingLedger(root));
                Console.WriteLine(Json.String(budget.SealFixedTrialAdmissionUnknown(request, false)));
                exit = 0;
                return true;
            }
            // The exit code keeps its initial 64 here, while the call still reports the arguments
            // as handled.
            Console.WriteLine(Json.String(new
            {
                Result = "refused",
                Error = "capture_chain_exact_arguments"
            }));
            return true;
        }
        catch (Exception error)
        {
            // Failure keeps only a code that passes its pattern check. Exit 2 distinguishes a run
            // that threw from a refused argument shape.
            Console.WriteLine(Json.String(Failure(error)));
            exit = 2;
            return true;
        }
    }

    /// <summary>
    /// CheckManager runs first. The process image must then equal the fixed executable, and this
    /// assembly must load from its .dll sibling. A null ProcessPath makes GetFullPath throw.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void RequireManagerImage()
    {
        const string managerExecutable =
            @"D:\PelnoRoResearch\PELNORO-DEEP-20261021-01\server-landing-control-01\PelnoRo.ServerLandingTrial.exe";
        CapturePreparationWindows.CheckManager();
        CaptureWorkerScope.Need(
            Path.GetFullPath(Environment.ProcessPath!) == managerExecutable &&
            typeof(CaptureChainCommands).Assembly.Location == Path.ChangeExtension(managerExecutable, ".dll"),
            "capture_chain_fixed_manager_image");
    }

    private static object PrepareLocal(string path, string sha, DateTimeOffset sent, DateTimeOffset received)
    {
        const string root = @"D:\Projects\CalbeNixYellowPages\.local\worktrees\pelnoro-deep-v1";
        var control = Path.Combine(root, ".local", "server-landing-trial-20261021-01", "control");
        // The path must be fully qualified and must resolve to one of the two allowed files in the
        // control directory. The digest must also be well-formed before anything is read.
        CaptureWorkerScope.Need(Path.IsPathFullyQualified(path) &&
            (Path.GetFullPath(path) is var supplied && (supplied == Path.Combine(control, "pregrant.json") ||
                supplied == Path.Combine(control, "continuation-probe.json"))) && ServerLandingTrialContract.Sha(sha),
            "capture_chain_local_scope");
        ServerLandingTrialEnvironment.SafeAncestors(path);
        var info = new FileInfo(path);
        // These size bounds match the limit in ValidateProbe, and an empty file is rejected here.
        CaptureWorkerScope.Need(info.Length is > 0 and <= 131072, "capture_chain_probe_size");
        // A throwing UTF-8 decoder makes invalid bytes fail instead of being replaced, so the
        // digest is compared against the exact decoded text.
        var text = File.ReadAllText(path, new UTF8Encoding(false, true));
        var probe = ValidateProbe(text, sha, sent, received);
        // The ledger is verified before both receipts are read from the budget database.
        PdfplumberResearchCapture.VerifyExistingLedger(root);
        var budgetPath = Path.Combine(root, ".local/deep-cards-v1/research-capture/budget.sqlite");
        var parent = DeepInspectionBudget.ReadOnlyReceipt(budgetPath, "calibration-pdfplumber-20261021-01");
        var diagnostic = DeepInspectionBudget.ReadOnlyReceipt(budgetPath, "diagnostic-pdfplumber-20261021-01");
        var request = RequestFromProbe(probe, sha, sent, received, parent.Sha256, diagnostic.Sha256);
        // CreateNew makes an existing request.json throw, so each control directory yields one
        // request. Flush(true) puts it on disk before the approval and grant.
        using (var file = new FileStream(Path.Combine(control, "request.json"), FileMode.CreateNew,
            FileAccess.Write, FileShare.Read))
        {
            var bytes = Encoding.UTF8.GetBytes(Json.String(request));
            file.Write(bytes);
            file.Flush(true);
        }
        var approval = ServerTrialApproval.FromExplicitLocalCommand(
            request, "--authorize-one-server-trial", ServerLandingTrialContract.Hash(request));
        // The grant file is created before the budget reservation, so an existing grant.json stops
        // the run before the budget changes.
        using var grantFile = new FileStream(Path.Combine(control, "grant.json"), FileMode.CreateNew,
            FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough);
        var budget = new DeepInspectionBudget(PdfplumberResearchCapture.OpenVerifiedExistingLedger(root));
        // The reservation happens here. After this point, a failure to write the grant must be
        // unwound by the catch below.
        var grant = budget.PrepareServerLandingTrial(approval, request);
        try
        {
            var bytes = Encoding.UTF8.GetBytes(Json.String(grant));
            grantFile.Write(bytes);
            grantFile.Flush(true);
            return new { GrantSha256 = ServerLandingTrialContract.Hash(grant), Grant = grant };
        }
        catch
        {
            // The reservation is cancelled by the grant hash, and then the original error is
            // rethrown. If the cancellation itself fails, a 409 fault replaces the original error.
            try
            {
                budget.CancelServerLandingTrial(ServerLandingTrialContract.Hash(grant));
            }
            catch
            {
                // Raising here does not hide the physical artifact: the grant
                // file remains and every grant-selected original remains leased.
                throw new ApiFault(409, "capture_chain_admitted_grant_write_and_seal_unknown",
                    "The original reservation and partial grant are retained; do not retry.");
            }
            // A bare throw rethrows the write failure with its original stack.
            throw;
        }
    }

    internal static CaptureChainFailure Failure(Exception error)
    {
        // Only an ApiFault code of a lowercase letter followed by up to 119 lowercase letters,
        // digits or underscores passes through. For example, "Bad-Code" becomes the generic code,
        // so other exception text never reaches the output.
        var code = error is ApiFault fault && Regex.IsMatch(fault.Code, "^[a-z][a-z0-9_]{0,119}$")
            ? fault.Code
            : "capture_chain_preflight_or_persistence_failed";
        // The diagnostic is read only for the logon-denial code; `as` gives null when the entry is
        // absent.
        var diagnostic = code == "capture_chain_logon_denial_unknown"
            ? error.Data[LogonDiagnosticKey] as CaptureLogonDiagnostic
            : null;
        // The state is always "unknown", and automatic retry is always false.
        return new CaptureChainFailure("unknown", code, false, diagnostic);
    }

    internal static CaptureChainFailure ParseLogonFailure(string text)
    {
        var bytes = Encoding.UTF8.GetByteCount(text);
        // An empty document is rejected, and the upper bound matches the probe limit.
        CaptureWorkerScope.Need(bytes is > 0 and <= 131072, "capture_chain_logon_failure_limit");
        using var document = JsonDocument.Parse(text);
        var root = document.RootElement;
        // Only the four known names are allowed. Duplicate names, which JsonDocument accepts, are
        // rejected by comparing the distinct count with the total count.
        CaptureWorkerScope.Need(root.ValueKind == JsonValueKind.Object &&
            root.EnumerateObject().All(p => p.Name is "state" or "error_code" or "automatic_retry" or "logon_diagnostic") &&
            root.EnumerateObject().Select(p => p.Name).Distinct().Count() == root.EnumerateObject().Count(),
            "capture_chain_logon_failure_shape");
        // All three required fields must be present with exact types, and automatic_retry must be
        // literally false.
        CaptureWorkerScope.Need(root.TryGetProperty("state", out var state) &&
            state.ValueKind == JsonValueKind.String && state.GetString() == "unknown" &&
            root.TryGetProperty("error_code", out var codeElement) && codeElement.ValueKind == JsonValueKind.String &&
            Regex.IsMatch(codeElement.GetString()!, "^[a-z][a-z0-9_]{0,119}$") &&
            root.TryGetProperty("automatic_retry", out var retry) && retry.ValueKind == JsonValueKind.False,
            "capture_chain_logon_failure_shape");
        CaptureLogonDiagnostic? diagnostic = null;
        if (root.TryGetProperty("logon_diagnostic", out var diagnosticElement))
        {
            // Exactly three properties from the allowed set are required. A duplicated name with
            // another missing is caught by the TryGetProperty checks that follow.
            CaptureWorkerScope.Need(diagnosticElement.ValueKind == JsonValueKind.Object &&
                diagnosticElement.EnumerateObject().Count() == 3 &&
                diagnosticElement.EnumerateObject().All(
                    p => p.Name is "logon_type" or "succeeded" or "win32_error"),
                "capture_chain_logon_failure_shape");
            CaptureWorkerScope.Need(diagnosticElement.TryGetProperty("logon_type", out var kind) &&
                kind.TryGetInt32(out var logonType) && logonType is 2 or 3 or 5 or 8 &&
                diagnosticElement.TryGetProperty("succeeded", out var succeeded) &&
                succeeded.ValueKind is JsonValueKind.True or JsonValueKind.False &&
                diagnosticElement.TryGetProperty("win32_error", out var win32) &&
                win32.TryGetInt32(out var error),
                "capture_chain_logon_failure_shape");
            diagnostic = new CaptureLogonDiagnostic(
                diagnosticElement.GetProperty("logon_type").GetInt32(),
                diagnosticElement.GetProperty("succeeded").GetBoolean(),
                diagnosticElement.GetProperty("win32_error").GetInt32());
            // A success must carry error 0, and a failure must not carry 1385, because that pair
            // is the denial RequireDenied accepts and never reports.
            CaptureWorkerScope.Need(diagnostic.Succeeded ? diagnostic.Win32Error == 0 : diagnostic.Win32Error != 1385,
                "capture_chain_logon_failure_contradiction");
        }
        var code = root.GetProperty("error_code").GetString()!;
        // A diagnostic must be present exactly when the code is the logon-denial code, mirroring
        // the rule in Failure.
        CaptureWorkerScope.Need((code == "capture_chain_logon_denial_unknown") == (diagnostic is not null),
            "capture_chain_logon_failure_shape");
        return new("unknown", code, false, diagnostic);
    }
}
