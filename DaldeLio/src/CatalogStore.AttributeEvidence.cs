/*
 * Records, corrects and verifies owner-submitted attribute evidence for catalog cards, and sets up
 * the storage used by candidate snapshots. Submissions and corrections validate input, confirm
 * card ownership, replay earlier results for a repeated idempotency key, and otherwise append a
 * new revision of the evidence body. Each revision is appended with the previous revision number
 * plus one, and a correction or check is rejected unless the caller names the current revision and
 * hash. Reads project stored revisions into views, mark older revisions as superseded in history
 * mode, and downgrade disagreeing supported/unsupported conclusions on the same target to
 * "unknown". The two initializers back up the store before their migration, then check the schema
 * state again inside the write transaction.
 */
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;
namespace DaldeLio;

public sealed partial class CatalogStore
{
    /// <summary>
    /// Input checks and the key check run before any database work, so malformed requests fail
    /// without opening a connection. The hash of the encoded submission is passed with the actor,
    /// operation name and key to the replay lookup; a hit returns the stored receipt, and otherwise
    /// the new receipt is saved under the same actor, operation name, key and hash.
    /// </summary>
    public CatalogAttributeEvidenceReceipt SubmitCatalogAttributeEvidence(
        IntentAccountStore accounts,
        string actor,
        CatalogAttributeEvidenceSubmission input)
    {
        EvidenceCheck(input is not null && input.Target is not null && input.Source is not null,
            "submission", "a target and source object");
        accounts.RequireStore(store);
        DirectoryPublications.ValidateKey(input.IdempotencyKey);
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        LightweightCatalogOwner(db, tx, accounts, actor, input.Target.CardId, true);
        EvidenceStorage(db, tx);
        var hash = Hash(Encode(input));
        var replay = SourceReplay<CatalogAttributeEvidenceReceipt>(
            db,
            tx,
            actor,
            "catalog-attribute-evidence-submit-v1",
            input.IdempotencyKey,
            hash);
        if (replay is not null)
        {
            tx.Commit();
            return replay;
        }
        var body = EvidenceSubmissionBody(db, tx, input);
        // A new submission gets a fresh "attribute-evidence-" identifier and starts at revision 1;
        // later corrections and checks append to that identifier.
        var receipt = EvidenceAppend(db, tx, Id("attribute-evidence-"), 1, input.Target.CardId,
            actor, body);
        EvidenceRemember(db, tx, actor, "catalog-attribute-evidence-submit-v1",
            input.IdempotencyKey, hash, receipt);
        tx.Commit();
        return receipt;
    }

