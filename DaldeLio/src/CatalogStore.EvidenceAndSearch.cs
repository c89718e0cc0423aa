using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace DaldeLio;

public sealed partial class CatalogStore
{
    /// <summary>
    /// Reads one independently moderated object (observation, correction, bundle, summary or
    /// public fact) with its public text and whether it is in public scope now. A missing table,
    /// row or revision reads as null. Observations, corrections and bundles have the one revision
    /// 1; a summary carries its own revision.
    /// </summary>
    internal static ContentObjectSource? ReadIndependentContentSource(SqliteConnection db, SqliteTransaction? tx, string kind, string id, int? revision = null)
    {
        if (kind == "card") return ContentSource(db, tx, kind, id, revision);
        if (kind == "public_fact") return IndependentPublicFacts(db, tx!).FirstOrDefault(f => f.ObjectId == id && (revision is null || f.Revision == revision));
        if (kind == "summary")
        {
            if (!IndependentTableExists(db, tx!, "catalog_public_summaries")) return null;
            using var summary = Store.Cmd(db, "SELECT p.revision,p.payload,p.owner FROM catalog_public_summaries p WHERE p.id=$id", ("$id", id));
            summary.Transaction = tx; using var row = summary.ExecuteReader();
            if (!row.Read() || (revision is not null && row.GetInt32(0) != revision)) return null;
            // Public scope is the backfill selection: a current or approved summary of a public card.
            var scope = Scalar(db, tx!, "SELECT 1 FROM catalog_public_summaries p JOIN catalog_cooperations c ON c.id=p.cooperation_id JOIN services s ON s.id=c.service_id WHERE p.id=$id AND (p.status='approved' AND p.public_payload IS NOT NULL AND c.approved_summary=p.id OR p.status IN('pending','content_hold','content_disallowed') AND (p.revision=c.revision OR p.public_payload IS NOT NULL) OR p.status='rejected' AND p.revision=c.revision AND substr(p.reason,1,7)='policy_') AND " + BackfillPublicScope, ("$id", id)) is not null;
            return IndependentSource(kind, id, row.GetInt32(0), row.GetString(1), scope, "subject", row.GetString(2));
        }
        var table = kind switch { "observation" => "public_capability_observations", "correction" => "public_capability_corrections", "bundle" => "public_capability_bundles", _ => null };
        if (table is null || (revision is not null && revision != 1) || !IndependentTableExists(db, tx!, table)) return null;
        if (Scalar(db, tx!, "SELECT body_json FROM " + table + " WHERE id=$id", ("$id", id)) is not string json) return null;
        // Contributions are public only with public intake consent; a card-bound one also needs its
        // card to be public, and a bundle is bound to the contribution that created it.
        bool inScope = kind == "bundle"
            ? Scalar(db, tx!, "SELECT 1 FROM public_contributions c WHERE c.kind='bundle' AND json_type(c.request_json,'$.public_intake')='true' AND json_extract(c.response_json,'$.bundle_id')=$id", ("$id", id)) is not null
            : IndependentPublicConsent(db, tx!, id, kind) && Scalar(db, tx!, "SELECT 1 FROM " + table + " o JOIN services s ON s.id=o.service_id WHERE o.id=$id AND " + BackfillPublicScope, ("$id", id)) is not null;
        return IndependentSource(kind, id, 1, json, inScope);
    }

    /// <summary>
    /// Runs a UNION ALL of per-table selects, leaving out the selects whose table does not exist
    /// yet; check drops a row, read turns it into a source. Rows are read fully before returning,
    /// so callers may query the same connection while enumerating.
    /// </summary>
    static IEnumerable<ContentObjectSource> EnumerateIndependent(SqliteConnection db, SqliteTransaction tx, string sql, Func<SqliteDataReader, bool> check, Func<SqliteDataReader, ContentObjectSource> read)
    {
        var parts = Regex.Split(sql.Trim(), @"\r?\nUNION ALL ").ToList();
        var order = Regex.Match(parts[^1], @"\s+ORDER BY [^\r\n]*$");
        if (order.Success) parts[^1] = parts[^1][..order.Index];
        // The compound select takes its column names from its first select, so an empty head keeps
        // the first select's names for ORDER BY even when that select's table is left out.
        var names = Regex.Match(parts[0], @"^SELECT (.*?) FROM ").Groups[1].Value.Split(',').Select(c => c.Trim().Split(' ')[^1]);
        parts = parts.Where(p => IndependentTableExists(db, tx, Regex.Match(p, @"\bFROM (\w+)").Groups[1].Value)).ToList();
        if (parts.Count == 0) return [];
        parts.Insert(0, "SELECT " + string.Join(',', names.Select(n => "NULL " + n)) + " WHERE 0");
        var result = new List<ContentObjectSource>();
        using var command = Store.Cmd(db, string.Join("\nUNION ALL ", parts) + (order.Success ? order.Value : ""));
        command.Transaction = tx; using var reader = command.ExecuteReader();
        while (reader.Read()) if (check(reader)) result.Add(read(reader));
        return result;
    }

