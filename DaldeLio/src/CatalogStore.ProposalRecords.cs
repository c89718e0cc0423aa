/*
 * Declares private immutable record types that CatalogStore's partial parts use to pass
 * verification, snapshot, cursor, export and proposal-target data as single bundles.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DaldeLio;

public sealed partial class CatalogStore
{
    private sealed partial record ResearchVerification(string RequestKey, string RequestHash, string State);
    private sealed record LibraryByteSnapshot(byte[] Bytes, string Hash, int Length, string State, string Reason, string MetadataHash);
    private sealed record LightweightCatalogCursor(int Version, int CardRevision, string Hash, string Query, int Offset);
    private sealed record StoredProposalExport(
        string Principal, ProposalInboxRead Query, ProposalExportReceipt Receipt, string RequestHash);
    /// <summary>
    /// Pairs an SQL string with its named parameter values, so the query text and its bindings
    /// travel together to whatever executes them.
    /// </summary>
    private sealed record ProposalFeedQuery(string Sql, (string Name, object Value)[] Values);
    /// <summary>
    /// CardVersions is a SortedDictionary, so its entries enumerate in key order whatever order
    /// they were added in, giving a stable sequence wherever they are iterated.
    /// </summary>
    private sealed record StoredProposalTarget(
        string Principal,
        string[] Ids,
        string Status,
        int Version,
        string EventId,
        string ThreadId,
        string LastMessageId,
        bool HasResponded,
        SortedDictionary<string, int> CardVersions);
    private sealed partial record ProposalCursor(
        string QueryHash,
        long Ceiling,
        long AfterSequence,
        double? Price = null,
        int? Delivery = null,
        bool NullDelivery = false);
}
