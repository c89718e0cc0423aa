/*
 * Keeps a buyer's test spending limits in their own SQLite file, apart from a provider node's
 * node.db, and tracks each reservation against a limit. The constructor creates or checks the
 * three-table schema, and CreateBudget adds a limit. Reserve raises reserved_minor and writes a
 * held reservation plus a prepared outbox event in one transaction. MarkUnknown, BindOrder and
 * RejectUnsentForTest then move a reservation row and its outbox row together, bumping the
 * budget's revision. Most work goes through Transaction, which opens the file with Open; the
 * storage, backup and verification helpers open connections themselves.
 */
using Microsoft.Data.Sqlite;
namespace CalbeNix.Node;
/// <summary>买方指定的独立、私有测试额度；绝不表示真实支付。</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class BuyerBudgetStore
{
    /// <summary>
    /// Same upper bound as the schema's BETWEEN 0 AND 9000000000000 checks, so Amount rejects with
    /// a 422 before SQLite would reject with a constraint error.
    /// </summary>
    private const long MaxAmount = 9_000_000_000_000;
    /// <summary>
    /// faultInjection, when supplied, is called with "budget", "reservation" and "outbox" between
    /// Reserve's writes, so a throw there lands mid-transaction after some rows are already
    /// written.
    /// </summary>
    private readonly PrivateNodeRoot root;private readonly Action<string>? faultInjection;
    /// <summary>打开或初始化另一个买方预算库，绝不与卖方 node.db 共用。</summary>
    public BuyerBudgetStore(PrivateNodeRoot root,Action<string>? faultInjection=null)
    {this.root=root??throw new ArgumentNullException(nameof(root));this.faultInjection=faultInjection;
        // Runs with initialize:true, so Open switches the file to WAL instead of requiring WAL and
        // user_version 1 beforehand.
        Transaction((database,transaction)=>{
            // user_version 0 marks a file with no schema yet; 1 is the only version this class
            // accepts.
            var version=Scalar(database,transaction,"PRAGMA user_version");
            if(version==0){
                // A version-0 file that already has user tables is refused with 503 instead of
                // getting budget tables added beside unrelated data.
                if(Scalar(database,transaction,"SELECT count(*) FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'")!=0)
                    throw new NodeFault(503,"unknown_budget_database","不能把未知数据库当作新买方预算库。",false,"保留原库，在另一个私有测试目录初始化。");
                // UNIQUE(budget_id,currency) exists so budget_reservations can carry a composite
                // foreign key that pins each reservation's currency to its budget's currency. The
                // table-level CHECK keeps reserved plus spent within the limit even if a caller
                // skips the guarded UPDATE.
                Execute(database,transaction,"""
CREATE TABLE budgets(
    budget_id TEXT PRIMARY KEY,
    buyer_id TEXT NOT NULL,
    currency TEXT NOT NULL CHECK(currency IN('CNY','USD')),
    limit_minor INTEGER NOT NULL CHECK(limit_minor BETWEEN 0 AND 9000000000000),
    reserved_minor INTEGER NOT NULL DEFAULT 0 CHECK(reserved_minor>=0),
    spent_minor INTEGER NOT NULL DEFAULT 0 CHECK(spent_minor>=0),
    expires_at_ms INTEGER NOT NULL,
    revision INTEGER NOT NULL DEFAULT 1 CHECK(revision>=1),
    UNIQUE(budget_id,currency),
    CHECK(reserved_minor+spent_minor<=limit_minor)) STRICT;
CREATE TABLE budget_reservations(
    reservation_id TEXT PRIMARY KEY,
    budget_id TEXT NOT NULL REFERENCES budgets(budget_id),
    request_key TEXT NOT NULL,
    provider_node_id TEXT NOT NULL,
    order_ref TEXT,
    amount_minor INTEGER NOT NULL CHECK(amount_minor BETWEEN 0 AND 9000000000000),
    state TEXT NOT NULL CHECK(state IN('held','committed','released','unknown')),
    actual_minor INTEGER CHECK(actual_minor>=0 AND actual_minor<=amount_minor),
    created_at_ms INTEGER NOT NULL,
    currency TEXT NOT NULL CHECK(currency IN('CNY','USD')),
    request_digest TEXT NOT NULL CHECK(length(request_digest)=64 AND request_digest NOT GLOB '*[^0-9a-f]*'),
    UNIQUE(budget_id,request_key),
    FOREIGN KEY(budget_id,currency) REFERENCES budgets(budget_id,currency)) STRICT;
CREATE TABLE budget_outbox(
    event_id TEXT PRIMARY KEY,
    reservation_id TEXT NOT NULL UNIQUE REFERENCES budget_reservations(reservation_id),
    kind TEXT NOT NULL CHECK(kind='accept_quote'),
    state TEXT NOT NULL CHECK(state IN('prepared','unknown','bound','rejected')),
    created_at_ms INTEGER NOT NULL,
    payload_json TEXT NOT NULL CHECK(json_valid(payload_json))) STRICT;
PRAGMA user_version=1;
""");
            }else if(version!=1)throw Unavailable();
            // Runs on both paths, so a version-1 file missing any of the three tables fails with
            // Unavailable.
            VerifyTables(database,transaction);return true;},initialize:true);
    }
    /// <summary>创建非支付测试预算；金额为无浮点整数，账户不会扣款。</summary>
    public void CreateBudget(string budgetId,string buyerId,string currency,long limitMinor,DateTimeOffset expiresAt,DateTimeOffset?now=null)
    {Identifier(budgetId);Identifier(buyerId);Amount(limitMinor);Currency(currency);var clockNow=now??DateTimeOffset.UtcNow;
        // Compared in whole milliseconds, so an expiry equal to now is refused; the budget must
        // outlive the moment it is created.
        if(expiresAt.ToUnixTimeMilliseconds()<=clockNow.ToUnixTimeMilliseconds())throw Invalid("invalid_budget_expiry","新测试预算必须有未来的到期时间。");
        Transaction((database,transaction)=>{
            // Explicit check gives a 409 budget_exists instead of a primary-key constraint failure
            // and never overwrites an existing row.
            if(Scalar(database,transaction,"SELECT count(*) FROM budgets WHERE budget_id=$id",("$id",budgetId))!=0)throw new NodeFault(409,"budget_exists","测试预算已存在，不能覆盖已有额度或历史记录。",false,"修正请求后再试。");
            Execute(database,transaction,"""
INSERT INTO budgets(budget_id,buyer_id,currency,limit_minor,expires_at_ms)
VALUES($id,$buyer,$currency,$limit,$expiry)
""",("$id",budgetId),("$buyer",buyerId),("$currency",currency),("$limit",limitMinor),("$expiry",expiresAt.ToUnixTimeMilliseconds()));return true;},false);
    }
    /// <summary>持久化预留与待发生命周期记录；预留键和正文摘要幂等。竞争性预留失败均不能变更。</summary>
    public BudgetReservation Reserve(string budgetId,string requestKey,string providerNodeId,long capMinor,string requestDigest,DateTimeOffset?now=null)
    {Identifier(budgetId);Identifier(providerNodeId);RequestKey(requestKey);Amount(capMinor);
        // Accepts exactly 64 characters of 0-9 and a-f; uppercase hex or a null digest fails here,
        // matching the schema's GLOB check.
        if(requestDigest is null||requestDigest.Length!=64||requestDigest.Any(static c=>!((c is >= '0' and <= '9')||(c is >= 'a' and <= 'f'))))
            throw Invalid("invalid_request_digest","请求摘要必须是原请求正文的 64 位小写 SHA-256 十六进制值。");
        var clockNow=now??DateTimeOffset.UtcNow;var clockMs=clockNow.ToUnixTimeMilliseconds();
        return Transaction((database,transaction)=>{
            // Lookup comes first, so a replay with the same key returns the stored reservation
            // even after the budget has expired or filled up.
            var existing=FindReservation(database,transaction,"budget_id=$budget AND request_key=$key",("$budget",budgetId),("$key",requestKey));
            if(existing is not null){
                // A replay must match provider, amount and digest exactly; any difference is a
                // 409, not a second reservation.
                if(existing.Value.ProviderNodeId!=providerNodeId||existing.Value.AmountMinor!=capMinor||existing.RequestDigest!=requestDigest)
                    throw new NodeFault(409,"replay_mismatch","同一预算请求键已绑定另一份请求，不能改金额、提供节点或正文。",false,"修正请求后再试。");
                // Returns the stored row, whose state may have moved past held, flagged Replayed
                // without touching the budget.
                return existing.Value with{Replayed=true};
            }
            string currency;long expiry;
            using(var insert=Command(database,transaction,"SELECT currency,expires_at_ms FROM budgets WHERE budget_id=$id",("$id",budgetId)))
            using(var reader=insert.ExecuteReader()){if(!reader.Read())throw BudgetMissing();currency=reader.GetString(0);expiry=reader.GetInt64(1);}
            // Expiry is checked again inside the UPDATE's WHERE clause; this earlier check only
            // gives the clearer budget_expired code.
            if(expiry<=clockMs)throw new NodeFault(403,"budget_expired","测试预算已到期；已有预留保留，但不能新建预留。",false,"修正请求后再试。");
            // The guard and the increment are one statement, so the headroom test and the write
            // cannot be split. Example: limit 1000, reserved 300, spent 200: cap 500 gives 1000
            // and passes, cap 600 gives 1100, zero rows change and the request is refused.
            if(Execute(database,transaction,"""
UPDATE budgets SET reserved_minor=reserved_minor+$cap,revision=revision+1
WHERE budget_id=$id AND expires_at_ms>$now AND reserved_minor+spent_minor+$cap<=limit_minor
""",("$cap",capMinor),("$id",budgetId),("$now",clockMs))!=1)
                throw new NodeFault(403,"budget_limit_exceeded","测试预算剩余额度不足，已拒绝本次预留。",false,"修正请求后再试。");
            faultInjection?.Invoke("budget");
            // The Guid "N" format gives 32 hex digits with no dashes, making ids that the
            // Identifier rule accepts later.
            var reservationId="reservation-"+Guid.NewGuid().ToString("N");
            Execute(database,transaction,"""
INSERT INTO budget_reservations(reservation_id,budget_id,request_key,provider_node_id,
    amount_minor,state,created_at_ms,currency,request_digest)
VALUES($reservation,$budget,$key,$provider,$amount,'held',$now,$currency,$digest)
""",("$reservation",reservationId),("$budget",budgetId),("$key",requestKey),("$provider",providerNodeId),("$amount",capMinor),("$now",clockMs),("$currency",currency),("$digest",requestDigest));
            faultInjection?.Invoke("reservation");
            // The payload repeats the reservation's fields so the outbox row can be read alone;
            // json_valid in the schema accepts the serializer's output.
            var payload=System.Text.Json.JsonSerializer.Serialize(new{ReservationId=reservationId,BudgetId=budgetId,RequestKey=requestKey,ProviderNodeId=providerNodeId,Currency=currency,AmountMinor=capMinor,RequestDigest=requestDigest});
            Execute(database,transaction,"""
INSERT INTO budget_outbox(event_id,reservation_id,kind,state,created_at_ms,payload_json)
VALUES($event,$reservation,'accept_quote','prepared',$now,$payload)
""",("$event","outbox-"+Guid.NewGuid().ToString("N")),("$reservation",reservationId),("$now",clockMs),("$payload",payload));
            faultInjection?.Invoke("outbox");
            // A fresh reservation has no order and Replayed false; the caller gets the same values
            // a later replay would read back.
            return new BudgetReservation(reservationId,budgetId,requestKey,providerNodeId,capMinor,"held",null,false);
        },false);
    }
    /// <summary>连接断开或结果未定时保留额度并标记为未决；仅适用于尚未关联订单（OrderRef 为空）的待发预留。</summary>
    public void MarkUnknown(string reservationId)
    {Identifier(reservationId);Transaction((database,transaction)=>{
        var current=RequiredReservation(database,transaction,reservationId).Value;var state=OutboxState(database,transaction,reservationId);
        // Calling again after success is a no-op, so a retried MarkUnknown does not fail or bump
        // the revision twice.
        if(current.State=="unknown"&&state=="unknown"&&current.OrderRef is null)return true;
        // Only an unbound held reservation whose outbox row is still prepared may become unknown;
        // bound, released or already-unknown rows with an order are conflicts.
        if(current.State!="held"||current.OrderRef is not null||state!="prepared")
            throw new NodeFault(409,"reservation_state_conflict","此预留已经结束或已有确定的订单关联，不能改为未决。",false,"修正请求后再试。");
        // reserved_minor is left as it is: the amount stays held while the outcome is undecided.
        Execute(database,transaction,"UPDATE budget_reservations SET state='unknown' WHERE reservation_id=$id",("$id",reservationId));
        Execute(database,transaction,"UPDATE budget_outbox SET state='unknown' WHERE reservation_id=$id",("$id",reservationId));
        // No amount changes here, so the revision is bumped separately to record the state change
        // on the budget.
        AdvanceRevision(database,transaction,current.BudgetId);return true;},false);
    }
    /// <summary>只在原提供节点返回确定订单编号后关联一次；未决预留恢复为有订单关联的预留，绝不重复扣预算或产生第二份订单。</summary>
    public void BindOrder(string reservationId,string providerNodeId,string orderId)
    {Identifier(reservationId);Identifier(providerNodeId);Identifier(orderId);Transaction((database,transaction)=>{
        // A reservation can only be bound to an order from the provider it was created for; any
        // other provider gets 403.
        var current=RequiredReservation(database,transaction,reservationId).Value;if(current.ProviderNodeId!=providerNodeId)throw new NodeFault(403,"provider_node_mismatch","此预留只允许关联原提供节点的订单。",false,"修正请求后再试。");
        var state=OutboxState(database,transaction,reservationId);
        // Rebinding the same order to a held, bound reservation succeeds silently; any other
        // existing order_ref is a conflict and is never overwritten.
        if(current.OrderRef is not null){if(current.OrderRef==orderId&&current.State=="held"&&state=="bound")return true;throw new NodeFault(409,"order_binding_conflict","此预留已有另一条订单关联，不能覆盖。",false,"修正请求后再试。");}
        // Both held and unknown are bindable, which is how an undecided reservation is resolved
        // once the provider answers with an order.
        if(current.State is not("held" or "unknown")||state is not("prepared" or "unknown"))throw new NodeFault(409,"reservation_state_conflict","已释放或已结束的预留不能关联新订单。",false,"修正请求后再试。");
        // The schema has no uniqueness on provider plus order, so this count is what stops one
        // provider order being bound to two reservations.
        if(Scalar(database,transaction,"SELECT count(*) FROM budget_reservations WHERE provider_node_id=$provider AND order_ref=$order",("$provider",providerNodeId),("$order",orderId))!=0)
            throw new NodeFault(409,"order_binding_conflict","原提供节点的这条订单已经关联另一份预算预留。",false,"修正请求后再试。");
        // State returns to held whether it was held or unknown; reserved_minor is untouched, so
        // binding never charges the budget again.
        Execute(database,transaction,"UPDATE budget_reservations SET state='held',order_ref=$order WHERE reservation_id=$id",("$order",orderId),("$id",reservationId));
        Execute(database,transaction,"UPDATE budget_outbox SET state='bound' WHERE reservation_id=$id",("$id",reservationId));
        AdvanceRevision(database,transaction,current.BudgetId);return true;},false);
    }
    /// <summary>仅用于测试“明确拒绝未发送待发”：释放从未绑定订单的预留。</summary>
    public void RejectUnsentForTest(string reservationId)
    {Identifier(reservationId);Transaction((database,transaction)=>{var current=RequiredReservation(database,transaction,reservationId).Value;
        var state=OutboxState(database,transaction,reservationId);
        // A repeat call after a successful release is a no-op, giving the test path the same
        // idempotence as the other transitions.
        if(current.State=="released"&&current.OrderRef is null&&state=="rejected")return true;
        // Unknown and bound reservations are refused, so only held amounts whose event was never
        // sent can be returned to the budget.
        if(current.State!="held"||current.OrderRef is not null||state!="prepared")throw new NodeFault(409,"reservation_not_unsent","只能明确拒绝尚未发送的测试待发项，未决或已关联订单不能释放。",false,"修正请求后再试。");
        // Returns the amount and bumps the revision in one statement; the reserved_minor>=amount
        // guard turns any mismatch into Unavailable instead of a negative value.
        if(Execute(database,transaction,"UPDATE budgets SET reserved_minor=reserved_minor-$amount,revision=revision+1 WHERE budget_id=$budget AND reserved_minor>=$amount",("$amount",current.AmountMinor),("$budget",current.BudgetId))!=1)throw Unavailable();
        Execute(database,transaction,"UPDATE budget_reservations SET state='released' WHERE reservation_id=$id",("$id",reservationId));
        Execute(database,transaction,"UPDATE budget_outbox SET state='rejected' WHERE reservation_id=$id",("$id",reservationId));return true;},false);
    }
    /// <summary>只读额度摘要。</summary>
    public BuyerBudgetSummary Inspect(string budgetId)
    {Identifier(budgetId);return Transaction((database,transaction)=>{string buyer,currency;long limit,reserved,spent,revision;
        // Reads the budget row and its counters; a missing budget is a 404.
        using(var budget=Command(database,transaction,"SELECT buyer_id,currency,limit_minor,reserved_minor,spent_minor,revision FROM budgets WHERE budget_id=$id",("$id",budgetId)))
        using(var reader=budget.ExecuteReader()){if(!reader.Read())throw BudgetMissing();buyer=reader.GetString(0);currency=reader.GetString(1);limit=reader.GetInt64(2);reserved=reader.GetInt64(3);spent=reader.GetInt64(4);revision=reader.GetInt64(5);}
        var reservations=Scalar(database,transaction,"SELECT count(*) FROM budget_reservations WHERE budget_id=$id",("$id",budgetId));
        // Counts every outbox row whose reservation belongs to this budget, whatever the row's
        // state.
        var prepared=Scalar(database,transaction,"""
SELECT count(*) FROM budget_outbox o JOIN budget_reservations r ON r.reservation_id=o.reservation_id
WHERE r.budget_id=$id
""",("$id",budgetId));
        // Counts and totals come from one transaction, so they describe the same moment.
        return new BuyerBudgetSummary(budgetId,buyer,currency,limit,reserved,spent,revision,reservations,prepared);},false);
    }
    /// <summary>买方预算库使用与卖方节点同一套 SQLite 生命周期验证，但保持另一个独立、私有的数据文件和控制目录。</summary>
    public NodeStorageSummary InspectStorage()
    {try{
        using var database=Open();
        using var journal=Command(database,null,"PRAGMA journal_mode");
        return new NodeStorageSummary(Convert.ToString(journal.ExecuteScalar(),System.Globalization.CultureInfo.InvariantCulture)??"",
            Scalar(database,null,"PRAGMA synchronous"),Scalar(database,null,"PRAGMA foreign_keys")==1,Scalar(database,null,"PRAGMA busy_timeout"),"private");
    }catch(NodeFault){
        // NodeFault passes through unchanged so callers see the specific code, such as
        // budget_root_not_independent.
        throw;
    }catch(Exception ex) when(StorageFailure(ex)){
        // Only exceptions that StorageFailure recognises become Unavailable; anything else
        // propagates as is.
        throw Unavailable();
    }}
    /// <summary>只由明确测试请求创建预算数据库快照；不是生产备份，不包含生产恢复。</summary>
    public BudgetBackupSummary BackupForTest()
    {using(NodeApi.TakeControllerLock(root))try{
        var directory=root.PathOf("backups");Directory.CreateDirectory(directory);
        root.PathOf("backups");
        var relative=$"backups/{Guid.NewGuid():N}.db";var destination=root.PathOf(relative);
        // The deferred transaction keeps the page count and the copy within one read transaction
        // on the source connection.
        using var source=Open();using var transaction=source.BeginTransaction(deferred:true);
        // checked makes an overflowing page_count times page_size throw instead of wrapping; the
        // product is the size that must be available for the copy.
        var required=checked(Scalar(source,transaction,"PRAGMA page_count")*Scalar(source,transaction,"PRAGMA page_size"));
        NodeBackupCapacity.EnsureAvailable(root,NodeObjectCapacityLimits.ControlledLocal,required);
        // FileMode.CreateNew fails if the name already exists, and the empty file must exist
        // because the copy connection opens in ReadWrite mode, which does not create files.
        using(var created=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None))created.Flush(true);
        root.PathOf(relative);
        using(var copy=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=destination,Mode=SqliteOpenMode.ReadWrite,Cache=SqliteCacheMode.Private,Pooling=false,DefaultTimeout=5}.ToString())){
            copy.Open();source.BackupDatabase(copy);
            // Leaving WAL keeps the snapshot as a single file without -wal or -shm sidecars;
            // anything other than "delete" coming back is treated as failure.
            using var finalJournal=Command(copy,null,"PRAGMA journal_mode=DELETE");
            if(!string.Equals(finalJournal.ExecuteScalar() as string,"delete",StringComparison.OrdinalIgnoreCase))throw Unavailable();
        }
        transaction.Commit();
        // A copy larger than the reserved size counts as a failed backup.
        if(new FileInfo(root.PathOf(relative)).Length>required)throw Unavailable();
        // The new file passes through the same checks as any other backup, so a snapshot that
        // fails them is never returned.
        return VerifyBackupForTest(root,relative);
    }catch(NodeFault){
        throw;
    }catch(Exception ex) when(StorageFailure(ex)){
        throw Unavailable();
    }}
    /// <summary>只接受预算私有目录内部创建的测试备份，以只读方式核验其完整性。</summary>
    public static BudgetBackupSummary VerifyBackupForTest(PrivateNodeRoot root,string relativeFile)
    {ArgumentNullException.ThrowIfNull(root);
        // Exactly 43 characters: "backups/" (8), 32 lowercase hex digits at indexes 8 to 39, then
        // ".db" (3), which is the shape BackupForTest builds from a Guid.
        if(relativeFile is null||relativeFile.Length!=43||!relativeFile.StartsWith("backups/",StringComparison.Ordinal)||
            !relativeFile.EndsWith(".db",StringComparison.Ordinal)||relativeFile[8..40].Any(static c=>!((c is >= '0' and <= '9')||(c is >= 'a' and <= 'f'))))
            throw Invalid("invalid_budget_backup","只允许核验预算私有目录内部创建的测试数据库备份。");
        try{
            var file=root.PathOf(relativeFile);
            foreach(var sidecar in new[]{relativeFile+"-wal",relativeFile+"-shm",relativeFile+"-journal"})root.PathOf(sidecar);
            // A missing or zero-length file fails here, before SQLite could treat an empty file as
            // a fresh database.
            if(!File.Exists(file)||new FileInfo(file).Length==0)throw Unavailable();
            using var database=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=file,Mode=SqliteOpenMode.ReadOnly,Cache=SqliteCacheMode.Private,Pooling=false,DefaultTimeout=5}.ToString());
            database.Open();Execute(database,null,"PRAGMA foreign_keys=ON; PRAGMA synchronous=FULL; PRAGMA busy_timeout=5000;");
            if(Scalar(database,null,"PRAGMA user_version")!=1)throw Unavailable();VerifyTables(database,null);
            // integrity_check must return exactly one row reading "ok"; no row, another message or
            // extra rows all count as corruption.
            using(var integrity=Command(database,null,"PRAGMA integrity_check"))using(var result=integrity.ExecuteReader()){if(!result.Read()||result.GetString(0)!="ok"||result.Read())throw Unavailable();}
            // Any row from foreign_key_check is a broken reference, such as a reservation whose
            // budget is gone.
            using(var key=Command(database,null,"PRAGMA foreign_key_check"))using(var result=key.ExecuteReader())if(result.Read())throw Unavailable();
            // Row counts of the three tables let a caller compare a snapshot with Inspect results.
            return new BudgetBackupSummary(relativeFile,Scalar(database,null,"SELECT count(*) FROM budgets"),
                Scalar(database,null,"SELECT count(*) FROM budget_reservations"),Scalar(database,null,"SELECT count(*) FROM budget_outbox"));
        }catch(NodeFault){
            throw;
        }catch(Exception ex) when(StorageFailure(ex)){
            throw Unavailable();
        }
    }
    /// <summary>
    /// Turns a missing reservation into a 404 for the transition methods, which all need an
    /// existing row.
    /// </summary>
    private StoredReservation RequiredReservation(SqliteConnection database,SqliteTransaction transaction,string id)
        =>FindReservation(database,transaction,"reservation_id=$id",("$id",id))??throw new NodeFault(404,"reservation_not_found","没有此已登记的测试预算预留。",false,"修正请求后再试。");
    /// <summary>
    /// fixedPredicate is appended as SQL text, so callers pass only constant clauses and supply
    /// every value as a parameter; only the first matching row is read.
    /// </summary>
    private static StoredReservation? FindReservation(SqliteConnection database,SqliteTransaction? transaction,string fixedPredicate,params(string Name,object Value)[] parameters)
    {using var command=Command(database,transaction,"""
SELECT reservation_id,budget_id,request_key,provider_node_id,amount_minor,state,order_ref,request_digest,currency
FROM budget_reservations WHERE
"""+" "+fixedPredicate,parameters);using var reader=command.ExecuteReader();
        return reader.Read()?new StoredReservation(new BudgetReservation(reader.GetString(0),reader.GetString(1),reader.GetString(2),reader.GetString(3),reader.GetInt64(4),reader.GetString(5),reader.IsDBNull(6)?null:reader.GetString(6),false),reader.GetString(7),reader.GetString(8)):null;
    }
    /// <summary>
    /// Each reservation is written with exactly one outbox row, so a missing row is reported as
    /// storage failure, not as a caller error.
    /// </summary>
    private static string OutboxState(SqliteConnection database,SqliteTransaction transaction,string id){using var command=Command(database,transaction,"SELECT state FROM budget_outbox WHERE reservation_id=$id",("$id",id));return command.ExecuteScalar() as string??throw Unavailable();}
    /// <summary>
    /// Exactly one row must change; zero means the budget row is gone and the transition is refused
    /// with Unavailable.
    /// </summary>
    private static void AdvanceRevision(SqliteConnection database,SqliteTransaction transaction,string budgetId){if(Execute(database,transaction,"UPDATE budgets SET revision=revision+1 WHERE budget_id=$id",("$id",budgetId))!=1)throw Unavailable();}
    private SqliteConnection Open(bool initialize=false)
    {
        // Finding a provider node's database file, or a directory of that name, in this root
        // refuses to open it, keeping the two stores in separate directories.
        foreach(var service in new[]{"node.db","node.db-wal","node.db-shm","node.db-journal"})
            if(File.Exists(root.PathOf(service))||Directory.Exists(root.PathOf(service)))
                throw new NodeFault(409,"budget_root_not_independent","买方预算必须使用另一个私有目录，不能共用提供节点数据库目录。",false,"修正请求后再试。");
        var file=root.PathOf("budget.db");
        root.PathOf("budget.db-wal");root.PathOf("budget.db-shm");root.PathOf("budget.db-journal");
        // initialize is passed through to LiveConnection as well as choosing the journal branch
        // below.
        var database=SqliteStoreInfrastructure.LiveConnection(file,initialize);
        try{database.Open();SqliteStoreInfrastructure.ApplyLivePolicy(database,Unavailable);
            if(initialize)
            {
                using var journal=Command(database,null,"PRAGMA journal_mode=WAL");
                if(!string.Equals(Convert.ToString(journal.ExecuteScalar(),System.Globalization.CultureInfo.InvariantCulture),"wal",StringComparison.OrdinalIgnoreCase))throw Unavailable();
            }
            else
            {
                using var mode=Command(database,null,"PRAGMA journal_mode");
                // Outside initialisation the file must already be in WAL mode with user_version 1,
                // so a stray or half-made file is refused.
                if(!string.Equals(Convert.ToString(mode.ExecuteScalar(),System.Globalization.CultureInfo.InvariantCulture),"wal",StringComparison.OrdinalIgnoreCase)||Scalar(database,null,"PRAGMA user_version")!=1)throw Unavailable();
            }
            root.PathOf("budget.db");root.PathOf("budget.db-wal");root.PathOf("budget.db-shm");
            return database;
        }catch{
            // Disposed before rethrowing, so a failed check does not leak an open connection.
            database.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Passes Open as the connection factory and Unavailable as the fault factory, with initialize
    /// deciding which journal check Open performs.
    /// </summary>
    private T Transaction<T>(Func<SqliteConnection,SqliteTransaction,T> operation,bool initialize=false)=>SqliteStoreInfrastructure.ImmediateTransaction(()=>Open(initialize),operation,Unavailable);
    /// <summary>
    /// Only the presence of the three table names is checked, not their columns.
    /// </summary>
    private static void VerifyTables(SqliteConnection database,SqliteTransaction? transaction){if(Scalar(database,transaction,"SELECT count(*) FROM sqlite_master WHERE type='table' AND name IN('budgets','budget_reservations','budget_outbox')")!=3)throw Unavailable();}
    private static SqliteCommand Command(SqliteConnection database,SqliteTransaction? transaction,string sql,params(string Name,object Value)[] parameters){var command=database.CreateCommand();command.Transaction=transaction;command.CommandText=sql;foreach(var (name,value) in parameters)command.Parameters.AddWithValue(name,value);return command;}
    private static int Execute(SqliteConnection database,SqliteTransaction? transaction,string sql,params(string Name,object Value)[] parameters){using var command=Command(database,transaction,sql,parameters);return command.ExecuteNonQuery();}
    /// <summary>
    /// A null scalar converts to 0 through Convert.ToInt64, which the existence counts treat as
    /// "none".
    /// </summary>
    private static long Scalar(SqliteConnection database,SqliteTransaction? transaction,string sql,params(string Name,object Value)[] parameters){using var command=Command(database,transaction,sql,parameters);return Convert.ToInt64(command.ExecuteScalar(),System.Globalization.CultureInfo.InvariantCulture);}
    /// <summary>
    /// Identifiers are 1 to 100 ASCII characters, starting with a letter or digit, then letters,
    /// digits, '-', '.' or '_'; "budget-01" passes, ".x" and "a/b" fail.
    /// </summary>
    private static void Identifier(string? value)
    {if(value is null||value.Length<1||value.Length>100||!char.IsAsciiLetterOrDigit(value[0])||value.Any(static c=>!(char.IsAsciiLetterOrDigit(c)||c is '-' or '.' or '_')))throw Invalid("invalid_budget_identifier","测试预算标识只允许限定 ASCII 字符，不能使用文件路径。");}
    /// <summary>
    /// Unlike identifiers, request keys may start with any allowed character and may contain ':';
    /// "order:0001" passes, "short" fails for length.
    /// </summary>
    private static void RequestKey(string? value)
    {if(value is null||value.Length<8||value.Length>128||value.Any(static c=>!(char.IsAsciiLetterOrDigit(c)||c is '-' or '.' or ':' or '_')))throw Invalid("invalid_budget_request_key","预算请求键须为 8 到 128 位限定 ASCII 字符。");}
    private static void Amount(long amount){if(amount<0||amount>MaxAmount)throw Invalid("invalid_budget_amount","测试金额必须是零到九万亿之间的最小货币单位整数。");}
    /// <summary>
    /// Only exact uppercase "CNY" or "USD"; "usd" is rejected, matching the schema's CHECK.
    /// </summary>
    private static void Currency(string? currency){if(currency is not("CNY" or "USD"))throw Invalid("invalid_budget_currency","测试预算只支持 CNY 或 USD，不能自动换算币种。");}
    private static bool StorageFailure(Exception ex)=>SqliteStoreInfrastructure.StorageFailure(ex);
    private static NodeFault BudgetMissing()=>new(404,"budget_not_found","没有此已登记的买方测试预算。",false,"修正请求后再试。");
    private static NodeFault Invalid(string code,string message)=>new(422,code,message,false,"修正请求后再试。");
    /// <summary>
    /// The same 503 covers every storage or integrity failure, and its hint tells operators to keep
    /// the file and undecided reservations as they are.
    /// </summary>
    private static NodeFault Unavailable()=>new(503,"budget_storage_unavailable","买方预算存储不可用，已停止预留或变更额度。",false,"保留现有数据库及未决预留；检查本机存储，不要自动释放或跨库重发。");
    /// <summary>
    /// Keeps the digest and currency alongside the returned reservation so Reserve can compare
    /// digests on replay without adding them to BudgetReservation.
    /// </summary>
    private sealed record StoredReservation(BudgetReservation Value,string RequestDigest,string Currency);
}