    /// <summary>
    /// Evidence rows of one card ordered by evidence id and revision: every revision for history,
    /// else only the highest revision of each evidence id.
    /// </summary>
    static IEnumerable<EvidenceRow> EvidenceRows(SqliteConnection db, SqliteTransaction tx, string cardId, bool history)
    {
        var rows = new List<EvidenceRow>();
        using var c = Store.Cmd(db, "SELECT e.evidence_id,e.revision,e.service_id,e.actor_account_id,e.body_hash,e.body_json FROM intent_catalog_evidence e WHERE e.service_id=$id AND ($history=1 OR e.revision=(SELECT max(l.revision) FROM intent_catalog_evidence l WHERE l.evidence_id=e.evidence_id)) ORDER BY e.evidence_id,e.revision", ("$id", cardId), ("$history", history ? 1 : 0));
        c.Transaction = tx; using var r = c.ExecuteReader();
        while (r.Read()) rows.Add(new(r.GetString(0), r.GetInt32(1), r.GetString(2), r.GetString(3), r.GetString(4), Decode<EvidenceBody>(r.GetString(5))));
        return rows;
    }

    /// <summary>
    /// Projects one stored revision against the current public catalog. Only an unexpired scoped
    /// check gives supported or unsupported; a report alone stays unknown. A withdrawn report, an
    /// expired report, catalog or check, and a target whose declared value changed since binding
    /// all read as unknown with the reason.
    /// </summary>
    static CatalogAttributeEvidenceView EvidenceProject(SqliteConnection db, SqliteTransaction tx, EvidenceRow row, LightweightCatalogDocument? document, int version, string? hash, DateTimeOffset now)
    {
        var b = row.Body;
        string? declaration = null;
        if (document is not null && hash is not null)
            try { declaration = EvidenceBind(b.Bound.Target with { CatalogVersion = version }, document, version, hash, false).DeclarationHash; }
            catch (ApiFault) { declaration = null; }
        var (assessment, reason) =
            b.State == "withdrawn" ? ("unknown", b.Reason ?? "withdrawn") :
            b.ValidUntil is { } until && until <= now ? ("unknown", "report_expired") :
            document is null || document.ValidUntil is { } catalogUntil && catalogUntil <= now ? ("unknown", "catalog_expired") :
            declaration != b.Bound.DeclarationHash ? ("unknown", "declaration_changed") :
            b.Review is null ? ("unknown", b.Reason ?? "reported_unverified") :
            b.Review.ValidUntil <= now ? ("unknown", "check_expired") :
            b.Review.TestOnly ? ("unknown", "test_only_check") :
            (b.Review.Outcome, b.Reason ?? "scoped_check");
        return new CatalogAttributeEvidenceView(row.Id, row.Revision, row.Hash, b.Bound.Target, b.Source.Ref, b.Source.Type, b.Source.Hash, b.Outcome, b.Method, b.ObservedAt, b.ValidUntil, b.State, assessment, reason, b.CorrectsRevision, b.Review!)
        {
            DeclarationHash = b.Bound.DeclarationHash,
            BoundSourceVersion = b.Bound.SourceVersion,
            BoundCatalogHash = b.Bound.CatalogHash,
        };
    }

