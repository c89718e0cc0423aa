/*
 * Defines the records that carry node notifications, acknowledgements and object-capacity limits,
 * summaries and recovery counts, plus a Windows-only check run before a private backup is written.
 * The check reads the backups directory and throws a 413 fault rather than let a new backup exceed
 * the count or byte cap.
 */
using System.Buffers;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace CalbeNix.Node;

public sealed record NodeNotification(string EventId, string Kind, string TaskId, string CreatedAt, string Delivery, string ReceiptStatus, bool SimulatedPayment);

public sealed record NotificationAckRequest(string ContractVersion);

public sealed record NodeObjectCapacityLimits(long MaxPrincipalObjects, long MaxPrincipalBytes, long MaxNodeObjects, long MaxNodeBytes, int MaxBackupCount, long MaxBackupBytes)
{
    /// <summary>
    /// Per principal 256 objects and 32 MiB, per node 1024 objects and 128 MiB, at most 4 backups
    /// totalling 64 MiB.
    /// </summary>
    public static NodeObjectCapacityLimits ControlledLocal { get; } = new(256, 32L * 1024 * 1024, 1024, 128L * 1024 * 1024, 4, 64L * 1024 * 1024);
}

public sealed record NodeObjectCapacitySummary(NodeObjectCapacityLimits Limits, long Objects, long Bytes, long ReservedObjects, long ReservedBytes, long UnreferencedInputs, long UnresolvedOutputs);

public sealed record NodeObjectCapacityRecovery(long ReleasedMissingInputs, long RecoverableInputs, long UnresolvedOutputs);

[SupportedOSPlatform("windows")]
internal static class NodeBackupCapacity
{
    internal static void EnsureAvailable(PrivateNodeRoot root, NodeObjectCapacityLimits limits, long bytes)
    {
        // Taking one past the limit is enough to tell whether the count is reached, without
        // enumerating every file.
        var backups = Directory.EnumerateFiles(root.PathOf("backups"), "*", SearchOption.TopDirectoryOnly).Take(limits.MaxBackupCount + 1).ToArray();
        long total = 0;
        // Checked addition throws on overflow instead of wrapping to a small total.
        foreach (var file in backups) total = checked(total + new FileInfo(root.PathOf("backups/" + Path.GetFileName(file))).Length);
        // Subtracting from the cap avoids overflowing total plus bytes; with 3 backups of 60 MiB,
        // a 5 MiB request exceeds the remaining 4 MiB.
        if (backups.Length >= limits.MaxBackupCount || bytes > limits.MaxBackupBytes - total)
            throw new NodeFault(413, "backup_capacity_exceeded", "私有备份数量或累计字节已到上限；没有创建新备份。", false, "保留现有备份，由机主明确决定保留策略。", null);
    }
}