    /// <summary>
    /// Same order of steps as submission, plus the reason is validated before the transaction
    /// opens. Only the actor who wrote the evidence, on the same card, can correct it.
    /// </summary>
    public CatalogAttributeEvidenceReceipt CorrectCatalogAttributeEvidence(
        IntentAccountStore accounts,
        string actor,
        CatalogAttributeEvidenceCorrection input)
    {
        EvidenceCheck(input is not null, "correction", "a correction object");
        accounts.RequireStore(store);
        DirectoryPublications.ValidateKey(input.IdempotencyKey);
        EvidenceText(input.Reason, "reason", 1000);
        EvidencePolicy(input.Reason);
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        LightweightCatalogOwner(db, tx, accounts, actor, input.CardId, true);
        EvidenceStorage(db, tx);
        var hash = Hash(Encode(input));
        var replay = SourceReplay<CatalogAttributeEvidenceReceipt>(
            db,
            tx,
            actor,
            "catalog-attribute-evidence-correct-v1",
            input.IdempotencyKey,
            hash);
        if (replay is not null)
        {
            tx.Commit();
            return replay;
        }
        var current = EvidenceRead(db, tx, input.EvidenceId);
        // A missing record, a record on another card and a record by another actor all produce the
        // same 404.
        if (current is null || current.CardId != input.CardId || current.Actor != actor)
        {
            throw Fault("not_found", "This owned evidence association is unavailable.", 404);
        }
        // Optimistic concurrency: both the revision and the content hash must match what the
        // caller last read, otherwise a 409 asks them to reload. For example, a caller holding
        // revision 3 fails once a revision 4 exists.
        if (current.Revision != input.ExpectedRevision || current.Hash != input.ExpectedHash)
        {
            throw Fault("catalog_evidence_conflict",
                "Read the latest evidence revision and preserve your changes.", 409);
        }
        // The action is checked only after the concurrency checks, so a stale request with a bad
        // action reports the conflict first.
        EvidenceCheck(input.Action is "withdraw" or "replace", "action", "withdraw or replace");
        EvidenceBody next;
        if (input.Action == "withdraw")
        {
            EvidenceCheck(input.Replacement is null, "replacement", "omitted for withdrawal");
            // Withdrawal keeps the stored body but sets it to withdrawn and drops any attached
            // review.
            next = current.Body with { State = "withdrawn", Review = null };
        }
        else
        {
            EvidenceCheck(input.Replacement is not null, "replacement",
                "a complete corrected report");
            next = EvidenceSubmissionBody(db, tx, input.Replacement);
            // A replacement must keep the exact target of the current body; changing the card,
            // item, variant, offer, field or claim is rejected.
            EvidenceCheck(SameEvidenceScope(next.Bound.Target, current.Body.Bound.Target),
                "replacement.target", "the same concrete card/item/variant/offer/property or claim");
        }
        next = next with { Reason = input.Reason, CorrectsRevision = current.Revision };
        // The new revision is the current one plus one, with CorrectsRevision pointing back:
        // correcting revision 3 appends revision 4 with CorrectsRevision 3. The checked addition
        // throws on overflow instead of wrapping.
        var receipt = EvidenceAppend(db, tx, current.Id, checked(current.Revision + 1),
            input.CardId, actor, next);
        EvidenceRemember(db, tx, actor, "catalog-attribute-evidence-correct-v1",
            input.IdempotencyKey, hash, receipt);
        tx.Commit();
        return receipt;
    }

    /// <summary>
    /// Compares six target fields by equality; CatalogVersion and any other members of the target
    /// are ignored, so a scope stays the same across catalog versions.
    /// </summary>
    private static bool SameEvidenceScope(
        CatalogAttributeEvidenceTarget a,
        CatalogAttributeEvidenceTarget b)
    {
        return a.CardId == b.CardId && a.ItemId == b.ItemId && a.VariantId == b.VariantId &&
            a.OfferId == b.OfferId && a.Field == b.Field && a.ClaimId == b.ClaimId;
    }

