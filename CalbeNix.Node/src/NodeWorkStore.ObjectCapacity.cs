/*
 * Tracks how many stored objects and bytes each caller and the whole node hold, by adding
 * committed rows in objects to reservation rows in object_capacity_reservations that are not
 * released. New writes are allowed or refused on those totals. A write first reserves capacity
 * inside the caller's transaction, and CommitObjectCapacity drops the reservation once the
 * matching objects row exists. Interrupted input uploads are marked recoverable; they are later
 * taken over through PendingInput, or released by the owner recovery pass when their stored body
 * is gone. The same partial class also serves owner views of tasks, income and service pauses,
 * checks relay order scope, and sets up the local simulation payment tables and expiry window.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Http.HttpResults;
namespace CalbeNix.Node;
public sealed partial class NodeWorkStore{
 /// <summary>
 /// Runs inside the caller's transaction, so the totals it reads and the row it writes commit
 /// together. A limit breach throws 413 before any reservation row changes.
 /// </summary>
 void ReserveObjectCapacity(SqliteConnection database,SqliteTransaction transaction,string principal,string id,string relative,long bytes,string digest,string kind,string key,string bodyDigest,string attempt,DateTimeOffset clock){
  // Reservation rows count only while their state is not 'released'. With own false, neither table
  // is filtered by principal, which gives node-wide totals. Table and column text is spliced into
  // the SQL, so only the fixed literals below are passed in.
  long Used(string table,string value,bool own)=>Number(database,transaction,"SELECT "+value+" FROM "+table+(table=="object_capacity_reservations"?" WHERE state!='released'"+(own?" AND principal_id=$owner":""):own?" WHERE principal_id=$owner":""),("$owner",principal));
  // checked raises OverflowException instead of letting a wrapped negative total pass the limit
  // test.
  var principalObjects=checked(Used("objects","count(*)",true)+Used("object_capacity_reservations","count(*)",true));
  var principalBytes=checked(Used("objects","coalesce(sum(size_bytes),0)",true)+Used("object_capacity_reservations","coalesce(sum(size_bytes),0)",true));
  var nodeObjects=checked(Used("objects","count(*)",false)+Used("object_capacity_reservations","count(*)",false));
  var nodeBytes=checked(Used("objects","coalesce(sum(size_bytes),0)",false)+Used("object_capacity_reservations","coalesce(sum(size_bytes),0)",false));
  // Object counts use >= because the new reservation adds one more. Byte tests compare against the
  // remaining room, so no addition can overflow. Example: MaxPrincipalBytes 100 with 70 used
  // leaves 30; 30 bytes passes and 31 throws.
  if(principalObjects>=objectLimits.MaxPrincipalObjects||nodeObjects>=objectLimits.MaxNodeObjects||bytes>objectLimits.MaxPrincipalBytes-principalBytes||bytes>objectLimits.MaxNodeBytes-nodeBytes)
   throw new NodeFault(413,"object_capacity_exceeded","调用者或节点累计对象容量已满；没有创建新的文件。",false,"由机主核对本节点容量，保留已有和未决对象。");
  // An input retry with the same id, owner and body digest reuses its released row, refilling its
  // size and time and setting it back to 'writing'. A null body digest binds as NULL, which never
  // compares equal in SQL, so that case always falls through to the insert.
  if(kind=="input"&&Run(database,transaction,"UPDATE object_capacity_reservations SET size_bytes=$size,state='writing',created_at_ms=$now WHERE object_id=$id AND principal_id=$owner AND kind='input' AND state='released' AND body_digest=$body",("$size",bytes),("$now",clock.ToUnixTimeMilliseconds()),("$id",id),("$owner",principal),("$body",bodyDigest??(object)DBNull.Value))==1)return;
  // VALUES is positional, so the argument order must follow the table's column order.
  Run(database,transaction,"INSERT INTO object_capacity_reservations VALUES($id,$owner,$path,$size,$kind,$key,$body,$digest,'writing',$attempt,$now)",("$id",id),("$owner",principal),("$path",relative),("$size",bytes),("$kind",kind),("$key",key??(object)DBNull.Value),("$body",bodyDigest??(object)DBNull.Value),("$digest",digest),("$attempt",attempt??(object)DBNull.Value),("$now",clock.ToUnixTimeMilliseconds()));}
 /// <summary>
 /// Finds an earlier input upload by request key for an idempotent retry. It returns null when no
 /// key is given or no row matches.
 /// </summary>
 ObjectReservation PendingInput(SqliteConnection database,SqliteTransaction transaction,string principal,string key,string bodyDigest){
  if(key==null)return null;using var c=Sql(database,transaction,"SELECT object_id,storage_key,size_bytes,content_digest,state,body_digest FROM object_capacity_reservations WHERE principal_id=$owner AND kind='input' AND request_key=$key",("$owner",principal),("$key",key));using var r=c.ExecuteReader();if(!r.Read())return null;
  // The same key with a different body digest is refused with 409 rather than treated as a retry.
  // The reader is closed before the UPDATE below runs on the same connection.
  if(r.GetString(5)!=bodyDigest)throw new NodeFault(409,"idempotency_mismatch","原上传请求不能更换内容。",false,"修正请求后再试。");var reservation=new ObjectReservation(r.GetString(0),principal,r.GetString(1),r.GetInt64(2),r.GetString(3),r.GetString(4));r.Close();
  // A released row is returned unchanged and a 'recoverable' row is taken over below. Any other
  // state, such as 'writing', means the first upload still holds capacity, and the resulting 503
  // is marked retryable.
  if(reservation.State=="released")return reservation;if(reservation.State!="recoverable")throw new NodeFault(503,"input_upload_in_progress","原上传仍占有容量；不创建第二个文件。",true,"保留原请求键，查询原完成状态；重启时核对原预留。");
  Run(database,transaction,"UPDATE object_capacity_reservations SET state='writing' WHERE object_id=$id AND state='recoverable'",("$id",reservation.Id));return reservation;}
 /// <summary>
 /// Deletes the reservation only when an objects row with the same id and owner exists, so the
 /// object insert must come first in the same transaction. Anything other than one deleted row
 /// raises a storage fault.
 /// </summary>
 void CommitObjectCapacity(SqliteConnection database,SqliteTransaction transaction,string id,string principal){if(Run(database,transaction,"DELETE FROM object_capacity_reservations WHERE object_id=$id AND principal_id=$owner AND EXISTS(SELECT 1 FROM objects WHERE object_id=$id AND principal_id=$owner)",("$id",id),("$owner",principal))!=1)throw StorageFault();}
 /// <summary>
 /// Uses its own transaction, so it can run after the upload's transaction has failed. It marks the
 /// row recoverable only while no object exists, and swallows NodeFault so a failure here does not
 /// replace the original error.
 /// </summary>
 void PreserveInputReservation(string id){try{access.Transaction<bool>((d,t)=>{Run(d,t,"UPDATE object_capacity_reservations SET state='recoverable' WHERE object_id=$id AND kind='input' AND NOT EXISTS(SELECT 1 FROM objects WHERE object_id=$id)",("$id",id));return true;});}catch(NodeFault){}}
 /// <summary>
 /// The output reservation count, unlike the others, includes released rows.
 /// </summary>
 public NodeObjectCapacitySummary InspectObjectCapacity()=>access.Transaction((d,t)=>new NodeObjectCapacitySummary(objectLimits,Number(d,t,"SELECT count(*) FROM objects"),Number(d,t,"SELECT coalesce(sum(size_bytes),0) FROM objects"),Number(d,t,"SELECT count(*) FROM object_capacity_reservations WHERE state!='released'"),Number(d,t,"SELECT coalesce(sum(size_bytes),0) FROM object_capacity_reservations WHERE state!='released'"),Number(d,t,"SELECT count(*) FROM object_capacity_reservations WHERE kind='input' AND state!='released'"),Number(d,t,"SELECT count(*) FROM object_capacity_reservations WHERE kind='output'")));
 public NodeObjectCapacityRecovery ReconcileObjectCapacityForLocalOwner(){using(NodeApi.TakeControllerLock(root))return RecoverStorageForOwnedController();}
 /// <summary>
 /// Open input ids are buffered first so the reader is closed before any update. For each id with
 /// no objects row, a FileNotFoundException from GetAttributes releases the reservation with size 0
 /// and counts it; a present body marks it recoverable instead. Rows whose object exists are left
 /// as they are.
 /// </summary>
 internal NodeObjectCapacityRecovery RecoverStorageForOwnedController()=>access.Transaction((d,t)=>{var inputs=new List<(string Id,string Key)>();using(var c=Sql(d,t,"SELECT object_id,storage_key FROM object_capacity_reservations WHERE kind='input' AND state!='released'"))using(var r=c.ExecuteReader())while(r.Read())inputs.Add((r.GetString(0),r.GetString(1)));long released=0;foreach(var(id,key)in inputs){if(Number(d,t,"SELECT count(*) FROM objects WHERE object_id=$id",("$id",id))==0){try{File.GetAttributes(root.PathOf(key));}catch(FileNotFoundException){Run(d,t,"UPDATE object_capacity_reservations SET state='released',size_bytes=0 WHERE object_id=$id AND kind='input'",("$id",id));released++;continue;}Run(d,t,"UPDATE object_capacity_reservations SET state='recoverable' WHERE object_id=$id AND kind='input'",("$id",id));}}return new NodeObjectCapacityRecovery(released,Number(d,t,"SELECT count(*) FROM object_capacity_reservations WHERE kind='input' AND state='recoverable'"),Number(d,t,"SELECT count(*) FROM object_capacity_reservations WHERE kind='output'"));});
 /// <summary>
 /// Refuses with 409 while any objects, quotes or idempotency row names the id, or while the
 /// reservation keeps a request key. The storage key must be exactly objects/&lt;id&gt;.json, or
 /// the call throws Missing. ReadOnly is cleared before the delete, an already absent body is
 /// ignored, and the reservation row is removed last.
 /// </summary>
 public void RemoveUnreferencedInputForLocalOwner(string objectId){using(NodeApi.TakeControllerLock(root))access.Transaction<bool>((d,t)=>{if(!ObjectId(objectId)||Number(d,t,"SELECT count(*) FROM objects WHERE object_id=$id",("$id",objectId))!=0||Number(d,t,"SELECT count(*) FROM quotes WHERE input_ref=$id",("$id",objectId))!=0||Number(d,t,"SELECT count(*) FROM idempotency WHERE resource_id=$id",("$id",objectId))!=0)throw new NodeFault(409,"object_still_referenced","不能回收有效、未决或有历史引用的对象。",false,"修正请求后再试。");if(Number(d,t,"SELECT count(*) FROM object_capacity_reservations WHERE object_id=$id AND request_key IS NOT NULL",("$id",objectId))!=0)throw new NodeFault(409,"object_still_referenced","原上传请求键仍需要防重复或恢复，不能回收。",false,"修正请求后再试。");using var c=Sql(d,t,"SELECT storage_key FROM object_capacity_reservations WHERE object_id=$id AND kind='input'",("$id",objectId));if(c.ExecuteScalar() is not string key||key!="objects/"+objectId+".json")throw Missing();var file=root.PathOf(key);try{File.SetAttributes(file,File.GetAttributes(file)&~FileAttributes.ReadOnly);File.Delete(file);}catch(FileNotFoundException){}Run(d,t,"DELETE FROM object_capacity_reservations WHERE object_id=$id AND kind='input'",("$id",objectId));return true;});}
 /// <summary>
 /// Buffers the 100 newest tasks, with the service id taken from the quote's JSON terms. Only after
 /// the reader closes does it look up each task's work and result reference to choose the delivery
 /// labels and the simulation or free mode.
 /// </summary>
 public IReadOnlyList<OwnerTaskRow> ReadOwnerTasks()=>access.Transaction<IReadOnlyList<OwnerTaskRow>>((d,t)=>{var rows=new List<OwnerTaskRow>();using var c=Sql(d,t,"SELECT t.task_id,t.order_id,json_extract(q.terms_bytes,'$.service_id'),t.state,t.updated_at_ms,o.principal_id FROM tasks t JOIN orders o ON o.order_id=t.order_id JOIN quotes q ON q.quote_id=o.quote_id ORDER BY t.created_at_ms DESC LIMIT 100");var basic=new List<(string task,string order,string service,string state,long time,string principal)>();using(var r=c.ExecuteReader())while(r.Read())basic.Add((r.GetString(0),r.GetString(1),r.GetString(2),r.GetString(3),r.GetInt64(4),r.GetString(5)));foreach(var x in basic){var w=Work(d,t,x.principal,x.task,false);var result=ExecutionResultRef(d,t,w)!=null;rows.Add(new(x.task,x.order,x.service,x.state,result?"已通过约定检查；买方验收另行确认":"尚未产出合格结果",result?"可由原客户私有领取":"未交付",IsSimulationTerms(w.Terms)?"simulation":"free",Stamp(DateTimeOffset.FromUnixTimeMilliseconds(x.time))));}return rows;});
 /// <summary>
 /// Deserializes every quote's terms to count simulation orders; terms that deserialize to null
 /// raise a storage fault. Succeeded tasks are counted from local midnight, because DateTime.Today
 /// is local. Payment fields stay disabled and amounts stay unknown.
 /// </summary>
 public OwnerIncomeProjection ReadOwnerIncome()=>access.Transaction((d,t)=>{long sim=0;using(var c=Sql(d,t,"SELECT q.terms_bytes FROM orders o JOIN quotes q ON q.quote_id=o.quote_id"))using(var r=c.ExecuteReader())while(r.Read())if(IsSimulationTerms(JsonSerializer.Deserialize<QuoteTerms>((ReadOnlySpan<byte>)r.GetFieldValue<byte[]>(0),Wire)?? throw StorageFault()))sim++;return new OwnerIncomeProjection(false,null,"USD",null,"unknown",Number(d,t,"SELECT count(*) FROM tasks WHERE state='succeeded' AND updated_at_ms>=$day",("$day",new DateTimeOffset(DateTime.Today).ToUnixTimeMilliseconds())),sim,"收款未启用；报价、完成和领取不等于收入。模型成本未知；模拟交易不计真实收入。");});
 public IReadOnlyList<OwnerServiceIntent> ReadServiceIntents()=>access.Transaction<IReadOnlyList<OwnerServiceIntent>>((d,t)=>{var rows=new List<OwnerServiceIntent>();using var c=Sql(d,t,"SELECT service_id,paused,withdrawn FROM node_service_controls ORDER BY service_id");using var r=c.ExecuteReader();while(r.Read())rows.Add(new(r.GetString(0),r.GetInt64(1)!=0,r.GetInt64(2)!=0));return rows;});
 /// <summary>
 /// The service must be in the installed catalog at version "1". Withdrawal is sticky: the stored
 /// flag is current OR withdraw, and a plain resume of a withdrawn service gets 409, while pausing
 /// it is allowed.
 /// </summary>
 public OwnerServiceIntent SetServiceIntent(string service,bool paused,bool withdraw=false)=>access.Transaction((d,t)=>{if(InstalledServiceCatalog.Find(service,"1")==null)throw Invalid("unsupported_installed_service","此能力未适配。");var current=ServiceWithdrawn(d,t,service);if(current&&!withdraw&&!paused)throw new NodeFault(409,"service_withdrawn","原名片已明确撤下，不能用恢复接单自动复活。",false,"修正请求后再试。");Run(d,t,"INSERT INTO node_service_controls VALUES($id,$paused,$withdrawn) ON CONFLICT(service_id) DO UPDATE SET paused=$paused,withdrawn=$withdrawn",("$id",service),("$paused",paused?1:0),("$withdrawn",current||withdraw?1:0));Event(d,t,withdraw?"service_withdrawn":paused?"service_paused":"service_resumed",service,Clock());return new OwnerServiceIntent(service,paused,current||withdraw);});
 /// <summary>
 /// A withdrawn service also counts as paused, so RequireServiceAdmission blocks new work in both
 /// cases.
 /// </summary>
 internal static bool ServicePaused(SqliteConnection db,SqliteTransaction tx,string service)=>Number(db,tx,"SELECT count(*) FROM node_service_controls WHERE service_id=$id AND (paused=1 OR withdrawn=1)",("$id",service))!=0;
 internal static bool ServiceWithdrawn(SqliteConnection db,SqliteTransaction tx,string service)=>Number(db,tx,"SELECT count(*) FROM node_service_controls WHERE service_id=$id AND withdrawn=1",("$id",service))!=0;
 static void RequireServiceAdmission(SqliteConnection db,SqliteTransaction tx,string service){if(ServicePaused(db,tx,service))throw new NodeFault(503,"service_paused","此服务已暂停或撤下；不影响其他服务及原订单读取。",false,"核对原服务，不更换原请求键重复发单。");}
 /// <summary>
 /// Checks run in this order: the stored relay scope and its review digest, token authentication,
 /// the standing grant against the scope fields, and the terms' service, version and action.
 /// Finally, the grant row for this grant id, principal and input ref must carry the scope's
 /// permission id. When no row exists the lookup yields null, which is denied.
 /// </summary>
 internal void AssertRelayOrderScope(SqliteConnection db,SqliteTransaction tx,string token,QuoteTerms terms,string grantId,ClientScopeReview scope,DateTimeOffset now){
  if(!NodeExecutionProfile.StoredRelayServiceScopeMatches(root,scope)||ScopeReviewDigest(scope)!=scope.ReviewDigest)throw NodeRelayScope.Denied();
  var p=access.AuthenticateInTransaction(db,tx,token,now);var grant=access.CurrentStanding(db,tx,scope.PermissionId,p.PrincipalId,now,true);NodeRelayScope.AssertPermissionFields(scope,grant,p.PrincipalId,p.CredentialEpoch,now);
  if(terms.ServiceId!=scope.ServiceId||terms.ServiceVersion!=scope.ServiceVersion||terms.Action!=scope.Action)throw NodeRelayScope.Denied();
  using var c=Sql(db,tx,"SELECT permission_id FROM standing_grants WHERE grant_id=$grant AND principal_id=$principal AND input_ref=$input",("$grant",grantId),("$principal",p.PrincipalId),("$input",terms.InputRef));if(c.ExecuteScalar() as string!=scope.PermissionId)throw NodeRelayScope.Denied();}
 public bool SimulationPaymentsEnabled=>simulationMode;DateTimeOffset SimulationNow=>simulationTime.GetUtcNow();
 /// <summary>
 /// A false flag returns at once, leaving the fields and tables untouched. IF NOT EXISTS lets
 /// repeated startups pass. The schema keeps captures between 0 and 200 minor units and refunds at
 /// or below capture, and its partial unique index allows one authorize, capture or void per order.
 /// </summary>
 void InitializeSimulationMode(bool enabled,TimeProvider?clock=null,FakePaymentScenario scenario=FakePaymentScenario.Authorized){if(!enabled)return;simulationMode=true;simulationTime=clock??TimeProvider.System;simulationScenario=scenario;
  access.Transaction<bool>((d,t)=>{Run(d,t,"CREATE TABLE IF NOT EXISTS simulation_mode(singleton INTEGER PRIMARY KEY CHECK(singleton=1),expires_at_ms INTEGER NOT NULL) STRICT;\r\n"+"CREATE TABLE IF NOT EXISTS simulation_payments(\r\n order_id TEXT PRIMARY KEY REFERENCES orders(order_id),object_id TEXT NOT NULL UNIQUE,\r\n state TEXT NOT NULL,captured_minor INTEGER NOT NULL CHECK(captured_minor BETWEEN 0 AND 200),\r\n refunded_minor INTEGER NOT NULL CHECK(refunded_minor>=0 AND refunded_minor<=captured_minor),\r\n provider_revision INTEGER NOT NULL CHECK(provider_revision>=0),authorization_expires_ms INTEGER,\r\n verification_status TEXT NOT NULL CHECK(verification_status IN('pending','approved','rejected')),\r\n result_digest TEXT,policy_revision INTEGER NOT NULL,terms_digest TEXT NOT NULL CHECK(length(terms_digest)=64),\r\n buyer_check_json TEXT,checked_at_ms INTEGER) STRICT;\r\n"+"CREATE TABLE IF NOT EXISTS simulation_payment_operations(\r\n operation_id TEXT PRIMARY KEY,order_id TEXT NOT NULL REFERENCES orders(order_id),principal_id TEXT NOT NULL REFERENCES principals(principal_id),\r\n purpose TEXT NOT NULL,request_key TEXT NOT NULL,body_digest TEXT NOT NULL CHECK(length(body_digest)=64),amount_minor INTEGER NOT NULL,\r\n account TEXT NOT NULL,mode TEXT NOT NULL CHECK(mode='simulation'),channel TEXT NOT NULL,currency TEXT NOT NULL CHECK(currency='USD'),\r\n object_id TEXT NOT NULL,state TEXT NOT NULL CHECK(state IN('prepared','unknown','complete')),created_at_ms INTEGER NOT NULL,\r\n UNIQUE(principal_id,request_key)) STRICT;\r\n"+"CREATE UNIQUE INDEX IF NOT EXISTS simulation_single_financial_intent ON simulation_payment_operations(order_id,purpose) WHERE purpose IN('authorize','capture','void');\r\n"+"CREATE TABLE IF NOT EXISTS simulation_received_events(\r\n event_id TEXT PRIMARY KEY,object_id TEXT NOT NULL,digest TEXT NOT NULL,processed INTEGER NOT NULL CHECK(processed IN(0,1))) STRICT;");return true;});simulationProvider=new FakePaymentAdapter(root,true,simulationTime,scenario);}
 /// <summary>
 /// The TTL must be above zero and at most one hour; a bad TTL raises the same simulation_disabled
 /// fault. Example: a 30-minute TTL at SimulationNow 1,000,000 ms stores 2,800,000. A later call
 /// replaces the expiry.
 /// </summary>
 public SimulationModeStatus EnableSimulationPaymentsForLocalTest(TimeSpan ttl){if(!simulationMode||ttl<=TimeSpan.Zero||ttl>TimeSpan.FromHours(1))throw SimulationFault("simulation_disabled");access.Transaction<bool>((d,t)=>{Run(d,t,"INSERT INTO simulation_mode VALUES(1,$expires) ON CONFLICT(singleton) DO UPDATE SET expires_at_ms=$expires",("$expires",(SimulationNow+ttl).ToUnixTimeMilliseconds()));return true;});return InspectSimulationPayments();}
 /// <summary>
 /// Deleting the singleton row ends the window. Without simulation mode nothing is touched, and the
 /// status is returned either way.
 /// </summary>
 public SimulationModeStatus DisableSimulationPaymentsForLocalOwner(){if(simulationMode)access.Transaction<bool>((d,t)=>{Run(d,t,"DELETE FROM simulation_mode");return true;});return InspectSimulationPayments();}
}
