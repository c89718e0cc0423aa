using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DaldeLio;
public sealed class RuntimeRequestProtection{
 /// <summary>
 /// Mode is one of normal, paused or probe. Epoch only ever grows and separates outcome
 /// generations; times are Unix milliseconds.
 /// </summary>
 private readonly Store store;private readonly TimeProvider clock;private readonly RuntimeProtectionPolicy policy;private sealed record State(string Scope,string Mode="normal",string Reason="available",long Epoch=0,int Samples=0,int Failures=0,long? Opened=null,long? Cooldown=null,string? Probe=null,long? ProbeUntil=null,long? Completed=null);private sealed record Request(string Key,string? Lease,long Epoch,bool Probe,bool Allowed,long? Until,long? Completed);
 /// <summary>
 /// The default policy is a 300 second window, 3 minimum samples, 3 failures, a 60 second cooldown
 /// and a 30 second probe lease. Out-of-range values throw before any table is created.
 /// </summary>
 public RuntimeRequestProtection(Store store,TimeProvider? clock=null,RuntimeProtectionPolicy? policy=null){ this.store=store??throw new ArgumentNullException(nameof(store));this.clock=clock??TimeProvider.System;this.policy=policy??new(300,3,3,60,30);if(this.policy.WindowSeconds is<1 or>86400||this.policy.MinimumSamples is<1 or>10000||this.policy.FailureThreshold is<1 or>10000||this.policy.CooldownSeconds is<1 or>86400||this.policy.ProbeLeaseSeconds is<1 or>3600)throw new ArgumentException("runtime_protection_policy_invalid");using var db=store.Open();using var tx=db.BeginTransaction();Run(db,tx,@"CREATE TABLE IF NOT EXISTS runtime_request_protection_state(scope_key TEXT PRIMARY KEY,state TEXT NOT NULL,reason TEXT NOT NULL,epoch INTEGER NOT NULL,sample_count INTEGER NOT NULL,failure_count INTEGER NOT NULL,opened_at INTEGER NULL,cooldown_until INTEGER NULL,probe_lease_id TEXT NULL,probe_expires_at INTEGER NULL,last_completed_at INTEGER NULL);
CREATE TABLE IF NOT EXISTS runtime_request_protection_requests(scope_key TEXT NOT NULL,request_key TEXT NOT NULL,lease_id TEXT NULL,epoch INTEGER NOT NULL,is_probe INTEGER NOT NULL,allowed INTEGER NOT NULL,acquired_at INTEGER NOT NULL,lease_expires_at INTEGER NULL,completed_at INTEGER NULL,outcome TEXT NULL,valid_sample INTEGER NOT NULL DEFAULT 0,PRIMARY KEY(scope_key,request_key));
CREATE UNIQUE INDEX IF NOT EXISTS runtime_request_protection_lease ON runtime_request_protection_requests(lease_id) WHERE lease_id IS NOT NULL;
CREATE INDEX IF NOT EXISTS runtime_request_protection_window ON runtime_request_protection_requests(scope_key,epoch,completed_at,valid_sample);
CREATE TABLE IF NOT EXISTS runtime_request_protection_events(sequence INTEGER PRIMARY KEY AUTOINCREMENT,scope_key TEXT NOT NULL,request_key TEXT NULL,kind TEXT NOT NULL,reason TEXT NOT NULL,outcome TEXT NULL,occurred_at INTEGER NOT NULL);
CREATE INDEX IF NOT EXISTS runtime_request_protection_scope_events ON runtime_request_protection_events(scope_key,sequence);");tx.Commit();}
 /// <summary>
 /// Request keys are stored only as SHA-256 hex, so the raw key never reaches the database.
 /// </summary>
 private static void Run(SqliteConnection db,SqliteTransaction tx,string sql,params (string,object?)[] args){using var c=Store.Cmd(db,sql,args);c.Transaction=tx;c.ExecuteNonQuery();}private static string Hash(string value)=>Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));
 private static void Bounded(string value,int maximum){if(string.IsNullOrWhiteSpace(value)||value.Length>maximum||value.Any(char.IsControl))throw new ArgumentException("runtime_request_scope_invalid");}
 /// <summary>
 /// The scope key hashes a JSON array of all six fields, so field boundaries stay distinct:
 /// "a","bc" and "ab","c" produce different keys. Each field must be non-blank, within its length
 /// limit and free of control characters.
 /// </summary>
 private static string ScopeKey(RuntimeRequestScope scope){ArgumentNullException.ThrowIfNull(scope);Bounded(scope.Target,2048);Bounded(scope.CapabilityVersion,256);Bounded(scope.Channel,128);Bounded(scope.Action,2048);Bounded(scope.Environment,256);Bounded(scope.AuthorizationScope,256);return Hash(JsonSerializer.Serialize(new[]{scope.Target,scope.CapabilityVersion,scope.Channel,scope.Action,scope.Environment,scope.AuthorizationScope}));}
 private static long? NullableLong(SqliteDataReader row,int ordinal)=>row.IsDBNull(ordinal)?null:row.GetInt64(ordinal);
 /// <summary>
 /// A scope with no row starts as normal with zero counts.
 /// </summary>
 private static State Load(SqliteConnection db,SqliteTransaction tx,string scope){using var c=Store.Cmd(db,"SELECT state,reason,epoch,sample_count,failure_count,opened_at,cooldown_until,probe_lease_id,probe_expires_at,last_completed_at FROM runtime_request_protection_state WHERE scope_key=$scope",("$scope",scope));c.Transaction=tx;using var r=c.ExecuteReader();return r.Read()?new(scope,r.GetString(0),r.GetString(1),r.GetInt64(2),r.GetInt32(3),r.GetInt32(4),NullableLong(r,5),NullableLong(r,6),r.IsDBNull(7)?null:r.GetString(7),NullableLong(r,8),NullableLong(r,9)):new State(scope);}
 private static Request? Find(SqliteConnection db,SqliteTransaction tx,string scope,string request){using var c=Store.Cmd(db,"SELECT request_key,lease_id,epoch,is_probe,allowed,lease_expires_at,completed_at FROM runtime_request_protection_requests WHERE scope_key=$scope AND request_key=$key",("$scope",scope),("$key",request));c.Transaction=tx;using var r=c.ExecuteReader();return r.Read()?new(r.GetString(0),r.IsDBNull(1)?null:r.GetString(1),r.GetInt64(2),r.GetBoolean(3),r.GetBoolean(4),NullableLong(r,5),NullableLong(r,6)):null;}
 private static void Save(SqliteConnection db,SqliteTransaction tx,State state)=>Run(db,tx,@"INSERT INTO runtime_request_protection_state(scope_key,state,reason,epoch,sample_count,failure_count,opened_at,cooldown_until,probe_lease_id,probe_expires_at,last_completed_at) VALUES($scope,$state,$reason,$epoch,$samples,$failures,$opened,$cooldown,$probe,$until,$completed)
ON CONFLICT(scope_key) DO UPDATE SET state=$state,reason=$reason,epoch=$epoch,sample_count=$samples,failure_count=$failures,opened_at=$opened,cooldown_until=$cooldown,probe_lease_id=$probe,probe_expires_at=$until,last_completed_at=$completed",("$scope",state.Scope),("$state",state.Mode),("$reason",state.Reason),("$epoch",state.Epoch),("$samples",state.Samples),("$failures",state.Failures),("$opened",state.Opened),("$cooldown",state.Cooldown),("$probe",state.Probe),("$until",state.ProbeUntil),("$completed",state.Completed));
 private static void Event(SqliteConnection db,SqliteTransaction tx,string scope,string? request,string kind,string reason,long now,string? outcome=null)=>Run(db,tx,"INSERT INTO runtime_request_protection_events(scope_key,request_key,kind,reason,outcome,occurred_at) VALUES($scope,$key,$kind,$reason,$outcome,$now)",("$scope",scope),("$key",request),("$kind",kind),("$reason",reason),("$outcome",outcome),("$now",now));
 /// <summary>
 /// Each pause bumps the epoch, which makes every lease issued earlier stale. Opened keeps the
 /// first pause time across repeated pauses until a recovery clears it.
 /// </summary>
 private static State Pause(State state,string reason,long now,long until)=>state with{Mode="paused",Reason=reason,Epoch=checked(state.Epoch+1),Opened=state.Opened??now,Cooldown=until,Probe=null,ProbeUntil=null};
 /// <summary>
 /// Stored times are Unix milliseconds; null stays null.
 /// </summary>
 private static DateTimeOffset? Time(long? value)=>value.HasValue?DateTimeOffset.FromUnixTimeMilliseconds(value.Value):null;
 /// <summary>
 /// Runs entirely in one transaction so the duplicate check, the state change and the request
 /// insert cannot interleave with another caller. A request key is accepted once per scope; a
 /// repeat returns not admitted without touching state. An expired probe is first closed as
 /// interrupted and the scope re-paused with its cooldown ending now, so the same call may open a
 /// fresh probe.
 /// </summary>
 public RuntimeRequestLease Acquire(RuntimeRequestScope scope,string requestKey,bool allowReadOnlyProbe){string s=ScopeKey(scope);Bounded(requestKey,256);string key=Hash(requestKey);long now=clock.GetUtcNow().ToUnixTimeMilliseconds();using var db=store.Open();using var tx=db.BeginTransaction();if(Find(db,tx,s,key)!=null)return new(false,s,key,null,"request_already_recorded");var state=Load(db,tx,s);if(state.Mode=="probe"&&state.ProbeUntil<=now){using var p=Store.Cmd(db,"SELECT request_key FROM runtime_request_protection_requests WHERE scope_key=$scope AND lease_id=$lease AND completed_at IS NULL",("$scope",s),("$lease",state.Probe));p.Transaction=tx;if(p.ExecuteScalar()is string rk){Run(db,tx,"UPDATE runtime_request_protection_requests SET completed_at=$now,outcome='interrupted',valid_sample=0 WHERE scope_key=$scope AND request_key=$key AND completed_at IS NULL",("$now",now),("$scope",s),("$key",rk));Event(db,tx,s,rk,"lease_expired","probe_lease_expired",now,"interrupted");}state=Pause(state,"probe_lease_expired",now,now);Save(db,tx,state);}bool allowed=state.Mode=="normal";bool probe=false;string reason="available";if(state.Mode=="probe")reason="probe_in_flight";else if(state.Mode=="paused"){if(state.Cooldown>now)reason="cooldown";else if(!allowReadOnlyProbe)reason="read_only_probe_required";else{allowed=true;probe=true;reason="read_only_probe";}}string? lease=null;long? until=null;if(allowed){lease=Guid.NewGuid().ToString("N");until=checked(now+policy.ProbeLeaseSeconds*1000L);if(probe){state=state with{Mode="probe",Reason=reason,Epoch=checked(state.Epoch+1),Probe=lease,ProbeUntil=until};Save(db,tx,state);Event(db,tx,s,key,"probe_started",reason,now);}}Run(db,tx,"INSERT INTO runtime_request_protection_requests(scope_key,request_key,lease_id,epoch,is_probe,allowed,acquired_at,lease_expires_at,completed_at,outcome,valid_sample) VALUES($scope,$key,$lease,$epoch,$probe,$allowed,$now,$until,$completed,$outcome,0)",("$scope",s),("$key",key),("$lease",lease),("$epoch",state.Epoch),("$probe",probe?1:0),("$allowed",allowed?1:0),("$now",now),("$until",until),("$completed",allowed?null:now),("$outcome",allowed?null:"not_admitted"));Event(db,tx,s,key,allowed?"acquired":"not_admitted",reason,now);tx.Commit();return new(allowed,s,key,lease,reason);}
 /// <summary>
 /// Only these outcomes reflect target health; unauthorized, forbidden and invalid_input complete
 /// without counting as samples.
 /// </summary>
 private static bool HealthFailure(string outcome)=>outcome is "timeout" or "network" or "server_error";
 /// <summary>
 /// Only valid samples from the current epoch and the window count, so each pause or recovery
 /// starts counting afresh. Failures are timeout, network and server_error, the same set as
 /// HealthFailure; changing one without the other makes pauses disagree with the stored reason.
 /// </summary>
 private static (int Samples,int Failures) Counts(SqliteConnection db,SqliteTransaction tx,State state,long since){using var c=Store.Cmd(db,"SELECT count(*),COALESCE(sum(CASE WHEN outcome IN('timeout','network','server_error') THEN 1 ELSE 0 END),0) FROM runtime_request_protection_requests WHERE scope_key=$scope AND epoch=$epoch AND valid_sample=1 AND completed_at>=$since",("$scope",state.Scope),("$epoch",state.Epoch),("$since",since));c.Transaction=tx;using var r=c.ExecuteReader();r.Read();return checked(((int)r.GetInt64(0),(int)r.GetInt64(1)));}
 /// <summary>
 /// A completion counts only if the lease is unexpired, its epoch still matches and, for a probe,
 /// the scope is still probing under this lease id; otherwise it is recorded as ignored and never
 /// becomes a sample. A late rate-limited answer may still push out an existing rate-limit pause's
 /// cooldown, but only forward and only from a non-probe lease that has not yet expired.
 /// </summary>
 public void Complete(RuntimeRequestLease lease,string outcome,int? retryAfterSeconds=null){ArgumentNullException.ThrowIfNull(lease);if(outcome is not ("success" or "timeout" or "network" or "server_error" or "unauthorized" or "rate_limited" or "forbidden" or "invalid_input" or "interrupted")||retryAfterSeconds<0)throw new ArgumentException("runtime_request_outcome_invalid");if(!lease.Allowed||lease.LeaseId==null)return;long now=clock.GetUtcNow().ToUnixTimeMilliseconds();using var db=store.Open();using var tx=db.BeginTransaction();var row=Find(db,tx,lease.ScopeKey,lease.RequestKey);if(row!=null&&row.Allowed&&row.Lease==lease.LeaseId&&row.Completed==null){var state=Load(db,tx,lease.ScopeKey);bool stale=row.Until<=now||row.Epoch!=state.Epoch||row.Probe&&(state.Mode!="probe"||state.Probe!=lease.LeaseId);bool sample=!stale&&(outcome=="success"||HealthFailure(outcome));Run(db,tx,"UPDATE runtime_request_protection_requests SET completed_at=$now,outcome=$outcome,valid_sample=$sample WHERE scope_key=$scope AND request_key=$key AND completed_at IS NULL",("$now",now),("$outcome",outcome),("$sample",sample?1:0),("$scope",lease.ScopeKey),("$key",lease.RequestKey));Event(db,tx,lease.ScopeKey,lease.RequestKey,stale?"completion_ignored":"completed",stale?"lease_or_generation_expired":outcome,now,outcome);if(stale){if(!row.Probe&&row.Until>now&&outcome=="rate_limited"&&retryAfterSeconds.HasValue&&state.Mode=="paused"&&state.Reason=="rate_limited"&&state.Epoch>row.Epoch){long until=checked(now+Math.Max(1,retryAfterSeconds.Value)*1000L);if(!state.Cooldown.HasValue||until>state.Cooldown){state=state with{Cooldown=until};Save(db,tx,state);Event(db,tx,state.Scope,row.Key,"retry_after_extended","rate_limited",now,outcome);}}if(row.Probe&&state.Probe==lease.LeaseId&&state.Epoch==row.Epoch){state=Pause(state,"probe_lease_expired",now,checked(now+policy.CooldownSeconds*1000L));Save(db,tx,state);Event(db,tx,state.Scope,row.Key,"paused",state.Reason,now);}tx.Commit();return;}var counts=Counts(db,tx,state,checked(now-policy.WindowSeconds*1000L));state=state with{Samples=counts.Samples,Failures=counts.Failures,Completed=now};
 // A successful probe returns the scope to normal and bumps the epoch, so every sample from before
 // the pause falls out of Counts. Any rate limit, any probe that is not a success, or enough
 // failures within enough samples pauses again; for example with 3 samples and 3 failures in the
 // last 300 seconds under the default policy. Retry-After sets the cooldown but never shorter than
 // one second.
 if(row.Probe&&outcome=="success"){state=state with{Mode="normal",Reason="available",Epoch=checked(state.Epoch+1),Samples=0,Failures=0,Opened=null,Cooldown=null,Probe=null,ProbeUntil=null};Event(db,tx,state.Scope,row.Key,"recovered","probe_success",now);} else if(outcome=="rate_limited"||row.Probe||counts.Samples>=policy.MinimumSamples&&counts.Failures>=policy.FailureThreshold){string reason=outcome=="rate_limited"?"rate_limited":row.Probe&&!HealthFailure(outcome)?"probe_unconfirmed":"health_failures";int seconds=outcome=="rate_limited"?Math.Max(1,retryAfterSeconds??policy.CooldownSeconds):policy.CooldownSeconds;state=Pause(state,reason,now,checked(now+seconds*1000L));Event(db,tx,state.Scope,row.Key,"paused",reason,now);}else state=state with{Reason=outcome=="success"?"available":outcome};
 Save(db,tx,state);}tx.Commit();}
 /// <summary>
 /// Reads only and never saves, so an expired probe is reported as paused with cooldown now while
 /// stored state still says probe until the next Acquire. Counts are recomputed only in normal
 /// mode; paused and probe modes show the values stored at the last change.
 /// </summary>
 public RuntimeProtectionSummary Read(RuntimeRequestScope scope){string s=ScopeKey(scope);long now=clock.GetUtcNow().ToUnixTimeMilliseconds();using var db=store.Open();using var tx=db.BeginTransaction(true);var state=Load(db,tx,s);if(state.Mode=="normal"){var v=Counts(db,tx,state,checked(now-policy.WindowSeconds*1000L));state=state with{Samples=v.Samples,Failures=v.Failures};}if(state.Mode=="probe"&&state.ProbeUntil<=now)state=state with{Mode="paused",Reason="probe_lease_expired",Cooldown=now,ProbeUntil=null};return new(s,state.Mode,state.Reason,state.Samples,state.Failures,Time(state.Opened),Time(state.Cooldown),Time(state.ProbeUntil),Time(state.Completed));}
}