    /// <summary>
    /// Attaches a review result to an existing revision. Unlike submission and correction, no
    /// idempotency record is written; repeating the call with the same expected revision fails the
    /// revision check once the first call has appended.
    /// </summary>
    internal CatalogAttributeEvidenceReceipt ApplyCatalogEvidenceCheck(
        string evidenceId,
        int expectedRevision,
        string expectedHash,
        CatalogEvidenceCheck check)
    {
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        EvidenceStorage(db, tx);
        EvidenceCheck(check is not null && check.Target is not null, "check", "an exact check target");
        // When the store's accounts mode is "test_only", the check must itself be flagged
        // TestOnly; in any other mode either kind passes.
        EvidenceCheck(check.TestOnly || Scalar(db, tx,
            "SELECT v FROM meta WHERE k='intent_accounts_mode'") as string != "test_only",
            "check.test_only", "synthetic accounts cannot acquire real verification");
        var current = EvidenceRead(db, tx, evidenceId) ??
            throw Fault("not_found", "This evidence association is unavailable.", 404);
        if (current.Revision != expectedRevision || current.Hash != expectedHash)
        {
            throw Fault("catalog_evidence_conflict", "The evidence revision changed.", 409);
        }
        var document = EvidencePublicDocument(db, tx, current.CardId);
        var declaration = EvidenceBind(check.Target, document.Document, document.Version,
            document.Hash, true);
        var source = EvidenceResolveSource(db, tx, current.Body.Source.Ref);
        // The check must name the same scope as the stored evidence, the current public
        // declaration must be known with a hash and source version that agree with both the check
        // and the stored binding, and the resolved source must have a hash equal to the one in the
        // check and in the body. Withdrawn evidence is never checked.
        EvidenceCheck(current.Body.State != "withdrawn" && SameEvidenceScope(check.Target,
            current.Body.Bound.Target) && declaration.Known &&
            declaration.DeclarationHash == check.DeclarationHash &&
            declaration.DeclarationHash == current.Body.Bound.DeclarationHash &&
            declaration.SourceVersion == current.Body.Bound.SourceVersion &&
            source.Hash is not null && source.Hash == check.SourceHash &&
            source.Hash == current.Body.Source.Hash, "check.scope",
            "the exact known declaration and available immutable source; URL references alone cannot verify");
        EvidenceCheck(check.Outcome is "supported" or "unsupported" or "unknown" &&
            check.EvidenceType is "system_observation" or "independent_review", "check",
            "a scoped system observation or independent review conclusion");
        EvidenceText(check.Method, "check.method", 1000);
        EvidenceText(check.ReviewerRef, "check.reviewer_ref", 120);
        NormalizeUrl(check.RecordUrl);
        EvidencePolicy(check.Method);
        EvidencePolicy(check.ReviewerRef);
        // The check time must fall between the evidence's observation time and five minutes past
        // the current time, and ValidUntil must be later than both the current time and the check
        // time.
        EvidenceCheck(check.CheckedAt >= current.Body.ObservedAt &&
            check.CheckedAt <= DateTimeOffset.UtcNow.AddMinutes(5) &&
            check.ValidUntil > DateTimeOffset.UtcNow &&
            check.ValidUntil > check.CheckedAt, "check.time",
            "an actual check with an explicit unexpired validity");
        var next = current.Body with { State = "checked", CorrectsRevision = current.Revision,
            Reason = "scoped_check", Review = check };
        // The revision is appended under the original actor, not the reviewer, so later owner
        // corrections still pass the actor match.
        var receipt = EvidenceAppend(db, tx, current.Id, checked(current.Revision + 1),
            current.CardId, current.Actor, next);
        tx.Commit();
        return receipt;
    }

    /// <summary>
    /// Projects each stored row against the given public document version and time, then applies
    /// conflict resolution. In history mode every revision is returned, and any revision below the
    /// highest for its evidence ID is shown as superseded with an unknown assessment.
    /// </summary>
    private static CatalogAttributeEvidenceView[] EvidenceViews(
        SqliteConnection db, SqliteTransaction tx, string cardId,
        LightweightCatalogDocument? document, int version, string? hash,
        DateTimeOffset now, bool history)
    {
        var rows = EvidenceRows(db, tx, cardId, history).ToArray();
        var views = rows.Select(r => EvidenceProject(db, tx, r, document, version, hash, now)).ToArray();
        if (history)
        {
            // For example, rows for one ID at revisions 1, 2 and 3 give a latest of 3, so the
            // views for 1 and 2 become superseded.
            var latest = rows.GroupBy(r => r.Id, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Max(r => r.Revision), StringComparer.Ordinal);
            for (var index = 0; index < views.Length; index++)
            {
                if (views[index].Revision < latest[views[index].EvidenceId])
                {
                    views[index] = views[index] with
                    {
                        State = "superseded",
                        Assessment = "unknown",
                        Reason = "read_latest_revision"
                    };
                }
            }
        }
        return ResolveCatalogEvidenceConflicts(views);
    }

