/*
 * Serves HTTP requests offline from canned responses, and defines the records that describe a
 * response and a run's dispatch and idle counts. Requests arrive through an HttpClient or as
 * direct document requests, and both reach one lookup. That lookup is keyed by method, a space and
 * the normalised URL, unless a handler delegate was supplied. An unknown key throws instead of
 * reaching the network. Interlocked counters track completed dispatches and calls in flight.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace DaldeLio;

public sealed record ProgrammaticResponse(int Status,byte[] Body,string ContentType="text/plain",IReadOnlyDictionary<string,string>? Headers=null)
{
    public string ConnectedAddress{get;init;}="93.184.216.34";
    public string[] ResolutionProof{get;init;}=Array.Empty<string>();
    public long? ObservedResponseBytes{get;init;}
    public bool BodyAlreadyDecoded{get;init;}
    public bool? BodyComplete{get;init;}
}
public sealed class ProgrammaticFixtureMissingException:InvalidOperationException
{
    public ProgrammaticFixtureMissingException():base("Offline fixture missing; real dispatch is forbidden."){}
}
public sealed class ProgrammaticFixtureTransport:HttpMessageHandler,IProgrammaticTransport
{
    /// <summary>
    /// The dispatched counter counts fixture hits and handler calls; the active counter counts
    /// calls currently inside SendAsync.
    /// </summary>
    readonly IReadOnlyDictionary<string,ProgrammaticResponse> responses;readonly Func<ProgrammaticRequest,CancellationToken,Task<ProgrammaticResponse>>? handler;int dispatched,active;
    /// <summary>
    /// ExternalDispatches is fixed at zero because this transport has no network path.
    /// </summary>
    public bool IsOffline=>true; public int FixtureDispatches=>Volatile.Read(ref dispatched); public int ExternalDispatches=>0; public int ActiveFixtureCalls=>Volatile.Read(ref active);
    /// <summary>
    /// The config is validated before anything is stored; the handler stays null, so only the map
    /// answers.
    /// </summary>
    public ProgrammaticFixtureTransport(ProgrammaticRunConfig config,IReadOnlyDictionary<string,ProgrammaticResponse> responses){config.Validate();this.responses=responses;}
    /// <summary>
    /// The empty map is never consulted, because SendAsync checks the handler first and routes
    /// every request to it.
    /// </summary>
    public ProgrammaticFixtureTransport(ProgrammaticRunConfig config,Func<ProgrammaticRequest,CancellationToken,Task<ProgrammaticResponse>> handler):this(config,new Dictionary<string,ProgrammaticResponse>(StringComparer.Ordinal)){this.handler=handler;}
    /// <summary>
    /// Canned responses of a campaign manifest, keyed by method and normalised URL; the run
    /// directory must be an isolated offline output and two responses may not share a key.
    /// </summary>
    public ProgrammaticFixtureTransport(ProgrammaticFixtureManifest manifest,string runDir,string runId)
    {
        // The run ID must be 1 to 64 characters: a lowercase letter or digit first, then lowercase
        // letters, digits or hyphens. So "run-01" passes and "Run" or "-x" fail.
        ProgrammaticRunConfig.IsolatedPath(runDir);if(!System.Text.RegularExpressions.Regex.IsMatch(runId,"^[a-z0-9][a-z0-9-]{0,63}$"))throw new ArgumentException("Bounded run ID required.");
        var map=new Dictionary<string,ProgrammaticResponse>(StringComparer.Ordinal);
        // TryAdd fails on a repeated key, such as two GET entries whose URLs normalise alike, and
        // the whole manifest is then rejected. Bodies are stored as UTF-8 bytes.
        foreach(var r in manifest.Responses)if(!map.TryAdd(r.Method+" "+ProgrammaticUrl.Normalize(r.Url),new ProgrammaticResponse(r.Status,System.Text.Encoding.UTF8.GetBytes(r.Body),r.ContentType,r.Headers)))throw new ProgrammaticPolicyException("duplicate_fixture_response");
        responses=map;
    }
    /// <summary>
    /// The same lookup behind an HttpClient: the request becomes a document request and the
    /// canned response its reply.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken token)
    {
        var body=request.Content is null?null:await request.Content.ReadAsByteArrayAsync(token);
        // The URL is normalised as the manifest keys are, so the lookup matches. Multi-valued
        // headers are joined with commas.
        var response=await SendAsync(new ProgrammaticRequest(request.Method.Method,ProgrammaticUrl.Normalize(request.RequestUri!.AbsoluteUri),body,request.Headers.ToDictionary(h=>h.Key,h=>string.Join(",",h.Value))),token);
        var message=new HttpResponseMessage((System.Net.HttpStatusCode)response.Status){Content=new ByteArrayContent(response.Body),RequestMessage=request};
        // Content-Type belongs to the content headers, so it is set there rather than on the
        // message headers.
        message.Content.Headers.TryAddWithoutValidation("Content-Type",response.ContentType);
        // Null response headers count as none.
        foreach(var header in response.Headers??new Dictionary<string,string>())message.Headers.TryAddWithoutValidation(header.Key,header.Value);
        return message;
    }
    public async Task<ProgrammaticResponse> SendAsync(ProgrammaticRequest request,CancellationToken token)
    {
        // Cancellation is checked before the active count rises, so a cancelled call leaves both
        // counters unchanged.
        token.ThrowIfCancellationRequested();Interlocked.Increment(ref active);
        try
        {
            // The dispatch is counted before the handler is awaited, so it counts even if the
            // handler throws.
            if(handler is not null){Interlocked.Increment(ref dispatched);return await handler(request,token);}
            // Direct callers must pass an already normalised URL, since no normalising happens
            // here.
            if(!responses.TryGetValue(request.Method+" "+request.Url,out var response))throw new ProgrammaticFixtureMissingException();
            // The body is copied so that a caller changing the array cannot alter the stored
            // fixture for later requests.
            Interlocked.Increment(ref dispatched);return response with {Body=response.Body.ToArray()};
        }
        finally{Interlocked.Decrement(ref active);}
    }
}

public sealed record ProgrammaticDispatchSummary(int LocalScopeBlockedJobs,int BudgetSkippedJobs,int TimeSkippedJobs,int DocumentExternalDispatchAttempts,int ProtocolExternalDispatchAttempts,int FixtureDispatches,string CountScope="job reasons: persisted run-level; external and fixture attempts: current transport instance/worker invocation, not a persisted cross-restart total");
public sealed record ProgrammaticEligibleIdleMetrics(long KnownIdleMs,long? TotalIdleMs,IReadOnlyDictionary<string,long> KnownReadyKindMs,IReadOnlyDictionary<string,int> ReadyIntervals,string[] UncoveredWindows,int ObservationFailures,int UnmeasuredInvocations=0,string Scope="Union of proved ready intervals minus observed transport, synchronous parser and writer intervals. Ready kinds overlap; do not sum them. Unobserved eligibility transitions keep the complete total unknown; permission/user wait and restart downtime are not measured as idle.");
