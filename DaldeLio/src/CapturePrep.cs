/*
 * Declares two immutable records for capture preparation: an inspection snapshot combining
 * manager, account and installation state with receipt and root checks, and a result record that
 * can embed that snapshot.
 */
using System.IO.Compression;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaldeLio;

/// <summary>
/// Positional record, so equality compares every component, including the nested manager, account
/// and installation values; CredentialMetadataVerified is false when omitted.
/// </summary>
internal sealed record CapturePrepInspection(
    CapturePrepManager Manager,
    CapturePrepAccount Account,
    CapturePrepInstallation Installation,
    bool ProtectedReceiptValid,
    bool NewRootsAbsent,
    string State,
    bool CredentialMetadataVerified = false);

/// <summary>
/// Only the first nine parameters are required; a result built from just those reports execution
/// and credential as not ready with CredentialState "not_checked", and AccessDiagnostic is left out
/// of JSON output while null.
/// </summary>
internal sealed record CapturePreparationResult(
    string Schema,
    string State,
    string? ErrorCode,
    string? Machine,
    string? Sid,
    string? ScopeSha256,
    bool MutationAttempted,
    string LastCompletedStage,
    bool JournalPreserved,
    CapturePrepInspection? Inspection = null,
    CapturePrepInstallation? Installation = null,
    bool ExecutionReady = false,
    bool? CredentialNotRetained = true,
    bool AccountRetained = true,
    string IdlePolicy = "enabled_batch_only",
    string FutureCredentialPolicy = "server_only_machine_dpapi_v1_no_automatic_reset_or_rotation",
    bool CurrentBatchTokenVerified = false,
    string VerificationScope = "none",
    bool CredentialReady = false,
    bool CredentialMetadataVerified = false,
    string CredentialState = "not_checked",
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    CaptureAccessDiagnostic? AccessDiagnostic = null);
