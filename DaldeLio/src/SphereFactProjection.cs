/*
 * Serves read-only navigation over published public capability identities as JSON: region totals,
 * per-region block summaries, paged node and search listings, and a single-identity locate. Read
 * checks the query string against a per-kind whitelist and dispatches to a view. Each view except
 * Locate runs inside Query, which runs the enabled check and then hands index entries, a
 * connection and a transaction to a lambda. Entries are confirmed against the database in chunks
 * by Registered and Registrations, which also derive the flags tallied by Counts. Paged views bind
 * cursors to a snapshot hash of a stored revision and the view scope. Node objects come from Node
 * or UnknownNode, and FinishNode adds live facts and enforces the per-node byte budget, while
 * Bound enforces the whole-response budget.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DaldeLio;

/// <summary>
/// Thick-shell semantic projection over already-published complete public facts. It preserves the
/// existing directory payload and only supplies geometry; it is not a semantic embedding.
/// </summary>
public sealed partial class SphereFactProjection
{
    /// <summary>
    /// Per-identity flags from Registrations. Depth is set when the body's deep_card is a JSON
    /// object. Demo is set when data_origin is synthetic_fixture or operator_test. Native can only
    /// be true on the SQL fallback path, when no public_capabilities row joined.
    /// </summary>
    private sealed record Registration(bool Depth, bool Demo, bool Native);

    /// <summary>
    /// Mutable tallies, one per scope (total, region or page). View derives the complements by
    /// subtraction, so they are never stored. For example, Total 10 and Depth 3 give
    /// without_depth_document 7.
    /// </summary>
    private sealed class Counts
    {
        internal int Total;
        internal int Depth;
        internal int Native;
        internal int Demo;

        internal void Add(Registration registration)
        {
            Total++;
            if (registration.Depth) Depth++;
            if (registration.Native) Native++;
            if (registration.Demo) Demo++;
        }

        internal JsonObject View() => new()
        {
            ["published_identities"] = Total,
            ["registered_depth_documents"] = Depth,
            ["without_depth_document"] = Total - Depth,
            ["native_compatibility"] = Native,
            ["demo_identities"] = Demo,
            ["not_flagged_demo_identities"] = Total - Demo,
            ["qualified_real_deep_cards"] = null,
            ["scope"] = "current_public_identities_not_profiles; depth_presence_not_validation_or_execution"
        };
    }

    private readonly Store _store;
    private readonly string _origin;
    private readonly bool _readEnabled;

    /// <summary>
    /// Snapshot hashes with its own literal of the same text, so changing this constant alone
    /// leaves snapshot hashes unchanged.
    /// </summary>
    public const string Version = "sphere-published-facts-v1";
    /// <summary>
    /// Page size for Nodes, while SearchLimit is the page size for Search. MaximumBytes caps a
    /// whole response in Bound and in Page's trimming loop. MaximumNodeBytes caps one item in
    /// FinishNode.
    /// </summary>
    public const int NodeLimit = 48;
    public const int SearchLimit = 24;
    public const int MaximumBytes = 262_144;
    public const int MaximumNodeBytes = 16_384;

    public SphereFactProjection(Store store, string origin, bool readEnabled)
    {
        _store = store;
        _origin = origin;
        _readEnabled = readEnabled;
    }

    /// <summary>
    /// Kind selects the allowed query keys, and an unknown kind is a 404 before any parameter is
    /// looked at. The id is used only by blocks, nodes and locate; regions and search ignore it.
    /// </summary>
    public JsonObject Read(string kind, string id, HttpRequest request, string? previewLabel = null)
    {
        var allowed = kind switch
        {
            "regions" or "blocks" => new[] { "facts" },
            "nodes" => new[] { "facts", "after", "block", "snapshot" },
            "search" => new[] { "facts", "q", "after", "snapshot" },
            "locate" => new[] { "facts", "card_version", "profile_id" },
            _ => throw new ApiFault(404, "not_found", "没有此读取范围。")
        };
        // A key outside the whitelist, any key given more than once, or facts not exactly "1"
        // gives 400. For example, ?facts=1&facts=1 fails because facts has two values.
        if (request.Query.Any(p => !allowed.Contains(p.Key, StringComparer.Ordinal) || p.Value.Count != 1) ||
            request.Query["facts"] != "1")
        {
            throw new ApiFault(400, "invalid_sphere_query", "查询参数未知、重复或facts不为1。");
        }

        // Returns the first value, or null when the key is absent, so optional cursors and filters
        // arrive as null.
        static string? raw(HttpRequest request, string key) => request.Query[key].FirstOrDefault();
        int? version = null;
        if (request.Query.ContainsKey("card_version"))
        {
            // NumberStyles.None rejects signs and whitespace, so "+3" and " 3" fail, and
            // out-of-range numbers fail TryParse. Zero is then rejected by the <= 0 test. Only
            // locate allows card_version, so in practice this runs for locate alone.
            if (!int.TryParse(raw(request, "card_version"), NumberStyles.None,
                CultureInfo.InvariantCulture, out var value) || value <= 0)
            {
                throw new ApiFault(400, "invalid_version", "固定版本必须为正整数。");
            }
            version = value;
        }

        // Locate is the fallback arm because the first switch already threw for unknown kinds. The
        // q value uses ToString rather than raw, so an absent q reaches Search as an empty string
        // rather than null.
        return kind switch
        {
            "regions" => Regions(previewLabel),
            "blocks" => Blocks(id),
            "nodes" => Nodes(id, raw(request, "after"), raw(request, "block"), raw(request, "snapshot")),
            "search" => Search(request.Query["q"].ToString(), raw(request, "after"), raw(request, "snapshot")),
            _ => Locate(id, version, raw(request, "profile_id"))
        };
    }

    /// <summary>
    /// Guard run first by Query and by Locate, so every view refuses with 404 when reads are off or
    /// the store has no catalog.
    /// </summary>
    private void Enabled()
    {
        if (!_readEnabled || _store.Catalog is null)
        {
            throw new ApiFault(404, "public_records_unavailable",
                "此实例未启用固定公共事实读取；不回退到最新来源页。");
        }
    }

    private static readonly string[] Categories =
        ["images", "development", "games", "physical", "unknown"];

    /// <summary>
    /// Accepts only "region-" followed by one of Categories, compared ordinally, and returns the
    /// suffix. For example, "region-games" gives "games", while "region-Games" is a 404.
    /// </summary>
    private static string Category(string id)
    {
        if (!id.StartsWith("region-", StringComparison.Ordinal) || !Categories.Contains(id[7..]))
            throw new ApiFault(404, "sphere_region_not_found", "没有这个公开区域。");
        return id[7..];
    }

    private static string Region(SpatialReadIndex.Entry entry) =>
        SphereReadProjection.Region(entry);

    /// <summary>
    /// The cursor must match the public ID pattern, and the snapshot must be 64 hex characters, the
    /// length Hash produces. A cursor without a snapshot is rejected, but a snapshot without a
    /// cursor is allowed, which lets a first page be pinned too. Uppercase hex passes here and
    /// matches later, because Page compares snapshots case-insensitively.
    /// </summary>
    private static void Cursor(string? after, string? snapshot)
    {
        if (after is not null && !Rules.IdRegex().IsMatch(after))
            throw new ApiFault(400, "invalid_cursor", "需要原公开ID游标。");
        if ((snapshot is not null && (snapshot.Length != 64 || !snapshot.All(Uri.IsHexDigit))) ||
            (after is not null && snapshot is null))
        {
            throw new ApiFault(400, "invalid_snapshot", "续页需要同一事实快照。");
        }
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text, always 64 characters.
    /// </summary>
    private static string Hash(string text) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// The revision is read inside the same transaction as the rows it describes, so hash and data
    /// come from one read. A missing meta row gives a null revision, which concatenates as empty
    /// text. The scope differs per view ("regions", "blocks|id", or Page's JSON), so one view's
    /// snapshot never validates another's.
    /// </summary>
    private string Snapshot(SqliteConnection db, SqliteTransaction tx, string scope)
    {
        using var cmd = Store.Cmd(db, "SELECT v FROM meta WHERE k='sphere_read_revision'");
        cmd.Transaction = tx;
        var revision = cmd.ExecuteScalar()?.ToString();
        return Hash("sphere-published-facts-v1|" + db.DataSource + "|" + _origin + "|" + revision + "|" + scope);
    }

    /// <summary>
    /// Every projection view except Locate funnels through here, so the enabled check runs before
    /// the index is touched. All SQL inside the lambdas uses the supplied transaction.
    /// </summary>
    private T Query<T>(Func<IEnumerable<SpatialReadIndex.Entry>, SqliteConnection, SqliteTransaction, T> f)
        where T : class
    {
        Enabled();
        // This intentionally shares the ordinary public spatial index/catalog objects.
        return _store.SpatialIndex.Query(f, true);
    }

    /// <summary>
    /// Builds one IN parameter per entry ($i0, $i1, ...), so the chunk size in Registered bounds
    /// the parameter count. Rows survive only when public, published, capability-type and not
    /// withdrawn, with no disabled publisher and no service or provider restriction. Entries the
    /// SQL filters out are absent from the result, and Registered then drops them.
    /// </summary>
    private static Dictionary<string, Registration> Registrations(
        SqliteConnection db, SqliteTransaction? tx, SpatialReadIndex.Entry[] entries)
    {
        using var reg = Store.Cmd(db,
            "SELECT s.id,json_type(p.body_json,'$.deep_card')='object'," +
            "json_extract(l.body_json,'$.data_origin'),p.service_id IS NULL " +
            "FROM services s LEFT JOIN public_capabilities p ON p.service_id=s.id " +
            "LEFT JOIN catalog_listings l ON l.service_id=s.id WHERE " +
            "s.visibility='public' AND s.status='published' AND s.card_type='capability' AND " +
            "s.withdrawn=0 AND NOT EXISTS(SELECT 1 FROM publishers b WHERE b.id=s.provider AND " +
            "b.enabled=0) AND NOT EXISTS(SELECT 1 FROM site_restrictions b WHERE " +
            "(b.scope='service' AND b.subject=s.id) OR " +
            $"(b.scope='provider' AND b.subject=s.provider)) AND s.id IN({string.Join(',', entries.Select((_, i) => "$i" + i))})");
        reg.Transaction = tx;
        for (var i = 0; i < entries.Length; i++) reg.Parameters.AddWithValue("$i" + i, entries[i].Id);
        using var r = reg.ExecuteReader();
        var rows = new Dictionary<string, Registration>(StringComparer.Ordinal);
        while (r.Read())
        {
            var id = r.GetString(0);
            // One fixed-version resolver for storage, body and eligibility.
            var fixedRevision = CatalogStore.ResolvePublicationRevision(db, tx, id);
            // A fixed revision that resolves but is ineligible removes the identity from every
            // count and page. A null revision falls through to the SQL columns.
            if (fixedRevision is not null && !fixedRevision.Eligible) continue;
            if (fixedRevision?.RawBody is { } raw)
            {
                // When a raw fixed body exists, its flags win over the joined columns, and Native
                // stays false.
                var body = JsonNode.Parse(raw);
                var origin = body?["data_origin"]?.GetValue<string>();
                rows.Add(id, new(body?["deep_card"] is JsonObject,
                    origin is "synthetic_fixture" or "operator_test",
                    false));
                continue;
            }
            // Bounded schema compatibility path for databases that predate a JSON registration.
            // Its complete publisher/listing joins are still in the SQL filter above.
            rows.Add(id, new(!r.IsDBNull(1) && r.GetBoolean(1),
                !r.IsDBNull(2) && r.GetString(2) is "synthetic_fixture" or "operator_test",
                r.GetBoolean(3)));
        }
        return rows;
    }

    // Keep registry lookups bounded without changing the public ordering.
    private static IEnumerable<(SpatialReadIndex.Entry Entry, Registration Registration)> Registered(
        IEnumerable<SpatialReadIndex.Entry> entries, SqliteConnection db, SqliteTransaction? tx)
    {
        // The index order is kept, because each chunk is walked in its original order and only the
        // lookup is batched. The method yields lazily, so queries run as the caller enumerates.
        // For example, 1200 entries give three queries of 512, 512 and 176.
        foreach (var chunk in entries.Chunk(512))
        {
            var current = Registrations(db, tx, chunk);
            foreach (var entry in chunk)
                if (current.TryGetValue(entry.Id, out var registration))
                    yield return (entry, registration);
        }
    }

    /// <summary>
    /// Shared header that Regions, Blocks and Page start from before adding their own fields.
    /// </summary>
    private static JsonObject Envelope(string snapshot) => new()
    {
        ["projection_version"] = Version,
        ["snapshot"] = snapshot,
        ["execution_supported"] = false,
        ["layout_basis"] = "category_tags_stable_id_not_semantic_embedding",
        ["geometry"] = "existing_hollow_thick_shell",
        ["snapshot_scope"] = "published_identity_body_profile_evidence_visibility; excludes_live_usage_and_status",
        ["maximum_response_bytes"] = MaximumBytes,
        ["coverage"] = "complete_public_scope",
        ["may_be_truncated"] = false
    };

    /// <summary>
    /// response_bytes is part of the serialized text, so writing it can change the length; for
    /// example 999 becoming 1000 adds a digit. Three passes let the value settle before the final
    /// check against MaximumBytes, and an oversized result gives 503.
    /// </summary>
    private static JsonObject Bound(JsonObject value)
    {
        // Bounded fixed point for response_bytes.
        for (var i = 0; i < 3; i++)
            value["response_bytes"] = Encoding.UTF8.GetByteCount(value.ToJsonString(Json.Options));
        if (Encoding.UTF8.GetByteCount(value.ToJsonString(Json.Options)) > MaximumBytes)
            throw new ApiFault(503, "sphere_response_budget", "事实导航超过响应字节预算。");
        return value;
    }

    /// <summary>Public regions over one complete point-in-time fact snapshot.</summary>
    public JsonObject Regions(string? previewLabel = null) => Query((entries, db, tx) =>
    {
        var total = new Counts();
        var regions = new SortedDictionary<string, Counts>(StringComparer.Ordinal);
        // Each confirmed identity counts once in the total and once in its region.
        foreach (var (entry, registration) in Registered(entries, db, tx))
        {
            total.Add(registration);
            var region = Region(entry);
            // An ordinal SortedDictionary gives a stable region order, and only regions with at
            // least one registered identity appear.
            if (!regions.TryGetValue(region, out var counts)) regions[region] = counts = new();
            counts.Add(registration);
        }

        var value = Envelope(Snapshot(db, tx, "regions"));
        value["total"] = total.Total;
        value["counts"] = total.View();
        value["preview_label"] = previewLabel;
        value["regions"] = new JsonArray([.. regions.Select(r => (JsonNode)new JsonObject
        {
            ["region_id"] = "region-" + r.Key,
            ["category"] = r.Key,
            ["count"] = r.Value.Total,
            ["counts"] = r.Value.View(),
            ["kind"] = "navigation_region",
            ["callable"] = false
        })]);
        return Bound(value);
    });

    /// <summary>Bounded aggregate block summary inside one region's existing shell.</summary>
    public JsonObject Blocks(string regionId)
    {
        // The region is validated before Query, so a malformed region id gets a 404 even on an
        // instance where reads are disabled.
        var category = Category(regionId);
        return Query((entries, db, tx) =>
        {
            var total = new Counts();
            var blocks = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var (entry, registration) in Registered(
                entries.Where(e => Region(e) == category), db, tx))
            {
                total.Add(registration);
                var block = entry.Spatial.BlockId;
                // GetValueOrDefault yields 0 for a block's first identity, so each entry adds one.
                blocks[block] = blocks.GetValueOrDefault(block) + 1;
            }

            var value = Envelope(Snapshot(db, tx, "blocks|" + regionId));
            value["region_id"] = regionId;
            value["total"] = total.Total;
            value["counts"] = total.View();
            // Block geometry is derived from the region id and the per-block identity counts
            // collected above.
            var geometry = JsonSerializer.SerializeToNode(SphereReadProjection.BlockGeometry(regionId, blocks), Json.Options)!.AsArray();
            value["blocks"] = geometry;
            return Bound(value);
        });
    }

    /// <summary>Published identities of one region/block over an exact fact snapshot.</summary>
    public JsonObject Nodes(string regionId, string? after = null, string? block = null,
        string? snapshot = null)
    {
        var category = Category(regionId);
        // A block must be exactly "cell-r-c" with r and c from 0 to 3, for example "cell-2-3",
        // which allows 16 ids. Anything else is a 404.
        if (block is not null && (block.Length != 8 || !block.StartsWith("cell-", StringComparison.Ordinal) ||
            block[5] is < '0' or > '3' || block[6] != '-' || block[7] is < '0' or > '3'))
        {
            throw new ApiFault(404, "sphere_block_not_found", "没有这个公开分块。");
        }
        return Page(e => Region(e) == category && (block is null || e.Spatial.BlockId == block),
            after, snapshot, NodeLimit, regionId, block, null);
    }

    public JsonObject Search(string query, string? after = null, string? snapshot = null)
    {
        Rules.Text(query, 1, 200, "关键词");
        // Splits only on spaces and drops empty pieces, so "a  b" gives two terms. Between 1 and
        // 12 terms are accepted.
        var terms = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (terms.Length > 12 || terms.Length == 0)
            throw new ApiFault(400, "invalid_query", "请输入有效关键词。");
        return Page(e => e.Matches(terms), after, snapshot, SearchLimit, null, null, query);
    }

    /// <summary>
    /// The filter selects the entries for the view, and limit, regionId, block and query shape the
    /// snapshot scope and the envelope. Only the cursor ids are read in full, and the other matches
    /// are only counted.
    /// </summary>
    private JsonObject Page(Func<SpatialReadIndex.Entry, bool> filter, string? after,
        string? expected, int limit, string? regionId, string? block, string? query)
    {
        Cursor(after, expected);
        return Query((entries, db, tx) =>
        {
            // The scope holds the region, block and query, so a cursor taken under one filter
            // cannot continue a different one.
            var snapshot = Snapshot(db, tx, Json.String(new { regionId, block, query }));
            if (expected is not null && !string.Equals(expected, snapshot, StringComparison.OrdinalIgnoreCase))
                throw new ApiFault(409, "sphere_snapshot_changed", "公开版本、证据或可见范围已变化，请重新读取第一页。");
            var matched = new Counts();
            var ordinal = 0;
            var ids = new List<string>(limit + 1);
            foreach (var (entry, registration) in Registered(entries.Where(filter), db, tx))
            {
                // Every match counts toward total and counts, including those before the cursor.
                matched.Add(registration);
                // Matches whose id sorts ordinally at or before the cursor are skipped and counted
                // into offset, so the next page begins after the last id returned.
                if (after is not null && string.CompareOrdinal(entry.Id, after) <= 0)
                {
                    ordinal++;
                    continue;
                }
                // Up to limit + 1 ids are kept, and the extra one only signals another page. For
                // example, with limit 24 and 30 matches after the cursor, 25 ids are kept, 24 are
                // read and more is true.
                if (ids.Count <= limit) ids.Add(entry.Id);
            }
            var page = _store.ReadPublicSelected(db, tx, [.. ids.Take(limit)]);
            var items = new JsonArray([.. page.Select(r => PageNode(db, tx, r))]);
            var value = Envelope(snapshot);
            value["region_id"] = regionId;
            value["block_id"] = block;
            value["query"] = query;
            value["total"] = matched.Total;
            value["offset"] = ordinal;
            value["limit"] = limit;
            value["items"] = items;
            value["counts"] = matched.View();
            var more = ids.Count > items.Count;
            // next_after is set from the last remaining item, then items are removed from the end
            // until the response is under MaximumBytes - 128. Each removal sets more, so dropped
            // items are reached through the cursor. With no items the loop never runs and
            // next_after is not written.
            while (items.Count > 0)
            {
                value["next_after"] = more ? items[^1]!["card"]!["service_id"]!.GetValue<string>() : null;
                // The cursor itself has a bounded length, but preserve a final global cap guard.
                if (Encoding.UTF8.GetByteCount(value.ToJsonString(Json.Options)) < MaximumBytes - 128)
                    break;
                items.RemoveAt(items.Count - 1);
                more = true;
            }
            // The page had records, but not even one fit the response budget.
            if (page.Count > 0 && items.Count == 0)
                throw new ApiFault(503, "sphere_response_budget", "单个事实节点超过响应预算。");
            value["returned"] = items.Count;
            value["node_budget"] = MaximumNodeBytes;
            return Bound(value);
        });
    }

    /// <summary>
    /// The version, and the profile when given, are carried identically in the read URL, the page
    /// URL and the MCP arguments. Only the profile is URL-escaped.
    /// </summary>
    private static JsonObject Reference(string id, int version, string? profile)
    {
        var suffix = "?version=" + version + (profile is null ? "" : "&profile_id=" + Uri.EscapeDataString(profile));
        var mcp = new JsonObject { ["service_id"] = id, ["card_version"] = version };
        if (profile is not null) mcp["profile_id"] = profile;
        return new()
        {
            ["card_id"] = id,
            ["card_version"] = version,
            ["profile_id"] = profile,
            ["read_url"] = "/api/v1/capabilities/" + id + suffix,
            ["page_url"] = "/capabilities/" + id + suffix,
            ["mcp_tool"] = "get_service",
            ["mcp_arguments"] = mcp
        };
    }

    /// <summary>
    /// Databases without the semantic schema, or with no capability-sphere-v1 row for the card, get
    /// the default layout.
    /// </summary>
    private static PublicLayout Layout(SqliteConnection db, SqliteTransaction? tx, Record current)
    {
        if (!Store.SemanticSchema(db, tx)) return Store.DefaultLayout(current);
        using var cmd = Store.Cmd(db,
            "SELECT region_id,spatial_json FROM public_sphere_layouts " +
            "WHERE card_id=$id AND layout_version=$v",
            ("$id", current.Card.ServiceId), ("$v", "capability-sphere-v1"));
        cmd.Transaction = tx;
        using var reader = cmd.ExecuteReader();
        return reader.Read()
            ? new PublicLayout(reader.GetString(0),
                JsonSerializer.Deserialize<SphereReadProjection.Spatial>(reader.GetString(1), Json.Options)!)
            : Store.DefaultLayout(current);
    }

    /// <summary>Bounded shortlist tile for one requested current version. Never hides failures.</summary>
    private JsonObject UnknownNode(SqliteConnection db, SqliteTransaction? tx, Record current,
        int version, JsonObject failure)
    {
        var id = current.Card.ServiceId;
        var title = current.Card.Title.Length <= 250 ? current.Card.Title :
            current.Card.Title[..250];
        var layout = Layout(db, tx, current);
        return new()
        {
            ["projection_version"] = Version,
            ["card"] = new JsonObject
            {
                ["service_id"] = id,
                ["title"] = title,
                ["title_truncated"] = current.Card.Title.Length > 250,
                ["category"] = current.Card.Category,
                ["tags"] = null,
                ["origin_kind"] = current.Card.OriginKind
            },
            ["version"] = version,
            ["current_version"] = current.Version,
            ["withdrawn"] = false,
            ["reference"] = null,
            ["depth_state"] = "unknown",
            ["review_state"] = null,
            ["profile_count"] = null,
            ["profiles"] = new JsonArray(),
            ["profiles_truncated"] = false,
            ["complete_read_url"] = null,
            ["evidence_scope"] = "unreadable_fixed_data_no_capability_conclusion",
            ["read_failure"] = failure.DeepClone(),
            ["region_id"] = layout.RegionId,
            ["block_id"] = layout.Spatial.BlockId,
            ["spatial"] = JsonSerializer.SerializeToNode(layout.Spatial, Json.Options),
            ["dynamic_facts_in_snapshot"] = false,
            ["effective_status"] = "unknown"
        };
    }

    private JsonObject PageNode(SqliteConnection db, SqliteTransaction? tx, Record current)
    {
        // Only the node-budget fault is caught; any other fault fails the whole page. The fallback
        // tile still passes through FinishNode and its budget check.
        try { return Node(db, tx, current, current.Version, null, listRead: true); }
        // A body over the node budget must not discard the whole page; it falls back to an
        // unknown node until a single-node read.
        catch (ApiFault f) when (f.Status == 503 && f.Code == "sphere_node_budget")
        {
            return FinishNode(db, tx, current, UnknownNode(db, tx, current, current.Version,
                CatalogStore.PublishedReadFailure(current.Card.ServiceId, current.Version,
                    f.Code, null)));
        }
    }

    /// <summary>
    /// The fixed card body read under the stable deep-read contract, narrowed to one profile when
    /// given. A list read keeps an unreadable body as its read_failure object instead of throwing;
    /// a referenced card that is no longer public resolves as unknown.
    /// </summary>
    private JsonObject Exact(SqliteConnection db, SqliteTransaction? tx, string id, int version, string? profile, bool listRead)
    {
        var catalog = _store.Catalog!;
        // List reads use the list variant, which can return a read_failure object; that object
        // goes back unchanged for Node to turn into an unknown tile.
        var body = listRead ? catalog.ReadCapabilityListVersion(db, tx!, id, _origin, version) : catalog.ReadCapabilityVersion(db, tx!, id, _origin, version);
        if (body["read_failure"] is JsonObject) return body;
        return CapabilityReadProjection.Apply(body, _origin, profile, reference =>
        {
            // A referenced card that gives 404 becomes null for Apply. Other faults propagate.
            try { return catalog.ReadCapabilityVersion(db, tx!, reference.CardId, _origin, reference.CardVersion); }
            catch (ApiFault fault) when (fault.Status == 404) { return null; }
        });
    }

    /// <summary>Uses the same whole-body fixed read as GET /capabilities/{id}.</summary>
    private JsonObject Node(SqliteConnection db, SqliteTransaction? tx, Record current,
        int version, string? profile, bool listRead = false)
    {
        var id = current.Card.ServiceId;
        var exact = Exact(db, tx, id, version, profile, listRead);
        // Only list reads turn a failure object into an unknown tile; a single-node read keeps the
        // fixed read's own behavior.
        if (listRead && exact["read_failure"] is JsonObject nodeFailure)
        {
            return FinishNode(db, tx, current, UnknownNode(db, tx, current, version, nodeFailure));
        }
        // Theoretical invariant breaks fail closed rather than reaching navigation.
        var read = JsonSerializer.Deserialize<CapabilityDepthRead>(exact["deep_read"]!, Json.Options)!;
        var reference = Reference(id, version, profile);
        // Digest of the whole fixed body read, including profile evidence.
        reference["binding_sha256"] = Hash(exact.ToJsonString(Json.Options));
        reference["binding_scope"] = "complete_fixed_capability_body_including_profile_evidence";
        // At most 4 profiles and 8 evidence refs per profile are listed. profile_count and
        // evidence_count keep the full lengths, and the truncation flags mark the cut.
        var profiles = read.Profiles.Take(4).Select(p => (JsonNode)new JsonObject
        {
            ["profile_id"] = p.ProfileId,
            ["component_version"] = p.ComponentVersion,
            ["reference"] = Reference(id, version, p.ProfileId),
            ["evidence_count"] = p.Evidence.Length,
            ["evidence_refs"] = new JsonArray([.. p.Evidence.Take(8).Select(e => (JsonNode)new JsonObject
            {
                ["evidence_id"] = e.EvidenceId,
                ["content_sha256"] = e.ContentSha256,
                ["source_version"] = e.SourceVersion,
                ["profile_id"] = p.ProfileId
            })]),
            ["evidence_refs_truncated"] = p.Evidence.Length > 8
        }).ToArray();

        // Read-only placement; a pre-migration catalog falls back to the default layout.
        PublicLayout layout = Layout(db, tx, current);
        var value = new JsonObject
        {
            ["projection_version"] = Version,
            ["card"] = new JsonObject
            {
                ["service_id"] = id,
                ["title"] = exact["title"]?.DeepClone(),
                ["category"] = exact["category"]?.DeepClone(),
                ["tags"] = exact["tags"]?.DeepClone(),
                ["origin_kind"] = exact["record_kind"]?.DeepClone()
            },
            ["version"] = version,
            ["current_version"] = current.Version,
            ["withdrawn"] = false,
            ["reference"] = reference,
            ["depth_state"] = read.State,
            ["review_state"] = read.ReviewState,
            ["profile_count"] = read.Profiles.Length,
            ["profiles"] = new JsonArray(profiles),
            ["profiles_truncated"] = read.Profiles.Length > 4,
            ["complete_read_url"] = reference["read_url"]?.DeepClone(),
            ["evidence_scope"] = "exact_card_version_and_each_profile; refs_not_excerpts; follow_fixed_read",
            ["region_id"] = layout.RegionId,
            ["block_id"] = layout.Spatial.BlockId,
            ["spatial"] = JsonSerializer.SerializeToNode(layout.Spatial, Json.Options),
            ["dynamic_facts_in_snapshot"] = false,
            ["usage_state"] = "not_loaded; directory_reads_clicks_and_refs_are_not_calls",
            ["effective_status"] = "unknown"
        };
        // Both this node and the unknown tile end in FinishNode, so both get the same live facts
        // and the same budget check.
        return FinishNode(db, tx, current, value);
    }

    private JsonObject FinishNode(SqliteConnection db, SqliteTransaction? tx, Record current,
        JsonObject result)
    {
        var id = current.Card.ServiceId;
        // These dynamic facts are deliberately outside the fact snapshot.
        using (var cmd = Store.Cmd(db,
            "SELECT json_extract(body_json,'$.data_origin'),ownership_state " +
            "FROM catalog_listings WHERE service_id=$id", ("$id", id)))
        {
            cmd.Transaction = tx;
            using var reader = cmd.ExecuteReader();
            if (reader.Read())
                result["assessment"] = new JsonObject
                {
                    ["catalog"] = new JsonObject
                    {
                        ["data_origin"] = reader.IsDBNull(0) ? null : reader.GetString(0),
                        ["ownership_state"] = reader.GetString(1)
                    }
                };
        }
        result["spatial_scope"] = "current_identity_navigation_not_historical_or_semantic_position";
        // The live fields written here overwrite any same-named fields already set on the node.
        result["call_observation"] = CallObservation(_store.Activity.Summary(id));
        result["usage_state"] = "live_reported_window_or_unknown; excluded_from_fact_snapshot";
        // The node budget covers the whole item object.
        if (Encoding.UTF8.GetByteCount(result.ToJsonString(Json.Options)) > MaximumNodeBytes - 64)
            throw new ApiFault(503, "sphere_node_budget", "单节点摘要超预算，请使用原固定读取接口。");
        return result;
    }

    /// <summary>Legacy provider grouping only: not success, not this exact version, not attested.</summary>
    public static JsonObject CallObservation(UsageSummary usage)
    {
        var scope = usage.Scope;
        // Never add paid_failed to the reported total.
        var eligible = scope?.Groups.Where(g => g.UsageSource is "independent_call" or "paid_reported")
            .ToArray() ?? [];
        long? reported = null;
        // A total is reported only for provider_reported_unverified status, with both window ends,
        // at least one eligible group and no negative counts. Otherwise succeeded stays null and
        // source is unknown.
        if (usage.ReportingStatus == "provider_reported_unverified" && scope?.OccurredFrom is not null &&
            scope.OccurredThrough is not null && eligible.Length > 0 &&
            eligible.All(g => g.Succeeded >= 0))
        {
            // checked makes an overflowing sum throw, and the catch turns that into an unknown
            // total rather than a wrapped value.
            try { reported = eligible.Aggregate(0L, (sum, g) => checked(sum + g.Succeeded)); }
            catch (OverflowException) { reported = null; }
        }
        return new()
        {
            ["succeeded"] = reported,
            ["source"] = reported is null ? "unknown" : "provider_reported_unverified",
            ["scope"] = "identity_reported_window_not_this_version_or_task_success",
            ["occurred_from"] = reported is null ? null : scope!.OccurredFrom.Value.ToString("O"),
            ["occurred_through"] = reported is null ? null : scope!.OccurredThrough.Value.ToString("O"),
            ["zero_means"] = "zero_in_explicit_reported_window_not_never_used"
        };
    }

    /// <summary>Fixed ID/version jump. Unknown is an explicit resolution state, not absence of depth.</summary>
    public JsonObject Locate(string id, int? version = default, string? profile = null)
    {
        // Locate opens its own connection and transaction instead of using Query, so it gets no
        // envelope or snapshot. The id and version are rechecked here for callers other than Read.
        Enabled();
        if (!Rules.IdRegex().IsMatch(id) || version is <= 0)
            throw new ApiFault(400, "invalid_reference", "固定ID或版本格式无效。");
        using var db = _store.Open();
        using var tx = db.BeginTransaction(true);
        var current = _store.ReadPublicSelected(db, tx, [id]).SingleOrDefault() ??
            throw new ApiFault(404, "not_found", "没有可公开访问的该ID。");
        // A missing version resolves to the current one. This is not a list read, so an unreadable
        // fixed body or a node over budget surfaces as a fault rather than as an unknown tile.
        return Bound(Node(db, tx, current, version ?? current.Version, profile));
    }
}
