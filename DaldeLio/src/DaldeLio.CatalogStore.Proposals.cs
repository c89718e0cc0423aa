/*
 * Creates the SQLite tables for proposal broadcasts and works with them. A broadcast is one
 * inquiry payload sent by a task owner to candidates from a candidate snapshot.
 * InitializeProposals installs the schema once, after a backup, and records a meta marker.
 * StartProposalBroadcast checks the request in a read transaction, reads the artifact files with
 * no transaction open, then checks again in a write transaction before it inserts a queued row.
 * Several helpers answer missing or unreadable data with null, an empty criteria value or
 * "partial_or_unknown" instead of throwing.
 */
using System.Net.Http;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace DaldeLio;

public sealed partial class CatalogStore
{
 /// <summary>
 /// Works in three steps: checks, a backup, then schema creation. A marker of "1" makes repeat
 /// calls return initialized=false. Any other marker value is refused with 409, and so is any of
 /// the three tables present without the marker, so nothing is overwritten. The intent matching
 /// marker must already be "1".
 /// </summary>
 public object InitializeProposals(string backup){
  using(var db=store.Open()){ var current=Scalar(db,null,"SELECT v FROM meta WHERE k='proposal_mailbox_schema'") as string; if(current=="1") return new{initialized=false}; if(current!=null || Convert.ToInt32(Scalar(db,null,"SELECT count(*) FROM sqlite_master WHERE type='table' AND name IN('proposal_broadcasts','proposal_broadcast_targets','proposal_mailbox_messages')"))!=0) throw Fault("proposal_schema_unknown","Existing proposal structures need a compatibility mapping; nothing was overwritten.",409); if(Scalar(db,null,"SELECT v FROM meta WHERE k='intent_matching_schema'") as string!="1") throw Fault("proposal_dependency_missing","The private task domain is required.",409); }
  // The backup runs only after the checks pass, so a refused call writes no file. A relative path
  // is rejected with 400 first.
  if(!Path.IsPathFullyQualified(backup)) throw Fault("proposal_backup_required","Use a new absolute consistent-backup path.",400); store.Backup(backup);
  // All tables, indexes and the marker are created in one transaction, so a failure leaves none of
  // them. Target rows are keyed by broadcast and recipient. Message idempotency keys are unique
  // per sender. The price and delivery indexes end in created_sequence, so equal values sort in
  // sequence order.
  using var conn=store.Open(); using var tx=conn.BeginTransaction(false); const string schema=@"CREATE TABLE proposal_broadcasts(broadcast_id TEXT PRIMARY KEY,sender_principal_id TEXT NOT NULL REFERENCES principals(principal_id),task_id TEXT NOT NULL REFERENCES discovery_tasks(task_id),candidate_snapshot_id TEXT NOT NULL,payload_json TEXT NOT NULL,payload_hash TEXT NOT NULL,target_count INTEGER NOT NULL DEFAULT 0,responded_count INTEGER NOT NULL DEFAULT 0,declined_count INTEGER NOT NULL DEFAULT 0,purged_target_count INTEGER NOT NULL DEFAULT 0,status TEXT NOT NULL,version INTEGER NOT NULL DEFAULT 1,idempotency_key TEXT NOT NULL,created_at TEXT NOT NULL,expires_at TEXT NOT NULL,cancelled_at TEXT NULL,fanout_json TEXT NOT NULL);
CREATE UNIQUE INDEX proposal_broadcast_sender_key ON proposal_broadcasts(sender_principal_id,idempotency_key);
CREATE INDEX proposal_broadcast_task ON proposal_broadcasts(task_id,created_at);
CREATE INDEX proposal_broadcast_status ON proposal_broadcasts(status,expires_at);
CREATE TABLE proposal_broadcast_targets(broadcast_id TEXT NOT NULL REFERENCES proposal_broadcasts(broadcast_id),recipient_principal_id TEXT NOT NULL REFERENCES principals(principal_id),related_service_ids_json TEXT NOT NULL,delivery_status TEXT NOT NULL,version INTEGER NOT NULL DEFAULT 1,pulled_at TEXT NULL,responded_at TEXT NULL,last_message_id TEXT NULL,event_id TEXT NOT NULL UNIQUE,created_sequence INTEGER NOT NULL UNIQUE,card_versions_json TEXT NOT NULL,thread_id TEXT NOT NULL UNIQUE,PRIMARY KEY(broadcast_id,recipient_principal_id));
CREATE INDEX proposal_target_recipient ON proposal_broadcast_targets(recipient_principal_id,delivery_status);
CREATE INDEX proposal_target_broadcast ON proposal_broadcast_targets(broadcast_id,delivery_status);
CREATE TABLE proposal_mailbox_messages(message_id TEXT PRIMARY KEY,broadcast_id TEXT NULL REFERENCES proposal_broadcasts(broadcast_id),thread_id TEXT NOT NULL,sender_principal_id TEXT NOT NULL REFERENCES principals(principal_id),recipient_principal_id TEXT NOT NULL REFERENCES principals(principal_id),related_service_ids_json TEXT NOT NULL,message_type TEXT NOT NULL,reply_to_message_id TEXT NULL REFERENCES proposal_mailbox_messages(message_id),schema_version TEXT NOT NULL,payload_json TEXT NOT NULL,payload_hash TEXT NOT NULL,offered_price_num REAL NULL,offered_price_exact TEXT NULL,offered_currency TEXT NULL,offered_price_unit TEXT NULL,offered_price_status TEXT NOT NULL,offered_delivery_days INTEGER NULL,delivery_status TEXT NOT NULL,version INTEGER NOT NULL DEFAULT 1,idempotency_key TEXT NOT NULL,created_at TEXT NOT NULL,expires_at TEXT NULL,created_sequence INTEGER NOT NULL UNIQUE,request_hash TEXT NOT NULL);
CREATE UNIQUE INDEX proposal_message_sender_key ON proposal_mailbox_messages(sender_principal_id,idempotency_key);
CREATE INDEX proposal_message_recipient ON proposal_mailbox_messages(recipient_principal_id,created_at,message_id);
CREATE INDEX proposal_message_thread ON proposal_mailbox_messages(thread_id,created_at);
CREATE INDEX proposal_message_broadcast ON proposal_mailbox_messages(broadcast_id,created_at);
CREATE INDEX proposal_message_price ON proposal_mailbox_messages(broadcast_id,offered_currency,offered_price_unit,offered_price_num,created_sequence);
CREATE INDEX proposal_message_delivery ON proposal_mailbox_messages(broadcast_id,offered_delivery_days,created_sequence);
CREATE INDEX proposal_message_status ON proposal_mailbox_messages(broadcast_id,delivery_status,created_at);
CREATE INDEX proposal_message_recipient_price ON proposal_mailbox_messages(recipient_principal_id,offered_currency,offered_price_unit,offered_price_num,created_sequence);
CREATE INDEX proposal_message_recipient_delivery ON proposal_mailbox_messages(recipient_principal_id,offered_delivery_days,created_sequence);
CREATE INDEX proposal_message_sequence ON proposal_mailbox_messages(recipient_principal_id,created_sequence);
INSERT INTO meta(k,v) VALUES('proposal_mailbox_schema','1');"; Run(conn,tx,schema); tx.Commit(); return new{initialized=true,backup};
 }

