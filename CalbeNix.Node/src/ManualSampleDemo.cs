/*
 * Immutable record shapes describing a simulated manual sample case and a shared room, each
 * carrying a contract version, state, revision, expiry, an event list and flags that mark the data
 * as simulated.
 */
namespace CalbeNix.Node;

/// <summary>
/// Generated record equality compares the Events array by reference, so two views with identical
/// fields but separately built arrays are not equal.
/// </summary>
public sealed record ManualSampleView(
  string ContractVersion,
  string CaseId,
  string BuyerPrincipalId,
  string ProviderPrincipalId,
  string State,
  long Revision,
  string Description,
  string QuoteSummary,
  string TermsDigest,
  string ScheduleSummary,
  string DeliverySummary,
  DateTimeOffset ExpiresAt,
  bool Simulated,
  bool PhysicalActionPerformed,
  bool RealPaymentEnabled,
  SampleEvent[] Events);

public sealed record SampleRoomMember(string PrincipalId, string State);

public sealed record SharedRoomView(
  string ContractVersion,
  string RoomId,
  string OwnerPrincipalId,
  string Label,
  string State,
  long Revision,
  long SharedValue,
  DateTimeOffset ExpiresAt,
  SampleRoomMember[] Members,
  SampleEvent[] Events,
  bool Simulated,
  bool SeparateVirtualMachines);
