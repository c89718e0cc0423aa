/*
 * Starts an approved worker executable under another Windows account, inside a resource-limited
 * job object, and hands the live process to a BoundaryExecution. StartAsync checks the argument
 * pairs, pins the executable and the fixed worker dll by hash, and creates the job with
 * kill-on-close, memory and process limits. It then builds three pipes and calls
 * CreateProcessWithLogonW with the process suspended. The suspended process is put into the job
 * and its token SID is compared with the pinned SID before its thread resumes. Any failure tears
 * down everything created so far, and the password copy is wiped on every path.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace CalbeNix.Node;

/// <summary>The Windows account an approved worker runs as; ExpectedSid is the SID pinned in the binding.</summary>
public sealed record ExecutionIdentity(string UserName, string Domain, string ExpectedSid);

/// <summary>
/// The approved executable, its pinned digests, the environment it receives and the argument
/// names it may be given.
/// </summary>
public sealed record ApprovedAdapterConfig(string ExecutablePath, string ExecutableSha256, string WorkerDllSha256,
    IReadOnlyDictionary<string, string> Environment, IReadOnlyList<string> ArgumentNames);

/// <summary>
/// State is completed, cancelled, timed_out or failed. Stdout keeps at most 65536 bytes while the
/// counts keep the true totals.
/// </summary>
public sealed record BoundaryResult(string State, int? ExitCode, byte[] Stdout, long StdoutBytes, long StderrBytes,
    string? SafeErrorCode, bool OwnedJobStopped, DateTimeOffset CompletedAt)
{
    /// <summary>
    /// Init-only, so it can be attached after construction without changing the record's positional
    /// members.
    /// </summary>
    public OwnedJobResourceEvidence? ResourceEvidence { get; init; }
}

/// <summary>Times are in 100 ns units, as Windows reports them; memory limits are in bytes.</summary>
public sealed record OwnedJobLimits(uint LimitFlags, long PerProcessUserTimeLimit, long PerJobUserTimeLimit,
    uint ActiveProcessLimit, ulong ProcessMemoryLimit, ulong JobMemoryLimit);
public sealed record OwnedJobUsage(long TotalUserTime, long TotalKernelTime, uint TotalProcesses,
    uint ActiveProcesses, ulong PeakProcessMemoryUsed, ulong PeakJobMemoryUsed);
public sealed record OwnedProcessUsage(long UserTime, long KernelTime);
/// <summary>Complete is true only when every read and query succeeded; LimitMessages are the job notification codes seen.</summary>
public sealed record OwnedJobResourceEvidence(OwnedJobLimits? Limits, OwnedJobUsage? JobUsage, OwnedProcessUsage? ProcessUsage,
    bool Complete, int[] LimitMessages, bool ParentTerminationRequested);

/// <summary>
/// Starts the pinned worker suspended as the approved account, inside a job object that kills
/// every process in it when the job handle closes, checks the account's SID on the started
/// process, then resumes it. stdin, stdout and stderr are anonymous pipes owned by the execution.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsExecutionBoundary : IExecutionBoundary
{
    /// <summary>
    /// Fixed name of the worker dll, expected in the same folder as the approved executable and
    /// pinned to WorkerDllSha256 alongside it.
    /// </summary>
    private const string WorkerDll = "CalbeNix.Fixture.Worker.dll";
    /// <summary>
    /// At most four processes may be active in the job at once; creating another process inside the
    /// job fails.
    /// </summary>
    private const uint ActiveProcessLimit = 4;
    /// <summary>
    /// 512 MiB (536,870,912 bytes) of committed memory, shared by all processes in the job.
    /// </summary>
    private const ulong JobMemoryLimit = 512UL * 1024 * 1024;

    public Task<BoundaryExecution> StartAsync(
        ApprovedAdapterConfig config, ExecutionIdentity identity, string workingDirectory,
        IReadOnlyList<string> argumentList, ReadOnlyMemory<char> password, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Only the approved argument names are passed, each followed by one value.
        if (argumentList.Count % 2 != 0 || Enumerable.Range(0, argumentList.Count / 2)
                .Any(i => !config.ArgumentNames.Contains(argumentList[2 * i], StringComparer.Ordinal)))
            throw NativeFailure("worker_arguments_unapproved");
        var directory = ExecutionArtifactCollector.NormalizeDirectory(workingDirectory);
        // The executable and worker dll stay open without write or delete sharing until the
        // execution ends, so the hashed bytes are the ones that run.
        var executablePin = Pin(config.ExecutablePath, config.ExecutableSha256);
        FileStream? dllPin = null;
        SafeKernelHandle? job = null;
        OwnedJobResourceMonitor? monitor = null;
        var pipes = new List<SafeFileHandle>();
        // One char longer than the password so the zero-initialized array keeps a terminating NUL
        // for the native call; the finally block wipes it.
        var passwordChars = new char[password.Length + 1];
        try
        {
            // The dll path is built from the pinned executable's full name, so it resolves next to
            // the exact file that was hashed.
            dllPin = Pin(Path.Combine(Path.GetDirectoryName(executablePin.Name)!, WorkerDll), config.WorkerDllSha256);
            job = Native.CreateJobObjectW(0, null);
            // CreateJobObjectW reports failure through an invalid handle rather than an exception,
            // so the handle must be checked before use.
            if (job.IsInvalid) throw NativeFailure("job_create_failed");
            var limits = new Native.ExtendedLimits
            {
                Basic = new Native.BasicLimits
                {
                    // Kill on close, active process limit, job memory limit, die on unhandled exception.
                    LimitFlags = 0x2000 | 0x8 | 0x200 | 0x400,
                    ActiveProcessLimit = ActiveProcessLimit
                },
                JobMemoryLimit = (nuint)JobMemoryLimit
            };
            // The limits are set before any process exists, so the worker never runs outside them.
            if (!Native.SetInformationJobObject(job, Native.JobObjectExtendedLimitInformation, ref limits,
                    (uint)Marshal.SizeOf<Native.ExtendedLimits>()))
                throw NativeFailure("job_limits_failed");
            monitor = OwnedJobResourceMonitor.Create(job);
            // Each Pipe call adds both ends to pipes at once, so the outer catch can close them if
            // a later step fails. This process writes stdin and reads stdout and stderr.
            var (inputRead, inputWrite) = Pipe(parentReads: false, pipes);
            var (outputRead, outputWrite) = Pipe(parentReads: true, pipes);
            var (errorRead, errorWrite) = Pipe(parentReads: true, pipes);
            // Flag 0x100 (STARTF_USESTDHANDLES) makes the child take the three inheritable pipe
            // ends as its standard handles.
            var startup = new Native.StartupInfo
            {
                Size = Marshal.SizeOf<Native.StartupInfo>(),
                Flags = 0x100,
                StdInput = inputRead.DangerousGetHandle(),
                StdOutput = outputWrite.DangerousGetHandle(),
                StdError = errorWrite.DangerousGetHandle()
            };
            // The password is copied only now, just before the native call, into the array that
            // the finally block wipes.
            password.Span.CopyTo(passwordChars);
            // The command line starts with the quoted full path of the pinned file, so argv[0]
            // names the executable that was actually hashed.
            var commandLine = new StringBuilder(Quote(executablePin.Name));
            foreach (var argument in argumentList) commandLine.Append(' ').Append(Quote(argument));
            // Suspended, Unicode environment block, no console window.
            if (!Native.CreateProcessWithLogonW(identity.UserName, identity.Domain, passwordChars, 1,
                    executablePin.Name, commandLine, 0x4 | 0x400 | 0x08000000, EnvironmentBlock(config.Environment),
                    directory, ref startup, out var processInfo))
                throw NativeFailure("worker_logon_failed");
            // This method owns the process handle until BoundaryExecution takes it. The thread
            // handle is needed only to resume the thread and is closed when the block exits.
            var process = new SafeKernelHandle(processInfo.Process);
            using var thread = new SafeKernelHandle(processInfo.Thread);
            var processId = processInfo.ProcessId;
            try
            {
                // Assigning while the process is still suspended means every instruction of the
                // worker runs under the job's limits and kill-on-close.
                if (!Native.AssignProcessToJobObject(job, process)) throw NativeFailure("job_assign_failed");
                var observedSid = ProcessSid(process);
                // The process must run as the pinned account; anything else is stopped before it
                // executes a single instruction of the worker.
                if (observedSid != identity.ExpectedSid) throw NativeFailure("worker_identity_mismatch");
                // The start time is taken just before the resume, so it excludes logon and setup.
                var startedAt = DateTimeOffset.UtcNow;
                if (Native.ResumeThread(thread) == uint.MaxValue) throw NativeFailure("worker_resume_failed");
                // The child's ends are closed here so end-of-stream arrives when the worker exits.
                inputRead.Dispose(); outputWrite.Dispose(); errorWrite.Dispose();
                // From here BoundaryExecution owns the job, the process, the monitor, the pins and
                // the parent's pipe ends. A buffer size of 1 leaves the streams unbuffered, so
                // writes reach the worker at once.
                var execution = new BoundaryExecution(job, process, monitor,
                    new FileStream(inputWrite, FileAccess.Write, 1), new FileStream(outputRead, FileAccess.Read, 1),
                    new FileStream(errorRead, FileAccess.Read, 1), executablePin, dllPin, processId, startedAt, observedSid);
                execution.Begin(cancellationToken);
                return Task.FromResult(execution);
            }
            catch
            {
                // If assignment failed, the worker may not be in the job, so both the job and the
                // process itself are terminated before the handle is released. The outer catch
                // then frees the rest.
                Native.TerminateJobObject(job, 1);
                Native.TerminateProcess(process, 1);
                process.Dispose();
                throw;
            }
        }
        catch
        {
            // Teardown runs in reverse order of acquisition, and the pipes closed here include
            // child ends that were never handed over.
            foreach (var pipe in pipes) pipe.Dispose();
            monitor?.Dispose();
            job?.Dispose();
            dllPin?.Dispose();
            executablePin.Dispose();
            throw;
        }
        finally { Array.Clear(passwordChars); }
    }

    /// <summary>
    /// Every startup failure becomes a 503 fault that carries the named code and the last error
    /// recorded from a P/Invoke call.
    /// </summary>
    internal static Exception NativeFailure(string code) =>
        new NodeFault(503, code, "本机隔离执行边界不可用，已停止启动或回收该进程。", false,
            "保留原任务；核对执行账户、固定程序和本机作业对象后再试。",
            new System.ComponentModel.Win32Exception(Marshal.GetLastPInvokeError()));

    private static FileStream Pin(string path, string sha256)
    {
        // FileShare.Read lets others read but not write or delete the file while this stream stays
        // open, which keeps the hashed bytes fixed.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            ExecutionArtifactCollector.ValidatePinnedLocalFile(stream, path);
            // The expected digest must be lowercase hex: the computed hash is lowercased and
            // compared ordinally, so an uppercase pin never matches.
            if (Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant() != sha256)
                throw NativeFailure("worker_binary_mismatch");
            // Hashing read the stream to its end; rewinding lets the holder read the file from the
            // start.
            stream.Position = 0;
            return stream;
        }
        catch { stream.Dispose(); throw; }
    }

    /// <summary>The child's end is inheritable and the parent's is not.</summary>
    private static (SafeFileHandle Read, SafeFileHandle Write) Pipe(bool parentReads, List<SafeFileHandle> owned)
    {
        // Both ends start inheritable; the parent's end loses inheritance below so that only the
        // child's end passes into the worker.
        var security = new Native.SecurityAttributes { Length = Marshal.SizeOf<Native.SecurityAttributes>(), InheritHandle = true };
        if (!Native.CreatePipe(out var read, out var write, ref security, 0)) throw NativeFailure("worker_pipe_failed");
        owned.Add(read); owned.Add(write);
        // Mask 1 is HANDLE_FLAG_INHERIT, and flags 0 clears it. parentReads chooses which end
        // belongs to this process.
        if (!Native.SetHandleInformation(parentReads ? read : write, 1, 0)) throw NativeFailure("worker_pipe_failed");
        return (read, write);
    }

    private static string ProcessSid(SafeKernelHandle process)
    {
        // Access 0x8 is TOKEN_QUERY, which is enough to read the token's user SID.
        if (!Native.OpenProcessToken(process, 0x8, out var token)) throw NativeFailure("worker_identity_unavailable");
        using (token)
        using (var identity = new WindowsIdentity(token.DangerousGetHandle()))
            return identity.User?.Value ?? throw NativeFailure("worker_identity_unavailable");
    }

    private static string EnvironmentBlock(IReadOnlyDictionary<string, string> values)
    {
        var block = new StringBuilder();
        // Entries are sorted case-insensitively by name, and each is written as name=value
        // followed by a NUL.
        foreach (var pair in values.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
        {
            // An empty name, an '=' in a name or a NUL anywhere would break the block's layout, so
            // each of these fails instead.
            if (pair.Key.Length == 0 || pair.Key.Contains('=') || pair.Key.Contains('\0') || pair.Value.Contains('\0'))
                throw NativeFailure("worker_environment_invalid");
            block.Append(pair.Key).Append('=').Append(pair.Value).Append('\0');
        }
        // The extra NUL ends the block. For {A=1} the result is A=1\0\0, and string marshaling
        // adds one more terminator.
        return block.Append('\0').ToString();
    }

    /// <summary>Quotes one argument by the rules CommandLineToArgvW reads back.</summary>
    private static string Quote(string value)
    {
        // Non-empty values without a space, tab or quote pass unchanged; anything else, including
        // the empty string, is wrapped in quotes.
        if (value.Length > 0 && !value.Any(c => c is ' ' or '\t' or '"')) return value;
        var quoted = new StringBuilder("\"");
        var slashes = 0;
        foreach (var c in value)
        {
            if (c == '\\') { slashes++; continue; }
            // Backslashes matter only before a quote: such a run is doubled, plus one more to
            // escape the quote, and otherwise kept as is. Example: a\"b becomes "a\\\"b".
            quoted.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
            slashes = 0;
        }
        // Trailing backslashes are doubled so they cannot escape the closing quote; for example, a
        // b\ becomes "a b\\".
        return quoted.Append('\\', slashes * 2).Append('"').ToString();
    }

    /// <summary>
    /// Both zero and -1 count as invalid, which covers the two failure values that Win32 handle
    /// functions return.
    /// </summary>
    public sealed class SafeKernelHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// The parameterless constructor lets the interop marshaler create the wrapper for handles
        /// returned by the imports.
        /// </summary>
        public SafeKernelHandle() : base(true) { }
        internal SafeKernelHandle(nint handle) : base(true) => SetHandle(handle);
        protected override bool ReleaseHandle() => Native.CloseHandle(handle);
    }

    internal static class Native
    {
        internal const int JobObjectBasicAccountingInformation = 1;
        internal const int JobObjectExtendedLimitInformation = 9;

        /// <summary>
        /// Field order and types must match the native basic accounting structure, because
        /// QueryInformationJobObject fills it by layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct Accounting
        {
            public long TotalUserTime, TotalKernelTime, ThisPeriodTotalUserTime, ThisPeriodTotalKernelTime;
            public uint TotalPageFaultCount, TotalProcesses, ActiveProcesses, TotalTerminatedProcesses;
        }

        /// <summary>
        /// Sequential layout matching the native basic limit structure; the nuint fields keep
        /// pointer-sized widths correct in both 32- and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct BasicLimits
        {
            public long PerProcessUserTimeLimit, PerJobUserTimeLimit;
            public uint LimitFlags;
            public nuint MinimumWorkingSetSize, MaximumWorkingSetSize;
            public uint ActiveProcessLimit;
            public nuint Affinity;
            public uint PriorityClass, SchedulingClass;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct IoCounters
        {
            public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount, WriteTransferCount, OtherTransferCount;
        }

        /// <summary>
        /// The basic limits, the I/O counters and four memory values make up the extended limit
        /// structure; its marshaled size is passed as the length to set and query calls.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct ExtendedLimits
        {
            public BasicLimits Basic;
            public IoCounters IoInfo;
            public nuint ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct AssociateCompletionPort
        {
            public nint CompletionKey;
            public nint CompletionPort;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct SecurityAttributes
        {
            public int Length;
            public nint SecurityDescriptor;
            [MarshalAs(UnmanagedType.Bool)] public bool InheritHandle;
        }

        /// <summary>
        /// Unicode layout so the three string fields marshal as wide strings; StartAsync fills only
        /// Size, Flags and the standard handles.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct StartupInfo
        {
            public int Size;
            public string? Reserved, Desktop, Title;
            public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
            public short ShowWindow, Reserved2;
            public nint Reserved3, StdInput, StdOutput, StdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct ProcessInformation
        {
            public nint Process, Thread;
            public int ProcessId, ThreadId;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(nint handle);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern SafeKernelHandle CreateJobObjectW(nint attributes, string? name);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool SetInformationJobObject(SafeKernelHandle job, int infoClass, ref ExtendedLimits info, uint length);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool SetInformationJobObject(SafeKernelHandle job, int infoClass, ref AssociateCompletionPort info, uint length);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool QueryInformationJobObject(SafeKernelHandle job, int infoClass, out ExtendedLimits info, uint length, nint returnLength);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool QueryInformationJobObject(SafeKernelHandle job, int infoClass, out Accounting info, uint length, nint returnLength);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool AssignProcessToJobObject(SafeKernelHandle job, SafeKernelHandle process);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool TerminateJobObject(SafeKernelHandle job, uint exitCode);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool TerminateProcess(SafeKernelHandle process, uint exitCode);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern SafeKernelHandle CreateIoCompletionPort(nint fileHandle, nint existingPort, nuint completionKey, uint threads);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetQueuedCompletionStatus(SafeKernelHandle port, out uint bytes, out nuint key, out nint overlapped, uint milliseconds);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern uint WaitForSingleObject(SafeKernelHandle handle, uint milliseconds);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetExitCodeProcess(SafeKernelHandle process, out uint exitCode);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetProcessTimes(SafeKernelHandle process, out long creation, out long exit, out long kernel, out long user);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern uint ResumeThread(SafeKernelHandle thread);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CancelIoEx(SafeFileHandle file, nint overlapped);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CreatePipe(out SafeFileHandle read, out SafeFileHandle write, ref SecurityAttributes attributes, uint size);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool SetHandleInformation(SafeFileHandle handle, uint mask, uint flags);
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool OpenProcessToken(SafeKernelHandle process, uint access, out SafeAccessTokenHandle token);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool CreateProcessWithLogonW(string user, string domain, char[] password, uint logonFlags,
            string application, StringBuilder commandLine, uint creationFlags, string environment, string currentDirectory,
            ref StartupInfo startup, out ProcessInformation process);

        /// <summary>The job has stopped when its accounting shows no active process left.</summary>
        internal static bool JobStopped(SafeKernelHandle job) =>
            QueryInformationJobObject(job, JobObjectBasicAccountingInformation, out Accounting accounting,
                (uint)Marshal.SizeOf<Accounting>(), 0) && accounting.ActiveProcesses == 0;
    }
}