    /// <summary>
    /// Groups supported/unsupported views by their encoded target with CatalogVersion set to 0, so
    /// conclusions from different catalog versions about the same target are compared. If a group
    /// holds both assessments, every view with that target, including ones already unknown, is set
    /// to unknown with reason conflicting_scoped_checks.
    /// </summary>
    internal static CatalogAttributeEvidenceView[] ResolveCatalogEvidenceConflicts(
        CatalogAttributeEvidenceView[] views)
    {
        var conflicts = views.Where(v => v.Assessment is "supported" or "unsupported")
            .GroupBy(v => Encode(v.Target with { CatalogVersion = 0 }), StringComparer.Ordinal)
            .Where(g => g.Select(v => v.Assessment).Distinct(StringComparer.Ordinal).Count() > 1)
            .Select(g => g.Key).ToHashSet(StringComparer.Ordinal);
        return views.Select(v => conflicts.Contains(Encode(v.Target with { CatalogVersion = 0 }))
            ? v with { Assessment = "unknown", Reason = "conflicting_scoped_checks" } : v).ToArray();
    }

    /// <summary>
    /// Returns null when there are no views, otherwise the hash of all encoded views, so any change
    /// to a view changes the token.
    /// </summary>
    private static string? EvidenceToken(CatalogAttributeEvidenceView[] views)
    {
        return views.Length == 0 ? null : Hash(Encode(views));
    }

    /// <summary>
    /// Keeps the views that apply to this row: the item must match, and a variant or offer in the
    /// target must match when present, so card-wide targets apply to every variant and offer row.
    /// Disagreements are grouped only by field and claim, so a variant-level and an item-level
    /// conclusion on the same field can conflict.
    /// </summary>
    private static LightweightCatalogRow EvidenceProjectRow(
        LightweightCatalogRow row,
        CatalogAttributeEvidenceView[] views)
    {
        var scoped = views.Where(v => v.Target.ItemId == row.ItemId &&
            (v.Target.VariantId is null || v.Target.VariantId == row.VariantId) &&
            (v.Target.OfferId is null || v.Target.OfferId == row.OfferId)).ToArray();
        var overlap = scoped.Where(v => v.Assessment is "supported" or "unsupported")
            .GroupBy(v => (v.Target.Field, v.Target.ClaimId))
            .Where(g => g.Select(v => v.Assessment).Distinct(StringComparer.Ordinal).Count() > 1)
            .Select(g => g.Key).ToHashSet();
        // A row with no applicable evidence is returned unchanged rather than with an empty array.
        return scoped.Length == 0 ? row : row with
        {
            AttributeEvidence = scoped.Select(v => overlap.Contains((v.Target.Field, v.Target.ClaimId))
                ? v with { Assessment = "unknown", Reason = "conflicting_scoped_checks" } : v).ToArray()
        };
    }

    /// <summary>
    /// Public reads use a deferred transaction and latest-only views, with a default page of 25.
    /// </summary>
    public CatalogAttributeEvidencePage ReadPublicCatalogAttributeEvidence(
        string cardId,
        string? after = null,
        int limit = 25)
    {
        using var db = store.Open();
        using var tx = db.BeginTransaction(deferred: true);
        return EvidencePage(db, tx, cardId, after, limit, false);
    }

    /// <summary>
    /// Owner reads require ownership of the card and include full revision history, with a default
    /// page of 100.
    /// </summary>
    public CatalogAttributeEvidencePage ReadOwnedCatalogAttributeEvidence(
        IntentAccountStore accounts,
        string actor,
        string cardId,
        string? after = null,
        int limit = 100)
    {
        accounts.RequireStore(store);
        using var db = store.Open();
        using var tx = db.BeginTransaction(deferred: true);
        LightweightCatalogOwner(db, tx, accounts, actor, cardId, false);
        return EvidencePage(db, tx, cardId, after, limit, true);
    }

