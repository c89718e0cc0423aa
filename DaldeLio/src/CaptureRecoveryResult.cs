/*
 * Defines an immutable positional record whose constructor parameters become properties that
 * System.Text.Json serializes as one result object.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json.Serialization;

namespace DaldeLio;

/// <summary>
/// Trailing parameters default to false, "unknown", true and 0, so callers may omit them; the last
/// two properties are left out of JSON output whenever they are null.
/// </summary>
internal sealed record CaptureRecoveryResult(
    string Schema,
    string State,
    string ErrorCode,
    string? Sid,
    string? LastCompletedStage,
    bool MutationAttempted,
    bool AdoptionAuthorized,
    bool AdoptedCurrentScope,
    bool PasswordResetAttempted,
    bool CredentialReady,
    bool CurrentBatchTokenVerified,
    bool? CredentialNotRetained,
    string CredentialState,
    bool JournalPreserved,
    bool ExecutionReady = false,
    string HistoricalCreationOwnership = "unknown",
    bool AccountRetained = true,
    int SourceRequests = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    CaptureAccessDiagnostic? AccessDiagnostic = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    uint? PasswordSetNativeStatus = null);
