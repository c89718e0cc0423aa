/*
 * Immutable record pairing a task and attempt with a state and result-released flag.
 */
namespace CalbeNix.Node;

public sealed record FixedHttpReconcileResult(string TaskId, string AttemptId, string State, bool ResultReleased);
