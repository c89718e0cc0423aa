/*
 * Two immutable records hold a planned service request's details and, separately, its progress,
 * with both carrying a PlanId string.
 */
namespace CalbeNix.Node;
public sealed record BuyerJourneyPlan(string PlanId, string Directory, string PublicServiceId, long RecordRevision, string NodeId, string Endpoint, string ServiceId, string ServiceVersion, string PermissionId, string InputSha256, long InputBytes, string[] Columns, string[] DataRecipients, NodeMoney MaximumCap, DateTimeOffset ExpiresAt, string InputSummary, string OutputSummary, string Verification, string[] StopConditions);
/// <summary>
/// Progress pairs the order acknowledgement and task view with the private result file string.
/// </summary>
public sealed record BuyerJourneyProgress(string PlanId, OrderAck Order, TaskView Task, string PrivateResultFile);
