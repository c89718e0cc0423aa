/*
 * Prepares, or only inspects, a dedicated capture account on one approved machine. Run inspects
 * the system through ICapturePreparationSystem. It then either restores the credential of an
 * existing, fully validated installation or, when nothing exists, claims control, creates the
 * account, grants rights, prepares directories, verifies isolation, stores a credential and writes
 * the installation record, journaling each stage through Record. Locals shared with the nested R
 * builder track progress, so every return and every caught exception becomes one
 * CapturePreparationResult. The Validate methods pass one combined condition and an error code to
 * CapturePreparationScope.Need.
 */
namespace DaldeLio;

internal static class CapturePreparationManager
{
    internal static CapturePreparationResult Run(
        ICapturePreparationSystem system,
        bool apply,
        string? expectedMachine = null,
        string? approvedScopeSha = null)
    {
        // Refusal-before-create is only asserted for the local no-residue
        // prefix. Native creation/rights/identity proof, protected storage,
        // and control claim may lose access after creation and still retain a
        // diagnostic-only incomplete journal.
        CaptureAccessDiagnostic? accessFailure = null;
        // These locals are read by the local function R, so whatever value they hold when a return
        // or the catch runs is what the result reports.
        CapturePrepInspection? inspection = null;
        CapturePrepInstallation? installation = null;
        string? sid = null;
        string? scope = null;
        // Holds the last stage that completed, so a failure shows how far the run got.
        var stage = "not_started";
        // attempted is set before BeginNewInstallation and claimed after it, so a throw inside
        // BeginNewInstallation yields incomplete_retained with no journal entry.
        var attempted = false;
        var claimed = false;
        var journal = false;
        var persistenceAttempted = false;
        try
        {
            if (apply)
            {
                CapturePreparationScope.Need(expectedMachine is not null, "capture_prepare_machine");
                // Approval must match the digest of the expected machine for version 1 or version
                // 2.
                CapturePreparationScope.Need(approvedScopeSha == CapturePreparationScope.Digest(expectedMachine!, 1) || approvedScopeSha == CapturePreparationScope.Digest(expectedMachine!, 2), "capture_prepare_scope_approval");
            }          inspection = system.Inspect();
            // The scope digest uses the stored credential's version, or 1 when there is no
            // installation or credential.
            stage = "inspected"; scope = CapturePreparationScope.Digest(inspection.Manager.Machine, inspection.Installation?.Credential?.Context.Version ?? 1); sid = inspection.Account?.Sid;
            // An inspect-only run returns here without changes, but the finally block still clears
            // the transient credential.
            if (!apply)
                return R("inspect_only");
            // Besides the fixed machine name, the case-insensitive match with expectedMachine and
            // the digest match with the approval are all required.
            CapturePreparationScope.Need(inspection.Manager.Machine == "WIN-9QFKHJ39QE9" && inspection.Manager.Machine.Equals(expectedMachine, StringComparison.OrdinalIgnoreCase) && scope == approvedScopeSha, "capture_prepare_wrong_machine");
            CapturePreparationScope.Need(inspection.Manager.Administrator && inspection.Manager.Elevated, "capture_prepare_manager_role");
            if (inspection.Account is { } acc)
            {
                // An existing account without a valid protected receipt and installation record is
                // treated as an unrelated account with the same name.
                CapturePreparationScope.Need(inspection.ProtectedReceiptValid && inspection.Installation is not null, "capture_prepare_foreign_same_name");
                installation = inspection.Installation!;
                CapturePreparationScope.Need(installation.Schema != "pelnoro.capture-preparation.v1", "capture_prepare_legacy_no_credential");
                ValidateAccount(acc); ValidateInstallation(installation, inspection.Manager.Machine, scope, acc.Sid); CapturePreparationScope.Need(inspection.CredentialMetadataVerified, "capture_credential_metadata_missing");
                // Restoring is reached only after the account, installation and credential
                // metadata all pass validation.
                system.RestoreKnownCredential(installation);
                stage = "credential_restored_and_batch_verified";
                return R("restored_credential_execution_not_ready");
            }
            // The new-account path needs no installation record and no existing new roots.
            CapturePreparationScope.Need(inspection.Installation is null && inspection.NewRootsAbsent, "capture_prepare_existing_state");
            attempted = true; system.BeginNewInstallation(); claimed = true; stage = "control_claimed"; system.Record("account_create_started", null); journal = true;
            // The callback binds the SID as soon as the native account exists and records it, so
            // the journal keeps the SID even if a later step fails; it rejects a second call, a
            // malformed SID or the manager's own SID.
            var created = system.CreateNewAccount(b => { CapturePreparationScope.Need(sid is null && CapturePreparationScope.Sid(b) && b != inspection.Manager.Sid, "capture_prepare_created_identity"); sid = b; stage = "account_native_created"; system.Record(stage, sid); });
            // The returned account must agree with the SID bound in the callback.
            CapturePreparationScope.Need(created.Name.Equals("ZalvetiaCaptureOnce", StringComparison.OrdinalIgnoreCase) && created.Sid == sid && CapturePreparationScope.Sid(sid!) && sid != inspection.Manager.Sid, "capture_prepare_created_identity");
            sid = created.Sid;
            stage = "account_created"; system.Record(stage, sid); system.Record("account_rights_started", sid); system.ConfigureNewAccount(sid!);
            // A fresh inspection confirms that the account and manager did not change and that the
            // account now meets the full ValidateAccount rules after rights were configured.
            var after = system.Inspect(); CapturePreparationScope.Need(after.Account?.Sid == sid && after.Manager == inspection.Manager, "capture_prepare_identity_changed"); ValidateAccount(after.Account!); stage = "account_rights_prepared"; system.Record(stage, sid); system.Record("directories_started", sid); system.PrepareNewDirectories(sid!); stage = "directories_prepared"; system.Record(stage, sid);
            var proof = system.VerifyNewInstallation(sid!); ValidateProof(proof); stage = "native_isolation_verified"; system.Record(stage, sid); system.Record("credential_store_started", sid);
            // persistenceAttempted is set before the store call, so a failure inside it keeps R
            // from allowing cleanup; the context gets a new 32-hex-digit installation id and
            // version 1.
            var context = CaptureCredential.Context(inspection.Manager.Machine, sid!, scope!, Guid.NewGuid().ToString("N"), 1); persistenceAttempted = true; var reference = system.PersistNewCredential(context); CaptureCredential.ValidateReference(reference, context);
            // The installation record is written only after the stored credential reference has
            // been validated.
            stage = "credential_stored_and_batch_verified"; system.Record(stage, sid); installation = new("pelnoro.capture-preparation.v2", inspection.Manager.Machine, scope!, "ZalvetiaCaptureOnce", sid!, "D:\\PelnoRoResearch\\PELNORO-DEEP-20261021-01\\server-landing-control-01", "D:\\PelnoRoResearch\\PELNORO-DEEP-20261021-01\\server-landing-trial-01", DateTimeOffset.UtcNow, proof, "enabled_batch_only", "server_only_machine_dpapi_v1_no_automatic_reset_or_rotation", reference); system.WriteInstallation(installation); stage = "prepared"; system.Record(stage, sid);
            return R("prepared_execution_not_ready");
        }
        catch (Exception exception)
        {
            // The diagnostic is kept for any exception, including the ones raised by the Need
            // checks.
            accessFailure = CaptureAccessDiagnostic.From(exception);
            // Only ApiFault codes that start with a lowercase letter, contain only lowercase
            // letters, digits and underscores, and are at most 120 characters long pass through;
            // anything else gets the generic code.
            var code = exception is ApiFault fault && System.Text.RegularExpressions.Regex.IsMatch(fault.Code, "^[a-z][a-z0-9_]{0,119}$") ? fault.Code : "capture_prepare_native_or_storage_unknown";
            // journal ends false if the final Record throws, even when earlier records succeeded.
            if (claimed) { try { system.Record("incomplete_retained", sid, code); journal = true; } catch { journal = false; } }
            return R(attempted ? "incomplete_retained" : "refused_no_mutation", code);
        }
        finally { system.ClearTransientCredential(); }
        CapturePreparationResult R(string state, string? error = null)
        {
            // Only the two success states count as a newly created or restored protected
            // credential.
            var protectedCreated = state is "prepared_execution_not_ready" or
                "restored_credential_execution_not_ready";
            var credential = protectedCreated ||
                (inspection is not null && inspection.ProtectedReceiptValid && inspection.CredentialMetadataVerified);
            // false when a credential exists, true when inspection ran, no store was tried and the
            // new roots were absent, otherwise null; for example, a refusal before Inspect leaves
            // inspection null and gives null.
            bool? allowCleanup = credential ? false : inspection is not null && !persistenceAttempted && inspection.NewRootsAbsent ? true : null;
            // The last status text follows the same order: a created credential, then metadata
            // only, then unknown when allowCleanup is null.
            return new("pelnoro.capture-preparation.v2",state,error,inspection?.Manager.Machine,sid,scope,attempted,stage,journal,inspection,installation,false,allowCleanup,true,"enabled_batch_only","server_only_machine_dpapi_v1_no_automatic_reset_or_rotation",protectedCreated,protectedCreated?"current_credential_and_batch_only_no_worker":"readonly_metadata_or_incomplete",protectedCreated,credential,protectedCreated?"current_readback_and_batch_verified":credential?"protected_metadata_only":allowCleanup is null ? "may_be_retained_incomplete_or_unverified" : "not_stored_or_not_checked",accessFailure);
        }
    }

