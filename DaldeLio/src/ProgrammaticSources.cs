/*
 * Turns fetched public listings into source records and link candidates: MCP registry server
 * pages, npm search results, robots.txt files and XML sitemaps. The registry and npm parsers read
 * the JSON body of a PublicSourceRead, build one ProgrammaticSourceInput per usable row, and
 * return a ProgrammaticSourcePage holding records, outbound links, the next page URL and warnings.
 * Registry pagination is tracked through a cursor-free scope taken from the request URL and
 * checked against the final URL. The FromReceipt variants add owner verification only when the
 * fetch receipt shows a complete 200 response from the official registry origin. RetryDelay and
 * IndexLinks are standalone helpers.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;
namespace DaldeLio;

public static class ProgrammaticSources
{
    /// <summary>
    /// Yields the string only when the node is a JSON string value; numbers, objects, arrays and
    /// missing nodes all give null, so callers can treat null as "absent or wrong type".
    /// </summary>
    static string? Text(JsonNode? n)=>n is JsonValue v&&v.TryGetValue<string>(out var s)?s:null;
    /// <summary>
    /// Hashes only scheme and authority, so every path on one origin gives the same 16 lowercase
    /// hex characters (the first 64 bits of the SHA-256).
    /// </summary>
    static string OriginKey(string url)=>Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(new Uri(url).GetLeftPart(UriPartial.Authority)))).Substring(0,16);
    public static string RegistryIdentityKey(string name)=>"official-registry-v0.1:"+name;
    /// <summary>
    /// Drops every existing pair whose unescaped key matches, then appends the new pair at the end,
    /// so "?a=1&amp;cursor=x" with cursor "y" becomes "?a=1&amp;cursor=y" and a repeated key is
    /// never duplicated.
    /// </summary>
    static string Query(string url,string key,string value)
    {var b=new UriBuilder(url);var pairs=b.Query.TrimStart('?').Split('&',StringSplitOptions.RemoveEmptyEntries).Where(p=>Uri.UnescapeDataString(p.Split('=',2)[0])!=key);b.Query=string.Join('&',pairs.Append(key+"="+Uri.EscapeDataString(value)));return b.Uri.AbsoluteUri;}
    /// <summary>
    /// The leading slash in the relative path replaces any path on origin, so only scheme and
    /// authority of origin survive; since is converted to UTC and written with a literal Z.
    /// </summary>
    public static string RegistryUrl(string origin,string? cursor=null,DateTimeOffset? since=null)
    {var url=new Uri(new Uri(origin),"/v0.1/servers?limit=100&version=latest").AbsoluteUri;if(cursor!=null)url=Query(url,"cursor",cursor);if(since!=null)url=Query(url,"updated_since",since.Value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",CultureInfo.InvariantCulture));return url;}
    /// <summary>
    /// Accepts only 1 to 128 characters in strict date-time form with optional fractional seconds
    /// and a Z or ±hh:mm offset before parsing, so loose formats such as "2024-1-2" fail even
    /// though DateTimeOffset.TryParse would take them.
    /// </summary>
    internal static bool RegistryTime(string? text,out DateTimeOffset value){value=default;return text is{Length:>0 and <=128}&&System.Text.RegularExpressions.Regex.IsMatch(text,"\\A[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}(?:\\.[0-9]+)?(?:Z|[+-][0-9]{2}:[0-9]{2})\\z",System.Text.RegularExpressions.RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(100))&&DateTimeOffset.TryParse(text,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out value);}
    /// <summary>
    /// Splits the query into the cursor, which is pulled out, and every other pair, which is kept
    /// raw; a repeated cursor, a cursor over 4096 characters, a repeated updated_since or an
    /// invalid updated_since clears ok, and an empty cursor counts as no cursor.
    /// </summary>
    internal static ProgrammaticRegistryPage RegistryRequest(string url)
    {var normalized=new Uri(ProgrammaticSafety.RequireUrl(url));var parameters=new List<string>();string? cursor=null,since=null;bool ok=true,seenCursor=false,seenSince=false;foreach(var pair in normalized.Query.TrimStart('?').Split('&',StringSplitOptions.RemoveEmptyEntries)){var pieces=pair.Split('=',2);var key=Uri.UnescapeDataString(pieces[0]);var val=pieces.Length==2?Uri.UnescapeDataString(pieces[1]):"";if(key=="cursor"){ok&=!seenCursor&&val.Length<=4096;seenCursor=true;cursor=val.Length==0?null:val;continue;}parameters.Add(pair);if(key=="updated_since"){ok&=!seenSince&&RegistryTime(val,out _);seenSince=true;since=val;}}
    // The scope is the URL without cursor or fragment and with remaining pairs sorted ordinally,
    // so consecutive pages of one listing, and the same query written in another order, share one
    // scope.
    var scope=new UriBuilder(normalized){Query=string.Join('&',parameters.Order(StringComparer.Ordinal)),Fragment=""}.Uri.AbsoluteUri;return new(scope,since,cursor,null,"unparsed",ok,null,0,0,Array.Empty<string>());}
    /// <summary>
    /// A missing, null or non-object metadata, or a nextCursor that is not a string of at most 4096
    /// characters, makes pagination unknown; a missing or null nextCursor is still known and means
    /// the listing ended, and an empty string is recorded as cursor_empty with no next cursor.
    /// </summary>
    static ProgrammaticRegistryPage RegistryProgress(PublicSourceRead read,JsonObject root,JsonArray rows,int skipped,string[] selectors)
    {var request=RegistryRequest(read.Document.Url);bool known=true;string? cursorOut=null;string cursorState;if(!root.ContainsKey("metadata")){cursorState="metadata_missing";known=false;}else if(root["metadata"]is null){cursorState="metadata_null";known=false;}else if(root["metadata"]is not JsonObject meta){cursorState="metadata_invalid";known=false;}else if(!meta.ContainsKey("nextCursor"))cursorState="cursor_missing";else if(meta["nextCursor"]is null)cursorState="cursor_null";else{var c=Text(meta["nextCursor"]);if(c is not null&&c.Length<=4096){cursorOut=c.Length==0?null:c;cursorState=cursorOut is null?"cursor_empty":"cursor_next";}else{cursorState="cursor_invalid";known=false;}}
    // Keeps the latest valid updatedAt among the rows with its original text; the strict
    // greater-than keeps the first of equal times, and unparseable values are ignored.
    string? observed=null;var observedAt=DateTimeOffset.MinValue;foreach(var row in rows.OfType<JsonObject>())
    {var value=Text(((row["_meta"]as JsonObject)?["io.modelcontextprotocol.registry/official"]as JsonObject)?["updatedAt"]);if(RegistryTime(value,out var time)&&time>observedAt){observedAt=time;observed=value;}}
    // Pagination is trusted only if both the requested and final URLs parse cleanly, the metadata
    // was understood, the body was not truncated, and any redirect kept the same scope and
    // incoming cursor.
    var final=RegistryRequest(read.Document.FinalUrl);return request with{CursorOut=cursorOut,CursorState=cursorState,PaginationKnown=request.PaginationKnown&&final.PaginationKnown&&known&&!read.Truncated&&final.Scope==request.Scope&&final.CursorIn==request.CursorIn,ObservedUpdatedAt=observed,RawRecords=rows.Count,SkippedRecords=skipped,SkippedSelectors=selectors};}
    /// <summary>
    /// Rows without the official _meta block or a string status report "unknown".
    /// </summary>
    static string RegistryStatus(JsonObject row)=>Text(((row["_meta"]as JsonObject)?["io.modelcontextprotocol.registry/official"]as JsonObject)?["status"])??"unknown";
    /// <summary>
    /// Rows without a server object or with a name that is not a string or is longer than 150
    /// characters are rejected; the version is cut to 100 characters inside SourceVersion, and any
    /// status other than "deleted" still counts as a service.
    /// </summary>
    static ProgrammaticSourceInput? RegistrySource(PublicSourceRead read,JsonObject row,int index)
    {var s=row["server"]as JsonObject;if(s is null||Text(s["name"])is not string name||name.Length>150)return null;var version=Text(s["version"])??"unknown";return new(RegistryIdentityKey(name),read.Sha256+":"+version[..Math.Min(100,version.Length)],read.Document.Url){RecordKey=name,Family="registry",Title=Text(s["title"])??name,ResourceType=s["remotes"]is JsonArray r&&r.Count>0?"remote_mcp":"packaged_mcp_server",IsService=RegistryStatus(row)!="deleted",EvidenceSpan="$/servers/"+index+"/server"};}
    /// <summary>
    /// Returns the source unchanged unless the receipt is a complete 200 whose original and final
    /// URLs both sit on the official origin, the status is active or deprecated, and the name looks
    /// like namespace/name; "com.example/weather" passes, while "Com.example/weather" fails on the
    /// capital letter.
    /// </summary>
    static ProgrammaticSourceInput BindRegistrySource(ProgrammaticSourceInput source,string status,ProgrammaticArtifactReceipt receipt)
    {var official="https://registry.modelcontextprotocol.io";if(receipt.Status!=200||!receipt.Complete||new Uri(receipt.FinalUrl).GetLeftPart(UriPartial.Authority)!=official||new Uri(receipt.OriginalUrl).GetLeftPart(UriPartial.Authority)!=official||status is not("active"or"deprecated")||!System.Text.RegularExpressions.Regex.IsMatch(source.RecordKey,"^[a-z0-9][a-z0-9.-]+/[A-Za-z0-9_.-]+$",System.Text.RegularExpressions.RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(100)))return source;
    return source with{OwnerVerified=true,StrongIdentityKey=RegistryIdentityKey(source.RecordKey),OwnerEvidenceRef="official_registry_v0.1_namespace_policy:"+receipt.Sha256+"#"+source.EvidenceSpan};}
    /// <summary>
    /// A truncated body yields no identities rather than partial ones; a body whose root is not an
    /// object or lacks a servers array throws.
    /// </summary>
    public static ProgrammaticSourceInput[] RegistryIdentitiesFromReceipt(ProgrammaticArtifactReceipt receipt){var read=receipt.AsRead();if(read.Truncated)return Array.Empty<ProgrammaticSourceInput>();var root=JsonNode.Parse(read.Text,new(),new JsonDocumentOptions{MaxDepth=48})as JsonObject??throw new ProgrammaticPolicyException("registry_schema_unknown");var rows=root["servers"]as JsonArray??throw new ProgrammaticPolicyException("registry_schema_unknown");var output=new List<ProgrammaticSourceInput>();foreach(var(node,index)in rows.Select((n,i)=>(n,i)))if(node is JsonObject row&&RegistrySource(read,row,index)is{}source)output.Add(BindRegistrySource(source,RegistryStatus(row),receipt));return output.ToArray();}
    /// <summary>
    /// A truncated body returns an empty page with a warning and pagination forced to unknown
    /// instead of parsing partial JSON.
    /// </summary>
    public static ProgrammaticSourcePage Registry(PublicSourceRead read)
    {if(read.Truncated)return new(Array.Empty<ProgrammaticRecordParse>(),Array.Empty<ProgrammaticLinkCandidate>(),null,null,new[]{"registry_source_incomplete"},RegistryRequest(read.Document.Url)with{PaginationKnown=false,CursorState="truncated"});
    var root=JsonNode.Parse(read.Text,new(),new JsonDocumentOptions{MaxDepth=48})as JsonObject??throw new ProgrammaticPolicyException("registry_schema_unknown");
    var rows=root["servers"]as JsonArray??throw new ProgrammaticPolicyException("registry_schema_unknown");
    // One parser instance is shared by every row of the page.
    var records=new List<ProgrammaticRecordParse>();var links=new List<ProgrammaticLinkCandidate>();var skipped=new List<string>();var parser=new ProgrammaticParser();
    // Candidates rejected by RequireUrl are dropped silently; the same URL may appear twice only
    // under different selectors, and each link's position is its insertion order.
    static void Add(PublicSourceRead read,ref List<ProgrammaticLinkCandidate> links,string? candidate,string field,string pointer){if(candidate is null)return;try{var url=ProgrammaticSafety.RequireUrl(candidate);if(!links.Any(l=>l.Url==url&&l.Selector==pointer))links.Add(new(url,field,"registry_"+field,pointer,links.Count,"document"));}catch(ProgrammaticPolicyException){}}
    // Rows that fail RegistrySource are skipped, with at most 40 selectors recorded although the
    // full skipped count is passed on later; each server object is parsed alone, so claim
    // selectors such as "$/title" are rewritten to "$/servers/3/server/title" to point into the
    // whole page.
    foreach(var(node,index)in rows.Select((n,i)=>(n,i)))
    {if(node is not JsonObject row||RegistrySource(read,row,index)is not{}src){if(skipped.Count<40)skipped.Add("$/servers/"+index);continue;}var server=(JsonObject)row["server"]!;var status=RegistryStatus(row);var scope=src.RecordKey;var result=parser.Parse(read with{Text=server.ToJsonString()},src);foreach(var c in result.Data.Claims.OfType<JsonObject>()){c["record_selector"]=src.EvidenceSpan;if(Text(c["selector"])is{}selector&&selector.StartsWith("$/",StringComparison.Ordinal))c["selector"]=src.EvidenceSpan+selector[1..];}
    // The registry_status claim added here is what RegistryFromReceipt reads back later to decide
    // owner verification.
    Add(read,ref links,Text(((server["repository"])as JsonObject)?["url"]),"repository",src.EvidenceSpan+"/repository/url");Add(read,ref links,Text(server["websiteUrl"]),"website",src.EvidenceSpan+"/websiteUrl");result.Data.Claims.Add(new JsonObject{["field"]="registry_status",["value"]=status,["source_id"]=src.SourceId,["source_version"]=src.SourceVersion,["selector"]="$/servers/"+index+"/_meta",["observed_at"]=read.Document.CheckedAt.ToString("O"),["extraction_rule"]="registry-v0.1",["adapter_version"]="registry-v0.1-2",["scope"]=scope,["source_complete"]=true});records.Add(new(src,result));}
    var progress=RegistryProgress(read,root,rows,rows.Count-records.Count,skipped.ToArray());
    // The next URL is built from the final URL after redirects, with only the cursor replaced; a
    // missing cursor ends paging.
    var cursor=progress.CursorOut;var next=cursor is null?null:Query(read.Document.FinalUrl,"cursor",cursor);return new(records.ToArray(),links.ToArray(),next,cursor,progress.PaginationKnown?null:new[]{"registry_pagination_unknown"},progress);}
    /// <summary>
    /// The early return on the origin checks skips per-record work that BindRegistrySource would
    /// reject anyway.
    /// </summary>
    public static ProgrammaticSourcePage RegistryFromReceipt(ProgrammaticArtifactReceipt receipt)
    {var read=receipt.AsRead();var page=Registry(read);var official="https://registry.modelcontextprotocol.io";if(receipt.Status!=200||!receipt.Complete||new Uri(receipt.FinalUrl).GetLeftPart(UriPartial.Authority)!=official||new Uri(receipt.OriginalUrl).GetLeftPart(UriPartial.Authority)!=official)return page;
    // Status comes from the first registry_status claim; verified remote servers get evidence
    // level E1 and packaged ones E0, while unverified records are returned as they were.
    return page with{Records=page.Records.Select(record=>{var status=record.Result.Data.Claims.OfType<JsonObject>().FirstOrDefault(c=>Text(c["field"])=="registry_status")?["value"]?.GetValue<string>();var source=BindRegistrySource(record.Source,status,receipt);return source.OwnerVerified?new ProgrammaticRecordParse(source,record.Result with{Data=record.Result.Data with{EvidenceLevel=record.Result.Data.ResourceType=="remote_mcp"?"E1":"E0"}}):record;}).ToArray()};}

    /// <summary>
    /// Unlike registry rows, the version is not shortened and the source points at the final URL.
    /// </summary>
    static ProgrammaticSourceInput? NpmSource(PublicSourceRead read,JsonObject package,int index)
    {if(Text(package["name"])is not string name)return null;var version=Text(package["version"])??"unknown";
    return new("npm:"+name,read.Sha256+":"+version,read.Document.FinalUrl){RecordKey=name+"@"+version,Family="package_index",Title=name,ResourceType="packaged_mcp_server",EvidenceSpan="$/objects/"+index+"/package"};}
    public static ProgrammaticSourceInput[] NpmIdentities(PublicSourceRead read){if(read.Truncated)return Array.Empty<ProgrammaticSourceInput>();var root=JsonNode.Parse(read.Text,new(),new JsonDocumentOptions{MaxDepth=48})as JsonObject??throw new ProgrammaticPolicyException("npm_schema_unknown");var objects=root["objects"]as JsonArray??throw new ProgrammaticPolicyException("npm_schema_unknown");var output=new List<ProgrammaticSourceInput>();foreach(var(item,i)in objects.Select((n,j)=>(n,j)))if(item is JsonObject o&&o["package"]is JsonObject p&&NpmSource(read,p,i)is{}source)output.Add(source);return output.ToArray();}

    /// <summary>
    /// With a versions map, only that version's mcpName is returned and a missing version gives
    /// null without falling back; a single-version document answers only when its own version
    /// matches.
    /// </summary>
    public static string? ManifestMcpName(JsonNode? manifest,string version)
    {if(manifest is not JsonObject root)return null;if(root["versions"]is JsonObject versions)return versions[version]is JsonObject entry?Text(entry["mcpName"]):null;return Text(root["version"])==version?Text(root["mcpName"]):null;}

    /// <summary>
    /// Windows must start at 0 or later and hold 1 to 250 entries.
    /// </summary>
    public static ProgrammaticSourcePage NpmSearch(PublicSourceRead read,int from,int size)
    {if(from<0||size<1||size>250)throw new ArgumentException("Bounded npm window required.");
    if(read.Truncated)return new(Array.Empty<ProgrammaticRecordParse>(),Array.Empty<ProgrammaticLinkCandidate>(),null,null,new[]{"npm_source_incomplete"},null);var root=JsonNode.Parse(read.Text,new(),new JsonDocumentOptions{MaxDepth=48})as JsonObject??throw new ProgrammaticPolicyException("npm_schema_unknown");var objects=root["objects"]as JsonArray??throw new ProgrammaticPolicyException("npm_schema_unknown");
    var records=new List<ProgrammaticRecordParse>();var links=new List<ProgrammaticLinkCandidate>();
    // Only string name, version and description values become claims; packages without a string
    // name are left out.
    foreach(var(item,i)in objects.Select((n,j)=>(n,j)))if(item is JsonObject o&&o["package"]is JsonObject p&&NpmSource(read,p,i)is{}source)
    {var title=source.Title;var fields=new JsonArray();foreach(var key in new[]{"name","version","description"})if(Text(p[key])is string v)fields.Add(new JsonObject{["field"]="package_"+key,["value"]=v,["source_id"]=source.SourceId,["source_version"]=source.SourceVersion,["selector"]=source.EvidenceSpan+"/"+key,["observed_at"]=read.Document.CheckedAt.ToString("O"),["extraction_rule"]="npm_search_projection",["adapter_version"]="npm-search-1",["scope"]=source.RecordKey,["source_complete"]=true});
    // Unlike the registry path, links are not deduplicated here, and URLs rejected by RequireUrl
    // are skipped.
    if(p["links"]is JsonObject pl)foreach(var key in new[]{"homepage","repository"})if(Text(pl[key])is{}v)try{links.Add(new(ProgrammaticSafety.RequireUrl(v),key,"npm_package_link",source.EvidenceSpan+"/links/"+key,links.Count,"document"));}catch(ProgrammaticPolicyException){}
    records.Add(new(source,new(new(){Title=title,Summary=Text(p["description"]),ResourceType="packaged_mcp_server",Organizable=true,Claims=fields},Array.Empty<ProgrammaticLinkCandidate>(),Array.Empty<ProgrammaticBridgeResult>(),Array.Empty<string>(),true,null)));}
    // Without an integer total, the total is assumed to end this page, so no next URL is made;
    // with from=0, size=250 and total=600 the next URL carries from=250&size=250 and the cursor is
    // "250".
    var total=root["total"]as JsonValue is{}totalValue&&totalValue.TryGetValue<int>(out var reported)?reported:from+objects.Count;var next=objects.Count>0&&from+size<total?Query(Query(read.Document.FinalUrl,"from",(from+size).ToString(CultureInfo.InvariantCulture)),"size",size.ToString(CultureInfo.InvariantCulture)):null;return new(records.ToArray(),links.ToArray(),next,next is null?null:(from+size).ToString(CultureInfo.InvariantCulture),null,null);}

    /// <summary>
    /// Allows only one retry, for status 0, 408, 429 or 500 to 599; Retry-After seconds or a date
    /// relative to now are clamped to 0 through 86400 seconds, and anything else waits 30 seconds.
    /// </summary>
    public static TimeSpan? RetryDelay(int status,int retries,IReadOnlyDictionary<string,string>? headers,DateTimeOffset now) { if(retries>=1||(status is not(0 or 408 or 429)&&status<500)||status>599)return null; var retryAfter=headers?.FirstOrDefault(p=>p.Key.Equals("Retry-After",StringComparison.OrdinalIgnoreCase)).Value;if(int.TryParse(retryAfter,out var seconds))return TimeSpan.FromSeconds(Math.Clamp(seconds,0,86400));if(DateTimeOffset.TryParse(retryAfter,CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal,out var date))return TimeSpan.FromSeconds(Math.Clamp((date-now).TotalSeconds,0,86400));return TimeSpan.FromSeconds(30);}

    public static ProgrammaticLinkCandidate[] IndexLinks(string text,string sourceUrl)
    {var links=new List<ProgrammaticLinkCandidate>();
    // Candidates are resolved against the source URL before checking and kept once per URL;
    // malformed or rejected ones are ignored.
    void Add(string candidate,string field,string pointer,string kind)
    {try{var resolved=new Uri(new Uri(sourceUrl),candidate.Trim()).AbsoluteUri;var url=ProgrammaticSafety.RequireUrl(resolved);if(!links.Any(x=>x.Url==url))links.Add(new(url,"index",field,pointer,links.Count,kind));}catch(Exception ex)when(ex is UriFormatException or ProgrammaticPolicyException){}}
    // Texts over 8 MiB of characters give no links at all.
    if(text.Length>8388608)return Array.Empty<ProgrammaticLinkCandidate>();
    // Any line with '<' or '>' discards the whole robots file; otherwise only Sitemap lines with
    // absolute http or https values are kept, each tagged with the character offset where its line
    // starts, counting one character per '\n'.
    if(new Uri(sourceUrl).AbsolutePath.Equals("/robots.txt",StringComparison.OrdinalIgnoreCase))
    {var records=new List<(string Url,int Offset)>();var offset=0;var valid=true;foreach(var raw in text.Split('\n')){var line=raw.Trim(new[]{'\r',' ','\t','\uFEFF'});var comment=line.IndexOf('#');if(comment>=0)line=line[..comment].TrimEnd();if(line.IndexOfAny(['<','>'])>=0){valid=false;break;}if(line.Length>0){var colon=line.IndexOf(':');var key=colon<0?"":line[..colon].TrimEnd();if(key.Length>0&&char.IsAsciiLetter(key[0])&&key.All(c=>char.IsAsciiLetterOrDigit(c)||c is '-'or'_')&&key.Equals("Sitemap",StringComparison.OrdinalIgnoreCase))
{var value=line[(colon+1)..].Trim();if(value.StartsWith("https://",StringComparison.OrdinalIgnoreCase)||value.StartsWith("http://",StringComparison.OrdinalIgnoreCase))records.Add((value,offset));}}offset+=raw.Length+1;}if(valid)foreach(var entry in records)Add(entry.Url,"robots_sitemap","chars:"+entry.Offset,"index");}
    // DTDs are refused and size is capped; in a sitemap index every loc is kept as an index, while
    // url sets keep only locs matching the keyword pattern, and the counter still advances for
    // every loc so "loc:i" is the position among all of them.
    if(text.TrimStart().StartsWith('<'))try{using var stream=new StringReader(text);using var xml=XmlReader.Create(stream,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=8388608});var root=XDocument.Load(xml).Root;if(root is not null&&root.Name.NamespaceName is ""or"http://www.sitemaps.org/schemas/sitemap/0.9"&&root.Name.LocalName is "urlset"or"sitemapindex"){var sitemap=root.Name.LocalName=="sitemapindex";var ns=root.Name.Namespace;var i=0;foreach(var e in root.Elements(ns+(sitemap?"sitemap":"url")))foreach(var loc in e.Elements(ns+"loc")){if(loc.HasElements){i++;continue;}var value=loc.Value;if(sitemap||System.Text.RegularExpressions.Regex.IsMatch(value,"mcp|model-context-protocol|docs|developer|integrations?|remote|server|api",System.Text.RegularExpressions.RegexOptions.IgnoreCase|System.Text.RegularExpressions.RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(100)))Add(value,"sitemap_loc","loc:"+i,sitemap?"index":"document");i++;}}}catch(XmlException){}
    return links.ToArray();}
}
