/*
 * Records one fetched public source observation inside a caller-owned SQLite transaction and, for
 * services, ties it to a public capability card and its library material. A run first deduplicates
 * on the exact source, version and record key, then resolves a resource id, creates or corrects
 * the card, and stores the material and its organization row. Last, it appends a new latest
 * programmatic_sources row and queues a parse job. An optional observer gets before and after
 * resource marks through the local Observed helper, which wraps every return.
 */
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
namespace DaldeLio;
public sealed partial class CatalogStore
{
 /// <summary>
 /// The caller owns db and tx, so every Scalar, Run and Cmd here must pass tx. The publication's
 /// fourth flag is "new resource" and the fifth is "duplicate".
 /// </summary>
 internal ProgrammaticPublication SubmitProgrammaticIn(SqliteConnection db,SqliteTransaction tx,ProgrammaticSourceInput source,PublicSourceRead read,string artifact,string origin,Action<ProgrammaticResourceMutation>? observe=null){
  // Length limits are 1–200 characters for source id and version and 1–300 for record key;
  // failures stop the call before any query.
  Rules.Text(source.SourceId,1,200,"source_id");Rules.Text(source.SourceVersion,1,200,"source_version");Rules.Text(source.RecordKey,1,300,"record_key");
  // The read must be a 2xx response for the same normalized public URL as the declared source.
  var url=PublicUrl(source.Url);MaterialNeed(PublicUrl(read.Document.Url)==url && read.Document.StatusCode is>=200 and <300,"programmatic_source_mismatch");
  // hash covers the decoded text, while read.Sha256 identifies the captured bytes; both are used
  // below.
  var hash=Hash(read.Text);var now=DateTimeOffset.UtcNow.ToString("O");string? id=null,materialId=null;bool created=false;int currentVersion=0;JsonObject? metadata=null;ProgrammaticResourceMark? before=null;
  // Only counted when an observer exists, and checked across all versions of the key, not just
  // this one.
  var sourceKnown=observe!=null && Convert.ToInt64(Scalar(db,tx,"SELECT count(*) FROM programmatic_sources WHERE source_id=$source AND record_key=$record",("$source",source.SourceId),("$record",source.RecordKey)))>0;
  // The observer sees the resource mark before and after this source, and whether the source key was already known.
  ProgrammaticPublication Observed(ProgrammaticPublication p){if(observe!=null&&p.ResourceId is {} rid&&ProgrammaticMarkIn(db,tx,rid) is {} after)observe(new("source",before??after with{Version=0,SourceKeys=[],ProfileKeys=[],CapabilityKeys=[]},after,p.NewResource,ProgrammaticSourceKey(source.SourceId,source.RecordKey),sourceKnown,p.Duplicate,p.State));return p;}
  // A replay of the same source, version and record is a duplicate: nothing is written and the
  // stored outcome is returned.
  using(var exact=Store.Cmd(db,"SELECT resource_id,material_id,body_json FROM programmatic_sources WHERE source_id=$source AND source_version=$version AND record_key=$record",("$source",source.SourceId),("$version",source.SourceVersion),("$record",source.RecordKey))){exact.Transaction=tx;using var reader=exact.ExecuteReader();if(reader.Read()){
   // The same version with different text is rejected rather than overwritten.
   var old=JsonNode.Parse(reader.GetString(2))!;MaterialNeed(old["text_utf8_sha256"]!.GetValue<string>()==hash,"programmatic_source_version_conflict");
   var foundId=reader.IsDBNull(0)?null:reader.GetString(0);var foundMaterial=reader.IsDBNull(1)?null:reader.GetString(1);
   // A row saved while a correction awaited review has no resource_id, so its pending_resource_id
   // supplies the id and version; with neither, the version is 0.
   var pendingId=old["pending_resource_id"]?.GetValue<string>();var version=foundId is not null ? Active(db,tx,foundId).Version : pendingId is null ? 0 : Active(db,tx,pendingId).Version;return Observed(new ProgrammaticPublication(foundId??pendingId,foundMaterial,version,false,true,old["publication_state"]?.GetValue<string>()??"published"));
  }}
  // source-version is only a transport dedupe key.  The record key is the canonical public publication:
  // an updated version of the same service must enter the same publication path.
  if(source.IsService){
   // A strong key counts only when the owner is verified and evidence is attached; otherwise the
   // service is matched only by its own source record.
   var identityKey=source.OwnerVerified && source.StrongIdentityKey!=null && source.OwnerEvidenceRef!=null ? source.StrongIdentityKey : null;
   if(identityKey!=null)id=Scalar(db,tx,"SELECT resource_id FROM programmatic_identity_keys WHERE identity_key=$key",("$key",identityKey)) as string;
   // Automation may observe the same endpoint repeatedly but has no owner proof.  The weak parser stream
   // attaches to its own concrete record; nothing automatic becomes canonical by content hash or title.
   id??=Scalar(db,tx,"SELECT resource_id FROM programmatic_sources WHERE source_id=$source AND record_key=$record AND resource_id IS NOT NULL ORDER BY latest DESC,created_at DESC LIMIT 1",("$source",source.SourceId),("$record",source.RecordKey)) as string;
   // Legacy public directory entries predate worker records.  A first exact document observation may attach only to an
   // existing visible legacy resource; we do not pick another service or invent outside a one-URL migration shim.
   if(id==null && source.RecordKey=="document" && source.Family is not("registry" or "package_index")) using(var c=Store.Cmd(db,"SELECT resource_id FROM programmatic_legacy_documents WHERE url=$url ORDER BY resource_id",("$url",ProgrammaticUrl.Normalize(url)))){c.Transaction=tx;using var r=c.ExecuteReader();if(r.Read()){var x=r.GetString(0);if(!r.Read())id=x;}}
   // Fallback id is "cap-p-" plus the first 24 characters of a hash of the strong key, or of
   // source id and record key joined by a newline.
   id??="cap-p-"+Hash(identityKey??source.SourceId+"\n"+source.RecordKey)[..24];
   // a public identity alias is a redirect, not a second thing for the resource card to represent.
   var current=Scalar(db,tx,"SELECT body_json FROM public_capabilities WHERE service_id=$id",("$id",id)) as string;
   // Follows alias_to redirects at most 8 times, so an alias cycle ends on whatever id the last
   // hop reached.
   for(int aliases=0;current!=null && JsonNode.Parse(current)!["programmatic"]?["alias_to"] is JsonValue alias && aliases<8;aliases++){id=alias.GetValue<string>();current=Scalar(db,tx,"SELECT body_json FROM public_capabilities WHERE service_id=$id",("$id",id)) as string;}
   // Taken after alias resolution so the mark belongs to the card that is actually updated.
   if(observe!=null)before=ProgrammaticMarkIn(db,tx,id!);
   // Existing metadata is cloned so edits stay local until handed to the card writers below.
   var oldMetadata=current is null ? null : JsonNode.Parse(current)!["programmatic"];metadata=oldMetadata is null?InitialProgrammatic(source):(JsonObject)oldMetadata.DeepClone();
   // A card that predates programmatic metadata and has a legacy document row is flagged as a
   // baseline identity.
   if(current is not null && oldMetadata is null && Convert.ToInt64(Scalar(db,tx,"SELECT count(*) FROM programmatic_legacy_documents WHERE resource_id=$id",("$id",id)))>0)metadata["baseline_identity"]=true;
   if(identityKey==null && metadata["identity_status"]?.GetValue<string>()=="pending"){
    // Collects every other service with an identical title as a weak hint only; the list replaces
    // any earlier possible_same_as.
    var weak=new JsonArray();using var same=Store.Cmd(db,"SELECT service_id FROM public_capabilities WHERE service_id<>$id AND json_extract(body_json,'$.title')=$title",("$id",id),("$title",source.Title));same.Transaction=tx;using var rs=same.ExecuteReader();while(rs.Read())weak.Add(new JsonObject{["resource_id"]=rs.GetString(0),["reason"]="same_title_is_weak_not_identity"});
    metadata["possible_same_as"]=weak;
   }
   if(identityKey!=null){metadata["identity_status"]="confirmed";metadata["strong_identity_key"]=identityKey;metadata["owner_evidence_ref"]=source.OwnerEvidenceRef;}
   // source_ids behaves as a set: a repeated submission from the same source adds nothing.
   var sources=metadata["source_ids"]!.AsArray();if(!sources.Any(x=>x?.GetValue<string>()==source.SourceId))sources.Add(source.SourceId);
   AddProfile(metadata,source.Endpoint,"E0","unknown",null,false);
   // Reuses a material captured from the same URL with the same byte hash; otherwise derives
   // "material-" plus 32 hash characters.
   materialId=Scalar(db,tx,"SELECT material_id FROM library_materials WHERE source_url=$url AND content_sha256=$sha",("$url",url),("$sha",read.Sha256)) as string ?? "material-"+Hash(url+"\n"+read.Sha256)[..32];
   if(current is null){
    // A blank title or one shorter than 2 characters after trimming falls back to the URL host
    // name.
    var title=string.IsNullOrWhiteSpace(source.Title)||source.Title.Trim().Length<2?new Uri(url).Host:source.Title;
    // Public/captured observations also create a reviewable card in the same transaction.
    var input=new JsonObject{["schema_version"]="pelnoro.public-source.v1",["request_id"]="programmatic-source-"+Hash(source.SourceId+"\n"+source.RecordKey+"\n"+source.SourceVersion),["public_intake"]=true,["source_url"]=url,["proposed_card"]=new JsonObject{["title"]=TrimPublicText(title,80),["summary"]="未整理：公开资料已保存；身份、能力、认证及价格未知，尚未实测。",["unknowns"]=new JsonArray("未整理；未知字段不代表免费、无需认证或可用。")}};
    input["proposed_card"]=PreparePublicCard(input,read.Document,PublicContributionPolicy.CapturedPublic);
    var publicInput=PublicInput(JsonSerializer.SerializeToElement(input,Json.Options),"source",PublicContributionPolicy.CapturedPublic);
    // Begin and Complete run as a pair on one contribution id, and the programmatic metadata and
    // resolved id are injected during completion.
    var intake=BeginPublicSourceIn(db,tx,publicInput,origin);
    var completed=CompletePublicSourceIn(db,tx,intake.Body["contribution_id"]!.GetValue<string>(),publicInput,read.Document,origin,false,maintainedTransform:extra=>extra["programmatic"]=metadata.DeepClone(),maintainedIdentity:id,policy:PublicContributionPolicy.CapturedPublic);
    // HTTP 201 from completion is what marks the resource as newly created.
    created=completed.HttpStatus==201;currentVersion=completed.Body["version"]!.GetValue<int>();
   } else {
    // The attachment patch is based on the active version, which also serves as its
    // expected_version.
    var existingCard=JsonNode.Parse(current)!;/*protected material is an addition, not a public-facts update*/currentVersion=Active(db,tx,id!).Version;
    // First structural assets are baseline cover; later updates do not replace visible provenance silently.
    if(metadata["last_good_version"] is null && (existingCard["library_material"]?["organization"]?.GetValue<string>()=="organized" || existingCard["deep_card"]?["review_state"]?.GetValue<string>()=="current"))metadata["last_good_version"]=currentVersion;
    // Unknowns are capped: once there are 30 entries no further pending note is appended.
    var unknowns=existingCard["unknowns"]!.AsArray().DeepClone().AsArray();if(unknowns.Count<30)unknowns.Add("有新来源资料待整理；保留原可用版本及未知。");
    // boundary_version is derived from source, version and record, so resubmitting the same
    // observation gives the same boundary id.
    var patch=JsonSerializer.SerializeToElement(new{boundary_version="programmatic-attachment-"+Hash(source.SourceId+source.SourceVersion+source.RecordKey),update=true,resource_id=id,expected_version=currentVersion,mechanism_patch=new{unknowns},evidence_refs=new[]{url},note="Attach new source without clearing existing usable facts."},Json.Options);
    var completed=WritePublicCorrectionIn(db,tx,patch,origin,extra=>extra["programmatic"]=metadata!.DeepClone(),policy:PublicContributionPolicy.CapturedPublic);
    // An unpublished correction (for example on a protected card) stores the source as
    // needs_review without resource or material, and returns before identity, material or
    // organization writes.
    if(completed.Body["status"]!.GetValue<string>()!="published"){
     var needed=JsonSerializer.SerializeToNode(source,Json.Options)!.AsObject();needed["text_utf8_sha256"]=hash;needed["completeness"]=read.Truncated?"incomplete":"complete";needed["publication_state"]="needs_review";needed["pending_resource_id"]=id;needed["publication_reason"]="protected_card_correction_pending";
     Run(db,tx,"UPDATE programmatic_sources SET latest=0 WHERE source_id=$source AND record_key=$record",("$source",source.SourceId),("$record",source.RecordKey));
     Run(db,tx,"INSERT INTO programmatic_sources VALUES($source,$version,$record,NULL,NULL,$artifact,$body,1,$at)",("$source",source.SourceId),("$version",source.SourceVersion),("$record",source.RecordKey),("$artifact",artifact),("$body",needed.ToJsonString(Json.Options)),("$at",now));
     // INSERT OR IGNORE keeps an existing parse job for this derived job id untouched.
     Run(db,tx,"INSERT OR IGNORE INTO programmatic_jobs(job_id,kind,state,source_id,source_version,record_key,resource_id,artifact_path,body_json) VALUES($job,'parse','needs_review',$source,$version,$record,$id,$artifact,$body)",("$job","parse-"+Hash(source.SourceId+source.SourceVersion+source.RecordKey)),("$source",source.SourceId),("$version",source.SourceVersion),("$record",source.RecordKey),("$id",id!),("$artifact",artifact),("$body",needed.ToJsonString(Json.Options)));
     return Observed(new ProgrammaticPublication(id,null,currentVersion,false,false,"needs_review"));
    }
    // After a published correction the new card version replaces the one read before.
    currentVersion=completed.Body["version"]!.GetValue<int>();
   }
   // Bound only after the card write succeeded; an existing mapping for the key is left as is.
   if(identityKey!=null)Run(db,tx,"INSERT OR IGNORE INTO programmatic_identity_keys VALUES($key,$id,'verified_service_record',$evidence)",("$key",identityKey),("$id",id!),("$evidence",source.OwnerEvidenceRef!));
   if(Scalar(db,tx,"SELECT 1 FROM library_materials WHERE material_id=$id",("$id",materialId))==null){
    var bytes=Encoding.UTF8.GetBytes(read.Text);
    // The source URL is stored as both URL and key, and the text as UTF-8 bytes with its byte
    // count.
    Run(db,tx,"INSERT INTO library_materials VALUES($material,$id,$url,$key,$sha,$title,$type,$decoded,$text,$textsha,$textbytes,$at,$capture)",
     ("$material",materialId),("$id",id),("$url",url),("$key",url),("$sha",read.Sha256),("$title",TrimPublicText(read.Document.Title??new Uri(url).Host,250)),("$type",read.ContentType),("$decoded",read.DecodedBytes),("$text",bytes),("$textsha",hash),("$textbytes",bytes.Length),("$at",read.Document.CheckedAt.ToString("O")),("$capture","offline-"+Hash(source.SourceId+source.SourceVersion)[..32]));
   }
   // On conflict the row is reset only when the material actually changes: generation increments
   // and any worker claim and lease are cleared, while a resubmission of the same material leaves
   // progress alone.
   Run(db,tx,"INSERT INTO library_organization(service_id,material_id,progress,semantic_state,evidence_grade,generation,updated_at) VALUES($id,$material,'unorganized','unknown','documentation_only',0,$at) ON CONFLICT(service_id) DO UPDATE SET material_id=$material,progress='unorganized',generation=generation+1,token=NULL,worker=NULL,claim_request_id=NULL,lease_until_ms=NULL,updated_at=$at WHERE library_organization.material_id IS NOT $material",("$id",id),("$material",materialId),("$at",now));
  }
  // Runs only on the service path, where both id and material were resolved.
  if(id!=null && materialId!=null)CheckReferencedLibraryMedia(db,tx,id,currentVersion);
  var body=JsonSerializer.SerializeToNode(source,Json.Options)!.AsObject();body["text_utf8_sha256"]=hash;body["completeness"]=read.Truncated?"incomplete":"complete";
  // Demote earlier rows first so exactly one row per source and record key stays latest.
  Run(db,tx,"UPDATE programmatic_sources SET latest=0 WHERE source_id=$source AND record_key=$record",("$source",source.SourceId),("$record",source.RecordKey));
  // Non-service sources store NULL resource and material ids, and no parse job follows.
  Run(db,tx,"INSERT INTO programmatic_sources VALUES($source,$version,$record,$id,$material,$artifact,$body,1,$at)",("$source",source.SourceId),("$version",source.SourceVersion),("$record",source.RecordKey),("$id",id),("$material",materialId),("$artifact",artifact),("$body",body.ToJsonString(Json.Options)),("$at",now));
  // The job id repeats the needs_review derivation, so an earlier job for this observation blocks
  // a new pending one.
  if(id!=null)Run(db,tx,"INSERT OR IGNORE INTO programmatic_jobs(job_id,kind,state,source_id,source_version,record_key,resource_id,artifact_path) VALUES($job,'parse','pending',$source,$version,$record,$id,$artifact)",("$job","parse-"+Hash(source.SourceId+source.SourceVersion+source.RecordKey)),("$source",source.SourceId),("$version",source.SourceVersion),("$record",source.RecordKey),("$id",id),("$artifact",artifact));
  // Non-service returns have no resource id, so Observed does not notify the observer.
  return Observed(new ProgrammaticPublication(id,materialId,currentVersion,created,false,"published"));
 }
}
