/*
 * Stores and reads versioned research recipes tied to a research task the actor owns, pages
 * through shared research facts, and creates the library material tables. A save runs in one write
 * transaction. It first replays any earlier request with the same idempotency key, then checks the
 * task and recipe versions, the evidence references and any referenced public tools, and finally
 * appends a new recipe version and does a compare-and-set on the task. Reads use a read
 * transaction and share ResearchRecipes to turn rows into views.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Text.Json.Nodes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DaldeLio;

public sealed partial class CatalogStore {
 public ResearchRecipeView SaveIntentResearchRecipe(IntentAccountStore accounts,string actor,ResearchRecipeSave input){
  IntentResearchContract.Validate(input);
  using var db=store.Open();using var tx=db.BeginTransaction(false);
  var task=OwnResearch(db,tx,accounts,actor,input.TaskId,true);
  // Hashing the whole encoded input lets a retry with the same key be told apart from a different
  // request that reuses that key.
  var hash=ResearchHash(Encode(input));
  // A row with this owner and request key means this is a retry. A matching hash returns the
  // stored version unchanged, and any other hash is a 409 conflict.
  using(var cmd=Store.Cmd(db,"SELECT recipe_id,version,verification_json FROM research_recipes WHERE owner_principal_id=$p AND json_extract(verification_json,'$.request_key')=$key",("$p",task.PrincipalRef),("$key",input.IdempotencyKey))){cmd.Transaction=tx;
   using(var r=cmd.ExecuteReader()) if(r.Read()) {
    if(Decode<ResearchVerification>(r.GetString(2)).RequestHash!=hash) throw Fault("research_recipe_conflict","The recipe key identifies another request.",409);
    var id=r.GetString(0);var version=r.GetInt32(1);r.Close();
    return ResearchRecipes(db,tx,task).Single(x=>x.RecipeId==id&&x.Version==version);
   }
  }
  // The writability and task-version checks come after the replay lookup. A retried save that
  // already committed has moved the task version on, so checking first would reject it instead of
  // returning its result.
  ResearchWritable(task);
  if(task.Version!=input.ExpectedTaskVersion) throw Fault("research_version_conflict","Read this task before saving its recipe.",409);
  // Top-level and per-step references are merged and de-duplicated by ordinal comparison. For
  // example, top-level ["a"] and step refs ["a","b"] give ["a","b"], and each one is checked once.
  var refs=input.EvidenceRefs.Concat(input.Steps.SelectMany(s=>s.EvidenceRefs)).Distinct(StringComparer.Ordinal).ToArray();
  var executionEvidence=false;
  foreach(var item in refs){
   // Every reference must be a trace item of this same task. Any single item of type
   // execution_reported is enough to set the flag.
   var type=Scalar(db,tx,"SELECT action_type FROM discovery_trace_items WHERE task_id=$task AND trace_item_id=$id",("$task",task.TaskId),("$id",item)) as string ?? throw Fault("research_recipe_evidence_invalid","Recipe evidence must reference records in this same task.",400);
   executionEvidence|=type=="execution_reported";
  }
  if(input.Status=="executed"&&!executionEvidence) throw Fault("research_recipe_execution_missing","An executed recipe needs an actual execution-report record; it remains an external assertion, not verified.",400);
  foreach(var tool in input.ToolVersions) {
   // Tool entries without a ServiceId are not checked against the public catalog.
   if(tool.ServiceId is not null){
    // Prefer the explicitly eligible immutable current revision.
    var current=store.ReadPublicRecord(db,tx,tool.ServiceId);
    var revision=ResolvePublicationRevision(db,tx,tool.ServiceId);
    // The revision body is used only when the resolved revision is eligible and matches the
    // current record's version. Otherwise the result is null when publication eligibility is
    // enabled, so the save fails. When it is disabled, the live public_capabilities body is used.
    var exactCurrent=revision?.Eligible==true&&revision.Revision==current?.Version;
    var body=exactCurrent?revision!.RawBody
             :Store.PublicationEligibilityEnabled(db,tx)?null
             :Scalar(db,tx,"SELECT body_json FROM public_capabilities WHERE service_id=$id",("$id",tool.ServiceId)) as string;
    if(current is null||current.Version!=tool.CardRevision||body is null) throw Fault("research_tool_changed","The referenced tool is not that current public version.",409);
    // The body's deep_card.profiles array must hold an entry whose profile_id and
    // component_version equal the tool's ProfileId and Version. A missing path yields null, which
    // is not true, so it also throws.
    if(tool.ProfileId is not null&&JsonNode.Parse(body)?["deep_card"]?["profiles"]?.AsArray().Any(p=>p?["profile_id"]?.GetValue<string>()==tool.ProfileId&&p?["component_version"]?.GetValue<string>()==tool.Version)!=true)
     throw Fault("research_tool_profile_invalid","The selected fixed tool profile is unavailable.",409);
   }
  }
  // A recipe without an id gets a fresh one, and its first version is 1.
  var recipe=input.RecipeId??Id("research-recipe-");
  int previous=Convert.ToInt32(Scalar(db,tx,"SELECT COALESCE(max(version),0) FROM research_recipes WHERE recipe_id=$id AND owner_principal_id=$p AND source_task_id=$task",("$id",recipe),("$p",task.PrincipalRef),("$task",task.TaskId)));
  // ExpectedVersion must equal the stored maximum. For example, a stored maximum of 3 with
  // ExpectedVersion 3 inserts version 4. Passing a RecipeId with nothing stored is rejected, so
  // ids cannot be chosen for new recipes.
  if(previous!=input.ExpectedVersion||input.RecipeId!=null&&previous==0) throw Fault("research_recipe_version_conflict","Read the latest owned recipe version before appending a revision.",409);
  var now=DateTimeOffset.UtcNow.ToString("O");
  // Each new version starts private, with verification state claimed_by_agent and the request key
  // and hash kept for later replays.
  Run(db,tx,"INSERT INTO research_recipes(recipe_id,version,owner_principal_id,source_task_id,visibility,status,problem_schema_json,steps_json,tool_versions_json,evidence_refs_json,verification_json,sharing_policy,created_at,updated_at) VALUES($id,$v,$p,$task,'private',$status,$problem,$steps,$tools,$refs,$verification,'private_only',$at,$at)",
   ("$id",recipe),("$v",previous+1),("$p",task.PrincipalRef),("$task",task.TaskId),("$status",input.Status),("$problem",Encode(input.Problem)),("$steps",Encode(input.Steps)),("$tools",Encode(input.ToolVersions)),("$refs",Encode(input.EvidenceRefs)),("$verification",Encode(new ResearchVerification(input.IdempotencyKey,hash,"claimed_by_agent"))),("$at",now));
  // Compare-and-set on the task against ExpectedTaskVersion, with its status and checkpoint passed
  // through unchanged.
  ResearchCAS(db,tx,task,input.ExpectedTaskVersion,task.Status,task.Checkpoint);
  // The saved row is read back inside the transaction before commit, so the view returned matches
  // what was written.
  var saved=ResearchRecipes(db,tx,task).Single(x=>x.RecipeId==recipe&&x.Version==previous+1);tx.Commit();return saved;
 }

 /// <summary>
 /// Returns every version of every recipe for the task and owner, ordered by recipe id and then
 /// version. Of the verification JSON, only its state is kept.
 /// </summary>
 private static ResearchRecipeView[] ResearchRecipes(SqliteConnection db,SqliteTransaction tx,ResearchTaskView t){
  var r=new List<ResearchRecipeView>();using var cmd=Store.Cmd(db,"SELECT recipe_id,version,status,problem_schema_json,steps_json,tool_versions_json,evidence_refs_json,verification_json,created_at FROM research_recipes WHERE source_task_id=$t AND owner_principal_id=$p ORDER BY recipe_id,version",("$t",t.TaskId),("$p",t.PrincipalRef));cmd.Transaction=tx;using var x=cmd.ExecuteReader();
  while(x.Read()) r.Add(new(x.GetString(0),x.GetInt32(1),t.TaskId,"private",x.GetString(2),Decode<string>(x.GetString(3)),Decode<ResearchRecipeStep[]>(x.GetString(4)),Decode<ResearchToolVersion[]>(x.GetString(5)),Decode<string[]>(x.GetString(6)),Decode<ResearchVerification>(x.GetString(7)).State,x.GetString(8)));
  return r.ToArray();
 }
 public ResearchRecipeView[] ReadIntentResearchRecipes(IntentAccountStore accounts,string actor,string task){using var db=store.Open();using var tx=db.BeginTransaction(true);return ResearchRecipes(db,tx,OwnResearch(db,tx,accounts,actor,task));}
 public ResearchFactPage ReadSharedResearchFacts(string? after=null,int limit=50){
  // The page size must be 1 to 100. The cursor must be null or exactly 64 hex characters.
  if(limit is < 1 or > 100||after!=null&&(after.Length!=64||!after.All(Uri.IsHexDigit))) throw Fault("research_fact_cursor_invalid","Use a public fact hash cursor and a bounded page.",400);
  using var db=store.Open();using var tx=db.BeginTransaction(true);
  var rows=new SortedDictionary<string,ResearchPublicFact>(StringComparer.Ordinal);
  // Only facts whose ObjectId sorts after the cursor and whose content is allowed are kept. The
  // ordinal sorted dictionary orders them, and a later duplicate id overwrites an earlier one.
  foreach(var r in IndependentPublicFacts(db,tx)) if((after==null||string.CompareOrdinal(r.ObjectId,after)>0)&&IndependentContentAllowed(db,tx,r)) rows[r.ObjectId]=Decode<ResearchPublicFact>(r.PublicJson);
  // One extra row is taken to detect another page. With limit 50 and 51 rows, the last is dropped,
  // the 50th id becomes the cursor, and the page is marked incomplete.
  var views=rows.Take(limit+1).Select(p=>new ResearchFactView(p.Key,p.Value,"evidence_submitted","Agent-submitted source observation; not site-verified")).ToList();
  bool complete=views.Count<=limit;if(!complete)views.RemoveAt(views.Count-1);
  return new(views.ToArray(),complete?null:views[^1].FactId,complete);
 }
 // ---------- Public capability material library ----------
 public void InitializeLibraryMaterials() {
  // Public contribution setup runs first, before these tables are created.
  InitializePublicContributions();
  using var db=store.Open();
  using var tx=db.BeginTransaction(false);
  // Tables and indexes are created only when absent, so this can run on every start. Materials are
  // unique per source URL and content hash, and evidence_grade accepts only documentation_only.
  Run(db,tx,@"CREATE TABLE IF NOT EXISTS library_materials(
 material_id TEXT PRIMARY KEY,service_id TEXT NOT NULL REFERENCES services(id),source_url TEXT NOT NULL,resource_key TEXT NOT NULL,
 content_sha256 TEXT NOT NULL,title TEXT NOT NULL,content_type TEXT NOT NULL,decoded_bytes INTEGER NOT NULL,
 text_utf8 BLOB NOT NULL,text_utf8_sha256 TEXT NOT NULL,text_utf8_bytes INTEGER NOT NULL,
 captured_at TEXT NOT NULL,capture_request_id TEXT NOT NULL,UNIQUE(source_url,content_sha256));
CREATE INDEX IF NOT EXISTS library_material_hash ON library_materials(content_sha256);
CREATE INDEX IF NOT EXISTS library_material_resource ON library_materials(resource_key);
CREATE TABLE IF NOT EXISTS library_organization(
 service_id TEXT PRIMARY KEY REFERENCES services(id),material_id TEXT NOT NULL REFERENCES library_materials(material_id),
 progress TEXT NOT NULL CHECK(progress IN('unorganized','partially_organized','organizing','organized')),
 semantic_state TEXT NOT NULL CHECK(semantic_state IN('unknown','classified')),semantic_category TEXT,
 evidence_grade TEXT NOT NULL DEFAULT 'documentation_only' CHECK(evidence_grade='documentation_only'),
 token TEXT,worker TEXT,claim_request_id TEXT UNIQUE,generation INTEGER NOT NULL DEFAULT 0,
 expected_version INTEGER,lease_until_ms INTEGER,updated_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS library_material_claims(request_id TEXT PRIMARY KEY,lease_json TEXT NOT NULL CHECK(json_valid(lease_json)));");
  tx.Commit();
 }
 /// <summary>
 /// Any failed condition becomes a 409 carrying the given code.
 /// </summary>
 private static void MaterialNeed(bool condition,string code){
  if(!condition) throw new ApiFault(409,code,"Library material or editing lease does not match; existing cards remain available.");
 }
 /// <summary>
 /// text_complete is the inverse of Truncated. capture_body_reconstructed is true only when the
 /// text's hash equals the captured hash and its UTF-8 byte count equals the decoded byte count.
 /// </summary>
 private static JsonObject MaterialMetadata(string id,PublicSourceRead read,string serviceId,int version){
  return new JsonObject{
   ["material_id"]=id,
   ["source_url"]=read.Document.Url,
   ["content_sha256"]=read.Sha256,
   ["decoded_bytes"]=read.DecodedBytes,
   ["content_type"]=read.ContentType,
   ["captured_at"]=read.Document.CheckedAt.ToString("O"),
   ["text_representation"]="decoded_text_utf8",
   ["text_complete"]=!read.Truncated,
   ["text_utf8_sha256"]=Hash(read.Text),
   ["text_utf8_bytes"]=Encoding.UTF8.GetByteCount(read.Text),
   ["capture_body_reconstructed"]=Hash(read.Text)==read.Sha256&&Encoding.UTF8.GetByteCount(read.Text)==read.DecodedBytes,
   ["read_path"]="/api/v1/capabilities/"+serviceId+"/materials/"+id+"?version="+version};
 }
}
