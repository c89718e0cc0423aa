/*
 * Defines record shapes for owner task, service, income and recovery-export views, and an
 * admission gate that caps concurrent payload transfers; callers take a lease from Enter and
 * dispose it to free the slot.
 */
namespace CalbeNix.Node;

public sealed record OwnerTaskRow(
    string TaskId, string OrderId, string Service, string State, string Verification,
    string Delivery, string Mode, string UpdatedAt);

public sealed record OwnerServiceIntent(string Service, bool Paused, bool Withdrawn);

public sealed record OwnerIncomeProjection(
    bool PaymentEnabled, long? RealIncome, string Currency, long? Cost, string CostStatus,
    long CompletedToday, long SimulationOrders, string Note);

public sealed class NodePayloadAdmission
{
    private readonly SemaphoreSlim slots;
    public NodePayloadAdmission(int maximumActive = 4)
    {
        // The limit must be 1 to 16, and the semaphore starts full, so the default of 4 admits
        // four leases at once.
        if (maximumActive < 1 || maximumActive > 16) throw new ArgumentOutOfRangeException(nameof(maximumActive));
        slots = new SemaphoreSlim(maximumActive, maximumActive);
    }

    public IDisposable Enter()
    {
        // Wait(0) never blocks, so with every slot taken it throws a 429 fault at once rather than
        // queuing.
        if (!slots.Wait(0)) throw new NodeFault(429, "transfer_busy", "受控文件传输忙碌，未排入无限等待。", true,
            "稍后读取原结果；不要重新执行任务。", null);
        return new Lease(slots);
    }

    private sealed class Lease : IDisposable
    {
        private SemaphoreSlim? slots;
        private int disposed;
        public Lease(SemaphoreSlim slots) => this.slots = slots;
        public void Dispose()
        {
            // Only the first Dispose releases, so disposing a lease twice cannot free a slot it no
            // longer holds.
            if (Interlocked.Exchange(ref disposed, 1) == 0) slots!.Release();
        }
    }
}

public sealed record NodeRecoveryExportReview(
    string NodeId, string OwnerId, string RecoveryId, string ReviewDigest, int FileCount,
    long TotalBytes, bool Resume);
