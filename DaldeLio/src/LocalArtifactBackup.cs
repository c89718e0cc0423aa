/*
 * Makes and restores a local backup made of a SQLite copy of the directory store plus each
 * candidate and proposal-reply artifact that copy registers, pinned by SHA-256 and size in a JSON
 * receipt. Create snapshots the store first and then reads the artifact list from that snapshot.
 * Restore rechecks every receipt entry and reader compatibility before copying into a fresh
 * directory, then re-verifies and runs SQLite integrity checks. Every path passes Safe, and no
 * existing destination is overwritten.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
#pragma warning disable CA1416
namespace DaldeLio;public sealed record LocalBackupReceipt(string Schema,string CreatedAt,LocalBackupFile[] Files,string Scope);
public static class LocalArtifactBackup{
/// <summary>
/// Requires a fully qualified path, then walks from it up through each ancestor; any existing entry
/// marked as a reparse point throws, so neither the path nor a parent may redirect elsewhere.
/// Entries that do not exist yet are skipped.
/// </summary>
internal static void Safe(string path){if(!Path.IsPathFullyQualified(path))throw new ArgumentException("Absolute local paths are required.");
for(var cur=Path.GetFullPath(path);cur!=null;cur=Path.GetDirectoryName(cur))if((File.Exists(cur)||Directory.Exists(cur))&&(File.GetAttributes(cur)&FileAttributes.ReparsePoint)!=0)throw new IOException("Reparse-point artifact roots are not supported.");}
/// <summary>
/// Refuses any existing file or directory, creates it, then runs Safe again on the created path.
/// </summary>
internal static void NewDirectory(string path){Safe(path);if(File.Exists(path)||Directory.Exists(path))throw new IOException("Destination already exists; nothing was overwritten.");Directory.CreateDirectory(path);Safe(path);}
/// <summary>
/// Pooling is off, so disposing the connection closes the database file rather than keeping it
/// pooled.
/// </summary>
static SqliteConnection ReadDb(string path){Safe(path);var c=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=path,Mode=SqliteOpenMode.ReadOnly,Pooling=false}.ToString());c.Open();return c;}
/// <summary>
/// Lets Registered read databases that lack either artifact table.
/// </summary>
static bool Table(SqliteConnection db,string table){using var c=Store.Cmd(db,"SELECT 1 FROM sqlite_master WHERE type='table' AND name=$t",("$t",table));return c.ExecuteScalar()!=null;}
/// <summary>
/// Requires the resolved path to sit strictly below root, case-insensitively on Windows; e.g. root
/// C:\b with relative ..\x resolves to C:\x, lacks the C:\b\ prefix and throws.
/// </summary>
static LocalBackupFile Pin(string root,string relative){var path=Path.GetFullPath(Path.Combine(root,relative));Safe(path);if(!path.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root))+Path.DirectorySeparatorChar,OperatingSystem.IsWindows()?StringComparison.OrdinalIgnoreCase:StringComparison.Ordinal))throw new IOException("Backup child escapes root.");using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);return new LocalBackupFile(relative.Replace('\\','/'),Convert.ToHexStringLower(SHA256.HashData(stream)),stream.Length);}
/// <summary>
/// Lazily yields (kind, key, sha) from candidate_snapshots and from each proposal-reply export's
/// stored JSON receipt; the reader stays open while the caller iterates, so the connection must
/// outlive the loop.
/// </summary>
static IEnumerable<(string kind,string key,string sha)> Registered(SqliteConnection db){if(Table(db,"candidate_snapshots")){using var c=Store.Cmd(db,"SELECT artifact_key,artifact_sha256 FROM candidate_snapshots");using var r=c.ExecuteReader();while(r.Read())yield return("candidate",r.GetString(0),r.GetString(1));}
// A response missing receipt, export_id or artifact_sha256 ends the enumeration with an exception
// rather than skipping the row.
if(Table(db,"catalog_requests")){using var c=Store.Cmd(db,"SELECT response FROM catalog_requests WHERE operation='proposal-reply-export-v1'");using var r=c.ExecuteReader();while(r.Read()){var o=JsonNode.Parse(r.GetString(0))!.AsObject();var x=o["receipt"]!;yield return("proposal",x["export_id"]!.GetValue<string>(),x["artifact_sha256"]!.GetValue<string>());}}}
/// <summary>
/// Any kind other than candidate is handled as a proposal.
/// </summary>
static void Verify(string root,string kind,string key,string sha){if(kind=="candidate")CandidateArtifact.ReadManifest(root,key,sha);else ProposalArtifacts.ReadManifest(root,key,sha);}
/// <summary>
/// The artifact list comes from the backed-up copy, so it matches the backed-up rows. Each distinct
/// artifact is verified at its source, its three fixed files are copied into stage/key, and the
/// copy is verified against the same hash. The deduplicated file list is pinned, sorted ordinally
/// and written as backup-manifest.json, which does not list itself.
/// </summary>
public static LocalBackupReceipt Create(Store store,string candidateRoot,string proposalRoot,string destination){Safe(candidateRoot);Safe(proposalRoot);NewDirectory(destination);var db=Path.Combine(destination,"directory.sqlite");store.Backup(db);var files=new List<string>{"directory.sqlite"};using(var c=ReadDb(db))foreach(var(kind,key,sha)in Registered(c).Distinct()){var root=kind=="candidate"?candidateRoot:proposalRoot;var stage=kind=="candidate"?"candidate-artifacts":"proposal-artifacts";Verify(root,kind,key,sha);var destDir=Path.Combine(destination,stage,key);Directory.CreateDirectory(destDir);var names=kind=="candidate"?new[]{"manifest.json","candidates.jsonl.gz","candidates.sqlite"}:new[]{"manifest.json","proposals.jsonl.gz","proposals.sqlite"};foreach(var n in names){var src=Path.Combine(root,key,n);Safe(src);File.Copy(src,Path.Combine(destDir,n));files.Add(Path.Combine(stage,key,n));}Verify(Path.Combine(destination,stage),kind,key,sha);}var pinned=files.Distinct(StringComparer.Ordinal).Select(p=>Pin(destination,p)).OrderBy(p=>p.Path,StringComparer.Ordinal).ToArray();var receipt=new LocalBackupReceipt("pelnoro.local-artifact-backup.v1",DateTimeOffset.UtcNow.ToString("O"),pinned,"Consistent SQLite plus exactly registered candidate/reply artifacts. Contains private data; local maintenance only, not a public mirror or independent encrypted/offsite backup.");File.WriteAllText(Path.Combine(destination,"backup-manifest.json"),Json.String(receipt));return receipt;}
public static object Restore(string backup,string destination,string targetDll,string expectedDllSha256,string? deletionLedgerDatabase=null){
 Safe(backup);Safe(targetDll);Safe(Path.Combine(backup,"backup-manifest.json"));
 var receipt=JsonSerializer.Deserialize<LocalBackupReceipt>(File.ReadAllText(Path.Combine(backup,"backup-manifest.json")),Json.Options)??throw new IOException("Backup manifest unavailable.");
 // Paths must be unique ignoring case, so entries differing only by case reject the whole
 // manifest.
 if(receipt.Schema!="pelnoro.local-artifact-backup.v1"||receipt.Files.Select(f=>f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=receipt.Files.Length)throw new IOException("Backup manifest invalid.");
 // Each path must be relative with no empty, . or .. segment (a//b and a/../b both fail), and its
 // rehash and size must match the receipt.
 foreach(var f in receipt.Files){if(Path.IsPathRooted(f.Path)||f.Path.Split('/','\\').Any(p=>p is ""or"."or".."))throw new IOException("Invalid relative backup file.");var pinned=Pin(backup,f.Path);if(pinned.Sha256!=f.Sha256||pinned.Bytes!=f.Bytes)throw new IOException("Backup file integrity failed.");}
 // Runs on the backup's database before the destination exists, so a failed check leaves nothing
 // behind.
 var candidateReview=IntentReaderCompatibility.Check(Path.Combine(backup,"directory.sqlite"),targetDll,expectedDllSha256);
 if(!candidateReview.Compatible)throw new IOException("Restore reader is incompatible.");
 NewDirectory(destination);
 // Pinning again at the destination catches any change during the copy.
 foreach(var f in receipt.Files){var target=Path.Combine(destination,f.Path);Directory.CreateDirectory(Path.GetDirectoryName(target)!);File.Copy(Path.Combine(backup,f.Path),target);var pinned=Pin(destination,f.Path);if(pinned.Sha256!=f.Sha256||pinned.Bytes!=f.Bytes)throw new IOException("Copied backup integrity failed.");}
 var restored=Path.Combine(destination,"directory.sqlite");
 using(var db=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=restored,Mode=SqliteOpenMode.ReadWrite,Pooling=false}.ToString())){db.Open();
  // Re-verifies each artifact registered in the restored copy under its per-kind stage directory
  // before the database is changed.
  foreach(var(kind,key,sha)in Registered(db).Distinct())Verify(Path.Combine(destination,kind=="candidate"?"candidate-artifacts":"proposal-artifacts"),kind,key,sha);
  // Per-installation root/path only; never restamp candidate identical revisions, cursors, ordinals, expiry, or reply idempotency.
  var proposalSchema=Table(db,"proposal_broadcasts");using(var tx=db.BeginTransaction()){if(proposalSchema)using(var fix=Store.Cmd(db,"UPDATE proposal_broadcasts SET fanout_json=json_set(fanout_json,'$.artifact_root',$r)",("$r",Path.Combine(Path.GetFullPath(destination),"candidate-artifacts"))))
    {fix.Transaction=tx;fix.ExecuteNonQuery();}tx.Commit();}
  // integrity_check yields the single value ok on success.
  using(var check=Store.Cmd(db,"PRAGMA integrity_check"))if(check.ExecuteScalar() is not "ok")throw new IOException("Restored integrity check failed.");
  // Any returned row is a foreign key violation.
  using var fk=Store.Cmd(db,"PRAGMA foreign_key_check");using var bad=fk.ExecuteReader();if(bad.Read())throw new IOException("Restored foreign key check failed.");}
 var deletionReconciliation=deletionLedgerDatabase is null
  ? null
  : CatalogStore.ReconcileIntentCardDeletions(restored,deletionLedgerDatabase);
 // verified_files counts receipt entries, and the flags below follow from whether a ledger was
 // supplied.
 return new{Schema="pelnoro.local-artifact-restore.v1",Restored=true,CandidateReaderReview=candidateReview,verified_files=receipt.Files.Length,
  later_deletions_not_reconciled=deletionReconciliation is null,
  counters_preserved=true,
  deletion_reconciled_through_current=deletionReconciliation is not null,
  selectability_not_restored=true,fresh_navigation_snapshot_root_and_origin=true,
  snapshot_note="New root/origin gives a new navigation snapshot; restart sphere pages. Candidate ordinals, task/Feed cursors, IDs, revisions and expiry were not reset.",
  deletion_reconciliation=deletionReconciliation,
  deletion_ledger_required_before_live_use=deletionLedgerDatabase is null,
  note=deletionLedgerDatabase is null
    ? "Later deletions have NOT been reconciled. Keep this restored copy offline; supply the current deletion ledger before using it as live data. Restore does not activate a website."
    : "Deleted cards reconciled only against the explicitly supplied current ledger. Independent research, existing messages and original backups were not erased. Restore does not activate a website.",
  PointerWritten=false};}}
