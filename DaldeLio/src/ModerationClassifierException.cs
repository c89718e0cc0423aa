namespace DaldeLio;

/// <summary>
/// Thrown by IModerationClassifier implementations when classification fails. The
/// Code property carries a stable error code so callers can branch on it instead of
/// the unstructured message.
/// </summary>
public sealed class ModerationClassifierException : Exception
{
    /// <summary>
    /// Get-only, so the code cannot change once the exception is thrown.
    /// </summary>
    public string Code { get; }
}
