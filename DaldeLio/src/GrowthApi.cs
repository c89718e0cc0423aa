/*
 * Records growth telemetry and serves growth and observation endpoints over HTTP, plus a
 * command-line summary mode. Request handlers call Observe to record server-side read or answer
 * events, and Report accepts client-reported handoff or outcome events. Both routes go through the
 * shared service.Growth store. Context resolves a structured task and attaches per-candidate
 * observation context. Map wires these methods to routes, and TryRun is checked against the
 * command-line arguments first.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text;

namespace DaldeLio;

public static class GrowthApi
{
    /// <summary>
    /// Every value of a repeated "ref" or "ticket" query key is passed to Parse, and a missing key
    /// gives an empty array.
    /// </summary>
    public static GrowthCorrelation Correlation(HttpRequest request) => GrowthCorrelation.Parse(request.Query.TryGetValue("ref", out var r) ? r.ToArray() : [], request.Query.TryGetValue("ticket", out var t) ? t.ToArray() : []);
    /// <summary>
    /// Non-object input parses as empty; each property named ref or ticket counts, duplicates
    /// included, and non-string values become null entries.
    /// </summary>
    public static GrowthCorrelation Correlation(JsonElement input) => input.ValueKind != JsonValueKind.Object ? GrowthCorrelation.Parse([],[]) : GrowthCorrelation.Parse(input.EnumerateObject().Where(p=>p.Name=="ref").Select(p=>p.Value.ValueKind==JsonValueKind.String?p.Value.GetString():null),input.EnumerateObject().Where(p=>p.Name=="ticket").Select(p=>p.Value.ValueKind==JsonValueKind.String?p.Value.GetString():null));
    public static JsonElement WithoutCorrelation(JsonElement input)
    {
        if(input.ValueKind!=JsonValueKind.Object) return input;
        // Copies every property except ref and ticket; the inner using disposes the writer so its
        // output is flushed before the stream bytes are read.
        using var s=new MemoryStream();using(var w=new Utf8JsonWriter(s)){w.WriteStartObject();foreach(var p in input.EnumerateObject()) if(p.Name is not("ref"or"ticket")) p.WriteTo(w);w.WriteEndObject();}
        // Clone is needed because the parsed document is disposed when the method returns.
        using var d=JsonDocument.Parse(s.ToArray());return d.RootElement.Clone();
    }
    public static void Observe(PublicContributionService service,HttpRequest request,string layer,string? target=null,int? version=null,string? profile=null,DeepQuery? query=null,object? answer=null,GrowthCorrelation? correlation=null)
    {
        // Only a TaskAnswerResult answer contributes a state; any other answer, or none, leaves
        // result null.
        var c=correlation??Correlation(request);var result=answer as TaskAnswerResult;
        // Visit events are always "read"; otherwise a null or unlisted state gives "unknown", e.g.
        // state "not_covered" yields outcome zero_match and gap zero_match.
        string outcome=layer=="visit"?"read":result?.State switch{"full"=>"candidates","partial"=>"partial_unknown","conflict"=>"conflict","not_covered"=>"zero_match",_=>"unknown"};
        // Condition keys come from query.All then query.Any, deduplicated; a null query gives an
        // empty array.
        var e=new GrowthEvent(Guid.NewGuid().ToString("N"),layer,GrowthAgent.FromUserAgent(request.Headers.UserAgent),"server","public-read",DateTimeOffset.UtcNow){TargetId=target,TargetVersion=version?.ToString(System.Globalization.CultureInfo.InvariantCulture),ProfileId=profile,Ref=c.Ref,Ticket=c.Ticket,Outcome=outcome,GapKind=result?.State switch{"partial"=>"missing_evidence","conflict"=>"conflict","not_covered"=>"zero_match",_=>null},ConditionKeys=query?.All.Concat(query.Any).Select(v=>v.Key).Distinct().ToArray()??[]};
        service.Growth.TryRecord(e);
    }
    public static IResult Report(PublicContributionService service,GrowthClientReport report)
    {
        // Any layer other than handoff or outcome is rejected with 400 before anything is
        // recorded.
        if(report.Layer is not("handoff"or"outcome")) throw new ApiFault(400,"invalid_growth_report","Only optional handoff/outcome reports are accepted here.");
        // The client supplies the event id, but the agent is fixed to Unknown and the source to
        // provider_reported; TryRecord's result becomes the receipt id.
        var w=service.Growth.TryRecord(new(report.EventId,report.Layer,GrowthAgent.Unknown,"provider_reported","public-reporter",DateTimeOffset.UtcNow){TargetId=report.TargetId,TargetVersion=report.TargetVersion,ProfileId=report.ProfileId,RecipeId=report.RecipeId,RecipeRevision=report.RecipeRevision,Ref=report.Ref,Ticket=report.Ticket,RootAttemptId=report.RootAttemptId,OutcomeStage=report.OutcomeStage,Outcome=report.Outcome});
        return Results.Json(new{schema="pelnoro.growth-report-receipt.v1",id=w,state="reported_unverified",no_store=true},Json.Options);
    }

    static JsonObject CandidateContext(PublicContributionService service,TaskAnswerCandidate c)
    {
        // Not-found or conflict faults and SQLite or IO errors become a context_unknown object of
        // the same shape, so one candidate cannot fail the whole response; other exceptions
        // propagate.
        try{return service.ObservationContext(c.CardId,c.CardVersion,c.ProfileId,c.Recipe?.Contract.Anchor.RecipeId,c.Recipe?.Contract.Anchor.RecipeRevision);}
        catch(ApiFault f) when (f.Status is 404 or 409) {return new(){["state"]="context_unknown",["reason"]=f.Code,["recent_observations"]=new JsonArray(),["fact_override_allowed"]=false};}
        catch(Exception f) when (f is Microsoft.Data.Sqlite.SqliteException or IOException){return new(){["state"]="context_unknown",["reason"]="observation_storage_unavailable",["recent_observations"]=new JsonArray(),["fact_override_allowed"]=false};}
    }
    public static object Context(PublicContributionService service,DeepQuery query)
    {
        // Only a resolution that yields a TaskAnswerResult is accepted; anything else is a 400.
        if(service.ResolveDeep(query) is not TaskAnswerResult result) throw new ApiFault(400,"task_required","Dynamic context needs the same structured task and hard constraints.");
        // Candidates keep the order full, partial, conflicts, then not covered.
        var candidates=result.Full.Items.Concat(result.Partial.Items).Concat(result.Conflicts.Items).Concat(result.NotCovered.Items).ToArray();
        return new{schema="pelnoro.task-context.v1",snapshot=result.Snapshot,next_url=TaskAnswer.Url(result.Query,result.Snapshot,result.Query.Offset),candidates=candidates.Select(c=>new{card_id=c.CardId,card_version=c.CardVersion,profile_id=c.ProfileId,observations=CandidateContext(service,c)}),alternative_actions=candidates.Select(c=>new{source_card_id=c.CardId,source_profile_id=c.ProfileId,actions=c.Alternatives}),warning="Dynamic unverified observations are separate from fixed facts/body SHA. Alternatives satisfy the original task constraints; reports never alter ranking or grant execution."};
    }
    public static bool TryRun(string[] args)
    {
        // Returns false unless the first argument is the flag, so normal startup continues.
        if(args.Length==0 || args[0]!="--growth-summary") return false;
        // The flag needs exactly "--database" and a path, three arguments in total.
        if(args.Length!=3 || args[1]!="--database") throw new ArgumentException("Usage: --growth-summary --database EXISTING_DB");
        var store=GrowthTelemetryStore.ReadOnly(args[2]);GrowthTelemetryStore.WriteCli(Console.Out,store.ReadSummary(),"json");return true;
    }
    public static void Map(WebApplication app,PublicContributionService service,string origin,Func<HttpContext,int,Task<byte[]>> body)
    {
        app.MapGet("/api/v1/growth/summary",()=>Results.Json(service.Growth.ReadSummary(),Json.Options));
        app.MapGet("/growth",()=>Results.Content(GrowthTelemetryStore.RenderHtml(service.Growth.ReadSummary()),"text/html; charset=utf-8"));
        // The body delegate is called with 16384 as its size argument; a JSON null body
        // deserializes to null and is rejected.
        app.MapPost("/api/v1/growth/events",async (HttpContext c)=>{var report=JsonSerializer.Deserialize<GrowthClientReport>(await body(c,16*1024),DeepCardContract.Wire)??throw new ApiFault(400,"invalid_growth_report","Report required.");return Report(service,report);}).RequireRateLimiting("contributions");
        app.MapGet("/api/v1/resolve/context",(HttpContext c)=>{c.Response.Headers.CacheControl="no-store";return Results.Json(Context(service,DeepCardApi.Parse(c.Request,false)),Json.Options);});
        // Every query key must be one of the four listed, each with exactly one value, and version
        // must parse to at least 1, so version=2&version=3 is rejected.
        app.MapGet("/api/v1/capabilities/{id}/observations",(HttpContext c,string id)=>{if(c.Request.Query.Any(p=>p.Key is not("version"or"profile_id"or"recipe_id"or"recipe_revision")||p.Value.Count!=1)||!int.TryParse(c.Request.Query["version"],out var v)||v<1)throw new ApiFault(400,"observation_scope_invalid","Use a fixed version and optional profile/recipe.");
            // recipe_revision is optional, but when present it must be a positive integer.
            int? recipeRevision=null;if(c.Request.Query.ContainsKey("recipe_revision")){if(!int.TryParse(c.Request.Query["recipe_revision"],out var n)||n<=0)throw new ApiFault(400,"observation_scope_invalid","Invalid recipe revision.");recipeRevision=n;}
            // profile_id and recipe_id are null when absent.
            c.Response.Headers.CacheControl="no-store";return Results.Json(service.ObservationContext(id,v,c.Request.Query["profile_id"].FirstOrDefault(),c.Request.Query["recipe_id"].FirstOrDefault(),recipeRevision),Json.Options);});
    }
}
