/*
 * Checks a synthetic list of in-memory pages parsed from JSON, then serves those pages through an
 * HttpMessageHandler inside a PublicSourceReader, so reads get canned responses instead of network
 * traffic. Each request is matched to a page by exact URL and checked against the public-address
 * rule. The handler counts requests and can hold the first response until Release is called. Task
 * completion sources let a caller wait for the first request, or for the read to finish before
 * commit, and then let each stage continue.
 */
using System.Net; using System.Security.Cryptography; using System.Text; using System.Text.Json;
namespace DaldeLio;
/// <summary>
/// RunContinuationsAsynchronously stops awaiting code from running inline on the thread that
/// signals; TrySetResult makes repeat signals no-ops.
/// </summary>
public sealed class DiscoveryEvidenceFixture{readonly DiscoveryEvidenceFixtureInput data;int calls;readonly TaskCompletionSource entered=new(TaskCreationOptions.RunContinuationsAsynchronously),released=new(TaskCreationOptions.RunContinuationsAsynchronously),readComplete=new(TaskCreationOptions.RunContinuationsAsynchronously),commitReleased=new(TaskCreationOptions.RunContinuationsAsynchronously);
DiscoveryEvidenceFixture(DiscoveryEvidenceFixtureInput data)=>this.data=data;
/// <summary>
/// The count rises only for requests that pass the URL and address checks; RealRequests is fixed at
/// zero.
/// </summary>
public int VirtualRequests=>calls;public int RealRequests=>0;
public Task WaitForRequestAsync()=>entered.Task;public void Release()=>released.TrySetResult();
public Task WaitForReadAsync()=>readComplete.Task;public void ReleaseCommit()=>commitReleased.TrySetResult();
/// <summary>
/// Signals that the read is done on every call, then waits for ReleaseCommit only when
/// HoldBeforeCommit is set; cancelling the token ends that wait with an exception.
/// </summary>
internal async Task BeforeCommitAsync(CancellationToken token){readComplete.TrySetResult();if(data.HoldBeforeCommit)await commitReleased.Task.WaitAsync(token);}
/// <summary>
/// Lower-case hex of a SHA-256 hash over the serialized input, so always 64 characters.
/// </summary>
internal string Digest=>Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Json.String(data))));
/// <summary>
/// Accepts 1 to 5 pages, each with text of at most 524288 UTF-8 bytes, 1 to 8 parseable IP
/// addresses, a status from 100 to 599, one of three content types and a distinct URL; URLs are
/// compared by ordinal string equality.
/// </summary>
public static DiscoveryEvidenceFixture Parse(JsonElement input){var d=UnknownDiscoveryContract.Parse<DiscoveryEvidenceFixtureInput>(input);if(d.SchemaVersion!="pelnoro.discovery-evidence-fixture.v1"||!d.Synthetic||d.Pages==null||d.Pages.Length<1||d.Pages.Length>5||d.Pages.Any(p=>p is null||p.Text==null||Encoding.UTF8.GetByteCount(p.Text)>524288||p.Addresses==null||p.Addresses.Length<1||p.Addresses.Length>8||p.Addresses.Any(a=>!IPAddress.TryParse(a,out _))||p.Status<100||p.Status>599||p.ContentType is not ("application/json" or "text/plain" or "text/html")||p.Url==null)||d.Pages.Select(p=>p.Url).Distinct().Count()!=d.Pages.Length)throw new ApiFault(400,"discovery_fake_invalid","Only explicitly synthetic bounded in-memory pages are accepted; no production transport.");foreach(var p in d.Pages){PublicContributionValidation.PublicUrl(p.Url);if(p.RedirectUrl!=null)PublicContributionValidation.PublicUrl(p.RedirectUrl);}return new(d);}
/// <summary>
/// The factory ignores its argument and returns a new Handler each time.
/// </summary>
internal PublicSourceReader Reader(Action beforeSend)=>new(_=>new Handler(this,beforeSend));
/// <summary>
/// The check callback runs before the URL lookup and again after any hold, right before the
/// response is built. Interlocked numbering gives exactly one request n equal to 1, so only that
/// request can wait for Release.
/// </summary>
sealed class Handler(DiscoveryEvidenceFixture fixture,Action check):HttpMessageHandler{protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken token){token.ThrowIfCancellationRequested();check();var page=fixture.data.Pages.SingleOrDefault(p=>p.Url==request.RequestUri!.AbsoluteUri)??throw new ApiFault(409,"discovery_fake_scope","No response exists for this exact planned fake URL; no fallback transport.");if(page.Addresses.Any(a=>!PublicSourceReader.IsPublicAddress(IPAddress.Parse(a))))throw new ApiFault(400,"source_private_address","Fixture address fails the original public-IP rule; no DNS/socket sent.");var n=Interlocked.Increment(ref fixture.calls);fixture.entered.TrySetResult();if(n==1&&fixture.data.HoldFirstResponse)await fixture.released.Task.WaitAsync(token);token.ThrowIfCancellationRequested();check();var response=new HttpResponseMessage((HttpStatusCode)page.Status){Content=new StringContent(page.Text,Encoding.UTF8,page.ContentType)};if(page.RedirectUrl!=null)response.Headers.Location=new Uri(page.RedirectUrl);return response;}}
}
