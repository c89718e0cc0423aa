/*
 * Declares immutable records for browser handshake, invitation, session and plan data; the first
 * three are public, while the session and plan records are internal to the assembly.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalbeNix.Node;

public sealed record BrowserHandshakeStatus(string RequestRef, string State, DateTimeOffset CreatedAt, DateTimeOffset ExpiresAt, string? ClientId, bool SessionEstablished);

/// <summary>
/// ApprovedScope and ServiceExpiresAt default to null, and when null they are left out of written
/// JSON entirely rather than emitted as null.
/// </summary>
public sealed record BrowserHandshakeReview(
    string RequestRef,
    ClientAccessReview Access,
    DateTimeOffset ExpiresAt,
    string ReviewDigest,
    bool AlreadyApproved = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ClientScopeReview? ApprovedScope = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateTimeOffset? ServiceExpiresAt = null);

public sealed record BrowserInvitation(string Code, DateTimeOffset ExpiresAt, string PrincipalId);

internal sealed record BrowserSession(string SessionId, string PrincipalId, string Credential, DateTimeOffset ExpiresAt);

internal sealed record BrowserPlan(string PlanId, string PrincipalId, string ServiceId, string PermissionId, QuoteResponse Quote, TaskPermissionResult Permission, DateTimeOffset ExpiresAt, bool Approved, OrderAck Order);
