using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace DaldeLio;

public sealed partial class CatalogStore : IAsyncDisposable
{
    /// <summary>
    /// Waits for a running match or proposal pump to finish, then releases the pooled connections
    /// to the database file.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (matchPumpGate) lock (proposalPumpLock) { using var db = store.Open(); SqliteConnection.ClearPool(db); }
        return ValueTask.CompletedTask;
    }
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
}