    /// <summary>
    /// Returns without change when the domain is already present, even if no backup path is given.
    /// Otherwise the catalog evidence domain and a supported reader floor must already exist, the
    /// backup is taken, and the domain check is repeated inside the write transaction before the
    /// marker is added and the reader floor raised.
    /// </summary>
    public object InitializeCandidateEvidence(string absoluteNewBackup)
    {
        using (var probe = store.Open())
        {
            if (IntentReaderCompatibility.HasCandidateEvidenceDomain(probe, null))
            {
                return new { Changed = false };
            }
            if (!CatalogEvidenceReady(probe, null) || !IntentReaderCompatibility.SupportsFloor(
                    Scalar(probe, null, "SELECT v FROM meta WHERE k='intent_reader_floor'") as string))
            {
                throw Fault("candidate_evidence_dependency_missing",
                    "Initialize the original catalog evidence domain first.", 409);
            }
        }
        if (!Path.IsPathFullyQualified(absoluteNewBackup))
        {
            throw Fault("candidate_evidence_backup_required",
                "Use a new absolute consistent backup.", 400);
        }
        store.Backup(absoluteNewBackup);
        using var setup = store.Open();
        using var tx = setup.BeginTransaction();
        if (IntentReaderCompatibility.HasCandidateEvidenceDomain(setup, tx))
        {
            tx.Commit();
            return new { Changed = false };
        }
        // Plain insert of the domain marker, while the reader floor uses an upsert because that
        // key already exists.
        Run(setup, tx, "INSERT INTO meta(k,v) VALUES($k,'1')",
            ("$k", "pelnoro.candidate-evidence.v1"));
        Run(setup, tx,
            "INSERT INTO meta(k,v) VALUES('intent_reader_floor',$f) ON CONFLICT(k) DO UPDATE SET v=excluded.v",
            ("$f", "pelnoro.candidate-evidence.v1"));
        tx.Commit();
        return new { Changed = true };
    }

    /// <summary>
    /// The card ID is validated before the store is opened; a null result from the evidence lookup
    /// becomes a 404.
    /// </summary>
    public CandidateAttributeEvidence ReadPublicCandidateAttributeEvidence(
        string cardId,
        string? after = null,
        int limit = 25,
        string? snapshot = null)
    {
        if (string.IsNullOrEmpty(cardId) || !Rules.IdRegex().IsMatch(cardId))
        {
            throw Fault("candidate_evidence_query_invalid",
                "Use a public capability card ID.", 400);
        }
        using var db = store.Open();
        using var tx = db.BeginTransaction(deferred: true);
        return CandidateEvidenceAt(db, tx, cardId, DateTimeOffset.UtcNow, after, limit, snapshot)
            ?? throw Fault("not_found", "This public catalog evidence is unavailable.", 404);
    }

    /// <summary>
    /// Attaches the first page of evidence, at most 25 entries, with no cursor and no pinned
    /// snapshot.
    /// </summary>
    private CandidateRow WithCandidateAttributeEvidence(
        SqliteConnection db,
        SqliteTransaction tx,
        CandidateRow row,
        DateTimeOffset now)
    {
        return row with
        {
            AttributeEvidence = CandidateEvidenceAt(db, tx, row.CardId, now, null, 25, null)
        };
    }

