/*
 * Defines the record that reports the outcome of one server landing trial, and the approval token
 * a trial needs before it may run. Instances of ServerTrialApproval come only from static
 * factories, since the constructor is private. Each non-synthetic route first validates the
 * ServerTrialPreparation and binds the approval to its hash, through a command flag, a protected
 * local host session or a typed console phrase. Only Synthetic marks the approval as a fixture.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaldeLio;
/// <summary>
/// The last two fields are left out of the JSON when null, so receipts that never set them
/// serialize without those keys.
/// </summary>
public sealed record ServerLandingReceipt(string SchemaVersion,string GrantSha256,string RunId,int RequestOrdinal,int Generation,string EnvironmentSha256,string ArtifactManifestSha256,string DirectorySha256,string Transport,DateTimeOffset StartedAtUtc,DateTimeOffset FinishedAtUtc,int Requests,PublicSourceAttemptResult Attempt,PublicSourceRead Read,string State,string Reason,bool CapabilityExecuted=false,bool Published=false,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]long? ExecutionElapsedMilliseconds=null,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]bool? ClockChanged=null);
public sealed class ServerTrialApproval
{
    /// <summary>
    /// PreparationSha holds the preparation hash this approval was granted for. Fixture is true
    /// only when Synthetic created the instance.
    /// </summary>
    internal string PreparationSha{get;} internal bool Fixture{get;}
    ServerTrialApproval(string sha,bool fixture){PreparationSha=sha;Fixture=fixture;}
    /// <summary>
    /// Passes only when the flag text matches exactly and the supplied scope hash equals the hash
    /// of the validated request. It also verifies an existing ledger at a fixed path before
    /// returning a non-fixture approval.
    /// </summary>
    internal static ServerTrialApproval FromExplicitLocalCommand(ServerTrialPreparation request,string authorizationFlag,string approvedScopeSha256){ServerLandingTrialContract.Need(authorizationFlag=="--authorize-one-server-trial","server_trial_explicit_command_required");ServerLandingTrialContract.Validate(request);var sha=ServerLandingTrialContract.Hash(request);ServerLandingTrialContract.Need(approvedScopeSha256==sha,"server_trial_approval_scope");PdfplumberResearchCapture.VerifyExistingLedger("D:\\Projects\\CalbeNixYellowPages\\.local\\worktrees\\pelnoro-deep-v1");return new(sha,false);}
    /// <summary>
    /// A null session is rejected with a 403 before RequireAsync runs. The stored hash is the
    /// caller's value, which the check has just shown equals the recomputed one.
    /// </summary>
    public static async Task<ServerTrialApproval> FromProtectedLocalHostAsync(DiscoveryReviewSession session,ServerTrialPreparation request,string approvedScopeSha256){if(session is null)throw new ApiFault(403,"server_trial_owner_authority","Protected existing local host authority required.");var csrf=await session.RequireAsync();ServerLandingTrialContract.Validate(request);ServerLandingTrialContract.Need(approvedScopeSha256==ServerLandingTrialContract.Hash(request),"server_trial_approval_scope");return new(approvedScopeSha256,false);}
    /// <summary>
    /// Refuses any non-interactive or redirected console. It prints the preparation hash and grants
    /// approval only if the exact confirmation phrase is typed.
    /// </summary>
    public static ServerTrialApproval ConfirmAtOwnerConsole(ServerTrialPreparation request){ServerLandingTrialContract.Validate(request);if(!Environment.UserInteractive||Console.IsInputRedirected||Console.IsOutputRedirected)throw new ApiFault(403,"server_trial_owner_console","Explicit owner console approval is required; development approval never allocates the real slot.");Console.WriteLine("Authorize ONE fixed server environment trial from the24 supplement slots:1 reserved request/512KiB/45s, no redirects/retry/publication. Old calibration/diagnostic remain terminal. Preparation SHA256: "+ServerLandingTrialContract.Hash(request));Console.Write("Type AUTHORIZE ONE SERVER LANDING TRIAL: ");if(Console.ReadLine()!="AUTHORIZE ONE SERVER LANDING TRIAL")throw new ApiFault(403,"server_trial_not_authorized","No slot allocated.");return new(ServerLandingTrialContract.Hash(request),false);}
    /// <summary>
    /// Skips validation and every authority check.
    /// </summary>
    internal static ServerTrialApproval Synthetic(ServerTrialPreparation request)=>new(ServerLandingTrialContract.Hash(request),true);
}
