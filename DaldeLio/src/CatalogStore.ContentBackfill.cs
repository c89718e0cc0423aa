/*
 * Sets up and runs a resumable content-moderation backfill over public catalog objects stored in
 * SQLite. Initialization takes a file backup first, then creates a job table and a per-target
 * attempt ledger and starts a baseline job, all in one transaction. A job fixes its scope and an
 * upper key when it starts. BackfillNextKeys then pages through target keys in ordinal order after
 * the job's cursor, taken either from the live catalog queries in BackfillKeys or from an exact
 * selection list. Attempt rows finish only while still 'reserved', and each finish raises the
 * matching job counter and version; BackfillMatches and BackfillRisk decide whether a loaded
 * source fits the scope's filters.
 */
using System.Text.Json;

namespace DaldeLio;

public sealed partial class CatalogStore
{
    /// <summary>
    /// Idempotent setup: it returns early once both backfill tables exist, and otherwise writes a
    /// backup to a new file before any schema change.
    /// </summary>
    public void InitializeContentBackfill(string absoluteBackupPath)
    {
        // A relative path would resolve against the process working directory, so only fully
        // qualified destinations are accepted.
        if (!Path.IsPathFullyQualified(absoluteBackupPath))
            throw Fault("backfill_backup_required", "Use a new absolute consistent backup destination.", 400);
        using var db = store.Open();
        // Backfill depends on content moderation metadata, so that must already be initialized.
        if (!ContentModerationReady(db, null)) throw Fault("backfill_content_dependency", "Initialize existing content moderation first.", 409);
        if (BackfillReady(db, null))
        {
            ValidateBackfill(db);
            return;
        }
        // Exactly one of the two tables existing means an earlier setup stopped partway; it is
        // kept as found rather than dropped or recreated.
        if (PublicationTable(db, null, "content_backfill_jobs") || PublicationTable(db, null, "content_backfill_attempts"))
            throw Fault("backfill_schema_incomplete", "Existing unknown backfill metadata was preserved.", 409);
        // Both paths are normalized and compared case-insensitively, so writing the backup over
        // the live database file is refused even when the spelling differs.
        if (Path.GetFullPath(absoluteBackupPath).Equals(Path.GetFullPath(db.DataSource), StringComparison.OrdinalIgnoreCase))
            throw Fault("backfill_backup_required", "The backup must be a different new file.", 400);
        store.Backup(absoluteBackupPath);
        using var tx = db.BeginTransaction();
        // Readiness is checked again inside the transaction, so a setup that finished after the
        // first check leads to validation instead of a second CREATE TABLE.
        if (BackfillReady(db, tx))
        {
            ValidateBackfill(db, tx);
            tx.Commit();
            return;
        }
        // The jobs CHECK keeps every counter non-negative and keeps checked+restricted+unknown at
        // or below reserved_count. Attempts are keyed by (job_id, target_key), so a job holds at
        // most one attempt per target.
        Run(db, tx, """
CREATE TABLE content_backfill_jobs(
 job_id TEXT PRIMARY KEY,scope_json TEXT NOT NULL CHECK(json_valid(scope_json)),scope_hash TEXT NOT NULL,
 state TEXT NOT NULL CHECK(state IN('active','completed','exhausted')),version INTEGER NOT NULL CHECK(version>0),
 cursor TEXT,upper_key TEXT NOT NULL,reserved_count INTEGER NOT NULL DEFAULT 0,checked_count INTEGER NOT NULL DEFAULT 0,
 restricted_count INTEGER NOT NULL DEFAULT 0,unknown_count INTEGER NOT NULL DEFAULT 0,created_at TEXT NOT NULL,updated_at TEXT NOT NULL,
 CHECK(reserved_count>=0 AND checked_count>=0 AND restricted_count>=0 AND unknown_count>=0 AND checked_count+restricted_count+unknown_count<=reserved_count));
CREATE INDEX content_backfill_active ON content_backfill_jobs(state,created_at,job_id);
CREATE TABLE content_backfill_attempts(
 job_id TEXT NOT NULL REFERENCES content_backfill_jobs(job_id),target_key TEXT NOT NULL,kind TEXT NOT NULL,object_id TEXT NOT NULL,revision INTEGER NOT NULL,
 content_hash TEXT,outcome TEXT NOT NULL CHECK(outcome IN('reserved','checked','restricted','unknown','skipped')),reason_code TEXT,
 decision_id TEXT,reserved_at TEXT NOT NULL,completed_at TEXT,PRIMARY KEY(job_id,target_key));
CREATE INDEX content_backfill_reserved ON content_backfill_attempts(job_id,outcome,target_key);
""");
        // The stored schema marker is later compared with BackfillSelectionSchema before an exact
        // selection is read.
        Run(db,tx,"INSERT INTO meta(k,v) VALUES('content_backfill_schema',$schema)",("$schema",BackfillSchema));
        // The baseline job goes through the same normalizing BackfillScope path as caller-started
        // jobs, so a rerun compares equal scopes.
        StartBackfillIn(db,tx,BackfillBaseline,BackfillScope(new("pelnoro.content-policy.v2.2-text.1",BackfillKinds,[],[],"all",10000,"all",null)));
        // Foreign keys are checked before commit, so a setup that breaks references is rolled back
        // together with the new tables.
        RequireMigrationForeignKeys(db,tx);tx.Commit();
    }

