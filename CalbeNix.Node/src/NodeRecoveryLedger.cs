/*
 * Checks, stops and seals a node's SQLite database so it can be recovered. Open returns
 * connections with foreign keys and a busy timeout, and Validate checks the schema version,
 * integrity and foreign keys. RequireStopped confirms that every recorded connection or task
 * process has exited. Seal runs inside the caller's transaction. It revokes authority, pauses the
 * node, closes the connection, quarantines in-flight work and writes a quarantined outbox event,
 * and it compares a budget fingerprint before and after. AssertSealed re-checks those end states,
 * and Snapshot copies a database and validates the copy.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace CalbeNix.Node;
internal static partial class NodeRecoveryLedger
{
  /// <summary>
  /// Every rejection raised in this class is this 409 fault; callers tell cases apart by the code
  /// string.
  /// </summary>
  internal static NodeFault Invalid(string code = "recovery_ledger_invalid") => new(409,code,"迁移账本或停止状态无法核对；已有数据和预算保留。",false,"修正请求后再试。",null);
  internal static SqliteConnection Open(string path,bool readOnly=false){
    // Pooling is off and the cache is private so each call gets its own connection, with a 5
    // second command timeout.
    var b=new SqliteConnectionStringBuilder{DataSource=path,Mode=readOnly?SqliteOpenMode.ReadOnly:SqliteOpenMode.ReadWrite,Cache=SqliteCacheMode.Private,Pooling=false,DefaultTimeout=5};
    // SQLite enables foreign_keys per connection, so it is set on every open; busy_timeout waits
    // up to 5000 ms on a lock instead of failing at once. The caller owns and disposes the
    // returned connection.
    var c=new SqliteConnection(b.ToString());c.Open();using var p=c.CreateCommand();p.CommandText="PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;";p.ExecuteNonQuery();return c;
  }
  internal static SqliteCommand Command(SqliteConnection db,SqliteTransaction? tx,string sql){var c=db.CreateCommand();c.Transaction=tx;c.CommandText=sql;return c;}
  /// <summary>
  /// Returns true when sqlite_master lists the table, so optional tables can be skipped.
  /// </summary>
  internal static bool Has(SqliteConnection db,SqliteTransaction? tx,string table){using var c=Command(db,tx,"SELECT 1 FROM sqlite_master WHERE type='table' AND name=$name");c.Parameters.AddWithValue("$name",table);return c.ExecuteScalar() is not null;}
  /// <summary>
  /// Quotes an identifier by doubling embedded quotes, so a"b becomes "a""b".
  /// </summary>
  private static string Quote(string s)=>"\""+s.Replace("\"","\"\"",StringComparison.Ordinal)+"\"";
  /// <summary>
  /// Leaves out SQLite's internal tables and sorts by name, so Fingerprint always visits tables in
  /// the same order.
  /// </summary>
  internal static string[] Tables(SqliteConnection db,SqliteTransaction? tx){using var c=Command(db,tx,"SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' ORDER BY name");using var r=c.ExecuteReader();var l=new List<string>();while(r.Read())l.Add(r.GetString(0));return l.ToArray();}
  /// <summary>
  /// With budgetsOnly, the hash uses only the listed budget column names wherever they appear, plus
  /// every column of the five listed reservation and policy tables.
  /// </summary>
  internal static string Fingerprint(SqliteConnection db,SqliteTransaction? tx,bool budgetsOnly=false){
    using var h=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    foreach(var t in Tables(db,tx)){
      using var cols=Command(db,tx,"PRAGMA table_info("+Quote(t)+")");var names=new List<string>();
      // Field 1 of table_info is the column name.
      using(var r=cols.ExecuteReader()) while(r.Read()){var c=r.GetString(1);if(!budgetsOnly||c is "remaining_uses" or "accepted_calls" or "reserved_calls" or "maximum_calls" or "used_calls" or "amount_minor" or "max_amount_minor"||t is "grant_reservations" or "object_capacity_policy" or "object_capacity_reservations" or "node_transfer_policy" or "node_transfer_scopes")names.Add(c);}
      // A table with no selected columns adds nothing to the hash.
      if(names.Count==0)continue;
      using var q=Command(db,tx,"SELECT "+string.Join(',',names.Select(Quote))+" FROM "+Quote(t));using var rows=q.ExecuteReader();var values=new List<string>();
      while(rows.Read()){var objects=new object?[rows.FieldCount];for(var i=0;i<objects.Length;i++)objects[i]=rows.IsDBNull(i)?null:rows.GetValue(i);
        // Each row is hashed as a JSON array of its values, and the serialized bytes are zeroed
        // afterwards.
        var bytes=JsonSerializer.SerializeToUtf8Bytes(objects);try{values.Add(Convert.ToHexStringLower(SHA256.HashData(bytes)));}finally{CryptographicOperations.ZeroMemory(bytes);}
      }
      // Sorting the row hashes makes the result independent of row order: rows A,B and B,A give
      // the same fingerprint, while a duplicated row changes it.
      values.Sort(StringComparer.Ordinal);
      // The table name and column list are hashed with the values, so the same values under
      // another column change the result.
      h.AppendData(Encoding.UTF8.GetBytes(t+":"+string.Join(',',names)+"\n"+string.Join('\n',values)+"\n"));
    }
    return Convert.ToHexStringLower(h.GetHashAndReset());
  }
  internal static void Validate(SqliteConnection db){
    // Only schema versions 1 and 2 are accepted; 0, which is what a fresh file reports, is
    // rejected.
    using(var v=Command(db,null,"PRAGMA user_version"))if(Convert.ToInt64(v.ExecuteScalar(),System.Globalization.CultureInfo.InvariantCulture) is < 1 or > 2)throw Invalid();
    foreach(var sql in new[]{"PRAGMA integrity_check","PRAGMA foreign_key_check"}){
      // integrity_check must return exactly one row reading "ok", and foreign_key_check must
      // return no rows.
      using var c=Command(db,null,sql);using var r=c.ExecuteReader();if(sql.Contains("integrity",StringComparison.Ordinal)){if(!r.Read()||r.GetString(0)!="ok"||r.Read())throw Invalid();}else if(r.Read())throw Invalid();
    }
  }
  internal static void RequireStopped(SqliteConnection db,SqliteTransaction? tx){
    if(Has(db,tx,"node_connection")){
      using var c=Command(db,tx,"SELECT state,process_id,process_started_ms FROM node_connection WHERE singleton=1");using var r=c.ExecuteReader();
      // A row with no pid must already be closed, and a row with a pid also needs a start time and
      // a process that has gone. A missing row passes.
      if(r.Read()){if(r.IsDBNull(1)){if(r.GetString(0)!="closed")throw Invalid("recovery_connection_stop_unconfirmed");}else{if(r.IsDBNull(2))throw Invalid("recovery_connection_stop_unconfirmed");RequireProcessGone(r.GetInt64(1),r.GetInt64(2));}}
    }
    if(Has(db,tx,"execution_runtime")&&Has(db,tx,"tasks")){
      // Only tasks that are not in a terminal state are checked; each recorded runtime process
      // must be gone.
      using var c=Command(db,tx,"SELECT r.process_id,r.process_started_at_ms FROM execution_runtime r JOIN execution_attempts a ON a.attempt_id=r.attempt_id JOIN tasks t ON t.task_id=a.task_id WHERE t.state NOT IN('succeeded','failed','canceled','expired','rejected') AND r.process_id IS NOT NULL");using var r=c.ExecuteReader();while(r.Read())RequireProcessGone(r.GetInt64(0),r.GetInt64(1));
    }
  }
  /// <summary>
  /// The recorded process is gone when no process has its pid, or the one that has it started
  /// after the recorded start (a later process reusing the pid). A process that cannot be
  /// inspected counts as still running.
  /// </summary>
  internal static void RequireProcessGone(long processId,long startedMs){
    // A pid outside the positive int range cannot be looked up, so stopping cannot be confirmed.
    if(processId is < 1 or > int.MaxValue)throw Invalid("recovery_connection_stop_unconfirmed");
    System.Diagnostics.Process process;
    // An ArgumentException means no process has this pid, which counts as gone.
    try{process=System.Diagnostics.Process.GetProcessById((int)processId);}catch(ArgumentException){return;}
    using(process){
      // A 1000 ms slack absorbs clock rounding. With a recorded start of 10000, a live process
      // that started at 10800 counts as the same one, while one that started at 11500 counts as
      // pid reuse.
      try{if(process.HasExited||new DateTimeOffset(process.StartTime.ToUniversalTime()).ToUnixTimeMilliseconds()>startedMs+1000)return;}
      catch(Exception e) when(e is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException){}
    }
    // Reached when the process is still running or could not be inspected.
    throw Invalid("recovery_process_still_running");
  }
  internal static void Seal(SqliteConnection db,SqliteTransaction tx,string recoveryId,long now){
    // Skips tables that are absent; every statement is bound to $now and $id whether or not it
    // uses them.
    void Run(string table,string sql){if(!Has(db,tx,table))return;using var c=Command(db,tx,sql);c.Parameters.AddWithValue("$now",now);c.Parameters.AddWithValue("$id",recoveryId);c.ExecuteNonQuery();}
    // Budget state is captured before any change so the final check can detect side effects.
    string before=Fingerprint(db,tx,true);
    // A missing lifecycle row is created already paused; an existing row is left alone here and
    // paused further down.
    using(var c=Command(db,tx,"CREATE TABLE IF NOT EXISTS node_lifecycle(singleton INTEGER PRIMARY KEY CHECK(singleton=1),paused INTEGER NOT NULL CHECK(paused IN(0,1)),revision INTEGER NOT NULL CHECK(revision>=1),updated_at_ms INTEGER NOT NULL) STRICT; INSERT OR IGNORE INTO node_lifecycle(singleton,paused,revision,updated_at_ms) VALUES(1,1,1,$now)")){c.Parameters.AddWithValue("$now",now);c.ExecuteNonQuery();}
    // Older lifecycle tables lack draining, which the pause update and AssertSealed both need.
    using(var c=Command(db,tx,"SELECT count(*) FROM pragma_table_info('node_lifecycle') WHERE name='draining'"))if(Convert.ToInt64(c.ExecuteScalar(),System.Globalization.CultureInfo.InvariantCulture)==0)using(var add=Command(db,tx,"ALTER TABLE node_lifecycle ADD COLUMN draining INTEGER NOT NULL DEFAULT 0 CHECK(draining IN(0,1))"))add.ExecuteNonQuery();
    // Bumping credential_epoch sets the epoch apart from the value stored before the seal.
    Run("principals","UPDATE principals SET revoked=1,credential_epoch=credential_epoch+1");
    foreach(var t in new[]{"credentials","grants","standing_permissions","automatic_admissions","codex_call_permits","browser_sessions"})Run(t,"UPDATE "+Quote(t)+" SET revoked=1");
    Run("browser_invitations","UPDATE browser_invitations SET used=1");
    Run("exposure_approvals","UPDATE exposure_approvals SET state='revoked',updated_at_ms=$now");
    Run("mode_sample_permission","UPDATE mode_sample_permission SET enabled=0");
    // min keeps an expiry that is already earlier than now.
    foreach(var t in new[]{"browser_drafts","browser_client_access","browser_handshake_requests"})Run(t,"UPDATE "+Quote(t)+" SET expires_at_ms=min(expires_at_ms,$now)");
    Run("node_lifecycle","UPDATE node_lifecycle SET paused=1,draining=0,revision=revision+1,updated_at_ms=$now WHERE singleton=1");
    Run("node_service_controls","UPDATE node_service_controls SET paused=1");
    // Clears the process fields and marks the row closed, so a later RequireStopped finds no pid
    // to check.
    Run("node_connection","UPDATE node_connection SET candidate_json=NULL,binding_json=NULL,relay_scope_json=NULL,origin_host=NULL,state='closed',stop_requested=1,process_id=NULL,process_exe=NULL,process_started_ms=NULL,revision=revision+1");
    if(Has(db,tx,"tasks")&&Has(db,tx,"outbox")){
      // Read before the task update below, so the payload records each task's state before the
      // seal.
      using var get=Command(db,tx,"SELECT task_id,state FROM tasks WHERE state NOT IN('succeeded','failed','canceled','expired','rejected') ORDER BY task_id");
      var states=new List<object>();using(var r=get.ExecuteReader())while(r.Read())states.Add(new{task=r.GetString(0),state=r.GetString(1)});
      var destinations=new List<object>();
      if(Has(db,tx,"directory_sync_targets")){
        using var dc=Command(db,tx,"SELECT base_url,enabled,expires_ms,withdrawal_requested,sync_cursor FROM directory_sync_targets ORDER BY base_url");
        using var dr=dc.ExecuteReader();while(dr.Read())destinations.Add(new{base_url=dr.GetString(0),enabled=dr.GetInt64(1),expires_ms=dr.GetInt64(2),withdrawal_requested=dr.GetInt64(3),sync_cursor=dr.GetInt64(4)});
      }
      using var insert=Command(db,tx,"INSERT INTO outbox(event_id,kind,resource_id,payload_json,status,created_at_ms) VALUES($id,'node_recovery_sealed',$id,$payload,'quarantined',$now)");
      insert.Parameters.AddWithValue("$id",recoveryId);insert.Parameters.AddWithValue("$now",now);
      insert.Parameters.AddWithValue("$payload",JsonSerializer.Serialize(new{recovery=recoveryId,states,destinations,retained=false}));insert.ExecuteNonQuery();
    }
    // Runs after the destinations are captured, so the payload keeps their prior enabled and
    // withdrawal flags.
    Run("directory_sync_targets","UPDATE directory_sync_targets SET enabled=0,withdrawal_requested=0");
    Run("outbox","UPDATE outbox SET status='quarantined' WHERE kind='directory_publication' AND status IN('pending','delivering')");
    Run("execution_attempts","UPDATE execution_attempts SET state='unknown' WHERE state IN('prepared','started')");
    Run("execution_slots","UPDATE execution_slots SET state='quarantined' WHERE state!='idle'");
    Run("tasks","UPDATE tasks SET state='reconciliation_required',revision=revision+1,updated_at_ms=$now WHERE state NOT IN('succeeded','failed','canceled','expired','rejected')");
    // If any budget column changed, this throw leaves the caller's transaction to roll back every
    // update above.
    if(Fingerprint(db,tx,true)!=before)throw Invalid("recovery_budget_changed");
  }
  /// <summary>
  /// Reads outside any transaction and accepts a missing table, except node_lifecycle, which must
  /// exist.
  /// </summary>
  internal static void AssertSealed(SqliteConnection db){
    static long SqlCount(SqliteConnection db,string sql){using var c=Command(db,null,sql);return Convert.ToInt64(c.ExecuteScalar(),System.Globalization.CultureInfo.InvariantCulture);}
    foreach(var t in new[]{"principals","credentials","grants","standing_permissions","automatic_admissions","codex_call_permits","browser_sessions"})if(Has(db,null,t)&&SqlCount(db,"SELECT count(*) FROM "+Quote(t)+" WHERE revoked=0")!=0)throw Invalid("recovery_authority_active");
    // Requires exactly one singleton lifecycle row that is paused and not draining.
    if(!Has(db,null,"node_lifecycle")||SqlCount(db,"SELECT count(*) FROM node_lifecycle WHERE singleton=1 AND paused=1 AND draining=0")!=1)throw Invalid("recovery_not_paused");
    foreach(var s in new[]{("exposure_approvals","state='active'"),("mode_sample_permission","enabled=1"),("directory_sync_targets","enabled=1 OR withdrawal_requested=1"),("browser_invitations","used=0"),("outbox","kind='directory_publication' AND status IN('pending','delivering')")}){
      var (t,e)=s;if(Has(db,null,t)&&SqlCount(db,"SELECT count(*) FROM "+Quote(t)+" WHERE "+e)!=0)throw Invalid("recovery_authority_active");
    }
    // Any open state, pending stop, live pid or leftover binding data fails the check.
    if(Has(db,null,"node_connection")&&SqlCount(db,"SELECT count(*) FROM node_connection WHERE state!='closed' OR stop_requested!=1 OR process_id IS NOT NULL OR binding_json IS NOT NULL OR candidate_json IS NOT NULL OR relay_scope_json IS NOT NULL")!=0)throw Invalid("recovery_connection_active");
  }
  /// <summary>
  /// ReadWrite rather than ReadWriteCreate, so this open does not create the destination file.
  /// </summary>
  internal static void Snapshot(SqliteConnection source,string destination){
    var builder=new SqliteConnectionStringBuilder{DataSource=destination,Mode=SqliteOpenMode.ReadWrite,Pooling=false,Cache=SqliteCacheMode.Private};
    using var target=new SqliteConnection(builder.ToString());target.Open();source.BackupDatabase(target);
    // DELETE journal mode keeps the copy self-contained in one file; any other reported mode is
    // rejected.
    using var mode=Command(target,null,"PRAGMA journal_mode=DELETE");if(!string.Equals(mode.ExecuteScalar() as string,"delete",StringComparison.OrdinalIgnoreCase))throw Invalid();
    // The copy must pass the same version, integrity and foreign key checks as a live ledger.
    Validate(target);
  }
}
