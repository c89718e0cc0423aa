/*
 * Takes public contributions as JSON and records them in the public_contributions table, together
 * with the receipt returned to the caller. PublicInput validates and canonicalizes each request.
 * PublicReplay compares it by request_id and digest with earlier requests, and InsertPublicRequest
 * stores new ones inside the caller's transaction. Source contributions have a lifecycle: they
 * start as "processing" receipts, are listed by PendingPublicSources, and are later completed or
 * failed. Source leads are only recorded and linked to earlier leads or known identities; nothing
 * is fetched for them.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text;
using Microsoft.Data.Sqlite;

namespace DaldeLio;

public sealed partial class CatalogStore {
	/// <summary>Sorting depends on property names, not source insertion order.</summary>
	private static JsonNode? CanonicalNode(JsonNode? value) {
		// Keys are rebuilt in ordinal order, so {"b":1,"a":2} and {"a":2,"b":1} serialize the same
		// and produce the same digest. Array order is kept. Leaves are deep-cloned because a
		// JsonNode can belong to only one parent.
		if (value is JsonObject obj) {
			JsonObject canonical = new();
			foreach (var property in obj.OrderBy(static p => p.Key, StringComparer.Ordinal)) {
				canonical[property.Key] = CanonicalNode(property.Value);
			}
			return canonical;
		}
		if (value is JsonArray items) {
			return new JsonArray(items.Select(CanonicalNode).ToArray());
		}
		return value?.DeepClone();
	}

	/// <summary>
	/// request_id is read before a gap body is replaced by its parsed contract, so the id always
	/// comes from the submitted object. source_url is normalized before canonicalization, which
	/// means the digest covers the normalized URL. Source leads are exempt from the
	/// public_intake=true requirement.
	/// </summary>
	private static JsonObject PublicInput(JsonElement input, string kind, PublicContributionPolicy policy = PublicContributionPolicy.Strict) {
		PublicContributionValidation.Validate(kind, input, policy);
		var value = PublicObject(input);
		var requestId = PublicText(value, "request_id", 8, 128);
		if (kind == "gap") value = JsonSerializer.SerializeToNode(PublicGapContract.Parse(input), Json.Options)!.AsObject();
		if (!System.Text.RegularExpressions.Regex.IsMatch(requestId, "^[A-Za-z0-9][A-Za-z0-9._:-]+$", System.Text.RegularExpressions.RegexOptions.CultureInvariant))
			throw Fault("invalid_request_id", "请求编号格式无效。", 400);
		if (kind != "source_lead" && value["public_intake"]?.GetValueKind() != JsonValueKind.True) throw Fault("public_intake_required", "需明确 public_intake=true；本次内容将成为公开资料。", 400);
		if (kind == "source" || kind == "source_lead") {
			if (OptionalText(value, "schema_version") != (kind == "source_lead" ? "pelnoro.source-lead.v1" : "pelnoro.public-source.v1"))
				throw Fault("public_schema_version", "需要pelnoro.public-source.v1格式。", 400);
			value["source_url"] = PublicUrl(PublicText(value, "source_url", 1, 2000));
		}
		return (JsonObject)CanonicalNode(value)!;
	}
	/// <summary>
	/// The kind is part of the hashed text, so reusing one request_id with an identical body under
	/// another kind still gives a different digest, and PublicReplay rejects it with a 409.
	/// </summary>
	private static string PublicDigest(string kind, JsonObject input) => Hash(kind + "\n" + input.ToJsonString(Json.Options));
	private static string PublicOrigin(string origin) => origin.TrimEnd('/');
	/// <summary>
	/// read_url points at the capability when serviceId is set, otherwise at the bundle, otherwise
	/// it is null. Null arrays become []. TrimEnd removes every trailing slash from origin, so
	/// status_url never contains a double slash.
	/// </summary>
	private static JsonObject Receipt(string id, string status, string origin, string? serviceId = null, int? version = null, string? bundleId = null, string[]? changed = null, string[]? sources = null, string[]? warnings = null, bool duplicate = false)
		=> new() { ["contribution_id"]=id,["status"]=status,["service_id"]=serviceId,["bundle_id"]=bundleId,["version"]=version,
			["status_url"]=PublicOrigin(origin)+"/api/v1/contributions/"+id,
			["read_url"]=serviceId!=null?PublicOrigin(origin)+"/api/v1/capabilities/"+serviceId:bundleId!=null?PublicOrigin(origin)+"/api/v1/capability-bundles/"+bundleId:null,
			["changed_fields"]=JsonSerializer.SerializeToNode(changed??[],Json.Options),["source_urls"]=JsonSerializer.SerializeToNode(sources??[],Json.Options),
			["duplicate"]=duplicate,["warnings"]=JsonSerializer.SerializeToNode(warnings??[],Json.Options) };

	/// <summary>
	/// status is copied from the response's own "status" field, so the column and the stored
	/// receipt stay in step. The response must contain a string status.
	/// </summary>
	private static void SavePublicReceipt(SqliteConnection db, SqliteTransaction tx, string id, JsonObject response) => Run(db,tx,"UPDATE public_contributions SET status=$status,response_json=$response,updated_at=$now WHERE id=$id",("$status",response["status"]!.GetValue<string>()),("$response",response.ToJsonString(Json.Options)),("$now",DateTimeOffset.UtcNow.ToString("O")),("$id",id));

	/// <summary>
	/// Gathers the card ids that a request touches, skipping non-string values, and checks each one
	/// with RequirePublicIntent. When a stored response is passed in during replay, ids from that
	/// receipt and from its stored bundle items are checked as well. An earlier receipt therefore
	/// fails if one of its cards has stopped being public.
	/// </summary>
	private static void RequirePublicContributionScope(SqliteConnection db, SqliteTransaction tx, string kind, JsonObject input, JsonObject? response = null) {
		var ids = new HashSet<string>(StringComparer.Ordinal);
		static void CardIds(JsonNode? node, HashSet<string> ids) { if (node is JsonValue v && v.TryGetValue<string>(out var id)) ids.Add(id); }
		if (kind is "correction" or "observation") CardIds(input["service_id"], ids);
		if (kind == "source_lead") CardIds(input["parent"]?["card_id"], ids);
		if (kind == "bundle" && input["items"] is JsonArray bundleItems) foreach (var item in bundleItems) CardIds(item?["service_id"], ids);
		if (response != null) {
			CardIds(response["service_id"], ids); CardIds(response["related_service_id"], ids);
			if (response["bundle_id"] is JsonValue b && b.TryGetValue<string>(out var bundleId) && Scalar(db,tx,"SELECT body_json FROM public_capability_bundles WHERE id=$id",("$id",bundleId)) is string bundleJson && JsonNode.Parse(bundleJson)?["items"] is JsonArray storedItems) foreach (var item in storedItems) CardIds(item?["service_id"], ids);
		}
		foreach (var id in ids) Store.RequirePublicIntent(db,tx,id);
		// Version checks apply only when the intent_card_owners table exists and the card has an
		// owner row. service_version or expected_version, if present, must be an integer of at
		// least 1, otherwise the result is a 404.
		if ((kind is "correction" or "observation") && input["service_id"] is JsonValue one && one.TryGetValue<string>(out var cardId) && Scalar(db, tx, "SELECT 1 FROM sqlite_master WHERE type='table' AND name='intent_card_owners'") != null && Scalar(db, tx, "SELECT 1 FROM intent_card_owners WHERE service_id=$id", ("$id",cardId)) != null) {
			foreach (var name in new[]{"service_version","expected_version"}) if (input[name] is JsonNode selected) { if (selected is not JsonValue version || !version.TryGetValue<int>(out var n) || n < 1) throw Fault("version_not_found", "This historical card version is not publicly available.", 404); RequirePublicRevisionScope(db, tx, cardId, n, "capability"); }
		}
	}

	/// <summary>
	/// Scope is checked before the lookup, so even a replayed request fails on cards that are not
	/// public. The method returns null when the request_id is new and throws 409 when the digest
	/// differs. On a match it returns the stored receipt, re-scoped and marked duplicate=true.
	/// </summary>
	private static (string Id,JsonObject Body)? PublicReplay(SqliteConnection db,SqliteTransaction tx,string kind,JsonObject input) { RequirePublicContributionScope(db,tx,kind,input); using var cmd=Store.Cmd(db,"SELECT id,digest,response_json FROM public_contributions WHERE request_id=$key",("$key",input["request_id"]!.GetValue<string>())); cmd.Transaction=tx; using var r=cmd.ExecuteReader(); if(!r.Read()) return null; if(r.GetString(1)!=PublicDigest(kind,input)) throw Fault("public_request_conflict","同一request_id不能用于不同操作或内容。请先读取原请求。",409); var response=JsonNode.Parse(r.GetString(2))!.AsObject();RequirePublicContributionScope(db,tx,kind,input,response);response["duplicate"]=true; return (r.GetString(0),IndependentContributionReceipt(db,tx,kind,response)); }
	/// <summary>
	/// Limits: 100000 rows in total, and 200 source requests in "processing"; either one gives a
	/// 429 before insertion. The VALUES list is positional, so it must follow the table's column
	/// order. created_at and updated_at both start at the same timestamp.
	/// </summary>
	private static void InsertPublicRequest(SqliteConnection db, SqliteTransaction tx, string id, string kind, JsonObject input, JsonObject receipt) { if (Convert.ToInt64(Scalar(db,tx,"SELECT count(*) FROM public_contributions"), CultureInfo.InvariantCulture) >= 100000) throw Fault("public_contribution_capacity","公共贡献存储达到本轮容量；已有回执仍可读取。",429); if(kind=="source"&&Convert.ToInt64(Scalar(db,tx,"SELECT count(*) FROM public_contributions WHERE kind='source' AND status='processing'"),CultureInfo.InvariantCulture)>=200) throw Fault("public_contribution_queue_full","来源整理队列暂满，请按Retry-After等待；不重复创建原请求。",429); var now=DateTimeOffset.UtcNow.ToString("O"); Run(db,tx,"INSERT INTO public_contributions VALUES($id,$key,$kind,$digest,$input,$status,$response,$now,$now)",("$id",id),("$key",input["request_id"]!.GetValue<string>()),("$kind",kind),("$digest",PublicDigest(kind,input)),("$input",input.ToJsonString(Json.Options)),("$status",receipt["status"]!.GetValue<string>()),("$response",receipt.ToJsonString(Json.Options)),("$now",now)); }

	public PublicContributionResult? ReplayPublicContribution(JsonElement input, string kind, string? origin = null) {
		var value = PublicInput(input, kind);
		// A deferred transaction (true) is enough here, because this path only reads. The write
		// paths below pass false, which makes the transaction immediate.
		using var db=store.Open(); using var tx=db.BeginTransaction(true);
		var replay=PublicReplay(db,tx,kind,value); if(replay==null) return null;
		// Mapping: error_code version_conflict gives 409, status processing gives 202, anything
		// else 200. Gap receipts are refreshed against the origin, falling back to the scheme,
		// host and port of the stored status_url.
		return new(replay.Value.Item2["error_code"]?.GetValue<string>()=="version_conflict"?409:replay.Value.Item2["status"]!.GetValue<string>()=="processing"?202:200,kind=="gap"?RefreshGapReceipt(replay.Value.Item2,origin??new Uri(replay.Value.Item2["status_url"]!.GetValue<string>()).GetLeftPart(UriPartial.Authority)):replay.Value.Item2);
	}
	internal string? FindPublicSourceIdentity(string sourceUrl) { sourceUrl=PublicUrl(sourceUrl); using var db=store.Open(); return FindPublicSourceIdentityIn(db,null,sourceUrl); }
	/// <summary>
	/// Picks the oldest matching published public capability, breaking ties by service_id. The card
	/// must not be withdrawn, its publisher must not be disabled and no restriction may apply.
	/// Either source_url or source_check.final_url may match, and an invalid body is read as {}.
	/// </summary>
	private static string? FindPublicSourceIdentityIn(SqliteConnection db,SqliteTransaction? tx,string sourceUrl) { using var cmd=Store.Cmd(db,"SELECT p.service_id FROM services s JOIN public_capabilities p ON p.service_id=s.id WHERE s.visibility='public' AND s.status='published' AND s.card_type='capability' AND s.withdrawn=0 AND NOT EXISTS(SELECT 1 FROM publishers b WHERE b.id=s.provider AND b.enabled=0) AND NOT EXISTS(SELECT 1 FROM site_restrictions b WHERE (b.scope='service' AND b.subject=s.id) OR (b.scope='provider' AND b.subject=s.provider)) AND (p.source_url=$url OR json_extract(CASE WHEN json_valid(p.body_json) THEN p.body_json ELSE '{}' END,'$.source_check.final_url')=$url) ORDER BY p.created_at,p.service_id LIMIT 1",("$url",sourceUrl)); cmd.Transaction=tx; return cmd.ExecuteScalar() as string; }
	public PublicContributionResult WriteInternalSourceLead(JsonElement input, string origin) {
		var value=PublicInput(input,"source_lead"); using var db=store.Open(); using var tx=db.BeginTransaction(false);
		// A replayed lead is answered with 200 and nothing new is inserted.
		var replay=PublicReplay(db,tx,"source_lead",value); if(replay!=null){tx.Commit();return new(200,replay.Value.Item2);}
		var parent=value["parent"] as JsonObject;
		// The parent card version must be readable. A profile, if given, must name the same card
		// id and version as the parent before it is resolved against that body.
		if(parent!=null){var parsed=JsonSerializer.Deserialize<PublicGapSubject>(parent,DeepCardContract.Wire)!;var body=ReadCapabilityVersionIn(db,tx,parsed.CardId,origin,parsed.CardVersion,false,false);var profiles=parsed.Profile;if(profiles!=null){RecipeReference profile=profiles;RecipeContract.Reference(profile);if(profile.CardId!=parsed.CardId||profile.CardVersion!=parsed.CardVersion)throw Fault("source_lead_parent_invalid","Parent must be one exact public reference.",400);RecipeContract.Resolve(profile,body);}}
		var source=value["source_url"]!.GetValue<string>();
		JsonObject? message=null;
		// The earliest lead for the same URL that is not itself "linked" supplies this lead's
		// lead_id and work_status.
		using(var find=Store.Cmd(db,"SELECT response_json FROM public_contributions WHERE kind='source_lead' AND status<>'linked' AND json_extract(CASE WHEN json_valid(request_json) THEN request_json ELSE '{}' END,'$.source_url')=$url ORDER BY created_at,id LIMIT 1",("$url",source))){find.Transaction=tx;if(find.ExecuteScalar() is string one)message=JsonNode.Parse(one)!.AsObject();}
		var related=FindPublicSourceIdentityIn(db,tx,source);
		var state=related==null?null:"known_identity";
		// This runs only when no published identity matched. It takes the status of the most
		// recently updated source contribution for the URL, whatever that status is.
		if(state==null){using var same=Store.Cmd(db,"SELECT status FROM public_contributions WHERE kind='source' AND json_extract(CASE WHEN json_valid(request_json) THEN request_json ELSE '{}' END,'$.source_url')=$url ORDER BY updated_at DESC,id LIMIT 1",("$url",source));same.Transaction=tx;state=same.ExecuteScalar() as string;}
		// Example: with no earlier lead and a URL that matches a published capability, state is
		// known_identity, status is linked_existing and the response is 200. Only pending_review
		// yields 201.
		var id=Id("contribution-"); var status=message!=null?"linked":state!=null?"linked_existing":"pending_review";
		var receipt=Receipt(id,status,origin,null,null,null,null,null,["Internal URL lead only: this operation has not fetched, published or granted execution. Public status omits the submitted URL and parent."],false);
		// work_status falls back from the earlier lead's work_status, to that lead's status, to
		// this lead's own status.
		receipt["lead_id"]=message?["lead_id"]?.DeepClone()??JsonValue.Create(id);receipt["work_status"]=message?["work_status"]?.DeepClone()??JsonValue.Create(message?["status"]?.GetValue<string>()??status);
		receipt["fetch_state"]="not_fetched";receipt["publication_state"]="not_published";receipt["related_state"]=state;receipt["related_service_id"]=related;receipt["checker_version"]="pelnoro.source-lead-url-check.v1";receipt["dictionary_version"]="pelnoro.conditions.v1";receipt["duplicate"]=message!=null;
		InsertPublicRequest(db,tx,id,"source_lead",value,receipt);tx.Commit();return new(status=="pending_review"?201:200,receipt);
	}
	public PublicContributionResult BeginPublicSource(JsonElement input,string origin) {
		var value=PublicInput(input,"source");using var db=store.Open();using var tx=db.BeginTransaction(false);var result=BeginPublicSourceIn(db,tx,value,origin);tx.Commit();return result;
	}
	/// <summary>
	/// Inserts a processing receipt that carries the source URL, or replays the earlier one. The
	/// caller owns the commit.
	/// </summary>
	private PublicContributionResult BeginPublicSourceIn(SqliteConnection db,SqliteTransaction tx,JsonObject value,string origin) { var replay=PublicReplay(db,tx,"source",value); if(replay!=null)return new(replay.Value.Item2["status"]!.GetValue<string>()=="processing"?202:200,replay.Value.Item2); var id=Id("contribution-"); var receipt=Receipt(id,"processing",origin,null,null,null,null,[value["source_url"]!.GetValue<string>()],["公开来源正在进行有界读取；此回执尚不代表已发布。"]); InsertPublicRequest(db,tx,id,"source",value,receipt); return new(202,receipt); }
	/// <summary>
	/// The limit is clamped to 1..50, and the oldest requests come first, with ties broken by id.
	/// </summary>
	public (string,JsonElement)[] PendingPublicSources(int limit) { using var db=store.Open();using var cmd=Store.Cmd(db,"SELECT id,request_json FROM public_contributions WHERE kind='source' AND status='processing' ORDER BY created_at,id LIMIT $limit",("$limit",Math.Clamp(limit,1,50)));using var reader=cmd.ExecuteReader();var rows=new List<(string,JsonElement)>();while(reader.Read())rows.Add((reader.GetString(0),JsonSerializer.Deserialize<JsonElement>(reader.GetString(1))));return [.. rows]; }
	public PublicContributionResult CompletePublicSource(string contributionId,JsonElement request,PublicSourceDocument source,string origin) {
		var value=PublicInput(request,"source");
		// A non-2xx fetch is recorded through FailPublicSource, outside this method's transaction.
		// The stored contribution is then read back with 200.
		if(source.StatusCode is<200 or>=300){FailPublicSource(contributionId,"source_fetch_failed","来源返回非成功状态；没有发布。",origin);return new(200,ReadPublicContribution(contributionId,null,origin)!);}
		using var db=store.Open();using var tx=db.BeginTransaction(false);var result=CompletePublicSourceIn(db,tx,contributionId,value,source,origin,false);tx.Commit();return result;
	}
	internal PublicContributionResult CreateSyntheticSourceIn(SqliteConnection db,SqliteTransaction tx,JsonElement request,PublicSourceDocument source,string origin) {
		// Begin and complete share the caller's transaction. If the request replays, completion
		// runs on the original contribution_id taken from the replayed receipt.
		if(source.StatusCode is<200 or>=300)throw Fault("synthetic_source_failed","No successful fixed source receipt.",409);var value=PublicInput(request,"source");var receipt=BeginPublicSourceIn(db,tx,value,origin);
		return CompletePublicSourceIn(db,tx,receipt.Body["contribution_id"]!.GetValue<string>(),value,source,origin,true);
	}
}
