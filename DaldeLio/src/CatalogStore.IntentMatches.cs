/*
 * Advances long-running watch tasks that match one confirmed need against published capabilities,
 * and lets need owners page through and update the resulting match events. Each pump call takes
 * one waiting task in rotating id order and derives hard conditions from the stored need revision.
 * It gathers candidate capability ids from an initial catalog scan, then from the change journal,
 * plus periodic evidence sweeps, and reprojects each candidate into a versioned match event that
 * is journaled. All writes are guarded by version checks inside one transaction, and listing
 * orders events by their first journal sequence.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DaldeLio;
public sealed partial class CatalogStore {
    /// <summary>Incrementally pumps durable criteria and resumable evidence sweeps.</summary>
    private int PumpIntentMatchesIn(IntentAccountStore accounts, int batchSize) {
        accounts.RequireStore(store);
        if (batchSize is < 1 or > 128) throw Fault("match_batch_invalid", "Use a bounded batch from 1 to 128.", 400);
        using var db = store.Open(); using var tx = db.BeginTransaction();
        var task = (string?)null; string? need=null, owner=null, criteriaText=null, checkpointText=null, contract=null; var version=0;
        // The CASE puts tasks after the cursor first and then wraps to the start. With tasks a, b,
        // c and cursor b, this call picks c; the next call finds nothing after c and wraps to a.
        using(var c=Store.Cmd(db,"SELECT task_id,need_service_id,owner_principal_id,criteria_json,checkpoint_json,version,contract_version FROM discovery_tasks WHERE task_type='long_watch' AND status='waiting_for_match' ORDER BY CASE WHEN task_id>$after THEN 0 ELSE 1 END,task_id LIMIT 1",("$after",matchTaskAfter??""))){c.Transaction=tx;using var r=c.ExecuteReader();if(r.Read()){task=r.GetString(0);need=r.GetString(1);owner=r.GetString(2);criteriaText=r.GetString(3);checkpointText=r.GetString(4);version=r.GetInt32(5);contract=r.GetString(6);}}
        // The in-memory cursor moves before any work. If a later step throws and the transaction
        // rolls back, the next call still moves on to another task instead of retrying this one
        // first.
        if(task is null)return 0; matchTaskAfter=task;
        var criteria=Decode<WatchCriteria>(criteriaText!);var checkpoint=Decode<WatchCheckpoint>(checkpointText!);
        var now=DateTimeOffset.UtcNow.ToString("O");
        string? paused=MatchPrincipalActive(db,tx,accounts,owner!)?null:"assurance_unavailable";
        // This runs after the principal check, so a need failure replaces an assurance reason.
        try{RequireWatchNeed(db,tx,criteria.NeedRef);}catch(ApiFault){paused="need_changed_or_paused";}
        // Compare-and-swap on the version read above. If another writer bumped the row, the 409
        // leaves the transaction uncommitted, so none of this call's match writes persist.
        void Save(string state,WatchCheckpoint point){ if(RunCount(db,tx,"UPDATE discovery_tasks SET checkpoint_json=$c,status=$s,version=version+1,updated_at=$at WHERE task_id=$id AND version=$v",("$c",EncodeWatchCheckpoint(db,tx,point)),("$s",state),("$at",now),("$id",task),("$v",version))!=1)throw Fault("version_conflict","Watch progress changed.",409); }
        // A paused task leaves the waiting_for_match selection, so the pump no longer visits it
        // while its status stays paused.
        if(paused is not null){Save("paused",checkpoint with{LastProcessedAt=now,Reason=paused});tx.Commit();return 1;}
        // Conditions come from the exact confirmed need revision rather than the live need. A
        // missing revision aborts the call with a 409.
        var legacyText=(string?)Scalar(db,tx,"SELECT body_json FROM public_capability_revisions WHERE service_id=$id AND version=$v",("$id",criteria.NeedRef.CardId),("$v",criteria.NeedRef.Version))??throw Fault("watch_need_unavailable","The confirmed need revision is unavailable.",409);
        var legacy=PublishedBodyObject(legacyText,criteria.NeedRef.CardId,criteria.NeedRef.Version);
        // The stored criteria's All and Any lists are discarded. All is rebuilt from the
        // revision's intent_card, and Any is emptied.
        criteria=criteria with { All=ScopedNeedConditions(legacy["intent_card"]!.AsObject()).ToArray(), Any=Array.Empty<CandidateCondition>() };
        // A task on any other contract restarts its initial scan and is stamped with the new
        // contract. The local contract variable keeps the old value, so the early return below
        // cannot skip saving this reset.
        if(contract!="pelnoro.intent-match.v2"){checkpoint=checkpoint with{InitialAfterId=null,InitialComplete=false};Run(db,tx,"UPDATE discovery_tasks SET contract_version=$contract WHERE task_id=$id AND version=$v",("$contract","pelnoro.intent-match.v2"),("$id",task),("$v",version));}
        var changed=new List<string>();var next=checkpoint.AfterSequence;var nextInitial=checkpoint.InitialAfterId;var initialComplete=checkpoint.InitialComplete;
        // Initial mode pages eligible capabilities by id. A short page ends the scan: with
        // batchSize 100 and 40 rows, the cursor becomes the 40th id and the scan is complete.
        // Journal mode reads entries after AfterSequence, skipping intent_match and proposal
        // entries so the pump's own writes do not retrigger it. A short page jumps the cursor to
        // the journal's maximum seq, past filtered tail entries. AfterSequence stays fixed during
        // the initial scan.
        if(!checkpoint.InitialComplete){using var c=Store.Cmd(db,"SELECT s.id FROM services s WHERE s.visibility='public' AND s.status='published' AND s.card_type='capability' AND s.withdrawn=0 AND NOT EXISTS(SELECT 1 FROM publishers b WHERE b.id=s.provider AND b.enabled=0) AND NOT EXISTS(SELECT 1 FROM site_restrictions b WHERE (b.scope='service' AND b.subject=s.id) OR (b.scope='provider' AND b.subject=s.provider)) AND "+Store.PublicationReadPredicate(db,tx)+" AND ($after IS NULL OR s.id>$after) ORDER BY s.id LIMIT $limit",("$after",checkpoint.InitialAfterId),("$limit",batchSize));c.Transaction=tx;using var r=c.ExecuteReader();while(r.Read())changed.Add(r.GetString(0));nextInitial=changed.LastOrDefault()??nextInitial;initialComplete=changed.Count<batchSize;}else{var bounded=0;using(var c=Store.Cmd(db,"SELECT seq,service FROM changes WHERE seq>$after AND substr(event,1,length($match))!=$match AND substr(event,1,length($proposal))!=$proposal ORDER BY seq LIMIT $limit",("$after",checkpoint.AfterSequence),("$match","intent_match:"),("$proposal",ProposalJournalPrefix),("$limit",batchSize))){c.Transaction=tx;using var r=c.ExecuteReader();while(r.Read()){next=r.GetInt64(0);changed.Add(r.GetString(1));bounded++;}}if(bounded<batchSize)next=Convert.ToInt64(Scalar(db,tx,"SELECT COALESCE(max(seq),0) FROM changes"));}
        var nextEvidence=checkpoint.EvidenceAfterId;var nextSweep=checkpoint.EvidenceSweepNotBefore;
        // Uses the checkpoint's old InitialComplete, so sweeps start only on the call after the
        // scan finishes. A full page keeps the id cursor and allows an immediate next sweep. With
        // batchSize 128 and 50 ids, the cursor resets to null and the next sweep waits 30 seconds.
        if(checkpoint.InitialComplete&&CatalogEvidenceReady(db,tx)&&Scalar(db,tx,"SELECT 1 FROM intent_catalog_evidence LIMIT 1")is not null&&(nextSweep is null||DateTimeOffset.Parse(nextSweep)<=DateTimeOffset.Parse(now))){var batch=new List<string>();using(var c=Store.Cmd(db,"SELECT DISTINCT service_id FROM intent_catalog_evidence WHERE ($after IS NULL OR service_id>$after) ORDER BY service_id LIMIT $limit",("$after",nextEvidence),("$limit",batchSize))){c.Transaction=tx;using var r=c.ExecuteReader();while(r.Read())batch.Add(r.GetString(0));}changed.AddRange(batch);nextEvidence=batch.Count==batchSize?batch[^1]:null;nextSweep=batch.Count==batchSize?null:DateTimeOffset.Parse(now).AddSeconds(30).ToString("O");}
        // The same id can arrive from both the journal and a sweep, so duplicates are dropped
        // before matching.
        foreach(var id in changed.Distinct(StringComparer.Ordinal))MatchWatchCapability(db,tx,need!,criteria,id,now);
        // Unchanged cursors mean this call read no candidate rows, so returning without a commit
        // discards nothing.
        if(contract=="pelnoro.intent-match.v2"&&next==checkpoint.AfterSequence&&nextInitial==checkpoint.InitialAfterId&&initialComplete==checkpoint.InitialComplete&&nextEvidence==checkpoint.EvidenceAfterId&&nextSweep==checkpoint.EvidenceSweepNotBefore)return 0;
        Save("waiting_for_match",checkpoint with{AfterSequence=next,InitialAfterId=nextInitial,InitialComplete=initialComplete,LastProcessedAt=now,Reason=null,EvidenceAfterId=nextEvidence,EvidenceSweepNotBefore=nextSweep});tx.Commit();return 1;
    }
    /// <summary>
    /// Callers compare the affected-row count with 1 to detect a lost version race.
    /// </summary>
    private static int RunCount(SqliteConnection db,SqliteTransaction tx,string sql,params (string,object?)[] values){using var c=Store.Cmd(db,sql,values);c.Transaction=tx;return c.ExecuteNonQuery();}
    private void MatchWatchCapability(SqliteConnection db,SqliteTransaction tx,string need,WatchCriteria criteria,string id,string now){
        string? body=null,legacy=null,rowHash=null;var revision=0;var eligible=false;
        // Eligibility uses the same predicate as the initial scan. An unknown id leaves eligible
        // false, so its matches are invalidated below.
        using(var c=Store.Cmd(db,"SELECT s.version,s.body,s.updated,p.body_json,(s.visibility='public' AND s.status='published' AND s.card_type='capability' AND s.withdrawn=0 AND NOT EXISTS(SELECT 1 FROM publishers b WHERE b.id=s.provider AND b.enabled=0) AND NOT EXISTS(SELECT 1 FROM site_restrictions b WHERE (b.scope='service' AND b.subject=s.id) OR (b.scope='provider' AND b.subject=s.provider))) FROM services s LEFT JOIN public_capabilities p ON p.service_id=s.id WHERE s.id=$id",("$id",id))){c.Transaction=tx;using var r=c.ExecuteReader();if(r.Read()){revision=r.GetInt32(0);legacy=r.GetString(1);rowHash=r.GetString(2);body=r.IsDBNull(3)?null:r.GetString(3);eligible=r.GetBoolean(4);}}
        // A publication record can only narrow eligibility. When it is eligible, its revision and
        // bodies replace those of the service row.
        var publication=ResolvePublicationRevision(db,tx,id);if(publication is not null){eligible&=publication.Eligible;if(publication.Eligible){revision=publication.Revision;legacy=publication.LegacyCardJson;body=publication.RawBody;}}
        // Marks every event for this need revision and capability as not_match unless it already
        // carries the unavailable marker.
        if(!eligible){InvalidateWatchMatches(db,tx,need,criteria.NeedRef.Version,id,"unavailable",now);return;}
        // Parse failures are tolerated. Invalid or non-object card JSON leaves facts empty, and a
        // missing or mismatched body revision leaves evidence null, so projection runs on whatever
        // data remains.
        JsonObject? evidence=null;var facts=new JsonObject();try{facts=(JsonNode.Parse(legacy!)as JsonObject)??new JsonObject();if(body is not null)evidence=PublishedBodyObject(body,id,revision);}catch(JsonException){}catch(ApiFault e)when(e.Code is "version_not_found" or "capability_identity_mismatch"){}
        var projected=CandidateHardMatcher.Project(id,revision,evidence,facts,rowHash!,criteria.All,criteria.Any);
        // With no conditions at all, the class is forced to partial_or_unknown whatever the
        // projection says. The marker fingerprints the source data so unchanged facts cause no
        // update.
        var cls=criteria.All.Length+criteria.Any.Length==0?"partial_or_unknown":projected.MatchClass;var marker=MatchSourceStateHash(db,tx,id,revision,facts);
        // A conflict on this revision downgrades the capability's events for other revisions. The
        // current revision is excluded and handled below.
        if(cls=="not_match")InvalidateWatchMatches(db,tx,need,criteria.NeedRef.Version,id,"public_conflict:"+revision,now,revision);
        string? eid=null,oldClass=null,oldMarker=null;var oldVersion=0;
        // An event is keyed by need, need revision, capability, capability revision and rule
        // version.
        using(var c=Store.Cmd(db,"SELECT match_event_id,match_class,source_state_hash,version FROM match_events WHERE need_service_id=$n AND need_revision=$nr AND capability_service_id=$c AND capability_revision=$cr AND match_rule_version=$rule",("$n",need),("$nr",criteria.NeedRef.Version),("$c",id),("$cr",revision),("$rule","pelnoro.hard-match.v2"))){c.Transaction=tx;using var r=c.ExecuteReader();if(r.Read()){eid=r.GetString(0);oldClass=r.GetString(1);oldMarker=r.GetString(2);oldVersion=r.GetInt32(3);}}
        // A not_match with no prior event is never stored. New events start at version 1 with
        // status new and are journaled.
        if(eid is null){if(cls=="not_match")return;eid=Id("match-");Run(db,tx,"INSERT INTO match_events(match_event_id,need_service_id,capability_service_id,need_revision,capability_revision,match_rule_version,match_class,matched_at,status,version,source_state_hash) VALUES($id,$n,$c,$nr,$cr,$rule,$class,$at,'new',1,$hash)",("$id",eid),("$n",need),("$c",id),("$nr",criteria.NeedRef.Version),("$cr",revision),("$rule","pelnoro.hard-match.v2"),("$class",cls),("$at",now),("$hash",marker));JournalMatch(db,tx,eid,need,criteria.NeedRef.Version,1,now);return;}
        // Updates only when the class or the fingerprint changed, resetting status to new so the
        // owner sees the event again. A lost version race skips journaling.
        if((oldClass!=cls||oldMarker!=marker)&&RunCount(db,tx,"UPDATE match_events SET match_class=$class,source_state_hash=$hash,status='new',matched_at=$at,version=version+1 WHERE match_event_id=$id AND version=$v",("$class",cls),("$hash",marker),("$at",now),("$id",eid),("$v",oldVersion))==1)JournalMatch(db,tx,eid,need,criteria.NeedRef.Version,oldVersion+1,now);
    }
    /// <summary>
    /// Drops status_ttl_seconds before hashing, so changes to that field alone do not alter the
    /// fingerprint. Only the listed availability and inventory fields count, and the evidence
    /// signal is taken at the current time.
    /// </summary>
    private string MatchSourceStateHash(SqliteConnection db,SqliteTransaction tx,string id,int revision,JsonObject legacy){var f=legacy.DeepClone().AsObject();f.Remove("status_ttl_seconds");var facts=new JsonObject{["revision"]=revision,["card"]=f};AddFields("signed_availability",Scalar(db,tx,"SELECT payload_json FROM directory_availability WHERE id=$id",("$id",id)) as string,new[]{"state","capacity_total","capacity_available","queue_min_seconds","queue_max_seconds"},ref facts);AddFields("inventory",Scalar(db,tx,"SELECT inventory FROM service_details WHERE id=$id",("$id",id))as string,new[]{"available","unit"},ref facts);var signal=CandidateEvidenceSignalAt(db,tx,id,DateTimeOffset.UtcNow);if(signal is not null)facts["attribute_evidence"]=signal;return Hash(facts.ToJsonString(Json.Options));}
    /// <summary>
    /// Absent or non-object JSON adds no section. A listed field missing from the object is stored
    /// as null.
    /// </summary>
    static void AddFields(string name,string? json,string[] fields,ref JsonObject facts){if(json is null||JsonNode.Parse(json) is not JsonObject o)return;var part=new JsonObject();foreach(var k in fields)part[k]=o[k]?.DeepClone();facts[name]=part;}
    /// <summary>
    /// Ids are collected before updating so no reader stays open during writes. Events already
    /// carrying the marker are skipped, so repeated calls do not re-journal them. A null
    /// exceptRevision covers all revisions.
    /// </summary>
    private static void InvalidateWatchMatches(SqliteConnection db,SqliteTransaction tx,string need,int needRevision,string cap,string marker,string at,int? exceptRevision=null){var ids=new List<(string,int)>();using(var c=Store.Cmd(db,"SELECT match_event_id,version FROM match_events WHERE need_service_id=$need AND need_revision=$nr AND capability_service_id=$cap AND source_state_hash!=$hash AND ($except IS NULL OR capability_revision!=$except)",("$need",need),("$nr",needRevision),("$cap",cap),("$hash",marker),("$except",exceptRevision))){c.Transaction=tx;using var r=c.ExecuteReader();while(r.Read())ids.Add((r.GetString(0),r.GetInt32(1)));}foreach(var(eid,v) in ids)if(RunCount(db,tx,"UPDATE match_events SET match_class='not_match',source_state_hash=$hash,status='new',matched_at=$at,version=version+1 WHERE match_event_id=$id AND version=$v",("$hash",marker),("$at",at),("$id",eid),("$v",v))==1)JournalMatch(db,tx,eid,need,needRevision,v+1,at);}
    /// <summary>
    /// Arguments are validated before a connection is opened.
    /// </summary>
    public IntentMatchPage ListIntentMatchEvents(IntentAccountStore accounts,string actor,IntentMatchList input){if(input.After<0||input.Limit is<1 or>1000)throw Fault("match_page_invalid","Use a stable cursor and page size 1–1000.",400);accounts.RequireStore(store);using var db=store.Open();using var tx=db.BeginTransaction(true);accounts.OwnerAccount(db,tx,actor);
        // The total ignores the cursor and page size, so it counts all of the actor's events,
        // optionally for one need.
        var count=Convert.ToInt64(Scalar(db,tx,"SELECT count(*) FROM match_events m JOIN intent_card_owners o ON o.service_id=m.need_service_id WHERE EXISTS(SELECT 1 FROM account_principals a WHERE a.principal_id=o.principal_id AND a.account_id=$actor AND a.role='owner') AND ($need IS NULL OR m.need_service_id=$need)",("$actor",actor),("$need",input.NeedServiceId)));
        // The ordinal is the event's earliest journal seq, so its position stays stable across
        // later updates. Limit+1 rows are requested: with Limit 50, a 51st row sets hasMore and is
        // dropped. Evidence is attached only when IndependentParentAvailable holds and the
        // capability's current publication still matches the event's revision.
        using var c=Store.Cmd(db,"SELECT (SELECT min(seq) FROM changes c WHERE c.event='intent_match:'||m.match_event_id) AS ordinal,m.match_event_id,m.need_service_id,m.capability_service_id,m.need_revision,m.capability_revision,CASE WHEN m.match_rule_version='pelnoro.hard-match.v2' THEN m.match_class ELSE 'partial_or_unknown' END,m.matched_at,m.status,m.version,EXISTS(SELECT 1 FROM services s WHERE s.id=m.capability_service_id AND s.version=m.capability_revision AND s.visibility='public' AND s.status='published' AND s.card_type='capability' AND s.withdrawn=0 AND NOT EXISTS(SELECT 1 FROM publishers b WHERE b.id=s.provider AND b.enabled=0) AND NOT EXISTS(SELECT 1 FROM site_restrictions b WHERE (b.scope='service' AND b.subject=s.id) OR (b.scope='provider' AND b.subject=s.provider))) FROM match_events m JOIN intent_card_owners o ON o.service_id=m.need_service_id WHERE EXISTS(SELECT 1 FROM account_principals a WHERE a.principal_id=o.principal_id AND a.account_id=$actor AND a.role='owner') AND ($need IS NULL OR m.need_service_id=$need) AND ordinal>$after ORDER BY ordinal LIMIT $limit",("$actor",actor),("$need",input.NeedServiceId),("$after",input.After),("$limit",input.Limit+1));c.Transaction=tx;using var r=c.ExecuteReader();var rows=new List<IntentMatchEventView>();var hasMore=false;var publicationAt=DateTimeOffset.UtcNow;while(r.Read()){if(rows.Count==input.Limit){hasMore=true;break;}var v=new IntentMatchEventView(r.GetInt64(0),r.GetString(1),r.GetString(2),r.GetString(3),r.GetInt32(4),r.GetInt32(5),r.GetString(6),r.GetString(7),r.GetString(8),r.GetInt32(9),r.GetBoolean(10));var publication=ResolvePublicationRevision(db,tx,v.CapabilityServiceId);if(IndependentParentAvailable(db,tx,v.CapabilityServiceId)&&((publication is not null&&publication.Eligible&&publication.Revision==v.CapabilityRevision)||(publication is null&&v.CurrentPublicVersion)))v=v with{AttributeEvidence=CandidateEvidenceAt(db,tx,v.CapabilityServiceId,publicationAt)};rows.Add(v);}
        // The next cursor is the last returned ordinal. It is null when the page is final.
        return new IntentMatchPage(rows.ToArray(),count,hasMore?rows[^1].Ordinal:null,!hasMore);
    }
    /// <summary>
    /// Only seen, acted, dismissed or archived are accepted, and a positive expected version is
    /// required.
    /// </summary>
    public object ChangeIntentMatchEvent(IntentAccountStore accounts,string actor,IntentMatchEventChange input){if(input.ExpectedVersion<1)throw Fault("match_version_required","A positive expected_version is required.",400);if(input.Status is not("seen" or "acted" or "dismissed" or "archived"))throw Fault("match_status_invalid","Select an explicit event status.",400);accounts.RequireStore(store);using var db=store.Open();using var tx=db.BeginTransaction();var account=accounts.RequireL1(db,tx,actor);
        string? need=null;var needRev=0;var v=0;
        // Missing events and events the account does not own both return the same 404. The
        // expected-version 409 carries the current version, and the update repeats the version
        // guard in case the row changed after the read.
        using(var c=Store.Cmd(db,"SELECT m.need_service_id,m.need_revision,m.version,o.principal_id FROM match_events m JOIN intent_card_owners o ON o.service_id=m.need_service_id WHERE m.match_event_id=$id",("$id",input.EventId))){c.Transaction=tx;using var r=c.ExecuteReader();if(!r.Read()||!account.Principals.Any(p=>p.PrincipalId==r.GetString(3)))throw Fault("not_found","The event is unavailable.",404);need=r.GetString(0);needRev=r.GetInt32(1);v=r.GetInt32(2);}if(v!=input.ExpectedVersion)throw new ApiFault(409,"version_conflict","Read this event before changing it.",v);var now=DateTimeOffset.UtcNow.ToString("O");if(RunCount(db,tx,"UPDATE match_events SET status=$s,version=version+1 WHERE match_event_id=$id AND version=$v",("$s",input.Status),("$id",input.EventId),("$v",v))!=1)throw Fault("version_conflict","The event changed.",409);JournalMatch(db,tx,input.EventId,need!,needRev,v+1,now);tx.Commit();return new{event_id=input.EventId,status=input.Status,version=v+1};}
}
