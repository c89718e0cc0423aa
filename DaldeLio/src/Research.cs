/*
 * Immutable positional records describing a research task, one recorded trace item and aggregate
 * counts; they hold data only, with no behaviour or shared state.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DaldeLio;

/// <summary>
/// Callers that omit ExecutionState get fixed text saying the site runs nothing itself.
/// </summary>
public sealed record ResearchTaskView(
    string TaskId,
    string PrincipalRef,
    CandidateNeedRef NeedRef,
    string Status,
    int Version,
    string GoalSummary,
    string SharingMode,
    ResearchBudget Budget,
    ResearchCheckpoint Checkpoint,
    string CreatedAt,
    string UpdatedAt,
    string ExpiresAt,
    bool TestOnly,
    string ExecutionState = "No site executor; resume hands the saved contract to the owner's AI");

/// <summary>
/// Sequence orders trace items; nullable fields may be absent for a given action.
/// </summary>
public sealed record ResearchTraceView(
    string TraceItemId, long Sequence, string ActorType, string ActionType,
    string? SourceUrl, string? SourceHost, string? ParentTraceItemId,
    string? ServiceId, string? EvidenceRef, string? ResultStatus,
    ResearchTraceInput Record, int Depth, string CreatedAt);

/// <summary>
/// Unless supplied, SiteVerifiedReads stays zero and ExternalComputeUsage reports "unknown", kept
/// apart from AgentReportedReads.
/// </summary>
public sealed record ResearchStatistics(
    long RecordedItems, long RecordedSourceUrls, long AgentReportedReads,
    long CandidateInclusions, long CandidateExclusions, long MaxRecordedDepth,
    long SiteVerifiedReads = 0,
    string ExternalComputeUsage = "unknown; site does not measure the owner's external AI");
