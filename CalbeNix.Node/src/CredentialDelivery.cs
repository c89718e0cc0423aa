/*
 * Describes a credential issued to a principal, with its epoch, expiry and delivery file.
 */
namespace CalbeNix.Node;

public sealed record CredentialDelivery(string PrincipalId, long CredentialEpoch, DateTimeOffset ExpiresAt, string RelativeDeliveryFile);