    /// <summary>
    /// Throws unless both backfill tables exist; it checks only that the tables exist and changes
    /// nothing.
    /// </summary>
    private static void ValidateBackfill(Microsoft.Data.Sqlite.SqliteConnection db, Microsoft.Data.Sqlite.SqliteTransaction? tx = null)
    {
        foreach (var table in new[]{"content_backfill_jobs","content_backfill_attempts"})
            if (!PublicationTable(db,tx,table)) throw Fault("backfill_schema_incomplete", "Backfill metadata is incomplete; no budget was reset.", 409);
    }

    /// <summary>
    /// Lazily yields (kind, id, revision) candidates one kind at a time, with the reader kept open
    /// while the caller enumerates. Kinds it does not recognize, and kinds whose source table is
    /// absent, yield nothing.
    /// </summary>
    private static IEnumerable<BackfillKey> BackfillKeys(Microsoft.Data.Sqlite.SqliteConnection db,Microsoft.Data.Sqlite.SqliteTransaction? tx,string[]kinds)
    {
        foreach(var kind in kinds)
        {
            // Public facts come from a helper rather than SQL, and each is given revision 1.
            if(kind=="public_fact") { foreach(var f in IndependentPublicFacts(db,tx)) yield return new(kind,f.ObjectId,1); continue; }
            // Card and linked-content queries share one eligibility filter: public, published,
            // capability or need, not withdrawn, publisher not disabled, and no site restriction
            // on the service or its provider. For cards, UNION merges the current version with
            // eligibility and visibility revisions and drops duplicate (id, revision) pairs.
            var sql=kind switch
            {
                "card"=> "SELECT s.id,s.version FROM services s WHERE s.visibility='public' AND s.status='published' AND s.card_type IN('capability','need') AND s.withdrawn=0 AND NOT EXISTS(SELECT 1 FROM publishers p WHERE p.id=s.provider AND p.enabled=0) AND NOT EXISTS(SELECT 1 FROM site_restrictions p WHERE (p.scope='service' AND p.subject=s.id) OR (p.scope='provider' AND p.subject=s.provider)) UNION SELECT r.service_id,r.revision FROM publication_eligibility_revisions r JOIN services s ON s.id=r.service_id WHERE r.card_type=s.card_type AND s.visibility='public' AND s.status='published' AND s.card_type IN('capability','need') AND s.withdrawn=0 AND NOT EXISTS(SELECT 1 FROM publishers p WHERE p.id=s.provider AND p.enabled=0) AND NOT EXISTS(SELECT 1 FROM site_restrictions p WHERE (p.scope='service' AND p.subject=s.id) OR (p.scope='provider' AND p.subject=s.provider))"+(PublicationTable(db,tx,"capability_revision_visibility")?" UNION SELECT v.service_id,v.version FROM capability_revision_visibility v JOIN services s ON s.id=v.service_id WHERE v.visibility='public' AND v.status='published' AND v.card_type=s.card_type AND s.visibility='public' AND s.status='published' AND s.card_type IN('capability','need') AND s.withdrawn=0 AND NOT EXISTS(SELECT 1 FROM publishers p WHERE p.id=s.provider AND p.enabled=0) AND NOT EXISTS(SELECT 1 FROM site_restrictions p WHERE (p.scope='service' AND p.subject=s.id) OR (p.scope='provider' AND p.subject=s.provider))":""),
                "observation"=>PublicationTable(db,tx,"public_capability_observations")?"SELECT o.id,1 FROM public_capability_observations o JOIN public_contributions c ON c.id=o.id JOIN services s ON s.id=o.service_id WHERE c.kind='observation' AND json_type(c.request_json,'$.public_intake')='true' AND s.visibility='public' AND s.status='published' AND s.card_type IN('capability','need') AND s.withdrawn=0 AND NOT EXISTS(SELECT 1 FROM publishers p WHERE p.id=s.provider AND p.enabled=0) AND NOT EXISTS(SELECT 1 FROM site_restrictions p WHERE (p.scope='service' AND p.subject=s.id) OR (p.scope='provider' AND p.subject=s.provider))":null,
                "correction"=>PublicationTable(db,tx,"public_capability_corrections")?"SELECT o.id,1 FROM public_capability_corrections o JOIN public_contributions c ON c.id=o.id JOIN services s ON s.id=o.service_id WHERE c.kind='correction' AND json_type(c.request_json,'$.public_intake')='true' AND s.visibility='public' AND s.status='published' AND s.card_type IN('capability','need') AND s.withdrawn=0 AND NOT EXISTS(SELECT 1 FROM publishers p WHERE p.id=s.provider AND p.enabled=0) AND NOT EXISTS(SELECT 1 FROM site_restrictions p WHERE (p.scope='service' AND p.subject=s.id) OR (p.scope='provider' AND p.subject=s.provider))":null,
                "bundle"=>PublicationTable(db,tx,"public_capability_bundles")?"SELECT b.id,1 FROM public_capability_bundles b WHERE EXISTS(SELECT 1 FROM public_contributions c WHERE c.kind='bundle' AND json_type(c.request_json,'$.public_intake')='true' AND json_extract(c.response_json,'$.bundle_id')=b.id)":null,
                "summary"=>PublicationTable(db,tx,"catalog_public_summaries")?"SELECT p.id,p.revision FROM catalog_public_summaries p JOIN catalog_cooperations c ON c.id=p.cooperation_id JOIN services s ON s.id=c.service_id WHERE (p.status='approved' AND p.public_payload IS NOT NULL AND c.approved_summary=p.id OR p.status IN('pending','content_hold','content_disallowed') AND (p.revision=c.revision OR p.public_payload IS NOT NULL) OR p.status='rejected' AND p.revision=c.revision AND substr(p.reason,1,7)='policy_') AND s.visibility='public' AND s.status='published' AND s.card_type IN('capability','need') AND s.withdrawn=0 AND NOT EXISTS(SELECT 1 FROM publishers p WHERE p.id=s.provider AND p.enabled=0) AND NOT EXISTS(SELECT 1 FROM site_restrictions p WHERE (p.scope='service' AND p.subject=s.id) OR (p.scope='provider' AND p.subject=s.provider))":null,
                _=>null};
            // A null query means the kind is unknown or its table is missing.
            if(sql is not null)
            {
                using var cmd=Store.Cmd(db,sql);cmd.Transaction=tx;using var row=cmd.ExecuteReader();
                // Rows with a revision of zero or less are skipped, so no key is produced for
                // them.
                while(row.Read()) { var revision=row.GetInt32(1); if(revision>0) yield return new(kind,row.GetString(0),revision); }
            }
        }
    }