    /// <summary>
    /// One page of a card's evidence views. The cursor carries the snapshot token of the whole
    /// view set, so a page read after the evidence changed is refused rather than skipping or
    /// repeating rows.
    /// </summary>
    static CatalogAttributeEvidencePage EvidencePage(SqliteConnection db, SqliteTransaction tx, string cardId, string? after, int limit, bool history)
    {
        EvidenceCheck(limit is >= 1 and <= 100, "limit", "1 to 100");
        EvidenceStorage(db, tx);
        var (document, version, hash) = EvidencePublicDocument(db, tx, cardId);
        var views = EvidenceViews(db, tx, cardId, document, version, hash, DateTimeOffset.UtcNow, history);
        var snapshot = Hash(Encode(views));
        var offset = 0;
        if (after is not null)
        {
            EvidenceCursor? cursor = null;
            try { cursor = Decode<EvidenceCursor>(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(after))); } catch (Exception e) when (e is FormatException or System.Text.Json.JsonException or InvalidOperationException) { }
            if (cursor is null || cursor.Snapshot != snapshot || cursor.Offset < 0 || cursor.Offset > views.Length) throw Fault("catalog_evidence_cursor_stale", "The evidence changed; read from the first page again.", 409);
            offset = cursor.Offset;
        }
        var items = views.Skip(offset).Take(limit).ToArray();
        var next = offset + items.Length < views.Length ? Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Encode(new EvidenceCursor(snapshot, offset + items.Length)))) : null;
        return new(CatalogEvidenceSchema, cardId, items, views.Length, limit, next, snapshot);
    }

    /// <summary>
    /// The candidate-facing evidence of a card at one moment, or null when the card has no
    /// published catalog, no evidence storage or no evidence. A given snapshot must still equal the
    /// current one.
    /// </summary>
    CandidateAttributeEvidence? CandidateEvidenceAt(SqliteConnection db, SqliteTransaction tx, string cardId, DateTimeOffset now, string? after = null, int limit = 25, string? snapshot = null)
    {
        if (!CatalogEvidenceReady(db, tx) || !LightweightCatalogReady(db, tx) || !IndependentParentAvailable(db, tx, cardId) ||
            Scalar(db, tx, "SELECT public_version FROM intent_lightweight_catalogs WHERE service_id=$id", ("$id", cardId)) is null) return null;
        if (limit is < 1 or > 100) throw Fault("candidate_evidence_query_invalid", "Use a page of 1 to 100 evidence items.", 400);
        var document = EvidencePublicDocument(db, tx, cardId);
        var state = ReadSourcePublicState(db, tx, cardId, document.Version, now);
        // Unknown source state projects every item as expired, as the match signal does.
        var views = EvidenceViews(db, tx, cardId, state.Unknown ? document.Document with { ValidUntil = DateTimeOffset.UnixEpoch } : document.Document, document.Version, document.Hash, now, false);
        // No evidence gives no attachment, as the match signal gives no token.
        if (EvidenceToken(views) is not { } token) return null;
        if (snapshot is not null && snapshot != token) throw Fault("candidate_evidence_snapshot_changed", "This evidence snapshot is no longer current.", 409);
        var offset = 0;
        if (after is not null)
        {
            CandidateEvidenceCursor? cursor = null;
            try { cursor = Decode<CandidateEvidenceCursor>(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(after))); } catch (Exception e) when (e is FormatException or System.Text.Json.JsonException or InvalidOperationException) { }
            if (cursor is null || cursor.Snapshot != token || cursor.Offset < 0 || cursor.Offset > views.Length) throw Fault("candidate_evidence_cursor_stale", "The evidence changed; read from the first page again.", 409);
            offset = cursor.Offset;
        }
        var items = views.Skip(offset).Take(limit).ToArray();
        var next = offset + items.Length < views.Length ? Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Encode(new CandidateEvidenceCursor(token, offset + items.Length)))) : null;
        return new(CandidateEvidenceSchema, cardId, document.Version, document.Hash, document.Document.SourceVersion, token, views.Length, limit, items, next, $"/api/v1/cards/{cardId}/catalog/evidence/current?snapshot={token}");
    }

    /// <summary>
    /// The deep card stored in a card body, or null when it has none. Unreadable depth, depth of
    /// another card version and depth failing the contract are all refused as deep_scope_invalid.
    /// </summary>
    internal static DeepCard? ReadDepthData(JsonObject body)
    {
        DeepCard? depth;
        try { depth = body["deep_card"]?.Deserialize<DeepCard>(DeepCardContract.Wire); }
        catch (JsonException) { throw Fault("deep_scope_invalid", "Stored depth cannot be read under this schema; no capability conclusion returned.", 409); }
        if (depth is null) return null;
        try
        {
            if (body["version"] is JsonValue v && v.TryGetValue<int>(out var version) && depth.CardVersion != version) throw Fault("deep_version_mismatch", "Stored depth does not apply to this exact card version.", 409);
            DeepCardContract.Validate(depth);
        }
        catch (ApiFault) { throw Fault("deep_scope_invalid", "Stored depth has invalid profile/version/evidence scope; no capability conclusion returned.", 409); }
        return depth;
    }

    /// <summary>Stops the read at a row of a kind this version does not know.</summary>
    static void Step(bool unknown)
    {
        if (unknown) throw new InvalidOperationException("Unknown public fact target; nothing was read.");
    }
}

