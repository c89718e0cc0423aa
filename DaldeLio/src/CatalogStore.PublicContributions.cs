/*
 * Runs the text-only publication policy over public catalog cards and sets up the tables for
 * public contributions. Review work comes in through ApplyPublicationPolicy for a single review or
 * ProcessPublicationPolicyBatch for due reviews, and both reach PublicationApplyPolicy. That
 * method first rebuilds the exact stored revision body through PublicationPolicyBound, then
 * records a decision, a policy check row and the published revision. Each public entry point opens
 * its own connection and one transaction and commits it before returning. The small Public*
 * helpers at the end read and bound-check fields of incoming JSON requests.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace DaldeLio;

public sealed partial class CatalogStore
{
    internal bool ReadArchivedBodyHistory { get; set; }

    /// <summary>
    /// Rebuilds the body of one stored revision for policy review, or returns null when the service
    /// is out of public scope or invalid, the revision's card type differs from the current one,
    /// the historical scope check fails, the body is missing or its hash no longer matches. Archive
    /// revisions read the body from public_capability_revisions and native ones use LegacyCardJson.
    /// The returned record has both flags set to true and carries the rebuilt body as its raw body.
    /// </summary>
    private static PublicationCurrent? PublicationPolicyBound(SqliteConnection db, SqliteTransaction tx, string id, int revision)
    {
        PublicationCurrent? current = PublicationReadCurrent(db, tx, id);
        if (current is null || !current.PublicScope || !current.SourceValid) return null;
        PublicationRevision? stored = PublicationReadRevision(db, tx, id, revision);
        if (stored is null || stored.CardType != current.CardType
            || !PublicationHistoricalScope(db, tx, id, revision, stored.CardType, stored.Source))
            return null;
        string? body = stored.Source == "archive"
            ? Scalar(db, tx, "SELECT body_json FROM public_capability_revisions WHERE service_id=$id AND version=$v",
                ("$id", id), ("$v", revision)) as string
            : stored.Source == "native" ? stored.LegacyCardJson : null;
        if (body == null) return null;
        try
        {
            // Native and archive bodies use different hash functions. A JsonException thrown while
            // hashing counts as a mismatch, so a malformed body gives null instead of an
            // exception.
            if ((stored.Source == "native" ? PublicationNativeContentHash(body) : Hash(body)) != stored.Hash) return null;
        }
        catch (JsonException)
        {
            return null;
        }
        if (stored.Source == "native")
        {
            // For a native revision, the signed record is taken from the newest upsert entry for
            // that exact revision, chosen by the highest cursor.
            string? jws = Scalar(db, tx,
                "SELECT record_jws FROM directory_sync WHERE id=$id AND kind='upsert' AND revision=$v ORDER BY cursor DESC LIMIT 1",
                ("$id", id), ("$v", revision)) as string;
            string? signedRecord = null;
            if (jws != null)
            {
                // A compact JWS has three dot-separated parts, and the payload is the middle one.
                // Any other count rejects the whole revision.
                string[] parts = jws.Split('.');
                if (parts.Length != 3) return null;
                try
                {
                    // Converts the base64url alphabet to standard base64 so that
                    // Convert.FromBase64String accepts it.
                    string payload = parts[1].Replace('-', '+').Replace('_', '/');
                    // Restores the padding that base64url drops, up to the next multiple of four.
                    // For example, a 10-character payload becomes (10+3)/4*4 = 12 characters, with
                    // two '=' added.
                    payload = payload.PadRight((payload.Length + 3) / 4 * 4, '=');
                    using JsonDocument document = JsonDocument.Parse(Convert.FromBase64String(payload));
                    // Only the raw "record" property of the decoded payload is kept. A missing
                    // property, bad base64 or bad JSON all make the revision unavailable.
                    signedRecord = document.RootElement.GetProperty("record").GetRawText();
                }
                catch (Exception ex) when (ex is FormatException or JsonException or KeyNotFoundException or InvalidOperationException)
                {
                    return null;
                }
            }
            else if (revision == current.Revision)
            {
                // With no signed entry, the current revision falls back to the card JSON in
                // directory_records. Older revisions then carry no signed record.
                signedRecord = Scalar(db, tx, "SELECT card_json FROM directory_records WHERE id=$id AND revision=$v",
                    ("$id", id), ("$v", revision)) as string;
            }
            JsonObject card = JsonNode.Parse(body)!.AsObject();
            if (signedRecord != null) card["signed_public_record"] = JsonNode.Parse(signedRecord);
            // Contract details come from the live service tables, so they are attached only when
            // reviewing the current revision and never to historical ones.
            if (revision == current.Revision)
            {
                using SqliteCommand command = Store.Cmd(db,
                    "SELECT p.profile,io.input_contract,io.output_contract,v.policy_json FROM services s LEFT JOIN service_details p ON p.id=s.id LEFT JOIN service_io io ON io.id=s.id LEFT JOIN service_verification v ON v.id=s.id WHERE s.id=$id",
                    ("$id", id));
                command.Transaction = tx;
                using SqliteDataReader reader = command.ExecuteReader();
                if (reader.Read())
                {
                    var details = new JsonObject();
                    // The names follow the SELECT column order by index. Columns that are NULL are
                    // left out of the details object instead of being stored as null.
                    string[] names = { "profile", "input_contract", "output_contract", "verification_policy" };
                    for (int i = 0; i < names.Length; i++)
                        if (!reader.IsDBNull(i)) details[names[i]] = JsonNode.Parse(reader.GetString(i));
                    card["public_contract_details"] = details;
                }
            }
            // The native body handed to the policy is the re-serialized card with the attachments
            // added, so it no longer matches the stored hash input.
            body = card.ToJsonString(Json.Options);
        }
        return new PublicationCurrent(id, revision, stored.Hash, stored.CardType, true, true, stored.Source, stored.LegacyCardJson, body, false);
    }

    /// <summary>
    /// Applies the policy to one review under optimistic concurrency. The caller must pass the
    /// review version it last read, and a mismatch fails with 409 before anything is evaluated.
    /// </summary>
    internal PublicationReviewResult ApplyPublicationPolicy(string reviewId, int expectedVersion, ModerationSignals? signals = null,
        string technicalState = "unavailable", DateTimeOffset? now = null)
    {
        using SqliteConnection db = store.Open();
        using SqliteTransaction tx = db.BeginTransaction();
        RequirePublicationReady(db, tx);
        if (!PublicationPolicyReady(db, tx))
            throw Fault("publication_policy_not_initialized", "The local policy extension is not enabled.", 409);
        PublicationReviewTask task = PublicationReadTask(db, tx, reviewId) ?? throw Fault("not_found", "Review unavailable.", 404);
        if (task.Version != expectedVersion)
            throw Fault("publication_review_version_conflict", "Read the current review version.", 409);
        DateTimeOffset at = PublicationNow(now);
        PublicationCurrent? current = PublicationReadCurrent(db, tx, task.ServiceId);
        PublicationState? state = PublicationReadState(db, tx, task.ServiceId);
        // The review must still describe the current revision, content hash and generation.
        // Otherwise it is reported as stale and nothing is evaluated.
        if (current is null || state is null || !current.PublicScope || !current.SourceValid
            || current.Revision != task.Revision || current.Hash != task.ContentHash || state.Generation != task.Generation)
        {
            tx.Commit();
            return new PublicationReviewResult(task, false, "stale_review");
        }
        // Only queued or running reviews are evaluated. Any other technical state means a decision
        // has already been recorded.
        if (task.TechnicalState is not ("queued" or "running"))
        {
            tx.Commit();
            return new PublicationReviewResult(task, false, "already_completed");
        }
        bool initialChecked = Scalar(db, tx,
            "SELECT 1 FROM publication_policy_checks WHERE service_id=$id AND revision=$v AND phase='initial' AND policy_version=$policy",
            ("$id", task.ServiceId), ("$v", task.Revision), ("$policy", "pelnoro.content-policy.v2.2-text.1")) != null;
        // Picks the phase. A review at or past its deadline is "expiry", one with an earlier
        // initial check for this revision and policy version is "supplement", and anything else is
        // "initial".
        PublicationReviewResult result = PublicationApplyPolicy(db, tx, task, at,
            at >= task.DeadlineAt ? "expiry" : initialChecked ? "supplement" : "initial", signals, technicalState);
        tx.Commit();
        return result;
    }

    /// <summary>
    /// Evaluates one review and writes its outcome in three steps: the review row, a new policy
    /// check row, and the service's published revision. The update on the review row matches on
    /// task.Version, so a concurrent change leaves that row untouched.
    /// </summary>
    private static PublicationReviewResult PublicationApplyPolicy(SqliteConnection db, SqliteTransaction tx, PublicationReviewTask task,
        DateTimeOffset now, string phase, ModerationSignals? signals = null, string technical = "unavailable")
    {
        // Looks for an earlier check with the same service, revision, hash, policy version and
        // phase, so the same content is not evaluated twice in one phase.
        string? processedReview = Scalar(db, tx,
            "SELECT review_id FROM publication_policy_checks WHERE service_id=$id AND revision=$v AND content_hash=$hash AND policy_version=$policy AND phase=$phase",
            ("$id", task.ServiceId), ("$v", task.Revision), ("$hash", task.ContentHash),
            ("$policy", "pelnoro.content-policy.v2.2-text.1"), ("$phase", phase)) as string;
        if (processedReview != null)
        {
            // If the earlier check belongs to this same review, it is returned unchanged. If it
            // belongs to another review, this review is put on hold with reason
            // review_already_processed, but only while it is still queued.
            if (processedReview == task.ReviewId)
                return new PublicationReviewResult(PublicationReadTask(db, tx, processedReview), false, "already_processed");
            Run(db, tx,
                "UPDATE publication_eligibility_reviews SET version=version+1,decision='hold',reason_code='review_already_processed',technical_state='unavailable',valid_until=NULL,completed_at=$now WHERE review_id=$review AND technical_state='queued'",
                ("$now", PublicationTime(now)), ("$review", task.ReviewId));
            return new PublicationReviewResult(PublicationReadTask(db, tx, task.ReviewId), false, "already_processed");
        }
        PublicationCurrent? bound = PublicationPolicyBound(db, tx, task.ServiceId, task.Revision);
        if (bound is null) return new PublicationReviewResult(task, false, "stale_review");
        PublicationPolicyInput input = PublicationPolicyText(bound.RawBody);
        // Signals must hash to exactly the extracted text and carry no image hash. This ties any
        // external moderation result to the text being judged.
        if (signals != null && (signals.InputHash != PublicationTextRequestHash(input.Text) || signals.ImageHash != null))
            throw Fault("publication_signal_binding_invalid", "Signals must bind the exact public text input, without unexamined media.", 409);
        PublicationPolicyDecision decision = PublicationContentPolicy.Evaluate(input.Text, signals, technical);
        // When the body holds media that the text policy cannot examine, an allow becomes a
        // provisional allow_with_notice that needs a supplement check.
        if (input.UnsupportedMedia && decision.Decision is "allow" or "allow_with_notice")
            decision = decision with
            {
                Decision = "allow_with_notice", ReasonCode = "provisional_allow", TechnicalState = "unsupported",
                Provisional = true, NeedsSupplement = true
            };
        bool expiry = phase == "expiry";
        // A provisional allow reaching its expiry phase is recorded as degraded_text_allow, and no
        // further supplement is scheduled for it.
        string reason = expiry && decision.Provisional ? "degraded_text_allow" : decision.ReasonCode;
        bool allowed = decision.Decision is "allow" or "allow_with_notice";
        bool needsSupplement = !expiry && decision.NeedsSupplement;
        // Sets how long the decision holds. A provisional allow lasts until the review deadline, a
        // final allow lasts now plus PublicationMaximumValidity, and a denial, or a provisional
        // allow at expiry, gets no end time.
        DateTimeOffset? validUntil = allowed && !(expiry && decision.Provisional)
            ? decision.Provisional ? task.DeadlineAt : now + PublicationMaximumValidity
            : null;
        Run(db, tx,
            "UPDATE publication_eligibility_reviews SET policy_version=$policy,version=version+1,decision=$decision,reason_code=$reason,technical_state=$technical,valid_until=$until,completed_at=$now WHERE review_id=$review AND version=$version",
            ("$policy", "pelnoro.content-policy.v2.2-text.1"), ("$decision", decision.Decision), ("$reason", reason),
            ("$technical", decision.TechnicalState), ("$until", validUntil.HasValue ? PublicationTime(validUntil.Value) : null),
            ("$now", PublicationTime(now)), ("$review", task.ReviewId), ("$version", task.Version));
        Run(db, tx, """
INSERT INTO publication_policy_checks(review_id,service_id,revision,content_hash,policy_version,phase,language,text_hash,provider,model,source,scope,locations_json,context_passes,needs_supplement,next_check_at,created_at)
VALUES($review,$id,$v,$hash,$policy,$phase,$lang,$text,$provider,$model,$source,'public_text_only',$locations,$passes,$needs,$next,$now)
""",
            ("$review", task.ReviewId), ("$id", task.ServiceId), ("$v", task.Revision), ("$hash", task.ContentHash),
            ("$policy", "pelnoro.content-policy.v2.2-text.1"), ("$phase", phase), ("$lang", input.Language),
            ("$text", Hash(input.Text)), ("$provider", signals?.Provider), ("$model", signals?.Model),
            ("$source", decision.Source), ("$locations", Encode(decision.Locations)), ("$passes", decision.ContextPasses),
            ("$needs", needsSupplement ? 1 : 0), ("$next", needsSupplement ? PublicationTime(task.DeadlineAt) : null),
            ("$now", PublicationTime(now)));
        // An allow publishes this revision unless a newer revision is already published. A denial
        // clears the published revision only when it is this same revision, so a denial of an old
        // revision does not unpublish a newer one.
        if (allowed)
            Run(db, tx,
                "UPDATE publication_eligibility_state SET published_revision=$v,published_review_id=$review,version=version+1,updated_at=$now WHERE service_id=$id AND (published_revision IS NULL OR published_revision<=$v)",
                ("$v", task.Revision), ("$review", task.ReviewId), ("$now", PublicationTime(now)), ("$id", task.ServiceId));
        else
            Run(db, tx,
                "UPDATE publication_eligibility_state SET published_revision=NULL,published_review_id=NULL,version=version+1,updated_at=$now WHERE service_id=$id AND published_revision=$v",
                ("$now", PublicationTime(now)), ("$id", task.ServiceId), ("$v", task.Revision));
        return new PublicationReviewResult(PublicationReadTask(db, tx, task.ReviewId), true, "applied");
    }

    /// <summary>
    /// Runs the initial phase right away for the latest queued review of the current revision, if
    /// its deadline has not passed. It returns without a fault when the policy extension is off or
    /// the service is not public.
    /// </summary>
    private static void PublicationApplyInitialPolicy(SqliteConnection db, SqliteTransaction tx, string id, DateTimeOffset now)
    {
        if (!PublicationPolicyReady(db, tx)) return;
        PublicationCurrent? current = PublicationReadCurrent(db, tx, id);
        if (current is null || !current.PublicScope || !current.SourceValid) return;
        PublicationReviewTask? review = PublicationLatestReview(db, tx, id, current.Revision, false);
        if (review != null && review.TechnicalState == "queued" && review.DeadlineAt > now)
            PublicationApplyPolicy(db, tx, review, now, "initial");
    }

    /// <summary>
    /// Processes up to limit due reviews in one transaction and records a summary of the run in the
    /// meta table.
    /// </summary>
    public PublicationPolicyBatch ProcessPublicationPolicyBatch(int limit = 32, DateTimeOffset? now = null)
    {
        if (limit is < 1 or > 32) throw Fault("publication_batch_invalid", "Use a batch from 1 to 32.", 400);
        DateTimeOffset at = PublicationNow(now);
        using SqliteConnection db = store.Open();
        using SqliteTransaction tx = db.BeginTransaction();
        RequirePublicationReady(db, tx);
        if (!PublicationPolicyReady(db, tx))
            throw Fault("publication_policy_not_initialized", "The local policy extension is not enabled.", 409);
        // A row is due when it is queued, carries a provisional reason, or is an allow whose
        // validity has ended. Non-queued rows are dropped once a check for their expected phase
        // exists. The query asks for limit+1 rows: with limit 32 and 33 matches, 32 are processed
        // and HasMore is true.
        var due = new List<(string ServiceId, int Revision, string ReviewId, string Phase)>();
        using (SqliteCommand command = Store.Cmd(db, """
SELECT q.service_id,q.revision,q.review_id,
 CASE WHEN julianday(q.deadline_at)<=julianday($now) THEN 'expiry'
  WHEN q.technical_state='queued' AND EXISTS(SELECT 1 FROM publication_policy_checks ci WHERE ci.service_id=q.service_id AND ci.revision=q.revision AND ci.content_hash=q.content_hash AND ci.policy_version=$policy AND ci.phase='initial') THEN 'supplement' ELSE 'initial' END phase
FROM publication_eligibility_state e JOIN publication_eligibility_reviews q
 ON q.service_id=e.service_id AND (q.review_id=e.published_review_id OR (q.revision=e.current_revision AND q.generation=e.generation AND q.technical_state='queued'))
WHERE e.public_scope=1 AND (q.technical_state='queued' OR q.reason_code IN('legacy_provisional','provisional_allow') OR q.decision IN('allow','allow_with_notice') AND julianday(q.valid_until)<=julianday($now))
 AND (q.technical_state='queued' OR NOT EXISTS(SELECT 1 FROM publication_policy_checks c WHERE c.service_id=q.service_id AND c.revision=q.revision AND c.content_hash=q.content_hash AND c.policy_version=$policy AND c.phase=CASE WHEN julianday(q.deadline_at)<=julianday($now) THEN 'expiry' ELSE 'initial' END))
ORDER BY q.rowid LIMIT $limit
""", ("$now", PublicationTime(at)), ("$policy", "pelnoro.content-policy.v2.2-text.1"), ("$limit", limit + 1)))
        {
            command.Transaction = tx;
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
                due.Add((reader.GetString(0), reader.GetInt32(1), reader.GetString(2), reader.GetString(3)));
        }
        int processed = 0;
        string? lastReviewId = null;
        foreach (var item in due.Take(limit))
        {
            PublicationReviewTask review = PublicationReadTask(db, tx, item.ReviewId);
            PublicationCurrent? bound = PublicationPolicyBound(db, tx, item.ServiceId, item.Revision);
            // If the revision can no longer be rebuilt, a queued review is put on hold. Otherwise
            // the service is unpublished if this review is the published one. Either way it counts
            // as processed.
            if (bound is null)
            {
                if (review.TechnicalState == "queued")
                    Run(db, tx,
                        "UPDATE publication_eligibility_reviews SET decision='hold',reason_code='original_revision_unavailable',technical_state='unavailable',version=version+1,completed_at=$now WHERE review_id=$review",
                        ("$now", PublicationTime(at)), ("$review", review.ReviewId));
                else
                    Run(db, tx,
                        "UPDATE publication_eligibility_state SET published_revision=NULL,published_review_id=NULL,version=version+1 WHERE service_id=$id AND published_review_id=$review",
                        ("$id", item.ServiceId), ("$review", review.ReviewId));
                processed++;
                lastReviewId = review.ReviewId;
                continue;
            }
            PublicationState state = PublicationReadState(db, tx, item.ServiceId);
            PublicationReviewTask task = review;
            // Reviews that are finished, or in the expiry phase, are re-evaluated through a new
            // task. The generation is bumped first when the item is the state's current revision,
            // and the new task keeps the old retry count and deadline.
            if (review.TechnicalState != "queued" || item.Phase == "expiry")
            {
                long generation = state.Generation;
                if (item.Revision == state.Revision)
                {
                    // checked makes an overflowing generation counter throw, which rolls back the
                    // whole batch instead of wrapping around.
                    generation = checked(generation + 1);
                    Run(db, tx, "UPDATE publication_eligibility_state SET generation=$g,version=version+1 WHERE service_id=$id",
                        ("$g", generation), ("$id", item.ServiceId));
                }
                task = PublicationCreateTask(db, tx, bound, generation, "pelnoro.content-policy.v2.2-text.1",
                    review.RetryCount, at, review.DeadlineAt);
            }
            if (PublicationApplyPolicy(db, tx, task, at, item.Phase).Applied)
            {
                processed++;
                lastReviewId = task.ReviewId;
            }
            // After an expiry pass, every check of that revision stops asking for a supplement, so
            // it is not picked up again on that basis.
            if (item.Phase == "expiry")
                Run(db, tx, "UPDATE publication_policy_checks SET needs_supplement=0,next_check_at=NULL WHERE service_id=$id AND revision=$v",
                    ("$id", item.ServiceId), ("$v", item.Revision));
        }
        bool more = due.Count > limit;
        // Upserts a single meta row with the latest batch summary, overwriting the previous run.
        Run(db, tx, "INSERT INTO meta(k,v) VALUES('publication_text_policy_batch',$value) ON CONFLICT(k) DO UPDATE SET v=$value",
            ("$value", Encode(new
            {
                At = PublicationTime(at),
                Processed = processed,
                HasMore = more,
                LastReviewId = lastReviewId,
                Failed = 0,
                Skipped = 0
            })));
        tx.Commit();
        // The second value is 1 when more work is left and 0 otherwise, not a count of remaining
        // reviews.
        return new PublicationPolicyBatch(processed, more ? 1 : 0, more, lastReviewId);
    }

    /// <summary>
    /// Builds the owner's view of the policy status for one card. ReadOwnedIntentCard is called
    /// first and its result is not used. Scope is fixed to public text and MediaReviewed is always
    /// false, in line with the text-only policy.
    /// </summary>
    public JsonObject ReadOwnedPublicationPolicy(IntentAccountStore accounts, string accountId, string id)
    {
        ReadOwnedIntentCard(accounts, accountId, id, null);
        PublicationReviewStatus status = ReadPublicationReview(id);
        PublicationReviewTask? review = status.Review;
        bool degraded = review?.ReasonCode == "degraded_text_allow";
        return JsonSerializer.SerializeToNode(new
        {
            Status = status,
            FullyReviewed = review?.FullyReviewed ?? false,
            Scope = "public_text_only",
            DegradedTextAllow = degraded,
            Provisional = review?.Provisional ?? false,
            ProvisionalUntil = review?.Provisional == true ? review.DeadlineAt : default(DateTimeOffset?),
            MediaReviewed = false,
            OwnerActions = new[] { "edit_and_resubmit", "pause_or_withdraw", "delete_own_card" }
        }, Json.Options)!.AsObject();
    }

    /// <summary>
    /// Creates the public contribution tables and indexes with IF NOT EXISTS, so it can run again
    /// safely. Every JSON column is checked with json_valid. InitializeIntentRevisionVisibility
    /// runs only after this transaction has committed.
    /// </summary>
    public void InitializePublicContributions()
    {
        using SqliteConnection db = store.Open();
        using SqliteTransaction tx = db.BeginTransaction();
        Run(db, tx, """
CREATE TABLE IF NOT EXISTS public_contributions(
 id TEXT PRIMARY KEY,request_id TEXT NOT NULL UNIQUE,kind TEXT NOT NULL,digest TEXT NOT NULL,
 request_json TEXT NOT NULL CHECK(json_valid(request_json)),status TEXT NOT NULL,
 response_json TEXT NOT NULL CHECK(json_valid(response_json)),created_at TEXT NOT NULL,updated_at TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS public_contributions_pending ON public_contributions(kind,status,created_at);
CREATE TABLE IF NOT EXISTS public_capabilities(
 service_id TEXT PRIMARY KEY REFERENCES services(id),source_url TEXT NOT NULL UNIQUE,
 body_json TEXT NOT NULL CHECK(json_valid(body_json)),created_at TEXT NOT NULL,updated_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS public_capability_revisions(
 service_id TEXT NOT NULL REFERENCES public_capabilities(service_id),version INTEGER NOT NULL,
 body_json TEXT NOT NULL CHECK(json_valid(body_json)),contribution_id TEXT NOT NULL REFERENCES public_contributions(id),
 created_at TEXT NOT NULL,PRIMARY KEY(service_id,version));
CREATE TABLE IF NOT EXISTS public_capability_observations(
 id TEXT PRIMARY KEY REFERENCES public_contributions(id),service_id TEXT NOT NULL REFERENCES services(id),
 body_json TEXT NOT NULL CHECK(json_valid(body_json)),created_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS public_capability_corrections(
 id TEXT PRIMARY KEY REFERENCES public_contributions(id),service_id TEXT NOT NULL REFERENCES services(id),
 body_json TEXT NOT NULL CHECK(json_valid(body_json)),status TEXT NOT NULL,created_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS public_capability_bundles(
 id TEXT PRIMARY KEY,body_json TEXT NOT NULL CHECK(json_valid(body_json)),created_at TEXT NOT NULL);
""");
        InitializePublicGaps(db, tx);
        // Hooks the spatial read index's invalidation onto the listing and capability tables, so
        // changes to them reach that index.
        SpatialReadIndex.InstallInvalidation(db, tx,
            "catalog_listings", "public_capabilities", "public_capability_revisions");
        tx.Commit();
        InitializeIntentRevisionVisibility();
    }

    private static JsonObject PublicObject(JsonElement value)
    {
        // Accepts only a JSON object and reparses its raw text into a mutable JsonObject that the
        // caller can change freely.
        if (value.ValueKind != JsonValueKind.Object) throw Fault("invalid_public_request", "需要JSON对象。");
        return (JsonObject)JsonNode.Parse(value.GetRawText())!;
    }

    private static string PublicText(JsonObject value, string name, int min = 1, int max = 2000)
    {
        // The field must be a JSON string; numbers, objects and null fail. Its length is then
        // checked against min and max, which default to 1 to 2000.
        if (value[name] is not JsonValue item || !item.TryGetValue<string>(out var text))
            throw Fault("invalid_public_request", "缺少或无效字段：" + name);
        Rules.Text(text, min, max, name);
        return text;
    }

    private static string? OptionalText(JsonObject value, string name)
        => value[name] is JsonValue item && item.TryGetValue<string>(out var text) ? text : null;

    private static string[] PublicTexts(JsonObject value, string name, int max = 30, int maxLength = 2500)
    {
        // Requires an array with at most max entries, 30 by default. Each entry must be a string
        // of 0 to maxLength characters, so empty strings are allowed.
        if (value[name] is not JsonArray array || array.Count > max)
            throw Fault("invalid_public_request", "无效列表：" + name);
        return array.Select(node =>
        {
            if (node is not JsonValue item || !item.TryGetValue<string>(out var text))
                throw Fault("invalid_public_request", "列表只能含文本：" + name);
            Rules.Text(text, 0, maxLength, name);
            return text;
        }).ToArray();
    }

    internal static string PublicUrl(string value)
    {
        // Rebuilds the string from the parsed Uri returned by validation, so the stored form is
        // the Uri's own rendering of authority, path, query and fragment rather than the input
        // text.
        Uri url = PublicContributionValidation.PublicUrl(value);
        return url.GetLeftPart(UriPartial.Authority) + url.AbsolutePath + url.Query + url.Fragment;
    }
}
