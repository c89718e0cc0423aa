/*
 * Defines the error body a node returns and an exception carrying the same fields plus a numeric
 * status.
 */
namespace CalbeNix.Node;

public sealed record NodeError(string Code, string SafeMessage, bool Retryable, string NextAction, string CorrelationId);

/// <summary>
/// The safe message also becomes the exception Message, and retryable defaults to false.
/// </summary>
public sealed class NodeFault(
    int status,
    string code,
    string safeMessage,
    bool retryable = false,
    string nextAction = "修正请求后再试。",
    Exception? innerException = null) : Exception(safeMessage, innerException)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
    public string SafeMessage { get; } = safeMessage;
    public bool Retryable { get; } = retryable;
    public string NextAction { get; } = nextAction;
}
