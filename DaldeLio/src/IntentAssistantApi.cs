/*
 * Registers HTTP endpoints for site assistance: a status read, a draft-preparation POST, and two
 * POST routes (interpret and image-check) that share one handler. Each POST sets no-store caching
 * and requires the Origin header to equal the configured origin with no Authorization header. It
 * then reads the body through the supplied read delegate under a byte cap. Draft preparation
 * validates the JSON envelope and passes the text suggestion to IntentSuggestionAdapter. The other
 * two routes parse a submission and return the receipt from IntentAssistant.RunAsync, and failures
 * surface as ApiFault status codes.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using System.Text;
using System.Text.Json;

namespace DaldeLio;
public sealed record IntentAssistSubmission(JsonElement Packet, bool ConfirmOutbound, IntentAssistImage? Image = null);
public sealed record IntentAssistReceipt(string State,string RequestId,string Origin,string InputHash,string? ImageHash,string? Provider,string? Model,DateTimeOffset ExpiresAt,
 JsonElement? Reply=null,ImageContentPreview? ImagePreview=null,IntentSuggestionDraft? Draft=null);
/// <summary>Same-origin, body-bounded site assistance endpoints. These do not use the ordinary directory/estate credential; submissions to external AI require explicit confirmation.</summary>
public static class IntentAssistantApi
{
 public static void Map(WebApplication app,IntentAssistant assistant,string origin,Func<HttpContext,int,Task<byte[]>> read,
  bool draftPreparationEnabled=true)
 {
  app.MapGet("/api/v1/intent-assistant/status",()=>Results.Json(assistant.Status(),Json.Options));
  app.MapPost("/api/v1/intent-assistant/prepare-draft",async (HttpContext c)=>{
   c.Response.Headers.CacheControl="no-store";
   if(!draftPreparationEnabled || PreviewDirectoryRead.Active || c.Request.Headers.Origin.ToString()!=origin || c.Request.Headers.ContainsKey("Authorization"))
    throw new ApiFault(403,"intent_draft_origin_required","Use this site's preparation form. Formal writes still require your own identity and authorization.");
   if(!c.Request.HasJsonContentType()) throw new ApiFault(415,"json_required","Use application/json with packet and suggestion. Your original input stays in the editor.");
   // Only JsonException from parsing is turned into a 400; ApiFault thrown by the contract checks
   // propagates unchanged.
   try{
    byte[] raw=await read(c,110000);
    using var doc=JsonDocument.Parse(raw);
    var body=doc.RootElement; IntentAssistContract.Duplicates(body);IntentAssistContract.Shape(body,["packet","suggestion"]);
    var packet=body.GetProperty("packet"); IntentAssistContract.Packet(packet,origin);
    if(body.GetProperty("suggestion").ValueKind!=JsonValueKind.String)throw new ApiFault(400,"intent_draft_suggestion_type","suggestion must be text: paste JSON, a draft or natural language.");
    string suggestion=body.GetProperty("suggestion").GetString()!;
    // The limit counts UTF-8 bytes rather than characters, so 40,000 two-byte characters make
    // 80,000 bytes and are rejected.
    if(Encoding.UTF8.GetByteCount(suggestion)>65536)throw new ApiFault(413,"intent_draft_too_large","Keep suggestion within64KiB. The original editor content has not been discarded.");
    var draft=IntentSuggestionAdapter.Prepare(suggestion,packet,origin);
    // The response states that no formal write was performed or sent.
    return Results.Json(new {schema="pelnoro.intent-draft.prepare.v1",requestId=IntentAssistContract.RequestId(packet),origin,draft,formalWritesPerformed=0,formalWriteSent=false,authenticated=false},Json.Options);
   }catch(JsonException){throw new ApiFault(400,"intent_draft_json_invalid","The outer request must be JSON with packet and a text suggestion. Repair syntax or use the website editor; nothing was executed.");}
  });
  foreach(var endpoint in new[]{"interpret","image-check"})
  {
   // C# gives each foreach iteration a fresh variable, so each lambda captures its own endpoint's
   // flag.
   bool image=endpoint=="image-check";
   app.MapPost("/api/v1/intent-assistant/"+endpoint,async (HttpContext c)=>{
     c.Response.Headers.CacheControl="no-store";
     if(PreviewDirectoryRead.Active || c.Request.Headers.Origin.ToString()!=origin || c.Request.Headers.ContainsKey("Authorization"))
      throw new ApiFault(403,"intent_assist_origin_required","Use the original site page and explicitly send this input. No credentials are required for preparation.");
     if(!assistant.Enabled)throw new ApiFault(503,"intent_assist_not_enabled","Site assistance is not enabled. Keep using manual preparation or your own AI.");
     // The server's body limit is raised to match the 1,500,000-byte read cap, but only where that
     // feature exists and is still writable.
     var overridableLimit=c.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
     if(overridableLimit!=null && !overridableLimit.IsReadOnly)overridableLimit.MaxRequestBodySize=1500000;
     var submission=IntentAssistContract.Submission(await read(c,1500000),origin);
     var receipt=await assistant.RunAsync(submission,origin,image,c.RequestAborted);return Results.Json(receipt,Json.Options);
   }).RequireRateLimiting("feedback");
  }
 }
}
