/*
 * Immutable data records for creating or linking a cooperation, resolving a content issue,
 * recording a cooperation event, and describing a stored catalog fact.
 */
using System.Text.Json;

namespace DaldeLio;

public sealed record ContentIssueResolution(
    int ExpectedVersion,
    string Decision,
    string ReasonCode);

public sealed record CooperationCreate(
    string? IdempotencyKey,
    string ServiceId,
    string? NeedSummary = null);

public sealed record CooperationLink(string? IdempotencyKey);

/// <summary>
/// As a positional record, two facts compare equal only when every field matches, so a change to
/// Revision, Digest or Active alone makes them unequal.
/// </summary>
public sealed record CatalogFact(
    string EventId,
    string CooperationId,
    string Kind,
    string Outcome,
    DateTimeOffset OccurredAt,
    DateTimeOffset ReceivedAt,
    string? Summary,
    string? ReporterRole,
    string SourceKind,
    int Revision,
    string Digest,
    string? SupersedesEventId,
    bool Active);

public sealed record CooperationEventRequest
{
    /// <summary>
    /// Starts as an empty string, not null, when no value is given.
    /// </summary>
    public string IdempotencyKey { get; init; } = "";
    public string Kind { get; init; } = "";
    public string? Outcome { get; init; }
    /// <summary>
    /// Not nullable, so an omitted value stays at default(DateTimeOffset).
    /// </summary>
    public DateTimeOffset OccurredAt { get; init; }
    public string? Summary { get; init; }
    public string? SupersedesEventId { get; init; }
    public string? TargetEventId { get; init; }
    public int? TargetRevision { get; init; }
    public string? TargetDigest { get; init; }
    public bool? Agree { get; init; }
}
