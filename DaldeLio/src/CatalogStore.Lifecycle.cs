/*
 * Declares the private nested records and one counting class that CatalogStore uses to carry
 * evidence rows, paging cursors, search filters and search totals; only CatalogGroupCount holds
 * mutable state.
 */
using System.Text.Json;
using System.Collections.Concurrent;

namespace DaldeLio;

public sealed partial class CatalogStore
{
    private sealed partial record EvidenceBody;

    private sealed record EvidenceRow(
        string Id,
        int Revision,
        string CardId,
        string Actor,
        string Hash,
        EvidenceBody Body);

    private sealed record EvidenceCursor(string Snapshot, int Offset);
    /// <summary>
    /// Same shape as EvidenceCursor but a separate type, so the two cursors never compare equal and
    /// one cannot be passed where the other is expected.
    /// </summary>
    private sealed record CandidateEvidenceCursor(string Snapshot, int Offset);

    private sealed record CatalogGroupCursor(
        string Kind,
        string Query,
        string Snapshot,
        string GroupId,
        long Offset);

    private sealed class CatalogGroupCount(
        LightweightCatalogSearchHit example,
        bool comparable)
    {
        public long Total;
        public long Declared;
        public long Unknown;

        public LightweightCatalogSearchHit Example { get; } = example;

        public bool Comparable { get; } = comparable;

        /// <summary>
        /// Every hit raises Total; a MatchState of exactly "declared_match" raises Declared, and
        /// any other value, null included, raises Unknown, so Add alone keeps Declared plus Unknown
        /// equal to Total.
        /// </summary>
        public void Add(LightweightCatalogSearchHit hit)
        {
            Total++;
            if (hit.Row.MatchState == "declared_match")
                Declared++;
            else
                Unknown++;
        }
    }

    private sealed record CatalogSearchCursor(
        int Version,
        string Query,
        string Snapshot,
        long Offset);

    private sealed record CatalogSearchConditions(
        string? Color,
        string? Size,
        string? Material,
        string? DateFrom,
        string? DateTo,
        string? Hash);

    private sealed partial record CatalogSearchTotals(
        string Snapshot,
        long PublicCatalogs,
        long MatchedCatalogs,
        long UnindexedPublicCards,
        long DeclaredMatches,
        long NeedsCheck,
        long Total);
}
