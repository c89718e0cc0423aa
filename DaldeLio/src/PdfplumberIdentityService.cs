/*
 * Declares immutable records for a source inspection's outcome: per-file evidence with hashes, and
 * the overall result with state, reasons and receipt.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;

namespace DaldeLio;

public sealed record PdfplumberSourceEvidence(string Role, string Path, string ProfileId, string SourceVersion, string EvidenceType, string SourceUrl, string Locator, string ContentSha256, string GitBlobSha1, int DecodedBytes, DateTimeOffset CollectedAt);
public sealed record PdfplumberInspectionResult(string SchemaVersion, string AttemptId, string Repository, string Commit, string Tree, string State, string[] UnknownReasons, PdfplumberSourceEvidence[] Evidence, DeepInspectionReceipt Receipt, int HttpAttemptsThisCall, bool CacheHit, string ExecutionState)
{
    /// <summary>
    /// Not positional, so it is set only by object initializer or with-expression and otherwise
    /// keeps its default value.
    /// </summary>
    public PublicSourceRead IdentitySource { get; init; }
}
