/*
 * Keeps node state in SQLite, with every read and write going through access.Transaction. It holds
 * the node's pause and drain switches, a per-owner notification inbox, and the object capacity
 * policy. It also checks that a released result object matches a stored, passed provider check.
 * Notices move from an outbox row marked 'pending' to 'delivering' when DeliverLocalNotifications
 * copies them into notification_delivery, and to 'delivered' when the owner acknowledges them. The
 * schema Ensure methods must run before the queries that use their tables, and legacy object
 * import needs the capacity policy row to exist first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Data.Common;
using Microsoft.Data.Sqlite;
namespace CalbeNix.Node;
public sealed partial class NodeWorkStore
{
    /// <summary>
    /// Returns the object id of the buyer's stored result for this task, or null when there is no
    /// results table, no row, or a check that did not pass. A row that disagrees with the task
    /// terms, or whose object metadata does not match, is treated as corruption and throws a
    /// storage fault rather than returning null.
    /// </summary>
    static string? ExecutionResultRef(SqliteConnection database,SqliteTransaction transaction,WorkRow work)
    {
        // A store without the execution_results table simply has no result yet, so this is not an
        // error here.
        if(Number(database,transaction,"SELECT count(*) FROM sqlite_master WHERE type='table' AND name='execution_results'")==0)return null;
        using var command=Sql(database,transaction,"SELECT object_id,input_digest,result_digest,policy_id,policy_revision,provider_check_json FROM execution_results WHERE task_id=$task AND principal_id=$owner",("$task",work.TaskId),("$owner",work.Buyer));using var reader=command.ExecuteReader();if(!reader.Read())return null;
        // Input digest, policy id and policy revision must equal the work's current terms; a row
        // for the same task and buyer with other values throws instead of being ignored.
        var objectId=reader.GetString(0);var digest=reader.GetString(2);if(reader.GetString(1)!=work.Terms.InputDigest||reader.GetString(3)!=work.Terms.VerificationPolicy.PolicyId||reader.GetInt64(4)!=work.Terms.VerificationPolicy.Revision)throw StorageFault();
        // The JSON check must agree with the row's own columns before its Passed flag counts; a
        // consistent but failed check yields null.
        var check=ReadStoredProviderCheck(reader.GetString(5));if(check.ResultDigest!=digest||check.InputDigest!=work.Terms.InputDigest||check.PolicyId!=work.Terms.VerificationPolicy.PolicyId||check.PolicyRevision!=work.Terms.VerificationPolicy.Revision)throw StorageFault();if(!check.Passed)return null;
        // The reader is closed before the metadata lookup runs its own command. The object must
        // carry the result media type for these terms, and its SHA-256 must equal the stored
        // result digest.
        reader.Close();var metadata=Metadata(database,transaction,work.Buyer,objectId);if(metadata.MediaType!=InstalledServiceCatalog.ResultMedia(work.Terms)||metadata.Sha256!=digest)throw StorageFault();
        return objectId;
    }
    /// <summary>
    /// Only CSV and the outline JSON media type are gated, and every other media type returns at
    /// once. A gated object is released only if a passed check for the same object and owner
    /// exists; a missing row, missing table or failed check all raise Missing, while a digest
    /// mismatch raises a storage fault.
    /// </summary>
    static void AssertReleasedCsv(SqliteConnection database,SqliteTransaction transaction,ObjectMetadata metadata)
    {
        if(metadata.MediaType is not ("text/csv" or "application/vnd.pelnoro.outline+json"))return;
        // Unlike ExecutionResultRef, a missing results table here hides the object instead of
        // counting as "no result yet".
        if(Number(database,transaction,"SELECT count(*) FROM sqlite_master WHERE type='table' AND name='execution_results'")==0)throw Missing();
        using var command=Sql(database,transaction,"SELECT provider_check_json,result_digest FROM execution_results WHERE object_id=$id AND principal_id=$owner",("$id",metadata.ObjectId),("$owner",metadata.OwnerRef));using var reader=command.ExecuteReader();
        if(!reader.Read())throw Missing();var check=ReadStoredProviderCheck(reader.GetString(0));if(!check.Passed)throw Missing();
        if(check.ResultDigest!=metadata.Sha256||reader.GetString(1)!=metadata.Sha256)throw StorageFault();
    }
    static ProviderCheck ReadStoredProviderCheck(string json)
    {
        // Both malformed JSON and a literal JSON null become the same storage fault, so callers
        // never receive a null check.
        try{return JsonSerializer.Deserialize<ProviderCheck>(json,Wire)??throw StorageFault();}
        catch(JsonException){throw StorageFault();}
    }
    static NodeFault ExecutionConflict(string code)=>new(409,code,"此执行登记不再对应当前任务、租约或执行位；已拒绝迟到或重复提交。",false,"核对原任务和实际 worker 状态，不改任务号重发，也不复用未确认停止的执行位。");
    /// <summary>
    /// The CHECK on singleton keeps the table to one row. INSERT OR IGNORE seeds it as unpaused at
    /// revision 1 only on first run, so existing state survives restarts.
    /// </summary>
    void EnsureLifecycleSchema()=>access.Transaction(static(database,transaction)=>{
        Run(database,transaction,@"CREATE TABLE IF NOT EXISTS node_lifecycle(
    singleton INTEGER PRIMARY KEY CHECK(singleton=1),
    paused INTEGER NOT NULL CHECK(paused IN(0,1)),
    revision INTEGER NOT NULL CHECK(revision>=1),updated_at_ms INTEGER NOT NULL) STRICT;
INSERT OR IGNORE INTO node_lifecycle(singleton,paused,revision,updated_at_ms) VALUES(1,0,1,$now);",("$now",Clock().ToUnixTimeMilliseconds()));
        if(Number(database,transaction,"SELECT count(*) FROM pragma_table_info('node_lifecycle') WHERE name='draining'")==0)Run(database,transaction,"ALTER TABLE node_lifecycle ADD COLUMN draining INTEGER NOT NULL DEFAULT 0 CHECK(draining IN(0,1))");
        Run(database,transaction,"CREATE TABLE IF NOT EXISTS node_service_controls(service_id TEXT PRIMARY KEY,paused INTEGER NOT NULL CHECK(paused IN(0,1)),withdrawn INTEGER NOT NULL CHECK(withdrawn IN(0,1))) STRICT");
        return true;
    });
    /// <summary>
    /// Writes only when the requested state differs or a drain is active. A repeated call with the
    /// same state returns status without bumping the revision or logging an event. For example, if
    /// paused=1 and draining=1, SetPaused(true) sets draining=0, raises the revision by one and
    /// logs node_paused.
    /// </summary>
    public NodeLifecycleStatus SetPaused(bool paused,DateTimeOffset? now=null)=>access.Transaction(
    (database,transaction)=>{if(IsPaused(database,transaction)!=paused||IsDraining(database,transaction)){
        // Anything other than exactly one updated row means the singleton row is gone, which is
        // treated as corruption.
        var current=Clock(now);if(Run(database,transaction,@"UPDATE node_lifecycle SET paused=$paused,draining=0,revision=revision+1,updated_at_ms=$now
WHERE singleton=1",("$paused",paused?1:0),("$now",current.ToUnixTimeMilliseconds()))!=1)throw StorageFault();
        // The fault hook runs after the update and event have been written inside the same
        // transaction.
        Event(database,transaction,paused?"node_paused":"node_resumed",root.Identity.NodeId,current);faultInjection?.Invoke("lifecycle_control");}
        return LifecycleStatus(database,transaction);});
    public NodeLifecycleStatus GetLifecycleStatus()=>access.Transaction(LifecycleStatus);
    /// <summary>
    /// Unlike SetPaused, this always bumps the revision and logs node_draining on every call, and
    /// it sets both paused and draining.
    /// </summary>
    public NodeLifecycleStatus BeginDrainForLocalOwner()=>access.Transaction((database,transaction)=>{
        Run(database,transaction,"UPDATE node_lifecycle SET paused=1,draining=1,revision=revision+1,updated_at_ms=$now WHERE singleton=1",("$now",Clock().ToUnixTimeMilliseconds()));
        Event(database,transaction,"node_draining",root.Identity.NodeId,Clock());return LifecycleStatus(database,transaction);});
    static bool IsDraining(SqliteConnection database,SqliteTransaction transaction)=>Number(database,transaction,"SELECT draining FROM node_lifecycle WHERE singleton=1")==1;
    static bool IsPaused(SqliteConnection database,SqliteTransaction transaction)
    {
        using var command=Sql(database,transaction,"SELECT paused FROM node_lifecycle WHERE singleton=1");
        // ExecuteScalar gives null when the row is missing and a long for SQLite integers, so a
        // missing row or any value outside 0 and 1 throws.
        if(command.ExecuteScalar() is not long value||value is not (0 or 1))throw StorageFault();
        return value==1;
    }
    static void RequireAdmissionEnabled(SqliteConnection database,SqliteTransaction transaction)
    {
        // Draining also sets paused, so a draining node is refused here as well.
        if(IsPaused(database,transaction))throw new NodeFault(503,"node_paused","节点已暂停接单和领取新任务；原订单仍可查询或申请取消。",false,"等待持有者恢复节点；不要把原订单换一个请求键重新提交。");
    }
    /// <summary>
    /// The ready flag needs the node to be paused with no busy execution slots and no active tasks.
    /// Pending outbox rows and held reservations add blockers without clearing the flag. For
    /// example, paused with 0 slots, 0 tasks and 3 undelivered events gives ready=true and blockers
    /// preserve_node_data, check_public_availability_before_exit and
    /// preserve_pending_notifications.
    /// </summary>
    static NodeLifecycleStatus LifecycleStatus(SqliteConnection database,SqliteTransaction transaction)
    {
        var paused=IsPaused(database,transaction);
        var revision=Number(database,transaction,"SELECT revision FROM node_lifecycle WHERE singleton=1");
        var updatedMs=Number(database,transaction,"SELECT updated_at_ms FROM node_lifecycle WHERE singleton=1");
        long Count(string sql)=>Number(database,transaction,sql);
        // Open means any task not yet in one of the five terminal states.
        var open=Count("SELECT count(*) FROM tasks WHERE state NOT IN('succeeded','failed','canceled','expired','rejected')");
        var queued=Count("SELECT count(*) FROM tasks WHERE state='queued'");
        var activeSlots=Count("SELECT count(*) FROM execution_slots WHERE state!='idle'");
        var activeTasks=Count("SELECT count(*) FROM tasks WHERE state IN('starting','running','cancel_requested','reconciliation_required')");
        var outbox=Count("SELECT count(*) FROM outbox WHERE status!='delivered'");
        var reservations=Count("SELECT count(*) FROM grant_reservations WHERE state='held'");
        // These two blockers are listed whatever the counts are.
        var blockers=new System.Collections.Generic.List<string>{"preserve_node_data","check_public_availability_before_exit"};
        if(!paused)blockers.Add("pause_admission_and_dispatch");
        if(activeSlots!=0||activeTasks!=0)blockers.Add("verify_original_worker_stop");
        if(outbox!=0)blockers.Add("preserve_pending_notifications");
        if(reservations!=0)blockers.Add("preserve_unresolved_reservations");
        return new(paused,revision,Stamp(DateTimeOffset.FromUnixTimeMilliseconds(updatedMs)),open,queued,activeSlots,activeTasks,outbox,reservations,paused&&activeSlots==0&&activeTasks==0,blockers.ToArray(),IsDraining(database,transaction));
    }

    void EnsureNotificationSchema()=>access.Transaction(static(database,transaction)=>{
        // Holds one delivery row per outbox event. acknowledged_at_ms stays NULL until the owner
        // acknowledges it.
        Run(database,transaction,@"CREATE TABLE IF NOT EXISTS notification_delivery(
    event_id TEXT PRIMARY KEY REFERENCES outbox(event_id),
    principal_id TEXT NOT NULL REFERENCES principals(principal_id),
    task_id TEXT NOT NULL REFERENCES tasks(task_id),
    available_at_ms INTEGER NOT NULL,acknowledged_at_ms INTEGER) STRICT;");return true;});
    /// <summary>
    /// Each call moves at most 100 pending outbox events, oldest first, so a larger backlog needs
    /// repeated calls. The join to tasks means only events whose resource_id names a task are
    /// picked up, and the owner recorded is that task's principal.
    /// </summary>
    public void DeliverLocalNotifications()
    {
        EnsureNotificationSchema();
        access.Transaction(static(database,transaction)=>{
            // The ids are gathered into a list, and the select reader is disposed before any
            // insert or update runs.
            var pending=new List<(string Event,string Owner,string Task)>();
            using(var select=Sql(database,transaction,@"SELECT o.event_id,t.principal_id,t.task_id FROM outbox o JOIN tasks t ON t.task_id=o.resource_id
LEFT JOIN notification_delivery n ON n.event_id=o.event_id
WHERE o.status='pending' AND n.event_id IS NULL ORDER BY o.created_at_ms,o.event_id LIMIT 100"))using(var reader=select.ExecuteReader())
                while(reader.Read())pending.Add((reader.GetString(0),reader.GetString(1),reader.GetString(2)));
            foreach(var item in pending){
                // available_at_ms comes from DateTimeOffset.UtcNow, not from Clock().
                Run(database,transaction,"INSERT INTO notification_delivery VALUES($event,$owner,$task,$now,NULL)",("$event",item.Event),("$owner",item.Owner),("$task",item.Task),("$now",DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
                // The status guard moves only rows that are still 'pending' to 'delivering'.
                Run(database,transaction,"UPDATE outbox SET status='delivering' WHERE event_id=$event AND status='pending'",("$event",item.Event));
            }
            return true;});
    }
    public IReadOnlyList<NodeNotification> GetNotifications(string token)
    {
        EnsureNotificationSchema();return access.Transaction((database,transaction)=>{
            // The token is resolved to a principal inside the same transaction, and only that
            // principal's unacknowledged rows are read, oldest first.
            var owner=access.AuthenticateInTransaction(database,transaction,token,DateTimeOffset.UtcNow).PrincipalId;var result=new List<NodeNotification>();
            using var command=Sql(database,transaction,@"SELECT o.event_id,o.kind,n.task_id,o.created_at_ms FROM notification_delivery n
JOIN outbox o ON o.event_id=n.event_id
WHERE n.principal_id=$owner AND n.acknowledged_at_ms IS NULL
ORDER BY o.created_at_ms,o.event_id",("$owner",owner));using var reader=command.ExecuteReader();
            while(result.Count<100&&reader.Read()){
                // Hidden tasks are skipped while reading, and a page stops once it holds 100
                // visible notices.
                if(!NodeRelayBusinessContext.TaskVisible(database,transaction,reader.GetString(2)))continue;
                // The channel and status are fixed strings. The last field is true when the task's
                // mode reads "simulation".
                result.Add(new NodeNotification(reader.GetString(0),reader.GetString(1),reader.GetString(2),NodeContract.Timestamp(DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(3))),"private_poll_inbox","unacknowledged",TaskSimulationMode(database,transaction,reader.GetString(2))=="simulation"));
            }
            return result;});
    }
    public NodeNotification AcknowledgeNotification(string token,string eventId,NotificationAckRequest? request)
    {
        // Input is checked before any database work: the contract version must be "1.1" and the
        // event id exactly 32 lowercase hex characters, so an uppercase id is rejected with 422.
        if(request is null||request.ContractVersion!="1.1"||eventId.Length!=32||!eventId.All(c=>c is >= '0' and <= '9' or >= 'a' and <= 'f'))throw new NodeFault(422,"invalid_notification_receipt","接收确认需要原通知编号和协议版本。",false,"修正请求后再试。");
        EnsureNotificationSchema();return access.Transaction((database,transaction)=>{
            var now=DateTimeOffset.UtcNow;var owner=access.AuthenticateInTransaction(database,transaction,token,now).PrincipalId;
            using var load=Sql(database,transaction,@"SELECT o.kind,n.task_id,o.created_at_ms FROM notification_delivery n JOIN outbox o ON o.event_id=n.event_id
WHERE n.principal_id=$owner AND n.event_id=$event",("$owner",owner),("$event",eventId));using var reader=load.ExecuteReader();
            // Another owner's event and a hidden task both give the same Missing fault as an
            // unknown id.
            if(!reader.Read()||!NodeRelayBusinessContext.TaskVisible(database,transaction,reader.GetString(1)))throw Missing();
            var notification=new NodeNotification(eventId,reader.GetString(0),reader.GetString(1),NodeContract.Timestamp(DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(2))),"private_poll_inbox","acknowledged",TaskSimulationMode(database,transaction,reader.GetString(1))=="simulation");reader.Close();
            // coalesce keeps the first acknowledgement time, so acknowledging again succeeds and
            // returns the notice without changing the stored time.
            Run(database,transaction,"UPDATE notification_delivery SET acknowledged_at_ms=coalesce(acknowledged_at_ms,$now) WHERE event_id=$event AND principal_id=$owner",("$now",now.ToUnixTimeMilliseconds()),("$event",eventId),("$owner",owner));
            // Only a 'delivering' outbox row becomes 'delivered'; a repeat acknowledgement leaves
            // it as it is.
            Run(database,transaction,"UPDATE outbox SET status='delivered' WHERE event_id=$event AND status='delivering'",("$event",eventId));
            return notification;});
    }
    NodeObjectCapacityLimits EnsureObjectCapacitySchema(NodeObjectCapacityLimits? requested)
    {
        // A requested policy is validated before the database is touched.
        if(requested is not null)ValidateObjectCapacityLimits(requested);
        return access.Transaction((database,transaction)=>{Run(database,transaction,@"CREATE TABLE IF NOT EXISTS object_capacity_policy(singleton INTEGER PRIMARY KEY CHECK(singleton=1),
    limits_json TEXT NOT NULL CHECK(json_valid(limits_json)),legacy_imported INTEGER NOT NULL CHECK(legacy_imported IN(0,1))) STRICT;
CREATE TABLE IF NOT EXISTS object_capacity_reservations(object_id TEXT PRIMARY KEY,
    principal_id TEXT REFERENCES principals(principal_id),storage_key TEXT NOT NULL UNIQUE,
    size_bytes INTEGER NOT NULL CHECK(size_bytes>=0),kind TEXT NOT NULL CHECK(kind IN('input','output','legacy')),
    request_key TEXT,body_digest TEXT,content_digest TEXT,
    state TEXT NOT NULL CHECK(state IN('writing','recoverable','unresolved','released')),
    attempt_id TEXT,created_at_ms INTEGER NOT NULL,UNIQUE(principal_id,kind,request_key)) STRICT;
CREATE UNIQUE INDEX IF NOT EXISTS output_capacity_attempt ON object_capacity_reservations(attempt_id) WHERE kind='output';");
            // The policy is written only once. A null request seeds the ControlledLocal defaults
            // on a fresh store and accepts whatever policy is already stored.
            Run(database,transaction,"INSERT OR IGNORE INTO object_capacity_policy VALUES(1,$limits,0)",("$limits",JsonSerializer.Serialize(requested??NodeObjectCapacityLimits.ControlledLocal,Wire)));
            using var read=Sql(database,transaction,"SELECT limits_json FROM object_capacity_policy WHERE singleton=1");
            var stored=((string?)read.ExecuteScalar());
            NodeObjectCapacityLimits value;
            value=JsonSerializer.Deserialize<NodeObjectCapacityLimits>(stored!,Wire)??throw StorageFault();
            // The stored policy is validated again, and a non-null request that differs from it is
            // refused rather than replacing it.
            ValidateObjectCapacityLimits(value);if(requested is not null&&value!=requested)throw Invalid("object_capacity_policy_mismatch","已有私有容量配置不允许被构造器静默替换。");
            return value;});
    }
    void ImportUnreferencedLegacyObjects()
    {
        // After a completed import, the flag set at the end makes later calls return immediately.
        if(access.Transaction((db,tx)=>Number(db,tx,"SELECT legacy_imported FROM object_capacity_policy WHERE singleton=1"))==1)return;
        // Taking one file past the bound detects an oversized directory without listing it all.
        // With 10001 files the method throws, the flag stays 0 and no file is touched.
        var paths=Directory.EnumerateFiles(root.PathOf("objects"),"*",SearchOption.TopDirectoryOnly).Take(10001).ToArray();
        if(paths.Length>10000)throw new NodeFault(503,"object_inventory_review_required","已有对象超过有界核对范围；保留数据，不能跳过容量计算。",false,"修正请求后再试。");
        foreach(var path in paths){
            long size;
            var relative="objects/"+Path.GetFileName(path);
            // A file removed between listing and sizing is skipped.
            try{size=new FileInfo(root.PathOf(relative)).Length;}catch(FileNotFoundException){continue;}
            access.Transaction((database,transaction)=>{
                // Only files with no objects row get an 'unresolved' legacy reservation. If the
                // scan is interrupted and rerun, the UNIQUE storage_key makes INSERT OR IGNORE
                // skip files already recorded, even though each insert uses a fresh random id.
                if(Number(database,transaction,"SELECT count(*) FROM objects WHERE storage_key=$path",("$path",relative))==0)Run(database,transaction,"INSERT OR IGNORE INTO object_capacity_reservations VALUES($id,NULL,$path,$size,'legacy',NULL,NULL,NULL,'unresolved',NULL,$now)",("$id","legacy-orphan-"+Guid.NewGuid().ToString("N")),("$path",relative),("$size",size),("$now",Clock().ToUnixTimeMilliseconds()));
                return true;});
        }
        // The flag is set only after every file has been processed, each in its own transaction,
        // so a partial run is repeated in full.
        access.Transaction((database,transaction)=>{Run(database,transaction,"UPDATE object_capacity_policy SET legacy_imported=1 WHERE singleton=1");return true;});
    }
}
