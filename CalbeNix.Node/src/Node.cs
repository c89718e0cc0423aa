/*
 * Describes a call to a local HTTP proxy as records, and validates and holds the settings for that
 * call. ApprovedLocalHttpProxyConfig checks a loopback POST endpoint, a fixed schema contract, a
 * timeout, a credential and an adapter digest before storing them. Its private credential copy
 * becomes a Bearer header through Authorization until Dispose zeroes it.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
namespace CalbeNix.Node;

public sealed record LocalHttpProxyInput(string ObjectId,string MediaType,long SizeBytes,string Sha256,string ContentBase64);
public sealed record LocalHttpProxyRequest(string TaskId,string AttemptId,long FencingToken,LocalHttpProxyInput Input,ImageDeliveryParameters Parameters);
public sealed record LocalHttpProxyOutput(string MediaType,long SizeBytes,string Sha256);
public sealed class ApprovedLocalHttpProxyConfig:IDisposable
{
 /// <summary>
 /// The credential is kept as a char array so Dispose can zero it in place, and a zero-length array
 /// means no header is sent.
 /// </summary>
 readonly char[] credential;bool disposed;
 public string Endpoint{get;}
 public string AdapterSha256{get;}
 public TimeSpan Timeout{get;}
 public LocalHttpProxyContract Contract{get;}
 public ApprovedLocalHttpProxyConfig(string endpoint,LocalHttpProxyContract contract,TimeSpan timeout,ReadOnlyMemory<char> applicationCredential,string adapterSha256)
 {
  // The timeout must be 1 to 60 seconds inclusive, and the credential at most 256 chars with no
  // CR, LF or NUL. The digest must be exactly 64 lowercase hex chars, so an uppercase digest
  // fails, and any failure throws a 422 NodeFault.
  if(!IsEndpoint(endpoint)||!IsContract(contract)||timeout<TimeSpan.FromSeconds(1)||timeout>TimeSpan.FromSeconds(60)||applicationCredential.Length>256||applicationCredential.Span.Contains('\r')||applicationCredential.Span.Contains('\n')||applicationCredential.Span.Contains('\0')||adapterSha256==null||adapterSha256.Length!=64||!adapterSha256.All(static c=>c is(>='0'and<='9')or(>='a'and<='f')))
   throw new NodeFault(422,"local_http_proxy_config_invalid","Provider must bind one loopback image POST, schema, finite timeout and adapter digest.",false,"修正请求后再试。",null);
  Endpoint=endpoint;Contract=contract;Timeout=timeout;AdapterSha256=adapterSha256;credential=applicationCredential.ToArray();
 }
 public static bool IsContract(LocalHttpProxyContract c)=>c!=null&&c.Method=="POST"&&c.InputSchema=="pelnoro.image-input.v1"&&c.OutputSchema=="pelnoro.image-output.v1"&&c.MaximumDecodedPixels>0;
 public static bool IsEndpoint(string text)
 {
  if(!Uri.TryCreate(text,UriKind.Absolute,out var endpoint)||endpoint.Scheme!="http"||endpoint.Host!="127.0.0.1"||endpoint.UserInfo.Length>0||endpoint.Query.Length>0||endpoint.Fragment.Length>0||endpoint.Port<=0||endpoint.Port is 22 or 23 or 135 or 139 or 445 or 3389 or 5985 or 5986 or 18170||endpoint.AbsolutePath.Length==0||text.Contains('\\')||endpoint.AbsolutePath.Split('/').Any(static s=>{var value=Uri.UnescapeDataString(s);return value=="."||value=="..";}))return false;
  return true;
 }
 /// <summary>
 /// Returns null for an empty credential and throws once disposed.
 /// </summary>
 internal AuthenticationHeaderValue Authorization(){ObjectDisposedException.ThrowIf(disposed,this);return credential.Length==0?null:new AuthenticationHeaderValue("Bearer",new string(credential));}
 /// <summary>
 /// Repeat calls return early, so clearing happens once.
 /// </summary>
 public void Dispose(){if(disposed)return;disposed=true;Array.Clear(credential);}
}
sealed record LocalReadonlyEndpoint(Uri Endpoint,string Method,JsonElement InputSchema,int TimeoutSeconds);
sealed record LocalReadonlyResult(byte[] Bytes,string Digest);
