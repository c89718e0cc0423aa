/*
 * Immutable records describing a standing permission with its expiry, call and input-size limits,
 * a task's request to use one for an input, and the grant returned.
 */
using System.Text.Json;

namespace CalbeNix.Node;

public sealed record StandingPermission(string PermissionId,string PrincipalId,string ExposureId,string ExposureDigest,string ServiceId,string ServiceVersion,string Action,DateTimeOffset ExpiresAt,int MaximumCalls,long MaximumInputBytes,int AcceptedCalls,bool Revoked);
public sealed record TaskPermissionRequest(string ContractVersion,string PermissionId,string InputRef);
/// <summary>
/// Record equality compares DataRecipients by array reference, not by element.
/// </summary>
public sealed record TaskPermissionResult(string ContractVersion,string GrantId,string PermissionId,string InputRef,string ServiceId,string ServiceVersion,string Action,DateTimeOffset ExpiresAt,string[] DataRecipients,NodeMoney MaximumCap,bool Replayed);