 /// <summary>
 /// Every query passed here must select the same fourteen columns, in the order Broadcast uses: 5
 /// is status, 6 is version, 7 to 10 are the counters and 13 is fanout_json. The decoded fanout
 /// supplies After and LastError to the view and is also kept whole.
 /// </summary>
 static StoredBroadcast BroadcastRow(SqliteDataReader r,bool test)
 {
  var f=Decode<ProposalFanout>(r.GetString(13));
  return new(new(r.GetString(0),r.GetString(1),r.GetString(2),r.GetString(3),Decode<ProposalPayload>(r.GetString(4)),r.GetString(5),r.GetInt32(6),r.GetInt64(7),r.GetInt64(8),r.GetInt64(9),r.GetInt64(10),f.After,r.GetString(11),r.GetString(12),test,f.LastError),f);
 }
 /// <summary>
 /// Throws a 404 fault when the id is absent, so it never returns null.
 /// </summary>
 static StoredBroadcast Broadcast(SqliteConnection db,SqliteTransaction tx,string id,bool test)
 {
  using var c=Store.Cmd(db,"SELECT b.broadcast_id,b.sender_principal_id,b.task_id,b.candidate_snapshot_id,b.payload_json,b.status,b.version,b.target_count,b.responded_count,b.declined_count,b.purged_target_count,b.created_at,b.expires_at,b.fanout_json FROM proposal_broadcasts b WHERE b.broadcast_id=$id",("$id",id));c.Transaction=tx;using var r=c.ExecuteReader();if(!r.Read())throw Fault("not_found","This proposal broadcast is unavailable.",404);return BroadcastRow(r,test);
 }
 /// <summary>
 /// Writes require an L1 account and reads only an owner account. A null principal is filled in
 /// only when the account has exactly one principal. With two principals and no choice, or an
 /// unowned principal, the call throws 404.
 /// </summary>
 static string ProposalPrincipal(SqliteConnection db,SqliteTransaction tx,IntentAccountStore accounts,string actor,string?principal,bool write=true)
 {
  var account=write?accounts.RequireL1(db,tx,actor):accounts.OwnerAccount(db,tx,actor);
  principal ??= account.Principals.Length==1?account.Principals[0].PrincipalId:null;
  if(principal is null||!account.Principals.Any(p=>p.PrincipalId==principal))throw Fault("not_found","Select an owned principal.",404);return principal;
 }
 (string Owner,string?Need)ProposalTask(SqliteConnection db,SqliteTransaction tx,IntentAccountStore accounts,string actor,string task)
 {
  var owned=accounts.RequireL1(db,tx,actor);
  // A task is inactive when it is paused, cancelled or archived, or when expires_at is at or
  // before now. A null expires_at never expires. The reader is closed before more commands run on
  // this transaction.
  using var cmd=Store.Cmd(db,"SELECT owner_principal_id,need_service_id,status,expires_at FROM discovery_tasks WHERE task_id=$id",("$id",task));cmd.Transaction=tx;using var r=cmd.ExecuteReader();if(!r.Read()||!owned.Principals.Any(p=>p.PrincipalId==r.GetString(0)))throw Fault("not_found","This private task is unavailable.",404);var status=r.GetString(2);if(status is "paused" or "cancelled" or "archived"||(!r.IsDBNull(3)&&DateTimeOffset.Parse(r.GetString(3))<=DateTimeOffset.UtcNow))throw Fault("proposal_task_inactive","The private task is paused, cancelled, archived or expired.",409);var owner=r.GetString(0);var need=r.IsDBNull(1)?null:r.GetString(1);r.Close();
  // A deleted need gives 410, not 409. Tasks without a need skip this check.
  if(need!=null&&IsDeletedOwnerCard(db,tx,need))throw Fault("proposal_need_deleted","The source need was deleted; it cannot start new inquiries.",410);
  // The shared source-task predicate can still refuse, with 409, a task that passed the checks
  // above.
  if(Scalar(db,tx,$"SELECT 1 FROM discovery_tasks d WHERE d.task_id=$id AND {ProposalSourceTaskPredicate(db,tx,"d")}",("$id",task))is null)throw Fault("proposal_task_inactive","The source need is paused or no longer authorized for new inquiry batches.",409);
  return(owner,need);
 }
 /// <summary>
 /// Stores the caller's version as status_version and prefixes the event id. last_insert_rowid runs
 /// on the same connection right after the insert, so it returns this row's id.
 /// </summary>
 static long ProposalJournal(SqliteConnection db,SqliteTransaction tx,string eventId,string status,int version,string at){Run(db,tx,"INSERT INTO changes(service,version,status_version,event,at) VALUES('@private/proposals',0,$v,$event,$at)",("$v",version),("$event",ProposalJournalPrefix+eventId),("$at",at));return Convert.ToInt64(Scalar(db,tx,"SELECT last_insert_rowid()"));}
 /// <summary>
 /// The id is deterministic: broadcast b1 with recipient p1 always hashes "b1/p1", and the first 48
 /// characters are kept after "thread-".
 /// </summary>
 static string ProposalThread(string broadcast,string recipient)=>"thread-"+Hash($"{broadcast}/{recipient}")[..48];
 /// <summary>
 /// Null means skip this recipient; it is not an error.
 /// </summary>
 string? ProposalRecipient(SqliteConnection db,SqliteTransaction tx,IntentAccountStore accounts,string id,int? version=null,string? sender=null,string messageType="inquiry",ProposalPayload? payload=null,string? broadcast=null)
 {
  // A supplied version must equal the card's current one: a target recorded at version 3 is
  // skipped once the card is at 4.
  var card=ReadMailboxCard(db,tx,id);if(card is null||version!=null&&card.Version!=version)return null;
  if(!MatchPrincipalActive(db,tx,accounts,card.Principal,false)||!ProposalReceivingAllowed(db,tx,card.Rules,card.Principal,sender,messageType,payload,broadcast))return null;return card.Principal;
 }
 /// <summary>
 /// Three outcomes. Null when the filter names the pelnoro.hard-match.v2 rule. Known=true criteria
 /// when the conditions can be rebuilt. The empty Known=false value when the snapshot, its request
 /// or the need card cannot be read, parsed or validated.
 /// </summary>
 LegacyProposalCriteria? ProposalLegacyCriteria(SqliteConnection db,SqliteTransaction tx,StoredBroadcast broadcast)
 {
  var none=new LegacyProposalCriteria(Array.Empty<CandidateCondition>(),Array.Empty<CandidateCondition>(),false);string raw,owner;
  using(var query=Store.Cmd(db,"SELECT owner_principal_id,filter_json FROM candidate_snapshots WHERE snapshot_id=$id",("$id",broadcast.View.CandidateSnapshotId))){query.Transaction=tx;using var r=query.ExecuteReader();if(!r.Read())return none;owner=r.GetString(0);raw=r.GetString(1);}
  try{if(JsonNode.Parse(raw) is not JsonObject envelope)return none;if(envelope["rule"]?.GetValue<string>()=="pelnoro.hard-match.v2")return null;
  // ValidateCandidates may throw ApiFault; the catch below turns that into the empty result too.
  var request=envelope["request"];var candidate=request is null?null:request.Deserialize<CandidateSnapshotRequest>(Json.Options);if(candidate is null)return none;ValidateCandidates(candidate);
  if(candidate.NeedRef is not {} need)return new(candidate.All??Array.Empty<CandidateCondition>(),candidate.Any??Array.Empty<CandidateCondition>(),true);
  // The need is read at the exact referenced version, and only while the snapshot owner still owns
  // the card.
  var body=Scalar(db,tx,"SELECT r.body_json FROM public_capability_revisions r JOIN intent_card_owners o ON o.service_id=r.service_id WHERE r.service_id=$id AND r.version=$v AND o.principal_id=$owner",("$id",need.CardId),("$v",need.Version),("$owner",owner)) as string;if(body is null)return none;
  // A need card's scoped conditions all go into All, with Any empty.
  var card=PublishedBodyObject(body,need.CardId,need.Version)["intent_card"] as JsonObject;return card?["card_type"]?.GetValue<string>()!="need"?none:new(ScopedNeedConditions(card).ToArray(),Array.Empty<CandidateCondition>(),true);
  }catch(Exception exception) when (exception is JsonException or InvalidOperationException or ApiFault){return none;}
 }
 /// <summary>
 /// Any doubt gives partial_or_unknown: unknown criteria, a card that is no longer a public,
 /// published, unwithdrawn capability, a disabled publisher, a restriction, an ineligible revision,
 /// a changed version or bad JSON.
 /// </summary>
 string ProposalLegacyMatch(SqliteConnection db,SqliteTransaction tx,CandidateRow candidate,LegacyProposalCriteria criteria)
 {
  if(!criteria.Known)return "partial_or_unknown";
  using var row=Store.Cmd(db,"SELECT s.body,p.body_json,s.updated,s.version FROM services s LEFT JOIN public_capabilities p ON p.service_id=s.id WHERE s.id=$id AND s.visibility='public' AND s.status='published' AND s.card_type='capability' AND s.withdrawn=0 AND NOT EXISTS(SELECT 1 FROM publishers b WHERE b.id=s.provider AND b.enabled=0) AND NOT EXISTS(SELECT 1 FROM site_restrictions b WHERE (b.scope='service' AND b.subject=s.id) OR (b.scope='provider' AND b.subject=s.provider))",("$id",candidate.CardId));row.Transaction=tx;
  string card,provider,discovered;int currentVersion;using(var r=row.ExecuteReader()){if(!r.Read())return "partial_or_unknown";card=r.GetString(0);discovered=r.IsDBNull(1)?null:r.GetString(1);provider=r.GetString(2);currentVersion=r.GetInt32(3);}
  // A revision at the snapshot's exact version replaces the live card and body. Without one, the
  // live row is used only if its version is unchanged: snapshot version 2 against live version 3
  // gives partial_or_unknown.
  var semantic=ResolvePublicationRevision(db,tx,candidate.CardId,candidate.Version);if(semantic is not null)
  {
   if(!semantic.Eligible)return "partial_or_unknown";
   card=semantic.LegacyCardJson;discovered=semantic.RawBody;
  }
  else if(currentVersion!=candidate.Version)return "partial_or_unknown";
  try{return CandidateHardMatcher.Project(candidate.CardId,candidate.Version,discovered is null?null:PublishedBodyObject(discovered,candidate.CardId,candidate.Version),JsonNode.Parse(card) as JsonObject??new JsonObject(),provider,criteria.All,criteria.Any).MatchClass;}
  catch(Exception exception)when(exception is JsonException or InvalidOperationException or ApiFault) {return "partial_or_unknown";}
 }

