using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ProtocolFault = CalbeNix.Node.NodeFault;
namespace CalbeNix.Node; internal static class LocalHttpReadonlySlot {
 /// <summary>
 /// MaximumJsonBytes caps both the request body and the response in UTF-8 bytes. The query limit
 /// counts characters.
 /// </summary>
 internal const int MaximumJsonBytes=65536; private const int MaximumSchemaBytes=4096,MaximumQueryLength=4096;
 private static readonly UTF8Encoding Utf8=new(false,true);
 /// <summary>
 /// Duplicate property names and nesting beyond 20 levels are rejected.
 /// </summary>
 private static readonly JsonDocumentOptions StrictJson=new(){MaxDepth=20,AllowDuplicateProperties=false};
 /// <summary>
 /// GET schemas must be a flat map of scalars, while POST schemas may nest. The parsed result is
 /// discarded here.
 /// </summary>
 internal static void ValidateApproved(LocalReadonlyEndpoint? endpoint){ValidateTarget(endpoint); if(endpoint.Method=="POST") ValidatePostSchema(endpoint.InputSchema); else ReadSchema(endpoint.InputSchema);}
 internal static async Task<LocalReadonlyResult> ExecuteAsync(LocalReadonlyEndpoint? approved,JsonElement input,CancellationToken stop){
  stop.ThrowIfCancellationRequested(); ValidateTarget(approved);
  var method=approved.Method=="POST"?HttpMethod.Post:HttpMethod.Get; byte[]? requestBody=null; var query="";
  // ValidatePostSchema must run before ValidatePostValue, which reads "type" and "items" with
  // GetProperty and relies on every rule already having them. The body sent is the input's raw
  // text, not a re-serialization.
  if(method==HttpMethod.Post){ValidatePostSchema(approved.InputSchema);requestBody=ReadInputBytes(input);ValidatePostValue(input,approved.InputSchema);}else query=FormatQuery(input,ReadSchema(approved.InputSchema));
  var target=query.Length==0?approved.Endpoint:new UriBuilder(approved.Endpoint){Query=query}.Uri;
  // One deadline covers connect, send and the whole body read, which is why the client's own
  // timeout is off. The catch below reports 504 only when the deadline fired. A cancel from the
  // caller propagates unchanged.
  using var deadline=CancellationTokenSource.CreateLinkedTokenSource(stop); deadline.CancelAfter(TimeSpan.FromSeconds(approved.TimeoutSeconds));
  // A new handler per call, with no pooling, redirects, proxy, cookies, credentials or
  // decompression. MaxResponseHeadersLength is in kilobytes, so headers are capped at 16 KiB.
  using var handler=new SocketsHttpHandler{ConnectCallback=(context,token)=>Connect(context,target,method,token),AllowAutoRedirect=false,UseProxy=false,UseCookies=false,Credentials=null,PreAuthenticate=false,AutomaticDecompression=DecompressionMethods.None,PooledConnectionLifetime=TimeSpan.Zero,MaxConnectionsPerServer=1,MaxResponseHeadersLength=16,ConnectTimeout=TimeSpan.FromSeconds(approved.TimeoutSeconds)};
  using var client=new HttpClient(handler,false){Timeout=Timeout.InfiniteTimeSpan};
  // Exact HTTP/1.1, so no other protocol version is negotiated.
  using var request=new HttpRequestMessage(method,target){Version=HttpVersion.Version11,VersionPolicy=HttpVersionPolicy.RequestVersionExact};
  if(requestBody!=null){request.Content=new ByteArrayContent(requestBody);request.Content.Headers.ContentType=new System.Net.Http.Headers.MediaTypeHeaderValue("application/json"){CharSet="utf-8"};}
  // Identity encoding matches the decompression setting and the Content-Encoding check below.
  request.Headers.Accept.ParseAdd("application/json"); request.Headers.AcceptEncoding.ParseAdd("identity");
  try{
   using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,deadline.Token);
   // Only 200 is accepted. With redirects off, a 3xx also ends here.
   if(response.StatusCode!=HttpStatusCode.OK) throw Error(502,"local_readonly_http_status");
   // Quotes around the charset are stripped, and a missing charset is accepted.
   var type=response.Content.Headers.ContentType; var charset=type?.CharSet?.Trim('"');
   if(!string.Equals(type?.MediaType,"application/json",StringComparison.OrdinalIgnoreCase)||(charset!=null&&!string.Equals(charset,"utf-8",StringComparison.OrdinalIgnoreCase))||response.Content.Headers.ContentEncoding.Any(v=>!v.Equals("identity",StringComparison.OrdinalIgnoreCase))) throw Error(502,"local_readonly_response_invalid");
   // Content-Length only allows an early rejection. Bodies without it are still capped by the read
   // below.
   if(response.Content.Headers.ContentLength>MaximumJsonBytes) throw Error(413,"local_readonly_response_too_large");
   await using var stream=await response.Content.ReadAsStreamAsync(deadline.Token);
   // The buffer is one byte larger than the limit, so filling it shows the body is too long
   // without reading further.
   var responseBytes=new byte[MaximumJsonBytes+1]; var length=0;
   while(length<responseBytes.Length){var read=await stream.ReadAsync(responseBytes.AsMemory(length),deadline.Token);if(read==0)break;length+=read;}
   if(length>MaximumJsonBytes)throw Error(413,"local_readonly_response_too_large");
   var value=ValidatedValue(responseBytes.AsMemory(0,length)); return new LocalReadonlyResult(value,H1ConnectorProtocol.Hash(value));
  }catch(OperationCanceledException) when(!stop.IsCancellationRequested){throw Error(504,"local_readonly_timeout");}catch(Exception exception)when(exception is HttpRequestException or IOException or SocketException){throw Error(502,"local_readonly_transport");}
 }
 /// <summary>
 /// Compares the raw text with what Uri parsed, so any form Uri would rewrite is rejected: an
 /// uppercase scheme, a port like ":080", or dot segments and escapes that change AbsolutePath.
 /// Segments are also checked after unescaping, so "%2e%2e", "%2F" or a double escape like "%2525"
 /// fails. The timeout must be 1 to 15 seconds.
 /// </summary>
 private static void ValidateTarget(LocalReadonlyEndpoint? approved){if(approved is null||approved.Method is not("GET"or"POST")||approved.TimeoutSeconds is<1 or>15||approved.Endpoint is not{IsAbsoluteUri:true})throw InvalidApproval(); var uri=approved.Endpoint; var raw=uri.OriginalString; if(uri.Scheme!="http"||!raw.StartsWith("http://",StringComparison.Ordinal)||uri.Host is not("127.0.0.1"or"localhost")||uri.Port is<1 or>65535||uri.UserInfo.Length!=0||uri.Query.Length!=0||uri.Fragment.Length!=0||raw.Any(c=>char.IsWhiteSpace(c)||char.IsControl(c)||c is '#'or'?'or'\\'))throw InvalidApproval(); var pathStart=raw.IndexOf('/',"http://".Length);var authority=pathStart<0?raw["http://".Length..]:raw["http://".Length..pathStart];var path=pathStart<0?"/":raw[pathStart..]; if(authority!=uri.Host&&authority!=$"{uri.Host}:{uri.Port.ToString(System.Globalization.CultureInfo.InvariantCulture)}"||path!=uri.AbsolutePath||path.Length>512||path.Contains("//",StringComparison.Ordinal))throw InvalidApproval(); foreach(var segment in path.Split('/')){var value=Uri.UnescapeDataString(segment);if(value is "."or ".."||value.Any(c=>char.IsControl(c)||c is '#'or'%'or'/'or'?'or'\\'))throw InvalidApproval();}}
 /// <summary>
 /// Always dials IPAddress.Loopback, so "localhost" is never resolved through DNS. The request seen
 /// here must be the one built in ExecuteAsync, with the same method, URI, host and port.
 /// </summary>
 private static async ValueTask<Stream> Connect(SocketsHttpConnectionContext context,Uri target,HttpMethod method,CancellationToken stop)
 {var address=IPAddress.Loopback;if(!IPAddress.IsLoopback(address)||context.InitialRequestMessage.Method!=method||context.InitialRequestMessage.RequestUri?.AbsoluteUri!=target.AbsoluteUri||context.DnsEndPoint.Host!=target.IdnHost||context.DnsEndPoint.Port!=target.Port)throw InvalidApproval();
 // Any failure disposes the socket. On success the NetworkStream owns it.
 var socket=new Socket(address.AddressFamily,SocketType.Stream,ProtocolType.Tcp){NoDelay=true};try{await socket.ConnectAsync(new IPEndPoint(address,target.Port),stop);if(socket.RemoteEndPoint is not IPEndPoint remote||!IPAddress.IsLoopback(remote.Address)||!remote.Address.Equals(address)||remote.Port!=target.Port)throw InvalidApproval();return new NetworkStream(socket,true);}catch{socket.Dispose();throw;}}
 /// <summary>
 /// The strict encoder turns lone surrogates into EncoderFallbackException. The re-parse applies
 /// the depth and duplicate rules, which the caller's element may not have had.
 /// </summary>
 internal static byte[] ReadInputBytes(JsonElement input){try{if(input.ValueKind!=JsonValueKind.Object)throw InvalidInput();var raw=input.GetRawText();if(Utf8.GetByteCount(raw)>MaximumJsonBytes)throw InvalidInput();var bytes=Utf8.GetBytes(raw);using var document=JsonDocument.Parse(bytes,StrictJson);CheckStrings(document.RootElement);return bytes;}catch(Exception exception)when(exception is InvalidOperationException or JsonException or EncoderFallbackException){throw InvalidInput();}}
 private static void ValidatePostSchema(JsonElement schema){try{if(Utf8.GetByteCount(schema.GetRawText())>MaximumSchemaBytes)throw InvalidApproval();using var copy=JsonDocument.Parse(Utf8.GetBytes(schema.GetRawText()),StrictJson);var root=copy.RootElement;if(root.ValueKind!=JsonValueKind.Object||!root.TryGetProperty("type",out var type)||type.ValueKind!=JsonValueKind.String||type.GetString()!="object")throw InvalidApproval();CheckStrings(root);ValidatePostRule(root);}catch(Exception exception)when(exception is InvalidOperationException or JsonException or EncoderFallbackException){throw InvalidApproval();}}
 private static void ValidatePostRule(JsonElement schema)
 {if(schema.ValueKind!=JsonValueKind.Object||!schema.TryGetProperty("type",out var t)||t.ValueKind!=JsonValueKind.String||t.GetString() is not("object"or"string"or"number"or"array"or"integer"or"boolean"or"null"))throw InvalidApproval();
  var type=t.GetString();if(type=="array"&&!schema.TryGetProperty("items",out _))throw InvalidApproval();var hasProps=schema.TryGetProperty("properties",out var properties);if(hasProps&&properties.ValueKind!=JsonValueKind.Object)throw InvalidApproval();
  foreach(var p in schema.EnumerateObject())switch(p.Name){case"title":case"description":if(p.Value.ValueKind!=JsonValueKind.String)throw InvalidApproval();break;case"properties":if(type!="object")throw InvalidApproval();foreach(var child in p.Value.EnumerateObject())ValidatePostRule(child.Value);break;case"required":if(type!="object"||p.Value.ValueKind!=JsonValueKind.Array)throw InvalidApproval();var required=new HashSet<string>(StringComparer.Ordinal);foreach(var item in p.Value.EnumerateArray())if(item.ValueKind!=JsonValueKind.String||!required.Add(item.GetString()!)||!hasProps||!properties.TryGetProperty(item.GetString()!,out _))throw InvalidApproval();break;case"additionalProperties":if(type!="object"||p.Value.ValueKind!=JsonValueKind.False)throw InvalidApproval();break;case"items":if(type!="array")throw InvalidApproval();ValidatePostRule(p.Value);break;case"type":break;default:throw InvalidApproval();}}
 /// <summary>
 /// An object property not listed in "properties" is always rejected, whether or not the schema
 /// says additionalProperties false. An object rule without "properties" accepts only {}. "integer"
 /// applies IsInteger to the literal, so 2.0 and 1e3 pass.
 /// </summary>
 private static void ValidatePostValue(JsonElement value,JsonElement schema){var type=schema.GetProperty("type").GetString();bool ok=type switch{"object"=>value.ValueKind==JsonValueKind.Object,"array"=>value.ValueKind==JsonValueKind.Array,"string"=>value.ValueKind==JsonValueKind.String,"number"=>value.ValueKind==JsonValueKind.Number,"integer"=>value.ValueKind==JsonValueKind.Number&&IsInteger(value.GetRawText()),"boolean"=>value.ValueKind is JsonValueKind.True or JsonValueKind.False,"null"=>value.ValueKind==JsonValueKind.Null,_=>false};if(!ok)throw InvalidInput();if(value.ValueKind==JsonValueKind.Array)foreach(var item in value.EnumerateArray())ValidatePostValue(item,schema.GetProperty("items"));if(value.ValueKind!=JsonValueKind.Object)return;if(schema.TryGetProperty("required",out var required))foreach(var name in required.EnumerateArray())if(!value.TryGetProperty(name.GetString()!,out _))throw InvalidInput();var hasProps=schema.TryGetProperty("properties",out var properties);foreach(var property in value.EnumerateObject()){if(!hasProps||!properties.TryGetProperty(property.Name,out var child))throw InvalidInput();ValidatePostValue(property.Value,child);}}
 private static Parameters ReadSchema(JsonElement schema){
  try{if(schema.ValueKind!=JsonValueKind.Object||Utf8.GetByteCount(schema.GetRawText())>MaximumSchemaBytes||!schema.TryGetProperty("type",out var root)||root.ValueKind!=JsonValueKind.String||root.GetString()!="object")throw InvalidApproval();
  var types=new Dictionary<string,string>(StringComparer.Ordinal);var required=new HashSet<string>(StringComparer.Ordinal);
  // The schema is not re-parsed here, so duplicate names are checked explicitly.
  NodeJson.CheckDuplicates(schema,InvalidApproval);foreach(var property in schema.EnumerateObject())switch(property.Name){case"properties":if(property.Value.ValueKind!=JsonValueKind.Object)throw InvalidApproval();var local=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    // Names are 1 to 64 ASCII characters: a letter first, then letters, digits, '-', '.' or '_'.
    // They must be unique ignoring case, while lookups in types stay case-sensitive. The Count
    // check rejects a 65th property.
    foreach(var item in property.Value.EnumerateObject()){if(item.Name is null||item.Name.Length<1||item.Name.Length>64||!char.IsAsciiLetter(item.Name[0])||item.Name.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c is not('-'or'.'or'_'))||!local.Add(item.Name)||types.Count==64)throw InvalidApproval();types.Add(item.Name,ScalarSchema(item.Value));}break;
   case"required":if(property.Value.ValueKind!=JsonValueKind.Array)throw InvalidApproval();foreach(var item in property.Value.EnumerateArray())if(item.ValueKind!=JsonValueKind.String||!required.Add(item.GetString()!))throw InvalidApproval();break;
   case"additionalProperties":if(property.Value.ValueKind!=JsonValueKind.False)throw InvalidApproval();break;
   case"title":case"description":if(property.Value.ValueKind!=JsonValueKind.String)throw InvalidApproval();property.Value.GetString();break;
   case"type":break;default:throw InvalidApproval();} if(!required.IsSubsetOf(types.Keys))throw InvalidApproval();return new Parameters(types,required);
  }catch(Exception exception)when(exception is InvalidOperationException or JsonException or EncoderFallbackException){throw InvalidApproval();}
 }
 private sealed record Parameters(Dictionary<string,string> Types,HashSet<string> Required);
 /// <summary>
 /// Only scalar types are allowed, with at most title or description beside type. The GetString
 /// pass forces those strings to decode.
 /// </summary>
 private static string ScalarSchema(JsonElement schema){if(schema.ValueKind!=JsonValueKind.Object||!schema.TryGetProperty("type",out var type)||type.ValueKind!=JsonValueKind.String||type.GetString() is not("string"or"number"or"integer"or"boolean"))throw InvalidApproval();foreach(var item in schema.EnumerateObject())if(item.Name!="type"&&(item.Name is not("title"or"description")||item.Value.ValueKind!=JsonValueKind.String))throw InvalidApproval();foreach(var item in schema.EnumerateObject())_=item.Value.GetString();return type.GetString()!;}
 /// <summary>
 /// Parameters keep the input's order. The length limit is checked after each append, so an
 /// oversize query stops early. Required names are checked only after every given name has passed.
 /// </summary>
 private static string FormatQuery(JsonElement input,Parameters parameters){try{if(input.ValueKind!=JsonValueKind.Object||Utf8.GetByteCount(input.GetRawText())>MaximumJsonBytes)throw InvalidInput();NodeJson.CheckDuplicates(input,InvalidInput);var text=new StringBuilder();foreach(var item in input.EnumerateObject()){if(!parameters.Types.TryGetValue(item.Name,out var type))throw InvalidInput();var value=QueryValue(item.Value,type);if(text.Length!=0)text.Append('&');text.Append(Uri.EscapeDataString(item.Name)).Append('=').Append(Uri.EscapeDataString(value));if(text.Length>MaximumQueryLength)throw InvalidInput();}if(parameters.Required.Any(name=>!input.TryGetProperty(name,out _)))throw InvalidInput();return text.ToString();}catch(Exception exception)when(exception is InvalidOperationException or JsonException or EncoderFallbackException or UriFormatException){throw InvalidInput();}}
 /// <summary>
 /// Strings may be up to 512 UTF-8 bytes with no control characters. Numbers pass as their literal,
 /// at most 64 characters. Any other mismatch reaches the throw below.
 /// </summary>
 private static string QueryValue(JsonElement value,string type)
 {if(type=="string"&&value.ValueKind==JsonValueKind.String){var s=value.GetString()!;if(Utf8.GetByteCount(s)<=512&&!s.Any(char.IsControl))return s;}
  else if(type=="boolean"&&value.ValueKind is JsonValueKind.True or JsonValueKind.False)return value.ValueKind==JsonValueKind.True?"true":"false";
  else if(type is "number"or"integer"&&value.ValueKind==JsonValueKind.Number){var n=value.GetRawText();if(n.Length<=64&&(type=="number"||IsInteger(n)))return n;}
  throw InvalidInput();}
 /// <summary>
 /// Decides whether a JSON number literal is a whole number without converting it, so long or
 /// exponent forms keep their exact meaning. The fraction digits, less the exponent, must be
 /// covered by the mantissa's trailing zeros, counted across the point. Example: "1.50e1" has 2
 /// fraction digits, exponent 1 and one trailing zero, so 2-1&lt;=1 and it counts as 15. "1.5"
 /// fails, "100e-2" passes, and an all-zero mantissa passes. An exponent beyond int range counts as
 /// integer only when it is positive. The long cast keeps fraction-adjust from overflowing.
 /// </summary>
 private static bool IsInteger(string value){var exponent=value.IndexOfAny(['e','E']);var mantissa=exponent<0?value:value[..exponent];var point=mantissa.IndexOf('.');var fraction=point<0?0:mantissa.Length-point-1;var trailingZeros=0;for(var index=mantissa.Length-1;index>=0;index--)if(mantissa[index]!='-'&&mantissa[index]!='.'){if(mantissa[index]=='0')trailingZeros++;else{if(exponent<0)return fraction<=trailingZeros;var raw=value[(exponent+1)..];return int.TryParse(raw,System.Globalization.NumberStyles.AllowLeadingSign,System.Globalization.CultureInfo.InvariantCulture,out var adjust)?(long)fraction-adjust<=trailingZeros:raw[0]!='-';}}return true;}
 /// <summary>
 /// GetCharCount with the throwing decoder rejects invalid UTF-8 before parsing. Leading and
 /// trailing JSON whitespace is dropped, so "  {}\n" becomes "{}" and the hash covers only the
 /// value.
 /// </summary>
 private static byte[] ValidatedValue(ReadOnlyMemory<byte> bytes){try{Utf8.GetCharCount(bytes.Span);using var document=JsonDocument.Parse(bytes,StrictJson);CheckStrings(document.RootElement);var start=0;var end=bytes.Length;while(start<end&&IsJsonWhitespace(bytes.Span[start]))start++;while(end>start&&IsJsonWhitespace(bytes.Span[end-1]))end--;return bytes[start..end].ToArray();}catch(Exception exception)when(exception is DecoderFallbackException or JsonException or InvalidOperationException){throw Error(502,"local_readonly_response_invalid");}}
 private static bool IsJsonWhitespace(byte value)=>value is 9 or 10 or 13 or 32;
 /// <summary>
 /// Forces every string and property name to decode, so an undecodable escape fails inside the
 /// caller's catch. Depth is bounded by StrictJson, which every caller parses with.
 /// </summary>
 private static void CheckStrings(JsonElement value){if(value.ValueKind==JsonValueKind.String)value.GetString();else if(value.ValueKind==JsonValueKind.Array)foreach(var item in value.EnumerateArray())CheckStrings(item);else if(value.ValueKind==JsonValueKind.Object)foreach(var item in value.EnumerateObject()){_=item.Name;CheckStrings(item.Value);}}
 /// <summary>
 /// Every fault carries the same message; only status and code tell them apart.
 /// </summary>
 private static ProtocolFault InvalidApproval()=>Error(422,"local_readonly_approval_invalid"); private static ProtocolFault InvalidInput()=>Error(422,"local_readonly_input_invalid"); private static ProtocolFault Error(int status,string code)=>new(status,code,"The approved read-only request could not be completed.",false,"修正请求后再试。",null);
}
