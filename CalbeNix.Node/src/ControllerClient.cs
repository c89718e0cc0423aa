/*
 * Data records for controller calls: idempotent quote and cancel results that carry a replay flag,
 * a cancel request with optional contract version and reason code, and a snapshot of node
 * lifecycle counters.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace CalbeNix.Node;

public sealed record IdempotentQuoteResult(
    QuoteResponse Quote,
    bool Replayed);

public sealed record CancelRequest(string? ContractVersion, string? ReasonCode);

public sealed record IdempotentCancelResult(
    TaskView Task,
    bool Replayed);

/// <summary>
/// Draining is the only member with a default, so positional construction that stops after
/// RequiredActions yields false for it.
/// </summary>
public sealed record NodeLifecycleStatus(
    bool Paused,
    long Revision,
    string UpdatedAt,
    long UnfinishedTasks,
    long QueuedTasks,
    long ActiveSlots,
    long PossibleExecutionTasks,
    long PendingOutbox,
    long HeldReservations,
    bool ExitPreflightClear,
    string[] RequiredActions,
    bool Draining = false);