    /// <summary>
    /// All seven isolation proof flags must be true.
    /// </summary>
    internal static void ValidateProof(CapturePrepVerification p) => CapturePreparationScope.Need(p.BatchTokenVerified && p.CodeReadOnly && p.WorkWritable && p.ProductionNotWritable && p.AncestorsNotReplaceable && p.ControlProtected && p.NoReparse, "capture_prepare_isolation_unknown");
    /// <summary>
    /// Needs privilege 1, exactly one direct group with the listed SID, a rights set equal to the
    /// scope's rights and of the same length, flag 0x200 set and every listed flag bit clear.
    /// </summary>
    internal static void ValidateAccount(CapturePrepAccount a) => CapturePreparationScope.Need(a.Privilege == 1 && a.Name.Equals("ZalvetiaCaptureOnce",StringComparison.OrdinalIgnoreCase) && CapturePreparationScope.Sid(a.Sid) && a.DirectGroupSids.Length==1 && a.DirectGroupSids[0]=="S-1-5-32-545" && a.Rights.Length==CapturePreparationScope.Rights.Length && new HashSet<string>(a.Rights,StringComparer.Ordinal).SetEquals(CapturePreparationScope.Rights) && a.NeverExpires && (a.Flags & 0x200)!=0 && (a.Flags & (0x02|0x20|0x800|0x1000|0x2000|0x10000|0x800000))==0,"capture_prepare_account_conflict");
    /// <summary>
    /// Looser than ValidateAccount: privilege 0 is allowed when there are no groups, and the rights
    /// only need to be distinct and drawn from the scope's rights.
    /// </summary>
    internal static void ValidateCreatedAccount(CapturePrepAccount a,string boundSid)=>CapturePreparationScope.Need(a.Sid==boundSid && CapturePreparationScope.Sid(boundSid) && a.Name.Equals("ZalvetiaCaptureOnce",StringComparison.OrdinalIgnoreCase) && a.NeverExpires && (a.Flags&0x200)!=0 && (a.Flags&(0x02|0x20|0x800|0x1000|0x2000|0x10000|0x800000))==0 && (a.Privilege==1 || a.Privilege==0 && a.DirectGroupSids.Length==0) && a.DirectGroupSids.Length<=1 && a.DirectGroupSids.All(g=>g=="S-1-5-32-545") && a.Rights.Distinct(StringComparer.Ordinal).Count()==a.Rights.Length && a.Rights.All(r=>CapturePreparationScope.Rights.Contains(r,StringComparer.Ordinal)),"capture_prepare_new_account_conflict");
    internal static void ValidateInstallation(CapturePrepInstallation p, string machine, string sha, string sid)
    {
        // Every recorded field must equal the fixed values or the given machine, digest and SID,
        // and a credential reference must be present.
        CapturePreparationScope.Need(p.Schema == "pelnoro.capture-preparation.v2" && p.Machine==machine && p.ScopeSha256==sha && p.Account=="ZalvetiaCaptureOnce" && p.Sid==sid && p.ControlRoot=="D:\\PelnoRoResearch\\PELNORO-DEEP-20261021-01\\server-landing-control-01" && p.TestRoot=="D:\\PelnoRoResearch\\PELNORO-DEEP-20261021-01\\server-landing-trial-01" && p.IdlePolicy=="enabled_batch_only" && p.FutureCredentialPolicy=="server_only_machine_dpapi_v1_no_automatic_reset_or_rotation" && p.Credential is not null,"capture_prepare_installation_conflict");
        ValidateProof(p.Verification);
        var r = p.Credential!;
        // The approved digest must match the credential's own version, which lets both version 1
        // and version 2 credentials pass.
        CapturePreparationScope.Need(sha == CapturePreparationScope.Digest(machine,r.Context.Version),"capture_credential_context");
        // The context is rebuilt from the current machine, digest and SID but keeps the stored
        // installation id and version.
        CaptureCredential.ValidateReference(r,CaptureCredential.Context(machine,sid,sha,r.Context.InstallationId,r.Context.Version));
    }
}
