/*
 * Enforces one run's request, byte and wall-time budget in SQLite tables shared by every
 * connection to the store. Every mutation takes the writer lock and then an immediate transaction,
 * so each decision and its write are atomic against other writers. Reserve admits a request from a
 * snapshot that counts settled bytes, unsettled allowances, unknown allowances and open plans.
 * Settle or MarkUnknown later changes how that request counts. Plans pre-reserve e2 capacity,
 * which later plan-backed reservations consume and ReleasePlan returns. Phases meter partition
 * wall time through phase_begin and phase_end events, with nested same-kind leases sharing one
 * open phase.
 */
using System.Data.Common;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using static DaldeLio.CatalogStore;
namespace DaldeLio;
public sealed class ProgrammaticBudget
{
 private readonly Store store; private readonly ProgrammaticRunConfig config; private readonly ProgrammaticWriter writer;
 /// <summary>
 /// At most one phase is open at a time, guarded by phaseGate; same-kind leases share it through
 /// References.
 /// </summary>
 private PhaseState? activePhase;
 internal Action? MeasurementChanged { get; set; }
 /// <summary>
 /// Runs after a phase event has been committed; exceptions from subscribers are swallowed so the
 /// recorded transition and activePhase stay consistent.
 /// </summary>
 private void ObservePhase(){ try { MeasurementChanged?.Invoke(); } catch {} }
 // Internal test integration point used to replace an ambiguous
 // settlement with deterministic success/failure or alternate content;
 // it is not public run configuration.
 public Action<string>? BeforeSettleFixture { get; set; }
 /// <summary>
 /// Used is the time already spent by earlier phases of this kind when the phase began. Clock
 /// measures only this phase.
 /// </summary>
 private sealed class PhaseState(string id,string kind,long used){internal string Id=id,Kind=kind;internal long Used=used;internal Stopwatch Clock=Stopwatch.StartNew();internal int References=1;}
 public sealed class PhaseLease:IDisposable{private readonly ProgrammaticBudget owner;private readonly string id;private bool disposed;internal PhaseLease(ProgrammaticBudget owner,string id){this.owner=owner;this.id=id;}
  /// <summary>
  /// The disposed flag keeps one lease from decrementing the shared reference count twice.
  /// </summary>
  public void Dispose(){if(disposed)return;disposed=true;owner.EndPhase(id);}
 }
 /// <summary>
 /// Guards activePhase and the read-then-write sequence on phase time; BeginPhase and EndPhase take
 /// the writer lock while holding it.
 /// </summary>
 private readonly object phaseGate=new();
 public ProgrammaticBudget(ProgrammaticCatalog catalog,ProgrammaticRunConfig config)
 {
  // OR IGNORE keeps the first batch row when a run id reopens. The count then matches that row
  // against the current limits and config hash. Example: restarting a run with MaxRequests raised
  // from 10 to 20 counts 0 and throws budget_config_changed before anything commits.
  config.Validate();this.config=config;store=catalog.Store;writer=catalog.Writer;
  using(writer.Enter()){using var db=store.Open();using var tx=db.BeginTransaction(deferred:false);
   DeepInspectionBudget.EnsureProgrammaticCaptureTables(db,tx);
   // Because of UNIQUE(run_id,request_id,kind) and the matching event_id hash, each kind of event
   // is stored at most once per id.
   Run(db,tx,"CREATE TABLE IF NOT EXISTS programmatic_budget_plans(plan_id TEXT PRIMARY KEY,run_id TEXT NOT NULL,profile_id TEXT NOT NULL,initial_requests INTEGER NOT NULL,initial_bytes INTEGER NOT NULL,remaining_requests INTEGER NOT NULL,remaining_bytes INTEGER NOT NULL,state TEXT NOT NULL);\r\nCREATE TABLE IF NOT EXISTS programmatic_budget_events(event_id TEXT PRIMARY KEY,run_id TEXT NOT NULL,request_id TEXT NOT NULL,kind TEXT NOT NULL,body_json TEXT NOT NULL,at TEXT NOT NULL,UNIQUE(run_id,request_id,kind));");
   var sha=Hash(Json.String(config));
   Run(db,tx,"INSERT OR IGNORE INTO normal_capture_batches VALUES($id,$requests,$bytes,$sha,$at)",("$id",config.RunId),("$requests",config.MaxRequests),("$bytes",config.MaxResponseBytes),("$sha",sha),("$at",DateTimeOffset.UtcNow.ToString("O")));
   Need(N(db,tx,"SELECT count(*) FROM normal_capture_batches WHERE id=$run AND max_requests=$requests AND max_bytes=$bytes AND allowlist_sha=$sha",("$run",config.RunId),("$requests",config.MaxRequests),("$bytes",config.MaxResponseBytes),("$sha",sha))==1,"budget_config_changed");
   tx.Commit();}
 }
 private static string Hash(string value)=>Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
 private static void Need(bool yes,string code){if(!yes)throw new ProgrammaticPolicyException(code);}
 /// <summary>
 /// A null scalar reads as 0.
 /// </summary>
 private static long N(SqliteConnection db,SqliteTransaction? tx,string sql,params (string,object?)[] values)=>Convert.ToInt64(Scalar(db,tx,sql,values)??0);
 /// <summary>
 /// A repeated event is ignored, so the first body and timestamp are kept.
 /// </summary>
 private void Event(SqliteConnection db,SqliteTransaction tx,string id,string kind,object body)
  =>Run(db,tx,"INSERT OR IGNORE INTO programmatic_budget_events VALUES($event,$run,$id,$kind,$body,$at)",("$event",Hash(config.RunId+"\n"+id+"\n"+kind)),("$run",config.RunId),("$id",id),("$kind",kind),("$body",Json.String(body)),("$at",DateTimeOffset.UtcNow.ToString("O")));
 /// <summary>
 /// Each request row of the run falls into exactly one class. Rows with a receipt count
 /// decoded_bytes. Unsettled rows count their allowance, as reserved or, in state unknown, as
 /// uncertain. Example: limit 1000, settled 300, reserved 200, uncertain 100, open plans 150 gives
 /// 250 remaining, floored at 0.
 /// </summary>
 private ProgrammaticBudgetSnapshot Snapshot(SqliteConnection db,SqliteTransaction? tx)
 {var values=new[]{("$run",(object?)config.RunId)};
  var requests=(int)N(db,tx,"SELECT count(*) FROM normal_capture_requests WHERE batch_id=$run",values);
  long Sum(string expression,string condition="1=1")=>N(db,tx,"SELECT coalesce(sum("+expression+"),0) FROM normal_capture_requests WHERE batch_id=$run AND "+condition,values);
  var actual=Sum("decoded_bytes","receipt_sha IS NOT NULL");var reserved=Sum("allowance","receipt_sha IS NULL AND state<>'unknown'");
  var uncertain=Sum("allowance","receipt_sha IS NULL AND state='unknown'");
  var planRequests=(int)N(db,tx,"SELECT coalesce(sum(remaining_requests),0) FROM programmatic_budget_plans WHERE run_id=$run AND state='reserved'",values);
  var planBytes=N(db,tx,"SELECT coalesce(sum(remaining_bytes),0) FROM programmatic_budget_plans WHERE run_id=$run AND state='reserved'",values);
  // The e2 reserved figure counts every unsettled e2 row, unknown ones included, so the
  // document-side subtractions elsewhere cover uncertain bytes too.
  var e2=(int)N(db,tx,"SELECT count(*) FROM normal_capture_requests WHERE batch_id=$run AND json_extract(grant_json,'$.sub_budget')='e2'",values);
  var e2Actual=Sum("decoded_bytes","receipt_sha IS NOT NULL AND json_extract(grant_json,'$.sub_budget')='e2'");
  var e2Reserved=Sum("allowance","receipt_sha IS NULL AND json_extract(grant_json,'$.sub_budget')='e2'");
  return new(requests,actual,reserved,uncertain,planRequests,planBytes,e2,e2Actual,e2Reserved,Math.Max(0,config.MaxResponseBytes-actual-reserved-uncertain-planBytes));
 }
 // Lock-free database observation. It never takes the request
 // writer lock and never inspects response bodies.
 public ProgrammaticBudgetSnapshot Snapshot(){using var db=store.Open();return Snapshot(db,null);}
 /// <summary>
 /// Any kind other than "e2" maps to the document partition. The result is null when no static
 /// partitions are configured.
 /// </summary>
 private ProgrammaticPartitionLimit? Limit(string kind)=>kind=="e2"?config.StaticPartitions?.E2:config.StaticPartitions?.Document;
 private long PhaseUsed(string kind)
 {
  // Pairs each phase_begin of the kind with its phase_end, if one exists.
  using var db=store.Open();using var command=Store.Cmd(db,"SELECT b.request_id,b.body_json,e.body_json FROM programmatic_budget_events b LEFT JOIN programmatic_budget_events e ON e.run_id=b.run_id AND e.request_id=b.request_id AND e.kind='phase_end' WHERE b.run_id=$run AND b.kind='phase_begin' AND json_extract(b.body_json,'$.sub_budget')=$kind",("$run",config.RunId),("$kind",kind));
  // The active phase adds its live clock. A begun phase with no end that is not active counts as
  // the whole wall limit, which leaves the partition exhausted.
  using var reader=command.ExecuteReader();long total=0;while(reader.Read())
   if(activePhase?.Id==reader.GetString(0))total+=activePhase.Clock.ElapsedMilliseconds;
   else if(reader.IsDBNull(2))return Limit(kind)!.WallSeconds*1000;
   else total+=JsonNode.Parse(reader.GetString(2))!["elapsed_ms"]!.GetValue<long>();
  return total;
 }
 public TimeSpan RemainingTime(string kind)
 {if(config.StaticPartitions is null)return TimeSpan.FromSeconds(config.MaxWallSeconds);
  // Example: a 60 s limit with 45,000 ms used leaves 15 s. Without partitions, the configured
  // MaxWallSeconds is returned unchanged.
  lock(phaseGate)return TimeSpan.FromMilliseconds(Math.Max(0,Limit(kind)!.WallSeconds*1000-PhaseUsed(kind)));}
 public PhaseLease? BeginPhase(string kind){Need(kind is "document" or "e2","invalid_budget_phase");
  // A same-kind request joins the open phase and gets a lease with the same id; a different kind
  // throws partition_phase_overlap.
  if(config.StaticPartitions is null)return null;lock(phaseGate){if(activePhase is not null){Need(activePhase.Kind==kind,"partition_phase_overlap");activePhase.References++;return new(this,activePhase.Id);}
   var used=PhaseUsed(kind);Need(used<Limit(kind)!.WallSeconds*1000,"partition_time_exhausted");var id="phase-"+Guid.NewGuid().ToString("N");
   using(writer.Enter()){using var db=store.Open();using var transaction=db.BeginTransaction(deferred:false);
    // remaining_ms records the time left when the phase began. activePhase is set only after this
    // event commits.
    Event(db,transaction,id,"phase_begin",new{kind,remaining_ms=Limit(kind)!.WallSeconds*1000-used});transaction.Commit();}
   activePhase=new(id,kind,used);ObservePhase();return new(this,id);}}
 private void EndPhase(string id){lock(phaseGate){Need(activePhase?.Id==id,"partition_phase_identity");
   // Only the last lease writes phase_end. Its elapsed_ms is what PhaseUsed later sums.
   if(--activePhase!.References>0)return;
   var elapsed=activePhase.Clock.ElapsedMilliseconds;
   using(writer.Enter()){using var db=store.Open();using var transaction=db.BeginTransaction(deferred:false);
    Event(db,transaction,id,"phase_end",new{kind=activePhase.Kind,elapsed_ms=elapsed});transaction.Commit();}
   activePhase=null;ObservePhase();}}
 public bool CanStartDocument()
 {var snapshot=Snapshot();if(snapshot.Requests+snapshot.PlanReservedRequests>=config.MaxRequests||snapshot.RemainingBytes==0)return false;
  var limit=Limit("document");if(limit is null)return true;
  // Document figures are totals minus e2: requests, settled bytes, and unsettled bytes including
  // unknown ones.
  return snapshot.Requests-snapshot.E2Requests<limit.Requests&&
   snapshot.ActualBytes-snapshot.E2ActualBytes+snapshot.ReservedBytes+snapshot.UncertainReservedBytes-snapshot.E2ReservedBytes<limit.Bytes&&
   RemainingTime("document")>TimeSpan.Zero;}
 /// <summary>
 /// Shared by the read-only CanReserveRequest and by Reserve. It returns null when capacity is
 /// lacking and throws on invalid input.
 /// </summary>
 private ProgrammaticPermit? PermitDecision(SqliteConnection db,SqliteTransaction tx,string requestId,int desired,string subBudget,string? planId)
 {
  Need(!string.IsNullOrWhiteSpace(requestId)&&requestId.Length<=200&&desired>=0&&subBudget is "document" or "e2","invalid_budget_request");
  // An existing id is a replay. It returns the stored allowance and state with no capacity check.
  // The same id under another run or sub-budget throws request_id_conflict.
  using(var prior=Store.Cmd(db,"SELECT batch_id,allowance,state,json_extract(grant_json,'$.sub_budget') FROM normal_capture_requests WHERE id=$id",("$id",requestId))){prior.Transaction=tx;
   using var reader=prior.ExecuteReader();if(reader.Read()){
    Need(reader.GetString(0)==config.RunId&&reader.GetString(3)==subBudget,"request_id_conflict");
    return new(requestId,reader.GetInt32(1),subBudget,reader.GetString(2),true);}}
  var snapshot=Snapshot(db,tx);long planAllowance=0;
  // A plan backs only e2 requests. It must be reserved in this run and have at least one request
  // left, or no permit is given.
  if(planId is not null){Need(subBudget=="e2","invalid_budget_plan");using var plan=Store.Cmd(db,"SELECT remaining_requests,remaining_bytes FROM programmatic_budget_plans WHERE plan_id=$id AND run_id=$run AND state='reserved'",("$id",planId),("$run",config.RunId));plan.Transaction=tx;using var reader=plan.ExecuteReader();if(!reader.Read()||reader.GetInt32(0)<1)return null;planAllowance=reader.GetInt64(1);}
  // Plan requests already sit in PlanReservedRequests, so a plan-backed request discounts its own
  // one. Example: cap 10, 6 rows, 4 planned: a plain request is refused at 10, a plan request
  // passes at 9.
  if(snapshot.Requests+snapshot.PlanReservedRequests-(planId is null?0:1)>=config.MaxRequests)return null;
  // RemainingBytes already excludes plan bytes, so the plan's own remaining bytes are added back.
  var allowance=snapshot.RemainingBytes+(planId is null?0:planAllowance);
  if(subBudget=="e2"){
   // All plan-reserved requests and bytes count as e2, because plans are only created against e2
   // limits.
   if(snapshot.E2Requests+snapshot.PlanReservedRequests-(planId is null?0:1)>=(Limit("e2")?.Requests??config.MaxE2Requests))return null;
   allowance=Math.Min(allowance,(Limit("e2")?.Bytes??config.MaxE2Bytes)-snapshot.E2ActualBytes-snapshot.E2ReservedBytes-snapshot.PlanReservedBytes+(planId is null?0:planAllowance));
  }else{var document=Limit("document");if(document is not null){
   if(snapshot.Requests-snapshot.E2Requests>=document.Requests)return null;
   allowance=Math.Min(allowance,document.Bytes-(snapshot.ActualBytes-snapshot.E2ActualBytes)-(snapshot.ReservedBytes+snapshot.UncertainReservedBytes-snapshot.E2ReservedBytes));}}
  // A plan-backed request can never exceed its plan's remaining bytes.
  if(planId is not null)allowance=Math.Min(allowance,planAllowance);
  // Negative allowances clamp to 0 and huge ones to int.MaxValue before the minimum with desired.
  // Example: desired 500 and allowance 120 grant 120.
  var granted=(int)Math.Min(desired,Math.Max(0,Math.Min(int.MaxValue,allowance)));
  // A zero desired amount gets a zero permit; otherwise at least one byte must be grantable.
  return desired<=0||granted>=1?new(requestId,granted,subBudget,"in_flight",false):null;
 }
 internal bool CanReserveRequest(string requestId,int desired,string subBudget,string? planId)
 {using var db=store.Open();using var tx=db.BeginTransaction(deferred:true);return PermitDecision(db,tx,requestId,desired,subBudget,planId)is not null;}
 internal bool PhaseIsRunning(string kind)
 {lock(phaseGate)return activePhase?.Kind==kind;}
 public ProgrammaticPermit? Reserve(string requestId,int desired,string subBudget="document",string? planId=null)
 {using(writer.Enter()){using var db=store.Open();using var tx=db.BeginTransaction(deferred:false);
  var result=PermitDecision(db,tx,requestId,desired,subBudget,planId);if(result is null)return null;
  // A replay writes nothing.
  if(result.Replay){tx.Commit();return result;}
  var allowance=result.Allowance;
  // The sub_budget inside grant_json is what Snapshot and replay detection read back.
  var grant=Json.String(new{schema="pelnoro.programmatic-fixture-permit.v1",batch_id=config.RunId,sub_budget=subBudget,plan_id=planId,allowance});
  Run(db,tx,"INSERT INTO normal_capture_requests(id,batch_id,grant_sha,grant_json,state,allowance,admitted_at) VALUES($id,$run,$sha,$grant,'in_flight',$allowance,$at)",("$id",requestId),("$run",config.RunId),("$sha",Hash(grant)),("$grant",grant),("$allowance",allowance),("$at",DateTimeOffset.UtcNow.ToString("O")));
  // The plan shrinks by the granted allowance and one request.
  if(planId is not null)Run(db,tx,"UPDATE programmatic_budget_plans SET remaining_requests=remaining_requests-1,remaining_bytes=remaining_bytes-$bytes WHERE plan_id=$id",("$id",planId),("$bytes",allowance));
  Event(db,tx,requestId,"reserve",new{allowance,sub_budget=subBudget,plan_id=planId});
  tx.Commit();return result;
 }
}
 public void Settle(string requestId,long actual,string outcome,JsonObject? receipt=null)
 {using(writer.Enter())
  {
 // Must precede SQLite BEGIN IMMEDIATE, because the delivery adapter
 // waits for already reserved bounded work to leave its synchronous
 // handler and is therefore not running while this hook gates itself.
 BeforeSettleFixture?.Invoke(requestId);
 using var db=store.Open();using var tx=db.BeginTransaction(deferred:false);
 int allowance;string?existing;
 using(var command=Store.Cmd(db,"SELECT allowance,receipt_sha FROM normal_capture_requests WHERE id=$id AND batch_id=$run",("$id",requestId),("$run",config.RunId)))
 {command.Transaction=tx;using var reader=command.ExecuteReader();Need(reader.Read(),"request_not_reserved");allowance=reader.GetInt32(0);existing=reader.IsDBNull(1)?null:reader.GetString(1);}
 // Example: allowance 500 with actual 320 settles and releases 180; actual 501 throws.
 Need(actual>=0&&actual<=allowance,"settlement_exceeds_allowance");
 // The protocol receipt is already canonical and content addressed.
 // Store an included clone so later producer mutations cannot change the
 // authoritative copy or its digest.
 var body=SettlementReceipt(requestId,actual,outcome,receipt);
 var text=body.ToJsonString(Json.Options);
 var hash=Hash(text);
 // A retry with an identical receipt commits as a no-op; a different receipt throws
 // settlement_conflict.
 if(existing is not null){Need(existing==hash,"settlement_conflict");tx.Commit();return;}
 // From now on Snapshot counts decoded_bytes instead of the allowance.
 Run(db,tx,"UPDATE normal_capture_requests SET state=$state,decoded_bytes=$bytes,requests=1,receipt_sha=$sha,receipt_json=$body WHERE id=$id",("$state",outcome),("$bytes",actual),("$sha",hash),("$body",text),("$id",requestId));
 Event(db,tx,requestId,"settle",new{actual,released=allowance-actual,outcome});tx.Commit();
 }}
 // A protocol receipt gets an unconditional outer provenance. A caller
 // may never make the embedded actual differ from the immutable request
 // settlement, but ordinary bytes/outcome validators cannot be bypassed.
 public static JsonObject SettlementReceipt(string id,long actual,string outcome,JsonObject? receipt)
 {var result=receipt?.DeepClone().AsObject()??new JsonObject();
  result["request_id"]=id;result["actual_bytes"]=actual;result["outcome"]=outcome;return result;}
 public void MarkUnknown(string requestId,long observedBytes=0)
 {using(writer.Enter()){using var db=store.Open();using var tx=db.BeginTransaction(deferred:false);
  // Only unsettled rows change. Their allowance moves from reserved to uncertain, so it still
  // counts against RemainingBytes. Decoded bytes never decrease. The event is written even when no
  // row matched, but only once per request.
  Run(db,tx,"UPDATE normal_capture_requests SET state='unknown',decoded_bytes=max(coalesce(decoded_bytes,0),$observed) WHERE id=$id AND batch_id=$run AND receipt_sha IS NULL",("$id",requestId),("$run",config.RunId),("$observed",observedBytes));Event(db,tx,requestId,"unknown",new{released=true,observed_bytes=observedBytes});tx.Commit();}}
 /// <summary>
 /// Returns null for an unknown or unsettled request.
 /// </summary>
 public JsonObject? Receipt(string requestId){using var db=store.Open();var text=Scalar(db,null,"SELECT receipt_json FROM normal_capture_requests WHERE id=$id AND batch_id=$run",("$id",requestId),("$run",config.RunId))as string;return text is null?null:JsonNode.Parse(text)!.AsObject();}
 /// <summary>
 /// Holds one allowance per planned request; NewPlan carries the totals.
 /// </summary>
 private sealed record PlanSpec(string Id,string Profile,int[] Allowances);
 private sealed record NewPlan(string Id,string Profile,int Requests,long Bytes);
 /// <summary>
 /// Checks a batch of specs cumulatively. Any failing spec returns null, and the caller then writes
 /// nothing.
 /// </summary>
 private List<NewPlan>? PlanDecision(SqliteConnection db,SqliteTransaction tx,PlanSpec[] specs)
 {var snapshot=Snapshot(db,tx);var profiles=new HashSet<string>(StringComparer.Ordinal);
  var existing=new Dictionary<string,(int Requests,long Bytes,string State)>(StringComparer.Ordinal);
  using(var command=Store.Cmd(db,"SELECT plan_id,profile_id,initial_requests,initial_bytes,state FROM programmatic_budget_plans WHERE run_id=$run",("$run",config.RunId))){command.Transaction=tx;using var reader=command.ExecuteReader();
   while(reader.Read()){profiles.Add(reader.GetString(1));existing.Add(reader.GetString(0),(reader.GetInt32(2),reader.GetInt64(3),reader.GetString(4)));}}
  var created=new List<NewPlan>();var requests=snapshot.PlanReservedRequests;var reservedBytes=snapshot.PlanReservedBytes;var remainingBytes=snapshot.RemainingBytes;
  foreach(var spec in specs){
   Need(spec.Allowances.Length>0&&spec.Allowances.All(n=>n>=0),"invalid_budget_plan");
   var addedRequests=spec.Allowances.Length;var addedBytes=spec.Allowances.Sum(n=>(long)n);
   if(existing.TryGetValue(spec.Id,out var old)){
    // A known id must repeat the same totals. A still-reserved match is skipped, since Snapshot
    // already counts it.
    Need(old.Requests==addedRequests&&old.Bytes==addedBytes,"budget_plan_conflict");
    // A reserve-only head changes no settled HTTP evidence. Make such an
    // idempotent admission read-only instead of advancing its clock
    // revision and falsely implying that a request state changed.
    if(old.State!="reserved")return null;
    continue;}
   // A protocol sequence is admitted atomically: accepting it must not
   // starve the planned session cleanup of E2 capacity.
   if((!profiles.Contains(spec.Profile)&&profiles.Count>=config.MaxE2Profiles)||
      snapshot.Requests+requests+addedRequests>config.MaxRequests||
      snapshot.E2Requests+requests+addedRequests>(Limit("e2")?.Requests??config.MaxE2Requests)||
      addedBytes>remainingBytes||
      snapshot.E2ActualBytes+snapshot.E2ReservedBytes+reservedBytes+addedBytes>(Limit("e2")?.Bytes??config.MaxE2Bytes))return null;
   profiles.Add(spec.Profile);requests+=addedRequests;reservedBytes+=addedBytes;remainingBytes-=addedBytes;
   // A later duplicate id in the same batch is matched here as an existing plan.
   existing.Add(spec.Id,(addedRequests,addedBytes,"reserved"));
   created.Add(new(spec.Id,spec.Profile,addedRequests,addedBytes));
  }
  // An empty list means every spec already exists; callers commit without creating plans.
  return created;
 }
 private void ApplyPlans(SqliteConnection db,SqliteTransaction tx,List<NewPlan> plans)
 {foreach(var plan in plans){
   Run(db,tx,"INSERT INTO programmatic_budget_plans VALUES($id,$run,$profile,$requests,$bytes,$requests,$bytes,'reserved')",("$id",plan.Id),("$run",config.RunId),("$profile",plan.Profile),("$requests",plan.Requests),("$bytes",plan.Bytes));
   Event(db,tx,plan.Id,"reserve_plan",new{plan.Requests,bytes=plan.Bytes,plan.Profile});}}
 /// <summary>
 /// Non-cleanup steps form the primary plan and session_cleanup steps the cleanup plan. Each side
 /// needs at least one step, or PlanDecision throws invalid_budget_plan.
 /// </summary>
 private PlanSpec[] ProtocolPlanSpecs(string primary,string cleanup,string profileId,ProgrammaticProtocolStep[] plan)
  =>
  [new(primary,profileId,[.. plan.Where(p=>p.Name!="session_cleanup").Select(p=>p.ResponseAllowance)]),
   new(cleanup,profileId,[.. plan.Where(p=>p.Name=="session_cleanup").Select(p=>p.ResponseAllowance)])];
 internal bool CanEnterPhase(string kind)
 { if(config.StaticPartitions is null)return true;
  // A precheck only; BeginPhase enforces overlap itself.
  lock(phaseGate)return activePhase is null||activePhase.Kind==kind;}
 internal bool CanReserveProtocolPlans(string primary,string cleanup,string profileId,ProgrammaticProtocolStep[] plan)
 {if(RemainingTime("e2").TotalMilliseconds<plan.Sum(p=>p.TimeBudgetMilliseconds))return false;using var db=store.Open();using var tx=db.BeginTransaction(deferred:true);return PlanDecision(db,tx,ProtocolPlanSpecs(primary,cleanup,profileId,plan))!=null;}
 /// <summary>
 /// Each distinct event raises the count, while idempotent replays add none. A changed value
 /// therefore signals progress.
 /// </summary>
 internal long ObservationRevision(){using var db=store.Open();return N(db,null,"SELECT count(*) FROM programmatic_budget_events WHERE run_id=$run",("$run",config.RunId));}
 public bool ReservePlan(string planId,string profileId,int[] allowances)
 {using(writer.Enter()){using var db=store.Open();using var tx=db.BeginTransaction(deferred:false);
  // A refused plan returns false and writes nothing.
  var created=PlanDecision(db,tx,new PlanSpec[]{new(planId,profileId,allowances)});if(created is null)return false;
  ApplyPlans(db,tx,created);
  tx.Commit();return true;}}
 // Exact V2 fixture admission. Only numeric fixture allowances, counters,
 // and a catalog digest are retained; response bodies are not fixture inputs.
 public bool ReserveProtocolPlans(string primary,string cleanup,string profileId,ProgrammaticProtocolStep[] plan)
 {var required=plan.Sum(p=>p.TimeBudgetMilliseconds);if(RemainingTime("e2").TotalMilliseconds<required)return false;
 using(writer.Enter()){using var db=store.Open();using var tx=db.BeginTransaction(deferred:false);
  var created=PlanDecision(db,tx,ProtocolPlanSpecs(primary,cleanup,profileId,plan));if(created is null)return false;
  ApplyPlans(db,tx,created);
  // Keyed by the primary plan id, so a repeated admission logs once.
  Event(db,tx,primary,"reserve_sequence_time",new{sub_budget="e2",phase_id=activePhase?.Id,required_ms=required,catalog_sha="2025-06-18"});
  tx.Commit();return true;}}
 public void ReleasePlan(string planId)
 {using(writer.Enter()){using var db=store.Open();using var tx=db.BeginTransaction(deferred:false);
  // Only a reserved plan of this run changes. Zeroing it stops Snapshot from counting it, while
  // requests already made through it keep counting as rows.
  Run(db,tx,"UPDATE programmatic_budget_plans SET remaining_requests=0,remaining_bytes=0,state='released' WHERE plan_id=$id AND run_id=$run AND state='reserved'",("$id",planId),("$run",config.RunId));
  Event(db,tx,planId,"release_plan",new{unused_released=true});
  tx.Commit();}}
}
