/*
 * Records discovery leads as unreviewed candidates and builds the read views over discovery tasks.
 * A lead is hashed into a stable identity. A new identity writes a pending public contribution and
 * a candidate row, and it marks relations with earlier candidates that share its URL. The task
 * view is assembled from the task row, its HTTP journal, its gaps, the reviewed candidates reached
 * through its leads, its lead sources, its query receipts and the budget. The receipt refresh and
 * the gap feedback reuse that view and those tables. The internal methods take the caller's
 * connection and transaction, so all their reads and writes share one transaction.
 */
namespace DaldeLio;

using System.Data.Common;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

public sealed partial class CatalogStore
{
    /// <summary>
    /// Returns the candidate id for a lead. created is true only when this call inserted the
    /// contribution and candidate rows.
    /// </summary>
    internal string DiscoveryCandidate(SqliteConnection db, SqliteTransaction tx, DiscoveryLead lead, string taskId, string origin, out bool created)
    {
        var body = JsonSerializer.SerializeToNode(lead, Json.Options)!.AsObject();
        // The id is derived from a hash of the lead's serialized form, so the same lead always
        // maps to the same id.
        string identity = Hash(body.ToJsonString(Json.Options));
        string id = "discovery-candidate-" + identity[..24];
        created = false;
        // A known identity returns its id with nothing written and created left false.
        if (Scalar(db, tx, "SELECT id FROM unknown_discovery_candidates WHERE identity=$key", ("$key", identity)) != null) return id;
        created = true;
        string contribId = Id("contribution-");
        // The request is built only from the derived id and the lead, so an identical lead yields
        // an identical request that PublicReplay can match.
        JsonObject request = new()
        {
            ["schema_version"] = "pelnoro.discovery-lead.v1",
            ["request_id"] = id,
            ["lead"] = body.DeepClone()
        };
        JsonObject receipt;
        if (PublicReplay(db, tx, "discovery_lead", request) is not null)
            // The deterministic receipt exists without the matching candidate identity:
            // nothing is overwritten and the caller gets a conflict.
            throw Fault("discovery_candidate_receipt_conflict", "An existing receipt has no matching candidate identity; no input or receipt was overwritten.", 409);
        receipt = Receipt(contribId, "pending_review", origin, null, null, null, null, [lead.Url], ["来源/供应者/能力/版本均是未验证线索；不得作为已发布名片、本站实测或执行成功。"], false);
        receipt["discovery_task_id"] = taskId;
        receipt["discovery_candidate_id"] = id;
        receipt["published"] = false;
        InsertPublicRequest(db, tx, contribId, "discovery_lead", request, receipt);

        // Each earlier candidate with the same URL is collected here, tagged by how it differs
        // from the new lead.
        List<(string, string)> conflicts = [];
        using (SqliteCommand currentCmd = Store.Cmd(db, "SELECT id,body_json FROM unknown_discovery_candidates WHERE url=$url", ("$url", lead.Url)))
        {
            currentCmd.Transaction = tx;
            using SqliteDataReader current = currentCmd.ExecuteReader();
            while (current.Read())
            {
                var previous = JsonNode.Parse(current.GetString(1))!;
                // Any earlier row with the same URL has a different identity, or the method would
                // have returned above. If it also has the same supplier URL, some other field must
                // differ. So a peer whose supplier URL differs from the new lead's is tagged as a
                // supplier conflict, and one with the same supplier URL is tagged as a distinct
                // capability, component or version.
                conflicts.Add((current.GetString(0), previous["supplier_url"]!.GetValue<string>() != lead.SupplierUrl ? "supplier_conflict_unverified" : "distinct_capability_component_or_version"));
            }
        }
        // Precedence: one supplier conflict among the peers outweighs any number of distinct ones,
        // and no peers at all gives unverified_identity.
        string relation = conflicts.Any(r => r.Item2 == "supplier_conflict_unverified") ? "supplier_conflict_unverified" : conflicts.Count > 0 ? "distinct_capability_component_or_version" : "unverified_identity";
        // The insert follows the peer scan, so the new row never appears among its own peers.
        Run(db, tx, "INSERT INTO unknown_discovery_candidates VALUES($id,$identity,$url,$body,$relation,$contribution)", ("$id", id), ("$identity", identity), ("$url", lead.Url), ("$body", body.ToJsonString(Json.Options)), ("$relation", relation), ("$contribution", contribId));
        foreach ((string peer, string kind) in conflicts)
            Run(db, tx, "UPDATE unknown_discovery_candidates SET relation_state=CASE WHEN relation_state='supplier_conflict_unverified' THEN relation_state ELSE $kind END WHERE id=$id", ("$id", peer), ("$kind", kind));
        return id;
    }

