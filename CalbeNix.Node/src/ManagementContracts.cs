/*
 * Declares immutable positional records for grant-based authorization data: a grant, a probe
 * request naming a grant, a decision and a principal's credential summary.
 */
namespace CalbeNix.Node;

/// <summary>
/// Array fields take part in record equality by reference, so grants with equal scope contents in
/// different arrays are unequal.
/// </summary>
public sealed record ManagementGrant(string GrantId, string PrincipalId, string ServiceId, string ServiceVersion, string Action, string[] ObjectScope, string Currency, long MaxAmountMinor, int RemainingUses, DateTimeOffset ExpiresAt, string[] DataRecipients, bool AllowDelegation = false);
public sealed record ProbeRequest(string ContractVersion, string GrantId, string BuyerId, string ServiceId, string ServiceVersion, string Action, string ObjectId, string Currency, long AmountMinor, string[] DataRecipients, bool Delegated = false);
public sealed record ProbeDecision(string ContractVersion, string PrincipalId, string GrantId, long CredentialEpoch, bool Authorized, bool Executed, int RemainingUses);
/// <summary>
/// CredentialExpiresAt may be null, leaving no expiry set.
/// </summary>
public sealed record PrincipalSummary(string PrincipalId, long CredentialEpoch, bool Revoked, DateTimeOffset? CredentialExpiresAt);
