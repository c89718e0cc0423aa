/*
 * Immutable records for publication review outcomes, revisions, per-service status and batch
 * progress; their only logic is forwarding and derived flags.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace DaldeLio;

public sealed record PublicationReviewResult(
    PublicationReviewTask Task,
    bool Applied,
    string State)
{
    /// <summary>
    /// Forwards identity fields from the wrapped task so callers need not reach into Task.
    /// </summary>
    public string ReviewId => Task.ReviewId;
    public int Version => Task.Version;
    public string Decision => Task.Decision;
}

public sealed record PublicationPublicRevision(
    int Revision,
    string ContentHash,
    string? LegacyCardJson,
    bool Eligible,
    string Decision,
    string ReasonCode,
    string TechnicalState,
    DateTimeOffset? ValidUntil,
    string RawBody,
    string CardType,
    string PolicyVersion,
    long Generation)
{
    /// <summary>
    /// True only for these two reason codes; every other code counts as not provisional.
    /// </summary>
    public bool Provisional => ReasonCode is "legacy_provisional" or "provisional_allow";
    /// <summary>
    /// Needs both a completed technical state and a non-provisional reason, so a completed
    /// provisional revision is still not fully reviewed.
    /// </summary>
    public bool FullyReviewed => TechnicalState == "completed" && !Provisional;
}

public sealed record PublicationReviewStatus(
    string ServiceId,
    bool Initialized,
    int Revision,
    string ContentHash,
    long Generation,
    int Version,
    int? PublishedRevision,
    PublicationReviewTask? Review,
    bool Eligible);

public sealed record PublicationPolicyBatch(
    int Processed,
    int RemainingAtLeast,
    bool AtLimit,
    string? LastReviewId);
