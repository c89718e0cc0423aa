/*
 * Holds private immutable records nested in CatalogStore that group values for intent-card
 * deletions, intent data targets, watch criteria and checkpoints, and research criteria and
 * metadata, so only CatalogStore's own code can create or read them.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace DaldeLio;

public sealed partial class CatalogStore
{
    private sealed record StoredIntentCardDeletion(
        string Account,
        string Principal,
        string Key,
        string Hash,
        IntentCardDeletionReceipt Receipt);
    private sealed record IntentDataTarget(string ObjectId, string Principal, int Version);
    private sealed record WatchCriteria(
        CandidateNeedRef NeedRef,
        CandidateCondition[] All,
        CandidateCondition[] Any);
    /// <summary>
    /// Optional trailing values default to null, so callers may pass only the first three.
    /// </summary>
    private sealed record WatchCheckpoint(
        long AfterSequence,
        string InitialAfterId,
        bool InitialComplete,
        string? LastProcessedAt = null,
        string? Reason = null,
        string? EvidenceAfterId = null,
        string? EvidenceSweepNotBefore = null);
    private sealed record ResearchCriteria(CandidateNeedRef NeedRef, string CreateHash);
    private sealed record ResearchMetadata(
        string ClientKey,
        string BatchHash,
        int Depth,
        ResearchTraceInput Record);
}