    /// <summary>
    /// Loads a job and rejects it if the stored scope JSON no longer hashes to scope_hash, so a job
    /// whose scope was changed in place is not resumed.
    /// </summary>
    private static ContentBackfillJob BackfillRead(Microsoft.Data.Sqlite.SqliteConnection db,Microsoft.Data.Sqlite.SqliteTransaction? tx,string id)
    {
        using var c=Store.Cmd(db,"SELECT state,version,scope_json,cursor,upper_key,reserved_count,checked_count,restricted_count,unknown_count,scope_hash FROM content_backfill_jobs WHERE job_id=$id",("$id",id));
        c.Transaction=tx;using var r=c.ExecuteReader();if(!r.Read())throw Fault("not_found", "The scoped backfill job is unavailable.", 404);
        var json=r.GetString(2);var scope=Decode<ContentBackfillScope>(json);if(Hash(json)!=r.GetString(9))throw Fault("backfill_scope_changed", "The stored scope or exact selection changed; no work was repeated.", 409);
        // An exact selection is also rechecked, and it is accepted only while the meta schema
        // marker equals BackfillSelectionSchema.
        if(scope.Selection is not null)
        {
            ValidateBackfillSelection(scope);
            if(Scalar(db,tx,"SELECT v FROM meta WHERE k='content_backfill_schema'") as string!=BackfillSelectionSchema)throw Fault("followup_selection_changed", "The stored exact selection is not valid for this reader.", 409);
        }
        return new(id,r.GetString(0),r.GetInt32(1),scope,r.IsDBNull(3)?null:r.GetString(3),
            r.GetString(4),r.GetInt32(5),r.GetInt32(6),r.GetInt32(7),r.GetInt32(8));
    }

