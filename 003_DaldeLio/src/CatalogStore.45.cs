using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.RateLimiting;
namespace DaldeLio;

public sealed partial class CatalogStore
{
    private sealed partial record SourceRow
    {
        public bool Publish { get; init; }
        public string? SnapshotHash { get; init; }
        public string? StaticHash { get; init; }
        /// <summary>
        /// CatalogVersion always holds a value, while PublicCatalogVersion may be null, so the two
        /// can differ.
        /// </summary>
        public int CatalogVersion { get; init; }
        public int? PublicCatalogVersion { get; init; }
        public DateTimeOffset? ReceivedAt { get; init; }
        public string? Error { get; init; }
        public string? PreviewHash { get; init; }
        public string? PreviewJson { get; init; }
        public DateTimeOffset? PreviewAt { get; init; }
    }
    /// <summary>
    /// Parameter order fixes the constructor and deconstruction order, so reordering would silently
    /// swap same-typed values such as Version and CatalogRevision, or Withdrawn and Native.
    /// </summary>
    private sealed record Existing(int Version,int CatalogRevision,string? Provider,string? Card,string? Metadata,bool Withdrawn,bool Native);
    private sealed record StoredWatchFeed(string Principal, WatchFeedView View, string? RevokedAt);
    internal sealed record MailboxCard(string Principal, int Version, string Policy, InquiryReceivingRules Rules);
    /// <summary>
    /// Hidden is an int rather than a bool, so any integer is kept as given.
    /// </summary>
    internal sealed record IntentMigrationColumn(string Name, bool NotNull, int Hidden);
    private sealed partial record SemanticCursor(string Snapshot, int After, long? VectorWatermark = null, string? VectorCreatedBefore = null);
}
