/*
 * Runs a resumable sequence that takes a selected password, stores it as a credential reference,
 * sets it once through the system interface, verifies the result and writes or checks an
 * installation record. Run reads a snapshot from ICaptureSelectedPasswordSystem, checks preflight
 * conditions, and then either stops after inspection or resumes from whatever the snapshot's
 * context, credential, set outcome and installation show is already done. Each finished step is
 * journaled through RecordSelectedPassword. Local flags track progress so that any failure still
 * yields a result saying how far mutation got. SetFailed puts a native status on a fault, and
 * Run's catch block copies it into the result.
 */
using System.Text.Json;

namespace DaldeLio;

/// <summary>
/// Saved state that Run resumes from; SetOutcome moves to "unknown" before the set call and to
/// "completed" after it.
/// </summary>
internal sealed record CaptureSelectedPasswordSnapshot(
    CaptureRecoveryInspection Inspection,
    CaptureCredentialContext? Context = null,
    CaptureCredentialReference? Credential = null,
    string SetOutcome = "not_started",
    CapturePrepInstallation? Installation = null,
    int EventNumber = 9,
    CaptureCredentialIdentity? CandidateIdentity = null);

// Result object reveals no password or DPAPI blob.
internal static class CaptureSelectedPasswordRecovery
{
    internal const string Schema = "pelnoro.selected-password-recovery.v1";
    /// <summary>
    /// Used as the SID of every context built here, and the manager's own SID must differ from it.
    /// </summary>
    private const string LogonSid = CaptureFixedRecovery.Sid;
    /// <summary>
    /// A private reference key, so no other code can read or overwrite the status stored in
    /// exception Data under it.
    /// </summary>
    private static readonly object NativeStatusKey = new();

    /// <summary>
    /// Builds a 409 fault and keeps the native status under NativeStatusKey, where Run's catch
    /// block reads it back as nativeStatus.
    /// </summary>
    internal static ApiFault SetFailed(uint status)
    {
        ApiFault fault = new(409, "capture_selected_password_set_failed",
            "The fixed password setting API refused or failed; saved credential is retained.");
        fault.Data[NativeStatusKey] = status;
        return fault;
    }

    /// <summary>
    /// Compares hashes of the whole snapshots, so a change to any recorded field fails with
    /// capture_selected_saved_state_changed.
    /// </summary>
    internal static void RequireSameSnapshot(CaptureSelectedPasswordSnapshot current, CaptureSelectedPasswordSnapshot expected) =>
        CapturePreparationScope.Need(ServerLandingTrialContract.Hash(current) == ServerLandingTrialContract.Hash(expected),
            "capture_selected_saved_state_changed");

