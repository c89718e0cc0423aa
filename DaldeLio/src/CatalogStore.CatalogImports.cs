/*
 * Applies stored catalog import previews to the service catalog, shows catalog data on public
 * service records, and sets up the discovery tables. Apply checks a stored preview and every
 * selected draft inside one transaction, then writes each changed draft through SaveListing, which
 * updates services, catalog_listings, catalog_revisions and changes together. It also stores the
 * applied result so that a repeat of the same selection returns it. Enrich and EnrichMany read a
 * listing under a deferred transaction, hide it when its publication revision no longer matches
 * the service version, and downgrade stale or untrusted availability, stock and price. The
 * discovery helpers create or extend the discovery tables and wrap gap lookup and replay of public
 * requests.
 */
using System.Security.Principal;
using System.Data;
using System.Reflection;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Data.Sqlite;

namespace DaldeLio;
public sealed partial class CatalogStore
{
    /// <summary>
    /// Returns null when no services row exists. A service with no catalog listing reports catalog
    /// revision 0 and a null listing body. The last field is true when a directory_records row
    /// shares the id.
    /// </summary>
    private static Existing ReadExisting(SqliteConnection db,SqliteTransaction tx,string id){using var c=Store.Cmd(db,"SELECT s.version,COALESCE(c.revision,0),s.provider,s.body,c.body_json,s.withdrawn,EXISTS(SELECT 1 FROM directory_records n WHERE n.id=s.id) FROM services s LEFT JOIN catalog_listings c ON c.service_id=s.id WHERE s.id=$id",("$id",id));c.Transaction=tx;using var r=c.ExecuteReader();return r.Read()?new Existing(r.GetInt32(0),r.GetInt32(1),r.GetString(2),r.GetString(3),r.IsDBNull(4)?null:r.GetString(4),r.GetInt32(5)!=0,r.GetInt64(6)!=0):null;}