public sealed partial class CatalogStore
{
    private PublicSemanticSearchPage SearchPublicLexicalCore(PublicSemanticSearchRequest request) => SearchPublicCore(request, null, null);

    /// <summary>
    /// Similarity is used only for an explicit semantic_similarity sort with a ready provider that
    /// embeds the query; otherwise the keyword fallback answers and says so.
    /// </summary>
    private async Task<PublicSemanticSearchPage> SearchPublicSemanticCore(IEmbeddingProvider provider, PublicSemanticSearchRequest request, CancellationToken stop)
    {
        float[]? query = null;
        if (request.Sort == "semantic_similarity" && provider.Health.State == "ready" && request.Query is { Length: > 0 })
        {
            var embedded = await provider.EmbedQueryAsync(KeywordSearchText(request.Query.Trim(), true), stop);
            if (embedded.State == "ready" && embedded.Vector is { Length: > 0 }) query = embedded.Vector;
        }
        return SearchPublicCore(request, provider, query);
    }

    /// <summary>
    /// Scans the whole public pool, drops hard conflicts before paging and keeps unknown matches.
    /// Without a query vector the query words must all occur in the title or categories (keyword
    /// AND) and rows are in card_id order; with one, hard matches come before partial ones, each by
    /// cosine similarity, and rows without a current vector follow as unknown. The cursor binds
    /// the query, conditions, sort, model and the exact pool, and freezes the vector-cache boundary
    /// for the whole traversal; any change returns 409.
    /// </summary>
    private PublicSemanticSearchPage SearchPublicCore(PublicSemanticSearchRequest request, IEmbeddingProvider? provider, float[]? query)
    {
        if (request is null || request.Query is null || request.Query.Trim().Length is < 1 or > 1000 || request.Limit is < 1 or > 1000 ||
            request.Sort is not ("card_id" or "semantic_similarity") || (request.All?.Length ?? 0) + (request.Any?.Length ?? 0) > 64 || request.Cursor is { Length: > 1024 })
            throw Fault("semantic_query_invalid", "Use query, all/any (at most 64 conditions), sort card_id or semantic_similarity, and limit 1-1000.", 400);
        var text = KeywordSearchText(request.Query.Trim(), true).ToLowerInvariant();
        var terms = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Distinct(StringComparer.Ordinal).ToArray();
        using var db = store.Open(); using var tx = db.BeginTransaction(true);
        var rows = ScanCandidatePool(db, tx, request.All ?? [], request.Any ?? []);
        var eligible = rows.Where(r => r.MatchClass != "not_match").ToList();
        var relevant = query is not null ? eligible : eligible.Where(r =>
        {
            var haystack = KeywordSearchText(r.Title + " " + string.Join(' ', r.Categories)).ToLowerInvariant();
            return terms.All(t => haystack.Contains(t, StringComparison.Ordinal));
        }).ToList();
        var snapshot = Hash(Encode(new { text, request.All, request.Any, request.Sort, model = query is null ? null : provider?.Identity, pool = rows.Select(r => new { r.CardId, r.Version }) }));
        SemanticCursor? cursor = null;
        if (request.Cursor is not null)
        {
            try { cursor = Decode<SemanticCursor>(Encoding.UTF8.GetString(Convert.FromBase64String(request.Cursor))); } catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException) { }
            if (cursor is null || cursor.Snapshot != snapshot || cursor.After < 0 || cursor.After > relevant.Count) throw Fault("semantic_cursor_changed", "The query or public pool changed; start a new search.", 409);
        }
        long watermark = cursor?.VectorWatermark ?? (query is null ? 0 : store.PublicVectorWatermark());
        string? before = cursor?.VectorCreatedBefore ?? (query is null ? null : DateTimeOffset.UtcNow.ToString("O"));
        var vectors = query is null || provider is null ? new Dictionary<string, (int version, float[] vector)>() : store.CurrentPublicVectors(provider, watermark, before);
        double? Cosine(CandidateRow r) => query is not null && vectors.TryGetValue(r.CardId, out var v) && v.version == r.Version && v.vector.Length == query.Length ? Similarity(query, v.vector) : null;
        var ordered = query is null
            ? relevant.OrderBy(r => r.CardId, StringComparer.Ordinal).Select(r => (Row: r, Cosine: (double?)null)).ToList()
            : relevant.Select(r => (Row: r, Cosine: Cosine(r))).OrderBy(x => x.Row.MatchClass == "hard_match" ? 0 : 1).ThenBy(x => x.Cosine is null ? 1 : 0)
                .ThenByDescending(x => x.Cosine ?? 0).ThenBy(x => x.Row.CardId, StringComparer.Ordinal).ToList();
        var after = cursor?.After ?? 0;
        var page = ordered.Skip(after).Take(request.Limit).ToList();
        var end = after + page.Count >= ordered.Count;
        var next = end ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(Encode(new SemanticCursor(snapshot, after + page.Count, watermark, before))));
        var semanticState = query is not null ? null : request.Sort == "semantic_similarity" ? "provider_unavailable_keyword_fallback" : "not_requested";
        var items = page.Select(x => new PublicSemanticSearchRow(x.Row, x.Cosine, semanticState ?? (x.Cosine is null ? "missing_current_vector_unknown" : "current_public_vector"))).ToArray();
        return new(query is null ? "keyword_fallback" : "semantic_similarity", request.Sort, query is null ? "card_id" : "semantic_similarity", rows.Count, eligible.Count, relevant.Count,
            relevant.Count(r => r.MatchClass == "hard_match"), relevant.Count(r => r.MatchClass != "hard_match"), items, next, end,
            query is null ? "not_used" : ordered.Count(x => x.Cosine is not null) + "/" + ordered.Count,
            query is null ? "Keyword AND over public titles and categories; no similarity was computed." : "Cosine similarity of current public card vectors to the query; hard conflicts excluded, missing vectors unknown.");
    }

    static double Similarity(float[] a, float[] b)
    {
        double dot = 0, na = 0, nb = 0;
        for (var i = 0; i < a.Length; i++) { dot += a[i] * b[i]; na += a[i] * a[i]; nb += b[i] * b[i]; }
        return na == 0 || nb == 0 ? 0 : dot / Math.Sqrt(na * nb);
    }
}