    /// <summary>
    /// Buffers the task's gap ids and disposes the reader before calling DiscoveryGap for each one,
    /// so those calls never run while this query is still being read.
    /// </summary>
    internal void DiscoveryVisibility(SqliteConnection db, SqliteTransaction tx, string taskId, string origin)
    {
        List<string> gapIds = [];
        using (SqliteCommand gapIdsCmd = Store.Cmd(db, "SELECT gap_id FROM unknown_discovery_gaps WHERE task_id=$id", ("$id", taskId)))
        {
            gapIdsCmd.Transaction = tx;
            using SqliteDataReader gapIdsReader = gapIdsCmd.ExecuteReader();
            while (gapIdsReader.Read()) gapIds.Add(gapIdsReader.GetString(0));
        }
        foreach (string gapId in gapIds) DiscoveryGap(db, tx, gapId, origin);
    }

    /// <summary>
    /// Standalone entry point that opens its own connection and a deferred transaction for the
    /// shared builder.
    /// </summary>
    public JsonObject ReadDiscoveryTask(string id, string origin)
    {
        using SqliteConnection db = store.Open();
        using SqliteTransaction tx = db.BeginTransaction(deferred: true);
        return DiscoveryTask(db, tx, id, origin);
    }


    /// <summary>
    /// Throws a 404 when the task row is missing. The transport fields set in the first object are
    /// only defaults, and the second query overwrites them.
    /// </summary>
    internal JsonObject DiscoveryTask(SqliteConnection db, SqliteTransaction tx, string id, string origin)
    {
        JsonObject o;
        using (SqliteCommand taskCmd = Store.Cmd(db, "SELECT topic,trigger_kind,plan_json,status,generation,reason,fixture_sha256,created_ms,ended_ms FROM unknown_discovery_tasks WHERE id=$id", ("$id", id)))
        {
            taskCmd.Transaction = tx;
            using SqliteDataReader r = taskCmd.ExecuteReader();
            if (!r.Read()) throw Fault("not_found", "没有这个发现任务。", 404);
            o = new JsonObject
            {
                ["schema_version"] = "pelnoro.unknown-discovery.v1",
                ["discovery_task_id"] = id,
                ["topic_id"] = r.GetString(0),
                ["trigger"] = r.GetString(1),
                ["plan"] = JsonNode.Parse(r.GetString(2)),
                ["status"] = r.GetString(3),
                ["generation"] = r.GetInt32(4),
                ["reason"] = r.IsDBNull(5) ? null : r.GetString(5),
                ["fixture_sha256"] = r.IsDBNull(6) ? null : r.GetString(6),
                ["created_ms"] = r.GetInt64(7),
                ["ended_ms"] = r.IsDBNull(8) ? null : r.GetInt64(8),
                ["real_transport_configured"] = false,
                ["source_connection_public_ip_verified"] = false,
                ["published"] = false,
                ["fact_assessment"] = "unknown",
                ["execution_evidence"] = "offline_fixture_only_not_capability_execution"
            };
        }
        using (SqliteCommand httpCmd = Store.Cmd(db, "SELECT transport_kind,http_limit,byte_limit,wall_ms,http_started_ms,http_deadline_ms,http_attempts,decoded_bytes,http_journal_json,cycle_parent,cooldown_until_ms FROM unknown_discovery_tasks WHERE id=$id", ("$id", id)))
        {
            httpCmd.Transaction = tx;
            using SqliteDataReader r = httpCmd.ExecuteReader();
            // The first query already found this row in the same transaction, so the result of
            // Read is not checked.
            r.Read();
            // A null transport kind is reported as the offline fixture.
            string transportKind = r.IsDBNull(0) ? "offline_fixture" : r.GetString(0);
            DiscoveryHttpAttempt[] attempts = JsonSerializer.Deserialize<DiscoveryHttpAttempt[]>(r.GetString(8), Json.Options) ?? [];
            o["transport_kind"] = transportKind;
            o["real_transport_configured"] = transportKind is "public_search_http" or "socket_free_http_fixture";
            // The public IP counts as verified only for public_search_http and only if at least
            // one journalled attempt verified it.
            o["source_connection_public_ip_verified"] = transportKind == "public_search_http" &&
                attempts.Any(a => a.PublicIpVerified);
            o["execution_evidence"] = transportKind == "socket_free_http_fixture" ? "socket_free_http_fixture_not_external_search" :
                transportKind == "public_search_http" ? "public_search_metadata_only_not_capability_execution" :
                "offline_fixture_only_not_capability_execution";
            // Attempts and observed bytes come from the row columns. Charged bytes and the count
            // of requests whose decoded data box was not verified are recomputed from the journal.
            // The two reservations and the paid cost are fixed constants.
            o["http_usage"] = new JsonObject
            {
                ["attempts"] = r.GetInt64(6),
                ["decoded_bytes_observed"] = r.GetInt64(7),
                ["decoded_bytes_charged"] = attempts.Sum(a => a.DecodedBytesCharged),
                ["unconfirmed_requests"] = attempts.Count(a => !a.DecodedDataboxVerified),
                ["http_limit"] = r.IsDBNull(1) ? null : r.GetInt32(1),
                ["decoded_byte_limit"] = r.IsDBNull(2) ? null : r.GetInt32(2),
                ["wall_ms"] = r.IsDBNull(3) ? null : r.GetInt64(3),
                ["started_ms"] = r.IsDBNull(4) ? null : r.GetInt64(4),
                ["deadline_ms"] = r.IsDBNull(5) ? null : r.GetInt64(5),
                ["requests"] = JsonSerializer.SerializeToNode(attempts, Json.Options),
                ["logical_query_reservation"] = 4,
                ["raw_lead_reservation"] = 20,
                ["paid_api_cost"] = 0
            };
            o["previous_cycle_id"] = r.IsDBNull(9) ? null : r.GetString(9);
            o["cooldown_until_ms"] = r.IsDBNull(10) ? null : r.GetInt64(10);
        }
        // Gap visibility is refreshed before the gap ids are listed.
        DiscoveryVisibility(db, tx, id, origin);
        JsonArray gapIds = [];
        using (SqliteCommand gapIdsCmd = Store.Cmd(db, "SELECT gap_id FROM unknown_discovery_gaps WHERE task_id=$id ORDER BY gap_id", ("$id", id)))
        {
            gapIdsCmd.Transaction = tx;
            using SqliteDataReader gapIdsReader = gapIdsCmd.ExecuteReader();
            while (gapIdsReader.Read()) gapIds.Add(gapIdsReader.GetString(0));
        }
        o["gap_ids"] = gapIds;

        JsonArray c = [];
        // A candidate is included when at least one of this task's leads points at it. The list is
        // ordered by id and capped at 20, so any later candidates are left out of the view and the
        // count.
        using (SqliteCommand contributionsCmd = Store.Cmd(db, "SELECT c.id,c.body_json,c.relation_state,c.contribution_id FROM unknown_discovery_candidates c WHERE EXISTS(SELECT 1 FROM unknown_discovery_leads l WHERE l.candidate_id=c.id AND l.task_id=$task) ORDER BY c.id LIMIT 20", ("$task", id)))
        {
            contributionsCmd.Transaction = tx;
            using SqliteDataReader contributionsReader = contributionsCmd.ExecuteReader();
            while (contributionsReader.Read()) c.Add(new JsonObject
            {
                ["candidate_id"] = contributionsReader.GetString(0),
                ["lead"] = JsonNode.Parse(contributionsReader.GetString(1)),
                ["relation_state"] = contributionsReader.GetString(2),
                ["status"] = "pending_review",
                ["contribution_id"] = contributionsReader.GetString(3),
                ["status_url"] = origin.TrimEnd('/') + "/api/v1/contributions/" + contributionsReader.GetString(3)
            });
        }
        // The placeholder pending_review status is replaced with the status from each candidate's
        // inspection review.
        foreach (JsonNode n in c)
        {
            var review = InspectionReviewView(db, tx, n["candidate_id"]!.GetValue<string>());
            n["review"] = review;
            n["status"] = review["status"]!.DeepClone();
        }
        o["candidates"] = c;
        o["candidate_count"] = c.Count;

        JsonArray sources = [];
        // The source chain is capped at 20 rows, so the lead counts derived from it never exceed
        // 20.
        using (SqliteCommand sourcesCmd = Store.Cmd(db, "SELECT query_id,ordinal,raw_sha256,candidate_id,disposition FROM unknown_discovery_leads WHERE task_id=$id ORDER BY query_id,ordinal LIMIT 20", ("$id", id)))
        {
            sourcesCmd.Transaction = tx;
            using SqliteDataReader sourcesReader = sourcesCmd.ExecuteReader();
            while (sourcesReader.Read()) sources.Add(new JsonObject
            {
                ["query_id"] = sourcesReader.GetString(0),
                ["ordinal"] = sourcesReader.GetInt32(1),
                ["raw_sha256"] = sourcesReader.GetString(2),
                ["candidate_id"] = sourcesReader.IsDBNull(3) ? null : sourcesReader.GetString(3),
                ["disposition"] = sourcesReader.GetString(4)
            });
        }
        o["source_chain"] = sources;
        // Only rows whose disposition is candidate_created are counted, and only among the capped
        // 20.
        o["task_new_candidates"] = sources.Count(s => s!["disposition"]!.GetValue<string>() == "candidate_created");
        o["observed_raw_leads"] = sources.Count;
        JsonArray queryReceipts = [];
        using (SqliteCommand queriesCmd = Store.Cmd(db, "SELECT query_id,status,raw_count,receipt_sha256 FROM unknown_discovery_queries WHERE task_id=$id ORDER BY query_id", ("$id", id)))
        {
            queriesCmd.Transaction = tx;
            using SqliteDataReader queriesReader = queriesCmd.ExecuteReader();
            while (queriesReader.Read()) queryReceipts.Add(new JsonObject
            {
                ["query_id"] = queriesReader.GetString(0),
                ["status"] = queriesReader.GetString(1),
                ["raw_count"] = queriesReader.IsDBNull(2) ? null : queriesReader.GetInt32(2),
                ["receipt_sha256"] = queriesReader.IsDBNull(3) ? null : queriesReader.GetString(3)
            });
        }
        o["query_receipts"] = queryReceipts;
        // A read creates nothing, so this is always 0.
        o["new_candidates_this_operation"] = 0;
        o["persisted_raw_lead_events"] = sources.Count;
        // If any query receipt has a null raw_count, the observed total is unknown, so it is
        // nulled rather than left as a partial count.
        if (queryReceipts.Any(r => r!["raw_count"] is null)) o["observed_raw_leads"] = null;
        o["budget"] = DeepInspectionBudget.DiscoveryUsage(db, tx);
        o["notice"] = "Public syntax only, no DNS/IP verification. Supplier and version are untrusted identity scopes, aliases never prove ownership. Pending leads are excluded from source/processing and all published projections.";
        return o;
    }

