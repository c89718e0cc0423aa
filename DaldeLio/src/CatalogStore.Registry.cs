/*
 * Discovery candidates go through a versioned review, and an allowing review becomes a sealed
 * inspection plan that is checked again each time it is viewed. ReviewInspectionCandidate records
 * a review under an optimistic version check and invalidates open plans. PrepareInspectionPlan
 * stores a plan under a deterministic id as ready or needs_evidence. InspectionPlanView runs
 * InspectionFence against current data, so a stale plan reads as blocked. Source dynamic states
 * are written with validity clamped to the source freshness window and read back with per-row
 * invalidation.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace DaldeLio;

// Versioned, synthetic-fixture-only discoverySource review and sealed plans.
public sealed partial class CatalogStore
{
    /// <summary>
    /// Returns the pending_review status with version 0 both when the review table is absent and
    /// when the candidate has no row, so 0 is the version a first review must expect.
    /// </summary>
    internal JsonObject InspectionReviewView(SqliteConnection db, SqliteTransaction tx, string candidate)
    {
        // Checking sqlite_master first makes a database without the review table read as
        // unreviewed instead of failing on the SELECT below.
        if (Scalar(db, tx, "SELECT name FROM sqlite_master WHERE name='discovery_candidate_reviews'") is null)
            return new()
            {
                ["status"] = "pending_review",
                ["version"] = 0
            };
        using var cmd = Store.Cmd(db, "SELECT version,status,receipt_id,candidate_sha,source_sha FROM discovery_candidate_reviews WHERE candidate_id=$id", ("$id", candidate));
        // Microsoft.Data.Sqlite rejects a command on a connection with an active transaction
        // unless that transaction is assigned to it.
        cmd.Transaction = tx;
        using var r = cmd.ExecuteReader();
        // A null source digest becomes JSON null, and capability_verified and
        // execution_permission_granted are written as constant false.
        return r.Read()
            ? new()
            {
                ["version"] = r.GetInt32(0), ["status"] = r.GetString(1), ["receipt_id"] = r.GetString(2),
                ["candidate_sha256"] = r.GetString(3), ["source_sha256"] = r.IsDBNull(4)? null:r.GetString(4),
                ["capability_verified"] = false, ["execution_permission_granted"] = false
            }
            : new() { ["status"] = "pending_review", ["version"] = 0 };
    }
    /// <summary>
    /// The order of steps matters: digest check, then replay lookup, then version check, then the
    /// writes.
    /// </summary>
    internal JsonObject ReviewInspectionCandidate(SqliteConnection db, SqliteTransaction tx, string actor, DiscoveryCandidateReview request, string origin)
    {
        var (_,sha,task,_,_) = InspectionCandidate(db, tx, request.CandidateId, origin);
        // If the candidate content changed after the reviewer saw it, the review is refused with
        // 409.
        if (sha != request.CandidateSha256) throw Fault("discovery_candidate_changed","Candidate digest no longer matches this review.",409);
        // The actor goes into the payload, so the same request body from a different reviewer is a
        // different payload for PublicReplay and the stored request.
        var payload = JsonSerializer.SerializeToNode(request, Json.Options)!.AsObject(); payload["reviewed_by"] = actor;
        var replay = PublicReplay(db, tx, "discovery_review", payload);
        // The replay check runs before the version check because a resubmitted request would
        // otherwise fail there. Its first run already raised the version. The stored body is
        // returned with the current review attached.
        if (replay is not null) { replay.Value.Body["current_review"] = InspectionReviewView(db,tx,request.CandidateId); return replay.Value.Body; }
        var show = InspectionReviewView(db,tx,request.CandidateId);
        // Optimistic concurrency works like this: with the current version at 2, a request
        // expecting 2 writes version 3. A parallel request that also expected 2 then gets 409.
        if (show["version"]!.GetValue<int>() != request.ExpectedReviewVersion) throw Fault("discovery_review_version","Read the authoritative review version.",409);
        // Any action outside the three listed maps to revoked.
        var status = request.Action switch { "allow_inspection"=>"inspection_allowed","reject"=>"rejected","needs_evidence"=>"needs_evidence",_=>"revoked" };
        var receiptId = Id("contribution-"); var versionAfter = request.ExpectedReviewVersion+1;
        var receipt = Receipt(receiptId,status,origin,warnings:["允许仅表示可进一步取证；不验证能力或授予外部执行/安装/私有资料权限。"]);
        receipt["review_receipt_id"]=receiptId; receipt["review_version"]=versionAfter; receipt["discovery_candidate_id"]=request.CandidateId; receipt["discovery_task_id"]=task;
        InsertPublicRequest(db,tx,receiptId,"discovery_review",payload,receipt);
        // The upsert keys on candidate_id, so each candidate keeps one review row that every new
        // review overwrites. VALUES is positional and follows the table's column order.
        Run(db,tx,"INSERT INTO discovery_candidate_reviews VALUES($id,$version,$status,$receipt,$candidate,$source,$actor) ON CONFLICT(candidate_id) DO UPDATE SET version=$version,status=$status,receipt_id=$receipt,candidate_sha=$candidate,source_sha=$source,reviewer=$actor",
            ("$id",request.CandidateId),("$version",versionAfter),("$status",status),("$receipt",receiptId),("$candidate",sha),("$source",request.SourceSha256),("$actor",actor));
        // Open plans move to review_invalidated and their generation is bumped. Plans bound to the
        // previous review version then fail InspectionFence, even when the new review also allows
        // inspection.
        Run(db,tx,"UPDATE discovery_inspection_plans SET status='review_invalidated',generation=generation+1,reason='new_authoritative_review' WHERE candidate_id=$id AND status IN('ready','running','draft_pending','needs_evidence')",("$id",request.CandidateId));
        return receipt;
    }
    /// <summary>
    /// Returns null when the target is acceptable, otherwise a reason code. InspectionFence
    /// prefixes the code with discovery_, and PrepareInspectionPlan stores it as the plan reason.
    /// </summary>
    internal string? InspectionTargetBlock(SqliteConnection db, SqliteTransaction tx, string? id, int? version, DiscoveryLead lead, string origin, bool creating)
    {
        // Without a card id, a creating plan is blocked only when a public capability already uses
        // the lead's URL, and a non-creating plan always needs an identity.
        if (id is null) return creating?(Scalar(db,tx,"SELECT service_id FROM public_capabilities WHERE source_url=$source",("$source",lead.Url)) is null?null:"existing_identity_requires_exact_target"):"identity_required";
        var existing = Active(db,tx,id); if (existing.Version!=version) return "target_version_changed";
        // A missing listing row yields null rather than unclaimed, so it blocks just like a
        // claimed listing.
        if (!EditorOwned(existing) || Scalar(db,tx,"SELECT ownership_state FROM catalog_listings WHERE service_id=$id",("$id",id)) as string!="unclaimed") return "target_maintenance_authority_missing";
        var current = ReadCapabilityVersion(db,tx,id,origin,version!.Value);
        // The card version read here must carry the same source URL as the lead.
        if (current["source_url"]?.GetValue<string>()!=lead.Url) return "target_source_mismatch";
        // A card that already has a deep_card is never merged by a plan; that needs a separate
        // profile merge.
        return current["deep_card"]!=null?"existing_depth_requires_separate_profile_merge":null;
    }
    internal JsonObject InspectionPlanRaw(SqliteConnection db, SqliteTransaction tx, string id)
    {
        // Throws 404 when no row matches. Evidence and draft are stored as JSON text and parsed
        // back into nodes. create_identity is stored as an integer and read as a bool.
        using var cmd = Store.Cmd(db, "SELECT candidate_id,review_receipt_id,review_version,candidate_sha,source_sha,scenario,profile_id,target_id,target_version,create_identity,status,generation,attempt_id,fixture_sha,source_receipt_id,evidence_json,draft_json,reason FROM discovery_inspection_plans WHERE id=$id",("$id",id));
        cmd.Transaction = tx;
        using var r = cmd.ExecuteReader();
        // This local helper maps NULL text columns to null. It captures the reader, so it is valid
        // only after Read.
        string? OptionalString(int i) => r.IsDBNull(i) ? null : r.GetString(i);
        if (!r.Read()) throw Fault("not_found","No inspection plan.",404);
        var body = new JsonObject{["plan_id"]=id,["candidate_id"]=OptionalString(0),["review_receipt_id"]=OptionalString(1),["review_version"]=r.GetInt32(2),
            ["candidate_sha256"]=OptionalString(3),["source_sha256"]=OptionalString(4),["scenario_id"]=OptionalString(5),["profile_id"]=OptionalString(6),["card_id"]=OptionalString(7),
            ["card_version"]=r.IsDBNull(8)?null:r.GetInt32(8),["create_identity"]=r.GetInt32(9)!=0,["status"]=OptionalString(10),["generation"]=r.GetInt32(11),
            ["attempt_id"]=OptionalString(12),["fixture_sha256"]=OptionalString(13),["source_identity_receipt_id"]=OptionalString(14),
            ["evidence"]=OptionalString(15)is string e?JsonNode.Parse(e):null,["draft"]=OptionalString(16)is string d?JsonNode.Parse(d):null,["reason"]=OptionalString(17),
            ["published"]=false,["real_source_review"]="pending",["transport"]="sealed_socket_free_fixture_only"};
        return body;
    }
    /// <summary>
    /// Checks the plan again against current data and throws on the first mismatch. Passing target
    /// false skips the card identity check.
    /// </summary>
    internal void InspectionFence(SqliteConnection db, SqliteTransaction tx, JsonObject plan, string origin, bool target=true)
    {
        // Both environment checks run before the plan is compared with anything.
        RequireSyntheticDiscovery(db,tx); DeepInspectionBudget.EnsureDiscoveryAllocation(db,tx,false);
        var (lead,sha,_,_,sourceIdentity) = InspectionCandidate(db,tx,plan["candidate_id"]!.GetValue<string>(),origin);
        var review = InspectionReviewView(db,tx,plan["candidate_id"]!.GetValue<string>());
        // Only the fixture-table-cli profile with the table-cli-fixture.v1 scenario is accepted.
        // The lead must be a cli extracting tables, with a resolved version and supplier and no
        // supplier conflict.
        if (plan["profile_id"]!.GetValue<string>()!="fixture-table-cli" || plan["scenario_id"]!.GetValue<string>()!="table-cli-fixture.v1" || lead.Component!="cli" || lead.Capability!="extract_tables" || lead.SourceVersion=="unresolved" || lead.SupplierUrl=="unresolved" || sourceIdentity=="supplier_conflict_unverified")
            throw Fault("discovery_scope_unresolved","Candidate identity/component/profile scope is unresolved or conflicting.",409);
        // The review must still allow inspection and match the plan's review version, receipt and
        // both digests. Any later review bumps the version and fails here.
        if (review["status"]!.GetValue<string>()!="inspection_allowed" || review["version"]!.GetValue<int>()!=plan["review_version"]!.GetValue<int>() || review["receipt_id"]?.GetValue<string>()!=plan["review_receipt_id"]!.GetValue<string>() || sha!=plan["candidate_sha256"]!.GetValue<string>() || review["candidate_sha256"]?.GetValue<string>()!=sha || review["source_sha256"]?.GetValue<string>()!=plan["source_sha256"]?.GetValue<string>())
            throw Fault("discovery_review_invalidated","Current review, digest or source binding does not authorize this old plan.",409);
        if (target)
        {
            // The card check runs with the plan's stored card id and version. For example,
            // target_version_changed surfaces as discovery_target_version_changed.
            var blocked = InspectionTargetBlock(db,tx,plan["card_id"]?.GetValue<string>(),plan["card_version"]?.GetValue<int>(),lead,origin,plan["create_identity"]!.GetValue<bool>());
            if (blocked is not null) throw Fault("discovery_"+blocked,"The original exact identity/version/maintenance scope changed.",409);
        }
    }
    internal JsonObject InspectionPlanView(SqliteConnection db, SqliteTransaction tx, string id, string origin, bool includeDraft)
    {
        // Fence faults of type ApiFault are not rethrown. The plan is shown as blocked with the
        // fault code, and its draft and evidence are withheld.
        var body = InspectionPlanRaw(db,tx,id); try { InspectionFence(db,tx,body,origin); } catch(ApiFault fault){body["effective_status"]="blocked";body["effective_reason"]=fault.Code;body["draft"]=null;body["evidence"]=null;}
        // A JsonNode can have only one parent, so the stored status is cloned before it is reused
        // as effective_status.
        body["effective_status"]??=body["status"]!.DeepClone(); body["draft_available"]=body["draft"]!=null;
        // draft_available is set before the removal, so callers without the draft still learn
        // whether one exists.
        if(!includeDraft){body.Remove("draft");body.Remove("evidence");}
        return body;
    }
    internal JsonObject PrepareInspectionPlan(SqliteConnection db, SqliteTransaction tx, string actor, DiscoveryInspectionTransfer request, string origin)
    {
        var (lead,sha,task,_,sourceIdentity) = InspectionCandidate(db,tx,request.CandidateId,origin); var review=InspectionReviewView(db,tx,request.CandidateId);
        // The request's version and receipt are checked against the current review. A missing
        // source digest does not fail here; it becomes the plan's reason.
        if(review["status"]!.GetValue<string>()!="inspection_allowed"||review["version"]!.GetValue<int>()!=request.ReviewVersion||review["receipt_id"]?.GetValue<string>()!=request.ReviewReceiptId||review["candidate_sha256"]?.GetValue<string>()!=sha) throw Fault("discovery_review_required","Authoritative matching review must allow further evidence first.",409);
        // On replay, the plan's current view is returned, not the earlier receipt.
        var payload=JsonSerializer.SerializeToNode(request,Json.Options)!.AsObject();payload["requested_by"]=actor; var replay=PublicReplay(db,tx,"discovery_inspection_plan",payload); if(replay is not null) return InspectionPlanView(db,tx,replay.Value.Body["discovery_inspection_plan_id"]!.GetValue<string>(),origin,true);
        // The id is the first 24 characters of a hash of the binding fields. Identical bindings
        // from another actor reach the same id, so the row is inserted once.
        var pid="inspection-plan-"+Hash(Json.String(new{request.CandidateId,request.ReviewReceiptId,request.ReviewVersion,request.ScenarioId,request.CardId,request.CardVersion,request.CreateSyntheticIdentity})).Substring(0,24);
        // The problems are checked in a fixed order: unresolved version or component, then
        // supplier, then scenario coverage, then source digest, then target. A resolved lead with
        // no source digest yields source_digest_required without a target check. An existing
        // execution for the candidate and scenario overrides any earlier problem.
        if(Scalar(db,tx,"SELECT id FROM discovery_inspection_plans WHERE id=$id",("$id",pid))is null){var problem=lead.SourceVersion=="unresolved"||lead.Component=="unresolved"?"source_version_required":lead.SupplierUrl=="unresolved"||sourceIdentity=="supplier_conflict_unverified"?"source_identity_unresolved":(lead.Component!="cli"||lead.Capability!="extract_tables")?"registered_scenario_not_covered":review["source_sha256"]is null?"source_digest_required":InspectionTargetBlock(db,tx,request.CardId,request.CardVersion,lead,origin,request.CreateSyntheticIdentity); var execution=Hash(request.CandidateId+"|table-cli-fixture.v1"); if(Scalar(db,tx,"SELECT plan_id FROM discovery_inspection_executions WHERE execution_key=$key",("$key",execution))is not null) problem="previous_execution_requires_explicit_reinspection_not_new_ids";
            // The status is ready only when no problem was found; otherwise it is needs_evidence,
            // with the problem as the reason.
            Run(db,tx,"INSERT INTO discovery_inspection_plans(id,candidate_id,review_receipt_id,review_version,candidate_sha,source_sha,scenario,profile_id,target_id,target_version,create_identity,status,reason) VALUES($id,$candidate,$review,$version,$sha,$source,$scenario,$profile,$target,$targetVersion,$create,$status,$reason)",("$id",pid),("$candidate",request.CandidateId),("$review",request.ReviewReceiptId),("$version",request.ReviewVersion),("$sha",sha),("$source",review["source_sha256"]?.GetValue<string>()),("$scenario",request.ScenarioId),("$profile","fixture-table-cli"),("$target",request.CardId),("$targetVersion",request.CardVersion),("$create",request.CreateSyntheticIdentity==false?0:1),("$status",problem is null?"ready":"needs_evidence"),("$reason",problem));
        }
        // A new receipt is written on every non-replayed call, even when the plan row already
        // existed. Its status is always pending_evidence.
        var receiptId=Id("contribution-");var receipt=Receipt(receiptId,"pending_evidence",origin,warnings:["计划默认不读取，不代表能力验证或执行授权。"]);receipt["discovery_inspection_plan_id"]=pid;receipt["discovery_candidate_id"]=request.CandidateId;receipt["discovery_task_id"]=task;
        InsertPublicRequest(db,tx,receiptId,"discovery_inspection_plan",payload,receipt);return InspectionPlanView(db,tx,pid,origin,true);
    }
    /// <summary>
    /// Opens its own connection and a deferred transaction instead of using the caller's. The
    /// receipt status becomes the plan's effective status, so a fenced plan shows blocked.
    /// </summary>
    private JsonObject RefreshDiscoveryInspectionReceipt(JsonObject receipt, string origin)
    {
        using var db = store.Open(); using var tx = db.BeginTransaction(true);
        var plan = InspectionPlanView(db,tx,receipt["discovery_inspection_plan_id"]!.GetValue<string>(),origin,false);
        receipt["inspection_plan"]=plan;receipt["status"]=plan["effective_status"]!.DeepClone();return receipt;
    }
    private static void SourceWriteStates(SqliteConnection db, SqliteTransaction tx, SourceRow row,
        CatalogSourceStateInput[] states, DateTimeOffset received)
    {
        // Deleting all rows first means the new batch fully replaces the earlier states, including
        // keys it no longer reports.
        Run(db, tx, "DELETE FROM intent_catalog_dynamic_states WHERE service_id=$id", ("$id", row.Id));
        foreach (var original in states)
        {
            // The validity is the earlier of the reported time and receipt plus freshness. With
            // freshness 3600, received at 10:00 and reported until 12:00, it is clamped to 11:00.
            var until = original.ValidUntil < received.AddSeconds(row.Definition!.FreshnessSeconds)
                ? original.ValidUntil
                : received.AddSeconds(row.Definition.FreshnessSeconds);
            // The record copy normalises times to UTC and aligns any price validity with the
            // clamped limit.
            var state = original with
            {
                ObservedAt = original.ObservedAt.ToUniversalTime(),
                ValidUntil = until.ToUniversalTime(),
                PriceInfo = original.PriceInfo is null ? null : original.PriceInfo with { ValidUntil = until.ToUniversalTime() }
            };
            // The state key is a hash of the mapping key for the state. Timestamps are stored in
            // round-trip O format.
            Run(db, tx, """
INSERT INTO intent_catalog_dynamic_states(service_id,state_key,mapping_revision,sync_version,source_sequence,
 target_type,target_id,channel,date_from,date_to,body_json,observed_at,received_at,valid_until)
VALUES($id,$key,$revision,$version,$seq,$type,$target,$channel,$from,$to,$body,$observed,$received,$until)
""", ("$id", row.Id), ("$key", Hash(CatalogSourceMappingContract.Key(state))),
 ("$revision", row.Revision), ("$version", row.Version), ("$seq", row.Sequence),
 ("$type", state.TargetType), ("$target", state.TargetId), ("$channel", state.Channel),
 ("$from", state.DateFrom), ("$to", state.DateTo), ("$body", Encode(state)),
 ("$observed", state.ObservedAt.ToString("O")), ("$received", received.ToUniversalTime().ToString("O")),
 ("$until", state.ValidUntil.ToString("O")));
        }
    }
    private static string? SourceDate(string? value, string field)
    {
        // A blank value means no date. Otherwise the exact yyyy-MM-dd parse result goes to Check,
        // and the original string is returned.
        if (string.IsNullOrWhiteSpace(value)) return null;
        CatalogSourceMappingContract.Check(DateOnly.TryParseExact(value, "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _),
            field, "ISO yyyy-MM-dd");
        return value;
    }
    private static SourcePublicState ReadSourcePublicState(SqliteConnection db, SqliteTransaction tx,
        string cardId, int publicCatalogVersion, DateTimeOffset now)
    {
        // When source mapping tables are absent, or the mapping is unpublished or bound to another
        // public catalog version, the result is no_source_mapping with no views.
        if (!CatalogSourcesReady(db, tx))
            return new(null,"no_source_mapping","none",[]);
        var row = SourceRead(db, tx, cardId);
        if (row?.Definition is null || !row.Publish || row.PublicCatalogVersion != publicCatalogVersion)
            return new(null,"no_source_mapping","none",[]);
        // A non-active source state becomes source_ plus that state. An active source is fresh
        // only when receipt plus freshness is later than now, and a missing receipt time counts as
        // expired.
        var expiry = row.State != "active" ? "source_" + row.State :
            row.ReceivedAt is { } receivedAt && receivedAt.AddSeconds(row.Definition.FreshnessSeconds) > now
                ? "within_source_freshness" : "source_expired";
        var views = new List<CatalogDynamicView>(); var expired=0; var clockPending=0;
        using var cmd = Store.Cmd(db, """
SELECT body_json,received_at,mapping_revision,source_sequence,sync_version
FROM intent_catalog_dynamic_states WHERE service_id=$id ORDER BY state_key
""", ("$id", cardId)); cmd.Transaction = tx;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var state = Decode<CatalogSourceStateInput>(reader.GetString(0));
            var received = DateTimeOffset.Parse(reader.GetString(1),
                System.Globalization.CultureInfo.InvariantCulture);
            // A row counts as expired at or after its ValidUntil. An ObservedAt in the future is
            // counted as clock-pending.
            var didExpire = state.ValidUntil <= now; var futureObserved = state.ObservedAt > now;
            if (didExpire) expired++;
            if (futureObserved) clockPending++;
            // A row is invalidated when the source is not fresh, the row expired, its observation
            // is in the future, or a mapped date_from column is missing from it.
            var invalidated = expiry != "within_source_freshness" || didExpire ||
                              futureObserved ||
                              (row.Definition.Columns.ContainsKey("date_from") && state.DateFrom is null);
            // Invalidated rows keep their identity and dates. Availability becomes unknown,
            // quantity is dropped and price amounts are cleared, and the status is expired or
            // unknown.
            views.Add(new CatalogDynamicView(state.TargetType,state.TargetId,state.Channel,
                state.DateFrom,state.DateTo,
                invalidated ? (didExpire ? "expired" : "unknown") : "reported",
                invalidated ? "unknown" : state.Availability,
                invalidated ? null : state.Quantity,
                state.Unit,
                invalidated && state.PriceInfo is not null ? state.PriceInfo with {
                    Type="unknown", Amount=null, Minimum=null, Maximum=null } : state.PriceInfo,
                state.ObservedAt,received,state.ValidUntil,row.Definition.SourceRef,
                reader.GetInt32(2),reader.GetInt64(3),reader.GetInt64(4),true,false));
        }
        // The fingerprint joins version, expiry and both counts. Version 7, fresh, with 2 expired
        // and 0 pending gives 7:within_source_freshness:2:0.
        return new(row,expiry,$"{row.Version}:{expiry}:{expired}:{clockPending}",views.ToArray());
    }
}
