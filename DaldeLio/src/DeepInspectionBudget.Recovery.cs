/*
 * Reopens the single sealed server landing trial on its existing run, request and slot rows
 * instead of allocating new ones, so no further attempt or HTTP unit is charged. Under the trial
 * lock and one immediate transaction it reads the slot, run and first request rows and requires
 * each to match exactly what an operator-cancel seal leaves behind. It also checks both parent
 * receipts, then writes one audit row and resets the run, request and slot with a rebuilt grant.
 * Nothing commits before the last step, so a throwing fault callback rolls back every write.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
namespace DaldeLio;
public sealed partial class DeepInspectionBudget
{
    // Rebinds a sealed, undispatched fixed trial to the exact same grant/run/request row.
    internal ServerLandingGrant RestoreFixedServerLandingReservation(ServerTrialApproval approval,
        ServerTrialPreparation request,string expectedOldSha,int expectedSealedCounter,ServerTrialUndispatchedEvidence evidence,Action<string>? fault=null)
    {
        // The approval must carry the hash of this exact request, so a change to any prepared
        // field invalidates it.
        ServerLandingTrialContract.Validate(request); ServerLandingTrialContract.Need(approval is not null && approval.PreparationSha==ServerLandingTrialContract.Hash(request),"server_trial_explicit_approval_required");
        // Preparation writes generation 1 and each seal adds 1, so requiring 2 admits only a trial
        // sealed exactly once; the old grant digest is pinned to one fixed value.
        ServerLandingTrialContract.Need(evidence is not null&&expectedOldSha=="ac612b5deac15249d4f48b3fc8f3e63ca2adda54a4d868208ebd60f308e7fad8"&&expectedSealedCounter==2,"server_trial_recovery_fixed_evidence");
        lock(serverTrialGate)
        {
            using var db=store.Open(); using var tx=db.BeginTransaction(deferred:false);
            // Returns the single matching row as an object keyed by column name, with SQL NULL
            // stored as JSON null so the later "is null" tests see stored NULLs; zero rows or
            // several rows throw.
            JsonObject Row(string sql){using var c=Command(db,tx,sql,("$id","server-landing-pdfplumber-20261021-01"));using var r=c.ExecuteReader();ServerLandingTrialContract.Need(r.Read(),"server_trial_recovery_missing_row");var o=new JsonObject();for(int i=0;i<r.FieldCount;i++)o[r.GetName(i)]=r.IsDBNull(i)?null:JsonSerializer.SerializeToNode(r.GetValue(i));ServerLandingTrialContract.Need(!r.Read(),"server_trial_recovery_duplicate_row");return o;}
            var slot=Row("SELECT * FROM deep_server_landing_trial WHERE slot=1");var oldText=slot["grant_json"]!.GetValue<string>();var oldGrant=ServerLandingTrialContract.Parse<ServerLandingGrant>(oldText);ServerLandingTrialContract.Validate(oldGrant);
            // The digest is checked three ways: the stored column, the reparsed grant and the raw
            // stored text. Both the bytes and their parsed form must therefore be the pinned
            // grant, and no receipt may have been accepted.
            ServerLandingTrialContract.Need(slot["grant_sha"]!.GetValue<string>()==expectedOldSha&&ServerLandingTrialContract.Hash(oldGrant)==expectedOldSha
                &&ServerLandingTrialContract.BytesHash(Encoding.UTF8.GetBytes(oldText))==expectedOldSha
                &&slot["state"]!.GetValue<string>()=="sealed_unknown"&&slot["generation"]!.GetValue<long>()==expectedSealedCounter
                &&slot["receipt_sha"] is null&&slot["receipt_json"] is null,"server_trial_recovery_slot_changed");
            // Lineage fields of the new request must equal the old grant, so only artifacts,
            // environment and clock can differ in the rebuilt grant.
            ServerLandingTrialContract.Need(oldGrant.SchemaVersion=="pelnoro.server-landing-grant.v2"&&oldGrant.Transport=="production_once"&&request.ParentReceiptSha256==oldGrant.ParentReceiptSha256&&request.DiagnosticReceiptSha256==oldGrant.DiagnosticReceiptSha256&&request.ExpectedSid==oldGrant.ExpectedSid&&request.ExpectedMachine==oldGrant.ExpectedMachine,"server_trial_recovery_lineage");
            var run=Row("SELECT * FROM deep_inspection_runs WHERE id=$id");var http=Row("SELECT * FROM deep_inspection_http WHERE run_id=$id");
            // These values are what CancelServerLandingTrial's seal writes over a prepared run
            // whose one reserved request was never read.
            ServerLandingTrialContract.Need(run["status"]!.GetValue<string>()=="interrupted"&&run["http_attempts"]!.GetValue<long>()==1&&run["decoded_bytes"]!.GetValue<long>()==0&&run["source_files"]!.GetValue<long>()==0&&run["source_url"]!.GetValue<string>()==oldGrant.Url&&run["profile_id"]!.GetValue<string>()==oldGrant.ProfileId&&run["source_version"]!.GetValue<string>()==oldGrant.SourceVersion&&run["batch"]!.GetValue<string>()=="supplement"&&run["supplement_reason"]!.GetValue<string>()=="explicit_server_environment_trial"&&run["reason"]!.GetValue<string>()=="operator_cancelled_unknown_remote_state"&&run["ended_at"] is not null,"server_trial_recovery_run_changed");
            ServerLandingTrialContract.Need(http["ordinal"]!.GetValue<long>()==1&&http["url"]!.GetValue<string>()==oldGrant.Url&&http["outcome"]!.GetValue<string>()=="interrupted_unknown"&&http["error"]!.GetValue<string>()=="operator_cancelled_unknown_remote_state"&&http["byte_allowance"]!.GetValue<long>()==524_288&&http["decoded_bytes"]!.GetValue<long>()==0&&http["bytes_confirmed"]!.GetValue<long>()==0&&http["http_status"] is null&&http["content_sha256"] is null&&http["document_json"] is null&&http["failure_diagnostic_json"] is null&&http["redirect_url"] is null&&http["completed_at"] is not null,"server_trial_recovery_request_changed");
            // An empty audit table means no receipt was audited and no earlier rebind happened;
            // the insert below then blocks a second recovery.
            ServerLandingTrialContract.Need(Scalar(db,tx,"SELECT count(*) FROM deep_server_trial_audit")==0,"server_trial_recovery_audit_present");
            ServerLandingTrialContract.Need(Receipt(db,tx,"calibration-pdfplumber-20261021-01").Sha256==oldGrant.ParentReceiptSha256
                &&Receipt(db,tx,"diagnostic-pdfplumber-20261021-01").Sha256==oldGrant.DiagnosticReceiptSha256,"server_trial_recovery_parent_changed");
            var now=clock.GetUtcNow();
            // Keep url, parents, profile, version and output; rebind artifacts, deadlines, clock and transport.
            var fresh=oldGrant with{ArtifactManifestSha256=request.ArtifactManifestSha256,EnvironmentSha256=request.EnvironmentSha256,
                IssuedAtUtc=now,ExpiresAtUtc=now+ServerLandingTrialContract.ExecutionLimit,
                StartDeadlineUtc=now+ServerLandingTrialContract.StartWindow,
                ReceiptDeadlineUtc=now+ServerLandingTrialContract.StartWindow+ServerLandingTrialContract.ExecutionLimit+ServerLandingTrialContract.ReceiptGrace,
                Clock=request.Clock,Transport=approval.Fixture?"socket_free_fixture":"production_once"};
            ServerLandingTrialContract.Validate(fresh);string freshSha=ServerLandingTrialContract.Hash(fresh);
            // The audit table as created at preparation has no detail column, so it is added
            // inside this transaction before the insert below uses it.
            Execute(db,tx,"ALTER TABLE deep_server_trial_audit ADD COLUMN detail_json TEXT");
            var detail=Json.String(new{schema="pelnoro.same-reservation-recovery.v1",slot,run,http,
                oldGrantSha=expectedOldSha,evidenceSha=evidence.Sha256,evidence=JsonNode.Parse(evidence.DetailJson),
                newGrantSha=freshSha,oldSealedCounter=expectedSealedCounter,newCounter=expectedSealedCounter+1,
                generation=fresh.Generation,acceptedRequests=0,landingSockets=0,documentTransferAuthorized=false});
            // The audit row records the old digest; the slot row below takes the new one.
            Execute(db,tx,"INSERT INTO deep_server_trial_audit(grant_sha,receipt_sha,disposition,at,detail_json) VALUES($g,'','reviewed_not_dispatched_rebound',$at,$detail)",("$g",expectedOldSha),("$at",now.ToString("O")),("$detail",detail));
            fault?.Invoke("after_audit");
            // Reopening the request and then the run restores the prepared/running/reserved
            // combination that ImportServerLandingReceipt requires before it accepts a receipt.
            Execute(db,tx,"UPDATE deep_inspection_http SET outcome='reserved',error=NULL,completed_at=NULL WHERE run_id=$id AND ordinal=1",("$id",oldGrant.RunId));
            fault?.Invoke("after_request");
            Execute(db,tx,"UPDATE deep_inspection_runs SET status='running',reason=NULL,ended_at=NULL WHERE id=$id",("$id",oldGrant.RunId));
            // Generation moves from 2 to 3 and the receipt columns stay NULL; after commit
            // TrialGrant resolves only the new digest.
            Execute(db,tx,"UPDATE deep_server_landing_trial SET state='prepared',generation=generation+1,grant_json=$json,grant_sha=$sha WHERE slot=1",("$json",Json.String(fresh)),("$sha",freshSha));
            fault?.Invoke("after_grant");
            tx.Commit();return fresh;
        }
    }
}
