/*
 * Creates an owned process through a supplied factory, then tries to stop it within a bounded wait
 * and reports what could be confirmed. The result record pairs the outcome with fixed descriptive
 * flags. Only a created process whose stop was confirmed, with no creation or cleanup failure,
 * gets the terminated state; every other case reports "unknown".
 */
namespace DaldeLio;

internal sealed record CaptureSuspendedCreateResult(
    string State,
    bool ProcessCreated,
    int? Pid,
    bool ProcessExitConfirmed,
    int? ExitCode,
    CaptureStartupFailure? StartupFailure,
    CaptureStartupFailure? CleanupFailure)
{
    /// <summary>
    /// Left out of the JSON when false, and the context below when null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool SystemImageControlRequested { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public CaptureSystemImageContext? SystemImageControl { get; init; }
    /// <summary>
    /// Computed constants, serialized with every result.
    /// </summary>
    public string Schema => "pelnoro.suspended-create-diagnostic.v1";
    public bool Diagnostic => true;
    public bool NoResume => true;
    public int SourceRequests => 0;
    public bool AutomaticRetry => false;
    public bool AccountRetained => true;
    public bool CredentialRetained => true;
    public bool RuntimeVerified => false;
}

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class CaptureSuspendedCreateDiagnostic
{
    /// <summary>
    /// stop defaults to owned.StopAndConfirm. The token and WaitAsync each allow 5 seconds, and a
    /// timeout in WaitAsync is recorded as a cleanup failure.
    /// </summary>
    internal static async Task<CaptureSuspendedCreateResult> RunAsync(Func<CaptureOwnedProcess> create,
        Func<CaptureOwnedProcess, CancellationToken, Task<(bool Confirmed, int? ExitCode)>>? stop = null)
    {
        CaptureOwnedProcess? owned = null;
        CaptureStartupFailure? failure = null;
        CaptureStartupFailure? cleanupFailure = null;
        bool confirmed = false;
        int? exit = null;
        int? pid = null;
        try
        {
            // If create throws, owned stays null, so no stop runs and pid stays null.
            owned = create();
            pid = owned.Pid;
        }
        catch (Exception error)
        {
            failure = CaptureStartup.Failure(error);
        }
        finally
        {
            if (owned is not null)
            {
                try
                {
                    using CancellationTokenSource deadline = new(TimeSpan.FromSeconds(5));
                    Task<(bool Confirmed, int? ExitCode)> stopTask = stop is null ? owned.StopAndConfirm(deadline.Token)
                        : stop(owned, deadline.Token);
                    (confirmed, exit) = await stopTask.WaitAsync(TimeSpan.FromSeconds(5));
                }
                catch (Exception error)
                {
                    // A failed stop reports the process as unconfirmed with no exit code.
                    confirmed = false;
                    exit = null;
                    cleanupFailure = CaptureStartup.Failure(error);
                }
                finally { owned.Dispose(); }
            }
        }
        // Example: a stop that times out leaves confirmed false and cleanupFailure set, so the
        // state is "unknown" while ProcessCreated is still true.
        return new(owned is not null && confirmed && failure is null && cleanupFailure is null
            ? "diagnostic_suspended_create_terminated" : "unknown", owned is not null, pid, confirmed, exit, failure, cleanupFailure);
    }
}