public sealed partial class CatalogStore
{
    /// <summary>
    /// One page of matching catalog rows over every current public catalog, in scan order. The
    /// continuation carries the query hash, the snapshot of the whole scan and the row offset; a
    /// continuation from another query gives 409 and so does one whose snapshot no longer holds.
    /// </summary>
    public LightweightCatalogSearchPage ReadPublicLightweightCatalogSearch(
        string? color = null, string? size = null, string? material = null,
        string? after = null, int limit = 25, string? dateFrom = null, string? dateTo = null)
    {
        if (limit is < 1 or > 100) throw Fault("catalog_query_invalid", "Use a page size of 1–100.", 400);
        var query = CatalogConditions(color, size, material, dateFrom, dateTo);
        CatalogSearchCursor? cursor = null;
        if (after is not null)
        {
            try { cursor = after.Length > 1024 ? null : Decode<CatalogSearchCursor>(Encoding.UTF8.GetString(Convert.FromBase64String(after))); }
            catch (Exception error) when (error is FormatException or JsonException or InvalidOperationException) { cursor = null; }
            if (cursor is null || cursor.Version != 1 || cursor.Offset < 0 || cursor.Snapshot is not { Length: 64 } || !cursor.Snapshot.All(char.IsAsciiHexDigitLower))
                throw Fault("catalog_search_cursor_invalid", "Use the returned search continuation.", 400);
            if (cursor.Query != query.Hash) throw Fault("catalog_snapshot_changed", "The query changed. Restart this read.", 409);
        }
        var offset = cursor?.Offset ?? 0; long seen = 0; var hits = new List<LightweightCatalogSearchHit>(limit);
        var totals = ScanPublicCatalogs(query, false, (hit, _, _, _) =>
        {
            if (seen >= offset && hits.Count < limit) hits.Add(hit);
            seen++;
        });
        CheckCatalogGroupSnapshot(cursor?.Snapshot, totals.Snapshot);
        if (offset > totals.Total) throw Fault("catalog_search_cursor_invalid", "Use the returned search continuation.", 400);
        string? next = offset + hits.Count < totals.Total
            ? Convert.ToBase64String(Encoding.UTF8.GetBytes(Encode(new CatalogSearchCursor(1, query.Hash, totals.Snapshot, offset + hits.Count)))) : null;
        return new("pelnoro.catalog.search.v1", totals.Snapshot, totals.PublicCatalogs, totals.MatchedCatalogs, totals.UnindexedPublicCards,
            totals.DeclaredMatches, totals.NeedsCheck, totals.Total, limit, next, hits.ToArray());
    }
}