    /// <summary>
    /// Starting a job is idempotent per job ID: the same normalized scope returns the stored job
    /// unchanged, and a different scope throws without touching its counters.
    /// </summary>
    private static ContentBackfillJob StartBackfillIn(Microsoft.Data.Sqlite.SqliteConnection db,Microsoft.Data.Sqlite.SqliteTransaction tx,string id,ContentBackfillScope scope)
    {
        var json=Encode(scope);var hash=Hash(json);
        if(Scalar(db,tx,"SELECT scope_json FROM content_backfill_jobs WHERE job_id=$id",("$id",id)) is string existing)
        { if(Encode(BackfillScope(Decode<ContentBackfillScope>(existing)))!=json)throw Fault("backfill_scope_conflict", "This job ID already binds a different scope; no counters were reset.", 409); return BackfillRead(db,tx,id); }
        // The upper key is the ordinally greatest key present at start time, so objects whose keys
        // sort later are never paged. With keys "a","c","b" it is "c"; with no keys it stays empty
        // and the job is stored as completed.
        string upper="";foreach(var key in BackfillKeys(db,tx,scope.Kinds))if(string.CompareOrdinal(key.Key,upper)>0)upper=key.Key;
        var now=PublicationTime(DateTimeOffset.UtcNow);
        Run(db,tx,"INSERT INTO content_backfill_jobs(job_id,scope_json,scope_hash,state,version,cursor,upper_key,reserved_count,checked_count,restricted_count,unknown_count,created_at,updated_at) VALUES($id,$scope,$hash,$state,1,NULL,$upper,0,0,0,0,$now,$now)",
            ("$id",id),("$scope",json),("$hash",hash),("$state",upper.Length==0?"completed":"active"),("$upper",upper),("$now",now));
        return BackfillRead(db,tx,id);
    }

