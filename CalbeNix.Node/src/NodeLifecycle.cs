/*
 * Declares immutable positional records that carry node data between callers: an order receipt, a
 * prepared task handle, two sets of counts, and object metadata paired with a flag; each compares
 * by value and has no behavior of its own.
 */
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.FileProviders;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Mime;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Antiforgery;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Diagnostics.CodeAnalysis;
using System.Security.Claims;

namespace CalbeNix.Node
{
    /// <summary>
    /// Costs are split between KnownCost and UnknownCostItems; record equality compares the string
    /// array by reference, so two receipts with equal item lists in different arrays are not equal.
    /// </summary>
    public sealed record Receipt(
        string ContractVersion,
        string OrderId,
        string TaskId,
        string ExecutionState,
        VerificationResult Verification,
        PaymentView Payment,
        string ResultRef,
        NodeMoney KnownCost,
        string[] UnknownCostItems,
        bool OwnerActionRequired,
        string UpdatedAt);

    /// <summary>
    /// Record equality requires TaskId, SlotId and Fence to all match.
    /// </summary>
    public sealed record PreparedTask(string TaskId, int SlotId, long Fence);

    public sealed record NodeWorkSummary(
        long Objects,
        long Quotes,
        long Orders,
        long Tasks,
        long IdempotencyEntries,
        long OutboxEntries,
        long ActiveSlots,
        long Queued,
        long Starting,
        long GrantReservedMinor);

    /// <summary>
    /// Unlike NodeWorkSummary, this record carries a file path and has no idempotency or slot
    /// counts.
    /// </summary>
    public sealed record NodeBackupSummary(
        string RelativeFile,
        long Objects,
        long Quotes,
        long Orders,
        long Tasks,
        long OutboxEntries);

    /// <summary>
    /// Pairs object metadata with a Replayed flag so both travel as one value.
    /// </summary>
    public sealed record IdempotentObjectResult(ObjectMetadata Object, bool Replayed);
}
