/*
 * Two immutable records: a receipt tying a source and batch to its HTTP attempts, usage, an
 * optional previous-receipt hash and its own SHA-256 string, and an allocation pairing attempt
 * counts with their ceilings.
 */
namespace DaldeLio;

public sealed record DeepInspectionReceipt(
    string SourceUrl,
    string Batch,
    DateTimeOffset? EndedAt,
    string? PreviousAttemptId,
    string? SupplementReason,
    string? PreviousReceiptSha256,
    DeepInspectionUsage Usage,
    DeepInspectionHttpAttempt[] Requests,
    string Sha256);

public sealed record DeepInspectionAllocation(
    int AttemptCount,
    int SupplementAttempts,
    int HttpAttempts,
    int DistinctSourceIdentities,
    int AttemptCeiling,
    int SupplementCeiling,
    int HttpCeiling,
    int QualifiedTarget,
    int? QualifiedCardCount)
{
    public int DiagnosticAttempts { get; init; }
    /// <summary>
    /// Fixed at one, unlike the other ceilings, which are set at construction.
    /// </summary>
    public int DiagnosticCeiling => 1;
}