    public CatalogPreview ReadPreview(string actor,string id)
    {
        Subject(actor);using var db=store.Open();
        // The preview is only found when both the id and the actor match, so another actor's
        // preview gives the same 404 as a missing one.
        return Scalar(db,null,"SELECT preview_json FROM catalog_imports WHERE preview_id=$id AND actor=$a",("$id",id),("$a",actor)) is string j?Decode<CatalogPreview>(j):throw Fault("not_found","记录不可用。",404);
    }
    public CatalogApplied ReadApplied(string actor,string id)
    {
        // The preview is read first so that a missing or foreign preview throws its 404. A preview
        // that exists but has not been applied yet returns null.
        ReadPreview(actor,id);using var db=store.Open();
        return Scalar(db,null,"SELECT applied_json FROM catalog_imports WHERE preview_id=$id AND actor=$a",("$id",id),("$a",actor)) is string j?Decode<CatalogApplied>(j):null;
    }
    public CatalogApplied Apply(string actor,string id,CatalogApply input)
    {
        Subject(actor);
        // The selection must hold between 1 and 50 distinct indices. For example, [2,2] fails here
        // before any database work.
        if(input.SelectedIndices==null||input.SelectedIndices.Length<1||input.SelectedIndices.Length>50||input.SelectedIndices.Distinct().Count()!=input.SelectedIndices.Length)throw Fault("catalog_selection","请明确选择有效草稿。",400);
        // The indices are sorted before hashing, so [3,1] and [1,3] give the same digest and count
        // as the same selection on a replay.
        var digest=Hash(Encode(input.SelectedIndices.OrderBy(x=>x).ToArray()));
        using var db=store.Open();using var tx=db.BeginTransaction();
        CatalogPreview preview;
        // A stored result wins before the expiry check. An already applied preview returns its
        // saved result for the same selection even after it expires, and any other selection gets
        // 409. An expiry time equal to now already counts as expired.
        using(var c=Store.Cmd(db,"SELECT preview_json,expires_ms,applied_json,selection_digest FROM catalog_imports WHERE preview_id=$id AND actor=$actor",("$id",id),("$actor",actor))){c.Transaction=tx;using var r=c.ExecuteReader();if(!r.Read())throw Fault("not_found","草稿不可用。",404);if(!r.IsDBNull(2))return r.GetString(3)==digest?Decode<CatalogApplied>(r.GetString(2)):throw Fault("catalog_apply_conflict","该草稿已经按另一选择应用。",409);if(r.GetInt64(1)<=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())throw Fault("catalog_preview_expired","草稿已过期。",409);preview=Decode<CatalogPreview>(r.GetString(0));}
        // Each index must match an item in the stored preview, otherwise the whole call fails with
        // 400.
        var selected=input.SelectedIndices.Select(i=>preview.Items.SingleOrDefault(x=>x.Index==i)??throw Fault("catalog_selection","选择不存在。",400)).ToArray();
        // All drafts are checked before anything is written. A missing service counts as version 0
        // and revision 0, so a draft that creates a service must expect 0/0. A withdrawn or
        // restricted service, or any version drift, aborts the whole selection with 409 and
        // reports the current version.
        foreach(var x in selected){if(x.Action=="rejected"||x.Item==null)throw Fault("catalog_selection","被拒绝的草稿不能应用。",400);if(x.Item.DataOrigin=="real")throw Fault("catalog_real_source_draft_only","尚未批准真实来源发布，本轮仅保存草稿。",403);var cur=ReadExisting(db,tx,x.ServiceId);if((cur?.Version??0)!=x.ExpectedVersion||(cur?.CatalogRevision??0)!=x.ExpectedCatalogRevision||cur?.Withdrawn==true||Store.IsRestricted(db,tx,x.ServiceId,cur?.Provider??EditorProvider))throw new ApiFault(409,"version_conflict","选中项已变化；本次全部未写入，请重新预览。",cur?.Version??0,null);}
        var created=selected.Count(p=>p.Action=="create");
        // Capacity counts only the drafts marked "create". For example, 98 services plus 3 creates
        // with a limit of 100 gives 101, which is refused with 429.
        if(Convert.ToInt64(Scalar(db,tx,"SELECT count(*) FROM services")!)+created>maxServices)throw Fault("capacity_limit","目录容量不足。",429);
        var now=DateTimeOffset.UtcNow.ToString("O");
        // The existing row is read again here rather than reused from the check loop, because an
        // earlier listing in this same transaction may already have inserted or changed it. Each
        // "no_change" draft is skipped, but it still appears in the applied ids and counts. Each
        // saved listing is tracked for publication, as the maintain and withdraw paths do.
        foreach(var p in selected.Where(p=>p.Action!="no_change")){SaveListing(db,tx,p.ServiceId,p.Item!,ReadExisting(db,tx,p.ServiceId),p.ExpectedCatalogRevision+1,actor,now);TrackPublicationRevision(db,tx,p.ServiceId);}
        // The result lists every selected service id, including the "no_change" ones, with
        // separate counts for create, update and no_change.
        var applied=new CatalogApplied(id,selected.Select(p=>p.ServiceId).ToArray(),created,selected.Count(p=>p.Action=="update"),selected.Count(p=>p.Action=="no_change"));
        // The applied result and the selection digest are stored in the same transaction as the
        // listings, so a replay sees either all of them or none.
        Run(db,tx,"UPDATE catalog_imports SET applied_json=$json,selection_digest=$selection WHERE preview_id=$id",("$json",Encode(applied)),("$selection",digest),("$id",id));tx.Commit();return applied;
    }
    private static void SaveListing(SqliteConnection db,SqliteTransaction tx,string id,CatalogItem item,Existing current,int revision,string actor,string now,Card publicCard=null)
    {
        Store.PreservePublicLayout(db,tx,id);
        // The service version to build on is 0 when no service row exists, so a new service starts
        // at version 1.
        var basis=current?.Version??0;
        // The stored draft is bound to this service id, and its expected version is cleared.
        item=item with{ServiceId=id,ExpectedVersion=0};
        // The services row is written only for a new service or one the editor owns. A service
        // from another provider keeps its own card and version, and only its listing changes
        // below.
        if(current==null||EditorOwned(current))
        {
            // A card passed in by the caller is used as is. Otherwise one is built from the draft,
            // with the summary cut to its first 260 characters of the description.
            publicCard??=new()
            {
                ServiceId=id,ProviderId=EditorProvider,ProviderName=item.DisplayName,
                ExecutionProvider="原渠道提供者（未经本站核实）",Title=item.Title,
                Summary=item.Description[..Math.Min(260,item.Description.Length)],
                Description=item.Description,Category="physical",
                RuntimeKind="human_or_physical",Tags=item.Categories,
                EntryKind="contact",EntryUrl=item.ContactEntry,SourceUrl=item.SourceUrl,
                OriginKind="public_lead",
                Pricing=new Price{Mode="quote",Currency="",Unit="待确认"},
                Availability="unknown",
                Limitations=["公开资料整理，未经提供者确认；请到原渠道核实。"]
            };
            // On conflict only body, version and updated change. Provider, status_version and
            // withdrawn keep their stored values.
            Run(db,tx,"INSERT INTO services(id,provider,body,version,status_version,updated,status_at,withdrawn) VALUES($id,$provider,$body,$v,1,$now,$now,0) ON CONFLICT(id) DO UPDATE SET body=$body,version=$v,updated=$now",
                ("$id",id),("$provider",EditorProvider),("$body",Encode(publicCard)),("$v",basis+1),("$now",now));
        }
        Store.PreservePublicLayout(db,tx,id);
        // On conflict the original locator_key and record_owner stay, while the body and revision
        // are replaced and the confirmed fields reset to an empty list.
        Run(db,tx,"INSERT INTO catalog_listings(service_id,locator_key,body_json,record_owner,revision) VALUES($id,$l,$body,$a,$r) ON CONFLICT(service_id) DO UPDATE SET body_json=$body,revision=$r,confirmed_fields_json='[]'",("$id",id),("$l",Locator(item)),("$body",Encode(item)),("$a",actor),("$r",revision));
        Run(db,tx,"INSERT INTO catalog_revisions VALUES($id,$r,$body,$editor,$now)",("$id",id),("$r",revision),("$body",Encode(item)),("$editor",actor),("$now",now));
        // The change event copies the version and status_version the services row holds after the
        // upsert above.
        Run(db,tx,"INSERT INTO changes(service,version,status_version,event,at) SELECT id,version,status_version,'catalog_updated',$now FROM services WHERE id=$id",("$id",id),("$now",now));
    }

