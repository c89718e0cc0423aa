/*
 * Reads a closed SQLite catalog snapshot to build remote endpoint candidates and protocol batch
 * plans, and writes only in Enqueue. ContinueSeeds reads resumable frontier seeds, and Export
 * qualifies confirmed resources through Qualified, Bindings and Transport. Both hash the database
 * file before and after reading and fail if it changed. ProposeSelected turns an export into a
 * budgeted proposal. Enqueue then rechecks each approved target against the live catalog inside
 * one write transaction before inserting jobs.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace DaldeLio;

/// <summary>Read-only endpoint candidates derived from persisted, identity-qualified normalized resources.</summary>
public static class ProgrammaticEndpointPlan
{
    /// <summary>
    /// Returns up to maximum pending or deferred frontier seeds that fall inside the policy's
    /// document scopes. The count of missing required URLs can exceed the number of seeds returned.
    /// </summary>
    public static ProgrammaticSeedContinuation ContinueSeeds(string database, ProgrammaticBatchPolicy scope, int maximum)
    {
        // Rejects zero, negative or over-512 limits before any file is opened.
        Need(maximum > 0 && maximum <= 512, "continuation_seed_limit");
        // The hash taken right after opening is compared again before returning, so a file
        // rewritten during the read fails the call.
        using var db = ReadSnapshot(database);
        var snapshot = FileHash(database);
        // URLs already marked done are collected first so they are never offered again as seeds.
        var completed = new HashSet<string>(StringComparer.Ordinal);
        using (var select = Store.Cmd(db, "SELECT url FROM programmatic_frontier WHERE state='done'"))
        using (var rows = select.ExecuteReader()) while (rows.Read()) completed.Add(rows.GetString(0));
        // Candidate URLs from fetch jobs whose capture request is in state 'unknown' are held
        // back, so they are not restarted while their outcome is unresolved.
        var preserved = new HashSet<string>(StringComparer.Ordinal);
        using (var select = Store.Cmd(db, "SELECT j.body_json FROM programmatic_jobs j JOIN normal_capture_requests r ON r.id=json_extract(j.body_json,'$.lease.request_id') WHERE j.kind='fetch' AND r.state='unknown'"))
        using (var rows = select.ExecuteReader()) while (rows.Read()) if (JsonNode.Parse(rows.GetString(0))?["lease"]?["candidate"] is { } c && S(c, "url") is { } u) preserved.Add(u);
        var seeds = new List<ProgrammaticCandidate>();
        var required = new HashSet<string>(StringComparer.Ordinal);
        int missingRequired = 0;
        // Registry rows come first, then package_index, then every other family; sequence and
        // candidate_id break ties so the order is repeatable.
        using (var select = Store.Cmd(db, "SELECT body_json,next_eligible_at FROM programmatic_frontier WHERE state IN('pending','deferred_round') ORDER BY CASE family WHEN 'registry' THEN 0 WHEN 'package_index' THEN 1 ELSE 2 END,sequence,candidate_id"))
        using (var rows = select.ExecuteReader()) while (rows.Read())
            {
                // The stored body's eligibility time is replaced by the next_eligible_at column,
                // which takes precedence.
                var item = JsonSerializer.Deserialize<ProgrammaticCandidate>(rows.GetString(0), Json.Options)! with { NextEligibleAt = rows.GetInt64(1) };
                string key;
                // URLs that fail canonicalization are skipped rather than aborting the whole
                // continuation.
                try { key = Canonical(item.Url); } catch (ProgrammaticPolicyException) { continue; }
                var uri = new Uri(key);
                // A URL is in scope when its scheme, host and port equal a service's
                // DocumentOrigin and its path matches the prefix. A prefix of "/" matches every
                // path. A prefix of "/docs/" is trimmed to "/docs" plus "/", so "/docs" and
                // "/docs/a" match but "/docsx" does not. Every match is counted, and it is added
                // to the seeds only while under maximum.
                if (!completed.Contains(key) && !preserved.Contains(key) && required.Add(key) && scope.Services.Any(s => uri.GetLeftPart(UriPartial.Authority) == s.DocumentOrigin && (s.DocumentPathPrefix == "/" || uri.AbsolutePath == s.DocumentPathPrefix || uri.AbsolutePath.StartsWith(s.DocumentPathPrefix.TrimEnd('/') + "/", StringComparison.Ordinal)))) { missingRequired++; if (seeds.Count < maximum) seeds.Add(item); }
            }
        // Fails when nothing matched or when the serialized seed array exceeds 1 MiB.
        Need(seeds.Count > 0 && Encoding.UTF8.GetByteCount(Json.String(seeds.ToArray())) <= 1048576, "continuation_no_bounded_seed");
        Need(FileHash(database) == snapshot, "continuation_snapshot_changed");
        return new ProgrammaticSeedContinuation("pelnoro.programmatic-seed-continuation.v1", snapshot, missingRequired, seeds.Count, seeds.ToArray(),
            new[] { "Only persisted pending/deferred frontier; no completed URL or unknown request is restarted.", "Opaque cursor URLs, original root/parent/selector/depth and eligibility time are retained; no first-page replacement.", "This bounded input does not claim that future links cannot overlap old sources; overlap never counts as a new identity." });
    }

    /// <summary>
    /// Throws ProgrammaticPolicyException with the given code when the condition is false. The
    /// other helpers catch that exception type to treat a bad URL as a skip.
    /// </summary>
    static void Need(bool value, string code) { if (!value) throw new ProgrammaticPolicyException(code); }
    /// <summary>
    /// Returns the property only when it holds a JSON string; numbers, booleans, objects, arrays
    /// and missing keys all give null.
    /// </summary>
    static string? S(JsonNode? n, string key) => n?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    /// <summary>
    /// SHA-256 of the bytes as lowercase hex.
    /// </summary>
    static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    /// <summary>
    /// Hashes the whole file as a stream, so two snapshots compare by exact content.
    /// </summary>
    static string FileHash(string path) { using var s = File.OpenRead(path); return Convert.ToHexStringLower(SHA256.HashData(s)); }
    /// <summary>
    /// Hashes the serialization made with Json.Options, so the result depends on how those options
    /// write the node.
    /// </summary>
    static string JsonHash(JsonNode node) => Hash(Encoding.UTF8.GetBytes(node.ToJsonString(Json.Options)));
    /// <summary>
    /// True when value equals basis exactly, or when value is basis followed by ";manifest:" and a
    /// suffix accepted by ServerLandingTrialContract.Sha. Null or empty input is always false, and
    /// the check is one-directional.
    /// </summary>
    internal static bool RetainsOwnerEvidence(string? value, string? basis)
    {
        if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(basis)) return false;
        if (value == basis) return true;
        const string marker = ";manifest:";
        return value.StartsWith(basis + marker, StringComparison.Ordinal) && ServerLandingTrialContract.Sha(value[(basis.Length + marker.Length)..]);
    }
    static string Canonical(string endpoint) => ProgrammaticSafety.RequireUrl(endpoint);
    /// <summary>
    /// Treats braces, raw or percent-encoded in either letter case, as a URL template.
    /// </summary>
    static bool Template(string endpoint) => endpoint.Contains('{') || endpoint.Contains('}') || endpoint.Contains("%7b", StringComparison.OrdinalIgnoreCase) || endpoint.Contains("%7d", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Only the left side is canonicalized, so the right side must already be canonical. A left
    /// value that fails canonicalization compares as unequal instead of throwing.
    /// </summary>
    static bool EqualEndpoint(string? left, string right) { if (left is null) return false; try { return Canonical(left) == right; } catch (ProgrammaticPolicyException) { return false; } }
    /// <summary>
    /// Opens the database read-only after checking the path with SafeAncestors.
    /// </summary>
    static SqliteConnection ReadSnapshot(string path)
    {
        path = Path.GetFullPath(path); ServerLandingTrialEnvironment.SafeAncestors(path);
        Need(File.Exists(path) && new FileInfo(path).Length > 0, "endpoint_snapshot_size");
        // Requires an absent or empty write-ahead log, because immutable mode reads only the main
        // file and would miss any pages still held in a WAL.
        Need(!File.Exists(path + "-wal") || new FileInfo(path + "-wal").Length == 0, "endpoint_closed_snapshot_required");
        // Uses a file URI with mode=ro and immutable=1, so SQLite takes no locks and does not
        // watch for changes. Pooling is off so disposing the connection releases the file.
        var builder = new SqliteConnectionStringBuilder { DataSource = new Uri(path).AbsoluteUri + "?mode=ro&immutable=1", Mode = SqliteOpenMode.ReadOnly, Pooling = false };
        var db = new SqliteConnection(builder.ToString()); db.Open(); return db;
    }

    /// <summary>
    /// A resource qualifies only if it is not in the legacy baseline and not on either side of an
    /// unrevoked alias. It must also be a confirmed remote_mcp resource at E1 or E2, with no
    /// alias_to, an empty possible_same_as array and no identity conflicts. Finally, its strong
    /// identity key must map to this same resource with owner evidence that the key's evidence_ref
    /// still retains.
    /// </summary>
    static bool Qualified(JsonObject body, HashSet<string> baseline, Dictionary<string, (string Resource, string Evidence)> keys, HashSet<string> aliased)
    {
        string? service = S(body, "service_id"), key = S(body["programmatic"], "strong_identity_key"), owner = S(body["programmatic"], "owner_evidence_ref");
        return service is not null && !baseline.Contains(service) && !aliased.Contains(service)
            && S(body["programmatic"], "schema_version") == "pelnoro.programmatic-resource.v1" && S(body["programmatic"], "resource_type") == "remote_mcp"
            && S(body["programmatic"], "identity_status") == "confirmed" && S(body["programmatic"], "evidence_level") is "E1" or "E2"
            && body["programmatic"]?["baseline_identity"]?.GetValue<bool>() != true && body["programmatic"]?["alias_to"] is null
            && body["programmatic"]?["possible_same_as"] is JsonArray same && same.Count == 0
            && (body["programmatic"]?["identity_conflicts"] is not JsonArray conflicts || conflicts.Count == 0)
            && key is not null && owner is not null && owner.Length > 0 && keys.TryGetValue(key, out var owned) && owned.Resource == service && RetainsOwnerEvidence(owner, owned.Evidence);
    }

    /// <summary>
    /// Finds the transport a registry document declares for this endpoint, and sets selector to
    /// where that declaration was found. Sources of any other family, and documents that are not
    /// valid JSON, give "unknown" with the evidence_span as selector.
    /// </summary>
    static string Transport(JsonObject source, byte[] text, string endpoint, out string selector)
    {
        selector = S(source, "evidence_span") ?? "unknown";
        if (S(source, "family") != "registry") return "unknown";
        JsonNode? root;
        // Parsing is capped at depth 64; malformed text counts as unknown transport, not as an
        // error.
        try { root = JsonNode.Parse(text, documentOptions: new() { MaxDepth = 64 }); } catch (JsonException) { return "unknown"; }
        if (root?["servers"] is not JsonArray servers) return "unknown";
        var candidates = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < servers.Count; i++)
        {
            var server = servers[i]?["server"];
            // Only entries whose server.name equals the source's record_key and that have a
            // remotes array are searched.
            if (S(server, "name") != S(source, "record_key") || server?["remotes"] is not JsonArray remotes) continue;
            for (int j = 0; j < remotes.Count; j++) if (EqualEndpoint(S(remotes[j], "url"), endpoint))
                {
                    // Every remote whose URL canonicalizes to the endpoint adds its type. The
                    // selector is overwritten each time, so it ends on the last match.
                    var type = S(remotes[j], "type") ?? "unknown"; candidates.Add(type); selector = $"$/servers/{i}/server/remotes/{j}";
                }
        }
        // One distinct type maps "streamable-http" to "streamable_http" and passes any other type
        // through unchanged. Remotes declaring "sse" and "streamable-http" for the same URL give
        // "conflict", and no match gives "unknown".
        return candidates.Count == 1 ? candidates.Single() switch { "streamable-http" => "streamable_http", "sse" => "sse", var x => x } : candidates.Count > 1 ? "conflict" : "unknown";
    }

    /// <summary>
    /// Builds one target for each latest source of this resource that backs a source-complete
    /// endpoint claim and whose material checks out. It runs in the caller's transaction, so Export
    /// and Enqueue see the same rows.
    /// </summary>
    static ProgrammaticEndpointTarget[] Bindings(SqliteConnection db, SqliteTransaction tx, JsonObject body, JsonObject profile, string endpoint)
    {
        var targets = new List<ProgrammaticEndpointTarget>();
        var claims = (body["programmatic"]?["claims"] as JsonArray) ?? new JsonArray();
        var endpointClaims = claims.OfType<JsonObject>().Where(c => S(c, "field") == "endpoint" && EqualEndpoint(S(c, "value"), endpoint) && (c["source_complete"]?.GetValue<bool>() ?? false)).ToArray();
        using var sources = Store.Cmd(db, "SELECT source_id,source_version,record_key,material_id,body_json FROM programmatic_sources WHERE resource_id=$id AND latest=1 ORDER BY source_id,source_version,record_key", ("$id", S(body, "service_id")));
        sources.Transaction = tx;
        var rows = new List<(string Source, string Version, string Key, string Material, string Json)>();
        // Sources without a material id are dropped here, since they have no text to verify.
        using (var reader = sources.ExecuteReader()) while (reader.Read()) if (!reader.IsDBNull(3)) rows.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4)));
        // A source counts only if some endpoint claim names its exact source_id and
        // source_version.
        foreach (var row in rows) if (endpointClaims.Any(c => S(c, "source_id") == row.Source && S(c, "source_version") == row.Version))
        {
            var source = JsonNode.Parse(row.Json)!.AsObject();
            // The stored body must agree with the row's key columns and be marked complete.
            if (S(source, "source_id") != row.Source || S(source, "source_version") != row.Version || S(source, "record_key") != row.Key || S(source, "completeness") != "complete") continue;
            // Requires owner-verified sources with the same strong identity key whose owner
            // evidence the resource still retains.
            if (source["owner_verified"]?.GetValue<bool>() != true || S(source, "strong_identity_key") != S(body["programmatic"], "strong_identity_key") || !RetainsOwnerEvidence(S(body["programmatic"], "owner_evidence_ref"), S(source, "owner_evidence_ref"))) continue;
            using var mat = Store.Cmd(db, "SELECT text_utf8,text_utf8_sha256,source_url FROM library_materials WHERE material_id=$id", ("$id", row.Material)); mat.Transaction = tx;
            byte[] text; string hash; string url;
            // A missing material row skips the source silently.
            using (var m = mat.ExecuteReader()) { if (!m.Read()) continue; text = (byte[])m.GetValue(0); hash = m.GetString(1); url = m.GetString(2); }
            // A material row that is present but over 15 MiB, with a mismatched hash or a
            // different source URL, aborts the whole run instead of being skipped.
            Need(text.Length <= 15 * 1048576 && Hash(text) == hash && S(source, "text_utf8_sha256") == hash && S(source, "url") == url, "endpoint_material_hash");
            var transport = Transport(source, text, endpoint, out var selector);
            targets.Add(new(S(body, "service_id")!, S(profile, "profile_id")!, endpoint, transport, S(body["programmatic"], "strong_identity_key")!, S(body["programmatic"], "owner_evidence_ref")!, row.Source, row.Version, row.Key, row.Material, hash, url, selector, JsonHash(source)));
        }
        return targets.ToArray();
    }

    /// <summary>
    /// Produces a grouped, read-only endpoint export from the snapshot, the legacy baseline map and
    /// the old batch policy. Nothing is approved or requested.
    /// </summary>
    public static ProgrammaticEndpointExport Export(string database, string baselineMap, string oldPolicy)
    {
        // Both input files must be non-empty and at most 16 MiB and 1 MiB; FileInfo.Length throws
        // if a file is absent.
        Need(new FileInfo(baselineMap).Length is > 0 and <= 16777216 && new FileInfo(oldPolicy).Length is > 0 and <= 1048576, "endpoint_input_size");
        var baseline = JsonSerializer.Deserialize<ProgrammaticLegacyMap>(File.ReadAllText(baselineMap), Json.Options)!;
        Need(baseline.SchemaVersion == "pelnoro.programmatic-legacy-baseline.v1" && baseline.Identities.Length <= 100000, "endpoint_baseline_map");
        var baseIds = baseline.Identities.Select(i => i.ResourceId).ToHashSet(StringComparer.Ordinal);
        var policy = JsonSerializer.Deserialize<ProgrammaticBatchPolicy>(File.ReadAllText(oldPolicy), Json.Options)!;
        Need(policy.SchemaVersion == "pelnoro.programmatic-batch-policy.v1", "endpoint_old_policy_schema");
        // Old-policy endpoints are compared as exact strings, with no canonicalization.
        var oldEndpoints = policy.Services.SelectMany(s => s.MetadataEndpoints).ToHashSet(StringComparer.Ordinal);
        using var db = ReadSnapshot(database); var snapshot = FileHash(database);
        // A deferred transaction keeps the identity, alias and capability reads consistent with
        // one another.
        using var tx = db.BeginTransaction(true);
        var keys = new Dictionary<string, (string Resource, string Evidence)>(StringComparer.Ordinal);
        // Dictionary.Add throws on a repeated identity_key, so a duplicate key fails the export.
        using (var cmd = Store.Cmd(db, "SELECT identity_key,resource_id,evidence_ref FROM programmatic_identity_keys")) { cmd.Transaction = tx; using var r = cmd.ExecuteReader(); while (r.Read()) keys.Add(r.GetString(0), (r.GetString(1), r.GetString(2))); }
        var aliased = new HashSet<string>(StringComparer.Ordinal);
        // Both the alias and its target are excluded, so neither side of an unrevoked alias
        // qualifies.
        using (var cmd = Store.Cmd(db, "SELECT alias_id,target_id FROM programmatic_identity_aliases WHERE revoked=0")) { cmd.Transaction = tx; using var r = cmd.ExecuteReader(); while (r.Read()) { aliased.Add(r.GetString(0)); aliased.Add(r.GetString(1)); } }
        var qualified = new List<JsonObject>();
        // Withdrawn services are left out; ordering by service_id keeps the qualified list and the
        // deferred list repeatable.
        using (var cmd = Store.Cmd(db, "SELECT p.body_json FROM public_capabilities p JOIN services s ON s.id=p.service_id WHERE s.withdrawn=0 ORDER BY p.service_id")) { cmd.Transaction = tx; using var r = cmd.ExecuteReader(); while (r.Read()) if (JsonNode.Parse(r.GetString(0))!.AsObject() is var obj && Qualified(obj, baseIds, keys, aliased)) qualified.Add(obj); }
        var candidates = new List<ProgrammaticEndpointCandidate>(); var deferred = new List<string>();
        foreach (var body in qualified)
        {
            bool mapped = false;
            foreach (var profile in ((body["programmatic"]?["profiles"] as JsonArray) ?? new JsonArray()).OfType<JsonObject>())
            {
                // Profiles without an endpoint or profile_id, with a non-canonical URL or with a
                // non-HTTPS scheme are ignored.
                if (S(profile, "endpoint") is not { } raw || S(profile, "profile_id") is null) continue;
                string endpoint; try { endpoint = Canonical(raw); } catch (ProgrammaticPolicyException) { continue; }
                if (new Uri(endpoint).Scheme != Uri.UriSchemeHttps) continue;
                var bindings = Bindings(db, tx, body, profile, endpoint);
                // A profile without verified bindings does not count toward mapping its service.
                if (bindings.Length == 0) continue;
                mapped = true;
                var transports = bindings.Select(b => b.Transport).Distinct(StringComparer.Ordinal).ToArray();
                var transport = transports.Length == 1 ? transports[0] : "conflict";
                string disposition = Template(endpoint) ? "template_deferred" : transport == "streamable_http" ? "candidate_requires_batch_approval" : transport == "unknown" ? "transport_unknown_deferred" : "transport_unsupported_deferred";
                // Lists old-policy endpoints on the same host, each labeled as a differing exact
                // URL. With no such host, the list is the single "endpoint_absent_from_old_policy"
                // entry. Old entries that do not parse as absolute URIs are skipped.
                var matching = policy.Services.SelectMany(s => s.MetadataEndpoints).Where(p => Uri.TryCreate(p, UriKind.Absolute, out var u) && u.Host == new Uri(endpoint).Host).Select(p => "exact_URL_differs_from_old_policy:" + p).DefaultIfEmpty("endpoint_absent_from_old_policy").ToArray();
                // An exact match with the old policy clears the note list.
                if (oldEndpoints.Contains(endpoint)) matching = [];
                candidates.Add(new(endpoint, transport, disposition, oldEndpoints.Contains(endpoint), matching, bindings));
            }
            // A qualified service with no profile that produced bindings is reported as deferred
            // by its id.
            if (!mapped) deferred.Add(S(body, "service_id")!);
        }
        // The same endpoint reached from several services or profiles collapses into one entry in
        // ordinal order. It keeps the first candidate's fields but takes the union of the
        // bindings.
        var grouped = candidates.GroupBy(c => c.Endpoint, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal).Select(g =>
        {
            var c = g.First(); var bindings = g.SelectMany(x => x.Bindings).Distinct().ToArray();
            var transports = bindings.Select(b => b.Transport).Distinct(StringComparer.Ordinal).ToArray();
            // Transport is recomputed over the merged bindings. Disagreement yields "conflict" and
            // transport_conflict_deferred even if each original candidate was consistent.
            return c with { Transport = transports.Length == 1 ? transports[0] : "conflict", Disposition = transports.Length > 1 ? "transport_conflict_deferred" : c.Disposition, Bindings = bindings };
        }).ToArray();
        // Fails if the database file changed while the export was being read.
        Need(FileHash(database) == snapshot, "endpoint_source_changed_during_export");
        return new("pelnoro.programmatic-endpoint-export.v1", snapshot, FileHash(baselineMap), FileHash(oldPolicy), qualified.Count, grouped.Length, deferred.ToArray(), grouped,
            ["Read-only cached evidence; no request made and no endpoint approved.", "Complete normalized HTTPS URLs retain path/query scope; template and unsupported transports stay deferred.", "E1/identity qualification is separate from protocol accessibility, authentication and business execution."]);
    }

    /// <summary>
    /// Wraps a single optional endpoint into the selection form; null means the first eligible
    /// endpoint by default.
    /// </summary>
    public static ProgrammaticEndpointProposal Propose(ProgrammaticEndpointExport export, ProgrammaticRunConfig config, ProgrammaticProtocolStep[] minimumPlan, string? endpoint = null) => ProposeSelected(export, config, minimumPlan, endpoint is null ? [] : [endpoint]);

    /// <summary>Creates a bounded batch for explicitly selected endpoints; an empty selection is the transparent first-endpoint default.</summary>
    public static ProgrammaticEndpointProposal ProposeSelected(ProgrammaticEndpointExport export, ProgrammaticRunConfig config, ProgrammaticProtocolStep[] minimumPlan, string[] endpoints)
    {
        // Caps the run config before any selection, so no proposal can exceed these fixed totals.
        Need(config.MaxRequests <= 120 && config.MaxResponseBytes <= 41943040 && config.MaxWallSeconds <= ProgrammaticBatchContract.WorkerSeconds && config.MaxE2Requests <= 20 && config.MaxE2Bytes <= 4194304 && config.MaxE2Profiles <= 3, "endpoint_proposal_total_limits");
        // At most three endpoints are allowed. Duplicates are detected after canonicalization, and
        // an invalid URL throws here.
        Need(endpoints.Length <= 3 && endpoints.Select(Canonical).Distinct(StringComparer.Ordinal).Count() == endpoints.Length, "endpoint_selection_size_or_duplicate");
        // The supplied plan must equal the plan ProgrammaticProtocol derives from this config,
        // step for step.
        Need(minimumPlan.SequenceEqual(ProgrammaticProtocol.MinimumPlan(config, null, true)), "endpoint_minimum_plan_binding");
        // Only single-transport streamable_http candidates awaiting batch approval are selectable,
        // sorted ordinally so the default is repeatable.
        var eligible = export.Endpoints.Where(e => e.Transport == "streamable_http" && e.Disposition == "candidate_requires_batch_approval").OrderBy(e => e.Endpoint, StringComparer.Ordinal).ToArray();
        List<ProgrammaticEndpointCandidate> selected = [];
        if (endpoints.Length == 0) { Need(eligible.Length > 0, "endpoint_selected_evidence_unavailable"); selected.Add(eligible[0]); }
        else foreach (var endpoint in endpoints) { var item = eligible.SingleOrDefault(e => e.Endpoint == Canonical(endpoint)); Need(item is not null, "endpoint_selected_evidence_unavailable"); selected.Add(item!); }
        // Each endpoint contributes one target: its first streamable_http binding ordered by
        // resource id, then source id.
        var selectedTargets = selected.Select(c => c.Bindings.OrderBy(t => t.ResourceId, StringComparer.Ordinal).ThenBy(t => t.SourceId, StringComparer.Ordinal).First(t => t.Transport == "streamable_http")).ToArray();
        int totalReserved = minimumPlan.Length * selectedTargets.Length;
        long totalBytes = minimumPlan.Sum(p => p.ResponseAllowance) * selectedTargets.Length;
        int endpointCount = selectedTargets.Length;
        // Whole seconds per plan times endpoints, plus one second per endpoint. For example, four
        // 5000 ms steps and two endpoints give ceil(20000/1000)=20, times 2 is 40, plus 2 is 42
        // seconds; requests reserved are 4×2=8.
        int maximumWindowSeconds = (int)Math.Ceiling(minimumPlan.Sum(p => p.TimeBudgetMilliseconds) / 1000d) * selectedTargets.Length + endpointCount;
        // The reserved protocol cost must fit inside the E2 limits and the profile count.
        Need(totalReserved <= config.MaxE2Requests && totalBytes <= config.MaxE2Bytes && maximumWindowSeconds <= config.MaxWallSeconds && selectedTargets.Length <= config.MaxE2Profiles, "endpoint_minimum_plan_exceeds_budget");
        // The first partition gets what remains of the overall request, byte and time totals after
        // the reservation; the second holds exactly the reserved amounts.
        var partitions = new ProgrammaticStaticPartitions(new ProgrammaticPartitionLimit(config.MaxRequests - totalReserved, config.MaxResponseBytes - totalBytes, config.MaxWallSeconds - maximumWindowSeconds), new(totalReserved, totalBytes, maximumWindowSeconds));
        partitions.Validate(config);
        return new ProgrammaticEndpointProposal("pelnoro.programmatic-endpoint-proposal.v1", false, (endpoints.Length == 0 ? "Deterministically selected the first eligible complete URL in ordinal order." : "Selected the explicitly requested eligible endpoints.") + $" Minimum sequence cost is multiplied by {selectedTargets.Length}; local margin is one second per endpoint. Authentication, supported protocol version and availability remain untested; valid E2 samples may be zero. Extra lists/pages can consume remaining protocol quota after a first valid list; this is not a guarantee that every selected endpoint completes. Other endpoints stay unapproved.", "2025-06-18", selectedTargets, minimumPlan, endpointCount, partitions, config.MaxRequests, config.MaxResponseBytes, config.MaxWallSeconds, 20, ["No online execution without a new protected batch approval including all exact selected endpoints and config digest.", "Static document/protocol limits never borrow; unused protocol quota may remain idle.", "Stop new requests at total or partition request/byte/time limits; unknown requests keep their full reservation.", "Metadata only: initialize, initialized notification, supported list, conditional session DELETE; no tools/call, credentials or E3.", "New unapproved endpoints remain local scope blocks for a later batch; no per-card approval pause."]);
    }

    /// <summary>
    /// Inserts pending e2 jobs for approved targets and returns how many rows were actually added.
    /// </summary>
    public static int Enqueue(ProgrammaticCatalog catalog, ProgrammaticRunConfig config, ProgrammaticEndpointTarget[] targets)
    {
        // The catalog must be the catalog.sqlite file directly under the config's storage root.
        config.Validate(); Need(Path.GetFullPath(catalog.Database) == Path.Combine(Path.GetFullPath(config.StorageRoot), "catalog.sqlite"), "endpoint_catalog_binding");
        // Targets must equal the config's metadata plan exactly and in order; a null plan counts
        // as empty.
        Need(targets.SequenceEqual(config.MetadataPlan ?? []), "endpoint_config_plan_binding");
        Need(targets.Length <= config.MaxE2Profiles && targets.Length <= 3 && targets.Select(t => t.Endpoint).Distinct(StringComparer.Ordinal).Count() == targets.Length, "endpoint_plan_size_or_duplicate");
        // An empty plan returns 0 before ObserveMetadata is checked.
        if (targets.Length == 0) return 0; Need(config.ObserveMetadata, "endpoint_observation_disabled");
        // Each target must be canonical, non-template, HTTPS and streamable_http. When a batch
        // lease is present, it must also allow a POST initialize to that exact endpoint.
        foreach (var target in targets) { Need(target.Transport == "streamable_http" && !Template(target.Endpoint) && Canonical(target.Endpoint) == target.Endpoint && new Uri(target.Endpoint).Scheme == Uri.UriSchemeHttps, "endpoint_executable_transport"); config.BatchLease?.RequireRequest(new("POST", target.Endpoint, "{\"jsonrpc\":\"2.0\",\"method\":\"initialize\"}"u8.ToArray(), null, "protocol")); }
        // The writer lease and a single transaction cover both the rechecks and the inserts.
        using var lease = catalog.Writer.Enter(); using var db = catalog.Store.Open(); using var tx = db.BeginTransaction();
        var authority = new List<(ProgrammaticEndpointTarget Target, JsonObject Body, string Artifact)>();
        // Every target is rechecked against current rows before anything is inserted, so any drift
        // throws and no job is committed.
        foreach (var target in targets)
        {
            using var resource = Store.Cmd(db, "SELECT p.body_json FROM public_capabilities p JOIN services s ON s.id=p.service_id WHERE p.service_id=$id AND s.withdrawn=0", ("$id", target.ResourceId)); resource.Transaction = tx;
            string? raw = resource.ExecuteScalar() as string; Need(raw is not null, "endpoint_resource_missing");
            var body = JsonNode.Parse(raw)!.AsObject(); var p = body["programmatic"]!.AsObject();
            Need(S(p, "identity_status") == "confirmed" && S(p, "strong_identity_key") == target.StrongIdentityKey && S(p, "owner_evidence_ref") == target.OwnerEvidenceRef && p["alias_to"] is null && p["possible_same_as"] is JsonArray equal && equal.Count == 0 && S(p, "evidence_level") is "E1" or "E2", "endpoint_resource_binding_changed");
            string? evidence = CatalogStore.Scalar(db, tx, "SELECT evidence_ref FROM programmatic_identity_keys WHERE identity_key=$key AND resource_id=$id", ("$key", target.StrongIdentityKey), ("$id", target.ResourceId)) as string;
            Need(RetainsOwnerEvidence(target.OwnerEvidenceRef, evidence) && Convert.ToInt64(CatalogStore.Scalar(db, tx, "SELECT count(*) FROM programmatic_identity_aliases WHERE revoked=0 AND (alias_id=$id OR target_id=$id)", ("$id", target.ResourceId))) == 0, "endpoint_identity_binding_changed");
            var profile = (p["profiles"] as JsonArray)?.OfType<JsonObject>().SingleOrDefault(x => S(x, "profile_id") == target.ProfileId && S(x, "endpoint") == target.Endpoint); Need(profile is not null, "endpoint_profile_binding_changed");
            // Recomputes the bindings from live data; record equality means every field, including
            // material hash and source JSON hash, must still match.
            Need(Bindings(db, tx, body, profile!, target.Endpoint).Contains(target), "endpoint_source_binding_changed");
            using var source = Store.Cmd(db, "SELECT artifact_path FROM programmatic_sources WHERE source_id=$source AND source_version=$version AND record_key=$record AND resource_id=$resource AND latest=1", ("$source", target.SourceId), ("$version", target.SourceVersion), ("$record", target.RecordKey), ("$resource", target.ResourceId)); source.Transaction = tx;
            string? artifact = source.ExecuteScalar() as string; Need(artifact is not null, "endpoint_source_not_latest");
            authority.Add((target, p, artifact!));
        }
        int inserted = 0; foreach (var item in authority)
        {
            // The job id depends only on run id and the target's resource, endpoint, source and
            // version. Together with INSERT OR IGNORE, this makes a repeat enqueue in the same run
            // add nothing.
            var target = item.Target; var job = "e2-" + config.RunId + "-" + Hash(Encoding.UTF8.GetBytes(target.ResourceId + target.Endpoint + target.SourceId + target.SourceVersion));
            var data = new ProgrammaticParsedData { ResourceType = "remote_mcp", Endpoint = target.Endpoint, EvidenceLevel = S(item.Body, "evidence_level")!, AccessStatus = S(item.Body, "access_status") ?? "unknown" };
            CatalogStore.Run(db, tx, "INSERT OR IGNORE INTO programmatic_jobs(job_id,kind,state,run_id,source_id,source_version,record_key,resource_id,artifact_path,body_json) VALUES($id,'e2','pending',$run,$source,$version,$record,$resource,$artifact,$body)", ("$id", job), ("$run", config.RunId), ("$source", target.SourceId), ("$version", target.SourceVersion), ("$record", target.RecordKey), ("$resource", target.ResourceId), ("$artifact", item.Artifact), ("$body", Json.String(new { target.Endpoint, data })));
            // changes() reports 1 for a new row and 0 for an ignored duplicate.
            inserted += Convert.ToInt32(CatalogStore.Scalar(db, tx, "SELECT changes()"));
        }
        tx.Commit(); return inserted;
    }
}