public sealed partial class CatalogStore
{
    /// <summary>
    /// The reported dynamic states of one item, variant or offer of a public catalog, as the
    /// source mapping currently projects them (stale or expired values withheld). The continuation
    /// binds the state token and the target, so a change of either gives 409.
    /// </summary>
    public CatalogDynamicPage ReadPublicCatalogStates(string cardId, string targetType, string targetId, string? after, int limit)
    {
        if (!Rules.IdRegex().IsMatch(cardId) || targetType is not ("item" or "variant" or "offer") || string.IsNullOrEmpty(targetId) || targetId.Length > 120 || limit is < 1 or > 100)
            throw Fault("catalog_query_invalid", "Use one item, variant or offer target and limit 1–100.", 400);
        using var db = store.Open(); using var tx = db.BeginTransaction(true);
        if (!LightweightCatalogReady(db, tx) || !IndependentParentAvailable(db, tx, cardId) ||
            Scalar(db, tx, "SELECT public_version FROM intent_lightweight_catalogs WHERE service_id=$id AND public_document_json IS NOT NULL", ("$id", cardId)) is not { } version)
            throw Fault("not_found", "This public catalog is unavailable.", 404);
        var state = ReadSourcePublicState(db, tx, cardId, Convert.ToInt32(version), DateTimeOffset.UtcNow);
        var query = Hash(targetType + "\n" + targetId);
        var offset = 0;
        if (after is not null)
        {
            DynamicCursor? cursor = null;
            try { cursor = after.Length > 1024 ? null : Decode<DynamicCursor>(Encoding.UTF8.GetString(Convert.FromBase64String(after))); }
            catch (Exception error) when (error is FormatException or JsonException or InvalidOperationException) { cursor = null; }
            if (cursor is null || cursor.Offset < 0) throw Fault("catalog_query_invalid", "Use the returned bounded cursor.", 400);
            if (cursor.Query != query || cursor.Token != state.Token) throw Fault("catalog_snapshot_changed", "The source state changed. Restart this read.", 409);
            offset = cursor.Offset;
        }
        var matching = state.States.Where(s => s.TargetType == targetType && s.TargetId == targetId).ToArray();
        var items = matching.Skip(offset).Take(limit).ToArray();
        var next = offset + items.Length < matching.Length ? Convert.ToBase64String(Encoding.UTF8.GetBytes(Encode(new DynamicCursor(state.Token, query, offset + items.Length)))) : null;
        return new("pelnoro.catalog-dynamic-states.v1", cardId, state.Token, state.Version, matching.Length, next, items);
    }
}

