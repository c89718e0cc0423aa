/*
 * Moves a stopped node's private root to a fresh location through an encrypted package, with a
 * review phase and an execute phase on each side. Export reviews the source under the controller
 * and connection locks. It fingerprints the ledger and object files and derives a review digest
 * that the caller must echo back. The real export repeats the review, retires the source and seals
 * the ledger in a transaction, keeps one verified database backup per recovery id, then archives,
 * encrypts and writes the package. Import decrypts the package, rebuilds the root in a staging
 * directory, re-checks seal, budget and objects, then renames staging onto the target.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using System.Runtime.Versioning;
using System.Text; using System.Text.Json;
namespace CalbeNix.Node; [SupportedOSPlatform("windows")] public static class NodeRecovery{
 /// <summary>
 /// Every fault carries status 409 and the same message and guidance text; only the code differs
 /// between call sites.
 /// </summary>
 static NodeFault Fault(string code="recovery_unavailable")=>new(409,code,"迁移未完成；原资料已保留。请核对停止状态、清单和全新目标位置。",false,"保留源目录和迁移包，重新读取迁移摘要后继续。不能自动重置身份或预算。",null);
 // Every storage failure in this module is an owner action, not a server fault.
 static T Safe<T>(Func<T> action){try{return action();}catch(NodeFault){throw;}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or SqliteException or CryptographicException or JsonException or ArgumentException or InvalidOperationException){throw Fault();}}
 static string Digest(string text)=>NodeRecoveryArchive.Hash(Encoding.UTF8.GetBytes(text));
 /// <summary>
 /// The stream holds connection.lock with FileShare.None, so a second opener in any process gets
 /// IOException, reported as recovery_connection_busy. Disposing the stream releases the lock.
 /// </summary>
 static IDisposable ConnectionLock(PrivateNodeRoot root){try{return new FileStream(root.PathOf("connection.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException){throw Fault("recovery_connection_busy");}}
 /// <summary>
 /// Rejects a target that already exists as a file or directory, and any target with identity.json
 /// in an ancestor directory, so a new root never lands inside another root. Callers use the
 /// returned resolved path for every later step.
 /// </summary>
 static string FreshPath(string path){var recoveryPath=PrivateNodeRoot.RecoveryPath(path);if(File.Exists(recoveryPath)||Directory.Exists(recoveryPath))throw Fault("recovery_target_exists");for(var parent=Directory.GetParent(recoveryPath);parent!=null;parent=parent.Parent)if(File.Exists(Path.Combine(parent.FullName,"identity.json")))throw Fault("recovery_nested_target");return recoveryPath;}
 /// <summary>
 /// Builds the object inventory from the ledger and returns each file's bytes with its read-only
 /// flag. Rows from the objects table are added first. node.db is refused as a key because the
 /// database travels as its own archive entry.
 /// </summary>
 static Dictionary<string,(byte[] Bytes,bool ReadOnly)> Objects(PrivateNodeRoot root,SqliteConnection db){var result=new Dictionary<string,(byte[] Bytes,bool ReadOnly)>(StringComparer.Ordinal);var expected=new Dictionary<string,(long Size,string? Digest,bool Sealed)>(StringComparer.Ordinal);if(NodeRecoveryLedger.Has(db,null,"objects"))using(var command=NodeRecoveryLedger.Command(db,null,"SELECT storage_key,size_bytes,sha256,sealed FROM objects"))using(var reader=command.ExecuteReader()) while(reader.Read()) {var key=reader.GetString(0);if(!NodeRecoveryArchive.Allowed(key)||key=="node.db")throw Fault("recovery_object_path_invalid");expected.Add(key,(reader.GetInt64(1),reader.GetString(2),reader.GetInt64(3)==1));}
 // Unsealed reservations belong to an interrupted archive transaction. A
 // later recovery may have sealed canonical objects without removing the old
 // staging record. Budget and reservation ledgers still move intact; only an
 // unreferenced interrupted staging byte stream is excluded here.
 if(NodeRecoveryLedger.Has(db,null,"object_capacity_reservations"))using(var command=NodeRecoveryLedger.Command(db,null,"SELECT storage_key,size_bytes,content_digest FROM object_capacity_reservations WHERE state!='released'"))using(var reader=command.ExecuteReader()) while(reader.Read()){
    var key=reader.GetString(0);if(!NodeRecoveryArchive.Allowed(key)||key=="node.db")throw Fault("recovery_object_path_invalid");
    // TryAdd keeps an existing objects row, so its sealed size and digest win over a duplicate
    // reservation. Reservation entries are unsealed: they may be absent on disk and need only fit
    // within the reserved size, and their digest may be null.
    expected.TryAdd(key,(reader.GetInt64(1),reader.IsDBNull(2)?null:reader.GetString(2),false));
 }
 // Any subdirectory under objects fails the inventory, since only flat files are enumerated and
 // nested files would otherwise be left behind. On any failure the catch zeroes every buffer read
 // so far before rethrowing.
 try{var inventory=root.PathOf("objects");if(Directory.Exists(inventory)){if(Directory.EnumerateDirectories(inventory).Any()) throw Fault("recovery_object_inventory_invalid");
  // Take stops one past the limit so the extra file trips the result.Count check instead of being
  // dropped. For example, with a limit of 2 and three files, the third arrives when two are
  // already held and fails. Unknown keys and oversized files fail before reading. A sealed file
  // must match its size and digest exactly; an unsealed one may be shorter than its reservation
  // but not longer.
  foreach(var path in Directory.EnumerateFiles(inventory).Take(NodeRecoveryArchive.MaximumFiles+1)){var key="objects/"+Path.GetFileName(path);var full=root.PathOf(key);if(!expected.TryGetValue(key,out var row)||!NodeRecoveryArchive.Allowed(key)||result.Count>=NodeRecoveryArchive.MaximumFiles||new FileInfo(full).Length>NodeRecoveryArchive.MaximumDataBytes)throw Fault("recovery_object_inventory_invalid");var bytes=File.ReadAllBytes(full);result.Add(key,(bytes,(File.GetAttributes(full)&FileAttributes.ReadOnly)!=0));if(row.Sealed&&(bytes.Length!=row.Size||row.Digest==null||NodeRecoveryArchive.Hash(bytes)!=row.Digest)||!row.Sealed&&bytes.Length>row.Size)throw Fault("recovery_object_digest_mismatch");}
 } if(expected.Any(e=>e.Value.Sealed&&!result.ContainsKey(e.Key))||result.Sum(p=>(long)p.Value.Bytes.Length)>NodeRecoveryArchive.MaximumDataBytes)throw Fault("recovery_objects_incomplete");return result;}catch{foreach(var entry in result.Values)CryptographicOperations.ZeroMemory(entry.Bytes);throw;}}
 /// <summary>
 /// Zeroes the buffers in place; the dictionary's contents are unusable afterwards.
 /// </summary>
 static void Clear(Dictionary<string,(byte[] Bytes,bool ReadOnly)> files){foreach(var entry in files.Values)CryptographicOperations.ZeroMemory(entry.Bytes);}
 /// <summary>
 /// A root qualifies only when node.db exists and budget.db does not; anything else is refused with
 /// recovery_provider_root_required.
 /// </summary>
 static string DatabasePath(PrivateNodeRoot root){var path=root.PathOf("node.db");if(!File.Exists(path)||File.Exists(root.PathOf("budget.db")))throw Fault("recovery_provider_root_required");return path;}
 // Pre-capacity roots and older pre-release archives omit these facts.
 static NodeObjectCapacityLimits Limits(SqliteConnection db){if(!NodeRecoveryLedger.Has(db,null,"object_capacity_policy"))return NodeObjectCapacityLimits.ControlledLocal;using var select=NodeRecoveryLedger.Command(db,null,"SELECT limits_json FROM object_capacity_policy WHERE singleton=1");return JsonSerializer.Deserialize<NodeObjectCapacityLimits>((string)select.ExecuteScalar()!,NodeJson.Options)??throw Fault();}
 /// <summary>
 /// Drops the first nine characters, the length of "recovery-", so "recovery-ab12" maps to
 /// "backups/ab12.db". Both the capacity check and export use this, so they agree on one file.
 /// </summary>
 static string BackupRelative(string recoveryId)=>"backups/"+recoveryId[9..]+".db";
 // Resume MUST reserve the same explicit backup budget as a first export.
 static void CheckBackupCapacity(PrivateNodeRoot root,SqliteConnection db,string recoveryId){
   // An existing backup for this recovery id means an earlier attempt already paid for it, so no
   // further budget is reserved.
   string path=root.PathOf(BackupRelative(recoveryId));if(File.Exists(path))return;
   // The candidate is the database size plus 64 KiB of headroom: a 1,048,576-byte database needs
   // 1,114,112 bytes.
   using var sizeCommand=NodeRecoveryLedger.Command(db,null,"SELECT page_count*page_size FROM pragma_page_count(),pragma_page_size()");long candidate=Convert.ToInt64(sizeCommand.ExecuteScalar(),System.Globalization.CultureInfo.InvariantCulture)+65536;
   var limits=Limits(db);
   // A first backup may need to create its fixed container, so its root
   // allocation must fit before that container appears. Resumption already has
   // the container; only the candidate and future retention quota are checked.
   if(Directory.Exists(root.PathOf("backups")))NodeBackupCapacity.EnsureAvailable(root,limits,candidate);else if(candidate>limits.MaxBackupBytes)throw Fault("backup_capacity_exceeded");
 }
 /// <summary>
 /// The payload digest joins the ledger fingerprint with one ordinally sorted "key:hash:ReadOnly"
 /// line per object. The review digest also binds the root's absolute path and the identity file
 /// hash. Moving the root, editing identity.json, changing an object or flipping a read-only flag
 /// therefore changes it. A retired root keeps its retirement id; otherwise the id is "recovery-"
 /// plus the first 32 characters of the digest.
 /// </summary>
 static NodeRecoveryExportReview Review(PrivateNodeRoot root){using var db=NodeRecoveryLedger.Open(DatabasePath(root),false);NodeRecoveryLedger.Validate(db);NodeRecoveryLedger.RequireStopped(db,null);var files=Objects(root,db);try{using var sizeCommand=NodeRecoveryLedger.Command(db,null,"SELECT page_count*page_size FROM pragma_page_count(),pragma_page_size()");var size=Convert.ToInt64(sizeCommand.ExecuteScalar(),System.Globalization.CultureInfo.InvariantCulture);var identityHash=NodeRecoveryArchive.Hash(File.ReadAllBytes(root.PathOf("identity.json")));var payloadDigest=NodeRecoveryLedger.Fingerprint(db,null,false)+"\n"+string.Join('\n',files.OrderBy(p=>p.Key,StringComparer.Ordinal).Select(p=>p.Key+":"+NodeRecoveryArchive.Hash(p.Value.Bytes)+":"+p.Value.ReadOnly));var digest=Digest("node-owner-controlled-move-v1\n"+root.RecoveryAbsolutePath+"\n"+identityHash+"\n"+payloadDigest);var recoveryId=root.RecoveryRetirementId??"recovery-"+digest[..32];
  // Capacity is checked during review, so an export that would exceed the backup budget fails
  // before the source is retired.
  CheckBackupCapacity(root,db,recoveryId);
  // The total is the live database size plus every object's bytes. The file count adds one for
  // node.db, and the last flag reports whether the root was already retired.
  if(size+files.Sum(p=>(long)p.Value.Bytes.Length)>NodeRecoveryArchive.MaximumDataBytes)throw Fault("recovery_size_exceeded");return new NodeRecoveryExportReview(root.Identity.NodeId,root.Identity.OwnerId,recoveryId,digest,files.Count+1,size+files.Sum(p=>(long)p.Value.Bytes.Length),root.RecoveryRetirementId!=null);}finally{Clear(files);}}
 // The private controller token only opens the local plan; destinations and
 // passphrases remain separate physical operations.
 public static NodeRecoveryExportReview ReviewExport(string sourceRoot)=>Safe(()=>{var source=PrivateNodeRoot.OpenForRecovery(sourceRoot);using var control=NodeApi.TakeControllerLock(source);using var locked=ConnectionLock(source);return Review(source);});
 /// <summary>
 /// The passphrase is validated first, then copied into an array that is cleared in finally whether
 /// export succeeds or fails.
 /// </summary>
 public static NodeRecoveryExportReceipt Export(string sourceRoot,string outputPackage,ReadOnlySpan<char> passphrase,string reviewDigest){NodeRecoveryEnvelope.ValidatePassphrase(passphrase);char[] pass=passphrase.ToArray();try{return Safe(()=>ExportCore(sourceRoot,outputPackage,pass,reviewDigest));}finally{Array.Clear(pass);}}
 /// <summary>
 /// Destination checks run before any lock, so a bad output path fails without touching the source.
 /// The controller lock comes before the connection lock, as in ReviewExport. The repeated review
 /// must reproduce the digest the caller approved, or the export stops here.
 /// </summary>
 static NodeRecoveryExportReceipt ExportCore(string source,string output,char[] pass,string digest){var sourceRoot=PrivateNodeRoot.OpenForRecovery(source);var destination=FreshPath(output);if(!Directory.Exists(Path.GetDirectoryName(destination)))throw Fault("recovery_output_parent_missing");using var control=NodeApi.TakeControllerLock(sourceRoot);using var locked=ConnectionLock(sourceRoot);var review=Review(sourceRoot);if(review.ReviewDigest!=digest)throw Fault("recovery_review_changed");
 // The fingerprint is taken before retirement so the transaction below can prove the ledger did
 // not change between review and seal.
 string payloadDigest;using(var digestDb=NodeRecoveryLedger.Open(DatabasePath(sourceRoot),false))payloadDigest=NodeRecoveryLedger.Fingerprint(digestDb,null,false);
 // Retirement precedes sealing. From here on Review reuses review.RecoveryId, which keeps the
 // backup name and package id stable if this attempt fails later. Inside the transaction the node
 // must still be stopped and the fingerprint unchanged.
 sourceRoot.RetireForRecovery(review.RecoveryId);using var db=NodeRecoveryLedger.Open(DatabasePath(sourceRoot),false);using var transaction=db.BeginTransaction(false);NodeRecoveryLedger.RequireStopped(db,transaction);if(NodeRecoveryLedger.Fingerprint(db,transaction,false)!=payloadDigest)throw Fault("recovery_review_changed");using(var table=NodeRecoveryLedger.Command(db,transaction,"CREATE TABLE IF NOT EXISTS node_recovery_state(recovery_id TEXT PRIMARY KEY,policy TEXT NOT NULL,sealed_at_ms INTEGER NOT NULL) STRICT"))table.ExecuteNonQuery();
 // The seal and its state row are written once per recovery id, so a resume commits without
 // resealing and keeps the first sealedAt. Next, a missing backup is snapshotted to a .partial
 // file, checked against the live fingerprint and moved into place; an existing one is validated
 // against the same fingerprint. The package carries these backup bytes as node.db.
 using var already=NodeRecoveryLedger.Command(db,transaction,"SELECT count(*) FROM node_recovery_state WHERE recovery_id=$id");already.Parameters.AddWithValue("$id",review.RecoveryId);if(Convert.ToInt64(already.ExecuteScalar(),System.Globalization.CultureInfo.InvariantCulture)==0){long sealedAt=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();NodeRecoveryLedger.Seal(db,transaction,review.RecoveryId,sealedAt);using var insert=NodeRecoveryLedger.Command(db,transaction,"INSERT INTO node_recovery_state VALUES($id,$policy,$now)");insert.Parameters.AddWithValue("$id",review.RecoveryId);insert.Parameters.AddWithValue("$policy","node-owner-controlled-move-v1");insert.Parameters.AddWithValue("$now",sealedAt);insert.ExecuteNonQuery();}transaction.Commit();NodeRecoveryLedger.AssertSealed(db);
 // A later resume must replay the same logical backup: the original review
 // digest binds the pre-seal payload, while every resume review includes the
 // committed seal bytes in its payload digest. Therefore preserve the first
 // seal as well as its backup, and accept equality only after explicit restore.
 var backup=BackupRelative(review.RecoveryId);var backupPath=sourceRoot.PathOf(backup);if(!File.Exists(backupPath)){// Publish the complete database inside its future parent only after the
  // controller reservation has created backups/. Direct sibling writing
  // would depend on an undocumented policy-creation order.
  sourceRoot.RecoveryDirectory("backups");var part="backups/"+Guid.NewGuid().ToString("N")+".partial";sourceRoot.RecoveryWrite(part,Array.Empty<byte>());NodeRecoveryLedger.Snapshot(db,sourceRoot.PathOf(part));using(var copy=NodeRecoveryLedger.Open(sourceRoot.PathOf(part),true))if(NodeRecoveryLedger.Fingerprint(copy,null,false)!=NodeRecoveryLedger.Fingerprint(db,null,false))throw Fault("recovery_backup_incomplete");File.Move(sourceRoot.PathOf(part),backupPath);}else{using var copy=NodeRecoveryLedger.Open(backupPath,true);NodeRecoveryLedger.Validate(copy);if(NodeRecoveryLedger.Fingerprint(copy,null,false)!=NodeRecoveryLedger.Fingerprint(db,null,false))throw Fault("recovery_backup_incomplete");}var files=Objects(sourceRoot,db);byte[]? archiveBytes=null;byte[]? key=null;byte[]? envelopeBytes=null;try{files.Add("node.db",(File.ReadAllBytes(backupPath),false));key=sourceRoot.RecoveryKey();archiveBytes=NodeRecoveryArchive.Create(review.RecoveryId,sourceRoot.Identity,NodeRecoveryLedger.Fingerprint(db,null,true),key,files);envelopeBytes=NodeRecoveryEnvelope.Encrypt(archiveBytes,pass);PrivateNodeRoot.RecoveryWriteExternal(destination,envelopeBytes);return new NodeRecoveryExportReceipt(sourceRoot.Identity.NodeId,sourceRoot.Identity.OwnerId,review.RecoveryId,NodeRecoveryArchive.Hash(envelopeBytes),envelopeBytes.Length,true);}finally{Clear(files);if(key!=null)CryptographicOperations.ZeroMemory(key);if(archiveBytes!=null)CryptographicOperations.ZeroMemory(archiveBytes);if(envelopeBytes!=null)CryptographicOperations.ZeroMemory(envelopeBytes);}}
 /// <summary>
 /// Missing packages and lengths outside fixed bounds fail before any read. The returned hash
 /// covers the encrypted envelope, identifying the exact package file. Envelope and plaintext are
 /// zeroed whether parsing succeeds or fails.
 /// </summary>
 static RecoveryContent ReadPackage(string package,ReadOnlySpan<char> pass,out string sha){var path=PrivateNodeRoot.RecoveryPath(package);var info=new FileInfo(path);if(!info.Exists||info.Length<84||info.Length>268435540)throw NodeRecoveryArchive.Invalid();var envelope=File.ReadAllBytes(path);byte[]? plain=null;try{sha=NodeRecoveryArchive.Hash(envelope);plain=NodeRecoveryEnvelope.Decrypt(envelope,pass);return NodeRecoveryArchive.Read(plain);}finally{CryptographicOperations.ZeroMemory(envelope);if(plain!=null)CryptographicOperations.ZeroMemory(plain);}}
 /// <summary>
 /// The digest binds the resolved target path, the current owner SID and the package hash. A review
 /// therefore cannot be replayed against another target, account or package. File count and byte
 /// total come from the manifest as stored.
 /// </summary>
 static NodeRecoveryImportReview ImportReview(RecoveryContent content,string target,string sha){var manifest=content.Manifest;return new NodeRecoveryImportReview(manifest.Identity.NodeId,manifest.Identity.OwnerId,manifest.RecoveryId,Digest("node-owner-controlled-move-v1\n"+target+"\n"+PrivateNodeRoot.RecoveryOwnerSid+"\n"+sha),manifest.Files.Length,manifest.Files.Sum(f=>f.Bytes));}
 /// <summary>
 /// Checks the target is fresh and opens the package, but writes nothing.
 /// </summary>
 public static NodeRecoveryImportReview ReviewImport(string packagePath,string targetRoot,ReadOnlySpan<char> passphrase){char[] pass=passphrase.ToArray();try{return Safe(()=>{var target=FreshPath(targetRoot);using var content=ReadPackage(packagePath,pass,out var sha);return ImportReview(content,target,sha);});}finally{Array.Clear(pass);}}
 /// <summary>
 /// Recomputes the review and requires the caller's digest before checking that the target's parent
 /// directory exists.
 /// </summary>
 public static NodeRecoveryImportReceipt Import(string packagePath,string targetRoot,ReadOnlySpan<char> passphrase,string reviewDigest){char[] pass=passphrase.ToArray();try{return Safe(()=>{var target=FreshPath(targetRoot);using var content=ReadPackage(packagePath,pass,out var sha);var review=ImportReview(content,target,sha);if(review.ReviewDigest!=reviewDigest)throw Fault("recovery_review_changed");if(!Directory.Exists(Path.GetDirectoryName(target)))throw Fault("recovery_target_parent_missing");
  // Everything is written to a uniquely named sibling staging directory, so a failure never leaves
  // a partial root at the target path. objects and backups exist before files are written, and
  // read-only flags are reapplied after each write.
  var staging=target+".recovery-"+Guid.NewGuid().ToString("N");var root=PrivateNodeRoot.InitializeRecovery(staging,content.Manifest.Identity,content.Key);root.RecoveryDirectory("objects");root.RecoveryDirectory("backups");foreach(var file in content.Manifest.Files){root.RecoveryWrite(file.Name,content.Files[file.Name]);if(file.ReadOnly)File.SetAttributes(root.PathOf(file.Name),File.GetAttributes(root.PathOf(file.Name))|FileAttributes.ReadOnly);}
  // The restored database must validate and carry a seal. Its budget fingerprint must equal the
  // one stored in the manifest at export, and it must hold the state row with the expected policy
  // for this recovery id.
  using(var db=NodeRecoveryLedger.Open(root.PathOf("node.db"),false)){NodeRecoveryLedger.Validate(db);NodeRecoveryLedger.AssertSealed(db);if(NodeRecoveryLedger.Fingerprint(db,null,true)!=content.Manifest.BudgetDigest)throw Fault("recovery_budget_changed");using(var state=NodeRecoveryLedger.Command(db,null,"SELECT policy FROM node_recovery_state WHERE recovery_id=$id")){state.Parameters.AddWithValue("$id",content.Manifest.RecoveryId);if(state.ExecuteScalar() as string!="node-owner-controlled-move-v1")throw Fault("recovery_seal_missing");}
  // Objects reruns the full inventory check on the restored files; the bytes serve only that check
  // and are zeroed at once. After the receipt is written, staging must open with
  // PrivateNodeRoot.Open, and the target is checked for freshness again just before the rename.
  var restored=Objects(root,db);Clear(restored);}root.RecoveryWrite("recovery-receipt.json",JsonSerializer.SerializeToUtf8Bytes(new{schema_version=1,recovery_id=content.Manifest.RecoveryId,package_sha256=sha,provider_credentials_revoked=true,controller_reissued=false,online=true},NodeJson.Options));PrivateNodeRoot.Open(staging);FreshPath(target);
  // Directory.Move publishes the staged root in one rename; the receipt's last two values are
  // fixed as true and false.
  Directory.Move(staging,target);return new NodeRecoveryImportReceipt(review.NodeId,review.OwnerId,review.RecoveryId,sha,true,false);});}finally{Array.Clear(pass);}}
}
