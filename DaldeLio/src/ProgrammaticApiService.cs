/*
 * Holds a fault exception and an immutable job lease record.
 */
namespace DaldeLio;

/// <summary>
/// The point string becomes the exception message.
/// </summary>
public sealed class ProgrammaticFixtureFaultException(string point) : Exception(point);

public sealed record ProgrammaticJobLease(
    string Id,
    string RunId,
    int Generation,
    string SourceVersion,
    ProgrammaticCandidate Candidate,
    string RequestId);
