/*
 * Two immutable records: a content issue receipt with its target, status, decision and actions,
 * and a moderation batch cursor.
 */
namespace DaldeLio;

public sealed record ContentIssueReceipt(string IssueId, string Kind, ContentTarget Target, string Status, string ReasonCode, int Version, string DecisionId, string[] Actions);

public sealed record ContentModerationBatch(int Processed, bool HasMore, string NextAfter);
