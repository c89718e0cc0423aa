using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace DaldeLio;

public sealed partial class CatalogStore : IAsyncDisposable
{
    /// <summary>
    /// Keyset paging state for a proposal search; QueryHash ties the cursor to the query it came
    /// from, and AfterSequence with Price and Delivery mark the last row returned.
    /// </summary>
    private sealed record ProposalCursor(string QueryHash, long Ceiling, long AfterSequence, double? Price, int? Delivery, bool NullDelivery);
    private sealed record ProposalFanout(
        string Sha, string ArtifactRoot, string Mode, string[] Selected, int After, string RequestHash,
        string? LastError = null);
    /// <summary>
    /// Pairs the broadcast shown to callers with the fan-out settings kept for delivery.
    /// </summary>
    private sealed record StoredBroadcast(ProposalBroadcastView View, ProposalFanout Fanout);
    private sealed record LegacyProposalCriteria(CandidateCondition[] All, CandidateCondition[] Any, bool Known);
    private sealed record PublicationCurrent(
        string Id, int Revision, string Hash, string CardType, bool PublicScope, bool SourceValid,
        string Source, string? LegacyCardJson, string RawBody, bool Deleted);
    /// <summary>
    /// Published fields are nullable because a card may never have been published.
    /// </summary>
    private sealed record PublicationState(
        int Revision, string? Hash, string? CardType, bool PublicScope, long Generation, int? PublishedRevision,
        string? PublishedReviewId, int Version);
}