    /// <summary>
    /// Caller-started jobs may not carry an exact selection; only scopes without one are accepted
    /// here.
    /// </summary>
    public ContentBackfillJob StartContentBackfill(string jobId,ContentBackfillScope scope)
    { BackfillId(jobId);scope=BackfillScope(scope); if(scope.Selection is not null)throw Fault("followup_derivation_required", "Exact followups must be derived from the retained parent ledger.", 409); using var db=store.Open();using var tx=db.BeginTransaction();RequireBackfill(db,tx);var r=StartBackfillIn(db,tx,jobId,scope);tx.Commit();return r; }
    /// <summary>
    /// The true argument asks Microsoft.Data.Sqlite for a deferred transaction, so this read does
    /// not take the write lock when it begins.
    /// </summary>
    public ContentBackfillJob ReadContentBackfill(string jobId){BackfillId(jobId);using var db=store.Open();using var tx=db.BeginTransaction(true);RequireBackfill(db,tx);return BackfillRead(db,tx,jobId);}

    /// <summary>
    /// Returns at most limit keys that sort after the cursor and no later than UpperKey, in ordinal
    /// order; a null cursor means nothing has been paged yet.
    /// </summary>
    private static BackfillKey[] BackfillNextKeys(Microsoft.Data.Sqlite.SqliteConnection db,Microsoft.Data.Sqlite.SqliteTransaction tx,ContentBackfillJob job,int limit)
    {
        if(limit<=0)return [];
        var selection=job.Scope.Selection;
        // Exact selections are filtered from the stored target list rather than requeried, so
        // catalog changes do not add or remove targets.
        if(selection is not null)
        {
            ValidateBackfillSelection(job.Scope);
            return selection.Targets.Select(t=>new BackfillKey(t.Kind,t.ObjectId,t.Revision)).
                Where(t=>(job.Cursor is null||string.CompareOrdinal(t.Key,job.Cursor)>0)&&string.CompareOrdinal(t.Key,job.UpperKey)<=0).
                OrderBy(t=>t.Key,StringComparer.Ordinal).Take(limit).ToArray();
        }
        // A bounded sorted map keeps only the limit smallest keys seen, so memory stays near
        // limit+1 however many candidates there are. With limit 2 and keys c, a, b the map holds
        // {c}, then {a,c}, then {a,b} after c is dropped.
        var keep=new SortedDictionary<string,BackfillKey>(StringComparer.Ordinal);
        foreach(var key in BackfillKeys(db,tx,job.Scope.Kinds))
        {
            var text=key.Key;if((job.Cursor is not null&&string.CompareOrdinal(text,job.Cursor)<=0)||string.CompareOrdinal(text,job.UpperKey)>0)continue;
            // TryAdd keeps the first key seen when two candidates produce the same key text.
            keep.TryAdd(text,key);if(keep.Count>limit)keep.Remove(keep.Keys.Last());
        }
        return keep.Values.ToArray();
    }

    /// <summary>
    /// Moves one reserved attempt to its final outcome and bumps the job's matching counter and
    /// version in the same transaction.
    /// </summary>
    private static void BackfillFinishAttempt(Microsoft.Data.Sqlite.SqliteConnection db,Microsoft.Data.Sqlite.SqliteTransaction tx,string job,BackfillKey target,string outcome,string? reason,DateTimeOffset now,string? decision=null)
    {
        // The update only matches a row still in 'reserved', so finishing an attempt twice, or one
        // never reserved, changes no row and returns before any counter moves.
        using var a=Store.Cmd(db,"UPDATE content_backfill_attempts SET outcome=$outcome,reason_code=$reason,decision_id=$decision,completed_at=$now WHERE job_id=$job AND target_key=$key AND outcome='reserved'",("$outcome",outcome),("$reason",reason),("$decision",decision),("$now",PublicationTime(now)),("$job",job),("$key",target.Key));a.Transaction=tx;if(a.ExecuteNonQuery()!=1)return;
        // Only 'checked' and 'restricted' have their own columns; any other outcome is counted in
        // unknown_count.
        var column=outcome=="checked"?"checked_count":outcome=="restricted"?"restricted_count":"unknown_count";
        Run(db,tx,"UPDATE content_backfill_jobs SET "+column+"="+column+"+1,version=version+1,updated_at=$now WHERE job_id=$id",("$now",PublicationTime(now)),("$id",job));
    }