    public List<Record> EnrichMany(List<Record> records,SqliteConnection shared=null,SqliteTransaction transaction=null)
    {
        // A connection is opened only when the caller passes none, and it is disposed here. A
        // shared connection stays open for the caller.
        using var owned=shared==null?store.Open():null;
        var db=shared??owned;
        // A local transaction is deferred and never committed. It only gives every record in the
        // batch the same read view, and disposing it ends it.
        using var localTransaction=transaction==null?db.BeginTransaction(true):null;
        var tx=transaction??localTransaction;
        // Records without public intent are dropped. The rest reuse this connection and
        // transaction, so Enrich opens nothing of its own.
        return records.Where(r=>Store.PublicIntentAvailable(db,tx,r.Card.ServiceId)).Select(r=>Enrich(r,db,tx)).ToList();
    }
    public Record Enrich(Record record,SqliteConnection shared=null,SqliteTransaction transaction=null)
    {
        using var owned=shared==null?store.Open():null;using var local=transaction==null?(shared??owned!).BeginTransaction(true):null;
        var db=shared??owned;var tx=transaction??local;
        Store.RequirePublicIntent(db,tx,record.Card.ServiceId);
        var p=Performance(record.Card.ServiceId,db,tx);
        // A record is callable only when its directory record is natively executable and its
        // effective status is "accepting".
        bool callable=NativeExecutable(db,tx,record.Card.ServiceId)&&record.EffectiveStatus=="accepting";
        var revision=ResolvePublicationRevision(db,tx,record.Card.ServiceId);
        object actualVersion = null;
        if (revision!=null)
        {
            actualVersion=Convert.ToInt32(Scalar(
                    db,
                    tx,
                    "SELECT version FROM services WHERE id=$id",
                    ("$id", record.Card.ServiceId)
                )
            );
            // When a publication revision is tracked, the listing is shown only while it equals
            // the service version. For example, revision 3 against version 4 hides the catalog and
            // makes the record not callable, but the performance data stays.
            if((int)actualVersion!=revision.Revision)
                return record with{Catalog=null,CatalogPerformance=p,CatalogCallable=false};
        }
        // With no listing row, the record keeps its existing Catalog value and only gains
        // performance and callability.
        using var c=Store.Cmd(db,"SELECT body_json,ownership_state,provider_subject,confirmed_fields_json,revision FROM catalog_listings WHERE service_id=$id",("$id",record.Card.ServiceId));c.Transaction=tx;using var r=c.ExecuteReader();if(!r.Read())return record with{CatalogPerformance=p,CatalogCallable=callable};
        var it=Decode<CatalogItem>(r.GetString(0));var now=DateTimeOffset.UtcNow;
        // The availability status is shown only while ObservedAt <= now < ValidUntil and its
        // source is trusted by the provenance. Otherwise it reads "unknown".
        var availability=it.Availability.ObservedAt is {} ao&&ao<=now&&it.Availability.ValidUntil is {} av&&av>now&&Trusted(it.Availability.SourceId,it.Provenance)?it.Availability.Status:"unknown";
        // The stock quantity follows the same time window and trust rule, and becomes null when
        // any of them fails.
        var stock=it.StockInfo.ObservedAt is {} so&&so<=now&&it.StockInfo.ValidUntil is {} sv&&sv>now&&Trusted(it.StockInfo.SourceId,it.Provenance)?it.StockInfo.Quantity:null;
        // The price type turns "unknown" when the price has expired, when it was observed in the
        // future, or when it is a "source_reference" from an untrusted source.
        var priceType=it.PriceInfo.Type;if(it.PriceInfo.ValidUntil is {} pv&&pv<=now||(it.PriceInfo.ObservedAt is {} po&&po>now)||(priceType=="source_reference"&&!Trusted(it.PriceInfo.SourceId,it.Provenance)))priceType="unknown";
        // The merchant id hashes the provider subject together with the service id, so the same
        // subject gets a different 20-character id for each service. The listing counts as
        // callable now only for "existing_node" access on a callable record.
        var cat=new CatalogPublic("r5.1",record.Card.OriginKind=="public_lead"?"public_index":"provider_submission",r.GetString(1),r.IsDBNull(2)?null:"merchant-"+Hash(r.GetString(2)+record.Card.ServiceId)[..20],Decode<string[]>(r.GetString(3)),it.Provenance,it.AccessMode,it.ContactEntry,it.AccessMode=="existing_node"&&callable,it.PriceInfo,priceType,it.Availability,availability,it.StockInfo,stock,it.Regions,it.DeclaredConstraints,it.DataOrigin,r.GetInt32(4),p);
        return record with{Catalog=cat,CatalogPerformance=p,CatalogCallable=cat.CallableNow};
    }
    private static bool NativeExecutable(SqliteConnection db,SqliteTransaction tx,string id)
    {
        // Only a directory record that is not withdrawn can make a service natively executable.
        if(Scalar(db,tx,"SELECT card_json FROM directory_records WHERE id=$id AND withdrawn=0",("$id",id)) is not string json)
            return false;
        using var document=JsonDocument.Parse(json);var root=document.RootElement;
        // The card must be machine-run, declare at least one action, and name an absolute http or
        // https endpoint.
        Uri? u=null;bool use=root.GetProperty("execution_mode").GetString()!="human_or_physical"&&root.GetProperty("actions").GetArrayLength()>0&&root.GetProperty("endpoint_ref").ValueKind==JsonValueKind.String&&Uri.TryCreate(root.GetProperty("endpoint_ref").GetString(),UriKind.Absolute,out u)&&(u.Scheme=="http"||u.Scheme=="https");
        return use&&u.UserInfo.Length==0&&u.Fragment.Length==0&&(u.Scheme=="https"||u.IsLoopback);
    }
    internal void InitializeUnknownDiscovery()
    {
        using var db=store.Open();using var tx=db.BeginTransaction();
        // Every table is created only if missing. INSERT OR IGNORE seeds the single scheduler row
        // with a streak of 0 and leaves an existing streak alone.
        Run(db,tx,"CREATE TABLE IF NOT EXISTS unknown_discovery_tasks(id TEXT PRIMARY KEY,identity TEXT NOT NULL UNIQUE,topic TEXT NOT NULL,trigger_kind TEXT NOT NULL,plan_json TEXT NOT NULL,status TEXT NOT NULL,generation INTEGER NOT NULL DEFAULT 1,lease_token TEXT,lease_until_ms INTEGER,claimed_ms INTEGER,execution_started INTEGER NOT NULL DEFAULT 0,fixture_sha256 TEXT,reason TEXT,created_ms INTEGER NOT NULL,ended_ms INTEGER);"+
            "CREATE TABLE IF NOT EXISTS unknown_discovery_gaps(task_id TEXT NOT NULL REFERENCES unknown_discovery_tasks(id),gap_id TEXT NOT NULL REFERENCES public_gaps(id),PRIMARY KEY(task_id,gap_id));"+
            "CREATE TABLE IF NOT EXISTS unknown_discovery_claims(request_id TEXT PRIMARY KEY,task_id TEXT NOT NULL UNIQUE REFERENCES unknown_discovery_tasks(id),token TEXT NOT NULL,generation INTEGER NOT NULL);"+
            "CREATE TABLE IF NOT EXISTS unknown_discovery_queries(task_id TEXT NOT NULL REFERENCES unknown_discovery_tasks(id),query_id TEXT NOT NULL,status TEXT NOT NULL,raw_count INTEGER,receipt_sha256 TEXT,PRIMARY KEY(task_id,query_id));"+
            "CREATE TABLE IF NOT EXISTS unknown_discovery_candidates(id TEXT PRIMARY KEY,identity TEXT NOT NULL UNIQUE,url TEXT NOT NULL,body_json TEXT NOT NULL,relation_state TEXT NOT NULL,contribution_id TEXT NOT NULL REFERENCES public_contributions(id));"+
            "CREATE TABLE IF NOT EXISTS unknown_discovery_leads(task_id TEXT NOT NULL,query_id TEXT NOT NULL,ordinal INTEGER NOT NULL,raw_sha256 TEXT NOT NULL,candidate_id TEXT REFERENCES unknown_discovery_candidates(id),disposition TEXT NOT NULL,PRIMARY KEY(task_id,query_id,ordinal),FOREIGN KEY(task_id,query_id) REFERENCES unknown_discovery_queries(task_id,query_id));"+
            "CREATE TABLE IF NOT EXISTS unknown_discovery_scheduler(id INTEGER PRIMARY KEY,gap_streak INTEGER NOT NULL);INSERT OR IGNORE INTO unknown_discovery_scheduler VALUES(1,0);");
        var existing=new HashSet<string>(StringComparer.Ordinal);using(var pragma=Store.Cmd(db,"PRAGMA table_info(unknown_discovery_tasks)")){pragma.Transaction=tx;using var reader=pragma.ExecuteReader();while(reader.Read())existing.Add(reader.GetString(1));}
        // Each listed column missing from the tasks table is added, so a database whose table has
        // fewer columns reaches the same shape. The names come only from this fixed list.
        foreach(var column in new[]{("semantic_key","TEXT"),("cycle_evidence","TEXT"),("cycle_parent","TEXT"),("cooldown_until_ms","INTEGER"),("transport_kind","TEXT"),("http_limit","INTEGER"),("byte_limit","INTEGER"),("wall_ms","INTEGER"),("http_started_ms","INTEGER"),("http_deadline_ms","INTEGER"),("http_attempts","INTEGER NOT NULL DEFAULT 0"),("decoded_bytes","INTEGER NOT NULL DEFAULT 0"),("http_journal_json","TEXT NOT NULL DEFAULT '[]'")})
            if(!existing.Contains(column.Item1))Run(db,tx,"ALTER TABLE unknown_discovery_tasks ADD COLUMN "+column.Item1+" "+column.Item2);
        // The tables, the scheduler seed and the added columns are committed together.
        tx.Commit();
    }
    internal JsonObject DiscoveryGap(SqliteConnection db,SqliteTransaction tx,string id,string origin)
    {
        // The gap view is returned only after its request has passed the scope check for this
        // origin.
        var gap=GapView(db,tx,id,origin);ValidateGapScope(GapRequest(gap),origin,db,tx);return gap;
    }
    /// <summary>
    /// The evidence is a hash of the gap's identity and its workflow_version, so a change in either
    /// gives a new value. The gap must carry workflow_version.
    /// </summary>
    internal string DiscoveryCycleEvidence(SqliteConnection db,SqliteTransaction tx,JsonObject gap,string origin)=>Hash(Json.String(new{gap_identity=GapIdentity(GapRequest(gap),origin,db,tx,GapChecker,"pelnoro.conditions.v1"),workflow_version=gap["workflow_version"]!.GetValue<int>()}));
    /// <summary>
    /// A request that matches an earlier stored one returns the saved receipt instead of creating a
    /// new contribution. The status URL is cloned because a JSON node can belong to only one
    /// parent.
    /// </summary>
    internal JsonObject DiscoveryRequest(SqliteConnection db,SqliteTransaction tx,JsonObject input,string taskId,string origin)
    {var replay=PublicReplay(db,tx,"discovery_task",input);if(replay.HasValue)return replay.Value.Body;var id=Id("contribution-");var receipt=Receipt(id,"queued",origin,null,null,null,null,null,["候选发现仅产生待核查线索，不发布、认证或执行能力。"]);receipt["discovery_task_id"]=taskId;receipt["read_url"]=receipt["status_url"]!.DeepClone();InsertPublicRequest(db,tx,id,"discovery_task",input,receipt);return receipt;}
    /// <summary>
    /// Returns the stored receipt body for a matching earlier request, or null when there is none.
    /// </summary>
    internal JsonObject? DiscoveryReplay(SqliteConnection db,SqliteTransaction tx,JsonObject input)=>PublicReplay(db,tx,"discovery_task",input)?.Body;
}
