/*
 * Part of NodeWorkStore: builds browser handshake status values from stored handshake rows,
 * validates object capacity limits against fixed ranges, and declares the private row records for
 * client invitations, client deliveries and browser handshakes.
 */
#pragma warning disable CA1416
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.Sqlite;

namespace CalbeNix.Node;
public sealed partial class NodeWorkStore {
 /// <summary>
 /// The status expiry comes from sessionUntil when given, else the approved review's ExpiresAt,
 /// else the request's ExpiresAt; with no sessionUntil and no review, the request expiry is used.
 /// </summary>
 private static BrowserHandshakeStatus BuildHandshakeStatus(BrowserHandshakeRow request,string state, bool established=false,DateTimeOffset? sessionUntil=null)
 {
  var review=request.ApprovedReview;
  return new(request.Reference,state,request.CreatedAt,sessionUntil ??(review?.ExpiresAt??request.ExpiresAt),
    request.ClientId,established);
 }
 /// <summary>
 /// Per-principal limits must be at least 1, node limits at least their per-principal counterpart,
 /// counts at most 1,000,000 and byte limits at most 1,099,511,627,776; any breach throws
 /// invalid_object_capacity_policy.
 /// </summary>
 internal static void ValidateObjectCapacityLimits(NodeObjectCapacityLimits value)
 {
  if(value.MaxPrincipalObjects<1 || value.MaxPrincipalObjects>1_000_000
   || value.MaxNodeObjects<value.MaxPrincipalObjects || value.MaxNodeObjects>1_000_000
   || value.MaxPrincipalBytes<1 || value.MaxPrincipalBytes>1_099_511_627_776
   || value.MaxNodeBytes<value.MaxPrincipalBytes || value.MaxNodeBytes>1_099_511_627_776
   || value.MaxBackupCount<1 || value.MaxBackupCount>100
   || value.MaxBackupBytes<1 || value.MaxBackupBytes>1_099_511_627_776)
    throw Invalid("invalid_object_capacity_policy","私有容量限制需要有效的明确上限。");
 }
 private sealed record ClientInvitationSecret(string DeliveryReference,string ClientId,string BindingId,string Code,DateTimeOffset ExpiresAt);
 private sealed record ClientDeliveryRow(string Request,string Reference,string Principal,string Digest,ClientAccessReview Review,string CodeDigest,
  byte[] Protected,DateTimeOffset Expires,bool Claimed,string? Session,bool Used,bool SessionRevoked,DateTimeOffset? SessionExpires);
 private sealed record BrowserHandshakeRow(string Reference,string CookieDigest,string BindingId,long Revision,DateTimeOffset CreatedAt,
  DateTimeOffset ExpiresAt,string? ClientId,BrowserHandshakeReview? ApprovedReview,string? DeliveryReference);
}
