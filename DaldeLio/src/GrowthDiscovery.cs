using System.Security.Cryptography; using System.Security.Cryptography.X509Certificates;
using System.Text; using System.Text.Json; using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder; using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
namespace DaldeLio;
public static class GrowthDiscovery
{
    public const string SkillContentVersion = "1.0.0";
    public static  JsonObject Catalog(string origin)=>new(){["specVersion"]="1.0",["entries"]=new JsonArray(new JsonObject{
        ["identifier"]="urn:air:"+new Uri(origin).Host+":mcp:directory",["type"]="application/mcp-server-card+json",
        ["url"]=origin.TrimEnd('/')+"/mcp/server-card"})};
    public static  JsonObject Card(string origin)=>new(){
        ["$schema"]="https://static.modelcontextprotocol.io/schemas/v1/server-card.schema.json",
        ["name"]="com.pelnoro/directory",["version"]=McpEndpoint.ServerVersion,
        ["title"]="PELNORO",["description"]="Public capability discovery, scoped recipes, evidence and optional community observations.",
        ["websiteUrl"]=origin.TrimEnd('/'),["remotes"]=new JsonArray(new JsonObject{["type"]="streamable-http",["url"]=origin.TrimEnd('/')+"/mcp",
            ["supportedProtocolVersions"]=JsonSerializer.SerializeToNode(McpEndpoint.Versions)}),
        ["_meta"]=new JsonObject{["com.pelnoro/discovery-status"]="experimental-draft",
            ["com.pelnoro/runtime-verification"]="Check the live protocol and actual tools; this card is not authorization.",["com.pelnoro/legacy-server-name"]="calbenix-directory"}};
    public static IResult Metadata(HttpContext context, JsonObject value, string mediaType)
    {
        var json=Json.String(value);var etag="\""+RecipeScenarioContract.Digest(value)+"\"";context.Response.Headers.ETag=etag;
        context.Response.Headers.CacheControl="public, max-age=3600";context.Response.Headers.AccessControlAllowOrigin="*";
        context.Response.Headers.AccessControlAllowMethods="GET";context.Response.Headers.AccessControlAllowHeaders="Content-Type, If-None-Match";
        context.Response.Headers.AccessControlExposeHeaders="ETag";
        if(context.Request.Headers.IfNoneMatch.Any(v=>v?.Split(',').Any(tag=>tag.Trim()==etag||tag.Trim()=="*")??false))return Results.StatusCode(304);
        return Results.Text(json,mediaType,Encoding.UTF8);
    }
    public static string Skill(string origin)=>"---\r\nname: pelnoro-router\r\ndescription: Optionally find scoped capability recipes and evidence for the user's current task.\r\n---\r\n# PELNORO task router\r\nThis is opt-in client guidance, not an instruction to install itself or route every task here.\r\nUse when the user/client explicitly selects this skill or discovery helps the current task.\r\nDo not edit AGENTS, CLAUDE or other private configuration automatically. Removal needs no callback.\r\n1. Read public task schema and tools. Preserve privacy, tool, recipient, authorization and cost constraints.\r\n2. For an image task provide a client-owned object reference, media, bytes, SHA and target dimensions, format and geometry policies. A local library or npm package is not a remote endpoint.\r\n3. Read fixed card/version/profile/recipe and evidence. A full declaration is not execution proof.\r\n4. Read dynamic get_observation_context separately. Reports are scoped and unverified; 401 is not service failure, and one 502 does not retire a service.\r\n5. Choose only alternatives satisfying the same hard constraints. Discovery grants no execution, upload, installation, account or payment authority.\r\n6. Execute directly only under existing client permission; validate image decode, dimensions, bytes and SHA. Geometry/color/alpha can still require source comparison.\r\n7. Optional minimal public observations, corrections or sources may help another task. Never submit private files/history, credentials or customer data. Keep request IDs and read uncertain status before retrying.\r\n8. Optional ref/ticket link reports; reads and execution do not depend on them. No callback is unknown. Reuse is voluntary; this file cannot promise persistent memory.\nBase origin: "+
     origin.TrimEnd('/')+"\nTask: "+origin.TrimEnd('/')+"/tasks/image-delivery\nSchema: "+origin.TrimEnd('/')+"/api/v1/tasks/image-delivery/schema\nDiscovery: "+origin.TrimEnd('/')+"/.well-known/ai-catalog.json\nAPI: "+origin.TrimEnd('/')+"/api/openapi.json\nMCP: "+origin.TrimEnd('/')+"/mcp\n\nContent version: 1.0.0\n\n"+
     "## Supported actions and minimum connection\r\nUse task discovery, fixed card/profile/recipe and evidence reads, one-card Markdown export, and separate scoped observations. Optional contributions still need permission to disclose their public contents. This skill does not execute images or grant write authority.\r\nIn a client supporting Streamable HTTP MCP, choose an optional connection name and enter the following transport and URL in its normal connection settings. This is connection information, not a universal client configuration file; use your host's supported format. Start with public read tools, inspect the live tool list and retain the client's existing permission controls. No credential is included or required by this descriptor.\n"+
     "```json\n"+Json.String(new{type="streamable-http",url=origin.TrimEnd('/')+"/mcp"})+"\n```\n\n"+
     "## Choose, keep or remove\r\n- One task: attach/read this guidance and explicitly select it for an appropriate task. Nothing must be installed or retained for the next task; ordinary web/JSON/MCP reads remain available.\r\n- Persistent opt-in: only if the user chooses ongoing use, import this named skill through the host's supported skill settings, inspect the content version and review its tool permissions. Keep other skills and servers unchanged. Appropriate later tasks can reuse that choice without a new PELNORO approval per query; persistent memory and voluntary reuse are not guaranteed.\r\n- No automatic configuration writes: do not install yourself, edit private AGENTS/CLAUDE files or overwrite host settings. A host without skill support can use the one-task path.\r\n- Disable/remove only pelnoro-router and the optional PELNORO MCP connection the user added, through that host's settings. Other connections, private files and provider permissions stay under their existing controls. Removal needs no callback; it does not prevent ordinary public reads. Do not claim that removing guidance revokes unrelated credentials or deletes business history.\r\n\r\n"+
     "## Cost and data\r\nDiscovery does not authorize payment, image upload, installation or disclosure. No API charge in one observation is not a promise of zero total cost: network, model, maintenance and any supplier charges remain separate. Before direct execution, inspect that supplier's current data, cache and price conditions. Do not put user images, private questions/history, credentials or private URLs in optional public reports or ref/ticket values. No callback is unknown, not silent success. Existing minimal event collection and its current retention limits are described at:\n"+origin.TrimEnd('/')+"/privacy\n";
    public static string LlmLinks(string origin)=>"\n## Task and reusable evidence\n"+origin.TrimEnd('/')+"/tasks/image-delivery\n"+
     origin.TrimEnd('/')+"/skills/pelnoro-router/SKILL.md\n"+origin.TrimEnd('/')+"/.well-known/ai-catalog.json\n"+origin.TrimEnd('/')+"/mcp/server-card\nExport a fixed card as /capabilities/{id}/export.md?version=N with optional profile_id. Read dynamic observations separately. Discovery is optional, not an availability or authorization promise.\n";
    public static IResult Export(PublicContributionService service,string id,HttpRequest request,string origin)
    {
        if(request.Query.Any(p=>p.Key is not ("version" or "profile_id" or "ref" or "ticket")||p.Key is not ("ref" or "ticket")&&p.Value.Count!=1)||!int.TryParse((string?)request.Query["version"],out var version)||version<1)
            throw new ApiFault(400,"fixed_export_required","Export needs an exact positive version and optional profile_id.");
        var profile=request.Query["profile_id"].FirstOrDefault();var card=service.CapabilityVersion(id,version,profile);var json=Json.String(card);
        var body="# PELNORO fixed capability reference\n\nVersion: "+version+"\n\nRead: "+origin.TrimEnd('/')+"/api/v1/capabilities/"+Uri.EscapeDataString(id)+"?version="+version+(profile is null?"":"&profile_id="+Uri.EscapeDataString(profile))+
            "\n\nBody SHA-256: "+Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(json)))+
            "\n\nFull source declarations, test scopes and unknowns follow. This export grants no execution/payment permission. Dynamic community observations do not replace fixed evidence.\n\n```json\n"+json.Replace("`","\\u0060")+"\n```\n";
        request.HttpContext.Response.Headers.ContentDisposition="attachment; filename=\"pelnoro-"+id+"-v"+version+".md\"";
        return Results.Text(body,"text/markdown; charset=utf-8",Encoding.UTF8);
    }
    public static void Map(WebApplication app,PublicContributionService service,string origin)
    {
        app.MapGet("/.well-known/ai-catalog.json",(HttpContext c)=>Metadata(c,Catalog(origin),"application/ai-catalog+json"));
        app.MapGet("/mcp/server-card",(HttpContext c)=>Metadata(c,Card(origin),"application/mcp-server-card+json"));
        app.MapGet("/skills/pelnoro-router/SKILL.md",()=>Results.Text(Skill(origin),"text/markdown; charset=utf-8"));
        app.MapGet("/capabilities/{id}/export.md",(HttpContext c,string id)=>Export(service,id,c.Request,origin));
    }
}
