/*
 * Immutable records describing candidate snapshot requests, paging requests and the facts and
 * profile states they report. A snapshot request combines All and Any condition lists, sort fields
 * and an optional seed, and page requests name a snapshot by id and artifact hash with After and
 * Limit defaulting to 0 and 100.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaldeLio;

/// <summary>
/// Scope is left out of the serialized JSON when it is null.
/// </summary>
public sealed record CandidateCondition(
    string Key,
    JsonElement Value,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Scope = null);

public sealed record CandidateNeedRef(
    string CardId,
    int Version);

/// <summary>
/// Direction defaults to "asc" when not supplied.
/// </summary>
public sealed record CandidateSort(
    string Field,
    string Direction = "asc");

public sealed record CandidateSnapshotRequest(
    string IdempotencyKey,
    CandidateNeedRef? NeedRef = null,
    CandidateCondition[]? All = null,
    CandidateCondition[]? Any = null,
    CandidateSort[]? Sort = null,
    string? RandomSeed = null);

public sealed record CandidateSnapshotPageRequest(
    string SnapshotId,
    string ArtifactSha256,
    int After = 0,
    int Limit = 100);

public sealed record CandidatePublicFact(
    string Key,
    string State,
    JsonElement? Value,
    string Basis);

public sealed record CandidateProfileState(
    string ProfileId,
    string MatchClass,
    string[] EvidenceRefs);
