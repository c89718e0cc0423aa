/*
 * Paces and budgets stream transfers for one local process. NodeTransferControl reads owner limits
 * through a delegate and validates them, and Open issues sessions tied to a checked scope.
 * ChunkAsync handles each chunk in a fixed order: enter a process-wide FIFO gate, wait until the
 * rate allows the chunk, count it on the session, reserve it through the reserveBytes delegate,
 * then run the caller's I/O callback. The session's PlannedBytes is the state shared between
 * chunks, and AssertCurrent is checked before the reservation and again before the I/O.
 */
namespace CalbeNix.Node;

public sealed record CallerStandingPermission(
    string PermissionId,
    string ServiceId,
    string ServiceVersion,
    string Action,
    DateTimeOffset ExpiresAt,
    int MaximumCalls,
    int AcceptedCalls,
    long MaximumInputBytes,
    bool Revoked,
    NodeMoney MaximumCap);

/// <summary>
/// Local transfer limits are only valid after every value is within the
/// controlled range. A malformed snapshot cannot weaken (or break) enforcement.
/// </summary>
public sealed record NodeTransferLimits(
    long BytesPerSecond,
    long MaxTransferBytes,
    long MaxTaskBytes,
    long MaxTotalBytes)
{
    /// <summary>
    /// 1 MiB/s, 6 MiB per transfer, 16 MiB per task and 256 MiB in total, which fits the ordering
    /// Validate requires.
    /// </summary>
    public static NodeTransferLimits ControlledLocal { get; } = new(
        1_048_576,
        6L * 1024 * 1024,
        16L * 1024 * 1024,
        256L * 1024 * 1024);

    public static NodeTransferLimits Validate(NodeTransferLimits limits)
    {
        // Null limits fail the same way as bad values. The values must keep MaxTransferBytes ≤
        // MaxTaskBytes ≤ MaxTotalBytes. BytesPerSecond may be 0, and ChunkAsync treats that as
        // paused.
        if (limits is null ||
            limits.BytesPerSecond is < 0 or > 67_108_864 ||
            limits.MaxTransferBytes is < 1 or > 1_073_741_824 ||
            limits.MaxTaskBytes < limits.MaxTransferBytes || limits.MaxTaskBytes > 8_589_934_592 ||
            limits.MaxTotalBytes < limits.MaxTaskBytes || limits.MaxTotalBytes > 68_719_476_736)
        {
            throw new NodeFault(400, "transfer_limits_invalid", "传输上限不在本机支持范围内。",
                false, "由机主修改本机传输策略。");
        }
        return limits;
    }
}

/// <summary>
/// Shared, ephemeral rate limiter for one local process. The caller's transfer
/// budget is represented by reserving each planned chunk before the Stream is
/// touched; a reservation failure is never retried with full bytes.
/// </summary>
public sealed class NodeTransferControl
{
    internal const int ChunkBytes = 16 * 1024;

    private readonly Func<NodeTransferLimits> readLimits;
    private readonly Action<string, int> reserveBytes;
    private readonly TimeProvider clock;
    private readonly FifoGate gate = new();

    public NodeTransferControl(
        Func<NodeTransferLimits> readLimits,
        Action<string, int> reserveBytes,
        TimeProvider? clock = null)
    {
        this.readLimits = readLimits ?? throw new ArgumentNullException(nameof(readLimits));
        this.reserveBytes = reserveBytes ?? throw new ArgumentNullException(nameof(reserveBytes));
        this.clock = clock ?? TimeProvider.System;
    }

