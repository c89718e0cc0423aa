namespace DaldeLio;

/// <summary>
/// A single action to create at most a bounded number of unrelated captures
/// from one prepared batch.  This is deliberately an action facade: later
/// requests stay claimable and are never described as part of one workflow.
/// </summary>
public sealed record NormalCaptureBatchBudget(
    string BatchId, int MaximumRequests, long MaximumBytes);
