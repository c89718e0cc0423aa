/*
 * Fetches one bounded request through a pluggable transport, following at most three redirects for
 * documents, and replays stored receipts to rebuild the same result without sending anything. For
 * each hop, FetchAsync reserves budget under an id and sends with a deadline capped by the
 * remaining wall and partition time. It then checks the connected address against resolved
 * addresses, decodes and sanitizes the body, writes the text and a JSON receipt as write-once
 * files, and settles the reservation. RecoverDocument walks the same id chain (requestId, then
 * requestId-redirect-N) and the same receipt paths, so the two methods must build ids identically.
 * A candidate record carries queue metadata for crawl entries.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Primitives;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;

namespace DaldeLio;

public sealed class ProgrammaticGateway
{
    private readonly ProgrammaticCatalog catalog;
    private readonly ProgrammaticRunConfig config;
    private readonly IProgrammaticTransport transport;
    private readonly ProgrammaticBudget budget;
    private readonly Func<string,IPAddress[]> resolve;
    /// <summary>
    /// Started at construction, so RemainingWall counts down across every fetch made by this
    /// gateway instance, not per request.
    /// </summary>
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private int activityObserverFailures;
    public Action<string, long, long> ActivityObserver { get; set; }
    public int ActivityObserverFailures => Volatile.Read(ref activityObserverFailures);
    /// <summary>
    /// Observer exceptions are counted rather than rethrown, so a failing observer cannot abort a
    /// fetch.
    /// </summary>
    private void ObserveActivity(Action<string, long, long> observer, string scope, long start, long end)
    {
        if(observer is null)return;
        try{observer(scope,start,end);}
        catch(Exception){Interlocked.Increment(ref activityObserverFailures);}
    }
    /// <summary>
    /// Captures its start time and the observer when created, and reports a
    /// "gateway_response_processing" span on Dispose; changing ActivityObserver later does not
    /// affect a scope already open.
    /// </summary>
    private sealed class ResponseActivity:IDisposable
    {
        private ProgrammaticGateway owner;private Action<string,long,long> observer;private readonly long started;
        public ResponseActivity(ProgrammaticGateway owner,Action<string,long,long> observer){this.owner=owner;this.observer=observer;started=Stopwatch.GetTimestamp();}
        public void Dispose() => owner.ObserveActivity(observer,"gateway_response_processing",started,Stopwatch.GetTimestamp());
    }
    /// <summary>
    /// Clamped at zero: with MaxWallSeconds 60 and 45 s elapsed this gives 15 s, and after 70 s it
    /// gives 0.
    /// </summary>
    public TimeSpan RemainingWall=>TimeSpan.FromSeconds(Math.Max(0,config.MaxWallSeconds-clock.Elapsed.TotalSeconds));
    /// <summary>
    /// Smaller of the overall wall time and the partition's budgeted time; for example, 15 s of
    /// wall time and 8 s of "document" time gives 8 s.
    /// </summary>
    public TimeSpan RemainingPartitionWall(string kind)=>TimeSpan.FromMilliseconds(Math.Min(RemainingWall.TotalMilliseconds,budget.RemainingTime(kind).TotalMilliseconds));
    /// <summary>
    /// Asks the batch lease whether a POST "initialize" to the endpoint under the "protocol" kind
    /// is allowed; with no lease, nothing is checked.
    /// </summary>
    internal void RequireProtocolScope(string endpoint)=>config.BatchLease?.RequireRequest(new(
        "POST",endpoint,Encoding.UTF8.GetBytes("{\"method\":\"initialize\"}"),null,"protocol"));
    public ProgrammaticGateway(ProgrammaticCatalog catalog,ProgrammaticRunConfig config,IProgrammaticTransport transport,
        ProgrammaticBudget budget,Func<string,IPAddress[]> fixtureDns=null)
    {config.Validate();this.catalog=catalog;this.config=config;this.transport=transport;this.budget=budget;resolve=fixtureDns??(_=>[IPAddress.Parse("93.184.216.34")]); }
    /// <summary>
    /// Case-insensitive lookup; null headers or an absent key both give null.
    /// </summary>
    private static string Header(IReadOnlyDictionary<string,string> headers,string key) =>
        headers?.FirstOrDefault(p=>p.Key.Equals(key,StringComparison.OrdinalIgnoreCase)).Value;
    /// <summary>
    /// A redirect takes precedence, so a truncated redirect response is still reported as
    /// "redirect".
    /// </summary>
    private static string Outcome(ProgrammaticArtifactReceipt receipt)
        => receipt.RedirectUrl is not null ? "redirect" : receipt.Complete ? "completed" : "truncated";

    private static void Need(bool yes,string code){if(!yes)throw new ProgrammaticPolicyException(code);}
    private string ReceiptPath(string requestId)
    {
        // One receipt per request id; hashing the id gives a fixed-length hex file name whatever
        // characters the id contains.
        var root=Path.Combine(config.StorageRoot,"http-receipts");ServerLandingTrialEnvironment.SafeAncestors(root);Directory.CreateDirectory(root);
        return Path.Combine(root,Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(requestId)))+".json");
    }
    /// <summary>
    /// Write-once store: an existing file must match the bytes exactly or "artifact_integrity" is
    /// raised. Otherwise the bytes go to a uniquely named partial file that is flushed to disk and
    /// then moved without overwrite.
    /// </summary>
    private static void Immutable(string path,byte[] bytes)
    {
        ServerLandingTrialEnvironment.SafeAncestors(path);
        if(File.Exists(path)){Need(File.ReadAllBytes(path).SequenceEqual(bytes),"artifact_integrity");return;}
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string partial=path+".partial-"+Guid.NewGuid().ToString("N");
        using(var stream=new FileStream(partial,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(bytes);stream.Flush(true);}
        // If the target appeared between the existence check and the move, the write is accepted
        // only when both files exist and hold exactly the intended bytes; the partial is then
        // deleted, and any other state rethrows.
        try{File.Move(partial,path,overwrite:false);}
        catch(IOException error) when((error.HResult&0xffff) is 80 or 183)
        {
            ServerLandingTrialEnvironment.SafeAncestors(path);
            ServerLandingTrialEnvironment.SafeAncestors(partial);
            if(!File.Exists(path)||!File.Exists(partial)||new FileInfo(path).Length!=bytes.Length||
                new FileInfo(partial).Length!=bytes.Length||!File.ReadAllBytes(path).SequenceEqual(bytes)||!File.ReadAllBytes(partial).SequenceEqual(bytes))
                throw;
            File.Delete(partial);
        }
    }
    /// <summary>
    /// One bounded request and its redirects (documents only, at most three). Each hop is reserved
    /// before it is sent, checked against the batch scope and DNS binding, stored as an immutable
    /// artifact and receipt, and settled with its observed wire bytes; a failed send leaves the
    /// reservation unknown.
    /// </summary>
    internal async Task<ProgrammaticArtifactReceipt> FetchAsync(string requestId,ProgrammaticRequest request,CancellationToken token,string? planId=null,int? allowance=null)
    {
        // The caller's URL is kept for the receipt while urlText is the validated one that
        // advances per hop; "document" requests draw from the "document" sub-budget and every
        // other kind from "e2".
        string originalUrl=request.Url;string urlText=ProgrammaticSafety.RequireUrl(request.Url);string subBudget=request.Kind=="document"?"document":"e2";
        // Depth 0 plus up to three redirect hops; a fourth redirect leaves the loop and raises
        // "source_redirect_limit".
        for(int depth=0;depth<=3;depth++)
        {
            string id=depth==0?requestId:requestId+"-redirect-"+depth;
            var current=request with{Url=urlText};
            config.BatchLease?.RequireRequest(current);
            // An explicit allowance overrides MaxDocumentBytes; a null permit means the budget
            // refused the reservation.
            var permit=budget.Reserve(id,allowance??config.MaxDocumentBytes,subBudget,planId)??throw new ProgrammaticPolicyException("budget_exhausted");
            long observed=0;ProgrammaticResponse response;
            using(var deadline=CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                deadline.CancelAfter(RemainingPartitionWall(subBudget));
                // Fixture-missing and fixture-fault exceptions propagate without touching the
                // reservation. Any other failure marks it unknown with the bytes seen so far, and
                // a cancellation caused by the partition deadline, not the caller's token, becomes
                // "partition_time_exhausted".
                try
                {
                    long started=Stopwatch.GetTimestamp();
                    // A bounded transport receives the permit allowance and decoded limit and
                    // reports bytes as they arrive into observed; with a plain transport, observed
                    // stays 0 for MarkUnknown.
                    try{response=transport is IProgrammaticBoundedTransport bounded?await bounded.SendBoundedAsync(current,permit.Allowance,config.MaxDecodedBytes,n=>observed=n,deadline.Token):await transport.SendAsync(current,deadline.Token);}
                    finally{ObserveActivity(ActivityObserver,"gateway_transport",started,Stopwatch.GetTimestamp());}
                }
                catch(Exception error) when(error is not ProgrammaticFixtureMissingException and not ProgrammaticFixtureFaultException)
                {budget.MarkUnknown(id,observed);if(deadline.IsCancellationRequested&&!token.IsCancellationRequested)throw new ProgrammaticPolicyException("partition_time_exhausted");throw;}
            }
            // Disposed at the end of each loop iteration, so the span covers the checks through
            // settlement, or ends early on an exception.
            using var processing=new ResponseActivity(this,ActivityObserver);
            var host=new Uri(urlText).Host;
            // The connected address must be one the host resolved to, from the transport's own
            // proof or, for fixtures, from the fixture resolver.
            var resolved=response.ResolutionProof.Length>0?response.ResolutionProof:resolve(host).Select(a=>a.ToString()).ToArray();
            Need(resolved.Contains(response.ConnectedAddress,StringComparer.Ordinal),"source_dns_binding");
            // Prefers the transport's wire count and falls back to the body length.
            long wire=response.ObservedResponseBytes??response.Body.LongLength;
            // Over-allowance responses charge the full allowance as unknown before failing.
            if(wire>permit.Allowance){budget.MarkUnknown(id,permit.Allowance);throw new ProgrammaticPolicyException("source_decoded_limit");}
            string text;
            // Strict UTF-8 with no BOM, over at most MaxDecodedBytes; invalid input settles the
            // reservation as "unknown" with the wire bytes.
            try{text=new UTF8Encoding(false,true).GetString(response.Body,0,Math.Min(response.Body.Length,config.MaxDecodedBytes));}
            catch(DecoderFallbackException){budget.Settle(id,wire,"unknown");throw new ProgrammaticPolicyException("source_encoding_unsupported");}
            var (clean,redacted)=ProgrammaticSafety.Sanitize(text);
            var bytes=Encoding.UTF8.GetBytes(clean);var sha=Convert.ToHexStringLower(SHA256.HashData(bytes));
            // Content-addressed: identical sanitized text maps to one path, which Immutable
            // accepts again when the bytes match.
            var artifact=Path.Combine(config.StorageRoot,"artifacts",sha+".txt");Immutable(artifact,bytes);
            var location=response.Status is 301 or 302 or 303 or 307 or 308?Header(response.Headers,"Location"):null;
            string? redirect=location is null?null:new Uri(new Uri(urlText),location).AbsoluteUri;
            // Secret headers are dropped from what the receipt stores, and the copy is keyed
            // case-insensitively.
            var headers=response.Headers?.Where(p=>!ProgrammaticSafety.SecretHeader(p.Key)).ToDictionary(p=>p.Key,p=>p.Value,StringComparer.OrdinalIgnoreCase);
            // Complete only when the transport did not report a partial body and the body fits the
            // decoded limit.
            var complete=(response.BodyComplete??true)&&response.Body.Length<=config.MaxDecodedBytes;
            var receipt=new ProgrammaticArtifactReceipt(id,originalUrl,urlText,response.Status,Header(response.Headers,"Content-Type")??response.ContentType,artifact,sha,bytes.Length,wire,Math.Min(response.Body.Length,config.MaxDecodedBytes),permit.Allowance,complete,redacted,redirect,headers){ActualBytes=wire};
            // Outcome reads RedirectUrl and Complete, so it is set after construction;
            // RecoverDocument recomputes it to verify the stored value.
            receipt=receipt with{Outcome=Outcome(receipt)};
            Immutable(ReceiptPath(id),Encoding.UTF8.GetBytes(JsonSerializer.Serialize(receipt,Json.Options)));
            budget.Settle(id,wire,Outcome(receipt),JsonSerializer.SerializeToNode(receipt,Json.Options)!.AsObject());
            // Non-document kinds stop at the first response; a redirect is recorded in the receipt
            // but not followed.
            if(redirect is null||request.Kind!="document")return receipt;
            urlText=ProgrammaticSafety.RequireUrl(redirect);
        }
        throw new ProgrammaticPolicyException("source_redirect_limit");
    }
    /// <summary>
    /// Replays the receipt chain from disk, settling each hop again. Returns null as soon as a
    /// hop's receipt file is absent, even after earlier hops have been settled.
    /// </summary>
    internal ProgrammaticArtifactReceipt RecoverDocument(string requestId,string originalUrl)
    {
        string urlText=ProgrammaticSafety.RequireUrl(originalUrl);
        for(int depth=0;depth<=3;depth++)
        {
            string id=depth==0?requestId:requestId+"-redirect-"+depth;
            var path=ReceiptPath(id);
            if(!File.Exists(path))return null;
            ServerLandingTrialEnvironment.SafeAncestors(path);
            // Receipts above 1 MiB are rejected before parsing.
            Need(new FileInfo(path).Length<=1048576,"receipt_integrity");
            int allowance;
            // A receipt counts only if this run has a reservation row for the same id under the
            // "document" sub-budget, whose allowance becomes the reference value.
            using(var db=catalog.Store.Open())using(var cmd=Store.Cmd(db,
                "SELECT allowance FROM normal_capture_requests WHERE id=$id AND batch_id=$run "+
                "AND json_extract(grant_json,'$.sub_budget')='document'",("$id",id),("$run",config.RunId)))
            {var value=cmd.ExecuteScalar();Need(value is not null,"receipt_without_reservation");allowance=Convert.ToInt32(value);}
            var receipt=JsonSerializer.Deserialize<ProgrammaticArtifactReceipt>(File.ReadAllText(path),Json.Options)
                ?? throw new ProgrammaticPolicyException("receipt_integrity");
            // The stored receipt must match the id, original URL and expected hop URL. Its bytes
            // must fit the reservation's allowance, and its stored outcome must equal the
            // recomputed one.
            Need(receipt.RequestId==id&&receipt.OriginalUrl==originalUrl&&receipt.FinalUrl==urlText&&
                receipt.Allowance==allowance&&receipt.ResponseBytes<=allowance&&receipt.ActualBytes==receipt.ResponseBytes&&
                receipt.Outcome==Outcome(receipt),"receipt_integrity");
            receipt.AsRead();
            budget.Settle(id,receipt.ResponseBytes,Outcome(receipt),JsonSerializer.SerializeToNode(receipt,Json.Options).AsObject());
            if(receipt.RedirectUrl is null)return receipt;
            urlText=ProgrammaticSafety.RequireUrl(receipt.RedirectUrl);
        }
        throw new ProgrammaticPolicyException("source_redirect_limit");
    }
}

/// <summary>
/// Queue entry for a crawl URL; Id and OriginalUrl default to empty strings, RoundId to 1, and
/// DiscoveryRule and EvidenceSpan to "seed".
/// </summary>
public sealed record ProgrammaticCandidate(string Url,string Family,string RootSeedId){
    public string Id{get;init;}="";public string OriginalUrl{get;init;}="";public string ParentSourceId{get;init;}
    public string DiscoveryRule{get;init;}="seed";public string EvidenceSpan{get;init;}="seed";
    public int AbsoluteDepth{get;init;}public int RoundId{get;init;}=1;public long EnqueueSequence{get;init;}public long NextEligibleAt{get;init;}
    public bool NavigationOnly{get;init;}public bool IsIndex{get;init;}public int AttemptGeneration{get;init;}public int Retries{get;init;}public ProgrammaticSourceInput SourceHint{get;init;}
}
