/*
 * Groups public catalog search hits into paged navigation groups and records idempotent
 * ownership-claim requests. ScanPublicCatalogs reads every eligible card in one transaction, hands
 * each matching row to a visitor, and folds what it read into a SHA-256 snapshot digest. The group
 * and member reads each rescan and compare that digest with the one in a cursor or passed by the
 * caller, answering 409 when it differs. Group IDs are hashes, so any read can recompute a row's
 * group without stored state. Claim creation runs through Request, which replays the stored
 * response for a repeated actor, operation and key.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
namespace DaldeLio;

public sealed partial class CatalogStore
{
    /// <summary>
    /// Copies the hit's card, catalog, item, variant and offer keys and its versions into the
    /// reference shown as a group's example.
    /// </summary>
    private static LightweightCatalogGroupReference GroupReference(LightweightCatalogSearchHit hit) =>
        new(hit.CardId, hit.CatalogId, hit.SupplierRef, hit.Row.ItemId, hit.Row.VariantId,
            hit.Row.OfferId, hit.CatalogVersion, hit.SourceVersion);
    /// <summary>
    /// A row gets the folded identity only when it has a principal, an item, an offer and an
    /// absolute http or https source URL. Otherwise its "unfolded" hash includes CardId, so it can
    /// only share a group with a row of the same card and the same item, variant and offer. The
    /// bool says which identity was chosen.
    /// </summary>
    private static (string groupId, bool comparable) CatalogGroupIdentity(LightweightCatalogSearchHit hit,
        string? principal, LightweightCatalogItem? item, string[] coveredFields)
    {
        var row = hit.Row; Uri? uri;
        if (principal is null || item is null || row.OfferId is null || row.SourceUrl is null ||
            !Uri.TryCreate(row.SourceUrl, UriKind.Absolute, out uri) ||
            uri.Scheme is not ("http" or "https"))
            return ("cgroup-" + Hash(Encode(new
            {
                kind = "unfolded",
                hit.CardId,
                hit.CatalogId,
                row.ItemId,
                row.VariantId,
                row.OfferId
            })), false);
        // Single requires exactly one variant with this ID and throws InvalidOperationException
        // otherwise.
        var variant = row.VariantId is null ? null :
            item.Variants.Single(v => v.VariantId == row.VariantId);
        // CardId is left out here, so two cards with the same principal, the same normalized
        // source, the same item, variant and offer IDs and an equal declaration hash to one group.
        // Claims and covered fields are sorted ordinally so that input order cannot change the
        // hash.
        return ("cgroup-" + Hash(Encode(new
        {
            kind = "equivalent_source_declaration",
            principal,
            source = NormalizeCatalogSourceUrl(row.SourceUrl),
            row.ItemId,
            row.VariantId,
            row.OfferId,
            declaration = new
            {
                item.Name,
                item.Category,
                item.Description,
                selectedVariant = variant,
                siblingVariants = row.VariantId is null ? item.Variants : null,
                highlightClaims = item.HighlightFeatures.OrderBy(c => c.ClaimId, StringComparer.Ordinal).ToArray(),
                coverageState = hit.CoverageState,
                coveredFields = coveredFields.Order(StringComparer.Ordinal).ToArray()
            }
        })), true);
    }

    /// <summary>
    /// A cursor is base64 of UTF-8 JSON. A missing cursor yields null, meaning the first page. A
    /// malformed cursor gives 400. A well-formed cursor for other conditions or another group gives
    /// 409. The 1024-character cap is checked before any decoding.
    /// </summary>
    private static CatalogGroupCursor ReadCatalogGroupCursor(string? after, string kind,
        CatalogSearchConditions query, string? groupId = null)
    {
        if (after is null) return null!;
        if (after.Length > 1024) throw Fault("catalog_group_cursor_invalid",
            "Use the returned group continuation.", 400);
        CatalogGroupCursor? decoded;
        try { decoded = Decode<CatalogGroupCursor>(
            Encoding.UTF8.GetString(Convert.FromBase64String(after))); }
        catch (Exception error) when (error is FormatException or JsonException or InvalidOperationException)
        { throw Fault("catalog_group_cursor_invalid", "Use the returned group continuation.", 400); }
        // Kind stops a members cursor from being replayed on the groups read. A snapshot must be
        // 64 lowercase hex characters, which is the form ScanPublicCatalogs produces.
        if (decoded is null || decoded.Kind != kind || !CatalogGroupId(decoded.GroupId) ||
            decoded.Offset < 0 || decoded.Snapshot is not { Length: 64 } ||
            !decoded.Snapshot.All(char.IsAsciiHexDigitLower))
            throw Fault("catalog_group_cursor_invalid", "Use the returned group continuation.", 400);
        // The query hash comes from the normalized conditions, so changing a filter between pages
        // invalidates the cursor rather than mixing two result sets.
        if (decoded.Query != query.Hash ||
            (kind == "members" && decoded.GroupId != groupId))
            throw Fault("catalog_snapshot_changed", "The query or group changed. Restart this read.", 409);
        return decoded;
    }

    /// <summary>
    /// A null expectation means the caller did not pin a snapshot. Anything else must be
    /// well-formed and equal to the snapshot just computed.
    /// </summary>
    private static void CheckCatalogGroupSnapshot(string? expected, string actual)
    {
        if (expected is null) return;
        if (expected.Length != 64 || !expected.All(char.IsAsciiHexDigitLower))
            throw Fault("catalog_group_snapshot_invalid", "Use the returned snapshot hash.", 400);
        if (expected != actual)
            throw Fault("catalog_snapshot_changed",
                "Public membership, versions or effective state changed. Restart this read.", 409);
    }

    /// <summary>
    /// Rebuilds the filter part of a URL in a fixed order, skips absent conditions and escapes
    /// values. For example, color "dark red" and size "m" give "color=dark%20red&amp;size=m".
    /// </summary>
    private static string CatalogGroupQuery(CatalogSearchConditions query) =>
        string.Join('&', new[] {
            ("color", query.Color), ("size", query.Size), ("material", query.Material),
            ("date_from", query.DateFrom), ("date_to", query.DateTo)
        }.Where(p => p.Item2 is not null).Select(p =>
            p.Item1 + "=" + Uri.EscapeDataString(p.Item2!)));

    /// <summary>
    /// Only the smallest limit+1 group IDs after the cursor are kept. The extra entry exists only
    /// to show that another page follows. A rejected or evicted ID was at or above the largest kept
    /// ID, and that bound never rises, so no later hit can re-add it. Every kept group therefore
    /// has all of its hits counted.
    /// </summary>
    public LightweightCatalogGroupPage ReadPublicLightweightCatalogGroups(
        string? color = null, string? size = null, string? material = null,
        string? after = null, int limit = 25, string? dateFrom = null, string? dateTo = null)
    {
        if (limit is < 1 or > 100) throw Fault("catalog_query_invalid",
            "Use a page size of 1–100.", 400);
        var query = CatalogConditions(color, size, material, dateFrom, dateTo);
        var cursor = ReadCatalogGroupCursor(after, "groups", query);
        var candidates = new SortedDictionary<string, CatalogGroupCount>(StringComparer.Ordinal);
        var totals = ScanPublicCatalogs(query, true, (hit, principal, item, fields) =>
        {
            var (groupId, comparable) = CatalogGroupIdentity(hit, principal, item, fields);
            // Ordinal order of group IDs is the page order. IDs at or before the cursor's last
            // group were served on earlier pages.
            if (cursor is not null && StringComparer.Ordinal.Compare(groupId, cursor.GroupId) <= 0) return;
            if (!candidates.TryGetValue(groupId, out var group))
            {
                // With limit 2 the map is full at 3 IDs. A new ID below the largest evicts the
                // largest. A new ID at or above it is dropped.
                if (candidates.Count == limit + 1)
                {
                    var last = candidates.Last().Key;
                    if (StringComparer.Ordinal.Compare(groupId, last) >= 0) return;
                    candidates.Remove(last);
                }
                candidates.Add(groupId, group = new(hit, comparable));
            }
            group.Add(hit);
        });
        // The check comes after the full scan because the snapshot covers every card read, not
        // just the groups kept.
        CheckCatalogGroupSnapshot(cursor?.Snapshot, totals.Snapshot);
        var parameters = CatalogGroupQuery(query);
        var groups = candidates.Take(limit).Select(entry =>
        {
            var (aggregate, comparable) = (entry.Value, entry.Value.Comparable); var example = aggregate.Example;
            // The members URL carries this snapshot and the same conditions, so the member read
            // rejects a catalog state that has changed since this page.
            var membersUrl = "/api/v1/intent-catalogs/groups/" + entry.Key +
                "?snapshot=" + totals.Snapshot + (parameters.Length == 0 ? "" : "&" + parameters);
            // A folded group with more than one member is a duplicate, a folded group with exactly
            // one is single, and a non-comparable group is unfolded.
            return new LightweightCatalogGroup(entry.Key,
                comparable ? aggregate.Total > 1 ? "duplicate_source_declaration" :
                    "single_source_declaration" : "unfolded", example.Row.Name, aggregate.Total,
                aggregate.Declared, aggregate.Unknown, GroupReference(example), membersUrl,
                false, null);
        }).ToArray();
        // The continuation records the last returned group ID, not the extra candidate, so the
        // next page begins right after it. Offset stays 0 because it is unused for groups.
        string? next = candidates.Count > limit
            ? Convert.ToBase64String(Encoding.UTF8.GetBytes(Encode(new CatalogGroupCursor(
                "groups", query.Hash, totals.Snapshot, groups[^1].GroupId, 0))))
            : null;
        return new LightweightCatalogGroupPage("pelnoro.catalog.groups.v1", totals.Snapshot,
            totals.Total, totals.DeclaredMatches, totals.NeedsCheck, totals.PublicCatalogs,
            totals.UnindexedPublicCards, limit, next, groups);
    }

    /// <summary>
    /// The member read rescans everything and keeps only rows whose recomputed group ID matches.
    /// Totals cover the whole group, while hits hold one page starting at the cursor offset.
    /// </summary>
    public LightweightCatalogGroupMembersPage ReadPublicLightweightCatalogGroupMembers(
        string groupId, string? color = null, string? size = null, string? material = null,
        string? after = null, int limit = 25, string? dateFrom = null, string? dateTo = null,
        string? expectedSnapshot = null)
    {
        if (!CatalogGroupId(groupId) || limit is < 1 or > 100)
            throw Fault("catalog_group_query_invalid", "Use a returned group ID and page size1–100.", 400);
        var query = CatalogConditions(color, size, material, dateFrom, dateTo);
        var cursor = ReadCatalogGroupCursor(after, "members", query, groupId);
        var offset = cursor?.Offset ?? 0;
        long total = 0, declared = 0, unknown = 0; var hits = new List<LightweightCatalogSearchHit>(limit);
        var totals = ScanPublicCatalogs(query, true, (hit, principal, item, fields) =>
        {
            if (CatalogGroupIdentity(hit, principal, item, fields).groupId != groupId) return;
            // With offset 25 and limit 25, the members at indexes 25 to 49 are collected. Total
            // keeps counting past them to the group's full size.
            if (total >= offset && hits.Count < limit) hits.Add(hit);
            total++;
            // Any match state other than declared_match counts as unknown.
            if (hit.Row.MatchState == "declared_match") declared++;
            else unknown++;
        });
        // The caller's snapshot from the members URL and the cursor's snapshot are checked
        // separately, and either can be absent.
        CheckCatalogGroupSnapshot(expectedSnapshot, totals.Snapshot);
        CheckCatalogGroupSnapshot(cursor?.Snapshot, totals.Snapshot);
        // A group with no members under these conditions is reported as missing. An offset equal
        // to the total passes and returns an empty last page.
        if (total == 0) throw Fault("not_found", "This public navigation group is unavailable.", 404);
        if (offset > total) throw Fault("catalog_group_cursor_invalid",
            "Use the returned member continuation.", 400);
        // With total 60, offset 25 and 25 hits, the next cursor has offset 50. After that page, 50
        // + 10 = 60, so no continuation is issued.
        string? next = offset + hits.Count < total
            ? Convert.ToBase64String(Encoding.UTF8.GetBytes(Encode(new CatalogGroupCursor(
                "members", query.Hash, totals.Snapshot, groupId, offset + hits.Count)))) : null;
        return new("pelnoro.catalog.group-members.v1", groupId, totals.Snapshot, total,
            declared, unknown, limit, next, hits.ToArray());
    }

    /// <summary>
    /// A blank condition is no condition; others compare compatibility-folded and lower-cased, as
    /// the page query hash does.
    /// </summary>
    private static string? Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim().Normalize(System.Text.NormalizationForm.FormKC).ToLowerInvariant();

    /// <summary>
    /// The hash is taken after normalization, so " Red " and "red" give the same query hash and the
    /// same cursors. Dates must both be present or both absent, and from must not sort after to.
    /// </summary>
    private static CatalogSearchConditions CatalogConditions(string? color, string? size,
        string? material, string? dateFrom, string? dateTo)
    {
        color = Normalize(color); size = Normalize(size); material = Normalize(material);
        dateFrom = SourceDate(dateFrom, "date_from"); dateTo = SourceDate(dateTo, "date_to");
        CatalogSourceMappingContract.Check((dateFrom is null) == (dateTo is null) &&
            (dateFrom is null || string.CompareOrdinal(dateFrom, dateTo) <= 0),
            "date_from/date_to", "a complete date condition or both omitted");
        return new(color, size, material, dateFrom, dateTo,
            Hash(Encode(new[] { color, size, material, dateFrom, dateTo })));
    }

    /// <summary>
    /// Cards come back ordered by ID and each is appended to the digest in turn. Equal catalog
    /// state therefore gives an equal snapshot, and any change to eligibility, artifacts,
    /// principals or returned rows changes it.
    /// </summary>
    private CatalogSearchTotals ScanPublicCatalogs(CatalogSearchConditions conditions,
        bool grouping, Action<LightweightCatalogSearchHit, string?, LightweightCatalogItem?,
        string[]> visit)
    {
        using var db = store.Open(); using var tx = db.BeginTransaction(true);
        var now = DateTimeOffset.UtcNow;
        // Answers 503 before reading anything when the lightweight catalog tables are not ready.
        if (!LightweightCatalogReady(db, tx))
            throw Fault("catalog_reading_unavailable", "Public catalogs are not initialized on this instance.", 503);
        var cards = new List<(string ServiceId, bool HasArtifact, string? Principal)>();
        // Without the owners join every principal is null, so every row takes the unfolded
        // identity.
        bool joinOwners = grouping && IndependentTableExists(db, tx, "intent_card_owners");
        using (var cmd = Store.Cmd(db, "SELECT s.id,(l.public_document_json IS NOT NULL)," +
            (joinOwners ? "o.principal_id" : "NULL") + " FROM services s LEFT JOIN " +
            "intent_lightweight_catalogs l ON l.service_id=s.id " +
            (joinOwners ? "LEFT JOIN intent_card_owners o ON o.service_id=s.id " : "") +
            "WHERE s.visibility='public' AND s.status='published' AND s.card_type='capability' AND " +
            "s.withdrawn=0 AND NOT EXISTS(SELECT 1 FROM publishers b WHERE b.id=s.provider AND " +
            "b.enabled=0) AND NOT EXISTS(SELECT 1 FROM site_restrictions b WHERE (b.scope='service' " +
            "AND b.subject=s.id) OR (b.scope='provider' AND b.subject=s.provider)) AND " +
            Store.PublicationReadPredicate(db, tx) + " ORDER BY s.id"))
        { cmd.Transaction = tx; using var reader = cmd.ExecuteReader();
            while (reader.Read()) cards.Add((reader.GetString(0), reader.GetBoolean(1),
                reader.IsDBNull(2) ? null : reader.GetString(2))); }
        // Each value is serialized as JSON and ended with a newline, so adjacent values cannot run
        // together into an equal byte stream.
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        void Append(object value)
        {
            digest.AppendData(JsonSerializer.SerializeToUtf8Bytes(value, Json.Options));
            digest.AppendData("\n"u8);
        }
        // Grouping and plain search start from different kinds, so their snapshots never coincide
        // for the same conditions.
        Append(new { kind = grouping ? "pelnoro.catalog.groups.v1" :
            "pelnoro.catalog.search.v1", conditions.Hash });
        long total = 0, declared = 0, unknown = 0, available = 0, matching = 0, unindexed = 0;
        foreach (var card in cards)
        {
            Append(new { card.ServiceId, card.HasArtifact });
            // Only a hash of the principal enters the digest. A change of owner still changes the
            // snapshot.
            if (grouping) Append(new
            {
                principalDigest = card.Principal is null ? null : Hash(card.Principal)
            });
            // A card without a published artifact is counted as unindexed, but its entry stays in
            // the digest.
            if (!card.HasArtifact)
            {
                unindexed++;
                continue;
            }
            LightweightCatalogPage page;
            LightweightCatalogDocument source;
            try
            {
                // Every card is read against the same now captured above, so expiry is judged at a
                // single instant across the scan.
                page = ReadPublicLightweightCatalogAt(db, tx, card.ServiceId, conditions.Color,
                    conditions.Size, conditions.Material, null, 9000,
                    conditions.DateFrom, conditions.DateTo, now, out source);
            }
            catch (ApiFault fault) when (fault.Status == 404)
            {
                // A card that turns unavailable during the scan is marked in the digest and
                // skipped. It counts as neither available nor unindexed.
                Append(new { card.ServiceId, publicationState = "expired_during_read" });
                continue;
            }
            available++;
            Append(page);
            if (page.Items.Length > 0) matching++;
            // Item lookup is built only when grouping, because only the group identity needs the
            // full declaration.
            var itemsById = grouping
                ? source.Items.ToDictionary(i => i.ItemId, StringComparer.Ordinal)
                : null;
            foreach (var row in page.Items)
            {
                if (row.MatchState == "declared_match") declared++; else unknown++;
                visit(new(page.CardId, page.CatalogId, page.SupplierRef, page.CardRevision,
                    page.CatalogVersion, page.SourceVersion, page.CoverageState, row),
                    card.Principal, itemsById?[row.ItemId], source.CoveredFields);
                total++;
            }
        }
        // Lowercase hex of a SHA-256 hash is 64 characters, the form the cursor and snapshot
        // checks accept.
        return new(Convert.ToHexStringLower(digest.GetHashAndReset()), available,
            matching, unindexed, declared, unknown, total);
    }
    private static int ResourceClaimMarkerVersion(string marker)
    {
        // A valid marker has the form pelnoro-v2-<card version>-<48 hex>. The version has 1–10
        // digits with no leading zero. A 10-digit value above int range fails TryParse and falls
        // through to the 403.
        var exact = Regex.Match(marker, @"\Apelnoro-v2-([1-9][0-9]{0,9})-[a-f0-9]{48}\z",
            RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        if (exact.Success && int.TryParse(exact.Groups[1].Value, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var version)) return version;
        // A marker that has the random part but no version segment gets a 409 asking for a new
        // challenge. Any other form gets 403.
        if (Regex.IsMatch(marker, @"\Apelnoro-[a-f0-9]{48}\z",
            RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)))
            throw Fault("catalog_claim_legacy_challenge",
                "This historical challenge has no card-version binding. Request a new challenge; the old claim and existing ownership are retained.", 409);
        throw Fault("catalog_original_channel_required", "Use the exact server-issued, version-bound resource challenge.", 403);
    }
    /// <summary>
    /// catalog_requests stores, for each actor, operation and key, the input digest and the
    /// serialized response that Request replays.
    /// </summary>
    private static void InitializeClaims(SqliteConnection db, SqliteTransaction tx)
        => Run(db, tx, """
            CREATE TABLE IF NOT EXISTS catalog_requests(actor TEXT NOT NULL,operation TEXT NOT NULL,request_key TEXT NOT NULL,digest TEXT NOT NULL,response TEXT NOT NULL,PRIMARY KEY(actor,operation,request_key));
            CREATE TABLE IF NOT EXISTS catalog_claims(id TEXT PRIMARY KEY,service_id TEXT NOT NULL REFERENCES catalog_listings(service_id),actor TEXT NOT NULL,locator TEXT NOT NULL,source_url TEXT NOT NULL,revision INTEGER NOT NULL,challenge_digest TEXT NOT NULL,expires_ms INTEGER NOT NULL,status TEXT NOT NULL,created_at TEXT NOT NULL,reviewer TEXT,verification_method TEXT,decision_reason TEXT,decided_at TEXT);
            CREATE INDEX IF NOT EXISTS catalog_claims_actor ON catalog_claims(actor,service_id,status);
            CREATE TABLE IF NOT EXISTS catalog_corrections(id TEXT PRIMARY KEY,service_id TEXT NOT NULL REFERENCES services(id),actor TEXT NOT NULL,kind TEXT NOT NULL,description TEXT NOT NULL,status TEXT NOT NULL,created_at TEXT NOT NULL,reviewer TEXT,reason TEXT,decided_at TEXT);
            """);
    /// <summary>
    /// Everything runs in one transaction: authorize, then look up the key, then write. A stored
    /// row with the same digest returns its decoded response without calling write. A different
    /// digest is a 409. If write throws, the transaction is disposed without Commit, so neither the
    /// write nor the request row is kept.
    /// </summary>
    private T Request<T>(string actor, string operation, string key, object input,
        Func<SqliteConnection, SqliteTransaction, T> write,
        Action<SqliteConnection, SqliteTransaction>? authorize = null)
    {
        Subject(actor);
        if (string.IsNullOrEmpty(key)) throw Fault("invalid_idempotency_key", "缺少本次请求键。", 400);
        DirectoryPublications.ValidateKey(key);
        var digest = Hash(Encode(input));
        using var db = store.Open(); using var tx = db.BeginTransaction();
        // Authorization runs before the replay lookup, so a repeated key is still refused when the
        // actor no longer passes.
        authorize?.Invoke(db, tx);
        using var old = Store.Cmd(db, "SELECT digest,response FROM catalog_requests WHERE actor=$a AND operation=$o AND request_key=$k", ("$a", actor), ("$o", operation), ("$k", key));
        old.Transaction = tx;
        using (var found = old.ExecuteReader()) if (found.Read()) { if (found.GetString(0) != digest) throw Fault("catalog_idempotency_conflict", "同一请求键不能用于不同内容。", 409); return Decode<T>(found.GetString(1)); }
        var result = write(db, tx);
        Run(db, tx, "INSERT INTO catalog_requests VALUES($a,$o,$k,$d,$r)", ("$a", actor), ("$o", operation), ("$k", key), ("$d", digest), ("$r", Encode(result)));
        tx.Commit();
        return result;
    }
    private Existing Active(SqliteConnection db, SqliteTransaction tx, string id)
    {
        var old = ReadExisting(db, tx, id) ?? throw Fault("not_found", "记录不可用。", 404);
        if (old.Withdrawn || Store.IsRestricted(db, tx, id, old.Provider)) throw Fault("catalog_listing_unavailable", "已撤下或受限制的名片不能自动恢复。", 409);
        return old;
    }
    /// <summary>
    /// Columns are read by position from SELECT *, so this depends on the catalog_claims column
    /// order in InitializeClaims. A pending claim past its expiry is reported as expired without
    /// being written back. The challenge is never returned here because only its hash is stored.
    /// </summary>
    private static ClaimView Claim(SqliteDataReader r) => new(
        r.GetString(0), r.GetString(1), r.GetString(3), r.GetString(4), r.GetInt32(5),
        r.GetString(8) == "pending" && r.GetInt64(7) <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() ? "expired" : r.GetString(8),
        DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(7)), null,
        r.IsDBNull(11) ? null : r.GetString(11), r.IsDBNull(12) ? null : r.GetString(12));
    public ClaimView CreateClaim(string actor, string id, ClaimRequest input)
        => CreateClaimCore(actor, id, input, null);
    private ClaimView CreateClaimCore(string actor, string id, ClaimRequest input,
        IntentAccountStore? accounts)
    {
        // This variable is set inside write only, so it stays null when the response is replayed.
        string? challenge = null;
        var result = Request(actor, "claim:" + id, input.IdempotencyKey!, input, (db, tx) =>
        {
            // The account check repeats inside write because write only runs when no stored
            // response matched.
            accounts?.RequireL1(db, tx, actor);
            var old = Active(db, tx, id);
            if (old.Metadata is null) throw Fault("catalog_source_required", "先补齐原来源，不能仅凭登录认领。", 409);
            // A card with a provider subject already has a maintainer, so a new claim is refused
            // rather than replacing it.
            if (Scalar(db, tx, "SELECT provider_subject FROM catalog_listings WHERE service_id=$id", ("$id", id)) is string) throw Fault("catalog_already_claimed", "名片已有维护者，不接受抢占。", 409);
            var item = Decode<CatalogItem>(old.Metadata);
            // The challenge is the card version plus 48 hex characters from 24 random bytes, the
            // exact form ResourceClaimMarkerVersion accepts.
            challenge = "pelnoro-v2-" + old.Version.ToString(
                    System.Globalization.CultureInfo.InvariantCulture) + "-" +
                Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            var claim = Id("claim-");
            var expires = DateTimeOffset.UtcNow.AddHours(48);
            // This actor's earlier pending claims on the card are superseded before the new one is
            // inserted.
            Run(db, tx, "UPDATE catalog_claims SET status='superseded' WHERE service_id=$id AND actor=$a AND status='pending'", ("$id", id), ("$a", actor));
            // Only the challenge's hash and an expiry in Unix milliseconds, 48 hours ahead, are
            // stored.
            Run(db, tx, "INSERT INTO catalog_claims(id,service_id,actor,locator,source_url,revision,challenge_digest,expires_ms,status,created_at) VALUES($id,$s,$a,$l,$u,$r,$d,$e,'pending',$now)",
                ("$id", claim), ("$s", id), ("$a", actor), ("$l", Locator(item)), ("$u", item.SourceUrl), ("$r", old.CatalogRevision), ("$d", Hash(challenge)), ("$e", expires.ToUnixTimeMilliseconds()), ("$now", DateTimeOffset.UtcNow.ToString("O")));
            return new ClaimView(claim, id, Locator(item), item.SourceUrl, old.CatalogRevision, "pending", expires, challenge);
        }, accounts is null ? null : (db, tx) =>
        {
            accounts.RequireL1(db, tx, actor);
            if (Convert.ToInt64(Scalar(db, tx,
                "SELECT count(*) FROM services s WHERE s.id=$id AND s.visibility='public' AND s.status='published' AND s.card_type='capability' AND s.withdrawn=0 AND NOT EXISTS(SELECT 1 FROM publishers b WHERE b.id=s.provider AND b.enabled=0) AND NOT EXISTS(SELECT 1 FROM site_restrictions b WHERE (b.scope='service' AND b.subject=s.id) OR (b.scope='provider' AND b.subject=s.provider))",
                ("$id", id))) != 1) throw Fault("not_found", "记录不可用。", 404);
        });
        return result;
    }
    /// <summary>
    /// With editor set, any claim ID can be read. Otherwise only the actor's own claims are found,
    /// and every other case is a 404.
    /// </summary>
    public ClaimView ReadClaim(string actor, string id, bool editor = false)
    {
        Subject(actor);
        using var db = store.Open();
        using var cmd = Store.Cmd(db, "SELECT * FROM catalog_claims WHERE id=$id AND (actor=$a OR $editor=1)", ("$id", id), ("$a", actor), ("$editor", editor ? 1 : 0));
        using var r = cmd.ExecuteReader();
        if (!r.Read()) throw Fault("not_found", "记录不可用。", 404);
        return Claim(r);
    }
    public ClaimView DecideClaim(string reviewer, string id, ClaimDecision input)
        => DecideClaimCore(reviewer, id, input, null, null);
}
