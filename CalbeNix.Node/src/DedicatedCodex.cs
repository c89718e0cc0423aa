/*
 * Records a dedicated Codex run's settings and the reconciled outcome of one attempt, with its
 * thread and turn identifiers, usage and release flag.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace CalbeNix.Node;

public sealed record DedicatedCodexConfig(
    string Model,
    int TimeoutSeconds,
    int MaxCalls,
    string PermitId,
    string PlanDigest);

public sealed record CodexReconcileResult(
    string AttemptId,
    string State,
    string? ThreadId,
    string? TurnId,
    AiUsage? Usage,
    bool BusinessResultReleased);
