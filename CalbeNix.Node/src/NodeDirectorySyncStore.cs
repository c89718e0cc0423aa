/*
 * Keeps per-directory publication state in SQLite and turns it into signed outbox deliveries for
 * public directories. The owner methods change rows in directory_sync_targets. Next and
 * NextActivity then combine that state with the current offerings: they either claim the oldest
 * pending or delivering outbox row for one directory, or insert a new pending row that a later
 * call claims. The sender reports back through PermittedRetry, Complete, AdvanceCursor or
 * Quarantine. All database work runs inside NodeAccessStore transactions, and sync cursors are
 * only ever raised, through MAX.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace CalbeNix.Node;
/// <summary>Durable optional-directory continuity; terminal states and cursors are never rolled back.</summary>
[SupportedOSPlatform("windows")]
public sealed class NodeDirectorySyncStore {
    /// <summary>
    /// readOfferings is called again by ConfigureForLocalOwner, Next, PermittedRetry and
    /// NextActivity, so changes to offerings show up without rebuilding the store.
    /// </summary>
    private readonly PrivateNodeRoot root; private readonly NodeAccessStore access; private readonly Func<IReadOnlyList<NodeServiceOffering>> readOfferings;
    /// <summary>
    /// Kind tags every outbox row this class reads or writes, which keeps them apart from other
    /// outbox rows. Maximum caps revision and sequence numbers before each increment.
    /// </summary>
    private const string Kind="directory_publication"; private const long Maximum=9000000000000L;
    public NodeDirectorySyncStore(PrivateNodeRoot root):this(root,()=>NodeServiceOfferings.Read(root)){}
    /// <summary>
    /// The NodeWorkStore is built and discarded before the sync tables are created; only its
    /// construction matters here. Targets hold one row per directory URL, and services are keyed by
    /// (base_url, service_id). STRICT tables and CHECK constraints keep flags at 0/1 and counters
    /// non-negative. CREATE IF NOT EXISTS makes repeated construction harmless.
    /// </summary>
    internal NodeDirectorySyncStore(PrivateNodeRoot root,Func<IReadOnlyList<NodeServiceOffering>> readOfferings){this.root=root;this.readOfferings=readOfferings;_ = new NodeWorkStore(root);access=new NodeAccessStore(root);access.Transaction((d,t)=>{Run(d,t,@"CREATE TABLE IF NOT EXISTS directory_sync_targets(
    base_url TEXT PRIMARY KEY,enabled INTEGER NOT NULL CHECK(enabled IN(0,1)),expires_ms INTEGER NOT NULL,
    withdrawal_requested INTEGER NOT NULL CHECK(withdrawal_requested IN(0,1)),sync_cursor INTEGER NOT NULL CHECK(sync_cursor>=0)) STRICT;
CREATE TABLE IF NOT EXISTS directory_sync_services(
    base_url TEXT NOT NULL REFERENCES directory_sync_targets(base_url),service_id TEXT NOT NULL,service_version TEXT NOT NULL,
    revision INTEGER NOT NULL CHECK(revision>=0),sequence INTEGER NOT NULL CHECK(sequence>=0),epoch TEXT NOT NULL,
    fingerprint TEXT NOT NULL,withdrawn INTEGER NOT NULL CHECK(withdrawn IN(0,1)),last_state TEXT NOT NULL,last_at_ms INTEGER NOT NULL,
    PRIMARY KEY(base_url,service_id)) STRICT;");return true;});}
    /// <summary>
    /// Every entry point that takes a directory URL from outside calls this before touching the
    /// database.
    /// </summary>
    public static void ValidateDirectory(string directory)=>NodeDirectoryTransport.ValidateOrigin(directory);
    /// <summary>
    /// The ttl must be positive, and a controlled loopback directory allows at most one hour, so a
    /// 2-hour ttl there fails with 422. An expiry beyond the DateTimeOffset range is caught as a
    /// 422 too. At least one offering is required. The upsert starts a new target with cursor 0. An
    /// existing target is re-enabled and its withdrawal request cleared, but it keeps its cursor
    /// and service rows.
    /// </summary>
    public NodeDirectorySyncStatus ConfigureForLocalOwner(string directoryBaseUrl,TimeSpan ttl,DateTimeOffset? now=null){ValidateDirectory(directoryBaseUrl);var n=now??DateTimeOffset.UtcNow;if(ttl<=TimeSpan.Zero||(NodeDirectoryTransport.IsControlledLoopback(directoryBaseUrl)&&ttl>TimeSpan.FromHours(1)))throw new NodeFault(422,"invalid_directory_permission","发布许可需为正时长；原本机试验目录最长一小时。",false,"修正请求后再试。");long expiry;try{expiry=n.Add(ttl).ToUnixTimeMilliseconds();}catch(ArgumentOutOfRangeException){throw new NodeFault(422,"invalid_directory_permission","发布到期时间超出可表示范围。",false,"修正请求后再试。");}if(readOfferings().Count==0)throw new NodeFault(423,"directory_offering_unavailable","先配置并明确批准可用的本机服务。",false,"修正请求后再试。");access.Transaction((d,t)=>{Run(d,t,@"INSERT INTO directory_sync_targets VALUES($url,1,$expiry,0,0)
ON CONFLICT(base_url) DO UPDATE SET enabled=1,expires_ms=$expiry,withdrawal_requested=0",("$url",directoryBaseUrl),("$expiry",expiry));return true;});return Inspect();}
    /// <summary>
    /// A null URL binds as DBNull, so "$url IS NULL" matches every target. Next then queues
    /// withdraw deliveries for each published service of the flagged targets.
    /// </summary>
    public NodeDirectorySyncStatus RequestWithdrawForLocalOwner(string? directoryBaseUrl=null){if(directoryBaseUrl is not null)ValidateDirectory(directoryBaseUrl);access.Transaction((d,t)=>{Run(d,t,"UPDATE directory_sync_targets SET enabled=0,withdrawal_requested=1 WHERE $url IS NULL OR base_url=$url",("$url",directoryBaseUrl));return true;});return Inspect();}
    /// <summary>
    /// Only disables targets. Cards and availability stop, but already flagged withdrawals still go
    /// out, because Next's withdraw loop does not check Enabled.
    /// </summary>
    public void SuspendPublicationForLocalOwner()=>access.Transaction((d,t)=>{Run(d,t,"UPDATE directory_sync_targets SET enabled=0");return true;});
    /// <summary>
    /// Takes one consistent snapshot. The outbox counts cover this Kind across all directories, not
    /// per target.
    /// </summary>
    public NodeDirectorySyncStatus Inspect()=>access.Transaction((d,t)=>{var targets=Targets(d,t).Select(target=>new NodeDirectoryTargetStatus(target.Url,target.Enabled,DateTimeOffset.FromUnixTimeMilliseconds(target.Expires),target.Withdraw,Services(d,t,target.Url).Select(s=>new NodeDirectoryServiceStatus(s.Id,s.Revision,s.Seq,s.Withdrawn,s.State)).ToArray())).ToArray();long Count(string state)=>Number(d,t,"SELECT count(*) FROM outbox WHERE kind=$kind AND status=$status",("$kind",Kind),("$status",state));return new NodeDirectorySyncStatus(targets,Count("pending"),Count("delivering"),Count("delivered"),Count("quarantined"));});
    /// <summary>
    /// A failed offerings read leaves the list empty: publishing then stops, but withdrawals still
    /// work from stored service rows. The oldest pending or delivering non-activity row for this
    /// directory, ordered by created_at_ms then event_id, is claimed before anything new is made,
    /// so each directory has at most one such row in flight. The returned status is the one read
    /// before the update, so a resumed 'delivering' row can be told apart. A null payload raises
    /// the storage fault.
    /// </summary>
    internal DirectoryEvent? Next(DateTimeOffset now,bool shutdown,string directory){IReadOnlyList<NodeServiceOffering> offerings=Array.Empty<NodeServiceOffering>();try{offerings=readOfferings();}catch(NodeFault){/* withdrawal can still use the last verified public identity */}return access.Transaction<DirectoryEvent?>((d,t)=>{using(var c=Sql(d,t,"SELECT event_id,status,payload_json FROM outbox WHERE kind=$kind AND status IN('pending','delivering') AND json_extract(payload_json,'$.directory')=$url AND json_extract(payload_json,'$.purpose')!='activity' ORDER BY created_at_ms,event_id LIMIT 1",("$kind",Kind),("$url",directory)))using(var r=c.ExecuteReader())if(r.Read()){var id=r.GetString(0);var status=r.GetString(1);var payload=JsonSerializer.Deserialize<DirectoryDelivery>(r.GetString(2),NodeJson.Options)??throw Storage();r.Close();Run(d,t,"UPDATE outbox SET status='delivering' WHERE event_id=$id AND status='pending'",("$id",id));return new DirectoryEvent(id,status,payload,TargetFor(d,t,payload.Directory).Cursor);}foreach(var target in Targets(d,t).Where(n=>n.Url==directory)){
// Withdrawals come first. They cover only services published at revision above 0 and not yet
// withdrawn, when the whole target is flagged or the owner withdrew the matching local service. A
// quarantined withdraw for that service skips it. The payload carries the current revision as
// expected; Complete adds 1 and marks the service withdrawn.
bool permitted=target.Enabled&&!target.Withdraw&&target.Expires>now.ToUnixTimeMilliseconds()&&offerings.Count>0;var owned=Services(d,t,target.Url);foreach(var service in owned.Where(s=>!s.Withdrawn&&s.Revision>0&&(target.Withdraw||OwnerWithdrawn(d,t,s.Id)))){if(Blocked(d,t,target.Url,service.Id,true))continue;var jws=root.SignDirectoryWithdrawal(service.Id,service.Revision,now);return Reserve(d,t,target,service.Id,"withdraw","POST","/api/v1/services/"+service.Id+"/withdraw",jws,service.Revision,0,"","withdrawn",0,now);}
// On shutdown, a target with nothing ever published is skipped, including one with no service
// rows, so no offline notice goes out. Offerings are taken in ordinal PublicServiceId order. A
// first sighting inserts a row with revision 0, sequence 0, a fresh epoch, an empty fingerprint
// and state 'unknown'. A card is needed when revision is 0 or the fingerprint changed; for
// example, revision 3 signs revision 4 with expected_revision 3. Cards are never reserved during
// shutdown.
if(permitted){if(shutdown&&owned.All(s=>s.Revision==0))continue;foreach(var offering in offerings.OrderBy(o=>o.PublicServiceId,StringComparer.Ordinal)){if(NodeWorkStore.ServiceWithdrawn(d,t,offering.ServiceId))continue;var fingerprint=Fingerprint(offering);var existing=owned.SingleOrDefault(s=>s.Id==offering.PublicServiceId);if(existing?.Withdrawn==true||Blocked(d,t,target.Url,offering.PublicServiceId))continue;if(existing is null){var epoch="directory-"+Guid.NewGuid().ToString("N");Run(d,t,"INSERT INTO directory_sync_services VALUES($url,$id,$version,0,0,$epoch,'',0,'unknown',0)",("$url",target.Url),("$id",offering.PublicServiceId),("$version",offering.ServiceVersion),("$epoch",epoch));existing=Services(d,t,target.Url).Single(s=>s.Id==offering.PublicServiceId);}if(existing.Revision==0||existing.Fingerprint!=fingerprint){if(shutdown)continue;if(existing.Revision>=Maximum)throw new NodeFault(413,"directory_revision_limit","公开修订已达边界。",false,"修正请求后再试。");var jws=root.SignDirectoryCard(offering,target.Url,existing.Revision+1,now);return Reserve(d,t,target,existing.Id,"service-card","PUT","/api/v1/services/"+existing.Id,jws,existing.Revision,0,fingerprint,"unknown",0,now);}
// State precedence is shutdown→offline, node or service paused→paused, no idle slot or
// queued>=idle→busy, else accepting. With 2 idle and 2 queued the state is busy; with 1 queued it
// is accepting. Availability is resent when the state differs from the last delivered one or 60s
// have passed. The sequence is bumped at reservation, so a failed send still uses up its number.
// Offline and paused advertise 0 free slots, and the record's own deadline is now+180s.
var paused=Number(d,t,"SELECT paused FROM node_lifecycle WHERE singleton=1")!=0||NodeWorkStore.ServicePaused(d,t,offering.ServiceId);var slots=Number(d,t,"SELECT count(*) FROM execution_slots");var idle=Number(d,t,"SELECT count(*) FROM execution_slots WHERE state='idle'");var queued=Number(d,t,"SELECT count(*) FROM tasks WHERE state='queued'");var state_=shutdown?"offline":paused?"paused":idle==0||queued>=idle?"busy":"accepting";if(state_!=existing.State||now.ToUnixTimeMilliseconds()-existing.At>=60_000){if(existing.Seq>=Maximum)throw new NodeFault(413,"directory_sequence_limit","公开状态顺序已达边界。",false,"修正请求后再试。");var seq=existing.Seq+1;var acl=state_ is "offline" or "paused"?0:idle;var jws=root.SignDirectoryAvailability(offering,existing.Epoch,seq,state_,slots,acl,now);Run(d,t,"UPDATE directory_sync_services SET sequence=$seq WHERE base_url=$url AND service_id=$id",("$seq",seq),("$url",target.Url),("$id",existing.Id));return Reserve(d,t,target,existing.Id,"availability","PUT","/api/v1/services/"+existing.Id+"/availability",jws,existing.Revision,seq,fingerprint,state_,now.AddSeconds(180).ToUnixTimeMilliseconds(),now);}}}}
// Reached when nothing was claimed and nothing new had to be reserved for this directory.
return null;});}
    /// <summary>
    /// Checks again, just before sending, that a claimed event still holds. A withdraw stays valid
    /// only while withdrawal is still wanted and the service row still sits at the expected,
    /// nonzero, unwithdrawn revision. During shutdown only offline availability may go. Otherwise
    /// the offering must still exist with the same fingerprint, and a failed offerings read
    /// refuses.
    /// </summary>
    internal bool PermittedRetry(DirectoryEvent item,DateTimeOffset now,bool shutdown){var p=item.Delivery;ValidateDirectory(p.Directory);if(p.Purpose=="withdraw")return access.Transaction((d,t)=>(TargetFor(d,t,p.Directory).Withdraw||OwnerWithdrawn(d,t,p.ServiceId))&&Services(d,t,p.Directory).Any(s=>s.Id==p.ServiceId&&s.Revision==p.ExpectedRevision&&!s.Withdrawn&&s.Revision>0));if(shutdown&&(p.Purpose!="availability"||p.State!="offline"))return false;NodeServiceOffering? offering;try{offering=readOfferings().SingleOrDefault(o=>o.PublicServiceId==p.ServiceId);}catch(NodeFault){return false;}if(offering is null||offering.PublicServiceId!=p.ServiceId||Fingerprint(offering)!=p.Fingerprint)return false;
// SourceExpiresMs of 0, as for cards, means no deadline of its own. Availability must still be
// inside its 180s window. Accepting or busy is refused once the service is paused.
return access.Transaction((d,t)=>{var target=TargetFor(d,t,p.Directory);if(NodeWorkStore.ServiceWithdrawn(d,t,offering.ServiceId))return false;if(p.Purpose=="availability"&&p.State is "accepting" or "busy"&&NodeWorkStore.ServicePaused(d,t,offering.ServiceId))return false;return target.Enabled&&!target.Withdraw&&target.Expires>now.ToUnixTimeMilliseconds()&&(p.SourceExpiresMs==0||p.SourceExpiresMs>now.ToUnixTimeMilliseconds());});}
    /// <summary>
    /// Activity receipts use their own queue, so they never block card or availability rows, and
    /// the reverse holds too. There is no cursor, so 0 is passed.
    /// </summary>
    internal DirectoryEvent? NextActivity(DateTimeOffset now,string directory){IReadOnlyList<NodeServiceOffering> offerings;try{offerings=readOfferings();}catch(NodeFault){return null;}if(offerings.Count==0)return null;return access.Transaction<DirectoryEvent?>((d,t)=>{
// TargetFor throws if the directory has no target row.
using(var c=Sql(d,t,"SELECT event_id,status,payload_json FROM outbox WHERE kind=$kind AND status IN('pending','delivering') AND json_extract(payload_json,'$.directory')=$url AND json_extract(payload_json,'$.purpose')='activity' ORDER BY created_at_ms,event_id LIMIT 1",("$kind",Kind),("$url",directory)))using(var r=c.ExecuteReader())if(r.Read()){var id=r.GetString(0);var status=r.GetString(1);var payload=JsonSerializer.Deserialize<DirectoryDelivery>(r.GetString(2),NodeJson.Options)??throw Storage();r.Close();Run(d,t,"UPDATE outbox SET status='delivering' WHERE event_id=$id AND status='pending'",("$id",id));return new DirectoryEvent(id,status,payload,0);}var target=TargetFor(d,t,directory);
foreach(var offering in offerings){
// Receipts are reserved only for services published at the offering's current fingerprint on a
// permitted target. Each offering reserves at most one receipt per call, and the new rows are
// claimed on a later call.
if(NodeWorkStore.ServiceWithdrawn(d,t,offering.ServiceId))continue;var service=Services(d,t,directory).SingleOrDefault(s=>s.Id==offering.PublicServiceId);if(!target.Enabled||target.Withdraw||target.Expires<=now.ToUnixTimeMilliseconds()||service is null||service.Revision<=0||service.Withdrawn||service.Fingerprint!=Fingerprint(offering))continue;ReserveActivity(d,t,target,offering,service,now);}return null;});}
    /// <summary>
    /// Only a delivering→delivered change counts. If no row changed, for example because it was
    /// completed twice or quarantined, nothing else is touched. Activity rows update nothing more.
    /// A card with expected revision 3 stores revision 4 and its fingerprint; availability keeps
    /// the revision. last_at_ms uses the wall clock and drives the 60s refresh.
    /// </summary>
    internal void Complete(DirectoryEvent item,long cursor){var p=item.Delivery;access.Transaction((d,t)=>{if(Run(d,t,"UPDATE outbox SET status='delivered' WHERE event_id=$id AND kind=$kind AND status='delivering'",("$id",item.EventId),("$kind",Kind))==0||p.Purpose=="activity")return true;var expectedRevision=p.ExpectedRevision+(p.Purpose is "service-card" or "withdraw"?1:0);Run(d,t,@"UPDATE directory_sync_services SET revision=$revision,
    fingerprint=CASE WHEN $purpose='service-card' THEN $fingerprint ELSE fingerprint END,
    withdrawn=CASE WHEN $purpose='withdraw' THEN 1 ELSE withdrawn END,
    last_state=$state,last_at_ms=$now WHERE base_url=$url AND service_id=$id",
("$revision",expectedRevision),("$purpose",p.Purpose),("$fingerprint",p.Fingerprint),("$state",p.State),("$now",DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),("$url",p.Directory),("$id",p.ServiceId));Run(d,t,"UPDATE directory_sync_targets SET sync_cursor=MAX(sync_cursor,$cursor) WHERE base_url=$url",("$cursor",cursor),("$url",p.Directory));return true;});}
    /// <summary>
    /// Raises the cursor without changing any outbox row.
    /// </summary>
    internal void AdvanceCursor(DirectoryEvent item,long cursor)=>access.Transaction((d,t)=>{Run(d,t,"UPDATE directory_sync_targets SET sync_cursor=MAX(sync_cursor,$cursor) WHERE base_url=$url",("$cursor",cursor),("$url",item.Delivery.Directory));return true;});
    /// <summary>
    /// Only rows still delivering are quarantined. The reason goes into the payload, where Blocked
    /// reads it, and the row stays counted toward the 4096 limit.
    /// </summary>
    internal void Quarantine(DirectoryEvent item,string reason)=>access.Transaction((d,t)=>{Run(d,t,"UPDATE outbox SET status='quarantined',payload_json=$payload WHERE event_id=$id AND kind=$kind AND status='delivering'",("$payload",JsonSerializer.Serialize(item.Delivery with{QuarantineReason=reason},NodeJson.Options)),("$id",item.EventId),("$kind",Kind));return true;});
    /// <summary>
    /// The 4096 limit counts rows of this Kind in every status. They are not removed here, so
    /// reaching it stops all new reservations. Each reservation gets a fresh idempotency key. The
    /// body is base64 JSON of expected_revision and record_jws, plus reason_code for withdraw. The
    /// resource id is the public service id, which Blocked matches on.
    /// </summary>
    private DirectoryEvent Reserve(SqliteConnection d,SqliteTransaction t,Target target,string id,string purpose,string method,string path,string jws,long revision,long seq,string fingerprint,string state,long expires,DateTimeOffset now){if(Number(d,t,"SELECT count(*) FROM outbox WHERE kind=$kind",("$kind",Kind))>=4096)throw new NodeFault(413,"directory_outbox_capacity","本轮公开投递记录已满，保留历史并停止新增。",false,"修正请求后再试。");var idempotency="directory-"+Guid.NewGuid().ToString("N");var delivery=new DirectoryDelivery(target.Url,id,purpose,method,path,idempotency,Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(purpose=="withdraw"?(object)new{expected_revision=revision,record_jws=jws,reason_code="owner_withdraw"}:(object)new{expected_revision=revision,record_jws=jws})),jws,revision,seq,fingerprint,state,expires);var eventId=Guid.NewGuid().ToString("N");Run(d,t,"INSERT INTO outbox VALUES($event,$kind,$resource,$payload,'pending',$now)",("$event",eventId),("$kind",Kind),("$resource",id),("$payload",JsonSerializer.Serialize(delivery,NodeJson.Options)),("$now",now.ToUnixTimeMilliseconds()));return null!;}
    /// <summary>
    /// Does nothing if the version isn't in the installed catalog or the execution_results table
    /// doesn't exist. The query picks succeeded, check-passed tasks quoted for this service and
    /// version at 0 USD with one free option, and excludes tasks that already have an activity row
    /// for this directory. It scans the oldest 32. The terms are checked again after deserializing,
    /// and the first match wins. Capacity is checked before inserting.
    /// </summary>
    private void ReserveActivity(SqliteConnection d,SqliteTransaction t,Target target,NodeServiceOffering offering,Service service,DateTimeOffset now){var installed=InstalledServiceCatalog.Find(offering.ServiceId,offering.ServiceVersion);if(installed is null)return;if(Number(d,t,"SELECT count(*) FROM sqlite_master WHERE type='table' AND name='execution_results'")==0)return;using var c=Sql(d,t,@"SELECT r.task_id,r.created_at_ms,q.terms_bytes FROM execution_results r
JOIN tasks task ON task.task_id=r.task_id JOIN orders o ON o.order_id=task.order_id
JOIN quotes q ON q.quote_id=o.quote_id
WHERE task.state='succeeded' AND json_extract(r.provider_check_json,'$.passed')=1
AND json_extract(CAST(q.terms_bytes AS TEXT),'$.service_id')=$service
AND json_extract(CAST(q.terms_bytes AS TEXT),'$.service_version')=$version
AND json_extract(CAST(q.terms_bytes AS TEXT),'$.quoted_total.currency')='USD'
AND json_extract(CAST(q.terms_bytes AS TEXT),'$.quoted_total.amount_minor')=0
AND json_array_length(CAST(q.terms_bytes AS TEXT),'$.payment_options')=1
AND json_extract(CAST(q.terms_bytes AS TEXT),'$.payment_options[0].option_id')='free'
AND json_extract(CAST(q.terms_bytes AS TEXT),'$.payment_options[0].mode')='free'
AND NOT EXISTS(SELECT 1 FROM outbox b WHERE b.kind=$kind AND b.resource_id=r.task_id
  AND json_extract(b.payload_json,'$.directory')=$url AND json_extract(b.payload_json,'$.purpose')='activity')
ORDER BY r.created_at_ms,r.task_id LIMIT 32",("$kind",Kind),("$url",target.Url),("$service",offering.ServiceId),("$version",offering.ServiceVersion));using var r=c.ExecuteReader();string? selected=null;long selectedAt=0;while(r.Read()){var terms=JsonSerializer.Deserialize<QuoteTerms>((byte[])r[2],NodeJson.Options);if(terms is null||terms.ServiceId!=offering.ServiceId||terms.ServiceVersion!=offering.ServiceVersion||terms.QuotedTotal is not{Currency:"USD",AmountMinor:0}||terms.PaymentOptions is not [{OptionId:"free",Mode:"free"}])continue;selected=r.GetString(0);selectedAt=r.GetInt64(1);break;}r.Close();if(selected is null)return;if(Number(d,t,"SELECT count(*) FROM outbox WHERE kind=$kind",("$kind",Kind))>=4096)throw new NodeFault(413,"directory_outbox_capacity","公开摘要记录达到限额，停止新增并保留原事实。",false,"修正请求后再试。");
// The receipt id is "use-" plus lowercase SHA-256 hex of "NodeId:taskId", so it is fixed per node
// and task. It doubles as the idempotency key. The resource id is the task id, which the NOT
// EXISTS filter matches.
var receipt="use-"+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(root.Identity.NodeId+":"+selected))).ToLowerInvariant();var bytes=JsonSerializer.SerializeToUtf8Bytes(new{receipt_id=receipt,accepted_at=DateTimeOffset.FromUnixTimeMilliseconds(selectedAt),outcome="succeeded",service_version=offering.ServiceVersion,category=offering.ServiceId=="image.delivery.v1"?"images":"development",key="self_test"});var delivery=new DirectoryDelivery(target.Url,service.Id,"activity","POST","/api/services/"+service.Id+"/receipts",receipt,Convert.ToBase64String(bytes),"",service.Revision,0,service.Fingerprint,service.State,0);Run(d,t,"INSERT INTO outbox VALUES($id,$kind,$task,$payload,'pending',$at)",("$id",Guid.NewGuid().ToString("N")),("$kind",Kind),("$task",selected),("$payload",JsonSerializer.Serialize(delivery,NodeJson.Options)),("$at",now.ToUnixTimeMilliseconds()));}
    /// <summary>
    /// With withdrawal set, any quarantined withdraw for the service at this URL blocks. Otherwise
    /// any quarantined row of any purpose blocks unless its reason is one of the two listed, and a
    /// missing reason counts as blocking through COALESCE.
    /// </summary>
    private static bool Blocked(SqliteConnection d,SqliteTransaction t,string url,string id,bool withdrawal=false)=>Number(d,t,"SELECT count(*) FROM outbox WHERE kind=$kind AND resource_id=$id AND status='quarantined' AND json_extract(payload_json,'$.directory')=$url AND (($withdraw=1 AND json_extract(payload_json,'$.purpose')='withdraw') OR ($withdraw=0 AND COALESCE(json_extract(payload_json,'$.quarantine_reason'),'') NOT IN ('obsolete_availability','permission_removed_before_send')))",("$kind",Kind),("$id",id),("$url",url),("$withdraw",withdrawal?1:0))!=0;
    /// <summary>
    /// Any change in the offering's serialized form yields a new lowercase hex SHA-256 and
    /// therefore a new card.
    /// </summary>
    private static string Fingerprint(NodeServiceOffering offering)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(offering,NodeJson.Options))).ToLowerInvariant();
    private static List<Target> Targets(SqliteConnection d,SqliteTransaction t){var values=new List<Target>();using(var c=Sql(d,t,"SELECT base_url,enabled,expires_ms,withdrawal_requested,sync_cursor FROM directory_sync_targets ORDER BY base_url"))using(var r=c.ExecuteReader())while(r.Read())values.Add(new(r.GetString(0),r.GetInt32(1)!=0,r.GetInt64(2),r.GetInt32(3)!=0,r.GetInt64(4)));return values;}
    /// <summary>
    /// Single throws when the URL has no target row.
    /// </summary>
    private static Target TargetFor(SqliteConnection d,SqliteTransaction t,string url)=>Targets(d,t).Single(x=>x.Url==url);
    private static List<Service> Services(SqliteConnection d,SqliteTransaction t,string url){var values=new List<Service>();using(var c=Sql(d,t,"SELECT service_id,service_version,revision,sequence,epoch,fingerprint,withdrawn,last_state,last_at_ms FROM directory_sync_services WHERE base_url=$url ORDER BY service_id",("$url",url)))using(var r=c.ExecuteReader())while(r.Read())values.Add(new(r.GetString(0),r.GetString(1),r.GetInt64(2),r.GetInt64(3),r.GetString(4),r.GetString(5),r.GetInt32(6)!=0,r.GetString(7),r.GetInt64(8)));return values;}
    /// <summary>
    /// Null values bind as DBNull, and RequestWithdrawForLocalOwner's IS NULL filter relies on
    /// that.
    /// </summary>
    private static SqliteCommand Sql(SqliteConnection d,SqliteTransaction t,string sql,params(string Name,object? Value)[] parameters){var c=d.CreateCommand();c.Transaction=t;c.CommandText=sql;foreach(var p in parameters)c.Parameters.AddWithValue(p.Name,p.Value??DBNull.Value);return c;}
    /// <summary>
    /// Returns the affected row count, which Complete uses to detect an already settled event.
    /// </summary>
    private static int Run(SqliteConnection d,SqliteTransaction t,string sql,params(string Name,object? Value)[] parameters){using var c=Sql(d,t,sql,parameters);return c.ExecuteNonQuery();}
    /// <summary>
    /// Casts the scalar to long, which suits count(*) and integer columns.
    /// </summary>
    private static long Number(SqliteConnection d,SqliteTransaction t,string sql,params(string Name,object? Value)[] parameters){using var c=Sql(d,t,sql,parameters);return(long)c.ExecuteScalar()!;}
    /// <summary>
    /// Maps the public id NodeId plus "-image", "-csv", "-count" or "-text" to its local service
    /// id. For example, "n1-text" checks whether text.organize.v1 is withdrawn. Any other id gives
    /// false.
    /// </summary>
    private bool OwnerWithdrawn(SqliteConnection d,SqliteTransaction t,string publicId)=>new[]{"fixture.table.csv.v1","fixture.table.count.v1","text.organize.v1","image.delivery.v1"}.Any(id=>publicId==root.Identity.NodeId+(id=="image.delivery.v1"?"-image":id=="fixture.table.csv.v1"?"-csv":id=="fixture.table.count.v1"?"-count":"-text")&&NodeWorkStore.ServiceWithdrawn(d,t,id));
    /// <summary>
    /// Used when a stored outbox payload deserializes to null.
    /// </summary>
    private static NodeFault Storage()=>new(503,"directory_storage_unavailable","原公开发件箱无法核对，保留未知事实。",false,"修正请求后再试。");
    /// <summary>
    /// Expires is Unix milliseconds.
    /// </summary>
    private sealed record Target(string Url,bool Enabled,long Expires,bool Withdraw,long Cursor);
    /// <summary>
    /// Seq is the last reserved sequence. State and At are the state and time of the last completed
    /// delivery.
    /// </summary>
    private sealed record Service(string Id,string Version,long Revision,long Seq,string Epoch,string Fingerprint,bool Withdrawn,string State,long At);
}
