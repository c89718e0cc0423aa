/*
 * Runs one Windows process inside a Job object and turns its run into a single BoundaryResult.
 * Begin starts MonitorAsync, which reads stdout and stderr through two DrainAsync tasks while a 20
 * ms loop polls for exit. It also enforces a 60-second timeout and a 65536-byte cap on each
 * stream. RequestStop can be reached from the drains, the cancellation token, CancelAsync and
 * DisposeAsync; it records the first stop code under the gate lock and terminates the whole Job.
 * At the end, the finally block captures the Job counters and disposes the owned handles under the
 * lock, then sets Completion, which therefore finishes only after Begin has run.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;
using static CalbeNix.Node.WindowsExecutionBoundary;

namespace CalbeNix.Node;

[SupportedOSPlatform("windows")]
public sealed class BoundaryExecution : IAsyncDisposable
{
    public int ProcessId { get; }
    public DateTimeOffset StartedAt { get; }
    public string ObservedSid { get; }
    public Task<BoundaryResult> Completion => completion.Task;

    private readonly SafeKernelHandle job;
    private readonly SafeKernelHandle process;
    private readonly OwnedJobResourceMonitor resourceMonitor;
    private readonly FileStream input;
    private readonly FileStream output;
    private readonly FileStream error;
    private readonly FileStream executablePin;
    private readonly FileStream dllPin;
    /// <summary>
    /// Guards stopCode, inputReleased, disposed and parentTerminationRequested, and also the final
    /// capture-and-dispose step, so stop requests from several threads cannot use handles after
    /// they are closed.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Continuations of callers awaiting Completion, such as CancelAsync and DisposeAsync, do not
    /// run inline on the monitor thread when TrySetResult is called.
    /// </summary>
    private readonly TaskCompletionSource<BoundaryResult> completion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource drainCancellation = new();
    /// <summary>
    /// The first reason wins because of ??=, so later requests never overwrite it.
    /// </summary>
    private string? stopCode;
    private bool inputReleased;
    private bool disposed;
    /// <summary>
    /// Passed to resourceMonitor.Capture so the evidence knows a parent-side termination was
    /// requested.
    /// </summary>
    private bool parentTerminationRequested;

    internal BoundaryExecution(
        SafeKernelHandle job, SafeKernelHandle process, OwnedJobResourceMonitor resourceMonitor,
        FileStream input, FileStream output, FileStream error,
        FileStream executablePin, FileStream dllPin, int processId, DateTimeOffset startedAt,
        string observedSid)
    {
        this.job = job; this.process = process; this.input = input; this.output = output;
        this.error = error; this.resourceMonitor = resourceMonitor; this.executablePin = executablePin; this.dllPin = dllPin;
        ProcessId = processId; StartedAt = startedAt; ObservedSid = observedSid;
    }

    /// <summary>
    /// Closes the child's stdin once; the flag stops a second dispose from this path.
    /// </summary>
    public void ReleaseInput()
    {
        lock (gate)
        {
            if (inputReleased) return;
            inputReleased = true;
            input.Dispose();
        }
    }

    public async Task CancelAsync()
    {
        RequestStop("execution_cancelled");
        await Completion.ConfigureAwait(false);
    }

    /// <summary>
    /// The task is discarded, so the outcome can be observed only through Completion.
    /// </summary>
    internal void Begin(CancellationToken cancellationToken) => _ = MonitorAsync(cancellationToken);

    private void RequestStop(string code)
    {
        lock (gate)
        {
            // Once the handles are disposed or a result exists, stop requests become no-ops.
            if (disposed || Completion.IsCompleted) return;
            stopCode ??= code;
            parentTerminationRequested = true;
            // requirements.md GRIT-07.2: terminate the whole boundary first and
            // refuse stdin immediately; cooperative proxy/pipe closure is only a
            // bounded fallback for descendants that outlive Job termination.
            if (Native.TerminateJobObject(job, 1)) ReleaseInput();
        }
    }

    /// <summary>
    /// Reads until end of stream and counts every byte, but keeps at most 65536 bytes when
    /// keepBytes is set. Reading continues past the cap so the pipe keeps draining and the count
    /// stays exact. For example, with count 65000 and a read of 4096, 536 bytes are kept, count
    /// becomes 69096 and a limit stop is requested.
    /// </summary>
    private async Task<(byte[] Bytes, long Count, bool Failed)> DrainAsync(FileStream stream, bool keepBytes)
    {
        using var retained = keepBytes ? new MemoryStream() : null;
        var buffer = new byte[4096];
        long count = 0;
        try
        {
            while (true)
            {
                var read = await stream.ReadAsync(buffer, drainCancellation.Token).ConfigureAwait(false);
                if (read == 0) break;
                var allowance = Math.Max(0, 65536 - count);
                // Math.Min keeps the length at or below read (at most 4096), so the checked int
                // cast cannot overflow.
                if (keepBytes && allowance > 0) retained!.Write(buffer, 0, checked((int)Math.Min(allowance, read)));
                count += read;
                // Fires on every read past the cap; later calls keep the first stop code.
                if (count > 65536) RequestStop(keepBytes ? "stdout_limit_exceeded" : "stderr_limit_exceeded");
            }
            return (retained?.ToArray() ?? [], count, false);
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or OperationCanceledException)
        {
            // Cancellation and disposal from the monitor's fallback also end up here, so they
            // report worker_pipe_failed unless an earlier code exists.
            RequestStop("worker_pipe_failed");
            return (retained?.ToArray() ?? [], count, true);
        }
    }

    private async Task MonitorAsync(CancellationToken cancellationToken)
    {
        // Draining starts before polling, so output is consumed while the loop waits for exit.
        var outputTask = DrainAsync(output, keepBytes: true);
        var errorTask = DrainAsync(error, keepBytes: false);
        using var _ = cancellationToken.Register(() => RequestStop("execution_cancelled"));
        BoundaryResult result;
        var timer = Stopwatch.StartNew();
        var exited = false;
        int? exitCode = null;
        OwnedJobResourceEvidence? resources = null;
        var cleanupFailed = false;
        try
        {
            try
            {
                while (true)
                {
                    resourceMonitor.Drain();
                    // A zero timeout makes this a non-blocking poll: 0 means the process is
                    // signalled, 0x102 (WAIT_TIMEOUT) means it is still running, and any other
                    // value is a wait failure.
                    var wait = Native.WaitForSingleObject(process, 0);
                    if (wait == 0)
                    {
                        // requirements.md GRIT-08: sampling is bounded and the
                        // stopped Job object, not CPU/memory sampling, is the
                        // stop authority for already-started descendants.
                        if (Native.JobStopped(job)) { exited = true; break; }
                        // The parent has exited but the Job has not stopped, so descendants
                        // remain; terminating the Job lets a later iteration see it as stopped.
                        RequestStop("worker_descendants_remaining");
                    }
                    else if (wait != 0x102) RequestStop("worker_wait_failed");
                    // After 60 s a timeout is requested, and polling continues until 65 s so
                    // termination can be confirmed; if it is not, exited stays false.
                    if (timer.Elapsed >= TimeSpan.FromSeconds(60)) RequestStop("execution_timeout");
                    if (timer.Elapsed >= TimeSpan.FromSeconds(65)) break;
                    await Task.Delay(20).ConfigureAwait(false);
                }
                // If GetExitCodeProcess fails, exitCode stays null, and null counts as
                // worker_exit_failed below.
                if (exited && Native.GetExitCodeProcess(process, out var parsedExitCode)) exitCode = (int)parsedExitCode;

                var drained = Task.WhenAll(outputTask, errorTask);
                // The pipes get 5 s to reach end of stream. If they do not, reads are cancelled,
                // the streams are closed, the run is treated as unconfirmed, and the drains get 2
                // s more to unwind.
                var capture = await Task.WhenAny(drained, Task.Delay(TimeSpan.FromSeconds(5))).ConfigureAwait(false);
                if (!ReferenceEquals(capture, drained))
                {
                    RequestStop("worker_pipe_stop_unconfirmed");
                    drainCancellation.Cancel();
                    Native.CancelIoEx(output.SafeFileHandle, IntPtr.Zero);
                    Native.CancelIoEx(error.SafeFileHandle, IntPtr.Zero);
                    output.Dispose(); error.Dispose(); exited = false;
                    capture = await Task.WhenAny(drained, Task.Delay(TimeSpan.FromSeconds(2))).ConfigureAwait(false);
                }
                // A drain that is still running or has faulted counts as failed with no bytes.
                var start = outputTask.IsCompletedSuccessfully ? outputTask.Result : ([], 0L, true);
                var finish = errorTask.IsCompletedSuccessfully ? errorTask.Result : ([], 0L, true);
                string? stopReason;
                lock (gate) stopReason = stopCode;
                // An unconfirmed stop overrides every recorded code, then pipe failure, then a
                // nonzero exit. For example, exited with code 3 and no stopCode gives
                // worker_exit_failed and the state "failed".
                if (!exited) stopReason = "worker_stop_unconfirmed";
                else if (start.Failed || finish.Failed) stopReason ??= "worker_pipe_failed";
                else if (exitCode is not 0) stopReason ??= "worker_exit_failed";
                // Only cancellation and timeout get their own states; limits and other codes map
                // to "failed".
                var state = stopReason is null ? "completed" :
                    stopReason == "execution_cancelled" ? "cancelled" :
                    stopReason == "execution_timeout" ? "timed_out" : "failed";
                result = new BoundaryResult(state, exitCode, start.Bytes, start.Count, finish.Count, stopReason, exited, DateTimeOffset.UtcNow);
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException or InvalidOperationException)
            {
                RequestStop("execution_monitor_failed");
                // Any monitor fault is reported as an unconfirmed stop with no output.
                result = new BoundaryResult("failed", null, [], 0, 0, "worker_stop_unconfirmed", false, DateTimeOffset.UtcNow);
            }
        }
        finally
        {
            // requirements.md GRIT-08: consume the last Job counters before
            // the only Job handle is closed. Capture failure marks evidence
            // unavailable; it does not create, store, or reconstruct a cost.
            lock (gate)
            {
                try { resources = resourceMonitor.Capture(job, process, parentTerminationRequested); }
                catch { resources = null; }
                // Set before disposal so any later RequestStop returns instead of calling
                // TerminateJobObject on a closed handle.
                disposed = true;
                foreach (var handle in new IDisposable[]
                {
                    job, process, resourceMonitor, input, output, error, executablePin, dllPin
                })
                {
                    // GRIT-09: a handle leaked on failed cleanup must be
                    // flagged, not laundered into "completed".
                    try { handle.Dispose(); } catch { cleanupFailed = true; }
                }
            }
        }
        // A disposal failure overrides whatever state was computed, including "completed".
        if (cleanupFailed)
            result = result with
            {
                State = "failed", SafeErrorCode = "worker_stop_unconfirmed",
                OwnedJobStopped = false
            };
        completion.TrySetResult(result with { ResourceEvidence = resources });
    }

    /// <summary>
    /// Only requests a stop and waits; the handles are closed by MonitorAsync's finally block.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (!Completion.IsCompleted) RequestStop("execution_cancelled");
        await Completion.ConfigureAwait(false);
    }
}
