namespace CalbeNix.Node;

/// <summary>State is held, prepared, bound, unknown, released or rejected; Replayed marks a repeated request key.</summary>
public sealed record BudgetReservation(string ReservationId, string BudgetId, string RequestKey, string ProviderNodeId,
    long AmountMinor, string State, string? OrderRef, bool Replayed);
public sealed record BuyerBudgetSummary(string BudgetId, string BuyerId, string Currency, long LimitMinor, long ReservedMinor,
    long SpentMinor, long Revision, long Reservations, long PreparedOutbox);
public sealed record BudgetBackupSummary(string RelativeFile, long Budgets, long Reservations, long OutboxItems);

/// <summary>The signed account tools the local MCP bridge may call; names go on the wire in snake case.</summary>
public enum LocalAccountTool
{
    SearchServices,
    GetService,
    StartTask,
    GetTaskStatus,
    CollectTaskResult,
    CreateCandidateSnapshot,
    SendProposalInquiry,
    ListSentInquiries,
    ReadProposalInbox,
    ReplyProposal,
    AckProposalItem,
    ExportProposalReplies,
    RecordProposalOutcome
}

/// <summary>Connector WebSocket messages sent by the node (siblings of H1Dispatch and H1TaskResult).</summary>
public sealed record H1Hello(string Type, string NodeId);
public sealed record H1Revoke(string Type);
public sealed record H1Progress(string Type, string TaskId);
public sealed record H1Ping(string Type);

/// <summary>An owner-approved read-only loopback endpoint: GET or POST, input schema, 1 to 15 second timeout.</summary>
internal sealed record LocalReadonlyEndpoint(Uri Endpoint, string Method, System.Text.Json.JsonElement InputSchema, int TimeoutSeconds);
/// <summary>The validated JSON value returned by the endpoint and its SHA-256.</summary>
internal sealed record LocalReadonlyResult(byte[] Bytes, string Digest);