    /// <summary>
    /// For each evidence binding recorded in the candidate artifact, recomputes the card's current
    /// evidence snapshot at one shared time; any missing result or differing snapshot aborts with a
    /// 409 so the artifact is not reused against changed evidence.
    /// </summary>
    private void RequireCandidateEvidenceScope(
        SqliteConnection db,
        SqliteTransaction tx,
        string root,
        string key,
        string sha)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var binding in CandidateArtifact.ReadEvidenceBindings(root, key, sha))
        {
            var current = CandidateEvidenceAt(db, tx, binding.CardId, now, null, 25, null);
            if (current is null || current.Snapshot != binding.Snapshot)
            {
                throw Fault("candidate_snapshot_evidence_changed",
                    "Referenced attribute evidence or source scope changed; explicitly create a new snapshot. Original files were preserved.",
                    409);
            }
        }
    }

    /// <summary>
    /// Returns null unless both catalog domains are ready, the independent parent is available and
    /// the card has a public catalog version. Otherwise it returns the token of the latest-only
    /// views, or null when there are none.
    /// </summary>
    private string? CandidateEvidenceSignalAt(
        SqliteConnection db, SqliteTransaction tx,
        string cardId, DateTimeOffset now)
    {
        if (!CatalogEvidenceReady(db, tx) || !LightweightCatalogReady(db, tx) ||
            !IndependentParentAvailable(db, tx, cardId) ||
            Scalar(db, tx,
                "SELECT public_version FROM intent_lightweight_catalogs WHERE service_id=$id",
                ("$id", cardId)) is null)
        {
            return null;
        }
        var document = EvidencePublicDocument(db, tx, cardId);
        var state = ReadSourcePublicState(db, tx, cardId, document.Version, now);
        // When the source's public state is unknown, the document's ValidUntil is replaced with
        // the Unix epoch, a time before any current time, before projection.
        var atResolution = EvidenceViews(db, tx, cardId,
            state.Unknown ? document.Document with { ValidUntil = DateTimeOffset.UnixEpoch } : document.Document,
            document.Version, document.Hash, now, false);
        return EvidenceToken(atResolution);
    }

    /// <summary>
    /// Copies the service's current version and status version into a change event stamped in
    /// round-trip "O" format; if no service has this ID the insert adds no row.
    /// </summary>
    private static void JournalCatalogAttributeEvidence(
        SqliteConnection db, SqliteTransaction tx, string cardId)
    {
        Run(db, tx,
            "INSERT INTO changes(service,version,status_version,event,at) SELECT id,version,status_version,'catalog_attribute_evidence_changed',$at FROM services WHERE id=$id",
            ("$at", DateTimeOffset.UtcNow.ToString("O")), ("$id", cardId));
    }

    /// <summary>
    /// A stored schema value of "1" returns unchanged. Any other value, or an existing snapshot
    /// table without the marker, stops with a 409 before a backup is taken.
    /// </summary>
    public object InitializeCandidateSnapshots(string backupPath)
    {
        using (var check = store.Open())
        {
            var schema = Scalar(check, null, "SELECT v FROM meta WHERE k=$k",
                ("$k", CandidateSchemaKey)) as string;
            if (schema == "1") return new { Changed = false, Version = 1 };
            if (schema is not null || Scalar(check, null,
                "SELECT 1 FROM sqlite_master WHERE type='table' AND name='candidate_snapshots'") is not null)
            {
                throw Fault("candidate_schema_unknown",
                    "Existing snapshot storage needs compatibility review; nothing was changed.", 409);
            }
        }
        if (!Path.IsPathFullyQualified(backupPath))
            throw Fault("candidate_backup_required", "An absolute new consistent-backup path is required.", 400);
        store.Backup(backupPath);
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        // Inside the write transaction only the meta key is checked again; if it appeared since
        // the first check, the migration stops rather than overwriting it.
        if (Scalar(db, tx, "SELECT v FROM meta WHERE k=$k",
            ("$k", CandidateSchemaKey)) is not null)
        {
            throw Fault("candidate_schema_race", "Snapshot migration changed; reopen without overwriting.", 409);
        }
        // Table, indexes and the schema marker are created in one transaction, so a failure leaves
        // neither behind.
        Run(db, tx, """
CREATE TABLE candidate_snapshots(
 snapshot_id TEXT PRIMARY KEY,owner_principal_id TEXT NOT NULL REFERENCES principals(principal_id),task_id TEXT NULL,
 query_hash TEXT NOT NULL,filter_json TEXT NOT NULL CHECK(json_valid(filter_json)),sort_mode TEXT NOT NULL,random_seed TEXT NULL,
 candidate_count INTEGER NOT NULL CHECK(candidate_count>=0),schema_version TEXT NOT NULL,artifact_key TEXT NOT NULL,
 artifact_sha256 TEXT NOT NULL,status TEXT NOT NULL,created_at TEXT NOT NULL,expires_at TEXT NULL);
CREATE INDEX candidate_snapshots_owner_created ON candidate_snapshots(owner_principal_id,created_at);
CREATE INDEX candidate_snapshots_task_created ON candidate_snapshots(task_id,created_at);
CREATE INDEX candidate_snapshots_status_expiry ON candidate_snapshots(status,expires_at);
""");
        Run(db, tx, "INSERT INTO meta(k,v) VALUES($k,'1')", ("$k", CandidateSchemaKey));
        tx.Commit();
        return new { Changed = true, Version = 1, BackupPath = backupPath };
    }
}
