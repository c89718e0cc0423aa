/*
 * Declares three positional records for capture recovery, an inspection result, an adoption record
 * and a journal event, which hold values only and compare by value across all their fields.
 */
using System;

namespace DaldeLio;

internal sealed record CaptureRecoveryInspection(
    CapturePrepManager Manager,
    CapturePrepAccount Account,
    bool OriginalEvidenceVerified,
    bool ProtectedStateVerified,
    bool OutputsAbsent);

internal sealed record CaptureRecoveryAdoption(
    string Schema,
    string Machine,
    string Account,
    string Sid,
    string ScopeSha256,
    bool AdoptionAuthorized,
    bool PasswordResetOnceAuthorized,
    string HistoricalCreationOwnership,
    DateTimeOffset AtUtc,
    bool ExecutionReady);

/// <summary>
/// CredentialNotRetained is the only nullable flag, so an event can leave it unset while
/// CredentialReady always has a value.
/// </summary>
internal sealed record CaptureRecoveryJournalEvent(
    string Schema,
    string Stage,
    string Sid,
    string ErrorCode,
    DateTimeOffset AtUtc,
    bool ExecutionReady,
    bool? CredentialNotRetained,
    bool CredentialReady);
