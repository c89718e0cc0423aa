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
        parts = parts.Where(p => IndependentTableExists(db, tx, Regex.Match(p, @"\bFROM (\w+)").Groups[1].Value)).ToList();
        if (parts.Count == 0) return [];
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
    /// published catalog or evidence storage. A given snapshot must still equal the current one.
    /// </summary>
    CandidateAttributeEvidence? CandidateEvidenceAt(SqliteConnection db, SqliteTransaction tx, string cardId, DateTimeOffset now, string? after, int limit, string? snapshot)
    {
        if (!CatalogEvidenceReady(db, tx) || !LightweightCatalogReady(db, tx) || !IndependentParentAvailable(db, tx, cardId) ||
            Scalar(db, tx, "SELECT public_version FROM intent_lightweight_catalogs WHERE service_id=$id", ("$id", cardId)) is null) return null;
        if (limit is < 1 or > 100) throw Fault("candidate_evidence_query_invalid", "Use a page of 1 to 100 evidence items.", 400);
        var document = EvidencePublicDocument(db, tx, cardId);
        var state = ReadSourcePublicState(db, tx, cardId, document.Version, now);
        // Unknown source state projects every item as expired, as the match signal does.
        var views = EvidenceViews(db, tx, cardId, state.Unknown ? document.Document with { ValidUntil = DateTimeOffset.UnixEpoch } : document.Document, document.Version, document.Hash, now, false);
        var token = EvidenceToken(views) ?? Hash(Encode(new { cardId, document.Version, document.Hash }));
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
