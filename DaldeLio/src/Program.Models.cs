/*
 * Holds the request and record models of a service directory and the input rules that guard them.
 * Record merges a stored card with optional catalog proof and native signed publication data. It
 * derives expiry, visible status and inventory from whichever source applies: a public_index
 * listing first, then native publication, then the card's own TTL. Rules checks status, inventory,
 * text and URL input, and reports every rejection by throwing ApiFault.
 */
using System.CodeDom.Compiler;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Security.Cryptography;
using System.ServiceProcess;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.AspNetCore.Http.HttpResults;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security.Principal;
using System.Security.AccessControl;
using System.IO.Compression;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Net.Http.Headers;
using Microsoft.Extensions.FileProviders;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.HttpOverrides; using Microsoft.AspNetCore.Diagnostics; using Microsoft.AspNetCore.DataProtection;

namespace DaldeLio;

public sealed class StatusRequest
{
 public int ExpectedStatusVersion { get; set; }
 /// <summary>
 /// These defaults pass Rules.Status, whose accepted TTL range is 30 to 86400 seconds.
 /// </summary>
 public string Availability { get; set; } = "unknown";
 public int TtlSeconds { get; set; } = 180;
 public int? Capacity { get; set; }
 public int? QueueMinutesMin { get; set; }
 public int? QueueMinutesMax { get; set; }
 public InventorySnapshot? Inventory { get; set; }
}
public sealed class WithdrawRequest { public int ExpectedVersion { get; set; } }
public sealed record Record(
Card Card,int Version,int StatusVersion,DateTimeOffset UpdatedAt,DateTimeOffset StatusAt,bool Withdrawn)
{
 public string[] QueryMatchedFields { get; init; } = [];
 public CatalogPublic? Catalog { get; init; }
 public CatalogPerformance? CatalogPerformance { get; init; }
 public CatalogFit? CatalogFit { get; init; }
 public bool CatalogCallable { get; init; }
 public bool NativePublication { get; init; }
 public string? NativeServiceVersion { get; set; }
 public string? NativeVerificationPolicyRef { get; set; }
 public string? NativeVerificationSummary { get; set; }
 public DateTimeOffset? SignedStatusExpiresAt { get; set; }
 public string? SignedState { get; set; }
 /// <summary>
 /// When the public_index listing has no ValidUntil, or a native record has no signed expiry,
 /// expiry falls back to StatusAt, so the status counts as stale from the moment it was set. A
 /// plain card with StatusAt 12:00:00 and a TTL of 180 expires at 12:03:00.
 /// </summary>
 public DateTimeOffset StatusExpiresAt=>Catalog is { ListingOrigin:"public_index" } proof
   ? proof.Availability.ValidUntil ?? StatusAt
   : NativePublication
     ? SignedStatusExpiresAt ?? StatusAt
     : StatusAt.AddSeconds(Card.StatusTtlSeconds);
 /// <summary>
 /// A withdrawn record always reads unknown. A native record shows its signed state only while the
 /// signed expiry is still in the future. On plain cards, paused and offline are shown even after
 /// expiry, and any other state turns unknown once StatusExpiresAt has passed.
 /// </summary>
 public string EffectiveStatus=>Withdrawn?"unknown":
  Catalog is { ListingOrigin:"public_index" } proof ? proof.EffectiveAvailability :
  NativePublication
  ? (SignedStatusExpiresAt is {} nativeExpiry && nativeExpiry>DateTimeOffset.UtcNow ? SignedState ?? "unknown" : "unknown")
  : Card.Availability is "paused" or "offline" ? Card.Availability : DateTimeOffset.UtcNow>StatusExpiresAt
   ? "unknown" : Card.Availability;
 public ServiceProfile? Profile { get; set; }
 public InventorySnapshot? Inventory { get; set; }
 public DateTimeOffset? InventoryUpdatedAt { get; set; }
 public DateTimeOffset? InventoryExpiresAt { get; set; }
 public long? EffectiveInventory=>Catalog is { ListingOrigin:"public_index" } proof ? proof.EffectiveStock : InventoryAt(DateTimeOffset.UtcNow);
 /// <summary>
 /// Inventory is visible only strictly before its expiry. With no expiry set, or at the expiry
 /// instant, this returns null.
 /// </summary>
 public long? InventoryAt(DateTimeOffset clock)=>InventoryExpiresAt is {} expires && clock<expires ? Inventory?.Available : null;
 public PublicServiceView Projection(UsageSummary? usage=null)=>DirectoryReadContract.Project(this,usage);
}
/// <summary>
/// Rules.Fail creates this with status 400 unless told otherwise. The version fields are left null
/// there and are only filled when callers pass them.
/// </summary>
public sealed class ApiFault(int status,string code,string message,
 int? currentVersion=null,int? currentStatusVersion=null):Exception(message)
{
 public int Status { get; } = status;
 public string Code { get; } = code;
 public int? CurrentVersion { get; } = currentVersion;
 public int? CurrentStatusVersion { get; } = currentStatusVersion;
 public int? CurrentRevenueRevision { get; init; }
}
public static partial class Rules
{
 /// <summary>
 /// Accepts 2 to 64 characters: a lowercase letter or digit first, then lowercase letters, digits,
 /// underscores or hyphens.
 /// </summary>
 [GeneratedRegex("^[a-z0-9][a-z0-9_-]{1,63}$")] public static partial Regex IdRegex();
 public static readonly Dictionary<string,string> Statuses=new() {
  ["accepting"]="接受请求",["busy"]="忙碌 / 可排队",["paused"]="暂未接单",
  ["offline"]="离线",["unknown"]="状态待确认" };
 public static void Status(string? s,int ttl,int? cap,int? min,int? max)
 {
  // A null capacity or queue bound passes, because null fails none of these patterns and min>max
  // is false when either side is null. Queue bounds run from 0 to 10080 minutes.
  if (s is null || !Statuses.ContainsKey(s) || ttl is < 30 or > 86400 ||
   cap is < 0 or > 100000 || min is < 0 or > 10080 || max is < 0 or > 10080 ||
   min>max)
   Fail("invalid_status","状态、有效期或容量不合法。");
 }
 public static void Inventory(InventorySnapshot? value)
 {
  if (value is null) return;
  if (value.Available is < 0 or > 1000000000) Fail("invalid_inventory","库存量超出允许范围。");
  // This rejects a null unit and any unit longer than 40 characters. The next line also rejects a
  // unit made only of whitespace.
  Text(value.Unit,1,40,"库存单位");
  if (string.IsNullOrWhiteSpace(value.Unit)) Fail("invalid_inventory","库存单位不能为空。");
 }
 public static void Text(string? x,int min,int max,string label)
 { if (x is null || x.Length<min || x.Length>max ||
   x.Any(ch=>char.IsControl(ch) && ch is not ('\n' or '\r' or '\t'))) Fail("invalid_text",label+"长度或字符不合法。"); }
 public static void Url(string? x,string baseUrl)
 {
  // An empty or whitespace URL is treated as absent and accepted.
  if (string.IsNullOrWhiteSpace(x)) return;
  if (x.Length>2000 || !Uri.TryCreate(x,UriKind.Absolute,out var u) ||
   !string.IsNullOrEmpty(u.UserInfo) || !string.IsNullOrEmpty(u.Fragment))
   Fail("invalid_url","只接受不带密码和片段的完整网址。");
  u=new Uri(x); var b=new Uri(baseUrl);
  // A URL with the same scheme and authority as baseUrl is accepted here, even over http, and
  // skips the public-host checks below.
  if (u.Authority==b.Authority && u.Scheme==b.Scheme) return;
  if (u.Scheme!="https" || u.IsLoopback || !u.Host.Contains('.') ||
   u.Host.EndsWith(".local",StringComparison.OrdinalIgnoreCase) ||
   u.Host.EndsWith(".internal",StringComparison.OrdinalIgnoreCase))
   Fail("unsafe_url","外部入口必须是公共 HTTPS 地址。");
  if (IPAddress.TryParse(u.Host,out var ip) && IsPrivate(ip))
   Fail("unsafe_url","不允许私网、特殊用途或链路本地地址。");
 }
 static bool IsPrivate(IPAddress ip)
 { var b=ip.GetAddressBytes();
  // Any non-IPv4 address counts as private. Otherwise this blocks 0/8, 10/8, 127/8, 169.254/16,
  // 172.16/12, 192.168/16, 100.64/10 and everything from 224 upward.
  return ip.AddressFamily!=AddressFamily.InterNetwork || b[0]==0 || b[0]==10 ||
   b[0]==127 || (b[0]==169 && b[1]==254) || (b[0]==172 && b[1]>=16 && b[1]<=31) ||
   (b[0]==192 && b[1]==168) || (b[0]==100 && b[1]>=64 && b[1]<=127) || b[0]>=224; }
 /// <summary>
 /// DoesNotReturn lets the compiler's flow analysis treat code after a Fail call as unreachable.
 /// </summary>
 [DoesNotReturn] public static void Fail(string code,string message,int status=400)=>
  throw new ApiFault(status,code,message);
 /// <summary>
 /// A ValidUntil that cannot be parsed never expires. An expiry equal to the current time counts as
 /// expired.
 /// </summary>
 public static bool PriceExpired(Price p)=>p.ValidUntil is not null &&
  DateTimeOffset.TryParse(p.ValidUntil,out var exp) && exp<=DateTimeOffset.UtcNow;
 public static string PriceLabel(Price p)
 {
  if (PriceExpired(p)) return "价目已过期 · 请重新确认";
  // AmountMinor is divided by 100, and 0.## drops trailing zeros. For example, 1250 gives "CNY
  // 12.5 / unit" and 1200 gives "CNY 12". A null amount shows 0, and an unrecognised mode falls to
  // the inquiry label.
  return p.Mode switch {
   "free"=>"免费", "fixed"=>$"{p.Currency} {p.AmountMinor.GetValueOrDefault()/100m:0.##} / {p.Unit}",
   "metered"=>"按量计费", _=>"需要询价" };
 }
 /// <summary>
 /// Unlike the other keys here, "all" names no single category.
 /// </summary>
 public static readonly Dictionary<string,string> Categories=new() {
  ["all"]="全部能力",["images"]="图像与创作",["development"]="开发与数据",
  ["games"]="游戏与互动",["physical"]="实体与人工"};
 public static readonly Dictionary<string,string> Runtimes=new() {
  ["task_isolated"]="独立任务",["persistent_identity"]="账号任务",
  ["remote_service"]="云端服务",
  ["shared_session"]="共享房间",["human_or_physical"]="人工 / 实体"};
}
