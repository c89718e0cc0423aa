using System.Buffers;
namespace DaldeLio;
internal sealed record CaptureScheduledProbe(string State,ServerTrialIsolation Isolation,CaptureWorkerProcess Process,int SourceRequests,bool GrantCreated);
/// <summary>
/// The trailing flags default to false and zero, and ValidateReceipt requires them to keep those
/// values.
/// </summary>
internal sealed record CaptureSelectedPasswordOperationReceipt(string Schema,string OperationId,string Mode,string ScopeSha256,string ArtifactSha256,string ArchiveSha256,DateTimeOffset ObservedUtc,CaptureRecoveryResult Result,bool ExecutionReady=false,bool PasswordExported=false,int SourceRequests=0);
internal static class CaptureSelectedPasswordCommand{internal const string Flag="--capture-selected-password";internal const string Schema="pelnoro.selected-password-operation.v1";
const string Target="trial-host.example",Sid="S-1-5-21-3707582730-3609732066-1769523795-1000",RecoverySchema="pelnoro.exact-sid-recovery.v1";
/// <summary>
/// Accepts only a 32-character lowercase GUID in N format that is not all zeros; the round-trip
/// comparison rejects uppercase hex, because ToString("N") writes lowercase.
/// </summary>
internal static bool ValidOperationId(string id)=>id.Length==32&&Guid.TryParseExact(id,"N",out var g)&&g!=Guid.Empty&&id==g.ToString("N");
/// <summary>
/// Any change to the artifact or archive hash changes this digest, because it hashes them together
/// with the fixed target, SID, preparation scope and constant flags.
/// </summary>
internal static string Digest(string artifact,string archive)=>ServerLandingTrialContract.Hash(new{schema=Schema,target=Target,sid=Sid,preparationScope=CapturePreparationScope.Digest(Target,2),artifactSha256=artifact,archiveSha256=archive,exactSid=true,serverOnlyDpapi=true,operatorConfirmed=true,sourceRequests=0});
/// <summary>
/// Builds the only argument vector that Command accepts: 13 entries, or 14 when first-set appends
/// the authorize flag, with mode, id, artifact and archive at indexes 1, 3, 7 and 9.
/// </summary>
internal static string[] Arguments(string mode,string id,string artifact,string archive)=>[Flag,mode,"--operation-id",id,"--exact-sid",Sid,"--artifact-sha256",artifact,"--archive-sha256",archive,"--server-only-dpapi","--scope-sha256",Digest(artifact,archive),..mode=="first-set"?new[]{"--authorize-first-set"}:Array.Empty<string>()];
internal static void ValidateReceipt(CaptureSelectedPasswordOperationReceipt r,string id,string scope,string artifact,string archive){
// Ties the receipt to the requested id, the recomputed scope and both hashes; it also requires a
// UTC timestamp and no execution, export or source requests at either level.
bool binding=r.Schema==Schema&&ValidOperationId(id)&&r.OperationId==id&&r.Mode is "first-set" or "verify-saved"&&r.ScopeSha256==scope&&scope==Digest(artifact,archive)&&r.ArtifactSha256==artifact&&r.ArchiveSha256==archive&&r.ObservedUtc!=default&&r.ObservedUtc.Offset==TimeSpan.Zero&&!r.ExecutionReady&&!r.PasswordExported&&r.SourceRequests==0&&r.Result.Schema==RecoverySchema&&r.Result.Sid==Sid&&!r.Result.ExecutionReady&&r.Result.SourceRequests==0;
CapturePreparationScope.Need(binding,"capture_selected_operation_binding");
// Only first-set may authorize adoption, and verify-saved must not have attempted a reset; a ready
// credential needs a native status of null or 0.
bool modeResult=r.Result.AdoptionAuthorized==(r.Mode=="first-set")&&(r.Mode!="verify-saved"||!r.Result.PasswordResetAttempted)&&(!r.Result.CredentialReady||r.Result.PasswordSetNativeStatus is null or 0);
CapturePreparationScope.Need(modeResult,"capture_selected_operation_mode_result");
}
/// <summary>
/// Returns false for any other first argument so the caller can try other commands; code starts at
/// 64.
/// </summary>
internal static bool TryRun(string[] args,out int code){code=64;if(args.Length==0||args[0]!=Flag)return false;
// The scope subcommand only prints the digest and never creates a system.
if(args is [_,"scope","--artifact-sha256",var a,"--archive-sha256",var b]&&ServerLandingTrialContract.Sha(a)&&ServerLandingTrialContract.Sha(b)){Console.WriteLine(Json.String(new{scope=Digest(a,b),sourceRequests=0,mutations=0}));code=0;return true;}
code=OperatingSystem.IsWindows()?RunWindows(args):Reject();return true;}
static int Reject(){Console.WriteLine(Json.String(new{state="refused_no_mutation",code="capture_selected_exact_windows_arguments_required",sourceRequests=0}));return 64;}
[System.Runtime.Versioning.SupportedOSPlatform("windows")]static int RunWindows(string[] args)=>Command(args,(id,artifact,archive)=>{CaptureHelperDeadline.RequireImage();return new CapturePreparationWindows(CaptureSelectedPasswordConsole.ReadConfirmed,artifact,archive,id);},CapturePreparationWindows.WriteSelectedOperation,CapturePreparationWindows.ReadSelectedOperation);
/// <summary>
/// Comparing against Arguments rejects reordered, extra or missing arguments, and any scope digest
/// that differs from the recomputed one.
/// </summary>
internal static int Command(string[] args,Func<string,string,string,ICaptureSelectedPasswordSystem> factory,Action<CaptureSelectedPasswordOperationReceipt> save,Func<string,CaptureSelectedPasswordOperationReceipt> read){if(args.Length is < 13 or > 14||args[0]!=Flag||args[1] is not ("first-set" or "verify-saved" or "receipt")||!ValidOperationId(args[3])||!ServerLandingTrialContract.Sha(args[7])||!ServerLandingTrialContract.Sha(args[9])||!args.SequenceEqual(Arguments(args[1],args[3],args[7],args[9])))return Reject();
string mode=args[1],id=args[3],artifact=args[7],archive=args[9],scope=Digest(artifact,archive);
// An exception prints a refusal with the fault code only if it matches the lowercase pattern, and
// returns 2.
try{CaptureSelectedPasswordOperationReceipt receipt;
// A new receipt is validated before save, so a receipt that fails the checks is not written;
// receipt mode only reads and validates a stored one.
if(mode=="receipt"){receipt=read(id);ValidateReceipt(receipt,id,scope,artifact,archive);}else{using var system=factory(id,artifact,archive);receipt=new(Schema,id,mode,scope,artifact,archive,DateTimeOffset.UtcNow,CaptureSelectedPasswordRecovery.Run(system,true,mode=="first-set"));ValidateReceipt(receipt,id,scope,artifact,archive);save(receipt);}
// The exit code is 0 only when the credential is ready, the batch token is verified and there is
// no error code; otherwise it is 2.
Console.WriteLine(Json.String(receipt));return receipt.Result.CredentialReady&&receipt.Result.CurrentBatchTokenVerified&&receipt.Result.ErrorCode is null?0:2;}
catch(Exception exception){string code=exception is ApiFault fault&&System.Text.RegularExpressions.Regex.IsMatch(fault.Code,"^[a-z][a-z0-9_]{0,119}$")?fault.Code:"capture_selected_operation_unknown";Console.WriteLine(Json.String(new{state="refused_or_unknown",code,operationId=id,credentialReady=false,passwordExported=false,sourceRequests=0}));return 2;}
}}
