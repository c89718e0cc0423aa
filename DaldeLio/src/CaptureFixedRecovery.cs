/*
 * Runs a one-shot recovery of one fixed local account, either as a first adoption pass or as a
 * continuation after a failed first pass. TryRun picks the mode from the first argument. Command
 * then requires the whole argument list to match a fixed template that carries a scope digest. Run
 * does the preflight, adoption, password reset, account and directory preparation, isolation
 * proof, credential storage and installation write, journaling stages through the system
 * interface. Its local progress flags shape the returned result on both success and failure.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace DaldeLio;

internal static class CaptureFixedRecovery
{
    internal const string Flag="--capture-recover-fixed";
    internal const string Schema="pelnoro.exact-sid-recovery.v1";
    internal const string ResumeFlag="--capture-continue-fixed";
    internal const string Continuation="fixed-recovery-continuation-01";
    internal const string Sid="S-1-5-21-3707582730-3609732066-1769523795-1000";
    /// <summary>
    /// Hashes fixed constants together with every evidence path, hash and size, so changing any
    /// constant or evidence entry changes the --scope-sha256 value the first pass requires.
    /// </summary>
    internal static string Digest=>ServerLandingTrialContract.Hash(new{Schema,Machine="WIN-9QFKHJ39QE9",Account="ZalvetiaCaptureOnce",Sid,Adopt=true,Reset=true,DpapiOnly=true,NotAutomatic=true,Requests=0,Evidence=Evidence.Select(e=>new{e.Path,e.Hash,e.Bytes}).ToArray()});
    /// <summary>
    /// Command compares this list element by element in order, so the flags must appear in exactly
    /// this sequence with the digest last.
    /// </summary>
    internal static string[] Arguments(string sha)=>[Flag,"prepare","--adopt-exact-sid",Sid,"--authorize-one-password-reset","--server-only-dpapi","--scope-sha256",sha];
    /// <summary>
    /// Embeds Digest as PreviousScope, so any change to first-pass constants or evidence also
    /// changes the continuation scope.
    /// </summary>
    internal static string ResumeDigest=>ServerLandingTrialContract.Hash(new{Schema,Continuation,Machine="WIN-9QFKHJ39QE9",Sid,PreviousScope=Digest,Helper="helper-recover-01",State="incomplete_retained",Error="server_trial_effective_rights",Stage="directories_prepared",Adopt=true,Reset=true,Dpapi=true,Requests=0});
    internal static string[] ResumeArguments(string sha)=>[ResumeFlag,"prepare","--continue-failed-recovery","--exact-sid",Sid,"--authorize-second-password-reset","--server-only-dpapi","--scope-sha256",sha];
    /// <summary>
    /// Unlike ValidatePending, continuation expects the account already configured with flags 0x201
    /// and also runs the general account validation.
    /// </summary>
    internal static void ValidateConfigured(CapturePrepAccount a){CapturePreparationScope.Need(a.Sid==Sid&&a.Flags==0x201,"capture_recovery_resume_account_mismatch");CapturePreparationManager.ValidateAccount(a);}
    /// <summary>
    /// Each Need throws with its code on the first mismatch, so the saved helper record, result,
    /// adoption claim and journal must all match one specific failed first pass.
    /// </summary>
    internal static void ValidatePrevious(CaptureHelperResult process,CaptureRecoveryResult result,CaptureRecoveryAdoption adoption,CaptureRecoveryJournalEvent[] events)
    {
        // The helper must have exited with code 2, which is what Command returns on failure, with
        // no termination requested and no cleanup error.
        CapturePreparationScope.Need(process is{State:"unknown",Failure:"capture_helper_nonzero_exit",DeadlineSeconds:60,Pid:4560,ParentPid:4724,StartedUtc:{}started}&&started==DateTimeOffset.Parse("2026-10-21T22:01:00.2288858+00:00")&&process.ExpectedImage==@"D:\PelnoRoResearch\PELNORO-DEEP-20261021-01\server-landing-control-01\PelnoRo.ServerLandingTrial.exe"&&process.ActualImage==@"D:\PelnoRoResearch\PELNORO-DEEP-20261021-01\server-landing-control-01\PelnoRo.ServerLandingTrial.exe"&&process.JobAssigned&&process.ExitConfirmed&&process.ExitCode==2&&process.TerminationRequested==false&&process.CleanupError==null,"capture_recovery_resume_previous_helper");
        // These values mirror what Run's catch path returns after a first pass fails with
        // directories_prepared as its last stage.
        CapturePreparationScope.Need(result.Schema==Schema&&result.State=="incomplete_retained"&&result.ErrorCode=="server_trial_effective_rights"&&result.Sid==Sid&&result.LastCompletedStage=="directories_prepared"&&result.MutationAttempted&&result.AdoptionAuthorized&&result.AdoptedCurrentScope&&result.PasswordResetAttempted&&!result.CredentialReady&&!result.CurrentBatchTokenVerified&&result.CredentialNotRetained==true&&result.CredentialState=="not_written_or_not_checked"&&result.JournalPreserved&&!result.ExecutionReady&&result.HistoricalCreationOwnership=="unknown"&&result.AccountRetained&&result.SourceRequests==0,"capture_recovery_resume_previous_failure");
        // The claim's scope must equal Digest, which ties it to the first-pass argument template.
        CapturePreparationScope.Need(adoption is{Schema:var sch,Machine:"WIN-9QFKHJ39QE9",Account:"ZalvetiaCaptureOnce",Sid:var sid,ScopeSha256:var scope,AdoptionAuthorized:true,PasswordResetOnceAuthorized:true,HistoricalCreationOwnership:"unknown",ExecutionReady:false,AtUtc:{}at}&&sch==Schema&&sid==Sid&&scope==Digest&&at!=default,"capture_recovery_resume_previous_claim");
        // Exactly six events must appear in Run's first-pass recording order, and only the sixth
        // may carry an error code. For example, an error on event index 4 fails the check.
        string[] stages=["recovery_adopted","password_reset_started","password_reset_completed","account_rights_prepared","directories_prepared","recovery_incomplete_retained"];CapturePreparationScope.Need(events.Length==stages.Length,"capture_recovery_resume_previous_journal");for(int i=0;i<events.Length;i++){var e=events[i];CapturePreparationScope.Need(e is{Schema:"pelnoro.capture-preparation.v2",Stage:var st,Sid:var eventSid,ErrorCode:var err,ExecutionReady:false,CredentialNotRetained:true,CredentialReady:false,AtUtc:var eventAt}&&st==stages[i]&&eventSid==Sid&&err==(i==5?"server_trial_effective_rights":null)&&eventAt!=default,"capture_recovery_resume_previous_journal");}
    }
    /// <summary>
    /// First-pass precondition: the account exists with no privilege, no direct groups and no
    /// rights.
    /// </summary>
    internal static void ValidatePending(CapturePrepAccount a){CapturePreparationScope.Need(a.Name=="ZalvetiaCaptureOnce"&&a.Sid==Sid&&a.Privilege==0&&a.Flags==0x201&&a.NeverExpires&&a.DirectGroupSids.Length==0&&a.Rights.Length==0,"capture_recovery_existing_account_mismatch");}
    /// <summary>
    /// Returns false when the argument is not one of the two flags, so the caller can try other
    /// handlers. The factory is invoked only after Command's argument check, so a mismatched list
    /// is refused even off Windows.
    /// </summary>
    internal static bool TryRun(string[] args,out int code){code=64;if(args.Length==0||(args[0]!=Flag&&args[0]!=ResumeFlag))return false;code=Command(args,()=>OperatingSystem.IsWindows()?new CapturePreparationWindows():throw new ApiFault(403,"capture_recovery_windows_required","Fixed Windows recovery required."));return true;}
    internal static int Command(string[] args,Func<ICaptureFixedRecoverySystem> factory)
    {
        bool resume=args.Length!=0&&args[0]==ResumeFlag;
        string scope=resume?ResumeDigest:Digest;
        // A mismatched list prints a refusal and returns 64 before any system object is created.
        if(!args.SequenceEqual(resume?ResumeArguments(scope):Arguments(scope),StringComparer.Ordinal)){Console.WriteLine(Json.String(new{Schema,State="refused_no_mutation",Error=resume?"capture_recovery_second_reset_scope_required":"capture_recovery_explicit_adoption_reset_scope_required",HistoricalOwnershipAuthorized=false,RetainedOutputsAuthorized=false,Replacement=false}));return 64;}
        // The process exit code is 0 only when Run reports no error code, otherwise 2.
        using var system=factory();var result=Run(system,true,scope,resume);Console.WriteLine(Json.String(result));return result.ErrorCode==null?0:2;
    }
    internal static CaptureRecoveryResult Run(ICaptureFixedRecoverySystem system,bool authorized,string scope,bool resume=false)
    {
        // These flags track how far Run got, and Result reads them on both the success and the
        // failure path.
        string stage="not_started";bool attempted=false,adopted=false,reset=false,stored=false,ready=false,journal=false,absenceVerified=false;CaptureAccessDiagnostic? accessFailure=null;
        // CredentialNotRetained is false once ready, true when nothing was stored but outputs were
        // verified absent, and otherwise null. For example, a failure before preflight completes
        // gives null, and a failure during the reset gives true.
        CaptureRecoveryResult Result(string state,string? error)=>new(Schema,state,error,Sid,stage,attempted,authorized,adopted,reset,ready,ready,ready?false:!stored&&absenceVerified?true:null,ready?"current_dpapi_readback_and_batch_verified":stored?"may_be_retained_incomplete":"not_written_or_not_checked",journal,false,"unknown",true,0,accessFailure);
        try
        {
            // Run checks the scope again so that direct callers cannot skip the digest
            // requirement.
            CapturePreparationScope.Need(authorized&&scope==(resume?ResumeDigest:Digest),resume?"capture_recovery_second_reset_scope_required":"capture_recovery_explicit_adoption_reset_scope_required");
            // Continuation needs a backend that also implements the resume interface; otherwise a
            // 403 fault occurs before any inspection.
            ICaptureFixedRecoveryResumeSystem? resumeSystem=resume?system as ICaptureFixedRecoveryResumeSystem??throw new ApiFault(403,"capture_recovery_resume_backend_required","Fixed continuation backend required."):null;
            var before=resumeSystem==null?system.InspectFixedRecovery():resumeSystem.InspectFailedRecoveryResume();
            if(resume)ValidateConfigured(before.Account);else ValidatePending(before.Account);
            // The manager must be an elevated administrator on the fixed machine and must differ
            // from the target SID, and the evidence, protected state and absent outputs must all
            // be verified.
            CapturePreparationScope.Need(before.Manager is{Machine:"WIN-9QFKHJ39QE9",Administrator:true,Elevated:true,Sid:var mgr}&&mgr!=Sid&&before.OriginalEvidenceVerified&&before.ProtectedStateVerified&&before.OutputsAbsent,"capture_recovery_preflight_mismatch");
            // attempted is set before the adopt call, so a failure inside adoption reports
            // incomplete_retained. journal becomes true only after the first Record succeeds.
            absenceVerified=true;stage="preflight_verified";attempted=true;if(resumeSystem==null)system.AdoptFixedRecovery();else resumeSystem.BeginFailedRecoveryResume();adopted=true;stage=resume?"recovery_continuation_claimed":"recovery_adopted";system.Record(stage,Sid,null);journal=true;
            // reset is set and the start is journaled before the reset call, so a failure during
            // the reset still reports a reset attempt.
            system.Record("password_reset_started",Sid,null);reset=true;if(resumeSystem==null)system.ResetFixedRecoveryPassword();else resumeSystem.ResetFailedRecoveryResumePassword();stage="password_reset_completed";system.Record(stage,Sid,null);
            // Continuation skips account configuration and directory creation because the earlier
            // pass completed them. The first pass re-inspects to confirm that the SID and manager
            // did not change.
            if(!resume){system.ConfigureNewAccount(Sid);var after=system.Inspect();CapturePreparationScope.Need(after.Account?.Sid==Sid&&after.Manager==before.Manager,"capture_recovery_identity_changed");CapturePreparationManager.ValidateAccount(after.Account);stage="account_rights_prepared";system.Record(stage,Sid,null);system.PrepareNewDirectories(Sid);}
            stage="directories_prepared";system.Record(stage,Sid,null);
            var proof=system.VerifyNewInstallation(Sid);CapturePreparationManager.ValidateProof(proof);stage="native_isolation_verified";system.Record(stage,Sid,null);
            // A fresh GUID per run makes each credential context unique.
            string preparationScope=CapturePreparationScope.Digest(before.Manager.Machine,1);var context=CaptureCredential.Context(before.Manager.Machine,Sid,preparationScope,Guid.NewGuid().ToString("N"),1);
            // stored is set before persisting, so any later failure reports
            // may_be_retained_incomplete with a null not-retained value.
            system.Record("credential_store_started",Sid,null);stored=true;var credential=system.PersistNewCredential(context);CaptureCredential.ValidateReference(credential,context);stage="credential_stored_and_batch_verified";system.Record(stage,Sid,null);
            var installation=new CapturePrepInstallation("pelnoro.capture-preparation.v2",before.Manager.Machine,preparationScope,"ZalvetiaCaptureOnce",Sid,@"D:\PelnoRoResearch\PELNORO-DEEP-20261021-01\server-landing-control-01",@"D:\PelnoRoResearch\PELNORO-DEEP-20261021-01\server-landing-trial-01",DateTimeOffset.UtcNow,proof,"enabled_batch_only","server_only_machine_dpapi_v1_no_automatic_reset_or_rotation",credential);
            // Even a full success reports that execution is not ready; ExecutionReady is passed as
            // a constant false.
            system.WriteInstallation(installation);stage="recovered_preparation";system.Record(stage,Sid,null);ready=true;return Result("recovered_credential_execution_not_ready",null);
        }
        catch(Exception ex)
        {
            // Only ApiFault codes that are lowercase snake case of at most 120 characters pass
            // through; every other exception becomes the generic code.
            accessFailure=CaptureAccessDiagnostic.From(ex);string error=ex is ApiFault f&&Regex.IsMatch(f.Code,"^[a-z][a-z0-9_]{0,119}$")?f.Code:"capture_recovery_native_or_storage_unknown";
            // A failure stage is journaled only after adoption. If that Record itself throws,
            // journal is reported as false.
            if(adopted)try{system.Record("recovery_incomplete_retained",Sid,error);journal=true;}catch{journal=false;}
            // Failures before any mutation attempt are reported as refusals; later ones as
            // incomplete_retained.
            return Result(attempted?"incomplete_retained":"refused_no_mutation",error);
        }
        finally{system.ClearTransientCredential();}
    }
    /// <summary>
    /// Digest hashes these entries as an array, so their order matters as well as their values.
    /// </summary>
    internal static readonly(string Path,string Hash,long Bytes)[] Evidence=
    [
        ("helper-support-01.process.json","c8f515c23671cb94e6d59f9c7022162fa5a5a248b40952251a3b4454cdf91fc0",510),
        ("helper-support-01.stdout.json","b8d82578a606982b1cb99d6beb921c588a31c002019fbe667bb8326694aca71b",716),
        ("helper-prepare-01.process.json","2940d0bff11e5d8f896877b6d420905429d7bfa79e0e09fefd4d5493a1641ef7",518),
        ("helper-prepare-01.stdout.json","cf0934ea3844e70a07b32e1d7aa33a1a0f675828c7360d420783e507912718f8",1060),
        ("account-preparation-01/event-001.json","4f0df4e9cb6396a63b1e83945faa3ba4704f98b038c9745fb6c53a1d04010122",224),
        ("account-preparation-01/event-002.json","ea81ae1470d304eb4278ef6ccc9381d9315cfe5e9bd666a2361dddb25231f541",231),
        ("account-preparation-01/event-003.json","45de64bd56161144225961f8f9537f3116c46698c9188ca3a48a2e1da7b3699e",260)
    ];
}