    /// <summary>
    /// Closes up to limit leftover reserved attempts, in target_key order, as unknown with no
    /// retry, and returns how many were selected.
    /// </summary>
    private static int BackfillRecover(Microsoft.Data.Sqlite.SqliteConnection db,Microsoft.Data.Sqlite.SqliteTransaction tx,string job,int limit,DateTimeOffset now)
    {
        var targets=new List<BackfillKey>();
        // All targets are read into a list before any update, so the reader is closed before the
        // same connection writes.
        using(var c=Store.Cmd(db,"SELECT kind,object_id,revision FROM content_backfill_attempts WHERE job_id=$id AND outcome='reserved' ORDER BY target_key LIMIT $limit",("$id",job),("$limit",limit))){c.Transaction=tx;using var r=c.ExecuteReader();while(r.Read())targets.Add(new(r.GetString(0),r.GetString(1),r.GetInt32(2)));}
        foreach(var target in targets)BackfillFinishAttempt(db,tx,job,target,"unknown","unknown_no_retry",now);
        return targets.Count;
    }

    /// <summary>
    /// Looks for a media field anywhere in the tree. A field counts as present unless it is null,
    /// false, an empty array, an empty object or a blank string; numbers and true count.
    /// </summary>
    private static bool BackfillHasMedia(JsonElement value)
    {
        if(value.ValueKind==JsonValueKind.Object)foreach(var p in value.EnumerateObject())
        {
            var v=p.Value;
            if(PublicationMediaField(p.Name)&&(v.ValueKind is not JsonValueKind.Null and not JsonValueKind.False)&&!(v.ValueKind==JsonValueKind.Array&&v.GetArrayLength()==0)&&!(v.ValueKind==JsonValueKind.Object&&!v.EnumerateObject().Any())&&!(v.ValueKind==JsonValueKind.String&&string.IsNullOrWhiteSpace(v.GetString())))return true;
            // Nested values are searched even when the field name is not a media field.
            if(BackfillHasMedia(v))return true;
        }
        else if(value.ValueKind==JsonValueKind.Array)foreach(var v in value.EnumerateArray())if(BackfillHasMedia(v))return true;
        return false;
    }

    /// <summary>
    /// Collects category strings from the top object and from the nested intent_card,
    /// library_material and changes objects; other branches are not searched.
    /// </summary>
    private static void BackfillCategories(JsonElement value,HashSet<string> categories)
    {
        if(value.ValueKind!=JsonValueKind.Object)return;
        foreach(var p in value.EnumerateObject())
        {
            if(p.Name is "category" or "categories" or "semantic_category")AddCategories(p.Value,categories);
            else if(p.Name is "intent_card" or "library_material" or "changes")BackfillCategories(p.Value,categories);
        }
        // A category is one string or an array of strings; other values name none.
        static void AddCategories(JsonElement value,HashSet<string> categories)
        {
            if(value.ValueKind==JsonValueKind.String)categories.Add(value.GetString()!);
            else if(value.ValueKind==JsonValueKind.Array)foreach(var v in value.EnumerateArray())if(v.ValueKind==JsonValueKind.String)categories.Add(v.GetString()!);
        }
    }