    /// <summary>
    /// Rereads the task through a fresh connection and merges it into the receipt, which is changed
    /// in place and returned. A candidate receipt takes the candidate's reviewed status and must
    /// find that candidate among the task's listed (at most 20) candidates, or it gets a 404. Any
    /// other receipt takes the task status.
    /// </summary>
    private JsonObject RefreshDiscoveryReceipt(JsonObject receipt, string origin)
    {
        JsonObject t = ReadDiscoveryTask(receipt["discovery_task_id"]!.GetValue<string>(), origin);
        if (receipt["discovery_candidate_id"] is not null)
        {
            string id = receipt["discovery_candidate_id"]!.GetValue<string>();
            JsonNode c = t["candidates"]!.AsArray().SingleOrDefault(n => n!["candidate_id"]!.GetValue<string>() == id)
                ?? throw Fault("not_found", "线索不在此固定任务范围。", 404);
            receipt["status"] = c["status"]!.DeepClone();
            receipt["candidate"] = c.DeepClone();
        }
        else receipt["status"] = t["status"]!.DeepClone();
        receipt["discovery"] = t;
        return receipt;
    }

    /// <summary>
    /// Lists up to 10 discovery tasks linked to a gap, ordered by task id, each marked as not
    /// mutating facts.
    /// </summary>
    private static JsonArray DiscoveryGapFeedback(SqliteConnection db, SqliteTransaction tx, string id)
    {
        JsonArray links = [];
        // A database without the gap table yields an empty list instead of a query error.
        if (Scalar(db, tx, "SELECT name FROM sqlite_master WHERE type='table' AND name='unknown_discovery_gaps'") is null) return links;
        using SqliteCommand c = Store.Cmd(db, "SELECT t.id,t.status,t.topic,t.reason FROM unknown_discovery_tasks t JOIN unknown_discovery_gaps g ON g.task_id=t.id WHERE g.gap_id=$id ORDER BY t.id LIMIT 10", ("$id", id));
        c.Transaction = tx;
        using var r = c.ExecuteReader();
        while (r.Read()) links.Add(new JsonObject
        {
            ["discovery_task_id"] = r.GetString(0),
            ["status"] = r.GetString(1),
            ["topic_id"] = r.GetString(2),
            ["reason"] = r.IsDBNull(3) ? null : r.GetString(3),
            ["fact_mutation"] = false
        });
        foreach (JsonNode href in links)
        {
            // The plan count is added only when the inspection-plan table exists. It counts plans
            // whose candidate was reached by any lead of that task.
            if (Scalar(db, tx, "SELECT name FROM sqlite_master WHERE name='discovery_inspection_plans'") is not null)
            {
                href!["inspection_plan_count"] = Convert.ToInt64(Scalar(db, tx, "SELECT count(*) FROM discovery_inspection_plans p WHERE EXISTS(SELECT 1 FROM unknown_discovery_leads l WHERE l.task_id=$task AND l.candidate_id=p.candidate_id)", ("$task", href["discovery_task_id"]!.GetValue<string>())));
                href!["drafts_unpublished"] = true;
            }
        }
        return links;
    }
}
