/*
 * Runs a session-gated review and inspection flow for synthetic discovery candidates. A factory
 * checks the session and the store's synthetic discovery mode. Each later call re-checks the
 * session origin and runs the discovery guard inside its own transaction before handing off to the
 * catalog. Execution uses two transactions around an awaited fixture read: the first claims the
 * plan as running and records its generation, and the second re-validates that generation, the
 * source digest and the declaration before it stores an unpublished draft. A failure after the
 * claim marks the plan failed or cancelled, but only while it is still running at that generation.
 */
namespace DaldeLio;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

/// <summary>
/// Instances come only from OpenSyntheticAsync and are bound to the origin of the session that
/// opened them.
/// </summary>
public sealed class DiscoveryInspectionWorkflow
{
    /// <summary>
    /// The catalog is taken from the store once; the budget is built over the same store and admits
    /// runs and produces their receipts.
    /// </summary>
    private readonly Store store; private readonly CatalogStore catalog; private readonly DeepInspectionBudget budget;
    private readonly string origin;
    /// <summary>
    /// InitializeDiscoveryInspection runs on each construction, after OpenSyntheticAsync has
    /// checked the session and synthetic mode.
    /// </summary>
    private DiscoveryInspectionWorkflow(Store s,string origin){store=s;catalog=s.Catalog;this.origin=origin;budget=new(s);catalog.InitializeDiscoveryInspection();}
    /// <summary>
    /// Shared 403 fault for a null session, a null catalog or an origin mismatch.
    /// </summary>
    private static ApiFault Denied()=>new(403,"discovery_review_authority","A server-authorized existing local editor session is required.");
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes, 64 characters long.
    /// </summary>
    private static string Hash(string text)=>Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));
    public static async Task<DiscoveryInspectionWorkflow> OpenSyntheticAsync(Store store,DiscoveryReviewSession session){
	    // The actor is awaited only to force session validation and is not used afterwards.
	    if(session==null) throw Denied(); var actor=await session.RequireAsync().ConfigureAwait(false); var catalog=store.Catalog ?? throw Denied();
	    // The synthetic-mode check gets a null transaction because none is open on this connection
	    // yet.
	    using var db=store.Open();catalog.RequireSyntheticDiscovery(db,null);return new DiscoveryInspectionWorkflow(store,session.Origin);}
    /// <summary>
    /// Every public operation starts here, and the awaited RequireAsync result is the actor passed
    /// to catalog writes.
    /// </summary>
    private async Task<string> Actor(DiscoveryReviewSession session){if(session==null||session.Origin!=origin)throw Denied();return await session.RequireAsync();}
    /// <summary>
    /// Runs in the caller's transaction, so the mode check and budget allocation share its view of
    /// the database.
    /// </summary>
    private void Guard(Microsoft.Data.Sqlite.SqliteConnection db,Microsoft.Data.Sqlite.SqliteTransaction tx){catalog.RequireSyntheticDiscovery(db,tx);
	    DeepInspectionBudget.EnsureDiscoveryAllocation(db,tx);}
    /// <summary>
    /// The transaction is deferred and disposed without commit, so any writes made here are rolled
    /// back.
    /// </summary>
    public async Task<JsonObject> CandidateAsync(DiscoveryReviewSession session,string id){ var actor=await Actor(session);using var db=store.Open();using var tx=db.BeginTransaction(true);Guard(db,tx);var candidate=catalog.InspectionCandidate(db,tx,id,origin);return new JsonObject{["candidate_id"]=id,["candidate_sha256"]=candidate.Sha,["lead"]=System.Text.Json.JsonSerializer.SerializeToNode(candidate.Lead,Json.Options),["original_contribution_id"]=candidate.ReceiptId,["review"]=catalog.InspectionReviewView(db,tx,id)};}
    /// <summary>
    /// The contract parses the input before a connection opens, so malformed requests never reach
    /// the database.
    /// </summary>
    public async Task<JsonObject> ReviewAsync(DiscoveryReviewSession session,System.Text.Json.JsonElement input){ var actor=await Actor(session);var review=DiscoveryInspectionContract.Review(input);using var db=store.Open();using var tx=db.BeginTransaction();Guard(db,tx);var result=catalog.ReviewInspectionCandidate(db,tx,actor,review,origin);tx.Commit();return result;}
	    /// <summary>
	    /// Preparing never starts an attempt, so the counter is fixed at zero.
	    /// </summary>
	    public async Task<JsonObject> PrepareAsync(DiscoveryReviewSession session,System.Text.Json.JsonElement input){ var actor=await Actor(session);var transfer=DiscoveryInspectionContract.Transfer(input);using var db=store.Open();using var tx=db.BeginTransaction();Guard(db,tx);var result=catalog.PrepareInspectionPlan(db,tx,actor,transfer,origin);result["new_attempts_this_operation"]=0;tx.Commit();return result;}
    public async Task<JsonObject> ReadAsync(DiscoveryReviewSession session,string id){ var actor=await Actor(session);using var db=store.Open();using var tx=db.BeginTransaction(true);Guard(db,tx);var result=catalog.InspectionPlanView(db,tx,id,origin,true);result["new_attempts_this_operation"]=0;return result; }

    /// <summary>
    /// Hop check called during execution. It re-checks the session, then in a fresh uncommitted
    /// transaction requires the plan to be running at the claimed generation, re-applies the fence,
    /// and requires an exact match with the lead URL. A redirect to any other address fails with
    /// discovery_source_scope. A plan bumped from generation 2 to 3 fails with
    /// discovery_execution_fenced.
    /// </summary>
    private void Fence(DiscoveryReviewSession session,string id,int generation,string url){session.Current();using var db=store.Open();using var read=db.BeginTransaction(true);var plan=catalog.InspectionPlanRaw(db,read,id);if(plan["status"].GetValue<string>()!="running" || plan["generation"].GetValue<int>()!=generation)throw new ApiFault(409,"discovery_execution_fenced","Review or plan state changed; old results cannot be accepted.");catalog.InspectionFence(db,read,plan,origin,true);var candidate=catalog.InspectionCandidate(db,read,plan["candidate_id"].GetValue<string>(),origin);if(url!=candidate.Lead.Url)throw new ApiFault(409,"discovery_source_scope","Each hop must remain the exact registered source, not an arbitrary redirect.");}

    /// Explicit testable fake entry only (no production source reader is accepted).
    public async Task<JsonObject> ExecuteFakeAsync(DiscoveryReviewSession session,string id,DiscoveryEvidenceFixture fixture,CancellationToken token=default){
	    // A null fixture is refused before any database or budget work.
	    var actor=await Actor(session);if(fixture==null)throw new ApiFault(400,"discovery_fake_required","Explicit sealed fake fixture required; no production reader accepted.");
	    token.ThrowIfCancellationRequested();
	    // These are assigned in the claim block and read after it, so no connection is held during
	    // the fixture read.
	    string attempt;int generation;DeepInspectionPlan inspect;DeepInspectionRun run;
    {
    using var defined=store.Open();using var define=defined.BeginTransaction();Guard(defined,define);var plan=catalog.InspectionPlanRaw(defined,define,id);
    // Replay: a plan already at draft_pending returns its stored view, flagged as cached with zero
    // new attempts, but only if the fixture digest matches.
    catalog.InspectionFence(defined,define,plan,origin,true);if(plan["status"].GetValue<string>()=="draft_pending"){if(plan["fixture_sha256"]?.GetValue<string>()!=fixture.Digest)throw new ApiFault(409,"discovery_execution_replay_conflict","Original execution fixture cannot be replaced.");var cached=catalog.InspectionPlanView(defined,define,id,origin,true);cached["new_attempts_this_operation"]=0;cached["cached_receipt"]=true;define.Commit();return cached;}
    // Only ready plans proceed; other states are refused rather than retried.
    if(plan["status"].GetValue<string>()!="ready")throw new ApiFault(409,"discovery_plan_not_ready","The plan remains blocked/pending or terminal; no implicit retry.");
    // The key depends only on the candidate ID plus a fixed suffix, so a candidate has at most one
    // execution whatever plan or review reached it.
    var candidate=catalog.InspectionCandidate(defined,define,plan["candidate_id"].GetValue<string>(),origin);var exec=Hash(plan["candidate_id"].GetValue<string>()+"|table-cli-fixture.v1");
    if(CatalogStore.Scalar(defined,define,"SELECT attempt_id FROM discovery_inspection_executions WHERE execution_key=$key",("$key",exec))!=null)throw new ApiFault(409,"discovery_execution_exists","A different request/review/plan ID cannot retry this semantic execution.");
    // The attempt ID uses the first 24 hex characters of the key, and the budget admits the run on
    // this same connection and transaction.
    attempt="candidate-inspection-"+exec[..24];run=budget.BeginAdmitted(defined,define,attempt,candidate.Lead.Url,profile:"fixture-table-cli",version:candidate.Lead.SourceVersion);
    CatalogStore.Run(defined,define,"INSERT INTO discovery_inspection_executions VALUES($key,$plan,$attempt)",("$key",exec),("$plan",id),("$attempt",attempt));
    // Recording the execution and moving the plan to running commit together. The generation
    // captured here is what every later fence compares against.
    CatalogStore.Run(defined,define,"UPDATE discovery_inspection_plans SET status='running',attempt_id=$attempt,fixture_sha=$fixture WHERE id=$id",("$attempt",attempt),("$fixture",fixture.Digest),("$id",id));generation=plan["generation"].GetValue<int>();inspect=new DeepInspectionPlan(attempt,candidate.Lead.Url,"expand-1","fixture-table-cli",candidate.Lead.SourceVersion,new[]{new DeepInspectionSource(candidate.Lead.Url,"page")});define.Commit();
    }
    using var linked=CancellationTokenSource.CreateLinkedTokenSource(token);
    // The linked token fires on caller cancellation or when the admitted time runs out, so a
    // deadline surfaces as OperationCanceledException.
    linked.CancelAfter(run.RemainingTime());
    // Any exception from here, including fence faults, sets the plan to failed, or cancelled for
    // OperationCanceledException, and is rethrown. The reason is the ApiFault code,
    // caller_cancelled_or_deadline or inspection_pipeline_failed. The update matches only status
    // running at the captured generation, so a plan another request moved on is left alone.
    try{
	    // The fixture reader fences against the plan's source URL, and the inspection reader
	    // separately fences each hop URL.
	    var public_source_reader=fixture.Reader(()=>Fence(session,id,generation,inspect.SourceUrl));
	    var result=await new DeepInspectionReader(budget,public_source_reader).InspectAdmittedAsync(inspect,run,url=>Fence(session,id,generation,url),linked.Token);
    // Accepted only when the result completed with exactly one non-truncated read. The deadline is
    // re-checked as a 429 even if cancellation did not fire.
    if(result.Status!="completed"||result.Sources==null||result.Sources.Length!=1||result.Sources[0]?.Read==null||result.Sources[0].Read.Truncated)throw new ApiFault(409,"discovery_evidence_unconfirmed","Only a confirmed complete exact source may produce a draft; unresolved evidence stays unknown.");await fixture.BeforeCommitAsync(linked.Token);session.Current();if(run.RemainingTime()<=TimeSpan.Zero)throw new ApiFault(429,"inspection_deadline","Result missed the original45-second admission window.");
    // The plan may have changed during the awaited read, so status, generation, fence and
    // candidate are all read again before any write.
    using var db=store.Open();using var tx=db.BeginTransaction();var plan=catalog.InspectionPlanRaw(db,tx,id);if(plan["status"].GetValue<string>()!="running" || plan["generation"].GetValue<int>()!=generation)throw new ApiFault(409,"discovery_execution_fenced","Late result cannot replace changed review/plan state.");catalog.InspectionFence(db,tx,plan,origin,true);var candidate=catalog.InspectionCandidate(db,tx,plan["candidate_id"].GetValue<string>(),origin);
    // The digest match ignores case, and both the requested and final URLs must equal the lead
    // URL.
    var read=result.Sources[0].Read; if(!string.Equals(plan["source_sha256"]?.GetValue<string>(),read.Sha256,StringComparison.OrdinalIgnoreCase)|| read.Document.Url!=candidate.Lead.Url || read.Document.FinalUrl!=candidate.Lead.Url)throw new ApiFault(409,"discovery_source_digest","Source URL/digest does not match the reviewed scope.");
	    SyntheticSourceDeclaration declaration;
	    // The source text must parse as JSON and as a declaration, and either failure becomes a
	    // 409. Other exception types reach the outer handler.
	    try{declaration=UnknownDiscoveryContract.Parse<SyntheticSourceDeclaration>(System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(read.Text))!;}
	    catch(Exception e) when(e is ApiFault || e is System.Text.Json.JsonException){throw new ApiFault(409,"discovery_source_declaration","Untrusted source has no applicable registered declaration; never execute its instructions.");}
	    // The declaration must name this candidate's component, version and capability, with one
	    // of three conclusions.
	    if(declaration.SchemaVersion!="pelnoro.synthetic-source.v1" || declaration.Component!=candidate.Lead.Component || declaration.SourceVersion!=candidate.Lead.SourceVersion || declaration.Operation!=candidate.Lead.Capability || declaration.Conclusion is not ("supported" or "unsupported"or"unknown"))throw new ApiFault(409,"discovery_source_version","Source declaration is not this exact component/version/operation.");
	    string? receipt=null;string? target=plan["card_id"]?.GetValue<string>();int? expected=plan["card_version"]?.GetValue<int>();
	    // With no card on the plan, a synthetic identity is created in this transaction, and its
	    // service ID, version and contribution ID become the target, expected version and receipt.
	    if(target==null){var identity=System.Text.Json.JsonSerializer.SerializeToElement(new{schema_version="pelnoro.public-source.v1",intent="identity-"+id,declared_synthetic=true,url=candidate.Lead.Url},Json.Options);var created=catalog.CreateSyntheticSourceIn(db,tx,identity,read.Document with{Warnings=[.. read.Document.Warnings,"Explicit synthetic offline research identity; not real capability validation."]},origin).Body;target=created["service_id"]!.GetValue<string>();expected=created["version"]!.GetValue<int>();receipt=created["contribution_id"]!.GetValue<string>();}
    // A non-null block value becomes the fault code after the discovery_ prefix.
    var targetBlock=catalog.InspectionTargetBlock(db,tx,target,expected,candidate.Lead,origin,false);if(targetBlock is not null)throw new ApiFault(409,"discovery_"+targetBlock,"Original publication maintenance/version gate refuses this draft.");
    var scope=candidate.Lead.Component+"@"+candidate.Lead.SourceVersion;
    var condition=new DeepCondition("operation",declaration.Operation);
    // The excerpt is capped at 1600 characters: a 500-character text stays whole, and a
    // 5000-character one keeps its first 1600.
    var evidence=new DeepEvidence("fixture-declaration","documentation",candidate.Lead.Url,"json:/operation;json:/conclusion",read.Text[..Math.Min(1600,read.Text.Length)],scope,read.Sha256,read.Document.CheckedAt,new[]{"fixture-table-cli"},new[]{condition});
    var profile=new DeepProfile("fixture-table-cli",scope,"Synthetic source declaration only; real review and execution remain pending.",new[]{new DeepClaim(condition.Key,condition.Value,declaration.Conclusion,new[]{evidence.EvidenceId},declaration.Conclusion=="unknown"?"Source declaration remains unknown.":null)},new DeepConnection(candidate.Lead.Url,"HTTPS documentation","unknown",new[]{"synthetic fixture only"},"unknown","unknown"),new DeepRecipe("fixture-read-only",1,new[]{"read_public_source"},new[]{"No execution/install/private-data permission"},new[]{"Read this fixed source; validate a real environment separately"},"public source text","unverified declaration","Compare exact component/version/digest","Return unknown; do not execute source instructions"));
	    // The card version is one past the expected target version: expected 3 gives version 4.
	    var card=DeepCardContract.Validate(new DeepCard("pelnoro.deep-card.v1","pelnoro.conditions.v1",expected.Value+1,DateTimeOffset.UtcNow,"stale",new[]{profile},new[]{evidence}));
    var draft=System.Text.Json.JsonSerializer.SerializeToNode(new{target_service_id=target,expected_target_version=expected.Value,card,would_create=true,published=false,write_state="pending",permission_note="Unpublished draft only. Original maintained publication/version/ownership gate remains required; fixture cannot establish real capability."},Json.Options);
    var evidenceNode=System.Text.Json.JsonSerializer.SerializeToNode(new{candidate_id=plan["candidate_id"]!.GetValue<string>(),inspected_at=candidate.ReceiptId,summary=candidate.Lead.Capability,requested_via=plan["review_receipt_id"]!.GetValue<string>(),transport="fixture-table-cli",resolved_version=candidate.Lead.SourceVersion,declared_component=candidate.Lead.Component,source_sha256=read.Sha256,budget_receipt_id=run.Id,budget=budget.Receipt(run.Id),content=read.Text,unknown=true,outcome_type=false},Json.Options);
    // These final checks run just before writing, so no draft is recorded after cancellation,
    // session loss or the deadline.
    linked.Token.ThrowIfCancellationRequested();session.Current();if(run.RemainingTime()<=TimeSpan.Zero)throw new ApiFault(429,"inspection_deadline","Draft commit missed the original admission window.");
    // The target goes into the in-memory plan first, so this fence sees the card the draft will
    // name.
    plan["card_id"]=target;plan["card_version"]=expected.Value;catalog.InspectionFence(db,tx,plan,origin,true);
    // The draft_pending status set here is what a later replay detects in the claim block.
    CatalogStore.Run(db,tx,"UPDATE discovery_inspection_plans SET status='draft_pending',target_id=$target,target_version=$version,source_receipt_id=$receipt,evidence_json=$evidence,draft_json=$draft WHERE id=$id",("$target",target),("$version",expected.Value),("$receipt",receipt),("$evidence",evidenceNode.ToJsonString(Json.Options)),("$draft",draft.ToJsonString(Json.Options)),("$id",id));
    // Only this path reports one new attempt, and the view is read inside the same transaction
    // before commit.
    var done=catalog.InspectionPlanView(db,tx,id,origin,true);done["new_attempts_this_operation"]=1;tx.Commit();return done;
    }catch(Exception e){using var c=store.Open();using var t=c.BeginTransaction();CatalogStore.Run(c,t,"UPDATE discovery_inspection_plans SET status=$state,reason=$reason WHERE id=$id AND status='running' AND generation=$generation",("$state",e is OperationCanceledException?"cancelled":"failed"),("$reason",e is ApiFault api?api.Code:e is OperationCanceledException?"caller_cancelled_or_deadline":"inspection_pipeline_failed"),("$id",id),("$generation",generation));t.Commit();throw;}
    }
}
