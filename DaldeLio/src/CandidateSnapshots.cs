/*
 * Defines the data records and fixed contract values for candidate snapshots. A receipt records
 * the counts for one snapshot and derives its eligible total from them. A page wraps that receipt
 * with a slice of rows, the overall total, an optional NextAfter cursor and an End flag. The
 * contract class fixes the schema version, rule identifier, request size cap and accepted sort
 * fields.
 */
using System.Text.Json;
namespace DaldeLio;
public sealed record CandidateArtifactResult(string ArtifactKey, string ArtifactSha256, CandidateArtifactManifest Manifest);
/// <summary>
/// EligibleCount leaves out NotMatchCount: for example, 3 hard matches, 2 partial or unknown and 4
/// not matches give 5. FilteringScope keeps its fixed text unless a caller sets it with init.
/// </summary>
public sealed record CandidateSnapshotReceipt(string SnapshotId, string ArtifactSha256, int ScannedCount, int CandidateCount, int HardMatchCount, int PartialOrUnknownCount, int NotMatchCount, string SortMode, string RandomSeed, string CreatedAt, string ExpiresAt, string SchemaVersion, string[] Formats, bool TestOnly) { public string FilteringScope { get; init; } = "Rule pelnoro.hard-match.v2: all currently public published unrestricted capability cards, classified by explicit typed field-scoped conditions only. All three classes are retained. No title/outcome semantic interpretation, internet search, ranking or callability inference; declarations are not tests."; public int EligibleCount => HardMatchCount + PartialOrUnknownCount; }
public sealed record CandidateSnapshotPage(CandidateSnapshotReceipt Snapshot, int Total, CandidateRow[] Items, int? NextAfter, bool End);
public static class CandidateSnapshotContract { public const string Version = "pelnoro.candidate-snapshot.v1"; public const string Rule = "pelnoro.hard-match.v2"; public const int MaximumRequestBytes = 16384; public static readonly string[] SortFields = ["card_id","title","created_at","updated_at","evidence_count","inquiry_policy","match_class","random"]; }