    /// <summary>
    /// With apply false, returns inspect_only once validation passes. authorizeInitialSet is needed
    /// to create a new context, to recover a missing reference or to start a set from
    /// "not_started".
    /// </summary>
    internal static CaptureRecoveryResult Run(ICaptureSelectedPasswordSystem system, bool apply = false, bool authorizeInitialSet = false)
    {
        string stage = "not_started";
        bool mutation = false;
        bool attached = false;
        bool setAttempted = false;
        bool stored = false;
        bool storeAttempted = false;
        bool absenceVerified = false;
        string outcome = "not_started";
        bool batch = false;
        bool ready = false;
        bool journal = false;
        // Holds plaintext only between reading and storing; finally clears it if an exception
        // leaves it set.
        char[]? password = null;
        CaptureAccessDiagnostic? diagnostic = null;
        uint? nativeStatus = null;
        try
        {
            CaptureSelectedPasswordSnapshot snapshot = system.InspectSelectedPassword();
            CaptureRecoveryInspection inspection = snapshot.Inspection;
            CaptureFixedRecovery.ValidateConfigured(inspection.Account);
            // The manager must be an elevated administrator on the expected machine and must not
            // run as LogonSid, and evidence and protected state must be verified.
            CapturePreparationScope.Need(
                inspection.Manager.Machine == "capture-host.example" && inspection.Manager.Administrator && inspection.Manager.Elevated
                && inspection.Manager.Sid != LogonSid && inspection.OriginalEvidenceVerified
                && inspection.ProtectedStateVerified,
                "capture_selected_preflight");
            stage = "preflight_verified";
            outcome = snapshot.SetOutcome;
            // A saved context means a store may already have been tried. Absence counts as
            // verified only when outputs are absent and nothing is saved.
            storeAttempted = snapshot.Context is not null;
            absenceVerified = inspection.OutputsAbsent && snapshot.Context is null && snapshot.Credential is null;
            if (snapshot.Context is not null)
            {
                // The saved context must equal one rebuilt from the current machine, LogonSid and
                // digest, with only its installation id reused.
                CapturePreparationScope.Need(snapshot.Context.Version == 2
                    && snapshot.Context == CaptureCredential.Context(inspection.Manager.Machine, LogonSid,
                        CapturePreparationScope.Digest(inspection.Manager.Machine, 2), snapshot.Context.InstallationId, 2),
                    "capture_selected_context");
            }
            CaptureCredentialReference? credential = snapshot.Credential;
            if (credential is not null)
            {
                CapturePreparationScope.Need(snapshot.Context is not null, "capture_selected_context_missing");
                CaptureCredential.ValidateReference(credential, snapshot.Context!);
                stored = true;
            }
            if (!apply)
            {
                return Result("inspect_only", null);
            }
            // Fresh path: allowed only with authorization and nothing saved; a new context gets a
            // random installation id before the store.
            if (snapshot.Context is null)
            {
                CapturePreparationScope.Need(authorizeInitialSet && credential is null && inspection.OutputsAbsent && snapshot.Installation is null,
                    "capture_selected_initial_set_authorization");
                password = system.ReadSelectedPassword();
                CapturePreparationScope.Need(password is not null, "capture_selected_input_missing");
                CaptureCredential.ValidateSelectedPassword(password!);
                CaptureCredentialContext context = CaptureCredential.Context(inspection.Manager.Machine, LogonSid,
                    CapturePreparationScope.Digest(inspection.Manager.Machine, 2), Guid.NewGuid().ToString("N"), 2);
                mutation = true;
                system.BeginSelectedPassword(context);
                attached = true;
                Record("selected_password_claimed");
                storeAttempted = true;
                credential = system.StoreSelectedPassword(context, password!);
                CaptureCredential.ValidateReference(credential, context);
                stored = true;
                // Cleared right after storing to shorten the time plaintext stays in memory.
                CaptureCredential.Clear(password!);
                password = null;
                Record("credential_saved_not_applied", credential);
            }
            else
            {
                // && binds tighter than ||, so this accepts "unknown" or "completed", or
                // "not_started" only with authorization.
                CapturePreparationScope.Need(outcome is "unknown" or "completed" || outcome == "not_started" && authorizeInitialSet,
                    "capture_selected_saved_not_applied");
                mutation = true;
                system.AttachSelectedPassword(snapshot);
                attached = true;
                // A context saved without a reference means the store may have happened, so the
                // reference is recovered rather than the password being stored again.
                if (credential is null)
                {
                    CapturePreparationScope.Need(outcome == "not_started" && authorizeInitialSet, "capture_selected_saved_store_incomplete");
                    credential = system.RecoverSelectedPasswordReference(snapshot);
                    CaptureCredential.ValidateReference(credential, snapshot.Context);
                    stored = true;
                    Record("credential_saved_not_applied", credential);
                }
            }
            // The outcome is journaled as "unknown" before SetSelectedPasswordOnce. If that call
            // fails or is cut off, a later run sees "unknown", skips the set and goes straight to
            // verification.
            if (outcome == "not_started")
            {
                system.PrepareSelectedPasswordSet(credential!);
                system.RecordSelectedPassword("password_set_started", credential!, "unknown", null);
                stage = "password_set_started";
                journal = true;
                outcome = "unknown";
                setAttempted = true;
                system.SetSelectedPasswordOnce(credential!);
                outcome = "completed";
                Record("password_set_completed", credential);
            }
            // Verification runs on every apply path, including runs that resume after a completed
            // set.
            CapturePrepVerification proof = system.VerifySelectedPassword(credential!);
            CapturePreparationManager.ValidateProof(proof);
            batch = true;
            Record("selected_password_batch_verified", credential);
            // The installation is written once with this proof; a saved one must validate against
            // the current machine, scope and SID and hold the same credential.
            if (snapshot.Installation is null)
            {
                CaptureCredentialContext context = credential!.Context;
                CapturePrepInstallation installation = new("pelnoro.capture-preparation.v2", context.Machine, context.ScopeSha256,
                    "ZalvetiaCaptureOnce", context.Sid, "D:\\PelnoRoResearch\\PELNORO-DEEP-20261021-01\\server-landing-control-01",
                    "D:\\PelnoRoResearch\\PELNORO-DEEP-20261021-01\\server-landing-trial-01",
                    DateTimeOffset.UtcNow, proof, "enabled_batch_only",
                    "server_only_machine_dpapi_v1_no_automatic_reset_or_rotation", credential);
                system.WriteInstallation(installation);
            }
            else
            {
                CapturePrepInstallation installation = snapshot.Installation;
                CapturePreparationManager.ValidateInstallation(installation, inspection.Manager.Machine, credential!.Context.ScopeSha256,
                    LogonSid);
                CapturePreparationScope.Need(installation.Credential == credential, "capture_selected_installation_changed");
            }
            Record("selected_password_credential_ready", credential);
            ready = true;
            return Result("recovered_credential_execution_not_ready", null);
        }
        catch (Exception error)
        {
            // The fault code is kept only if it matches the pattern: a lowercase letter, then up
            // to 119 lowercase letters, digits or underscores. "Bad Code" fails the match and
            // becomes capture_selected_native_or_storage_unknown.
            diagnostic = CaptureAccessDiagnostic.From(error);
            nativeStatus = error.Data[NativeStatusKey] is uint status ? status : null;
            string code = error is ApiFault fault && System.Text.RegularExpressions.Regex.IsMatch(fault.Code, "^[a-z][a-z0-9_]{0,119}$")
                ? fault.Code : "capture_selected_native_or_storage_unknown";
            // An incomplete entry is journaled only after attach; if writing it throws, journal
            // becomes false even though earlier records succeeded.
            if (attached)
            {
                try
                {
                    system.RecordSelectedPassword("selected_password_incomplete", null, outcome, code);
                    journal = true;
                }
                catch { journal = false; }
            }
            return Result(mutation ? "incomplete_retained" : "refused_no_mutation", code);
        }
        finally
        {
            if (password is not null) CaptureCredential.Clear(password);
            // Runs on every exit, inspect_only included.
            system.ClearTransientCredential();
        }

        // stage becomes the event name, so the result reports the last journaled step.
        void Record(string name, CaptureCredentialReference? reference = null, string? error = null)
        {
            system.RecordSelectedPassword(name, reference, outcome, error);
            stage = name;
            journal = true;
        }
        // The nullable flag is false once stored, null when a store may have been tried or absence
        // is unverified, and true otherwise. Example: a fresh apply whose password read fails has
        // no context or credential, so it gets true and "not_written_or_not_checked". A set that
        // throws after storing gives "saved_unknown_not_ready".
        CaptureRecoveryResult Result(string state, string? error = null) => new("pelnoro.exact-sid-recovery.v1", state, error, LogonSid,
            stage, mutation, authorizeInitialSet, attached, setAttempted, ready, batch,
            stored ? false : storeAttempted || !absenceVerified ? null : true,
            ready ? "current_dpapi_readback_and_batch_verified"
                : stored ? $"saved_{outcome}_not_ready"
                : storeAttempted || !absenceVerified ? "may_be_retained_incomplete" : "not_written_or_not_checked",
            journal, false, "unknown", true, 0, diagnostic, nativeStatus);
    }
}