    public NodeTransferSession Open(string scope, Action? assertCurrent = null)
    {
        // A null scope fails the pattern. A valid scope has 1 to 160 characters, each an ASCII
        // letter or digit or one of - . : _.
        if (scope is not { Length: >= 1 and <= 160 } ||
            scope.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or ':' or '_')))
        {
            throw new NodeFault(400, "transfer_scope_invalid", "需要本机程序提供的固定传输范围。",
                false, "使用原任务或对象入口。");
        }
        return new(this, scope, assertCurrent);
    }

    private NodeTransferLimits Limits()
    {
        // A NodeFault from Validate passes through unchanged. Any other failure of the delegate
        // becomes a 503 fault.
        try { return NodeTransferLimits.Validate(readLimits()); }
        catch (NodeFault) { throw; }
        catch
        {
            throw new NodeFault(503, "transfer_policy_unavailable", "暂时无法读取本机传输策略。",
                false, "保留已有预留，由机主检查本机状态。");
        }
    }

    internal async ValueTask<int> ChunkAsync(
        NodeTransferSession session,
        int requested,
        Func<int, CancellationToken, ValueTask<int>> io,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The lease is held until the method returns, so pacing and I/O for every session run one
        // chunk at a time, in arrival order.
        using var acquired = await gate.EnterAsync(cancellationToken).ConfigureAwait(false);
        // The timestamp is taken after the gate is entered, so time spent queued does not count
        // toward the chunk's slot.
        var started = clock.GetTimestamp();
        int planned;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Limits are read again on each pass, so a rate change or a pause takes effect while a
            // chunk is waiting.
            var limits = Limits();
            if (limits.BytesPerSecond == 0)
                throw new NodeFault(429, "transfer_paused", "机主已暂停本机传输。",
                    false, "等待机主恢复本机传输策略。");

            var remainingForTransfer = limits.MaxTransferBytes - session.PlannedBytes;
            if (remainingForTransfer <= 0)
                throw new NodeFault(413, "transfer_file_budget_exceeded", "本次传输已达到机主设置的文件上限。",
                    false, "保留已有预留，缩小本次传输。");

            // For example, requested 100000 with 5000 bytes left in the transfer plans 5000, and
            // with ample room it plans 16384.
            planned = (int)Math.Min(Math.Min(requested, ChunkBytes), remainingForTransfer);
            // The slot is planned ÷ BytesPerSecond, rounded up to at least one tick. For example,
            // 16384 bytes at 1,048,576 B/s is 156,250 ticks.
            var due = TimeSpan.FromTicks(Math.Max(1,
                (long)Math.Ceiling(planned * TimeSpan.TicksPerSecond / (double)limits.BytesPerSecond)));
            var wait = due - clock.GetElapsedTime(started, clock.GetTimestamp());
            if (wait <= TimeSpan.Zero) break;
            // The wait is rounded up to whole milliseconds, with a minimum of 1 ms. The loop then
            // checks the slot again against fresh limits.
            var delay = TimeSpan.FromMilliseconds(Math.Max(1, Math.Ceiling(wait.TotalMilliseconds)));
            await Task.Delay(delay, clock, cancellationToken).ConfigureAwait(false);
        }

        cancellationToken.ThrowIfCancellationRequested();
        session.AssertCurrent?.Invoke();
        // The bytes are counted before reserving. If the reservation fails or its outcome is
        // unknown, later chunks still see those bytes as used.
        session.PlannedBytes += planned;
        try { reserveBytes(session.Scope, planned); }
        catch (NodeFault) { throw; }
        catch (OperationCanceledException) { throw; }
        catch
        {
            throw new NodeFault(503, "transfer_budget_unavailable", "传输预留未能确认，未继续读取或写入。",
                false, "保留已用或未知预留，由机主检查本机状态。");
        }
        cancellationToken.ThrowIfCancellationRequested();
        session.AssertCurrent?.Invoke();
        try
        {
            var result = await io(planned, cancellationToken).ConfigureAwait(false);
            // A result above planned would move more data than was reserved.
            if (result < 0 || result > planned)
                throw new NodeFault(502, "transfer_stream_invalid", "传输流返回了不支持的长度，已停止本次传输。",
                    false, "保留已有预留，检查原传输入口。");
            return result;
        }
        catch (NodeFault) { throw; }
        catch (OperationCanceledException) { throw; }
        catch
        {
            throw new NodeFault(502, "transfer_io_failed", "传输未能确认完成，已停止本次读取或写入。",
                false, "保留已用或未知预留，检查原传输入口。");
        }
    }

    /// <summary>
    /// An async lock that admits waiters strictly in the order they arrived.
    /// </summary>
    private sealed class FifoGate
    {
        private readonly object sync = new();
        private readonly LinkedList<TaskCompletionSource<bool>> queue = new();
        private bool occupied;

        public async ValueTask<IDisposable> EnterAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            TaskCompletionSource<bool>? source = null;
            LinkedListNode<TaskCompletionSource<bool>>? node = null;
            lock (sync)
            {
                if (!occupied) occupied = true;
                else
                {
                    // Continuations run asynchronously, so an admitted waiter does not resume
                    // inside Release's lock.
                    source = new(TaskCreationOptions.RunContinuationsAsynchronously);
                    node = queue.AddLast(source);
                }
            }
            if (source is null) return new Lease(this);

            using var registration = cancellationToken.Register(() =>
            {
                lock (sync)
                {
                    // A detached node means Release has already handed this waiter the gate.
                    // Cancellation is then ignored and the waiter keeps the gate.
                    if (node?.List is null) return; // Already admitted or cancelled elsewhere.
                    queue.Remove(node);
                    source.TrySetCanceled(cancellationToken);
                }
            });
            await source.Task.ConfigureAwait(false);
            return new Lease(this);
        }

        private void Release()
        {
            lock (sync)
            {
                // Ownership passes directly to the next waiter and occupied stays true, so a
                // newcomer cannot enter between the two.
                var next = queue.First;
                if (next is not null)
                {
                    queue.RemoveFirst();
                    next.Value.TrySetResult(true);
                    return;
                }
                occupied = false;
            }
        }

        private sealed class Lease(FifoGate owner) : IDisposable
        {
            private FifoGate? current = owner;
            /// <summary>
            /// Exchanging the owner for null makes a repeated Dispose release nothing.
            /// </summary>
            public void Dispose() => Interlocked.Exchange(ref current, null)?.Release();
        }
    }
}
