/*
 * Defines immutable positional records for research trace data: single trace items, an append
 * batch tied to a task and an expected version, a paged read request, tool version details and
 * recipe steps. Leading parameters are required, and the optional ones mostly default to null.
 */
using System;

namespace DaldeLio;

public sealed record ResearchTraceInput(
    string ClientKey,
    string ActionType,
    string? SourceUrl = null,
    string? Title = null,
    DateTimeOffset? VisitedAt = null,
    string? ParentTraceItemId = null,
    string? ServiceId = null,
    int? ServiceRevision = null,
    string? EvidenceRef = null,
    string? SourceVersion = null,
    string? ContentSha256 = null,
    string? Locator = null,
    string? ResultStatus = null,
    string? TechnicalReason = null,
    ResearchPublicFact? PublicFact = null);

public sealed record ResearchAppend(
    string TaskId,
    int ExpectedVersion,
    ResearchTraceInput[] Items,
    ResearchCheckpoint? Checkpoint = null);

/// <summary>
/// When the paging values are omitted, the read uses After = 0 and Limit = 50.
/// </summary>
public sealed record ResearchRead(
    string TaskId,
    long After = 0,
    int Limit = 50);

public sealed record ResearchToolVersion(
    string Name,
    string Version,
    string? ServiceId = null,
    int? CardRevision = null,
    string? ProfileId = null);

public sealed record ResearchRecipeStep(
    string Action,
    string[] EvidenceRefs);
