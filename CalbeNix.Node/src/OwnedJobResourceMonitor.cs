/*
 * Collects resource evidence for a Windows job object. Create opens a completion port, ties it to
 * the job, and snapshots the job's configured extended limits. Drain then polls that port without
 * waiting, recording certain message codes and latching a flag when a read fails or the lifetime
 * packet cap is hit. Capture spends whatever read budget remains, queries job accounting, peak
 * memory and the process's CPU times, and marks the evidence complete only if reading ended on an
 * empty queue with no failure or cap and every query succeeded. Dispose releases the port, after
 * which Drain reads nothing.
 */
using Microsoft.Extensions.Primitives;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Native = CalbeNix.Node.WindowsExecutionBoundary.Native;

namespace CalbeNix.Node;

[SupportedOSPlatform("windows")]
internal sealed class OwnedJobResourceMonitor : IDisposable
{
    /// <summary>
    /// Lifetime cap on packets read across all Drain calls; once reached, readLimited is set, which
    /// stops further reads and rules out complete evidence.
    /// </summary>
    private const int MaximumPackets = 4096;
    private const int PacketsPerPoll = 64;
    /// <summary>
    /// Tag attached to the job's association; a packet carrying any other key latches readFailed.
    /// </summary>
    private static readonly nuint CompletionKey = 1;
    private readonly WindowsExecutionBoundary.SafeKernelHandle port;
    /// <summary>
    /// Null when the limit query in Create failed; a null here makes every Capture incomplete.
    /// </summary>
    private readonly OwnedJobLimits? limits;
    private readonly HashSet<int> limitMessages = [];
    private int packetsRead;
    /// <summary>
    /// readFailed and readLimited are never cleared once set, while queueEmpty is reset on every
    /// Drain.
    /// </summary>
    private bool readFailed;
    private bool readLimited;
    private bool queueEmpty;
    private bool disposed;

    private OwnedJobResourceMonitor(
        WindowsExecutionBoundary.SafeKernelHandle port,
        OwnedJobLimits? limits)
    {
        this.port = port;
        this.limits = limits;
    }

    internal static OwnedJobResourceMonitor Create(
        WindowsExecutionBoundary.SafeKernelHandle job)
    {
        var port = Native.CreateIoCompletionPort(
            new(-1),
            0,
            0,
            1);
        try
        {
            // Any throw in this block reaches the catch below, which disposes the port before
            // rethrowing, so a failed Create leaves no open port.
            if (port.IsInvalid)
                throw WindowsExecutionBoundary.NativeFailure(
                    "job_notification_port_failed");
            var association = new Native.AssociateCompletionPort
            {
                CompletionKey = (nint)CompletionKey,
                CompletionPort = port.DangerousGetHandle()
            };
            if (!Native.SetInformationJobObject(
                job,
                7,
                ref association,
                (uint)Marshal.SizeOf<Native.AssociateCompletionPort>()))
            {
                throw WindowsExecutionBoundary.NativeFailure(
                    "job_notification_association_failed");
            }
            // A failed limits query is not fatal: the monitor is still returned with null limits.
            OwnedJobLimits? limits = null;
            if (Native.QueryInformationJobObject(
                job,
                Native.JobObjectExtendedLimitInformation,
                out Native.ExtendedLimits extended,
                (uint)Marshal.SizeOf<Native.ExtendedLimits>(),
                0))
            {
                limits = new OwnedJobLimits(
                    extended.Basic.LimitFlags,
                    extended.Basic.PerProcessUserTimeLimit,
                    extended.Basic.PerJobUserTimeLimit,
                    extended.Basic.ActiveProcessLimit,
                    extended.ProcessMemoryLimit.ToUInt64(),
                    extended.JobMemoryLimit.ToUInt64());
            }
            return new OwnedJobResourceMonitor(port, limits);
        }
        catch
        {
            port.Dispose();
            throw;
        }
    }

    internal void Drain()
        => Drain(PacketsPerPoll);

    private void Drain(int maximumRead)
    {
        // queueEmpty is cleared on every path, so only a drain that actually reaches an empty
        // queue reports it.
        if (disposed || readFailed || readLimited)
        {
            queueEmpty = false;
            return;
        }
        queueEmpty = false;
        try
        {
            for (var i = 0; i < maximumRead; i++)
            {
                // Example: with packetsRead at 4090 and a budget of 64, six packets are read and
                // the seventh pass sets readLimited.
                if (packetsRead >= MaximumPackets)
                {
                    readLimited = true;
                    return;
                }
                // A zero timeout polls without blocking.
                var result = Native.GetQueuedCompletionStatus(
                    port,
                    out var message,
                    out var key,
                    out var overlapped,
                    0);
                if (!result)
                {
                    // Only error 258 with no overlapped pointer counts as an empty queue; any
                    // other failure latches readFailed.
                    queueEmpty = Marshal.GetLastPInvokeError() == 258
                        && overlapped == 0;
                    readFailed = !queueEmpty;
                    return;
                }
                // Counted before the key check, so foreign packets also use up the budget.
                packetsRead++;
                if (key != CompletionKey)
                {
                    readFailed = true;
                    return;
                }
                // Other codes are read and counted but not recorded; the set keeps each code once.
                if (message is 1 or 2 or 9 or 10)
                {
                    limitMessages.Add((int)message);
                }
            }
        }
        catch { readFailed = true; }
    }

    internal OwnedJobResourceEvidence Capture(
        WindowsExecutionBoundary.SafeKernelHandle job,
        WindowsExecutionBoundary.SafeKernelHandle process,
        bool parentTerminationRequested)
    {
        OwnedJobUsage? jobUsage = null;
        OwnedProcessUsage? processUsage = null;
        try
        {
            // The budget is what is left of the lifetime cap, e.g. 4096 - 100 = 3996; a budget of
            // zero skips the loop and leaves queueEmpty false, so the evidence is incomplete.
            Drain(MaximumPackets - packetsRead);
            // Both job queries must succeed for jobUsage to be filled; one failing leaves it null.
            if (Native.QueryInformationJobObject(
                job,
                Native.JobObjectBasicAccountingInformation,
                out Native.Accounting accounting,
                (uint)Marshal.SizeOf<Native.Accounting>(),
                0) &&
                Native.QueryInformationJobObject(
                job,
                Native.JobObjectExtendedLimitInformation,
                out Native.ExtendedLimits extended,
                (uint)Marshal.SizeOf<Native.ExtendedLimits>(),
                0))
            {
                jobUsage = new OwnedJobUsage(
                    accounting.TotalUserTime,
                    accounting.TotalKernelTime,
                    accounting.TotalProcesses,
                    accounting.ActiveProcesses,
                    extended.PeakProcessMemoryUsed.ToUInt64(),
                    extended.PeakJobMemoryUsed.ToUInt64());
            }
            if (Native.GetProcessTimes(process, out _, out _, out var kernel,
                out var user))
            {
                processUsage = new OwnedProcessUsage(user, kernel);
            }
        }
        catch { readFailed = true; }
        // All six conditions must hold; any null part or read problem still returns the partial
        // evidence, just marked incomplete.
        var complete = !readFailed && !readLimited && queueEmpty &&
            limits is not null && jobUsage is not null && processUsage is not null;
        return new OwnedJobResourceEvidence(
            limits,
            jobUsage,
            processUsage,
            complete,
            limitMessages.Order().ToArray(),
            parentTerminationRequested);
    }

    public void Dispose()
    {
        // Repeated calls return early, so the port is disposed once.
        if (disposed) return;
        disposed = true;
        port.Dispose();
    }
}
