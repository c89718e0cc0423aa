/*
 * Builds the SQL that decides which proposal broadcasts and mailbox messages an owner may see, and
 * uses it for the mailbox high-water mark and for immutable reply exports. It also applies
 * versioned changes to programmatic resource records. Export creation builds the artifact inside
 * one deferred read transaction, then registers the download grant in a separate immediate
 * transaction that rechecks ownership and the idempotency key. Opening an export re-reads that
 * grant both before and after the file is opened. Alias revocation and protocol application each
 * run in one immediate transaction, fence on recorded versions or on the running job row, and
 * publish through WritePublicCorrectionIn, failing unless the correction comes back published.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
namespace DaldeLio;
public sealed partial class CatalogStore{
/// <summary>
/// Returns a SQL fragment over the discovery task alias given in task. The task must not be paused,
/// cancelled, archived or expired. If it names a need card, that card must be owned by the task
/// owner, be of type need, be unwithdrawn, and be in an allowed status.
/// </summary>
static string ProposalSourceTaskPredicate(SqliteConnection db,SqliteTransaction?tx,string task="d"){
    // The tombstone clause is added only when the deletions table exists, so the fragment still
    // runs on a database without it.
    string tombstones=PublicationTable(db,tx,"intent_card_deletions")?" AND NOT EXISTS(SELECT 1 FROM intent_card_deletions nd WHERE nd.service_id=ns.id)":"";
    // Because public_capabilities is LEFT JOINed, a need card with no public row yields a NULL
    // expiry and passes the expiry test.
    return $"{task}.status NOT IN('paused','cancelled','archived') AND ({task}.expires_at IS NULL OR julianday({task}.expires_at)>julianday('now')) AND ({task}.need_service_id IS NULL OR EXISTS(SELECT 1 FROM services ns JOIN intent_card_owners no ON no.service_id=ns.id LEFT JOIN public_capabilities np ON np.service_id=ns.id WHERE ns.id={task}.need_service_id AND no.principal_id={task}.owner_principal_id AND ns.card_type='need' AND ns.withdrawn=0 AND ns.status NOT IN('paused','expired','archived'){tombstones} AND (json_extract(np.body_json,'$.intent_card.expires_at') IS NULL OR julianday(json_extract(np.body_json,'$.intent_card.expires_at'))>julianday('now'))))";
}
/// <summary>
/// Expects a broadcast aliased b. It also requires the broadcast sender to still own the source
/// task, not just that the task is live.
/// </summary>
static string ProposalBroadcastSourcePredicate(SqliteConnection db,SqliteTransaction?tx)=>
    $"EXISTS(SELECT 1 FROM discovery_tasks d WHERE d.task_id=b.task_id AND d.owner_principal_id=b.sender_principal_id AND {ProposalSourceTaskPredicate(db,tx)})";
/// <summary>
/// True when the broadcast row exists and its source task still passes the predicate.
/// </summary>
static bool ProposalBroadcastSourceAvailable(SqliteConnection db,SqliteTransaction?tx,string id)=>
    Scalar(db,tx,$"SELECT 1 FROM proposal_broadcasts b WHERE b.broadcast_id=$id AND {ProposalBroadcastSourcePredicate(db,tx)}",("$id",id))!=null;
/// <summary>
/// Unions two branches: broadcast targets addressed to owner, and mailbox messages addressed to
/// owner. Each row joins the changes row whose event and status_version match, so seq comes from
/// the change log.
/// </summary>
ProposalFeedQuery ProposalFeedSource(SqliteConnection db,SqliteTransaction? tx,IntentAccountStore accounts,string owner,string?target){
    // The broadcast branch requires $supplier=1, so an owner who is not an active match principal
    // sees no broadcast targets at all, while the message branch is unaffected.
    int supplier=MatchPrincipalActive(db,tx,accounts,owner,false)?1:0;
    var values=new[]{("$owner",(object)owner),("$target",target),("$supplier",supplier),("$now",DateTimeOffset.UtcNow.ToString("O"))};
    // A broadcast target is kept only if every rule check passes against a card version it
    // recorded. Both that snapshot's rules and the card's current rules must allow inquiry (or
    // leave allowed types absent or null). The payload byte length must also fit both limits, with
    // 16384 as the default when none is set.
    string sql=$@"SELECT c.seq,t.event_id AS id,c.at,t.delivery_status AS state,t.version,'proposal_broadcast' AS kind FROM changes c JOIN proposal_broadcast_targets t ON c.event='intent_proposal:'||t.event_id AND c.status_version=t.version JOIN proposal_broadcasts b ON b.broadcast_id=t.broadcast_id
WHERE t.recipient_principal_id=$owner AND $supplier=1 AND (t.delivery_status='expired' OR b.expires_at>$now AND b.status!='cancelled') AND ($target IS NULL OR EXISTS(SELECT 1 FROM json_each(t.related_service_ids_json) WHERE value=$target))
AND EXISTS(SELECT 1 FROM json_each(t.card_versions_json) j JOIN ({MailboxCardSourceSql(db,tx)}) mc ON mc.service_id=j.key AND mc.version=CAST(j.value AS INTEGER) WHERE mc.principal_id=t.recipient_principal_id AND (json_type(mc.rules_json,'$.allowed_message_types') IS NULL OR json_type(mc.rules_json,'$.allowed_message_types')='null' OR EXISTS(SELECT 1 FROM json_each(mc.rules_json,'$.allowed_message_types') WHERE value='inquiry')) AND length(CAST(b.payload_json AS BLOB))<=COALESCE(json_extract(mc.rules_json,'$.maximum_payload_bytes'),16384) AND (json_type(mc.current_rules_json,'$.allowed_message_types') IS NULL OR json_type(mc.current_rules_json,'$.allowed_message_types')='null' OR EXISTS(SELECT 1 FROM json_each(mc.current_rules_json,'$.allowed_message_types') WHERE value='inquiry')) AND length(CAST(b.payload_json AS BLOB))<=COALESCE(json_extract(mc.current_rules_json,'$.maximum_payload_bytes'),16384)) AND (t.delivery_status='expired' OR t.responded_at IS NOT NULL OR {ProposalBroadcastSourcePredicate(db,tx)}) UNION ALL
SELECT c.seq,m.message_id,c.at,CASE WHEN m.expires_at<=$now THEN 'expired' ELSE m.delivery_status END,m.version,'proposal_message' FROM changes c JOIN proposal_mailbox_messages m ON c.event='intent_proposal:'||m.message_id AND c.status_version=m.version JOIN proposal_broadcasts b ON b.broadcast_id=m.broadcast_id
WHERE m.recipient_principal_id=$owner AND ($target IS NULL OR EXISTS(SELECT 1 FROM json_each(m.related_service_ids_json) WHERE value=$target) OR b.sender_principal_id=$owner AND EXISTS(SELECT 1 FROM discovery_tasks d WHERE d.task_id=b.task_id AND d.need_service_id=$target))";
    return new(sql,values);
}
long ProposalMailboxMaximum(SqliteConnection db,SqliteTransaction? tx,IntentAccountStore accounts,string owner,string?target){
    // A database without the proposal tables reports 0 rather than failing.
    if(!ProposalSchema(db,tx))return 0;
    var q=ProposalFeedSource(db,tx,accounts,owner,target);
    // COALESCE makes an empty feed report 0.
    return Convert.ToInt64(Scalar(db,tx,$"SELECT COALESCE(max(seq),0) FROM ({q.Sql})",q.Values));
}
/// <summary>
/// Scalar yields no string for a missing row, so a missing task or broadcast and one owned by
/// someone else both fail the comparison and return the same 404.
/// </summary>
static void ProposalExportOwner(SqliteConnection db,SqliteTransaction tx,IntentAccountStore accounts,string actor,string principal,ProposalInboxRead query){
    ProposalPrincipal(db,tx,accounts,actor,principal,write:true);
    if(query.TaskId!=null&&Scalar(db,tx,"SELECT owner_principal_id FROM discovery_tasks WHERE task_id=$id",("$id",query.TaskId))as string!=principal)throw Fault("not_found","The private export task is unavailable.",404);
    if(query.BroadcastId!=null&&Scalar(db,tx,"SELECT sender_principal_id FROM proposal_broadcasts WHERE broadcast_id=$id",("$id",query.BroadcastId))as string!=principal)throw Fault("not_found","This is not your buyer broadcast export.",404);
}

// Export authority deliberately excludes initial inquiries. The bundle has a distinct JSONL.gz+SQLite format; a grant registration is a short transaction visible only to the owner and only when the immutable export remains unexpired at that commit.
public ProposalExportReceipt CreateProposalExport(IntentAccountStore accounts,string actor,ProposalExportCreate input,string artifactRoot){
    ProposalContract.Validate(input);accounts.RequireStore(store);
    if(input.Query.Kind=="inquiries")throw Fault("proposal_export_invalid","This is a complete reply export; use the owner inbox for initial inquiries.",400);
    // The export always reads messages from the start in pages of 1000, whatever kind, cursor or
    // limit was requested.
    var query=input.Query with{Kind="messages",Cursor=null,Limit=1000};string digest=Hash(Encode(input));
    string principal,artifactId=Id("proposal-export-");ProposalArtifactResult artifact;
    // The grant window is fixed at creation: created at 10:00 UTC, it expires at 10:00 UTC the
    // next day.
    DateTimeOffset created=DateTimeOffset.UtcNow,expires=created.AddHours(24);
    using(var read=store.Open()){using var tx=read.BeginTransaction(deferred:true);
        principal=ProposalPrincipal(read,tx,accounts,actor,query.PrincipalRef,write:true);query=query with{PrincipalRef=principal};ProposalExportOwner(read,tx,accounts,actor,principal,query);
        // An earlier request with the same key replays its receipt only if the digest matches and
        // the stored principal is the one just resolved.
        using(var existing=Store.Cmd(read,"SELECT digest,response FROM catalog_requests WHERE actor=$a AND operation=$o AND request_key=$key",("$a",actor),("$o",ProposalExportOperation),("$key",input.IdempotencyKey))){existing.Transaction=tx;
            using var stored=existing.ExecuteReader();if(stored.Read()){if(stored.GetString(0)!=digest)throw Fault("proposal_request_conflict","This key identifies another reply export.",409);var prior=Decode<StoredProposalExport>(stored.GetString(1));if(prior.Principal!=principal)throw Fault("not_found","The original export owner is unavailable.",404);return prior.Receipt;}}
        // The feed callback runs inside the read transaction, so the artifact is built from one
        // snapshot.
        artifact=ProposalArtifacts.Create(artifactRoot,artifactId,()=>ProposalFeed(read,tx,accounts,actor,query));
    }
    // Building can outlast the window; in that case nothing is written and no grant exists.
    if(expires<=DateTimeOffset.UtcNow)throw Fault("proposal_export_expired","The reply access window ended during export; no download grant was registered.",410);
    var receipt=new ProposalExportReceipt(artifactId,artifact.ArtifactSha256,artifact.Manifest.RowCount,created.ToString("O"),expires.ToString("O"),["jsonl.gz","sqlite"],accounts.TestOnly);
    var response=new StoredProposalExport(principal,query,receipt,digest);
    // Non-MIN_ACTIVE grant creation never writes intent_changes_seqs; it uses the ordinary actor-local catalog idempotency row in a short owner-visible transaction.
    using var writer=store.Open();using var grant=writer.BeginTransaction(deferred:false);
    ProposalExportOwner(writer,grant,accounts,actor,principal,query);
    // Another request with the same key may have committed while the artifact was being built; its
    // receipt wins, and a differing digest is still a conflict.
    using(var raced=Store.Cmd(writer,"SELECT digest,response FROM catalog_requests WHERE actor=$a AND operation=$o AND request_key=$key",("$a",actor),("$o",ProposalExportOperation),("$key",input.IdempotencyKey))){raced.Transaction=grant;using var reader=raced.ExecuteReader();if(reader.Read()){if(reader.GetString(0)!=digest)throw Fault("proposal_request_conflict","This key identifies another reply export.",409);return Decode<StoredProposalExport>(reader.GetString(1)).Receipt;}}
    Run(writer,grant,"INSERT INTO catalog_requests(actor,operation,request_key,digest,response) VALUES($a,$o,$key,$digest,$response)",("$a",actor),("$o",ProposalExportOperation),("$key",input.IdempotencyKey),("$digest",digest),("$response",Encode(response)));
    grant.Commit();return receipt;
}
// The grant owner and export hash are revalidated before and after opening the file; a rejected handle is disposed.
public FileStream OpenProposalExport(IntentAccountStore accounts,string actor,string id,string sha,string format,string artifactRoot){
    // Grant resolves the stored export by id within this actor's own idempotency rows. It requires
    // L1, rechecks ownership of the recorded principal and query, then checks the exact hash and
    // expiry.
    accounts.RequireStore(store);StoredProposalExport Grant(){using var db=store.Open();using var tx=db.BeginTransaction(deferred:true);accounts.RequireL1(db,tx,actor);
        string owner=Scalar(db,tx,"SELECT response FROM catalog_requests WHERE actor=$a AND operation=$o AND json_extract(response,'$.receipt.export_id')=$id",("$a",actor),("$o",ProposalExportOperation),("$id",id))as string??throw Fault("not_found","The private reply export is unavailable.",404);
        var grant=Decode<StoredProposalExport>(owner);ProposalExportOwner(db,tx,accounts,actor,grant.Principal,grant.Query);
        if(grant.Receipt.ArtifactSha256!=sha)throw Fault("proposal_export_hash","Use the exact returned export hash.",409);
        if(DateTimeOffset.Parse(grant.Receipt.ExpiresAt)<=DateTimeOffset.UtcNow)throw Fault("proposal_export_expired","This immutable reply export grant expired.",410);
        return grant;
    }
    // The file is opened between two grant checks, so a grant that expires or loses ownership
    // during the open still fails, and the open stream is disposed before the fault propagates.
    Grant();var stream=ProposalArtifacts.Open(artifactRoot,id,sha,format);try{Grant();return stream;}catch{stream.Dispose();throw;}
}
internal ProgrammaticResourceCounts ProgrammaticCounts(){
    // Only records whose programmatic schema_version is the v1 string are counted in the loop.
    using var db=store.Open();using var cmd=Store.Cmd(db,"SELECT json_extract(body_json,'$.programmatic.resource_type'),json_extract(body_json,'$.programmatic.identity_status'),json_extract(body_json,'$.programmatic.evidence_level'),json_extract(body_json,'$.programmatic.baseline_identity'),json_extract(body_json,'$.programmatic.alias_to') FROM public_capabilities WHERE json_extract(body_json,'$.programmatic.schema_version')='pelnoro.programmatic-resource.v1'");using var r=cmd.ExecuteReader();
    int registry=0,unclaimed=0,e1=0,e2=0,pending=0,packaged=0;
    while(r.Read()){registry++;string?type=r.IsDBNull(0)?null:r.GetString(0),identity=r.IsDBNull(1)?null:r.GetString(1),confidence=r.IsDBNull(2)?null:r.GetString(2);if(identity=="pending")pending++;if(type=="packaged_mcp_server")packaged++;
        // Unclaimed means a confirmed remote_mcp resource at E1 or E2 that is not a baseline
        // identity (null or not 1) and has no alias_to; each one adds to exactly one of e1 and e2.
        if(type=="remote_mcp"&&identity=="confirmed"&&(confidence=="E1"||confidence=="E2")&&(r.IsDBNull(3)||r.GetInt64(3)!=1)&&r.IsDBNull(4)){unclaimed++;if(confidence=="E1")e1++;else e2++;}}
    // Argument order is registry, source rows, revisions of any programmatic record (any schema
    // version), unclaimed, e1, e2, pending, packaged.
    return new(registry,Convert.ToInt32(Scalar(db,null,"SELECT count(*) FROM programmatic_sources")),Convert.ToInt32(Scalar(db,null,"SELECT count(*) FROM public_capability_revisions WHERE service_id IN(SELECT service_id FROM public_capabilities WHERE json_extract(body_json,'$.programmatic.schema_version') IS NOT NULL)")),unclaimed,e1,e2,pending,packaged);
}
internal bool RevokeProgrammaticAlias(string id,string evidence,string origin){
    // Evidence must be 4 to 1000 characters before any database work happens.
    Rules.Text(evidence,4,1000,"owner_evidence_ref");using var db=store.Open();using var tx=db.BeginTransaction(deferred:false);
    string target=null!,at=null!;int priorVersion,priorTarget;
    // Only the newest unrevoked alias for id is considered.
    using(var cmd=Store.Cmd(db,"SELECT target_id,previous_version,target_previous_version,created_at FROM programmatic_identity_aliases WHERE alias_id=$id AND revoked=0 ORDER BY created_at DESC LIMIT 1",("$id",id))){cmd.Transaction=tx;using var r=cmd.ExecuteReader();
        if(!r.Read())return false;target=r.GetString(0);priorVersion=r.GetInt32(1);priorTarget=r.GetInt32(2);at=r.GetString(3);}
    // Revocation requires both records to be exactly one version past what the alias recorded. For
    // example, an alias made at versions 3 and 7 is revoked only while they are at 4 and 8; any
    // later write returns false.
    if(priorTarget<0||Active(db,tx,id).Version!=priorVersion+1||Active(db,tx,target).Version!=priorTarget+1)return false;
    // Each side gets a correction that restores the programmatic block from the version active
    // when the alias was made, while its unknowns and source_url come from that version too.
    foreach(var (serviceId,activeAtAlias)in new[]{(id,priorVersion),(target,priorTarget)}){var prior=ReadCapabilityVersion(db,tx,serviceId,origin,activeAtAlias);
        // The proposal id is derived from service, alias time and evidence, so the same revocation
        // produces the same id.
        var extraction=JsonSerializer.SerializeToElement(new{proposal_id="programmatic-unmerge-"+Hash(serviceId+at+evidence),allowed=true,service_id=serviceId,expected_version=Active(db,tx,serviceId).Version,contribution=new{unknowns=prior["unknowns"]!.DeepClone()},source_urls=new[]{prior["source_url"]!.GetValue<string>()},reasoning_summary="Revoke a strong mapping with unchanged-version fencing; retain every historical ID and revision."},Json.Options);
        var result=WritePublicCorrectionIn(db,tx,extraction,origin,next=>next["programmatic"]=prior["programmatic"]!.DeepClone(),PublicContributionPolicy.CapturedPublic);
        // A correction that is not published throws, and the uncommitted transaction is rolled
        // back, leaving the alias unrevoked.
        MaterialNeed(result.Body["status"]!.GetValue<string>()=="published","programmatic_unmerge_conflict");}
    // created_at narrows the update to the alias row that was just undone.
    Run(db,tx,"UPDATE programmatic_identity_aliases SET revoked=1 WHERE alias_id=$id AND created_at=$at",("$id",id),("$at",at));
    tx.Commit();return true;
}
// Apply only while the exact attempt-generation job is still running. The job, public service version, mark and event write share one transaction.
internal bool ApplyProgrammaticProtocol(ProgrammaticProtocolJob job,ProgrammaticProtocolResult result,string origin){
    using var db=store.Open();using var tx=db.BeginTransaction(deferred:false);
    // Exactly one row must match the exact run, generation, source version and resource, still be
    // running, and point at the latest source record; a retried or superseded attempt gets false.
    long stillRunning=Convert.ToInt64(Scalar(db,tx,"SELECT count(*) FROM programmatic_jobs WHERE job_id=$id AND run_id=$run AND attempt_generation=$gen AND source_version=$version AND resource_id=$resource AND state='running' AND EXISTS(SELECT 1 FROM programmatic_sources s WHERE s.source_id=programmatic_jobs.source_id AND s.source_version=programmatic_jobs.source_version AND s.record_key=programmatic_jobs.record_key AND s.latest=1)",("$id",job.Id),("$run",job.RunId),("$gen",job.Generation),("$version",job.SourceVersion),("$resource",job.ResourceId)));
    if(stillRunning!=1)return false;
    // The mark is read before any write so the event can record both before and after.
    var attemptBefore=ProgrammaticMarkIn(db,tx,job.ResourceId);
    var current=JsonNode.Parse((string)Scalar(db,tx,"SELECT body_json FROM public_capabilities WHERE service_id=$id",("$id",job.ResourceId))!)!.AsObject();
    var metadata=current["programmatic"]!.DeepClone().AsObject();
    // When the array exists, obs is the node inside metadata and additions change it in place;
    // only a missing array must be attached below.
    var obs=metadata["transport_observations"] as JsonArray??[];
    var newObs=new JsonArray();
    foreach(var entry in result.Observations.OfType<JsonObject>()){
        // A JsonNode can have one parent, so newObs gets a clone while stored may go into obs;
        // duplicates already present are not added twice.
        var stored=(JsonObject)entry.DeepClone();stored["endpoint"]=job.Endpoint;newObs.Add(stored.DeepClone());
        if(!obs.Any(n=>JsonNode.DeepEquals(n,stored)))obs.Add(stored);
    }
    if(metadata["transport_observations"]==null)metadata["transport_observations"]=obs;
    metadata["protocol_status"]=result.Status;
    // Evidence only rises, by ordinal comparison: E2 replaces E1, but an E1 result leaves an
    // existing E2.
    if(string.CompareOrdinal(result.EvidenceLevel,metadata["evidence_level"]!.GetValue<string>())>0)metadata["evidence_level"]=result.EvidenceLevel;
    if(result.AccessStatus!="unknown")metadata["access_status"]=result.AccessStatus;
    var profiles=metadata["profiles"]!.AsArray();
    var profile=profiles.OfType<JsonObject>().FirstOrDefault(p=>p["endpoint"]?.GetValue<string>()==job.Endpoint);
    // An endpoint without a profile starts at E0 with unknown access.
    if(profile==null){profile=Profile(job.Endpoint,"E0","unknown",null,false);profiles.Add(profile);}
    if(result.AccessStatus!="unknown")profile["access_status"]=result.AccessStatus;
    if(result.EvidenceLevel=="E2"){
        profile["evidence_level"]="E2";profile["transport"]="streamable_http";profile["capabilities"]=result.Capabilities.DeepClone();profile["metadata_complete"]=result.MetadataComplete;
        // Records one past the current active version, the version this correction is expected to
        // publish.
        metadata["last_good_version"]=Active(db,tx,job.ResourceId).Version+1;
    }
    var profileObs=profile["transport_observations"] as JsonArray??[];
    // Entries already belong to newObs, so clones are added.
    foreach(var entry in newObs)if(!profileObs.Any(n=>JsonNode.DeepEquals(n,entry)))profileObs.Add(entry?.DeepClone());
    if(profile["transport_observations"]==null)profile["transport_observations"]=profileObs;
    profile["protocol_status"]=result.Status;profile["protocol_warnings"]=JsonSerializer.SerializeToNode(result.Warnings,Json.Options);
    // The proposal id is derived from job, generation and the serialized result, so identical
    // results for one attempt produce the same id.
    var extraction=JsonSerializer.SerializeToElement(new{proposal_id="programmatic-protocol-"+Hash(job.Id+job.Generation+Json.String(result)),allowed=true,service_id=job.ResourceId,expected_version=Active(db,tx,job.ResourceId).Version,contribution=new{unknowns=current["unknowns"]!.DeepClone()},source_urls=new[]{current["source_url"]!.GetValue<string>()},reasoning_summary="Versioned metadata-only protocol observation; tools/call and business execution were not run."},Json.Options);
    var write=WritePublicCorrectionIn(db,tx,extraction,origin,j=>j["programmatic"]=metadata,PublicContributionPolicy.CapturedPublic);
    // An unpublished correction throws, rolling back the job state, mark and event along with it.
    MaterialNeed(write.Body["status"]!.GetValue<string>()=="published","programmatic_protocol_conflict");
    // The result status is stored in the error column when the job is marked done.
    Run(db,tx,"UPDATE programmatic_jobs SET state='done',error=$status WHERE job_id=$id AND attempt_generation=$gen",("$status",result.Status),("$id",job.Id),("$gen",job.Generation!));
    var operation=new ProgrammaticResourceMutation("protocol",attemptBefore,ProgrammaticMarkIn(db,tx,job.ResourceId),false,null,null,false,null);
    // The event id combines job, generation and kind, and OR IGNORE keeps a repeated insert from
    // failing or duplicating it.
    Run(db,tx,"INSERT OR IGNORE INTO programmatic_events(event_id,run_id,job_id,generation,kind,body_json,at) VALUES($event,$run,$job,$gen,'protocol_committed',$body,$at)",("$event",job.Id+":"+job.Generation+":protocol_committed"),("$run",job.RunId),("$job",job.Id),("$gen",job.Generation!),("$body",Json.String(new{resource_id=job.ResourceId,status=result.Status,evidence_confidence=result.EvidenceLevel,metadata_complete=result.MetadataComplete,operation})),("$at",DateTimeOffset.UtcNow.ToString("O")));
    tx.Commit();return true;
}
}
