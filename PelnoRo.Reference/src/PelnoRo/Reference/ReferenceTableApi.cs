/*
 * Runs table transform and count jobs behind two HTTP paths, where POST runs a job and GET reports
 * what is stored about it. Each path gets a POST that validates a JSON work request, runs the
 * table job off the request thread and persists three records per attempt: started, then response,
 * then completed. GET reads those records back by attempt and rejects any that disagree with the
 * caller's headers or with each other. The state shared between the two handlers is a per-process
 * run id, an in-memory set of active attempts and a pool of two execution slots.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using CalbeNix.Fixture;
using CalbeNix.Node;
namespace PelnoRo.Reference;
public static class ReferenceTableApi
{
    /// <summary>
    /// Serves three roles: the capacity figure passed to admission, the ceiling on a serialized
    /// response envelope, and the read limit for a stored response file.
    /// </summary>
    public const int MaximumResponseBytes=2812588;
    /// <summary>
    /// Used both to persist and to parse every record, so stored names are snake_case and any
    /// unknown member fails deserialization.
    /// </summary>
    static readonly JsonSerializerOptions wire = new()
    {
        PropertyNamingPolicy=JsonNamingPolicy.SnakeCaseLower,
        UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow,
        MaxDepth=12
    };
    /// <summary>
    /// readPinned takes a record name and a byte limit and returns null when the record is absent,
    /// which GET turns into 404 or "unknown"; writeNew persists a new record under a name.
    /// </summary>
    public static void Map(WebApplication app,string root,ReferenceCapacityLimits capacityPolicy,Func<HttpContext,bool> authorized,Func<string,int,byte[]?> readPinned,Action<string,byte[]> writeNew)
    {
        // Identifies this process's run; GET reports "stopped" for a started record stamped with
        // any other run id.
        var runId=Guid.NewGuid().ToString("N");
        var active=new ConcurrentDictionary<string,byte>(StringComparer.Ordinal);
        // Two permits, so at most two POSTs do work at once across both paths.
        var slots=new SemaphoreSlim(2,2);app.Lifetime.ApplicationStopped.Register(slots.Dispose);
        // Registers POST and GET on one path; count selects the aggregate job and stamps its
        // service id, while transform leaves the id null so it is omitted from stored records.
        void Map(string path,bool count){
        var serviceId=count?"fixture.table.count.v1":null;
        app.MapPost(path,async (HttpContext c)=>{
        // Exactly one bounded request-scoped producer: guard first,
        // enforce body/unknown/depth/identity/capacity, and honor
        // cancellation. Content body and identity are inert data.
        if(c.Request.ContentType?.Split(';')[0]!="application/json")
            return Results.StatusCode(415);
        if(!authorized(c))
            return Results.StatusCode(401);
        using var buffer=new MemoryStream();
        await c.Request.Body.CopyToAsync(buffer,c.RequestAborted);
        // An empty body is treated like an oversized one and answered with 413.
        if(buffer.Length<1||buffer.Length>1500000)
            return Results.StatusCode(413);
        var requestBytes=buffer.ToArray();
        var request=ReadRecord<WorkRequest>(requestBytes);
        // Identifiers must pass Id, the fence must lie in 1..9,000,000,000,000, and the digest
        // must be 64 lowercase hex characters.
        if(!Id(request.TaskId)||!Id(request.AttemptId)||
        request.FencingToken<1||request.FencingToken>9_000_000_000_000||
        !Digest(request.InputDigest)||request.InputContentBase64==null||
        request.Parameters==null)
        return Results.StatusCode(422);
        // The decoded input's lowercase SHA-256 hex must equal the declared digest, and Digest
        // already forced that digest to lowercase, so the comparison is exact.
        var input=Convert.FromBase64String(request.InputContentBase64);
        if(input.Length>FixtureTable.MaximumInputBytes||Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(input)).ToLowerInvariant()!=
        request.InputDigest)return Results.StatusCode(422);
        // A zero timeout means a busy server answers 429 at once instead of queuing; the try block
        // starts after this point, so finally releases only a slot that was actually taken.
        if(!await slots.WaitAsync(0,c.RequestAborted))
            return Results.StatusCode(429);
        var name=AttemptName(request.AttemptId);
        var registered=false;
        try{
        var started=DateTimeOffset.UtcNow;
        // The digest covers the exact request bytes, and GET must present the same value in
        // PelnoRo-Request-Digest.
        var requestDigest=Hash(requestBytes);
        // The started record is written inside admission and before the attempt joins the active
        // set, so GET can find a started record while the job is still running.
        ReferenceCapacity.Admit(root,capacityPolicy,MaximumResponseBytes,
        ()=>writeNew(name+".started",JsonSerializer.SerializeToUtf8Bytes(
        new StartedAttempt(request.TaskId,request.AttemptId,request.FencingToken,
        request.InputDigest,started,runId,requestDigest,serviceId),wire)));
        // A second POST for an attempt already running throws here; registered stays false, so
        // finally leaves the first request's entry in place.
        registered=active.TryAdd(name,0);
        if(!registered)throw new IOException("reference_attempt_already_active");
        // The stopping token only keeps the job from starting once shutdown has begun; it does not
        // interrupt a job already running.
        var (csv,inputRecords,outputRecords)=await Task.Run(()=>
        {
        var parameters=new TransformParameters(
        request.Parameters.Columns,
        request.Parameters.FormulaPolicy);
        var table=count
        ?AggregateServiceDefinition.ValidateInput(input,parameters)
        :FixtureTable.ValidateInput(input,request.Parameters);
        var csv=count
        ?AggregateServiceDefinition.Count(input,parameters)
        :FixtureTable.WriteCsv(table);
        // Transform emits one output record per input row, while count re-parses its CSV and takes
        // the parsed row count less one.
        var outputRecords=count
        ?FixtureTable.ParseCsvArtifact(csv).Count-1:table.Rows.Count;
        return (csv,table.Rows.Count,outputRecords);
        },app.Lifetime.ApplicationStopping);
        var response=JsonSerializer.SerializeToUtf8Bytes(
        new StoredResponse(new StoredCompletion(request.TaskId,request.AttemptId,
        request.FencingToken,"completed","output.csv",null,
        new StoredMeter(inputRecords,outputRecords)),
        Convert.ToBase64String(csv)),wire);
        // Throwing here means neither a response nor a completed record is written for an
        // oversized result.
        if(response.Length>MaximumResponseBytes)
        throw new IOException("reference_response_limit");
        // Each file is permanently bounded; the broker never retains or may
        // retrieve a referent larger than one response envelope after this.
        ReferenceCapacity.Complete(()=>
        {
        // The completed record stores the response's hash and length, which GET checks byte for
        // byte against this file.
        writeNew(name+".response",response);
        writeNew(name+".completed",JsonSerializer.SerializeToUtf8Bytes(
        new CompletedAttempt(request.TaskId,request.AttemptId,request.FencingToken,
        runId,requestDigest,request.InputDigest,
        Hash(csv),Hash(response),response.Length,started,DateTimeOffset.UtcNow,
        serviceId),wire));
        });
        // Returns the same bytes that were stored, so a later GET serves an identical envelope.
        return Results.Bytes(response,"application/json; charset=utf-8");
        }finally{if(registered)active.TryRemove(name,out _);slots.Release();}
        });
        app.MapGet(path,(HttpContext c)=>{
        // Only operator-supplied opaque identity enters the query. Terminal
        // state answers only after durable output and mandatory strict
        // conversation-record verification; no transform input is invoked.
        if(!authorized(c))return Results.StatusCode(401);
        // Any declared length, chunked encoding or body capability is enough to reject the
        // request.
        if((c.Request.ContentLength??0)!=0||
        c.Request.Headers.ContainsKey("Transfer-Encoding")||
        c.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpRequestBodyDetectionFeature>()?.CanHaveBody==true)
        // Never read a request body; reject it before any
        // request-controlled copying or parsing can allocate memory.
        return Results.StatusCode(422);
        // Each header must appear once and be non-empty; the fence is parsed without sign or
        // whitespace and must round-trip, so "007" parses to 7 but fails because "7" differs.
        if(!Single(c,"PelnoRo-Task",out var task)||!Id(task)||
        !Single(c,"PelnoRo-Attempt",out var attempt)||!Id(attempt)||
        !Single(c,"PelnoRo-Fence",out var fenceText)||
        !long.TryParse(fenceText,System.Globalization.NumberStyles.None,
        System.Globalization.CultureInfo.InvariantCulture,out var fence)||
        fence<1||fence>9_000_000_000_000||
        fenceText!=fence.ToString(System.Globalization.CultureInfo.InvariantCulture)||
        !Single(c,"PelnoRo-Request-Digest",out var requestDigest)||
        !Digest(requestDigest))
        return Results.StatusCode(422);
        var name=AttemptName(attempt);
        // A started record is small, so reads are capped at 8192 bytes.
        var pinnedStarted=readPinned(name+".started",8192);
        if(pinnedStarted==null)return Results.StatusCode(404);
        var started=ReadRecord<StartedAttempt>(pinnedStarted);
        var expectedService=count?"fixture.table.count.v1":"fixture.table.csv.v1";
        // Started records without a service id count as transform records.
        if((started.ServiceId??"fixture.table.csv.v1")!=expectedService)
        return Results.StatusCode(409);
        if(started.TaskId!=task||started.AttemptId!=attempt||
        started.FencingToken!=fence)return Results.StatusCode(409);
        // Records lacking a run id or request digest cannot be matched, so GET answers "unknown"
        // instead of an error.
        if(started.RunId==null||started.RequestDigest==null)return Answer("unknown");
        if(!Nonce(started.RunId)||!Digest(started.RequestDigest)||
        !Digest(started.InputSha256)||started.StartedAt==default)
        throw new JsonException();
        if(started.RequestDigest!=requestDigest)return Results.StatusCode(409);
        var pinnedCompleted=readPinned(name+".completed",8192);
        // With no completed record, a started record from another run is "stopped", an attempt
        // still in the active set is "running", and anything else, such as a job that failed in
        // this run, is "unknown".
        if(pinnedCompleted==null)
        return started.RunId!=runId?Answer("stopped"):Answer(active.ContainsKey(name)?"running":"unknown");
        var completed=ReadRecord<CompletedAttempt>(pinnedCompleted);
        if(completed.TaskId!=task||completed.AttemptId!=attempt)
        return Results.StatusCode(409);
        if(completed.RunId==null||completed.RequestDigest==null)return Answer("unknown");
        // Every field shared between the started and completed records must agree, and completion
        // cannot precede the start.
        if(completed.FencingToken!=fence||completed.RunId!=started.RunId||
        completed.RequestDigest!=requestDigest||completed.ServiceId!=started.ServiceId||
        completed.InputSha256!=started.InputSha256||
        completed.StartedAt!=started.StartedAt||
        completed.CompletedAt<completed.StartedAt||
        !Digest(completed.OutputSha256)||!Digest(completed.ResponseSha256))
        return Results.StatusCode(409);
        var pinnedResponse=readPinned(name+".response",MaximumResponseBytes);
        // Never await the filesystem or recompute an unbounded response inline.
        if(pinnedResponse==null)return Answer("unknown");
        if(completed.ResponseBytes!=pinnedResponse.Length||
        Hash(pinnedResponse)!=completed.ResponseSha256)
        return Results.StatusCode(409);
        var response=ReadRecord<StoredResponse>(pinnedResponse);
        var conversation=response.Completion;
        // The meter must describe a plausible job: count yields 1 to InputRecords outputs, and
        // transform yields exactly as many outputs as inputs.
        if(conversation is null||conversation.TaskId!=task||conversation.AttemptId!=attempt||
        conversation.FencingToken!=fence||conversation.ExecutionStatus!="completed"||
        conversation.ArtifactName!="output.csv"||conversation.SafeErrorCode!=null||
        conversation.Meter is null||conversation.Meter.InputRecords<1||
        conversation.Meter.InputRecords>FixtureTable.MaximumRows||
        (count
        ?conversation.Meter.OutputRecords<1||
        conversation.Meter.OutputRecords>conversation.Meter.InputRecords
        :conversation.Meter.OutputRecords!=conversation.Meter.InputRecords)||
        response.ContentBase64==null)
        return Results.StatusCode(409);
        var csv=Convert.FromBase64String(response.ContentBase64);
        // Re-encoding must reproduce the stored text, which rejects any non-canonical Base64
        // before the hash comparison.
        if(csv.Length<1||csv.Length>FixtureTable.MaximumOutputBytes||
        Convert.ToBase64String(csv)!=response.ContentBase64||Hash(csv)!=completed.OutputSha256)
        return Results.StatusCode(409);
        if(count&&(FixtureTable.ParseCsvArtifact(csv).Count-1!=conversation.Meter.OutputRecords))
        return Results.StatusCode(409);
        using var document=JsonDocument.Parse(pinnedResponse,new(){MaxDepth=12});
        // Clone detaches the payload from the document that is disposed when this handler returns.
        return Answer("completed",document.RootElement.Clone());
        IResult Answer(string state,JsonElement? payload=null)=>Results.Json(new
        {
            task_id=task,attempt_id=attempt,fencing_token=fence,
            request_digest=requestDigest,state,conversation_payload=payload
        },wire);
        });
        }
        Map("/fixture/v1/transform",false);Map("/fixture/v1/count",true);
    }
    /// <summary>
    /// Multiple header values, or a single empty value, both fail.
    /// </summary>
    static bool Single(HttpContext context,string header,out string value)
    {var values=context.Request.Headers[header];
        value=values.Count==1?values[0]??"":"";
        return values.Count==1&&value.Length>0;
    }
    /// <summary>
    /// Allows 1 to 200 characters: ASCII letters, digits, '-', '.' and '_'.
    /// </summary>
    static bool Id(string value)=>value is{Length:>=1 and<=200}&&
    value.All(x=>char.IsAsciiLetterOrDigit(x)||x is '-' or '.' or '_');
        static bool Digest(string value)=>value is{Length:64}&&value.All(c=>char.IsAsciiHexDigitLower(c));
        /// <summary>
        /// Matches the format of runId, a Guid in "N" format, which is 32 lowercase hex characters.
        /// </summary>
        static bool Nonce(string value)=>value.Length==32&&value.All(c=>char.IsAsciiHexDigitLower(c));
    static string Hash(byte[] bytes)=>Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
    /// <summary>
    /// Hashing the attempt id gives every record name a fixed 64-character hex stem, whatever
    /// characters the id contains.
    /// </summary>
    static string AttemptName(string attempt)=>Hash(System.Text.Encoding.UTF8.GetBytes(attempt));
    /// <summary>
    /// Parses to depth 12, requires an object root and rejects duplicate names at any depth, then
    /// deserializes strictly with the shared wire options.
    /// </summary>
    static T ReadRecord<T>(byte[] bytes) where T:class
    {
        using var document=JsonDocument.Parse(bytes,new(){MaxDepth=12});
        // Reject repeated names before either serializer chooses a
        // surviving assignment.
        if(document.RootElement.ValueKind!=JsonValueKind.Object)
            throw new JsonException();
        NoDuplicates(document.RootElement);
        return JsonSerializer.Deserialize<T>(bytes,wire)??
        throw new JsonException();
    }
    /// <summary>
    /// Walks objects and arrays recursively and throws on the first name repeated within a single
    /// object.
    /// </summary>
    static void NoDuplicates(JsonElement value)
    {
        if(value.ValueKind==JsonValueKind.Object)
        {
            var names=new HashSet<string>(StringComparer.Ordinal);
            foreach(var property in value.EnumerateObject())
            {
                if(!names.Add(property.Name))throw new JsonException();
                NoDuplicates(property.Value);
            }
        }
        else if(value.ValueKind==JsonValueKind.Array)
        {
            foreach(var element in value.EnumerateArray())NoDuplicates(element);
        }
    }
    internal sealed record WorkRequest(string TaskId,string AttemptId,
        long FencingToken,string InputDigest,string InputContentBase64,
        TableParameters Parameters);
    /// <summary>
    /// RunId and RequestDigest default to null so that records lacking them still load, and GET
    /// answers those as "unknown".
    /// </summary>
    internal sealed record StartedAttempt(string TaskId,string AttemptId,
        long FencingToken,string InputSha256,DateTimeOffset StartedAt,
        string? RunId=null,string? RequestDigest=null,
        [property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
        string? ServiceId=null);
    internal sealed record CompletedAttempt(string TaskId,string AttemptId,
        long FencingToken,string RunId,string RequestDigest,string InputSha256,
        string OutputSha256,string ResponseSha256,int ResponseBytes,
        DateTimeOffset StartedAt,DateTimeOffset CompletedAt,
        [property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
        string? ServiceId=null);
    internal sealed record StoredResponse(StoredCompletion Completion,
        string ContentBase64);
    internal sealed record StoredCompletion(string TaskId,string AttemptId,
        long FencingToken,string ExecutionStatus,string ArtifactName,
        string? SafeErrorCode,StoredMeter Meter);
    internal sealed record StoredMeter(int InputRecords,int OutputRecords);
}
