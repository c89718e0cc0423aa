/*
 * Holds the records that report deep-inspection usage and each HTTP attempt, plus a run handle
 * that passes every accounting call to a shared budget under its own id. The run remembers the
 * number returned by its latest reservation. Byte, completion and document calls act on that
 * reservation, so they must follow ReserveRequest or BeforeRequest, or they throw
 * InvalidOperationException.
 */
namespace DaldeLio;

public sealed record DeepInspectionUsage(
    string AttemptId,
    string Status,
    int HttpAttempts,
    int DecodedBytes,
    int SourceFiles,
    string Reason,
    int CumulativeCandidates,
    int CumulativeHttp,
    int ModelAttempts,
    int PaidCost,
    int ByteBudgetUsed = 0,
    int UnconfirmedRequests = 0,
    string? ProfileId = null,
    string? SourceVersion = null,
    DateTimeOffset StartedAt = default);

public sealed record DeepInspectionHttpAttempt(
    int Ordinal,
    string Url,
    string ReservedAt,
    int ByteAllowance,
    int DecodedBytes,
    string Outcome,
    int? HttpStatus,
    string? Error,
    string? RedirectUrl,
    string? CompletedAt,
    bool BytesConfirmed,
    string? ContentSha256,
    string? ContentType,
    string SourceKind)
{
    /// <summary>
    /// Leaves the diagnostic out of the serialized JSON when it is null, so attempts without a
    /// failure carry no such property.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition =
        System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public PublicSourceFailureDiagnostic? FailureDiagnostic { get; init; }
}

public sealed class DeepInspectionRun(DeepInspectionBudget budget, string id)
{
    public string Id => id;
    /// <summary>
    /// Compares by reference, so an equal but separate budget instance does not count as the owner.
    /// </summary>
    internal bool BelongsTo(DeepInspectionBudget expected) =>
        ReferenceEquals(budget, expected);

    /// <summary>
    /// Reserves a page request with a fixed allowance of 524288 bytes (512 KiB) and discards the
    /// returned number.
    /// </summary>
    public void BeforeRequest(string url) =>
        ReserveRequest(
            url,
            524288,
            "page");

    public int ReserveRequest(string url, int maximum, string kind)
    {
        var attempt = budget.ReserveRequest(id, url, maximum, kind);
        // A new reservation replaces the previous one, so later byte and completion calls no
        // longer reach the earlier request.
        current = attempt;
        return attempt;
    }

    public int RemainingDecodedBytes() =>
        budget.RemainingBytes(
            id,
            current ?? throw new InvalidOperationException("No request reserved"));

    public void OnDecodedBytes(int amount) =>
        budget.AddBytes(
            id,
            current ?? throw new InvalidOperationException("No request reserved"),
            amount);

    public void CompleteRequest(
        PublicSourceAttemptResult result,
        bool accountingFailed = false) =>
        budget.CompleteRequest(
            id,
            current ?? throw new InvalidOperationException("No request reserved"),
            result,
            accountingFailed);

    public void RecordDocument(PublicSourceRead read, bool cache = false) =>
        budget.RecordDocument(
            id,
            current ?? throw new InvalidOperationException("No request reserved"),
            read,
            cache);

    public void ReserveSourceFile() => budget.ReserveSourceFile(id);
    public void Finish(string status, string? reason = null) => budget.Finish(id, status, reason);
    public TimeSpan RemainingTime() => budget.RemainingTime(id);
    public DeepInspectionUsage Usage()
        => budget.Usage(id);
    /// <summary>
    /// Null until the first reservation; each later reservation overwrites it.
    /// </summary>
    private int? current;
}
