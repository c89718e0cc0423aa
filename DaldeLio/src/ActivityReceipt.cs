using System.Text.Json.Serialization;

namespace DaldeLio;

/// <summary>
/// Amounts are whole minor units of Currency, as long integers, so no fractional rounding applies.
/// </summary>
public sealed class RevenueReceipt
{
    public string Currency { get; set; } = "";
    public long GrossMinor { get; set; }
    public long RefundMinor { get; set; }
    public long FeesMinor { get; set; }
}
/// <summary>
/// One use as the node's directory sync posts it: receipt_id, accepted_at, category and key carry the
/// event id, its time, the task category and the usage source.
/// </summary>
public sealed class ActivityReceipt
{
    [JsonPropertyName("receipt_id")] public string EventId { get; set; } = "";
    [JsonPropertyName("accepted_at")] public DateTimeOffset OccurredAt { get; set; }
    public string Outcome { get; set; } = "";
    public string? ServiceVersion { get; set; }
    [JsonPropertyName("category")] public string? TaskCategory { get; set; }
    [JsonPropertyName("key")] public string? UsageSource { get; set; }
    public RevenueReceipt? Revenue { get; set; }
}
public sealed class RevenueCorrection
{
    public string CorrectionId { get; set; } = "";
    /// <summary>
    /// Revision that the correction expects to replace; the result reports the new revision and
    /// whether the correction identifier was already applied.
    /// </summary>
    public int ExpectedRevision { get; set; }
    public RevenueReceipt Revenue { get; set; }
}
public sealed record RevenueCorrectionResult(string EventId, string CorrectionId, int Revision, bool Duplicate, UsageSummary Usage);
public sealed record ActivityRevenueState(string EventId, int Revision, RevenueReceipt Revenue);
/// <summary>
/// Outcome counts for one version and category pair, kept as 64-bit totals.
/// </summary>
public sealed record ActivityGroup(string? ServiceVersion, string? TaskCategory, long Succeeded, long Failed, long Cancelled)
{
    public string? UsageSource { get; init; }
}
