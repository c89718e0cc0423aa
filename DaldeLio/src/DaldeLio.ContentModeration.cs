/*
 * Immutable records carry moderation data: an object's identity, public JSON and owner, a decision
 * on a target, and reports and appeals that each name a target and carry an idempotency key. The
 * source record derives its target from its own identity fields.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Data.Sqlite;

namespace DaldeLio;


internal sealed record ContentObjectSource(
    string Kind,
    string ObjectId,
    int Revision,
    string ContentHash,
    string PublicJson,
    bool PublicScope,
    string? OwnerKind = null,
    string? OwnerId = null)
{
    /// <summary>
    /// Builds a new target from kind, id, revision and hash on each access, leaving out the JSON,
    /// scope and owner fields.
    /// </summary>
    internal ContentTarget Target => new(Kind, ObjectId, Revision, ContentHash);
}

public sealed record ContentDisposition(
    string DecisionId,
    ContentTarget Target,
    int Version,
    string Decision,
    string ReasonCode,
    string TechnicalState,
    string PolicyVersion,
    string Scope,
    bool Eligible,
    string? CorrectsDecisionId,
    string[] Locations,
    bool NeedsSupplement,
    DateTimeOffset? DeadlineAt)
{
    public bool FullyReviewed => false;
}

public sealed record ContentReport(
    ContentTarget Target,
    string Category,
    string EvidenceQuote,
    string IdempotencyKey);

public sealed record ContentAppeal(
    ContentTarget Target,
    string ContextKind,
    string Explanation,
    string IdempotencyKey);