public sealed partial class CatalogStore
{
    /// <summary>
    /// Fans one queued broadcast out by at most limit snapshot candidates and returns how many
    /// candidates it examined. Broadcasts take turns after the one served last. A candidate is
    /// targeted only when the mode admits it (hard_match: a hard match under the broadcast's
    /// criteria; eligible: no hard conflict; selected: a selected card) and its card's current
    /// owner may receive this inquiry; cards of one owner merge into one target. The progress and
    /// the targets commit together, and a broadcast that is cancelled, expired or fully examined
    /// leaves the queue.
    /// </summary>
    public int PumpProposals(IntentAccountStore accounts, int limit)
    {
        if (limit is < 1 or > 1000) throw new ArgumentOutOfRangeException(nameof(limit));
        lock (proposalPumpLock)
        {
            using var db = store.Open(); using var tx = db.BeginTransaction(false);
            if (Scalar(db, tx, "SELECT v FROM meta WHERE k='proposal_mailbox_schema'") as string != "1") return 0;
            var now = DateTimeOffset.UtcNow.ToString("O");
            string? id = null;
            foreach (var after in new[] { proposalLastTask, null })
            {
                id = Scalar(db, tx, "SELECT broadcast_id FROM proposal_broadcasts WHERE status IN('queued','fanning_out') AND ($after IS NULL OR broadcast_id>$after) ORDER BY broadcast_id LIMIT 1", ("$after", after)) as string;
                if (id is not null) break;
            }
            if (id is null) return 0;
            proposalLastTask = id;
            var b = Broadcast(db, tx, id, accounts.TestOnly);
            var spec = b.Fanout;
            if (b.View.Status == "cancelled" || string.CompareOrdinal(b.View.ExpiresAt, now) <= 0)
            {
                ProposalBroadcastAdvance(db, tx, b, spec, "expired", 0); tx.Commit(); return 0;
            }
            (CandidateRow[] Items, int? NextAfter, bool Exhausted) page;
            try { page = CandidateArtifact.ReadPage(spec.ArtifactRoot, b.View.CandidateSnapshotId, spec.Sha, spec.After, limit); }
            catch (Exception error) when (error is ApiFault or IOException or InvalidDataException or JsonException)
            {
                // An unreadable snapshot stops this broadcast with its reason; nothing is sent.
                ProposalBroadcastAdvance(db, tx, b, spec with { LastError = error is ApiFault fault ? fault.Code : "candidate_snapshot_unreadable" }, "failed", 0); tx.Commit(); return 0;
            }
            var criteria = spec.Mode == "hard_match" ? ProposalLegacyCriteria(db, tx, b) : null;
            var selected = spec.Selected.ToHashSet(StringComparer.Ordinal);
            int added = 0;
            foreach (var candidate in page.Items)
            {
                var admitted = spec.Mode switch
                {
                    "selected" => selected.Contains(candidate.CardId),
                    "hard_match" => (criteria is null ? candidate.MatchClass : ProposalLegacyMatch(db, tx, candidate, criteria)) == "hard_match",
                    _ => candidate.MatchClass != "not_match",
                };
                if (!admitted) continue;
                var recipient = ProposalRecipient(db, tx, accounts, candidate.CardId, candidate.Version, b.View.SenderPrincipalId, "inquiry", b.View.Payload, id);
                if (recipient is null || recipient == b.View.SenderPrincipalId) continue;
                using (var existing = Store.Cmd(db, "SELECT related_service_ids_json,card_versions_json FROM proposal_broadcast_targets WHERE broadcast_id=$b AND recipient_principal_id=$r", ("$b", id), ("$r", recipient)))
                {
                    existing.Transaction = tx; using var r = existing.ExecuteReader();
                    if (r.Read())
                    {
                        var ids = Decode<string[]>(r.GetString(0)).Append(candidate.CardId).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
                        var versions = Decode<SortedDictionary<string, int>>(r.GetString(1)); versions[candidate.CardId] = candidate.Version;
                        r.Close();
                        Run(db, tx, "UPDATE proposal_broadcast_targets SET related_service_ids_json=$ids,card_versions_json=$versions WHERE broadcast_id=$b AND recipient_principal_id=$r", ("$ids", Encode(ids)), ("$versions", Encode(versions)), ("$b", id), ("$r", recipient));
                        continue;
                    }
                }
                var eventId = "proposal-target-" + Hash(id + "/" + recipient)[..40];
                var sequence = ProposalJournal(db, tx, eventId, "pending", 1, now);
                Run(db, tx, "INSERT INTO proposal_broadcast_targets(broadcast_id,recipient_principal_id,related_service_ids_json,delivery_status,version,event_id,created_sequence,card_versions_json,thread_id) VALUES($b,$r,$ids,'pending',1,$event,$sequence,$versions,$thread)",
                    ("$b", id), ("$r", recipient), ("$ids", Encode(new[] { candidate.CardId })), ("$event", eventId), ("$sequence", sequence),
                    ("$versions", Encode(new SortedDictionary<string, int>(StringComparer.Ordinal) { [candidate.CardId] = candidate.Version })), ("$thread", ProposalThread(id, recipient)));
                added++;
            }
            var examined = page.Items.Length;
            var done = page.Exhausted || page.NextAfter is null;
            ProposalBroadcastAdvance(db, tx, b, spec with { After = page.NextAfter ?? spec.After + examined, LastError = null }, done ? "fanned_out" : "fanning_out", added);
            tx.Commit();
            return examined;
        }
    }
}
