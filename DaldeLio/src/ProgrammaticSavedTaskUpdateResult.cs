/*
 * Holds the outcome of a saved-task update as an immutable record: its state, error code and
 * stage, boolean progress flags, and optional exception details, before and after snapshots, and
 * diagnostic failures.
 */
using DaldeLio;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Security.Principal;

namespace DaldeLio;

/// <summary>
/// The trailing parameters have defaults, so callers supply only the details that apply.
/// </summary>
internal sealed record ProgrammaticSavedTaskUpdateResult(
    string State,
    string ErrorCode,
    string Stage,
    bool CredentialMetadataVerified,
    bool SavedCallbackInvoked,
    bool NativeUpdateAttempted,
    bool NativeUpdateReturned,
    bool Updated,
    string? ExceptionType = null,
    int? HResult = null,
    bool TaskStarted = false,
    int SourceRequests = 0,
    bool AutomaticRetry = false,
    ProgrammaticSavedTaskSnapshot? BeforeSnapshot = null,
    ProgrammaticSavedTaskSnapshot? AfterSnapshot = null,
    string? FailedCondition = null,
    ProgrammaticTaskDiagnosticFailure[]? DiagnosticFailures = null);