    /// <summary>
    /// Maps the current moderation state to one of three scope risk labels. Without a stored
    /// decision, a card falls back to its latest review, but only if that review's content hash
    /// equals the source's.
    /// </summary>
    private static string BackfillRisk(Microsoft.Data.Sqlite.SqliteConnection db,Microsoft.Data.Sqlite.SqliteTransaction tx,ContentObjectSource source,DateTimeOffset now)
    {
        var decision=ContentDecision(db,tx,source,now);
        var result=decision?.Decision;
        var reason=decision?.ReasonCode;
        var state=decision?.TechnicalState;
        var hold=decision?.NeedsSupplement==true;
        if(decision is null&&source.Kind=="card"&&PublicationLatestReview(db,tx,source.ObjectId,source.Revision,false)is {} review&&review.ContentHash==source.ContentHash)
        {
            result=review.Decision;reason=review.ReasonCode;state=review.TechnicalState;hold=review.Provisional;
        }
        // A queued or running check wins over any result, so a 'hold' that is still running is
        // reported as provisional_or_unknown rather than restricted.
        if(state is "queued" or "running")return "provisional_or_unknown";
        if(result is "hold" or "disallow")return "restricted";
        // Holds that need more material and provisional reasons stay provisional even when the
        // result is 'allow'.
        if(hold||reason is "legacy_provisional" or "provisional_allow")return "provisional_or_unknown";
        // A missing or unrecognized result also lands in provisional_or_unknown, so only an
        // explicit allow or allow_with_notice is 'allowed'.
        return result is "allow" or "allow_with_notice"?"allowed":"provisional_or_unknown";
    }

    private static bool BackfillMatches(Microsoft.Data.Sqlite.SqliteConnection db,Microsoft.Data.Sqlite.SqliteTransaction tx,ContentBackfillScope scope,ContentObjectSource source,DateTimeOffset now,out bool unknown)
    {
        // The risk label is computed only when the scope filters on risk; "all" skips the decision
        // lookup.
        unknown=false;if(scope.Risk!="all"&&scope.Risk!=BackfillRisk(db,tx,source,now))return false;
        using var doc=JsonDocument.Parse(source.PublicJson);var root=doc.RootElement;
        if(scope.Categories.Length>0)
        {
            var categories=new HashSet<string>(StringComparer.Ordinal);
            BackfillCategories(root,categories);
            // When the object names no category itself, categories are taken from the eligible
            // legacy cards of the service_id at the root and in each items entry.
            if(categories.Count==0&&root.ValueKind==JsonValueKind.Object)
            {
                var ids=new HashSet<string>(StringComparer.Ordinal);
                if(root.TryGetProperty("service_id",out var one)&&one.ValueKind==JsonValueKind.String)ids.Add(one.GetString()!);
                if(root.TryGetProperty("items",out var items)&&items.ValueKind==JsonValueKind.Array)foreach(var item in items.EnumerateArray())if(item.ValueKind==JsonValueKind.Object&&item.TryGetProperty("service_id",out var service)&&service.ValueKind==JsonValueKind.String)ids.Add(service.GetString()!);
                foreach(var id in ids)if(ResolvePublicationRevision(db,tx,id)is {Eligible:true,LegacyCardJson:{} card})using(var c=JsonDocument.Parse(card))BackfillCategories(c.RootElement,categories);
            }
            // With a category filter and no category found at all, the source is reported as
            // unknown rather than as a plain mismatch.
            if(categories.Count==0)
            {
                unknown=true; return false;
            }
            // One shared category between the scope and the source is enough to match.
            if(!scope.Categories.Any(categories.Contains))return false;
        }
        if(scope.Languages.Length>0&&!scope.Languages.Contains(PublicationPolicyText(source.PublicJson).Language,StringComparer.Ordinal))return false;
        var media=BackfillHasMedia(root);
        // A media value other than "all", "with_media" or "text_only" matches nothing.
        return scope.Media=="all"||(scope.Media=="with_media"&&media)||(scope.Media=="text_only"&&!media);
    }

    /// <summary>
    /// Load failures of the listed kinds give null so the caller can treat the target as
    /// unreadable; other exception types still propagate.
    /// </summary>
    private static ContentObjectSource? BackfillSource(Microsoft.Data.Sqlite.SqliteConnection db,Microsoft.Data.Sqlite.SqliteTransaction tx,BackfillKey target)
    { try{return ContentSource(db,tx,target.Kind,target.Id,target.Revision);}catch(Exception ex)when(ex is ApiFault or JsonException or InvalidOperationException or ArgumentException or FormatException){return null;} }
}
