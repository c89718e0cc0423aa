using System.Collections.Concurrent;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Numerics;
using System.Buffers;
using System.Security.AccessControl;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.RateLimiting;
using System.Threading.Channels;
using System.Timers;
using System.Xml.Schema;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
namespace DaldeLio
{
    /// <summary>
    /// Queued unit of review work for one public gap. FreshReview and FreshBudgetBlocked default to
    /// false, so callers that omit them get an ordinary, unblocked item; WorkflowVersion and
    /// CurrentVersion are separate fields and are not tied together by this record.
    /// </summary>
    internal sealed record PublicGapWork(
        string Id,
        int WorkflowVersion,
        string AttemptId,
        PublicGapRequest Request,
        DeepCard Depth,
        DeepProfile Profile,
        int CurrentVersion,
        bool FreshReview = false,
        bool FreshBudgetBlocked = false);

    /// <summary>
    /// Maintenance state of a listing's source page. SourceUrl and ObservedUrl may differ or be
    /// null independently, HttpStatus is null when no status was recorded, and ObservedSha256 and
    /// ReinspectionReason default to null so older call sites that omit them still compile.
    /// </summary>
    internal sealed record PublicGapSourceMaintenance(
        string State,
        string? SourceUrl,
        string? ObservedUrl,
        int? HttpStatus,
        string? ReasonCode,
        string? ObservedSha256 = null,
        string? ReinspectionReason = null);

    /// <summary>Catalog depth relationship facts for a future review gap.  The
    /// window limits work as the graph grows; absence alone is never proof
    /// that no relationship exists beyond the returned facts.</summary>
    public sealed record PublicRelatedGapWindow(
        JsonObject[] Items,
        bool HasMore);

    /// <summary>Recompute-only catalog review grouping.  Rows contain only
    /// signed/blinded counts and stable context IDs; session order and named
    /// outcome text are deliberately absent so callers cannot recover raw
    /// evidence.</summary>
    public sealed record CatalogPerformanceGroup(
        string Context,
        int ServiceRevision,
        long TrackedCount,
        long BuyerOutcomeCount,
        long CompletedAsAgreedCount,
        long CompletedWithReworkCount,
        long NotCompletedCount,
        long EndedWithoutEngagementCount,
        long UnknownResultCount,
        long NoBuyerOutcomeCount,
        long ProviderConfirmedCount,
        long SystemObservationCount,
        long DisputedCount);
}
