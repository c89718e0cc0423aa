/*
 * Result shapes for activity reporting: a usage summary with nullable call counts, per-currency
 * revenue in minor units and an optional scope, wrapped in a report result that flags duplicates.
 */
using System.Text.Json;

namespace DaldeLio;

public sealed record ActivityScope(
    DateTimeOffset? OccurredFrom,
    DateTimeOffset? OccurredThrough,
    long? CancelledCalls,
    long ReportsWithoutVersion,
    long ReportsWithoutCategory,
    IReadOnlyList<ActivityGroup> Groups);

public sealed record RevenueTotal(
    string Currency,
    long GrossMinor,
    long RefundMinor,
    long FeesMinor,
    long NetMinor);

public sealed record UsageSummary(
    long DirectoryReads,
    long? CompletedCalls,
    long? FailedCalls,
    DateTimeOffset? LastCalledAt,
    IReadOnlyList<RevenueTotal> RevenueTotals,
    string ReportingStatus)
{
    /// <summary>
    /// Settable after construction, unlike the positional members.
    /// </summary>
    public ActivityScope? Scope { get; set; }
}

public sealed record ActivityReportResult(string EventId, bool Duplicate, UsageSummary Usage);
