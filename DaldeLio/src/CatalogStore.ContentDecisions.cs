/*
 * Records and applies text-content decisions for catalog objects inside a caller's SQLite
 * transaction, and creates the cooperation tables. DecideContent is the single writer: it reads
 * the prior state row, advances its counters, inserts an immutable decision row, upserts the state
 * row and, for cards, opens and completes a publication review. The tracking, check and projection
 * helpers first test ContentModerationReady and pass everything through unchanged when it is
 * false, so they add no rule before content review is enabled. ProcessIndependentContentBatch runs
 * in its own transaction: first it re-decides overdue provisional decisions, then it resumes a
 * migration cursor kept in the meta table. InitializeCooperations creates its tables and indexes,
 * adds columns that older databases lack, and backfills summary rows.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace DaldeLio;
#pragma warning disable CA1707

public sealed partial class CatalogStore
{
    /// <summary>
    /// Writes one decision for a source revision and returns it as re-read from the tables. With no
    /// prior state row, generation and version both become 1 and the deadline is time plus 7 days;
    /// an existing row with generation 3 yields 4. The upsert never overwrites first_seen_at or
    /// deadline_at, so the deadline stays fixed at the first decision. Example: first decided at T,
    /// decided again at T+8 days, so the stored deadline T+7 is past and terminal is forced true.
    /// </summary>
    private static ContentDisposition DecideContent(
        SqliteConnection db,
        SqliteTransaction tx,
        ContentObjectSource source,
        PublicationPolicyDecision outcome,
        string? corrects = null,
        bool terminal = false,
        DateTimeOffset? now = null,
        string decisionSource = "bounded_local_rules"
    )
    {
        var time = PublicationNow(now);
        // These stay null when no state row exists yet, and the ??= steps below then seed them
        // from the current time.
        string? hash = null,
            first = null,
            deadline = null;
        long generation = 0;
        var version = 0;
        using (
            var command = Store.Cmd(
                db,
                "SELECT content_hash,generation,version,first_seen_at,deadline_at FROM content_object_state WHERE kind=$kind AND object_id=$id AND revision=$v",
                ("$kind", source.Kind),
                ("$id", source.ObjectId),
                ("$v", source.Revision)
            )
        )
        {
            command.Transaction = tx;
            using var reader = command.ExecuteReader();
            if (reader.Read())
            {
                hash = reader.GetString(0);
                generation = reader.GetInt64(1);
                version = reader.GetInt32(2);
                first = reader.GetString(3);
                deadline = reader.GetString(4);
            }
        }
        generation++;
        version++;
        first ??= PublicationTime(time);
        deadline ??= PublicationTime(time.AddDays(7));
        // A passed deadline makes any decision final, even if the caller passed terminal false.
        terminal |= PublicationDate(deadline) <= time;
        var visible = outcome.Decision is "allow" or "allow_with_notice";
        // A final decision on a provisional outcome is recorded under a degraded reason and no
        // longer under the outcome's own code.
        var reason =
            terminal && outcome.Provisional ? "degraded_text_allow" : outcome.ReasonCode;
        // Only cards carry a publication review; the returned review id, or null, is stored in
        // card_review_id and checked later by ContentCardReviewAllowed.
        var review =
            source.Kind == "card" ? ApplyCardContentDecision(db, tx, source, outcome, time) : null;
        var id = Id("content-decision-");
        // needs_supplement is 0 for final decisions, and deadline_at is set only for visible,
        // non-final, provisional outcomes. Those rows are what the batch later selects as overdue.
        Run(
            db,
            tx,
            "INSERT INTO content_object_decisions(decision_id,kind,object_id,revision,content_hash,generation,decision,reason_code,technical_state,policy_version,scope,source,locations_json,needs_supplement,deadline_at,corrects_decision_id,card_review_id,created_at)\r\nVALUES($d,$kind,$id,$v,$hash,$g,$decision,$reason,$technical,$policy,'public_text_only',$source,$locations,$needs,$until,$corrects,$review,$now)",
            ("$d", id),
            ("$kind", source.Kind),
            ("$id", source.ObjectId),
            ("$v", source.Revision),
            ("$hash", source.ContentHash),
            ("$g", generation),
            ("$decision", outcome.Decision),
            ("$reason", reason),
            ("$technical", outcome.TechnicalState),
            ("$policy", "pelnoro.content-policy.v2.2-text.1"),
            ("$source", decisionSource),
            ("$locations", Encode(outcome.Locations)),
            ("$needs", terminal || !outcome.NeedsSupplement ? 0 : 1),
            ("$until", visible && !terminal && outcome.Provisional ? deadline : null),
            ("$corrects", corrects),
            ("$review", review),
            ("$now", PublicationTime(time))
        );
        // On conflict only the hash, scope, generation, version and decision pointer change;
        // appeal_count is written as 0 only for a new row.
        Run(
            db,
            tx,
            "INSERT INTO content_object_state(kind,object_id,revision,content_hash,public_scope,generation,version,decision_id,first_seen_at,deadline_at,appeal_count)\r\nVALUES($kind,$id,$v,$hash,$scope,$g,$version,$decision,$first,$deadline,0)\r\nON CONFLICT(kind,object_id,revision) DO UPDATE SET content_hash=$hash,public_scope=$scope,generation=$g,version=$version,decision_id=$decision",
            ("$kind", source.Kind),
            ("$id", source.ObjectId),
            ("$v", source.Revision),
            ("$hash", source.ContentHash),
            ("$scope", source.PublicScope ? 1 : 0),
            ("$g", generation),
            ("$version", version),
            ("$decision", id),
            ("$first", first),
            ("$deadline", deadline)
        );
        // The null-forgiving read relies on the two inserts above having just made a current
        // decision for this source.
        var disclosure = ContentDecision(db, tx, source, time)!;
        ApplyIndependentContentDisposition(db, tx, source, disclosure);
        return disclosure;
    }

    /// <summary>
    /// Keeps an object's moderation state in step with its public visibility. A missing or
    /// non-public source withdraws every public revision of the kind and id, since that update has
    /// no revision filter. An existing decision is kept, so repeated calls write nothing new.
    /// Otherwise the object is evaluated and decided once.
    /// </summary>
    internal static void TrackIndependentContentObject(
        SqliteConnection db,
        SqliteTransaction tx,
        string kind,
        string id
    )
    {
        if (!ContentModerationReady(db, tx))
            return;
        var source = ReadIndependentContentSource(db, tx, kind, id);
        if (source is null || !source.PublicScope)
        {
            Run(
                db,
                tx,
                "UPDATE content_object_state SET public_scope=0,generation=generation+1,version=version+1 WHERE kind=$kind AND object_id=$id AND public_scope=1",
                ("$kind", kind),
                ("$id", id)
            );
            return;
        }
        if (ContentDecision(db, tx, source) is not null)
            return;
        _ = DecideContent(db, tx, source, EvaluateContent(source));
    }

    internal static bool IndependentContentAllowed(
        SqliteConnection db,
        SqliteTransaction tx,
        string kind,
        string id
    )
    {
        // With review disabled everything is allowed, but a missing source is refused below.
        if (!ContentModerationReady(db, tx))
            return true;
        var source = ReadIndependentContentSource(db, tx, kind, id);
        return source is not null && IndependentContentAllowed(db, tx, source);
    }

    /// <summary>
    /// A recorded decision's Eligible flag wins. With none recorded, a fresh evaluation decides but
    /// is not stored, so the answer can change without any write.
    /// </summary>
    internal static bool IndependentContentAllowed(
        SqliteConnection db,
        SqliteTransaction tx,
        ContentObjectSource source
    )
    {
        if (!ContentModerationReady(db, tx))
            return true;
        if (!source.PublicScope)
            return false;
        var decision = ContentDecision(db, tx, source);
        return decision is not null
            ? decision.Eligible
            : EvaluateContent(source).Decision is "allow" or "allow_with_notice";
    }

    internal static JsonObject IndependentPublicProjection(
        SqliteConnection db,
        SqliteTransaction tx,
        string kind,
        string id,
        JsonObject body
    )
    {
        // With review disabled the body is returned as given, without the text projection or the
        // eligibility block.
        if (!ContentModerationReady(db, tx))
            return body;
        if (!IndependentContentAllowed(db, tx, kind, id))
            throw Fault("not_found", "This public object is unavailable.", 404);
        // The body goes through JSON text so that PublicationTextProjection can act on it, and the
        // output is parsed back into a new object.
        var result = JsonNode
            .Parse(PublicationTextProjection(body.ToJsonString(Json.Options), true))!
            .AsObject();
        // Non-null here because the allowed check above returned true only for an existing source
        // in this same transaction.
        var source = ReadIndependentContentSource(db, tx, kind, id)!;
        var decision = ContentDecision(db, tx, source);
        // Objects with no recorded decision report allow_with_notice with a legacy reason. Example
        // path: kind card, id x1, revision 3 gives /content-review/card/x1?revision=3.
        result["content_eligibility"] = JsonSerializer.SerializeToNode(
            new
            {
                target = source.Target,
                decision = decision?.Decision ?? "allow_with_notice",
                reason_code = decision?.ReasonCode ?? "legacy_provisional",
                technical_state = decision?.TechnicalState ?? "unavailable",
                policy_version = "pelnoro.content-policy.v2.2-text.1",
                scope = "public_text_only",
                needs_supplement = false,
                supplement_path = "/content-review/" + source.Kind + "/" + source.ObjectId + "?revision=" + source.Revision,
            },
            Json.Options
        );
        return result;
    }

    /// <summary>
    /// Does at most limit units of work in one committed transaction, counting overdue re-decisions
    /// first and migration candidates next. A fault thrown before Commit leaves every write
    /// uncommitted.
    /// </summary>
    public ContentModerationBatch ProcessIndependentContentBatch(
        int limit = 32,
        DateTimeOffset? now = null
    )
    {
        if (limit is < 1 or > 32)
            throw Fault("content_batch_invalid", "Use a batch from 1 to 32.", 400);
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        if (!ContentModerationReady(db, tx))
            throw Fault("content_not_initialized", "Content review is not enabled.", 409);
        var time = PublicationNow(now);
        var processed = 0;
        // Overdue means public, still needing a supplement, and past the deadline. The order by
        // key makes runs repeatable when more than limit rows are due.
        var due = new List<(string Kind, string ObjectId, int Revision)>();
        using (
            var command = Store.Cmd(
                db,
                "SELECT s.kind,s.object_id,s.revision FROM content_object_state s JOIN content_object_decisions d ON d.decision_id=s.decision_id WHERE s.public_scope=1 AND d.needs_supplement=1 AND julianday(d.deadline_at)<=julianday($now) ORDER BY s.kind,s.object_id,s.revision LIMIT $limit",
                ("$now", PublicationTime(time)),
                ("$limit", limit)
            )
        )
        {
            command.Transaction = tx;
            using var reader = command.ExecuteReader();
            while (reader.Read())
                due.Add((reader.GetString(0), reader.GetString(1), reader.GetInt32(2)));
        }
        // Rows are buffered first so that the reader is closed before the loop writes to the same
        // tables.
        foreach (var item in due)
        {
            var source = ContentSource(db, tx, item.Kind, item.ObjectId, item.Revision);
            // A source that vanished or went private is hidden instead of decided. Unlike the
            // tracking path, version is not bumped here.
            if (source is null || !source.PublicScope)
            {
                Run(
                    db,
                    tx,
                    "UPDATE content_object_state SET public_scope=0,generation=generation+1 WHERE kind=$kind AND object_id=$id AND revision=$v",
                    ("$kind", item.Kind),
                    ("$id", item.ObjectId),
                    ("$v", item.Revision)
                );
                processed++;
                continue;
            }
            var current = ContentDecision(db, tx, source, time);
            var outcome = EvaluateContent(source);
            // Re-decides as final and links the new row to the one it replaces through corrects.
            _ = DecideContent(db, tx, source, outcome, current?.DecisionId, true, time);
            processed++;
        }
        // A missing meta row gives null, which is not "end", so the migration starts from the
        // first candidate.
        var after = Scalar(
            db,
            tx,
            "SELECT v FROM meta WHERE k='content_migration_after'"
        ) as string;
        var moreMigration = false;
        string? nextAfter = after;
        // Migration only uses budget the overdue pass left. Example: with limit 32 and 10 due, up
        // to 22 candidates are read.
        if (after != "end" && processed < limit)
        {
            var (calls, next) = IndependentContentCandidates(
                db,
                tx,
                after,
                limit - processed
            );
            foreach (var call in calls)
            {
                // Candidates that already have a decision are skipped but still count toward
                // processed.
                if (ContentDecision(db, tx, call, time) is null)
                    _ = DecideContent(db, tx, call, EvaluateContent(call), null, false, time);
                processed++;
            }
            nextAfter = next;
            moreMigration = nextAfter is not null;
            // A null next cursor is stored as the "end" sentinel, which stops later runs from
            // migrating again.
            Run(
                db,
                tx,
                "INSERT INTO meta(k,v) VALUES('content_migration_after',$after) ON CONFLICT(k) DO UPDATE SET v=$after",
                ("$after", nextAfter ?? "end")
            );
        }
        // A full overdue batch may leave more due rows, so it also reports more work even when the
        // migration is finished.
        moreMigration |= due.Count == limit;
        tx.Commit();
        return new(processed, moreMigration, nextAfter);
    }

    /// <summary>
    /// Reads a bound target's current decision in a deferred transaction that is never committed. A
    /// target with no decision reports decision null and reason legacy_unrecorded. supplement_after
    /// lists the two follow-up routes.
    /// </summary>
    public JsonObject ReadContentEligibility(ContentTarget target)
    {
        using var db = store.Open();
        using var tx = db.BeginTransaction(true);
        if (!ContentModerationReady(db, tx))
            throw Fault("content_not_initialized", "Content review is not enabled.", 409);
        var source = BoundContent(db, tx, target);
        var decision = ContentDecision(db, tx, source);
        return JsonSerializer.SerializeToNode(
                new
                {
                    target = source.Target,
                    decision = decision?.Decision,
                    reason_code = decision?.ReasonCode ?? "legacy_unrecorded",
                    technical_state = decision?.TechnicalState ?? "unavailable",
                    scope = "public_text_only",
                    needs_supplement = false,
                    supplement_after = new[]
                    {
                        "report_specific_evidence",
                        "author_appeal_or_contributor_request_review",
                    },
                },
                Json.Options
            )!
            .AsObject();
    }

    public JsonObject ReadCurrentContentTarget(
        string kind,
        string id,
        int? revision = null
    )
    {
        // The id is checked before any connection is opened.
        PublicationId(id);
        using var db = store.Open();
        using var tx = db.BeginTransaction(true);
        if (!ContentModerationReady(db, tx))
            throw Fault("content_not_initialized", "Content review is not enabled.", 409);
        // For a card with no revision given, the resolved publication revision is used only when
        // it is eligible; otherwise revision stays null for ContentSource.
        if (kind == "card" && revision is null)
        {
            var current = ResolvePublicationRevision(db, tx, id);
            if (current is not null && current.Eligible)
                revision = current.Revision;
        }
        var source = ContentSource(db, tx, kind, id, revision);
        if (source is null || !source.PublicScope)
            throw Fault("not_found", "This public object is unavailable.", 404);
        var decision = ContentDecision(db, tx, source);
        // Cards fall back to their latest publication review for each field the content decision
        // lacks.
        var review = kind == "card"
            ? PublicationLatestReview(db, tx, id, source.Revision)
            : null;
        return JsonSerializer.SerializeToNode(
                new
                {
                    target = source.Target,
                    decision = decision?.Decision ?? review?.Decision,
                    reason_code =
                        decision?.ReasonCode ?? review?.ReasonCode ?? "legacy_unrecorded",
                    technical_state =
                        decision?.TechnicalState ?? review?.TechnicalState ?? "unavailable",
                    scope = "public_text_only",
                    needs_supplement = false,
                },
                Json.Options
            )!
            .AsObject();
    }

    /// <summary>
    /// Mirrors a content decision into card publication state and returns the completed review id.
    /// It returns null, writing nothing, when the card has no current or state record, is private
    /// or invalid, or its policy-bound hash differs from the decided content.
    /// </summary>
    private static string? ApplyCardContentDecision(
        SqliteConnection db,
        SqliteTransaction tx,
        ContentObjectSource source,
        PublicationPolicyDecision outcome,
        DateTimeOffset now
    )
    {
        var current = PublicationReadCurrent(db, tx, source.ObjectId);
        var state = PublicationReadState(db, tx, source.ObjectId);
        if (current is null || state is null || !current.PublicScope || !current.SourceValid)
            return null;
        var bound = PublicationPolicyBound(
            db,
            tx,
            source.ObjectId,
            source.Revision
        );
        if (bound is null || bound.Hash != source.ContentHash)
            return null;
        var generation = state.Generation;
        // Only a decision on the current revision bumps the eligibility generation; older
        // revisions reuse the stored generation.
        if (current.Revision == source.Revision)
        {
            generation++;
            Run(
                db,
                tx,
                "UPDATE publication_eligibility_state SET generation=$g,version=version+1 WHERE service_id=$id",
                ("$g", generation),
                ("$id", source.ObjectId)
            );
        }
        // The review task is created and completed at the same instant, with the fixed text policy
        // version.
        var review = PublicationCreateTask(
            db,
            tx,
            bound,
            generation,
            "pelnoro.content-policy.v2.2-text.1",
            0,
            now,
            now
        );
        var visible = outcome.Decision is "allow" or "allow_with_notice";
        Run(
            db,
            tx,
            "UPDATE publication_eligibility_reviews SET decision=$decision,reason_code=$reason,technical_state=$technical,completed_at=$now,version=version+1 WHERE review_id=$review",
            ("$decision", outcome.Decision),
            (
                "$reason",
                visible ? "content_recheck_text_allow" : outcome.ReasonCode
            ),
            ("$technical", outcome.TechnicalState),
            ("$now", PublicationTime(now)),
            ("$review", review.ReviewId)
        );
        // Publishing needs the revision to be current or already published, and never moves the
        // published revision backwards. Example: published 5, deciding 4 changes nothing; current
        // 6, deciding 6 publishes 6.
        if (visible)
        {
            Run(
                db,
                tx,
                "UPDATE publication_eligibility_state SET published_revision=$v,published_review_id=$review,version=version+1,updated_at=$now WHERE service_id=$id AND (current_revision=$v OR published_revision=$v) AND (published_revision IS NULL OR published_revision<=$v)",
                ("$v", source.Revision),
                ("$review", review.ReviewId),
                ("$now", PublicationTime(now)),
                ("$id", source.ObjectId)
            );
        }
        else
        {
            // A blocking decision unpublishes only when this revision is the published one.
            Run(
                db,
                tx,
                "UPDATE publication_eligibility_state SET published_revision=NULL,published_review_id=NULL,version=version+1,updated_at=$now WHERE service_id=$id AND published_revision=$v",
                ("$now", PublicationTime(now)),
                ("$id", source.ObjectId),
                ("$v", source.Revision)
            );
        }
        return review.ReviewId;
    }

    /// <summary>
    /// Confirms a card review is still backed by an allowing content decision. Generation, hash,
    /// review id and policy must all match the current state. Any later generation bump therefore
    /// invalidates the review, and so does a deadline that has passed by SQLite's current time.
    /// </summary>
    internal static bool ContentCardReviewAllowed(
        SqliteConnection db,
        SqliteTransaction tx,
        PublicationReviewTask review
    )
    {
        return ContentModerationReady(db, tx)
        && Scalar(
            db,
            tx,
            "SELECT 1 FROM content_object_state s JOIN content_object_decisions d ON d.decision_id=s.decision_id WHERE s.kind='card' AND s.object_id=$id AND s.revision=$v AND s.content_hash=$hash AND s.public_scope=1 AND d.generation=s.generation AND d.card_review_id=$review AND d.content_hash=s.content_hash AND d.policy_version=$policy AND d.decision IN('allow','allow_with_notice') AND (d.deadline_at IS NULL OR julianday(d.deadline_at)>julianday('now'))",
            ("$id", review.ServiceId),
            ("$v", review.Revision),
            ("$hash", review.ContentHash),
            ("$review", review.ReviewId),
            ("$policy", review.PolicyVersion)
        )
        is not null;
    }

    private static void InitializeCooperations(SqliteConnection db, SqliteTransaction tx)
    {
        // IF NOT EXISTS lets this run on every start. The partial unique index allows one active
        // result_reported fact per cooperation and actor.
        Run(
            db,
            tx,
            "CREATE TABLE IF NOT EXISTS catalog_cooperations(id TEXT PRIMARY KEY,service_id TEXT NOT NULL REFERENCES services(id),service_revision INTEGER NOT NULL,owner TEXT NOT NULL,provider TEXT,context TEXT NOT NULL,need_summary TEXT NOT NULL,created_at TEXT NOT NULL,revision INTEGER NOT NULL,public_id TEXT NOT NULL UNIQUE,approved_summary TEXT);\r\nCREATE INDEX IF NOT EXISTS catalog_cooperation_owner ON catalog_cooperations(owner,created_at);\r\nCREATE INDEX IF NOT EXISTS catalog_cooperation_service ON catalog_cooperations(service_id,context,service_revision);\r\nCREATE TABLE IF NOT EXISTS catalog_facts(seq INTEGER PRIMARY KEY AUTOINCREMENT,id TEXT NOT NULL UNIQUE,cooperation_id TEXT NOT NULL REFERENCES catalog_cooperations(id) ON DELETE CASCADE,actor TEXT NOT NULL,role TEXT NOT NULL,source TEXT NOT NULL,kind TEXT NOT NULL,outcome TEXT,occurred_at TEXT NOT NULL,received_at TEXT NOT NULL,summary TEXT NOT NULL,revision INTEGER NOT NULL,digest TEXT NOT NULL,supersedes TEXT,active INTEGER NOT NULL);\r\nCREATE UNIQUE INDEX IF NOT EXISTS catalog_one_current_result ON catalog_facts(cooperation_id,actor) WHERE kind='result_reported' AND active=1;\r\nCREATE TABLE IF NOT EXISTS catalog_confirmations(seq INTEGER PRIMARY KEY AUTOINCREMENT,id TEXT NOT NULL UNIQUE,cooperation_id TEXT NOT NULL REFERENCES catalog_cooperations(id) ON DELETE CASCADE,target TEXT NOT NULL REFERENCES catalog_facts(id) ON DELETE CASCADE,actor TEXT NOT NULL,role TEXT NOT NULL,target_revision INTEGER NOT NULL,target_digest TEXT NOT NULL,agree INTEGER NOT NULL,at TEXT NOT NULL);\r\nCREATE TABLE IF NOT EXISTS catalog_public_summaries(id TEXT PRIMARY KEY,cooperation_id TEXT NOT NULL REFERENCES catalog_cooperations(id) ON DELETE CASCADE,owner TEXT NOT NULL,revision INTEGER NOT NULL,digest TEXT NOT NULL,payload TEXT NOT NULL,status TEXT NOT NULL,reviewer TEXT,reason TEXT);"
        );
        var existing = new HashSet<string>();
        // Column 1 of table_info is the column name; it is used to add columns missing from older
        // tables.
        using (var columns = Store.Cmd(db, "PRAGMA table_info(catalog_public_summaries)"))
        {
            columns.Transaction = tx;
            using var reader = columns.ExecuteReader();
            while (reader.Read())
                existing.Add(reader.GetString(1));
        }
        if (!existing.Contains("basis_json"))
            Run(
                db,
                tx,
                "ALTER TABLE catalog_public_summaries ADD COLUMN basis_json TEXT"
            );
        if (!existing.Contains("public_payload"))
            Run(
                db,
                tx,
                "ALTER TABLE catalog_public_summaries ADD COLUMN public_payload TEXT"
            );
        // Open summaries for an outdated cooperation revision are retired, preview becoming
        // superseded_preview and pending becoming superseded.
        Run(
            db,
            tx,
            "UPDATE catalog_public_summaries SET status=CASE WHEN status='preview' THEN 'superseded_preview' ELSE 'superseded' END WHERE status IN('preview','pending') AND revision<>(SELECT revision FROM catalog_cooperations WHERE id=cooperation_id)"
        );
        var candidates = new List<(
            string Id,
            string Cooperation,
            string Payload
        )>();
        using (
            var command = Store.Cmd(
                db,
                "SELECT p.id,p.cooperation_id,p.payload FROM catalog_public_summaries p JOIN catalog_cooperations c ON c.id=p.cooperation_id WHERE p.basis_json IS NULL AND p.revision=c.revision AND p.status IN('preview','pending','approved')"
            )
        )
        {
            command.Transaction = tx;
            using var reader = command.ExecuteReader();
            while (reader.Read())
                candidates.Add(
                    (reader.GetString(0), reader.GetString(1), reader.GetString(2))
                );
        }
        foreach (var item in candidates)
        {
            var coop = Header(db, tx, item.Cooperation);
            // A basis is backfilled only where a fresh summary still encodes to the stored
            // payload; mismatched rows are left without a basis.
            if (Encode(SafeSummary(db, tx, coop)) != item.Payload)
                continue;
            var basis = Encode(SummaryScope(db, tx, coop));
            // public_payload is filled only for approved rows; previews and pending rows get NULL.
            Run(
                db,
                tx,
                "UPDATE catalog_public_summaries SET basis_json=$b,public_payload=CASE WHEN status='approved' THEN payload ELSE NULL END WHERE id=$id",
                ("$b", basis),
                ("$id", item.Id)
            );
        }
    }

    /// <summary>
    /// Loads a cooperation by id. A null actor skips the access check; otherwise the actor must be
    /// the owner or the provider. The positional reads follow the CREATE TABLE column order in
    /// InitializeCooperations.
    /// </summary>
    private static Cooperation Header(
        SqliteConnection db,
        SqliteTransaction tx,
        string id,
        string? actor = null
    )
    {
        using var command = Store.Cmd(
            db,
            "SELECT * FROM catalog_cooperations WHERE id=$id AND ($a IS NULL OR owner=$a OR provider=$a)",
            ("$id", id),
            ("$a", actor)
        );
        command.Transaction = tx;
        using var reader = command.ExecuteReader();
        if (!reader.Read())
            throw Fault("not_found", "记录不可用。", 404);
        return new(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetInt32(2),
            reader.GetString(3),
            reader.IsDBNull(4) ? null : reader.GetString(4),
            reader.GetString(5),
            reader.GetString(6),
            DateTimeOffset.Parse(reader.GetString(7)),
            reader.GetInt32(8),
            reader.GetString(9),
            reader.IsDBNull(10) ? null : reader.GetString(10)
        );
    }

    /// <summary>
    /// A non-owner gets the same not_found fault as a missing record.
    /// </summary>
    private static void Owner(Cooperation coop, string actor)
    {
        if (coop.Owner != actor)
            throw Fault("not_found", "记录不可用。", 404);
    }
}

#pragma warning restore CA1707
