/*
 * Reads and builds programmatic-resource records stored as JSON in each service's public
 * capability body, alongside the programmatic_sources table. ProgrammaticMarkIn runs inside a
 * caller's transaction and turns one service's body into a mark with sorted profiles, capability
 * keys and completeness flags. ProgrammaticBaselineIn gathers one mark for each
 * public_capabilities row plus all source keys. InitialProgrammatic seeds a record, AddProfile
 * merges endpoint profiles into it, and SubmitProgrammatic wraps a submission in its own committed
 * transaction.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
namespace DaldeLio;
public sealed partial class CatalogStore{
 /// <summary>
 /// A null resource returns keys for all resources, ordered by source id and then record key.
 /// </summary>
 internal string[] ProgrammaticSourceKeysIn(SqliteConnection db,SqliteTransaction tx,string? resource=null){var keys=new List<string>();using(var c=Store.Cmd(db,"SELECT DISTINCT source_id,record_key FROM programmatic_sources WHERE ($resource IS NULL OR resource_id=$resource) ORDER BY source_id,record_key",("$resource",resource))){c.Transaction=tx;using var r=c.ExecuteReader();while(r.Read())keys.Add(ProgrammaticSourceKey(r.GetString(0),r.GetString(1)));return keys.ToArray();}}
 /// <summary>
 /// Anything but a JSON string yields null, so numbers, booleans, objects and JSON null all read as
 /// missing.
 /// </summary>
 static string? StringValue(JsonNode? node)=>node is JsonValue v&&v.TryGetValue<string>(out var s)?s:null;
 /// <summary>
 /// Returns null when the id has no capability row.
 /// </summary>
 internal ProgrammaticResourceMark? ProgrammaticMarkIn(SqliteConnection db,SqliteTransaction tx,string id){string body;int version;using(var c=Store.Cmd(db,"SELECT c.body_json,s.version FROM public_capabilities c JOIN services s ON s.id=c.service_id WHERE c.service_id=$id",("$id",id))){c.Transaction=tx;using var r=c.ExecuteReader();if(!r.Read())return null;body=r.GetString(0);version=r.GetInt32(1);}
  // An absent or null baseline_identity becomes false, a boolean is kept, a number counts as true
  // only when it is 1, and any other value leaves it null.
  var root=JsonNode.Parse(body) as JsonObject;var p=root?["programmatic"] as JsonObject;string resourceType=StringValue(p?["resource_type"])??"unknown";string evidence=StringValue(p?["evidence_level"])??"E0";string? alias=StringValue(p?["alias_to"]);bool? baseline=p?["baseline_identity"] is null?false:null;if(p?["baseline_identity"] is JsonValue bv){if(bv.TryGetValue<bool>(out var bb))baseline=bb;else if(bv.TryGetValue<long>(out var bl))baseline=bl==1;}
  var profiles=new HashSet<string>(StringComparer.Ordinal);var caps=new HashSet<string>(StringComparer.Ordinal);bool capsComplete=true,profilesComplete=true;
  // A profile without a string profile_id clears both flags. A capability missing its kind or
  // name, or a resources entry without a uri, clears only the capabilities flag. A missing
  // profiles key keeps both flags true.
  switch(p?["profiles"]){case JsonArray pr:foreach(var n in pr){if(n is not JsonObject o||StringValue(o["profile_id"])is not string pid){capsComplete=false;profilesComplete=false;continue;}profiles.Add(pid);if(o["capabilities"]is JsonArray ca){foreach(var cn in ca){if(cn is not JsonObject c||StringValue(c["metadata_kind"])is not string kind||StringValue(c["name"])is not string cname||(kind=="resources"&&StringValue(c["uri"])is null)){capsComplete=false;continue;}caps.Add(Json.String(pid,kind,cname,kind=="resources"?StringValue(c["uri"]):null));}}else if(o["capabilities"]is not null)capsComplete=false;}break;
   case JsonNode:capsComplete=false;profilesComplete=false;break;}
  // Identity is decided only for confirmed remote_mcp records at E1 or E2 with no alias. There it
  // inverts baseline, so a missing baseline_identity gives true and a non-boolean one gives null.
  // InitialProgrammatic starts records at E0, so they read false.
  bool exact=StringValue(p?["schema_version"])=="pelnoro.programmatic-resource.v1"&&resourceType=="remote_mcp"&&StringValue(p?["identity_status"])=="confirmed"&&(evidence=="E1"||evidence=="E2");bool? identity=exact&&p?["alias_to"] is null?(baseline is null?null:!baseline):false;
  return new(id,version,identity,resourceType,evidence,alias,ProgrammaticSourceKeysIn(db,tx,id),profiles.Order(StringComparer.Ordinal).ToArray(),caps.Order(StringComparer.Ordinal).ToArray(),capsComplete,profilesComplete);}
 /// <summary>
 /// Each id comes from the same table in the same transaction, which is why each mark is taken as
 /// non-null.
 /// </summary>
 internal ProgrammaticRunBaseline ProgrammaticBaselineIn(SqliteConnection db,SqliteTransaction tx){var ids=new List<string>();using(var c=Store.Cmd(db,"SELECT service_id FROM public_capabilities ORDER BY service_id")){c.Transaction=tx;using var r=c.ExecuteReader();while(r.Read())ids.Add(r.GetString(0));}return new("run-attribution-1",ids.Select(id=>ProgrammaticMarkIn(db,tx,id)!).ToArray(),ProgrammaticSourceKeysIn(db,tx));}
 /// <summary>
 /// Equal normalized endpoints give equal profile ids, which AddProfile matches on. Capabilities
 /// are cloned because a JSON node can have only one parent.
 /// </summary>
 static JsonObject Profile(string endpoint,string evidence="E0",string access="unknown",JsonArray? capabilities=null,bool complete=false)=>new(){["profile_id"]="profile-"+Hash(ProgrammaticUrl.Normalize(endpoint)).Substring(0,24),["endpoint"]=ProgrammaticUrl.Normalize(endpoint),["transport"]="unknown",["access_status"]=access,["evidence_level"]=evidence,["execution_test"]="not_run",["capabilities"]=capabilities?.DeepClone()??new JsonArray(),["metadata_complete"]=complete};
 /// <summary>
 /// A matching profile is replaced when the new evidence sorts ordinally at or above the stored
 /// level, for example E1 over E0. An unknown access keeps the stored access_status, and lower
 /// evidence is dropped.
 /// </summary>
 static void AddProfile(JsonObject metadata,string? endpoint,string evidence="E0",string access="unknown",JsonArray? capabilities=null,bool complete=false){if(endpoint is null)return;var incoming=Profile(endpoint,evidence,access,capabilities,complete);var profiles=metadata["profiles"]!.AsArray();var existing=profiles.OfType<JsonObject>().FirstOrDefault(p=>p["profile_id"]!.GetValue<string>()==incoming["profile_id"]!.GetValue<string>());if(existing is null){profiles.Add(incoming);return;}if(string.CompareOrdinal(evidence,existing["evidence_level"]!.GetValue<string>())>=0){if(access=="unknown")incoming["access_status"]=existing["access_status"]?.DeepClone();int i=profiles.IndexOf(existing);profiles[i]=incoming;}}
 /// <summary>
 /// Identity is confirmed only with owner verification, a strong key and an evidence reference.
 /// </summary>
 static JsonObject InitialProgrammatic(ProgrammaticSourceInput source)=>new(){["schema_version"]="pelnoro.programmatic-resource.v1",["resource_type"]=source.ResourceType,["identity_status"]=source.OwnerVerified&&source.StrongIdentityKey is not null&&source.OwnerEvidenceRef is not null?"confirmed":"pending",["strong_identity_key"]=source.OwnerVerified?source.StrongIdentityKey:null,["owner_evidence_ref"]=source.OwnerEvidenceRef,["possible_same_as"]=new JsonArray(),["profiles"]=new JsonArray(),["source_ids"]=new JsonArray(),["access_status"]="unknown",["evidence_level"]="E0",["execution_test"]="not_run",["last_good_version"]=null,["baseline_identity"]=source.BaselineIdentity,["claims"]=new JsonArray(),["auth_methods"]=new JsonArray("unknown"),["pricing"]="unknown"};
 /// <summary>
 /// If the submission throws, the uncommitted transaction is rolled back when it is disposed.
 /// </summary>
 internal ProgrammaticPublication SubmitProgrammatic(ProgrammaticSourceInput source,PublicSourceRead read,string root,string origin,ProgrammaticBatchLease? lease=null){var file=ArtifactFile(root,read,lease);using var db=store.Open();using var tx=db.BeginTransaction();var r=SubmitProgrammaticIn(db,tx,source,read,file,origin);tx.Commit();return r;}
}
