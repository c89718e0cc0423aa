/*
 * Pairs a management grant with a flag saying whether it is revoked.
 */
namespace CalbeNix.Node;

public sealed record GrantSummary(ManagementGrant Grant, bool Revoked);
