/*
 * Declares immutable positional records nested in CatalogStore, each grouping related values such
 * as versions, flags, a principal, a view or rules into one object.
 */
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.RateLimiting;
namespace DaldeLio;

public sealed partial class CatalogStore
{
    /// <summary>
    /// Being a positional record, two instances with the same values for all seven fields compare
    /// equal.
    /// </summary>
    private sealed record Existing(int Version,int CatalogRevision,string? Provider,string? Card,string? Metadata,bool Withdrawn,bool Native);
    private sealed record StoredWatchFeed(string Principal, WatchFeedView View, string? RevokedAt);
    internal sealed record MailboxCard(string Principal, int Version, string Policy, InquiryReceivingRules Rules);
    internal sealed record IntentMigrationColumn(string Name, bool NotNull, int Hidden);
    private sealed partial record SemanticCursor(string Snapshot, int After, long? VectorWatermark = null, string? VectorCreatedBefore = null);
}
