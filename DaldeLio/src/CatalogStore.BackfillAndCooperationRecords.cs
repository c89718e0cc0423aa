/*
 * Private records nested in CatalogStore for backfill keys and attempts, cooperations, summary
 * bases, a source's public state and a dynamic cursor; the only logic is key formatting and two
 * derived state properties.
 */
using System.Globalization;

namespace DaldeLio;

public sealed partial class CatalogStore
{
    private sealed partial record CatalogSearchTotals;

    private sealed record BackfillKey(string Kind, string Id, int Revision)
    {
        /// <summary>
        /// Revision is zero-padded to ten digits with invariant culture, so kind "svc", id "a1",
        /// revision 7 gives "svc:a1:0000000007".
        /// </summary>
        internal string Key => Kind + ":" + Id + ":" + Revision.ToString("D10", CultureInfo.InvariantCulture);
    }

    private sealed record BackfillAttempt(
        BackfillKey Target,
        string Hash);

    private sealed record Cooperation(string Id, string ServiceId, int ServiceRevision, string Owner, string Provider, string Context, string Need, DateTimeOffset Created, int Revision, string PublicId, string ApprovedSummary);

    private sealed record SummaryBasis(string BuyerEventId, int? BuyerRevision, string BuyerDigest, string[] FactIds, string[] ConfirmationIds);

    private sealed record SourcePublicState(
        SourceRow? Source,
        string Validity,
        string Token,
        CatalogDynamicView[] States)
    {
        public long Version => Source?.Version ?? 0;
        /// <summary>
        /// With no source row, Unknown is false and Version is 0; otherwise any Validity except the
        /// exact ordinal "within_source_freshness" counts as unknown.
        /// </summary>
        public bool Unknown => Source is not null
            && !string.Equals(Validity, "within_source_freshness", StringComparison.Ordinal);
    }

    private sealed partial record DynamicCursor(string Token, string Query, int Offset);
}
