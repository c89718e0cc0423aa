/*
 * Checks capture grants and their receipts for a single bounded page fetch, then moves receipts as
 * strict UTF-8 JSON under a size cap. Validate checks the request id, the clock sample,
 * schema-dependent source and batch scope, fixed wire settings, host identity and deadlines.
 * Bounds turns a remote timestamp into a local time window using the grant's round-trip clock
 * sample; AdmissionDelay and AdmitTime test that window against the grant's start window.
 * ValidateReceipt first re-runs Validate, then ties the receipt to the grant by hash and checks
 * its cost, clock and content. Every failed check throws a 409 ApiFault carrying its own code.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace DaldeLio;

/// <summary>
/// ValidateReceipt rejects any receipt whose CapabilityExecuted or Published is true, so these must
/// keep their false defaults.
/// </summary>
public sealed record NormalCaptureReceipt(string SchemaVersion,string GrantSha256,string RequestId,string BatchId,string ArtifactManifestSha256,string EnvironmentSha256,string Transport,DateTimeOffset StartedAtUtc,DateTimeOffset FinishedAtUtc,long ExecutionElapsedMilliseconds,bool ClockChanged,int Requests,int DecodedBytes,PublicSourceAttemptResult? Attempt,PublicSourceRead? Read,string State,string Reason,bool CapabilityExecuted=false,bool Published=false);
public static class NormalCaptureContract
{
    /// <summary>
    /// Only the Schema version uses the fixed allowlist; ConfiguredSchema and BudgetedSchema
    /// resolve sources through NormalCaptureSources, and only BudgetedSchema may carry a Budget.
    /// </summary>
    public const string Schema="pelnoro.normal-capture-grant.v3",ReceiptSchema="pelnoro.normal-capture-receipt.v3",BatchId="normal-pdfplumber-20261024-01",ConfiguredSchema="pelnoro.normal-capture-grant.v4",BudgetedSchema="pelnoro.normal-capture-grant.v5";
    /// <summary>
    /// PageBytes caps both a grant's MaximumBytes and a receipt's DecodedBytes; WireBytes caps an
    /// encoded receipt.
    /// </summary>
    public const int PageBytes=5*1024*1024,BatchRequests=10,WireBytes=32*1024*1024,OuterBytes=48*1024*1024;
    public const long BatchBytes=50L*1024*1024;
    internal static bool IsNormalSchema(string schema)=>schema is Schema or ConfiguredSchema or BudgetedSchema;
    public static string[] AllowedUrls=>["https://github.com/jsvine/pdfplumber","https://github.com/jsvine/pdfplumber/blob/stable/README.md","https://github.com/jsvine/pdfplumber/blob/stable/CHANGELOG.md","https://github.com/jsvine/pdfplumber/blob/stable/LICENSE.txt"];
    public static string AllowlistSha=>ServerLandingTrialContract.Hash(AllowedUrls);
    /// <summary>
    /// DoesNotReturnIf(false) lets the compiler treat the condition as true afterwards, so callers
    /// can dereference values right after Need(x is not null).
    /// </summary>
    internal static void Need([DoesNotReturnIf(false)] bool condition,string code){if(!condition)throw new ApiFault(409,code,"Normal capture scope is not verified; no implicit resend or refund.");}
    /// <summary>
    /// The id is "nc-" plus 1 to 45 lowercase letters, digits or hyphens: "nc-a1" passes, while
    /// "NC-a1" and "nc-" fail.
    /// </summary>
    internal static void RequestId(string id){Need(id is not null&&id.Length is >=4 and <=48&&id.StartsWith("nc-",StringComparison.Ordinal)&&id.All(c=>c is>='a'and<='z' or>='0'and<='9' or'-'),"normal_capture_request_id");}
    /// <summary>
    /// Because validation leaves no separators or dots in the id, the combined path is one
    /// directory directly under work/requests.
    /// </summary>
    internal static string RequestPath(string root,string id){RequestId(id);return Path.Combine(root,"work","requests",id);}
    /// <summary>
    /// The clock sample's round trip must be non-negative and at most three minutes.
    /// </summary>
    internal static void ValidateClock(NormalCaptureClock c){Need(c is not null&&c.LocalReceivedUtc>=c.LocalSentUtc&&c.LocalReceivedUtc-c.LocalSentUtc<=TimeSpan.FromMinutes(3)&&ServerLandingTrialContract.Sha(c.ManagementReceiptSha256),"normal_capture_clock");}
    public static void Validate(NormalCaptureGrant g)
    {
        // These run first so that g.Clock is known to be non-null before the deadline check
        // dereferences it.
        RequestId(g.RequestId);ValidateClock(g.Clock);
        Need(IsNormalSchema(g.SchemaVersion),"normal_capture_grant_schema");
        if(g.SchemaVersion==Schema)Need(AllowedUrls.Contains(g.Url,StringComparer.Ordinal)&&g.AllowlistSha256==AllowlistSha&&g.ProfileId=="pdfplumber-python-extract-tables","normal_capture_grant_scope");
        else Need(NormalCaptureSources.SourceUrl(g.Url)==g.Url&&NormalCaptureSources.Profile(g.ProfileId)&&ServerLandingTrialContract.Sha(g.AllowlistSha256)&&g.AllowlistSha256!=new string('0',64),"normal_capture_configured_source");
        // The budget snapshot is validated before its batch fields are compared. Grants without a
        // budget must match the fixed batch constants.
        if(g.SchemaVersion==BudgetedSchema){Need(g.Budget is not null,"normal_capture_budget_snapshot");g.Budget.Validate();Need(g.BatchId==g.Budget.ActiveBatchId&&g.BatchMaximumRequests==g.Budget.BatchMaximumRequests&&g.BatchMaximumBytes==g.Budget.BatchMaximumBytes,"normal_capture_budget_snapshot");}
        else Need(g.Budget is null&&g.BatchId==BatchId&&g.BatchMaximumRequests==BatchRequests&&g.BatchMaximumBytes==BatchBytes,"normal_capture_grant_scope");
        var wire=g.SourceVersion=="unresolved"&&g.RemoteRoot=="D:\\PelnoRoResearch\\PELNORO-DEEP-20261021-01\\server-landing-trial-01"&&g.MaximumBytes==PageBytes&&g.MaximumRequests==1&&!g.FollowRedirects&&g.Transport is"production_normal"or"socket_free_fixture";
        Need(wire&&ServerLandingTrialContract.Sha(g.ArtifactManifestSha256),"normal_capture_grant_scope");
        // The fixture transport accepts any non-empty SID but only the fixture machine name.
        // Production requires the fixed SID and machine.
        Need(g.Transport=="socket_free_fixture"?g.ExpectedSid is string&&g.ExpectedSid.Length>0&&g.ExpectedMachine=="FIXTURE":g.ExpectedSid=="S-1-5-21-1111111111-2222222222-3333333333-1000"&&g.ExpectedMachine=="WIN-HOST01.example","normal_capture_identity");
        // Example: the start deadline must equal IssuedAtUtc plus StartWindow exactly, and the
        // receipt deadline must add ExecutionLimit and ReceiptGrace on top of that.
        Need(g.IssuedAtUtc>=g.Clock.LocalReceivedUtc&&g.IssuedAtUtc-g.Clock.LocalReceivedUtc<=ServerLandingTrialContract.StartWindow&&g.StartDeadlineUtc==g.IssuedAtUtc+ServerLandingTrialContract.StartWindow&&g.ReceiptDeadlineUtc==g.StartDeadlineUtc+ServerLandingTrialContract.ExecutionLimit+ServerLandingTrialContract.ReceiptGrace,"normal_capture_deadlines");
    }
    /// <summary>
    /// Example: sent 10:00:00, received 10:00:02, remote 10:00:06 gives half 1s, midpoint 10:00:01
    /// and offset 5s. A remote stamp of 10:05:05 then maps to 10:05:00 ± (1s + ClockTolerance).
    /// </summary>
    internal static (DateTimeOffset Low,DateTimeOffset High) Bounds(NormalCaptureGrant g,DateTimeOffset remote){var half=(g.Clock.LocalReceivedUtc-g.Clock.LocalSentUtc)/2;var offset=g.Clock.RemoteUtc-(g.Clock.LocalSentUtc+half);var margin=half+ServerLandingTrialContract.ClockTolerance;return(remote-offset-margin,remote-offset+margin);}    
    /// <summary>
    /// If the low bound is 300 ms before IssuedAtUtc, the wait is 400 ms. The call fails if the
    /// high bound would reach the start deadline after waiting.
    /// </summary>
    internal static TimeSpan AdmissionDelay(NormalCaptureGrant g,DateTimeOffset remote){var b=Bounds(g,remote);var wait=b.Low<g.IssuedAtUtc?g.IssuedAtUtc-b.Low+TimeSpan.FromMilliseconds(100):TimeSpan.Zero;Need(b.High+wait<g.StartDeadlineUtc,"normal_capture_expired");return wait;}
    /// <summary>
    /// This is the strict form: the whole window must fall inside [IssuedAtUtc, StartDeadlineUtc).
    /// </summary>
    internal static void AdmitTime(NormalCaptureGrant g,DateTimeOffset remote){var b=Bounds(g,remote);Need(b.Low>=g.IssuedAtUtc&&b.High<g.StartDeadlineUtc,"normal_capture_expired");}
    internal static void ValidateReceipt(NormalCaptureGrant g,NormalCaptureReceipt r)
    {
        Validate(g);
        Need(r.SchemaVersion==ReceiptSchema&&r.GrantSha256==ServerLandingTrialContract.Hash(g)&&r.RequestId==g.RequestId&&r.BatchId==g.BatchId&&r.ArtifactManifestSha256==g.ArtifactManifestSha256&&ServerLandingTrialContract.Sha(r.EnvironmentSha256)&&r.Transport==g.Transport&&r.Requests is >=0 and <=1&&r.DecodedBytes is >=0 and <=PageBytes&&r.ExecutionElapsedMilliseconds is >=0 and <=165_000&&!r.CapabilityExecuted&&!r.Published&&r.State is "not_tested" or "unknown","normal_capture_receipt_binding");
        // The start time, mapped through the grant's clock sample, must fall inside the admission
        // window.
        AdmitTime(g,r.StartedAtUtc);
        var local=r.FinishedAtUtc-r.StartedAtUtc;var sameMachine=TimeSpan.FromMilliseconds(r.ExecutionElapsedMilliseconds);
        // If the clock changed, the receipt cannot contain a read and must be "unknown". Otherwise
        // wall-clock duration must match the recorded elapsed time within ClockTolerance.
        Need(r.ClockChanged?r.Read is null&&r.State=="unknown":local>=TimeSpan.Zero&&(local-sameMachine).Duration()<=ServerLandingTrialContract.ClockTolerance,"normal_capture_receipt_clock");
        if(r.Attempt is{}a){Need(r.Requests==1&&a.Url==g.Url&&a.DecodedBytes==r.DecodedBytes&&a.Outcome is"completed"or"truncated"or"failed"or"interrupted"or"redirect","normal_capture_receipt_cost");}
        else Need(r.Read is null&&r.State=="unknown"&&r.DecodedBytes==0,"normal_capture_receipt_cost");
        if(r.Read is{}read)
        {
            // A read needs an HTTP 200 attempt whose outcome matches Truncated, and an
            // unredirected URL. Its text must re-encode to the recorded byte count and hash. Even
            // a valid truncated read still yields "unknown".
            Need(r.Requests==1&&r.Attempt is{HttpStatus:200}attempt&&attempt.Outcome==(read.Truncated?"truncated":"completed")&&read.Document.StatusCode==200&&read.Document.Url==g.Url&&read.Document.FinalUrl==g.Url&&read.DecodedBytes==r.DecodedBytes&&Encoding.UTF8.GetByteCount(read.Text)==read.DecodedBytes&&ServerLandingTrialContract.BytesHash(Encoding.UTF8.GetBytes(read.Text))==read.Sha256&&!r.ClockChanged&&sameMachine<ServerLandingTrialContract.ExecutionLimit&&r.State==(read.Truncated?"unknown":"not_tested"),"normal_capture_receipt_content");
        }
        else Need(r.State=="unknown","normal_capture_receipt_unknown");
    }
}
internal static class NormalCaptureWire
{
    /// <summary>
    /// The encoder emits no BOM and throws on invalid bytes instead of substituting replacement
    /// characters.
    /// </summary>
    static readonly Encoding Utf8=new UTF8Encoding(false,true);
    /// <summary>
    /// Encode validates the receipt before serializing, so only receipts consistent with their
    /// grant are written.
    /// </summary>
    internal static byte[] Encode(NormalCaptureGrant g,NormalCaptureReceipt r){NormalCaptureContract.ValidateReceipt(g,r);var b=Utf8.GetBytes(Json.String(r));Limit(b.Length);return b;}
    internal static NormalCaptureReceipt Decode(byte[] b){Limit(b.Length);return ServerLandingTrialContract.Parse<NormalCaptureReceipt>(Utf8.GetString(b));}
    /// <summary>
    /// Each read asks for at most one byte beyond the remaining allowance. A stream exceeding
    /// WireBytes by even one byte therefore reaches Limit and throws instead of being cut silently.
    /// An empty stream returns an empty array, which Decode then rejects.
    /// </summary>
    internal static async Task<byte[]> ReadAsync(Stream input,CancellationToken token){using var ms=new MemoryStream();var buffer=new byte[8192];while(true){var n=await input.ReadAsync(buffer.AsMemory(0,Math.Min(buffer.Length,NormalCaptureContract.WireBytes-(int)ms.Length+1)),token);if(n==0)break;Limit(ms.Length+n);ms.Write(buffer,0,n);}return ms.ToArray();}
    /// <summary>
    /// Zero length fails as well as oversize.
    /// </summary>
    static void Limit(long n){NormalCaptureContract.Need(n>0 && n<=NormalCaptureContract.WireBytes,"normal_capture_wire_limit");}
}
