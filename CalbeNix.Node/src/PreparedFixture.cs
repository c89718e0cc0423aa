/*
 * Carries the claim, directory, identity and approved configuration together.
 */
namespace CalbeNix.Node;
public sealed record PreparedFixture(ExecutionClaim Claim, string Directory, ExecutionIdentity Identity, ApprovedAdapterConfig Config, string ApprovedCustomerRoot);
