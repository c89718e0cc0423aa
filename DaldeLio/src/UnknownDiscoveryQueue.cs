/*
 * Runs a maintainer-only queue of discovery tasks in SQLite: requests are enqueued with
 * deduplication and cooldown-based new cycles, claimed under a per-day limit with a time-limited
 * lease, then executed once, either over HTTP search pages or from a fixture. Every write step
 * opens its own transaction and first calls Fenced, so a cancelled, recovered or expired lease
 * cannot add results. HTTP sends are reserved in a per-task JSON journal before they go out, and
 * are charged against persisted attempt, byte and wall-clock budgets. Unconfirmed sends are never
 * retried, and a later cycle can resume from the parent cycle's recorded page continuation.
 * Terminal states also close the matching budget reservation row.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
namespace DaldeLio;
public sealed class UnknownDiscoveryQueue {
 /// <summary>
 /// origin is passed to every catalog call that scopes visibility, and clock supplies both journal
 /// timestamps and the millisecond Now used for leases, deadlines and cooldowns.
 /// </summary>
 private readonly Store store; private readonly CatalogStore catalog; private readonly string origin; private readonly TimeProvider clock;
 private readonly UnknownDiscoveryHttpLimits limits;
 public const string Maintainer="pelnoro-discovery-maintainer";
 /// <summary>
 /// Reads the task's HTTP journal. A JSON null deserializes to an empty array, so a task that has
 /// made no sends yields zero attempts.
 /// </summary>
 private static DiscoveryHttpAttempt[] HttpJournal(SqliteConnection db,SqliteTransaction tx,string id)=>JsonSerializer.Deserialize<DiscoveryHttpAttempt[]>((string)Scalar(db,tx,"SELECT http_journal_json FROM unknown_discovery_tasks WHERE id=$id",("$id",id))!,Json.Options)??[];
 /// <summary>
 /// A confirmed attempt is charged its actual decoded bytes, and an unconfirmed one its whole
 /// allowance. For example, a still-reserved attempt with allowance 1000 and 200 decoded bytes
 /// costs 1000, while a confirmed one with 200 decoded bytes costs 200.
 /// </summary>
 private static long Charged(DiscoveryHttpAttempt[] journal)=>journal.Sum(a=>a.BytesConfirmed?(long)a.DecodedBytes:(long)a.ByteAllowance);
 /// <summary>
 /// Rewrites the whole journal and also denormalizes its length and the summed decoded bytes into
 /// columns, so readers do not need to parse the JSON.
 /// </summary>
 private static void SaveHttp(SqliteConnection db,SqliteTransaction tx,string id,DiscoveryHttpAttempt[] journal)=>Run(db,tx,"UPDATE unknown_discovery_tasks SET http_journal_json=$json,http_attempts=$count,decoded_bytes=$bytes WHERE id=$id",("$json",Json.String(journal)),("$count",journal.Length),("$bytes",journal.Sum(a=>(long)a.DecodedBytes)),("$id",id));
 /// <summary>
 /// Called from BeforeRequest for every send, including each redirect hop. It returns the 1-based
 /// ordinal that the later byte, completion and document callbacks use as an index into the
 /// journal.
 /// </summary>
 private int ReserveHttp(DiscoveryLease lease,UnknownDiscoveryQuery query,UnknownDiscoveryHttpAdapter adapter,string topic,string url,Stopwatch elapsed) {
  adapter.RequireSearchUrl(query,topic,url);
  // This checks the in-process stopwatch first, so an exhausted window throws without opening the
  // database.
  if(elapsed.Elapsed>=limits.MaximumWall) throw new ApiFault(429,"discovery_wall_budget","The whole discovery window is exhausted; no further request sent.");
  using var db=store.Open(); using var tx=db.BeginTransaction();
  // Fencing and the visibility check run inside the same transaction that appends the attempt, so
  // a lease lost in between cannot still reserve a send.
  Fenced(db,tx,lease); catalog.DiscoveryVisibility(db,tx,lease.TaskId,origin);
  var journal=HttpJournal(db,tx,lease.TaskId);
  // The persisted deadline was written when execution started, and it bounds the run even if the
  // stopwatch and the cancellation timer disagree.
  if(Now>=Count(db,tx,"SELECT http_deadline_ms FROM unknown_discovery_tasks WHERE id=$id",("$id",lease.TaskId))) throw new ApiFault(429,"discovery_wall_budget","The persisted discovery deadline is exhausted.");
  if(journal.Length>=limits.MaximumHttpAttempts) throw new ApiFault(429,"discovery_http_budget","The cumulative HTTP budget includes all queries, pages, redirects and failed sends.");
  // Example: with a 10,000,000 byte limit and 3,000,000 already charged, the new attempt's
  // allowance is 7,000,000.
  var remaining=limits.MaximumDecodedBytes-Charged(journal);
  if(remaining<=0) throw new ApiFault(429,"discovery_byte_budget","No decoded-byte allowance remains; unknown reservations are retained.");
  // The ordinal is journal.Length+1, so ordinals stay contiguous from 1, and the callbacks below
  // can index the journal with ordinal-1.
  var attempt=new DiscoveryHttpAttempt(journal.Length+1,query.QueryId,url,(int)remaining,clock.GetUtcNow());
  SaveHttp(db,tx,lease.TaskId,[..journal,attempt]); tx.Commit(); return attempt.Ordinal;
 }
 /// <summary>
 /// Uses a deferred transaction and only reads. Once an attempt is no longer reserved, its
 /// remaining allowance reports 0.
 /// </summary>
 private int RemainingHttpBytes(DiscoveryLease lease,int ordinal) { using var db=store.Open(); using var tx=db.BeginTransaction(true); Fenced(db,tx,lease); var j=HttpJournal(db,tx,lease.TaskId); var a=j.Single(a=>a.Ordinal==ordinal); return a.Outcome=="reserved"?a.ByteAllowance-a.DecodedBytes:0; }
 private void AddHttpBytes(DiscoveryLease lease,int ordinal,int bytes) {
   using var db=store.Open(); using var tx=db.BeginTransaction(); Fenced(db,tx,lease); var j=HttpJournal(db,tx,lease.TaskId); var a=j.Single(a=>a.Ordinal==ordinal);
   // Example: an allowance of 1000 with 900 already decoded accepts at most 100 more bytes, so a
   // report of 200 throws 409. The catch in RunHttpAsync rethrows 409 faults, which aborts the
   // whole run.
   if(bytes<0||a.Outcome!="reserved"||bytes>a.ByteAllowance-a.DecodedBytes) throw new ApiFault(409,"discovery_http_accounting","Decoded bytes do not fit the durable request reservation.");
   j[ordinal-1]=a with{DecodedBytes=a.DecodedBytes+bytes}; SaveHttp(db,tx,lease.TaskId,j); tx.Commit(); }
 private void CompleteHttp(DiscoveryLease lease,int ordinal,PublicSourceAttemptResult result) {
  using var db=store.Open(); using var tx=db.BeginTransaction(); Fenced(db,tx,lease); var j=HttpJournal(db,tx,lease.TaskId); var a=j.Single(a=>a.Ordinal==ordinal);
  // Completion must name the reserved URL, must find the attempt still reserved, and may only keep
  // or raise the decoded count within the allowance.
  if(a.Url!=result.Url||a.Outcome!="reserved"||result.DecodedBytes<a.DecodedBytes||result.DecodedBytes>a.ByteAllowance) throw new ApiFault(409,"discovery_http_accounting","Completion does not match the durable send reservation.");
  // Only an "interrupted" outcome leaves BytesConfirmed false, so Charged keeps billing that
  // attempt its full allowance.
  j[ordinal-1]=a with{DecodedBytes=result.DecodedBytes,HttpStatus=result.HttpStatus,Outcome=result.Outcome,Error=result.Error,RedirectUrl=result.RedirectUrl,BytesConfirmed=result.Outcome!="interrupted",CompletedAt=clock.GetUtcNow(),FailureDiagnostic=result.FailureDiagnostic is null?null:PublicSourceFailureDiagnostics.Normalize(result.FailureDiagnostic)};
  SaveHttp(db,tx,lease.TaskId,j); tx.Commit(); }
 private void RecordHttpDocument(DiscoveryLease lease,int ordinal,PublicSourceRead read) {
  using var db=store.Open(); using var tx=db.BeginTransaction(); Fenced(db,tx,lease); var j=HttpJournal(db,tx,lease.TaskId); var a=j.Single(a=>a.Ordinal==ordinal);
  // After redirects, ordinal points at the last reserved send. That send's URL must equal the
  // document's final URL, and its confirmed byte count must equal the read's.
  if(!a.BytesConfirmed||a.Url!=read.Document.FinalUrl||a.DecodedBytes!=read.DecodedBytes) throw new ApiFault(409,"discovery_http_accounting","Search document does not match the final request receipt.");
  j[ordinal-1]=a with{DocumentSha256=read.Sha256}; SaveHttp(db,tx,lease.TaskId,j); tx.Commit(); }
 /// <summary>
 /// True only for a non-empty journal whose every attempt ended blocked before connecting, under a
 /// source-policy private-address diagnostic with an ApiFault in its chain. RunHttpAsync then skips
 /// the cooldown, because no request reached a source.
 /// </summary>
 private static bool AllBlockedBeforeConnect(DiscoveryHttpAttempt[] journal)=>journal.Length>0&&journal.All(a=>
   a.Outcome=="blocked_before_connect"&&a.HttpStatus is null&&a.DecodedBytes==0&&a.BytesConfirmed&&a.CompletedAt is not null&&a.RedirectUrl is null&&a.DocumentSha256 is null
   &&a.FailureDiagnostic is {SchemaVersion:"pelnoro.source-failure-diagnostic.v1",Category:"source_policy",GuardCode:"source_private_address",ChainTruncated:false,UninspectedAggregateBranches:false}d
   &&d.Chain.Any(n=>n.Type=="ApiFault"));
 /// <summary>
 /// Marks execution started once, then runs each planned query page by page. Each page's sends are
 /// journaled through the callbacks, its leads are stored and its query row is updated. Finally the
 /// run settles the task status, cooldown and budget row.
 /// </summary>
 public async Task<JsonObject> RunHttpAsync(string actor,DiscoveryLease lease,UnknownDiscoveryHttpAdapter adapter,CancellationToken token=default)
 {
  Actor(actor); ArgumentNullException.ThrowIfNull(adapter); UnknownDiscoveryQuery[] plan; string topic;
  using(var db=store.Open()) {
   // A task that is no longer running returns its stored record marked as a cached receipt, so
   // repeating the call sends nothing.
   using var tx=db.BeginTransaction(); var state=Fenced(db,tx,lease,true); if(state!="running"){var rec=catalog.DiscoveryTask(db,tx,lease.TaskId,origin);rec["cached_receipt"]=true;rec["new_candidates_this_operation"]=0;tx.Commit();return rec;}
   catalog.DiscoveryVisibility(db,tx,lease.TaskId,origin);
   // execution_started is set in this same transaction below. A second call on a still-running
   // task therefore fails here instead of resending requests whose outcome is unknown.
   if(Count(db,tx,"SELECT execution_started FROM unknown_discovery_tasks WHERE id=$id",("$id",lease.TaskId))!=0) throw new ApiFault(409,"discovery_execution_exists","An execution already began; read or recover its receipt, never resend unknown requests.");
   plan=JsonSerializer.Deserialize<UnknownDiscoveryQuery[]>((string)Scalar(db,tx,"SELECT plan_json FROM unknown_discovery_tasks WHERE id=$id",("$id",lease.TaskId))!,Json.Options)!;
   topic=(string)Scalar(db,tx,"SELECT topic FROM unknown_discovery_tasks WHERE id=$id",("$id",lease.TaskId))!;
   // Limits and the absolute deadline are stored with the task, so later checks and BudgetTerminal
   // use the values in force at start. transport_kind selects BudgetTerminal's HTTP accounting
   // branch.
   Run(db,tx,"UPDATE unknown_discovery_tasks SET execution_started=1,transport_kind=$kind,http_limit=$http,byte_limit=$bytes,wall_ms=$wall,http_started_ms=$now,http_deadline_ms=$deadline WHERE id=$id",("$kind",adapter.SocketFreeFixture?"socket_free_http_fixture":"public_search_http"),("$http",limits.MaximumHttpAttempts),("$bytes",limits.MaximumDecodedBytes),("$wall",(long)limits.MaximumWall.TotalMilliseconds),("$now",Now),("$deadline",Now+(long)limits.MaximumWall.TotalMilliseconds),("$id",lease.TaskId)); tx.Commit();
  }
  // Cancels on the caller's token or after MaximumWall. It is disposed in the finally block even
  // when a 409 escapes.
  var deadline=CancellationTokenSource.CreateLinkedTokenSource(token);
  try {
   // failures counts queries or pages that ended incomplete. stopped halts the remaining queries
   // after a cancellation or a 429 budget fault.
   deadline.CancelAfter(limits.MaximumWall); var elapsed=Stopwatch.StartNew(); int failures=0,ordinal=0; bool interrupted=false,stopped=false; string? stopReason=null;
   foreach(var query in plan) {
    if(stopped) break;
    // The query row is committed as reserved before any request, so an interruption still leaves a
    // visible trace of the query.
    using(var db=store.Open()){using var tx=db.BeginTransaction(); Fenced(db,tx,lease); Run(db,tx,"INSERT INTO unknown_discovery_queries VALUES($task,$query,'reserved',NULL,NULL)",("$task",lease.TaskId),("$query",query.QueryId)); tx.Commit();}
    // Per-query state: visited URLs for loop detection, leads seen so far across pages, and the
    // page document hashes that make up the query receipt.
    string? next=null; HashSet<string> visited=new(StringComparer.Ordinal); int raw=0; List<string> pageHashes=[]; bool complete=true;
    try {
     next=SearchStart(lease,query,topic,adapter);
     while(next is not null && raw<query.MaximumRawLeads){
      // A repeated URL raises a 422. The catch below records the query as unknown and moves on to
      // the next query.
      if(!visited.Add(next)) throw new ApiFault(422,"discovery_page_loop","Search pagination repeated an already observed URL.");
      // Reset per page, so the callbacks only ever refer to attempts that BeforeRequest reserved
      // for this page.
      ordinal=0;
      // Per-request reads are capped at the smaller of the task byte limit and 5 MiB (5,242,880
      // bytes). Each callback writes its step of the send to the journal.
      var options=new PublicSourceReadOptions{
       DistinguishPreconnectBlock=true,MaxDecodedBytes=Math.Min(limits.MaximumDecodedBytes,5*1024*1024),
       BeforeRequest=u=>{deadline.Token.ThrowIfCancellationRequested();ordinal=ReserveHttp(lease,query,adapter,topic,u,elapsed);},
       RemainingDecodedBytes=()=>RemainingHttpBytes(lease,ordinal),
       OnDecodedBytes=n=>{if(elapsed.Elapsed>=limits.MaximumWall) throw new ApiFault(429,"discovery_wall_budget","Whole-operation deadline exhausted.");AddHttpBytes(lease,ordinal,n);},
       OnRequestCompleted=r=>CompleteHttp(lease,ordinal,r)};
      // The adapter is asked for no more than the leads still allowed for this query.
      var page=await adapter.ReadPageAsync(query,topic,next,query.MaximumRawLeads-raw,options,deadline.Token);
      RecordHttpDocument(lease,ordinal,page.Read);
      pageHashes.Add(page.Read.Sha256);
      using(var db=store.Open()){using var tx=db.BeginTransaction();Fenced(db,tx,lease);catalog.DiscoveryVisibility(db,tx,lease.TaskId,origin);
       foreach(var item in page.Items){
        // raw counts every item, rejected ones included. An item without a rejection reason or a
        // lead is recorded as an invalid search item.
        raw++; string? id=null; var disposition="rejected:"+(item.Rejection??"invalid_public_search_item");
        // DiscoveryCandidate reports whether the lead created a candidate, and the disposition
        // distinguishes new candidates from repeats.
        if(item.Lead is {} lead){bool created;id=catalog.DiscoveryCandidate(db,tx,lead,lease.TaskId,origin,out created);disposition=created?"new_candidate":"duplicate_candidate";}
        Run(db,tx,"INSERT INTO unknown_discovery_leads VALUES($task,$query,$ordinal,$sha,$candidate,$disposition)",("$task",lease.TaskId),("$query",query.QueryId),("$ordinal",raw),("$sha",item.RawSha256),("$candidate",id!),("$disposition",disposition));
       }complete&=page.Complete; var queryLimited=page.NextUrl is not null&&raw>=query.MaximumRawLeads; if(queryLimited) complete=false;
       // Records the page continuation in the same transaction as the leads, so a later cycle
       // resumes only from pages whose leads were stored.
       RecordSearchPage(db,tx,lease,ordinal,query,topic,adapter,page);
       // raw_count stays NULL unless the query is complete, which makes BudgetTerminal report
       // observed leads as unknown. The receipt hash covers the ordered list of page hashes.
       Run(db,tx,"UPDATE unknown_discovery_queries SET raw_count=$raw,status=$state,receipt_sha256=$sha WHERE task_id=$task AND query_id=$query",("$raw",complete?raw:null!),("$state",complete?"completed":"partial_unknown:"+(queryLimited?"raw_lead_limit":page.Reason)),("$sha",Hash(Json.String(pageHashes))),("$task",lease.TaskId),("$query",query.QueryId));tx.Commit();
      }
      // An incomplete page stops pagination for this query. A complete page that filled the lead
      // limit exits through the while condition.
      if(!complete) failures++; if(!page.Complete) break; next=page.NextUrl;
     }
    }catch(Exception ex) when(ex is ApiFault or HttpRequestException or IOException or OperationCanceledException) {
     // A 409 means fencing or accounting failed, so it propagates without writing anything else.
     // Other faults map to a state code: the ApiFault's own code, an interruption, or search
     // unavailability.
     if(ex is ApiFault{Status:409}) throw; failures++; var state=ex is ApiFault f?f.Code:ex is OperationCanceledException?"discovery_interrupted_unknown":"public_search_unavailable_unknown";
     using(var db=store.Open()){using var tx=db.BeginTransaction();Fenced(db,tx,lease);Run(db,tx,"UPDATE unknown_discovery_queries SET status=$state,raw_count=NULL WHERE task_id=$task AND query_id=$query",("$state","unknown:"+state),("$task",lease.TaskId),("$query",query.QueryId));tx.Commit();}
     // Only cancellation marks the run interrupted. A 429 budget fault still stops the later
     // queries but leaves the final status to the counts.
     if(ex is OperationCanceledException or ApiFault{Status:429}){stopped=true;stopReason=state;interrupted=ex is OperationCanceledException;}
    }
   }
   // count(DISTINCT ...) skips NULL candidate ids, so rejected leads do not count toward total.
   using var end=store.Open(); using var etx=end.BeginTransaction(); Fenced(end,etx,lease); var total=Count(end,etx,"SELECT count(DISTINCT candidate_id) FROM unknown_discovery_leads WHERE task_id=$id",("$id",lease.TaskId));
   // The final status is chosen in priority order: interrupted, then any candidate, then any
   // failure, then no results. For example, one stored candidate with two failed queries gives
   // pending_review with reason public_search_partial_unknown.
   var final=interrupted?"interrupted_unknown":total>0?"pending_review":failures>0?"failed":"no_results"; var reason=stopReason??(failures>0?"public_search_partial_unknown":total>0?"unverified_metadata_leads_not_callable_or_published":"no_public_search_match_not_unsupported"); var done=Now; var cooldown=AllBlockedBeforeConnect(HttpJournal(end,etx,lease.TaskId))?done:done+(long)limits.Cooldown.TotalMilliseconds;
   // new_candidates_this_operation copies the task-wide figure, because a task executes only once.
   Run(end,etx,"UPDATE unknown_discovery_tasks SET status=$state,reason=$reason,ended_ms=$at,cooldown_until_ms=$cooldown WHERE id=$id",("$state",final),("$reason",reason),("$at",done),("$cooldown",cooldown),("$id",lease.TaskId));BudgetTerminal(end,etx,lease.TaskId,final); var rec=catalog.DiscoveryTask(end,etx,lease.TaskId,origin);rec["new_candidates_this_operation"]=rec["task_new_candidates"].DeepClone();etx.Commit();return rec;
  } finally { deadline?.Dispose(); }
 }
 /// <summary>
 /// Validates the limits before storing them, and creates the discovery tables through the catalog
 /// before any method runs.
 /// </summary>
 public UnknownDiscoveryQueue(Store store,string origin,TimeProvider? clock=null,UnknownDiscoveryHttpLimits? limits=null){ this.limits=limits??new();this.limits.Validate();this.store=store;this.origin=origin;this.clock=clock??TimeProvider.System;catalog=store.Catalog??throw new ArgumentException("Use the original catalog store.");new DeepInspectionBudget(store);catalog.InitializePublicContributions();catalog.InitializeUnknownDiscovery();}
 /// <summary>
 /// Every public entry point except Read goes through this gate. Only the exact Maintainer constant
 /// is accepted.
 /// </summary>
 private static void Actor(string a){if(a!=Maintainer)throw new ApiFault(403,"discovery_maintainer_required","Explicit local maintained discovery only; no public queue-control route.");}
 /// <summary>
 /// Lowercase hex SHA-256 of the UTF-8 text. It is used for task identities, receipts and lead
 /// hashes.
 /// </summary>
 private static string Hash(string s)=>Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s)));
 private static object? Scalar(SqliteConnection db,SqliteTransaction tx,string sql,params (string,object?)[] p)=>CatalogStore.Scalar(db,tx,sql,p);
 private static void Run(SqliteConnection db,SqliteTransaction tx,string sql,params (string,object?)[] p)=>CatalogStore.Run(db,tx,sql,p);
 /// <summary>
 /// Convert.ToInt64 turns a NULL or missing scalar into 0, so unset flags and timestamps read as
 /// zero.
 /// </summary>
 private static long Count(SqliteConnection db,SqliteTransaction tx,string sql,params (string,object?)[] p)=>Convert.ToInt64(Scalar(db,tx,sql,p));
 private long Now=>clock.GetUtcNow().ToUnixTimeMilliseconds();
 /// <summary>
 /// Enqueue validates the request, returns an earlier reply when the same request was already
 /// recorded, and otherwise attaches the request to an existing task or a new task cycle.
 /// </summary>
 public JsonObject Enqueue(string actor,JsonElement input){Actor(actor);var req=UnknownDiscoveryContract.Request(input);var request=JsonSerializer.SerializeToNode(req,Json.Options)!.AsObject();using(var db=store.Open()){using var tx=db.BeginTransaction();DeepInspectionBudget.EnsureDiscoveryAllocation(db,tx);
  var gap=req.GapId is null?null:catalog.DiscoveryGap(db,tx,req.GapId,origin); var replay=catalog.DiscoveryReplay(db,tx,request); if(replay is not null){var d=catalog.DiscoveryTask(db,tx,replay["discovery_task_id"]!.GetValue<string>(),origin);d["duplicate"]=true;d["new_candidates_this_operation"]=0;d["contribution_id"]=replay["contribution_id"]!.DeepClone();tx.Commit();return d;}
  // The semantic key hashes the topic, trigger and gap subject fields. The query finds the newest
  // task with that key, using identity for rows that have no semantic key.
  var semantic=Hash(Json.String(new{protocol="registered-bilingual-discovery.v1",conditions="pelnoro.conditions.v1",topic=req.TopicId,trigger=req.Trigger,card=gap?["subject"]?["card_id"]?.GetValue<string>(),profile=gap?["subject"]?["profile"]?["profile_id"]?.GetValue<string>(),component=gap?["subject"]?["profile"]?["component_version"]?.GetValue<string>()??"unresolved",code=gap?["code"]?.GetValue<string>(),condition=gap?["condition_key"]?.GetValue<string>()})); var identity=semantic; var evidence=gap is null?null:catalog.DiscoveryCycleEvidence(db,tx,gap,origin); string? cycle=null; string? status=null; long? ended=null, cooldownUntil=null; using(var c=Store.Cmd(db,"SELECT id,status,ended_ms,cooldown_until_ms FROM unknown_discovery_tasks WHERE coalesce(semantic_key,identity)=$key ORDER BY created_ms DESC,rowid DESC LIMIT 1",("$key",identity))){c.Transaction=tx;using var r=c.ExecuteReader();if(r.Read()){cycle=r.GetString(0);status=r.GetString(1);ended=r.IsDBNull(2)?null:r.GetInt64(2);cooldownUntil=r.IsDBNull(3)?null:r.GetInt64(3);}}
  string? parent=null;var duplicate=cycle is not null;
  // A new cycle starts only if the previous task has ended and is neither queued nor running, the
  // gap status is "received", and the cooldown has passed. A missing cooldown defaults to ended_ms
  // plus Cooldown. The new identity also hashes the parent cycle id and the cycle evidence, so the
  // new task gets a distinct id.
  if(cycle is not null&&status is not "queued" and not "running"&&gap is not null&&gap["status"]!.GetValue<string>()=="received"&&ended is {} closed&&Now>=cooldownUntil.GetValueOrDefault(closed+(long)limits.Cooldown.TotalMilliseconds)){parent=cycle;identity=Hash(Json.String(new{semantic,cycle,evidence}));cycle=null;duplicate=false;}
  // At most 200 tasks may be queued or running at once. The task id is "discovery-" followed by
  // the first 24 hex characters of the identity.
  if(cycle is null){if(Count(db,tx,"SELECT count(*) FROM unknown_discovery_tasks WHERE status IN('queued','running')")>=200)throw new ApiFault(429,"discovery_queue_full","Existing200-task queue is full.");cycle="discovery-"+identity[..24];var plan=Json.String(UnknownDiscoveryContract.Plan(req.TopicId));Run(db,tx,"INSERT INTO unknown_discovery_tasks(id,identity,topic,trigger_kind,plan_json,status,created_ms,semantic_key,cycle_evidence,cycle_parent) VALUES($id,$key,$topic,$trigger,$plan,'queued',$at,$semantic,$evidence,$parent)",("$id",cycle),("$key",identity),("$topic",req.TopicId),("$trigger",req.Trigger),("$plan",plan),("$at",Now),("$semantic",semantic),("$evidence",evidence),("$parent",parent!));}
  // A task links at most 32 gaps. Re-linking a gap that is already linked is still allowed at
  // capacity, and INSERT OR IGNORE keeps it a no-op.
  var gapId=req.GapId;if(gapId is not null){if(Count(db,tx,"SELECT count(*) FROM unknown_discovery_gaps WHERE task_id=$task",("$task",cycle))>=32&&Count(db,tx,"SELECT count(*) FROM unknown_discovery_gaps WHERE task_id=$task AND gap_id=$gap",("$task",cycle),("$gap",gapId))==0)throw new ApiFault(429,"discovery_link_capacity","A task retains at most32 fixed public Gap references.");Run(db,tx,"INSERT OR IGNORE INTO unknown_discovery_gaps VALUES($task,$gap)",("$task",cycle),("$gap",gapId));}
  var reply=catalog.DiscoveryRequest(db,tx,request,cycle,origin);var rec=catalog.DiscoveryTask(db,tx,cycle,origin);rec["duplicate"]=duplicate;rec["new_candidates_this_operation"]=0;rec["contribution_id"]=reply["contribution_id"]!.DeepClone();rec["status_url"]=reply["status_url"]!.DeepClone();
  tx.Commit();return rec;}}
 /// <summary>
 /// The request id makes claiming idempotent: a repeated id returns the lease recorded earlier,
 /// without a new claim.
 /// </summary>
 public DiscoveryLease? ClaimNext(string actor,string requestId){Actor(actor);UnknownDiscoveryContract.Id(requestId);using var db=store.Open();using var tx=db.BeginTransaction();DeepInspectionBudget.EnsureDiscoveryAllocation(db,tx);using(var c=Store.Cmd(db,"SELECT task_id,token,generation FROM unknown_discovery_claims WHERE request_id=$request",("$request",requestId))){c.Transaction=tx;using var r=c.ExecuteReader();if(r.Read()){var found=new DiscoveryLease(r.GetString(0),r.GetString(1),r.GetInt32(2));tx.Commit();return found;}}
  // Start of the current UTC day in Unix milliseconds. The daily limit below counts claims made
  // since that moment.
  var dayValue=clock.GetUtcNow();var day=new DateTimeOffset(dayValue.UtcDateTime.Date,TimeSpan.Zero).ToUnixTimeMilliseconds();
  if(Count(db,tx,"SELECT count(*) FROM unknown_discovery_tasks WHERE claimed_ms >=$day",("$day",day))>=10)throw new ApiFault(429,"discovery_daily_budget","At most10 discovery claims per UTC day; independent from inspection accounting.");
  var gapStreak=Count(db,tx,"SELECT gap_streak FROM unknown_discovery_scheduler WHERE id=1");
  // While the streak is below 3, gap tasks are preferred over exploration tasks. The streak update
  // below resets to 0 on an exploration claim and otherwise rises by one, capped at 3. Thus at
  // most three gap claims in a row are made while exploration work is waiting.
  var id=gapStreak<3?Next("gap")??Next("exploration"):Next("exploration")??Next("gap");
  if(id is null){tx.Commit();return null;}
  // A task that is out of scope is marked blocked_scope and committed before the fault is
  // rethrown, so the next claim skips it.
  try{catalog.DiscoveryVisibility(db,tx,id,origin);}catch(ApiFault ex) when(ex.Status is 403 or 404 or 409){Run(db,tx,"UPDATE unknown_discovery_tasks SET status='blocked_scope',reason='public_scope_unavailable',ended_ms=$at WHERE id=$id",("$at",Now),("$id",id));tx.Commit();throw;}
  // The lease lasts 300,000 ms (five minutes). The token and the current generation form the fence
  // that Fenced checks, and Cancel or Recover bump the generation.
  DeepInspectionBudget.ReserveDiscovery(db,tx,"batch-"+id,4,20,id);var generation=(int)Count(db,tx,"SELECT generation FROM unknown_discovery_tasks WHERE id=$id",("$id",id));var token=Guid.NewGuid().ToString("N");Run(db,tx,"UPDATE unknown_discovery_tasks SET status='running',lease_token=$token,lease_until_ms=$until,claimed_ms=$at WHERE id=$id AND status='queued'",("$token",token),("$until",Now+300_000),("$at",Now),("$id",id));Run(db,tx,"INSERT INTO unknown_discovery_claims VALUES($request,$id,$token,$generation)",("$request",requestId),("$id",id),("$token",token),("$generation",generation));var claimedTrigger=Scalar(db,tx,"SELECT trigger_kind FROM unknown_discovery_tasks WHERE id=$id",("$id",id)) as string; Run(db,tx,"UPDATE unknown_discovery_scheduler SET gap_streak=$n WHERE id=1",("$n",claimedTrigger=="exploration"?0:Math.Min(3,gapStreak+1)));tx.Commit();return new(id,token,generation);
  // Oldest queued task for the trigger, with ties broken by id.
  string? Next(string trigger)=>Scalar(db,tx,"SELECT id FROM unknown_discovery_tasks WHERE status='queued' AND trigger_kind=$trigger ORDER BY created_ms,id LIMIT 1",("$trigger",trigger)) as string; }
 /// <summary>
 /// Rejects a lease whose token or generation no longer matches the task. A running task also needs
 /// an unexpired lease_until_ms. A terminal status passes only when terminalAllowed is set, and it
 /// is returned so the caller can serve a cached receipt.
 /// </summary>
 private string Fenced(SqliteConnection db,SqliteTransaction tx,DiscoveryLease lease,bool terminalAllowed=false){DeepInspectionBudget.EnsureDiscoveryAllocation(db,tx);using var cmd=Store.Cmd(db,"SELECT status,lease_token,generation,lease_until_ms FROM unknown_discovery_tasks WHERE id=$id",("$id",lease.TaskId));cmd.Transaction=tx;using var r=cmd.ExecuteReader();if(!r.Read()||r.IsDBNull(1)||r.GetString(1)!=lease.Token||r.GetInt32(2)!=lease.Generation)throw new ApiFault(409,"discovery_lease_fenced","This lease no longer owns the task; no results accepted.");var status=r.GetString(0);if((status!="running"&&!terminalAllowed)||(status=="running"&&(r.IsDBNull(3)||r.GetInt64(3)<=Now)))throw new ApiFault(409,"discovery_lease_expired","Live lease required; recovery never reruns uncertain requests.");return status;}
 /// <summary>
 /// For HTTP transports, observed queries count the distinct query ids in the journal, otherwise
 /// the query rows. Observed leads are NULL when any query has no raw_count, or when an HTTP task
 /// has fewer than 4 query rows. Otherwise they are the sum of the raw counts.
 /// </summary>
 private void BudgetTerminal(SqliteConnection db,SqliteTransaction tx,string id,string state)=>Run(db,tx,"UPDATE deep_discovery_reservations SET status=$status,ended_at=$at,observed_queries=CASE WHEN (SELECT transport_kind FROM unknown_discovery_tasks WHERE id=$task) IN('public_search_http','socket_free_http_fixture') THEN (SELECT count(DISTINCT json_extract(value,'$.query_id')) FROM json_each((SELECT http_journal_json FROM unknown_discovery_tasks WHERE id=$task))) ELSE (SELECT count(*) FROM unknown_discovery_queries WHERE task_id=$task) END,observed_raw_leads=CASE WHEN EXISTS(SELECT 1 FROM unknown_discovery_queries WHERE task_id=$task AND raw_count IS NULL) OR ((SELECT transport_kind FROM unknown_discovery_tasks WHERE id=$task) IN('public_search_http','socket_free_http_fixture') AND (SELECT count(*) FROM unknown_discovery_queries WHERE task_id=$task)<4) THEN NULL ELSE (SELECT coalesce(sum(raw_count),0) FROM unknown_discovery_queries WHERE task_id=$task) END WHERE batch_id=$batch",("$status",state),("$at",clock.GetUtcNow().ToString("O")),("$task",id),("$batch","batch-"+id));
 /// <summary>
 /// The fixture's hash is stored when execution starts. A terminal task replays its receipt only
 /// for the same fixture, and any other fixture is a conflict.
 /// </summary>
 public JsonObject RunFixture(string actor,DiscoveryLease lease,JsonElement input){Actor(actor);var fixture=UnknownDiscoveryContract.Fixture(input);var fixtureHash=Hash(Json.String(fixture));UnknownDiscoveryQuery[] plan;using(var db=store.Open()){using var tx=db.BeginTransaction();var state=Fenced(db,tx,lease,true);var stored=Scalar(db,tx,"SELECT fixture_sha256 FROM unknown_discovery_tasks WHERE id=$id",("$id",lease.TaskId)) as string;if(state!="running"){if(stored!=fixtureHash)throw new ApiFault(409,"discovery_fixture_conflict","Terminal fixture receipt cannot be replaced or rerun.");var rec=catalog.DiscoveryTask(db,tx,lease.TaskId,origin);rec["cached_receipt"]=true;rec["new_candidates_this_operation"]=0;tx.Commit();return rec;}catalog.DiscoveryVisibility(db,tx,lease.TaskId,origin);if(Count(db,tx,"SELECT execution_started FROM unknown_discovery_tasks WHERE id=$id",("$id",lease.TaskId))!=0)throw new ApiFault(409,"discovery_execution_exists","A dispatch already began; no retry or concurrent execution.");plan=JsonSerializer.Deserialize<UnknownDiscoveryQuery[]>((string)Scalar(db,tx,"SELECT plan_json FROM unknown_discovery_tasks WHERE id=$id",("$id",lease.TaskId))!,Json.Options)!;Run(db,tx,"UPDATE unknown_discovery_tasks SET execution_started=1,fixture_sha256=$sha WHERE id=$id",("$id",lease.TaskId),("$sha",fixtureHash));tx.Commit();}
  int unavailable=0;foreach(var query in plan){using(var db=store.Open()){using var tx=db.BeginTransaction();Fenced(db,tx,lease);catalog.DiscoveryVisibility(db,tx,lease.TaskId,origin);Run(db,tx,"INSERT INTO unknown_discovery_queries VALUES($task,$query,'reserved',NULL,NULL)",("$task",lease.TaskId),("$query",query.QueryId));tx.Commit();}
   // A query that the fixture does not mention is treated as unavailable with no leads.
   var receipt=fixture.Queries.SingleOrDefault(q=>q.QueryId==query.QueryId)??new DiscoveryFixtureQuery(query.QueryId,"unavailable",[]);if(receipt.Outcome=="unavailable")unavailable++;using(var db=store.Open()){using var tx=db.BeginTransaction();Fenced(db,tx,lease);catalog.DiscoveryVisibility(db,tx,lease.TaskId,origin);
    Run(db,tx,"UPDATE unknown_discovery_queries SET raw_count=$count,status=$state,receipt_sha256=$sha WHERE task_id=$task AND query_id=$query",("$count",receipt.Leads.Length),("$state",receipt.Outcome=="ok"?"completed":"unavailable"),("$sha",Hash(Json.String(receipt))),("$task",lease.TaskId),("$query",query.QueryId));
    // Leads that fail validation with a 400 are kept as rejected rows with their fault code. Lead
    // ordinals are 1-based, and each row hashes the raw JSON text.
    for(var i=0;i<receipt.Leads.Length;i++){var raw=receipt.Leads[i];string? id=null;string disposition;try{var lead=UnknownDiscoveryContract.Lead(raw);bool created;id=catalog.DiscoveryCandidate(db,tx,lead,lease.TaskId,origin,out created);disposition=created?"new_candidate":"duplicate_candidate";}catch(ApiFault ex) when(ex.Status==400){disposition="rejected:"+ex.Code;}Run(db,tx,"INSERT INTO unknown_discovery_leads VALUES($task,$query,$ordinal,$sha,$candidate,$disposition)",("$task",lease.TaskId),("$query",query.QueryId),("$ordinal",i+1),("$sha",Hash(raw.GetRawText())),("$candidate",id!),("$disposition",disposition));}tx.Commit();}}
  // The status prefers any candidate over unavailability, but the reason prefers unavailability.
  // One unavailable query plus a stored candidate gives pending_review with reason
  // adapter_unavailable_unknown.
  using(var db=store.Open()){using var tx=db.BeginTransaction();Fenced(db,tx,lease);var total=Count(db,tx,"SELECT count(DISTINCT candidate_id) FROM unknown_discovery_leads WHERE task_id=$id",("$id",lease.TaskId));var final=total>0?"pending_review":unavailable>0?"failed":"no_results";Run(db,tx,"UPDATE unknown_discovery_tasks SET status=$state,reason=$reason,ended_ms=$at WHERE id=$id",("$state",final),("$reason",unavailable>0?"adapter_unavailable_unknown":total>0?"unverified_leads_require_review":"no_fixture_results_not_unsupported"),("$at",Now),("$id",lease.TaskId));BudgetTerminal(db,tx,lease.TaskId,final);var rec=catalog.DiscoveryTask(db,tx,lease.TaskId,origin);rec["new_candidates_this_operation"]=rec["task_new_candidates"].DeepClone();tx.Commit();return rec;}}
 /// <summary>
 /// Chooses the first URL for a query. It resumes from the parent cycle's journal only when that
 /// parent has the same semantic key and topic, and the same query definition. Otherwise it uses
 /// the adapter's initial URL.
 /// </summary>
 private string SearchStart(DiscoveryLease lease,UnknownDiscoveryQuery query,string topic,UnknownDiscoveryHttpAdapter adapter)
 {
  var start=adapter.InitialUrl(query,topic);
  using var db=store.Open();using var tx=db.BeginTransaction(true);Fenced(db,tx,lease);
  if(Scalar(db,tx,"SELECT cycle_parent FROM unknown_discovery_tasks WHERE id=$id",("$id",lease.TaskId)) is not string parent) return start;
  string? parentTopic=null,parentPlan=null;
  // The join only returns a parent that shares this task's semantic key, or its identity when no
  // key is stored.
  using(var c=Store.Cmd(db,"SELECT p.topic,p.plan_json FROM unknown_discovery_tasks p JOIN unknown_discovery_tasks c ON c.id=$child AND coalesce(p.semantic_key,p.identity)=coalesce(c.semantic_key,c.identity) WHERE p.id=$parent",("$parent",parent),("$child",lease.TaskId))){c.Transaction=tx;using var r=c.ExecuteReader();if(r.Read()){parentTopic=r.GetString(0);parentPlan=r.GetString(1);}}
  if(parentTopic!=topic||parentPlan is null) return start;
  var oldPlan=JsonSerializer.Deserialize<UnknownDiscoveryQuery[]>(parentPlan,Json.Options);
  // The parent plan must contain this query id with a definition equal to the current query, or
  // the stored continuation would not apply.
  if(oldPlan?.SingleOrDefault(q=>q.QueryId==query.QueryId)!=query) return start;
  var oldJournal=HttpJournal(db,tx,parent).Where(a=>a.QueryId==query.QueryId).ToArray();
  // Only a last attempt that completed with a 2xx status, confirmed bytes and a recorded document
  // counts as a resumable point.
  if(oldJournal.LastOrDefault() is not {Outcome:"completed",HttpStatus:>=200 and <300,BytesConfirmed:true,DocumentSha256:not null} last) return start;
  // A recorded page stored either its next URL (page consumed) or its own URL (page had
  // unprocessed items, so it is re-read). No stored URL means starting over.
  if(last.SearchPageConsumed is not null) {
   var next=last.NextSearchUrl;
   if(next is null) return start;
   adapter.RequireSearchUrl(query,topic,next);return next;
  }
  // For a package-registry query with a single parent request that stopped exactly at the raw lead
  // limit, the adapter computes the next page from that request's URL.
  if(query.SourceContract=="package_registry_catalog" && oldJournal.Length==1
    && Scalar(db,tx,"SELECT status FROM unknown_discovery_queries WHERE task_id=$id AND query_id=$query",("$id",parent),("$query",query.QueryId)) as string == "partial_unknown:raw_lead_limit" && Count(db,tx,"SELECT count(*) FROM unknown_discovery_leads WHERE task_id=$id AND query_id=$query",("$id",parent),("$query",query.QueryId))==query.MaximumRawLeads)
   return adapter.NextCompletedNpmPage(query,topic,last.Url,query.MaximumRawLeads);
  return start;
 }
 /// <summary>
 /// Stores whether a page was consumed and where the query should continue, on the journal attempt
 /// that fetched the page.
 /// </summary>
 private void RecordSearchPage(SqliteConnection db,SqliteTransaction tx,DiscoveryLease lease,int ordinal,UnknownDiscoveryQuery query,
  string topic,UnknownDiscoveryHttpAdapter adapter,DiscoveryHttpPage page)
 {
  // Unprocessed items mean false (re-read this page). A complete page means true (move to the next
  // URL). Anything else is left unrecorded.
  bool? consumed=page.UnprocessedRaw>0?false:page.Complete?true:null;
  if(consumed is null){ return; }
  var journal=HttpJournal(db,tx,lease.TaskId);
  var attempt=journal.Single(a=>a.Ordinal==ordinal);
  // The continuation is attached only to a completed, confirmed 2xx attempt whose document hash
  // matches the page being recorded.
  if(attempt is not { Outcome:"completed", HttpStatus:>=200 and <300, BytesConfirmed:true } || attempt.DocumentSha256!=page.Read.Sha256)
   throw new ApiFault(409,"discovery_page_evidence_changed","Only the completed source page may record a continuation.");
  // Each stored URL is checked against the adapter's search URL rules before it is saved, because
  // SearchStart may return it for a later cycle.
  var storedNext=consumed.Value ? page.NextUrl : attempt.Url;
  if(storedNext is not null) adapter.RequireSearchUrl(query,topic,storedNext);
  journal[ordinal-1]=attempt with {SearchPageConsumed=consumed,NextSearchUrl=storedNext};SaveHttp(db,tx,lease.TaskId,journal);
 }
 public JsonObject Cancel(string actor,string id)=>End(actor,id,false);public JsonObject Recover(string actor,string id)=>End(actor,id,true);
 /// <summary>
 /// Repeating the same end state returns a duplicate marker. Recovery needs a running task whose
 /// lease has expired, and cancellation needs a queued or running task. Bumping generation fences
 /// the old lease, and the budget row is closed without refund.
 /// </summary>
 private JsonObject End(string actor,string id,bool recover){Actor(actor);using var db=store.Open();using var tx=db.BeginTransaction();var status=Scalar(db,tx,"SELECT status FROM unknown_discovery_tasks WHERE id=$id",("$id",id)) as string;if(status is null)throw new ApiFault(404,"not_found","Task does not exist.");var final=recover?"interrupted_unknown":"cancelled";if(status==final){tx.Commit();return new(){["discovery_task_id"]=id,["status"]=final,["duplicate"]=true};}if((recover&&(status!="running"||Count(db,tx,"SELECT lease_until_ms FROM unknown_discovery_tasks WHERE id=$id",("$id",id))>Now))||(!recover&&status is not ("queued" or "running")))throw new ApiFault(409,"discovery_transition_conflict","Cancellation requires active work; recovery requires an expired running lease.");Run(db,tx,"UPDATE unknown_discovery_tasks SET status=$state,generation=generation+1,reason=$reason,ended_ms=$at WHERE id=$id",("$state",final),("$reason",recover?"expired_lease_usage_unconfirmed_no_retry":"explicit_cancel_no_refund"),("$at",Now),("$id",id));BudgetTerminal(db,tx,id,final);tx.Commit();return new(){["discovery_task_id"]=id,["status"]=final,["budget_refunded"]=false,["automatic_retry"]=false};}
 /// <summary>
 /// Reads go straight to the catalog, with no maintainer check.
 /// </summary>
 public JsonObject Read(string id)=>catalog.ReadDiscoveryTask(id,origin);
}
