/*
 * Tags exceptions raised while a capture worker starts with context stored in Exception.Data, then
 * turns a tagged exception into a CaptureStartupFailure record for JSON output. Step wraps each
 * startup action and records the stage and role where it failed. TaskRegistration, Native and
 * Operation add further facts to an exception. Cleanup runs teardown actions and attaches their
 * failures to the first error instead of replacing it, and ThrowCleanup rethrows that error only
 * when no primary error exists. Failure reads every key back and falls back to stage-based
 * defaults for path, code and role.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaldeLio;

/// <summary>
/// The optional members are left out of the JSON when null, so facts that were never recorded are
/// omitted rather than written as null.
/// </summary>
internal sealed record CaptureStartupFailure(
    string State,
    string ErrorCode,
    string Stage,
    string? Path,
    string? Role,
    CaptureAccessDiagnostic? AccessDiagnostic,
    int? Win32Error,
    bool AutomaticRetry = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ApiName = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? NativeReason = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ExceptionType = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? HResult = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? TaskRegistrationAttempted = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? TaskRegistrationReturned = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] CaptureStartupFailure[]? CleanupFailures = null);

internal static class CaptureStartup
{
    /// <summary>
    /// Each key is a private object instance, so code outside this class cannot read or overwrite
    /// these Data entries by name.
    /// </summary>
    private static readonly object StageKey = new();
    private static readonly object RoleKey = new();
    private static readonly object NativeKey = new();
    private static readonly object ApiKey = new();
    private static readonly object ReasonKey = new();
    private static readonly object AttemptedKey = new();
    private static readonly object ReturnedKey = new();
    private static readonly object CleanupKey = new();

    internal static T Step<T>(string stage, Func<T> action) => Step(stage, null, action);

    internal static T Step<T>(string stage, string? role, Func<T> action)
    {
        try { return action(); }
        catch (Exception error)
        {
            // Only the innermost Step sets the stage. Outer Steps rethrow the same exception, see
            // StageKey already present, and leave it alone. The role is written only together with
            // the stage, so an outer role never pairs with an inner stage.
            if (!error.Data.Contains(StageKey))
            {
                error.Data[StageKey] = stage;
                if (role is not null) error.Data[RoleKey] = role;
            }
            throw;
        }
    }

    internal static void TaskRegistration(Exception error, bool attempted, bool returned)
    {
        // OR-ing with the stored value makes a flag sticky: after one call with attempted true, a
        // later call with false keeps it true. `is true` treats a missing key as false.
        error.Data[AttemptedKey] = attempted || error.Data[AttemptedKey] is true;
        error.Data[ReturnedKey] = returned || error.Data[ReturnedKey] is true;
    }

    /// <summary>
    /// Returns the exception to carry forward. If there is no earlier error, the cleanup error
    /// becomes it. Otherwise that error is appended to the earlier error's cleanup list. On
    /// success, first is returned unchanged.
    /// </summary>
    internal static Exception? Cleanup(Exception? first, string stage, string? role, Action action)
    {
        try { Step(stage, role, () => { action(); return true; }); }
        catch (Exception error)
        {
            if (first is null) return error;
            // Skipping the same instance keeps an exception from listing itself among its own
            // cleanup failures.
            if (!ReferenceEquals(first, error))
            {
                if (first.Data[CleanupKey] is not List<CaptureStartupFailure> failures)
                {
                    failures = [];
                    first.Data[CleanupKey] = failures;
                }
                failures.Add(Failure(error));
            }
        }
        return first;
    }

    /// <summary>
    /// ExceptionDispatchInfo rethrows while keeping the original stack trace.
    /// </summary>
    internal static void ThrowCleanup(Exception? primary, Exception? first)
    {
        if (primary is null && first is not null) ExceptionDispatchInfo.Capture(first).Throw();
    }

    internal static ApiFault Native(ApiFault error, int code)
    {
        error.Data[NativeKey] = code;
        return error;
    }

    internal static ApiFault Operation(ApiFault error, string stage, string api, int? native, string reason)
    {
        // Unlike Step, this overwrites the stage, and any Step the fault later passes through
        // keeps that value.
        error.Data[StageKey] = stage;
        error.Data[ApiKey] = api;
        error.Data[ReasonKey] = reason;
        if (native is int value) error.Data[NativeKey] = value;
        return error;
    }

    internal static CaptureStartupFailure Failure(Exception error)
    {
        var stage = error.Data[StageKey] as string ?? "runtime";
        var diagnostic = CaptureAccessDiagnostic.From(error);
        // When the diagnostic has no path, the installation and credential stages fall back to
        // fixed file paths; other stages get null.
        var path = diagnostic?.Path
            ?? (stage == "installation_read"
                ? Path.Combine(@"D:\PelnoRoResearch\PELNORO-DEEP-20261021-01\server-landing-control-01\account-preparation-01", "installation.json")
                : stage is "credential_open" or "credential_read" or "credential_unprotect"
                    ? @"D:\PelnoRoResearch\PELNORO-DEEP-20261021-01\server-landing-control-01\secrets\ZalvetiaCaptureOnce.dpapi"
                    : null);
        // An ApiFault keeps its own code. Only file-read diagnostics map the exception type to an
        // artifact code, so a FileNotFoundException from such a read gives
        // "artifact_read_file_missing". Anything else is unknown.
        var code = error is ApiFault api
            ? api.Code
            : diagnostic?.Source == "actual_file_read"
                ? error is UnauthorizedAccessException
                    ? "artifact_read_access_denied"
                    : error is FileNotFoundException
                        ? "artifact_read_file_missing"
                        : error is DirectoryNotFoundException
                            ? "artifact_read_directory_missing"
                            : error is JsonException
                                ? "artifact_parse_invalid_json"
                                : error is DecoderFallbackException
                                    ? "artifact_read_invalid_encoding"
                                    : "artifact_read_io_failed"
                : "capture_worker_startup_unknown";
        // The role comes first from the diagnostic, then from the Step tag, then from the stage.
        // For example, "token_open" gives "identity", while "credential_open" gets a path but no
        // role.
        var role = diagnostic?.Role ?? error.Data[RoleKey] as string ?? (stage == "installation_read"
            ? "installation"
            : stage is "credential_read" or "credential_unprotect"
                ? "credential"
                : stage is "batch_logon" || stage.StartsWith("token_", StringComparison.Ordinal)
                    ? "identity"
                    : null);
        return new(
            "startup_failed",
            code,
            stage,
            path,
            role,
            diagnostic,
            error.Data[NativeKey] as int? ?? diagnostic?.Win32Error,
            ApiName: error.Data[ApiKey] as string,
            NativeReason: error.Data[ReasonKey] as string,
            ExceptionType: error.GetType().FullName,
            HResult: error.HResult,
            TaskRegistrationAttempted: error.Data[AttemptedKey] as bool?,
            TaskRegistrationReturned: error.Data[ReturnedKey] as bool?,
            CleanupFailures: (error.Data[CleanupKey] as List<CaptureStartupFailure>)?.ToArray());
    }
}
