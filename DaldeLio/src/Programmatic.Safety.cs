/*
 * Checks source URLs before a read, strips credential-shaped text from fetched content, and
 * rebuilds stored artifact receipts into reads. Every refusal is a ProgrammaticPolicyException
 * carrying a fixed code string, which SourceScoped and BudgetBoundary sort into groups. RequireUrl
 * normalizes the URL, then rejects ports other than 80 and 443, loopback or local hosts,
 * non-public IP literals and secret-named query parameters. Sanitize applies regex redaction to
 * raw and HTML-decoded text. When the text parses as JSON, it redacts the node tree instead and
 * reports whether the output differs from the input.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DaldeLio;
/// <summary>Internal fail-closed programmatic fetch/read; code is stable so detail cannot leak.</summary>
public sealed class ProgrammaticPolicyException(string code):InvalidOperationException(code){public string Code{get;}=code;
/// <summary>
/// True only for the codes listed here; any other code, including budget codes, gives false.
/// </summary>
internal static bool SourceScoped(string value)=>value is "source_private_address" or "source_secret_url" or "source_dns_binding"
 or "source_read_failed" or "npm_schema_unknown" or "source_decoded_limit" or "batch_document_scope"
 or "source_redaction_timeout" or "source_redirect_limit" or "source_stream_unknown"
 or "source_format_unsupported" or "source_encoding_unsupported" or "source_compression_invalid"
 or "request_outcome_unknown" or "protocol_origin_changed" or "registry_schema_unknown"
 or "credential_scope_unavailable" or "batch_metadata_endpoint_scope";
internal static bool BudgetBoundary(string value)=>value is "budget_exhausted" or "partition_time_exhausted" or "time_budget";}
public sealed record ProgrammaticArtifactReceipt(string RequestId,string OriginalUrl,string FinalUrl,int Status,string? ContentType,string ArtifactPath,string Sha256,int ArtifactBytes,long ResponseBytes,int DecodedBytes,int Allowance,bool Complete,bool Redacted,string? RedirectUrl=null,IReadOnlyDictionary<string,string>? Headers=null){
 public long ActualBytes{get;init;}
 public string? Outcome{get;init;}
 /// <summary>
 /// Unless init sets it, this is the UTC time at which the receipt object is built.
 /// </summary>
 public DateTimeOffset FetchedAt{get;init;}=DateTimeOffset.UtcNow;
 /// <summary>
 /// JsonIgnore keeps the session id out of any JSON form of the receipt.
 /// </summary>
 [System.Text.Json.Serialization.JsonIgnore] public string? EphemeralSessionId{get;init;}
 /// <summary>
 /// Re-hashes the file on each call, so a file edited after the receipt was written fails with
 /// artifact_integrity before any decoding happens.
 /// </summary>
 public PublicSourceRead AsRead(){var bytes=File.ReadAllBytes(ArtifactPath);if(Convert.ToHexStringLower(SHA256.HashData(bytes))!=Sha256||bytes.Length!=ArtifactBytes)throw new ProgrammaticPolicyException("artifact_integrity");
  // The decoder throws on invalid UTF-8 instead of substituting characters. The truncation flag
  // passed on is the inverse of Complete.
  return new PublicSourceRead(new PublicSourceDocument(OriginalUrl,FinalUrl,Status,null,null,FetchedAt,["offline_fixture; untrusted data; no capability execution"]),new UTF8Encoding(false,true).GetString(bytes),Sha256,bytes.Length,!Complete,ContentType);}}
public static class ProgrammaticSafety{
 /// <summary>URL capability is not credential containment; reject URLs carrying credential-shaped query values before read.</summary>
 public static string RequireUrl(string value){string normal;try{normal=ProgrammaticUrl.Normalize(value);}catch(ArgumentException){throw new ProgrammaticPolicyException("source_secret_url");}var u=new Uri(normal);
  // Non-standard ports are outside public-source evidence.
  if(u.Port is not (80 or 443)) throw new ProgrammaticPolicyException("source_private_address");
  // Name checks come first. Any host ending in ".local", in any letter case, is refused.
  if(u.IsLoopback||u.Host.Equals("localhost",StringComparison.OrdinalIgnoreCase)||u.Host.EndsWith(".local",StringComparison.OrdinalIgnoreCase))throw new ProgrammaticPolicyException("source_private_address");
  // Brackets are trimmed so IPv6 literals parse. Host names that are not IP literals pass this
  // check unresolved.
  if(IPAddress.TryParse(u.Host.Trim('[',']'),out var a)&&!PublicSourceReader.IsPublicAddress(a))throw new ProgrammaticPolicyException("source_private_address");
  // Only parameter names are tested, after URL-decoding, so "?a=1&%54oken=x" decodes to "Token"
  // and is refused.
  foreach(var part in u.Query.TrimStart('?').Split('&',StringSplitOptions.RemoveEmptyEntries)){var n=Uri.UnescapeDataString(part.Split('=',2)[0]);
   if(Secrets.Contains(n)||n.StartsWith("x-amz-",StringComparison.OrdinalIgnoreCase)||n.StartsWith("x-goog-",StringComparison.OrdinalIgnoreCase))throw new ProgrammaticPolicyException("source_secret_url");}return normal;}
 /// <summary>Session identifiers are required in request headers but are never part of retained receipts.</summary>
 public static bool SecretHeader(string name)=>Secrets.Contains(name)||name.Equals("Mcp-Session-Id",StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// Each pattern gets a 250 ms match timeout; Sanitize turns a timeout into
 /// source_redaction_timeout.
 /// </summary>
 static string Replace(string text,string pattern,MatchEvaluator replacement)=>Regex.Replace(text,pattern,replacement,RegexOptions.IgnoreCase|RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(250));
 static string RedactRaw(string value){
  // Runs first and matches lazily, so each PEM block is cut at its nearest END marker.
  value=Replace(value,"-----BEGIN [A-Z ]*PRIVATE KEY-----[\\s\\S]*?-----END [A-Z ]*PRIVATE KEY-----",_=>"<redacted-private-key>");
  // Keeps the header name and colon and replaces the rest of the line.
  value=Replace(value,"(?m)^([ \\t]*(?:Authorization|Proxy-Authorization|Cookie|Set-Cookie)\\s*:\\s*)[^\\r\\n]+",m=>m.Groups[1].Value+"<redacted>");
  value=Replace(value,"((?:Authorization|Proxy-Authorization)[\"']?\\s*[:=]\\s*[\"']?Bearer\\s+)[A-Za-z0-9._~+/=-]+",m=>m.Groups[1].Value+"<redacted>");
  // Quoted values may hold escaped quotes. The result is always quoted: password=abc becomes
  // password="<redacted>".
  value=Replace(value,"([\"']?(?:authorization|proxy-authorization|cookie|set-cookie|client_secret|password|passwd|api_key|apikey|access_token|refresh_token|token|secret)[\"']?\\s*[:=]\\s*)(?:\"(?:\\\\.|[^\"])*\"|'[^']*'|[^\\s,;&<>]+)",m=>m.Groups[1].Value+"\"<redacted>\"");
  value=Replace(value,"(--(?:oauth2Bearer|apiKey|api-key|client-secret|token|header)(?:\\s+|=))(?:\"[^\"]*\"|'[^']*'|[^\\r\\n\\s,\"']+)",m=>m.Groups[1].Value+"\"<redacted>\"");
  value=Replace(value,"((?:name|key)\\s*:\\s*[\"']?(?:Authorization|Cookie|API_KEY|client_secret)[^\\r\\n]*\\r?\\n[ \\t]*value\\s*:\\s*)[^\\r\\n]+",m=>m.Groups[1].Value+"<redacted>");
  value=Replace(value,"((?:[?&])(?:token|access_token|refresh_token|api_key|apikey|password|client_secret|signature|sig)=)[^&\\s<>\"']+",m=>m.Groups[1].Value+"<redacted>");
  value=Replace(value,"(https?://)[^\\s/@]+@",m=>m.Groups[1].Value+"<redacted>@");
  // Tests every query pair of each URL against the Secrets set and the x-amz-/x-goog- prefixes and
  // keeps the names.
  value=Replace(value,"https?://[^\\s\"'<>]+",m=>Replace(m.Value,"([?&])([^=&?#]+)=([^&#]*)",q=>(Secrets.Contains(Uri.UnescapeDataString(q.Groups[2].Value))||Uri.UnescapeDataString(q.Groups[2].Value).StartsWith("x-amz-",StringComparison.OrdinalIgnoreCase)||Uri.UnescapeDataString(q.Groups[2].Value).StartsWith("x-goog-",StringComparison.OrdinalIgnoreCase))?q.Groups[1].Value+q.Groups[2].Value+"=<redacted>":q.Value));
  value=Replace(value,"\\bsk-[A-Za-z0-9_-]{8,}",_=>"<redacted>");
  return value;
 }
 /// <summary>
 /// Returns the redacted HTML-decoded form only when decoding exposed something to redact. For
 /// example, "token&amp;#61;x" escapes the raw pass, but its decoded form "token=x" does not. In
 /// every other case entities are kept and the raw redaction is returned.
 /// </summary>
 static string RedactString(string value){var raw=RedactRaw(value);var decoded=WebUtility.HtmlDecode(value);var decodedRaw=decoded==value?decoded:RedactRaw(decoded);return decodedRaw==decoded?raw:decodedRaw;}

 public static (string Text,bool Redacted) Sanitize(string text){try{return SanitizeCore(text);}catch(RegexMatchTimeoutException){throw new ProgrammaticPolicyException("source_redaction_timeout");}}
 static (string Text,bool Redacted) SanitizeCore(string text){
  // The limit counts UTF-16 characters, not bytes.
  const int maxDecoded=8*1024*1024;if(text.Length>maxDecoded)throw new ProgrammaticPolicyException("source_decoded_limit");
  // Used as the result when the text is not JSON.
  var result=RedactString(text);
  // Comparing against the unredacted text re-serialized the same way keeps formatting-only
  // differences from counting as redaction.
  try{if(JsonNode.Parse(text,documentOptions:new JsonDocumentOptions{MaxDepth=48}) is{} value){RedactNode(value);var serialized=value.ToJsonString(Json.Options);result=serialized==JsonNode.Parse(text)!.ToJsonString(Json.Options)?text:serialized;}}
  catch(Exception e)when(e is System.Text.Json.JsonException or ArgumentException){}
  return (result,result!=text);
 }
 /// <summary>
 /// Lookups are case-insensitive.
 /// </summary>
 static readonly HashSet<string> Secrets=new(["authorization","proxy-authorization","cookie","set-cookie","password","passwd","token","access_token","refresh_token","api_key","apikey","client_secret","clientsecret","secret","private_key","oauth2bearer","signature","sig","x-amz-signature","x-goog-signature"],StringComparer.OrdinalIgnoreCase);
 /// <summary>
 /// schema is set inside inputSchema/outputSchema. propertyMap marks an object whose keys are
 /// property names. sensitiveSchema marks a property whose own name is in Secrets.
 /// </summary>
 internal static void RedactNode(JsonNode value,bool schema=false,bool sensitiveSchema=false,bool propertyMap=false){switch(value){case JsonObject o:
  string? name=null;if(o["name"] is JsonValue nameNode&&nameNode.TryGetValue(out string? n))name=n;else if(o["key"] is JsonValue keyNode&&keyNode.TryGetValue(out string? keyName))name=keyName;
  // Handles pairs such as {"name":"Cookie","value":"..."} by blanking only the value.
  if(name is not null&&Secrets.Contains(name)&&o.ContainsKey("value"))o["value"]="<redacted>";
  // Keys are copied first because the loop removes and replaces entries.
  foreach(var key in o.Select(x=>x.Key).ToArray()){var sensitive=schema&&sensitiveSchema;
   // Inside a secret-named schema property, sample values are deleted outright rather than
   // redacted.
   if(sensitive&&key is "default" or "example" or "examples" or "const" or "enum")o.Remove(key);
   else if(propertyMap)RedactNode(o[key]!,true,Secrets.Contains(key));
   else if(!schema&&Secrets.Contains(Uri.UnescapeDataString(WebUtility.HtmlDecode(key))))o[key]="<redacted>";
   else if(key is "inputSchema" or "outputSchema")RedactNode(o[key]!,true);
   else if(schema&&(key is "properties" or "$defs" or "definitions"))RedactNode(o[key]!,true,false,true);
  else if(schema&&(key is "default" or "example" or "examples")){if(o[key] is JsonValue dv&&dv.TryGetValue(out string? dt))o[key]=RedactString(dt!);else RedactNode(o[key]!);}
   else if(o[key] is JsonValue jv&&jv.TryGetValue(out string? text))o[key]=RedactString(text!);else RedactNode(o[key]!,schema,sensitiveSchema);}break;
  // Outside schemas, a CLI flag such as ["--token","abc"] redacts the next element and skips past
  // it.
  case JsonArray a:for(int i=0;i<a.Count;i++){if(a[i] is JsonValue jv&&jv.TryGetValue(out string? x)){a[i]=RedactString(x!);if(!schema&&new[]{"--header","--apiKey","--api-key","--oauth2Bearer","--client-secret","--token"} is{} command&&command.Contains(x,StringComparer.OrdinalIgnoreCase)&&i+1<a.Count)a[++i]="<redacted>";}else RedactNode(a[i]!,schema,sensitiveSchema);}break;}}
}
