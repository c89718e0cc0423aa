/*
 * Reads three fixed files under a hard-coded root and checks each against a pinned SHA-256 and a
 * size limit. It then confirms that the failure receipt records a worker that never started and
 * that the old grant validates. Finally it packages the hashes and the receipt text into a JSON
 * detail, whose own hash is exposed as Sha256. Instances come only from ReadReviewedFixedFailure.
 */
namespace DaldeLio;

/// <summary>Reviewed exact historical undispatched launch envelope; raw private parent grant bytes are not persisted.</summary>
internal sealed class ServerTrialUndispatchedEvidence
{
    internal const string OldGrantSha="ac612b5deac15249d4f48b3fc8f3e63ca2adda54a4d868208ebd60f308e7fad8";
    private const string FailureSha="bcf78e8c63bf31324a097af5eebf3378ab5d495dbb8b7c2526118df7607793d5",ScriptSha="d1fa789f7b1e80b2a7da5851448b57a6a3d289998966e4d89e6153be5e9ba999";
    internal string DetailJson{get;}
    internal ServerLandingGrant OldGrant{get;}
    /// <summary>
    /// Recomputed on each access from the UTF-8 bytes of DetailJson.
    /// </summary>
    internal string Sha256=>ServerLandingTrialContract.BytesHash(System.Text.Encoding.UTF8.GetBytes(DetailJson));
    private ServerTrialUndispatchedEvidence(string detail,ServerLandingGrant oldGrant){DetailJson=detail;OldGrant=oldGrant;}
    /// <summary>Accept only the exact browser-reviewed pre-dispatch failure that failed before ownership, binding, Resume, AMSI, audit or journal side effects.</summary>
    internal static ServerTrialUndispatchedEvidence ReadReviewedFixedFailure()
    {
        string root=@"D:\Projects\CalbeNixYellowPages\.local\worktrees\pelnoro-deep-v1";
        byte[] Read(string relative,string sha,int limit)
        {
            string p=Path.Combine(root,relative);ServerLandingTrialEnvironment.SafeAncestors(p);
            // The limit here is 32*1024 = 32768 bytes, so the int cast below cannot overflow.
            using var s=File.OpenRead(p);ServerLandingTrialContract.Need(s.Length>0 && s.Length<=limit,"server_trial_recovery_evidence_size");
            // ReadByte must return -1 after the buffer is filled, so a file that grew after Length
            // was taken fails the check.
            byte[] b=new byte[(int)s.Length];s.ReadExactly(b);ServerLandingTrialContract.Need(s.ReadByte()<0 && ServerLandingTrialContract.BytesHash(b)==sha,"server_trial_recovery_evidence_hash");return b;
        }
        byte[] grant=Read(".local/server-landing-trial-20261021-01/control/grant.json",OldGrantSha,32*1024);
        byte[] failure=Read(".local/server-landing-trial-20261021-01/control/receipt.json",FailureSha,32*1024);
        // The script is read only for its size and hash check, and its bytes are discarded.
        Read(".local/local-scope-continuation-20261023-01/entry-01/execution-995fa000c90c42b0b18717d2916831e1/manager-reviewed-public.ps1",ScriptSha,32*1024);
        using var parsed=System.Text.Json.JsonDocument.Parse(failure);var r=parsed.RootElement;
        // GetProperty throws when a key is absent, and GetBoolean throws when the value is not a
        // JSON boolean.
        ServerLandingTrialContract.Need(
            r.GetProperty("error_code").GetString()=="capture_worker_create_with_token" && !r.GetProperty("worker_started").GetBoolean() && r.GetProperty("worker_exit_code").ValueKind==System.Text.Json.JsonValueKind.Null,
            "server_trial_recovery_not_proven");
        var old=ServerLandingTrialContract.Parse<ServerLandingGrant>(System.Text.Encoding.UTF8.GetString(grant));ServerLandingTrialContract.Validate(old);
        // The parsed grant is hashed again through Hash, in addition to the raw-byte check.
        ServerLandingTrialContract.Need(ServerLandingTrialContract.Hash(old)==OldGrantSha && old.Transport=="production_once","server_trial_recovery_old_grant");
        // The full receipt text is embedded next to its hash.
        string detail=Json.String(new{schema="pelnoro.reviewed-undispatched-failure.v1",old_grant_sha256=OldGrantSha,failure_receipt_sha256=FailureSha,failure_receipt_json=System.Text.Encoding.UTF8.GetString(failure),reviewed_script_sha256=ScriptSha,reviewed_commit="26b58f9139d07cb9f161dbd767645049324b1f62",diagnosis="CreateProcessWithToken returned false; StartBatch threw before ownership, binding and Resume",amsi_async=false});
        return new(detail,old);
    }
}
