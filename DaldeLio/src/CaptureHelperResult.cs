/*
 * Immutable record of a process's state, ids, images and exit details; System.Text.Json omits Body
 * when serializing it.
 */
using System;
using System.Text.Json.Serialization;

namespace DaldeLio;

/// <summary>
/// Record equality compares every positional value, including Body, even though Body is never
/// serialized.
/// </summary>
internal sealed record CaptureHelperResult(
    string State,
    string Failure,
    int DeadlineSeconds,
    int? Pid,
    DateTimeOffset? StartedUtc,
    string ExpectedImage,
    string ActualImage,
    int? ParentPid,
    bool JobAssigned,
    bool ExitConfirmed,
    int? ExitCode,
    bool TerminationRequested,
    string CleanupError,
    [property: JsonIgnore] string? Body = null);