 /// <summary>
 /// The second transaction repeats the owner, snapshot and idempotency checks, because another call
 /// may change them, or insert the same key, while files are read outside any transaction.
 /// </summary>
 public ProposalBroadcastView StartProposalBroadcast(IntentAccountStore accounts,string actor,ProposalBroadcastStart input,string artifactRoot)
 {
  ProposalContract.Validate(input);accounts.RequireStore(store);string p;string manifest;
  using(var db=store.Open()){using var tx=db.BeginTransaction(true);
   p=ProposalTask(db,tx,accounts,actor,input.TaskId).Owner;
   // A replay with the same sender and key returns the stored view only if the hash of the whole
   // encoded input matches. A difference in any field, even expiry, gives 409.
   using(var existingCommand=Store.Cmd(db,"SELECT b.broadcast_id,b.sender_principal_id,b.task_id,b.candidate_snapshot_id,b.payload_json,b.status,b.version,b.target_count,b.responded_count,b.declined_count,b.purged_target_count,b.created_at,b.expires_at,b.fanout_json FROM proposal_broadcasts b WHERE b.sender_principal_id=$p AND b.idempotency_key=$key",("$p",p),("$key",input.IdempotencyKey))){existingCommand.Transaction=tx;using var r=existingCommand.ExecuteReader();if(r.Read()){var existing=BroadcastRow(r,accounts.TestOnly);if(existing.Fanout.RequestHash!=Hash(Encode(input)))throw Fault("proposal_request_conflict","This key identifies another broadcast request.",409);return existing.View;}}
   (_,manifest)=AuthorizeCandidateSnapshot(db,tx,accounts,actor,input.SnapshotId,input.ArtifactSha256);
   if(Scalar(db,tx,"SELECT owner_principal_id FROM candidate_snapshots WHERE snapshot_id=$id",("$id",input.SnapshotId))as string!=p)throw Fault("not_found","Task and snapshot must belong to the same owned principal.",404);
  }
  CandidateArtifact.ReadManifest(artifactRoot,manifest,input.ArtifactSha256);
  // Every selected id must occur among the artifact's card ids, compared ordinally. A null or
  // empty selection skips this check.
  if(input.SelectedServiceIds is{Length:>0}){var ids=CandidateArtifact.ReadIdentities(artifactRoot,manifest,input.ArtifactSha256).Select(i=>i.CardId).ToHashSet(StringComparer.Ordinal);if(input.SelectedServiceIds.Any(id=>!ids.Contains(id)))throw Fault("proposal_selection_invalid","Select only candidates contained in this snapshot.",400);}
  using var conn=store.Open();using var tx2=conn.BeginTransaction(false);
  var owner=ProposalTask(conn,tx2,accounts,actor,input.TaskId).Owner;if(owner!=p)throw Fault("not_found","The task owner changed.",404);
  AuthorizeCandidateSnapshot(conn,tx2,accounts,actor,input.SnapshotId,input.ArtifactSha256);
  // If a concurrent call with this key committed first, its row is returned and the unique
  // sender-key index is never hit.
  using(var existing=Store.Cmd(conn,"SELECT b.broadcast_id,b.sender_principal_id,b.task_id,b.candidate_snapshot_id,b.payload_json,b.status,b.version,b.target_count,b.responded_count,b.declined_count,b.purged_target_count,b.created_at,b.expires_at,b.fanout_json FROM proposal_broadcasts b WHERE b.sender_principal_id=$p AND b.idempotency_key=$key",("$p",p),("$key",input.IdempotencyKey))){existing.Transaction=tx2;using var r=existing.ExecuteReader();if(r.Read()){var row=BroadcastRow(r,accounts.TestOnly);if(row.Fanout.RequestHash!=Hash(Encode(input)))throw Fault("proposal_request_conflict","This key identifies another broadcast request.",409);return row.View;}}
  // Expiry is checked after the replay lookups, so retrying an admitted request still returns its
  // view after expiry. A new request is refused with 410.
  if(input.ExpiresAt<=DateTimeOffset.UtcNow)throw Fault("proposal_expired","The inquiry expired before admission; nothing was queued.",410);
  EnsureIntentMatchFloor(conn,tx2);
  // The fanout starts at position 0 with no error and keeps the request hash used by the replay
  // checks.
  var id=Id("broadcast-");var stamp=DateTimeOffset.UtcNow.ToString("O");var payload=Encode(input.Payload);var fanout=new ProposalFanout(input.ArtifactSha256,Path.GetFullPath(artifactRoot),input.TargetMode,input.SelectedServiceIds??Array.Empty<string>(),0,Hash(Encode(input)),null);
  Run(conn,tx2,"INSERT INTO proposal_broadcasts(broadcast_id,sender_principal_id,task_id,candidate_snapshot_id,payload_json,payload_hash,status,version,idempotency_key,created_at,expires_at,fanout_json) VALUES($id,$p,$task,$snapshot,$payload,$hash,'queued',1,$key,$at,$expires,$spec)",("$id",id),("$p",p),("$task",input.TaskId),("$snapshot",manifest),("$payload",payload),("$hash",Hash(payload)),("$key",input.IdempotencyKey),("$at",stamp),("$expires",input.ExpiresAt.ToUniversalTime().ToString("O")),("$spec",Encode(fanout)));
  // The view is read back before commit, so it shows the inserted row.
  var result=Broadcast(conn,tx2,id,accounts.TestOnly).View;tx2.Commit();return result;
 }
 /// <summary>
 /// Covers broadcasts from any principal the actor holds with the owner role.
 /// </summary>
 public ProposalBroadcastView[] ListProposalBroadcasts(IntentAccountStore accounts,string actor){accounts.RequireStore(store);using var db=store.Open();using var tx=db.BeginTransaction(true);_=accounts.OwnerAccount(db,tx,actor);
  // created_at strings are UTC round-trip timestamps, so text order follows time order;
  // broadcast_id breaks ties.
  var rows=new List<ProposalBroadcastView>();using var cmd=Store.Cmd(db,"SELECT b.broadcast_id,b.sender_principal_id,b.task_id,b.candidate_snapshot_id,b.payload_json,b.status,b.version,b.target_count,b.responded_count,b.declined_count,b.purged_target_count,b.created_at,b.expires_at,b.fanout_json FROM proposal_broadcasts b WHERE EXISTS(SELECT 1 FROM account_principals a WHERE a.principal_id=b.sender_principal_id AND a.account_id=$a AND a.role='owner') ORDER BY b.created_at,b.broadcast_id",("$a",actor));cmd.Transaction=tx;using var r=cmd.ExecuteReader();while(r.Read())rows.Add(BroadcastRow(r,accounts.TestOnly).View);return rows.ToArray();}
}
