/*
 * Keeps a per-card record of publication eligibility. It snapshots each public card revision into
 * state and revision tables, queues and completes reviews within a time limit, decides which
 * revision may be shown publicly, and installs the text-only policy schema. Queue and Complete
 * each call TrackPublicationRevision inside their own transaction first. A changed snapshot
 * therefore raises the state generation before any review is reused or closed. Reviews carry that
 * generation, so an older one is superseded rather than applied. The state row's version and
 * generation columns, and the review's version, act as compare-and-set guards.
 * ResolvePublicationRevision reads what those calls wrote, checks the hashes again, and projects
 * the card body.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.WebUtilities;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using System.Security.Cryptography;
using System.Net.Mail;
using System.Net.Http.Json;
using System.Threading.RateLimiting;
using System.Security.Principal;
using System.Security.AccessControl;
using System.IO.Compression;
using System.ServiceProcess;
using System.Buffers.Binary;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace DaldeLio
{
public sealed partial class CatalogStore
{
    /// <summary>
    /// Recognizes Sync as the only actor that changes an eligible public card,
    /// without requiring Sync to depend on catalog-store primitives. Queue/Run
    /// then capture a generation and independently verify the exact full snapshot.
    /// </summary>
    internal static void TrackPublicationRevision(
        SqliteConnection db, SqliteTransaction tx, string id, DateTimeOffset? now = null)
    {
        // When PublicationReady reports false, it returns without writing, so callers on a store
        // without the publication tables continue unchanged.
        if (!PublicationReady(db, tx)) return;
        var current = PublicationReadCurrent(db, tx, id);
        if (current is null) return;
        var time = PublicationNow(now);
        var state = PublicationReadState(db, tx, id);
        // Any difference in revision, hash, card type or public scope counts as a change. For
        // example, the same revision number with a whitespace edit produces a new hash, so it is
        // recorded as a change.
        var changed = state is null || state.Revision != current.Revision ||
            state.Hash != current.Hash || state.CardType != current.CardType ||
            state.PublicScope != current.PublicScope;
        // An unchanged snapshot writes nothing, so repeated calls within the same transaction or
        // snapshot do not keep raising the generation.
        if (!changed) return;
        // A new row starts at generation 1 (0 + 1). The checked arithmetic throws on overflow
        // instead of wrapping to a value that could match an old review.
        var generation = checked((state?.Generation ?? 0) + 1);
        // The published pointer survives only if the card was public and is still public with the
        // same type. For example, a public card moving from one type to another gets
        // published_revision and published_review_id reset to NULL by the upsert below.
        var sameEligibleType = current.PublicScope && state is not null &&
            state.PublicScope && state.CardType == current.CardType;
        // The insert sets version to 1 and every later update adds 1, giving other writers a row
        // version to compare against.
        Run(db, tx, """
INSERT INTO publication_eligibility_state(service_id,current_revision,current_hash,current_card_type,public_scope,generation,published_revision,published_review_id,version,updated_at)
VALUES($id,$revision,$hash,$type,$scope,$generation,$published,$review,1,$now)
ON CONFLICT(service_id) DO UPDATE SET current_revision=$revision,current_hash=$hash,current_card_type=$type,public_scope=$scope,generation=$generation,published_revision=$published,published_review_id=$review,version=version+1,updated_at=$now
""",
            ("$id", id), ("$revision", current.Revision), ("$hash", current.Hash),
            ("$type", current.CardType), ("$scope", current.PublicScope ? 1 : 0),
            ("$generation", generation),
            ("$published", sameEligibleType ? state!.PublishedRevision : null),
            ("$review", sameEligibleType ? state!.PublishedReviewId : null),
            ("$now", PublicationTime(time)));
        // For a deleted card, every stored revision of the service gets the current shell JSON as
        // its legacy body, and no revision row or task is created.
        if (current.Deleted)
        {
            Run(db, tx, "UPDATE publication_eligibility_revisions SET legacy_card_json=$shell WHERE service_id=$id",
                ("$shell", current.LegacyCardJson), ("$id", id));
            return;
        }
        // A non-public card keeps its updated state row but gets no revision row or review task.
        if (!current.PublicScope) return;
        var revision = PublicationReadRevision(db, tx, id, current.Revision);
        // On first sighting of this revision, a row is inserted with retry_count 0 and a deadline
        // of now plus PublicationProcessingWindow. It is then read back to obtain the stored
        // record.
        if (revision is null)
        {
            Run(db, tx, """
INSERT INTO publication_eligibility_revisions(service_id,revision,content_hash,content_source,card_type,legacy_card_json,first_seen_at,deadline_at,retry_count)
VALUES($id,$revision,$hash,$source,$type,$legacy,$now,$deadline,0)
""", ("$id", id), ("$revision", current.Revision), ("$hash", current.Hash),
                ("$source", current.Source), ("$type", current.CardType),
                ("$legacy", current.LegacyCardJson), ("$now", PublicationTime(time)),
                ("$deadline", PublicationTime(time + PublicationProcessingWindow)));
            revision = PublicationReadRevision(db, tx, id, current.Revision);
        }
        else if (revision.Hash != current.Hash || revision.CardType != current.CardType)
            throw Fault("publication_revision_conflict", "An existing revision changed its content binding; no review or publication was renewed.", 409);
        // A baseline-policy task is created only while the revision's deadline is still in the
        // future. It reuses the stored retry count and the original deadline, so this path neither
        // consumes a retry nor extends the window.
        if (revision!.DeadlineAt > time)
        {
            PublicationCreateTask(db, tx, current, generation, PublicationBaselinePolicy,
                revision.RetryCount, time, revision.DeadlineAt);
            PublicationApplyInitialPolicy(db, tx, id, time);
        }
        // This runs for every public, non-deleted revision that reaches this point, including ones
        // whose deadline has passed.
        CheckReferencedLibraryMedia(db, tx, id, current.Revision);
    }
    /// <summary>
    /// Queues or reuses a review of the card's current public revision under the requested policy.
    /// All reads and writes share one transaction, which is committed only on the successful return
    /// paths.
    /// </summary>
    public PublicationReviewTask QueuePublicationReview(
        string serviceId, string policyVersion, DateTimeOffset? now = null)
    {
        PublicationId(serviceId);
        PublicationCode(policyVersion, "policy_version");
        var time = PublicationNow(now);
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        // Unlike the tracking call, which returns silently, queuing fails outright when the
        // publication tables are not ready.
        RequirePublicationReady(db, tx);
        // Supersedes an existing native/archive commit immediately before use.
        TrackPublicationRevision(db, tx, serviceId, time);
        // The card is read after tracking, so the checks below see the snapshot that tracking just
        // bound.
        var current = PublicationReadCurrent(db, tx, serviceId)
            ?? throw Fault("not_found", "The public card is unavailable.", 404);
        if (!current.PublicScope)
            throw Fault("publication_public_consent_required", "Only a currently confirmed public revision can enter publication review.", 403);
        if (!current.SourceValid)
            throw Fault("publication_original_revision_required", "The exact original revision is unavailable or inconsistent; no review was queued.", 409);
        // The null-forgiving reads assume the tracking call has already written the state row and
        // this revision's row.
        var state = PublicationReadState(db, tx, serviceId)!;
        var revision = PublicationReadRevision(db, tx, serviceId, current.Revision)!;
        var reused = PublicationLatestReview(db, tx, serviceId, current.Revision, false);
        // Reuse needs the same generation and hash, and the review still queued or running. Any
        // snapshot change since the review was created raises the generation and forces a fresh
        // review.
        if (reused is not null && reused.Generation == state.Generation &&
            reused.ContentHash == current.Hash &&
            reused.TechnicalState is "queued" or "running")
        {
            if (reused.DeadlineAt <= time)
                throw Fault("publication_review_expired", "This revision's bounded review window ended; an explicit new review decision is required.", 409);
            // With an identical policy the existing task is returned as is. The commit still
            // persists any writes made by the tracking call.
            if (reused.PolicyVersion == policyVersion)
            {
                tx.Commit();
                return reused;
            }
            // A queued review under a different policy is retagged in place with the new policy
            // and a raised generation, without consuming a retry. A running one falls through and
            // gets a new review.
            if (reused.TechnicalState == "queued")
            {
                var refreshedGeneration = checked(state.Generation + 1);
                // Both updates match only the generation and version read earlier in this
                // transaction, so a concurrent bump does not match.
                Run(db, tx, "UPDATE publication_eligibility_state SET generation=$generation,version=version+1,updated_at=$now WHERE service_id=$id AND generation=$previous",
                    ("$generation", refreshedGeneration), ("$now", PublicationTime(time)), ("$id", serviceId),
                    ("$previous", state.Generation));
                Run(db, tx, "UPDATE publication_eligibility_reviews SET policy_version=$policy,generation=$generation,version=version+1 WHERE review_id=$review AND version=$version",
                    ("$policy", policyVersion), ("$generation", refreshedGeneration), ("$review", reused.ReviewId),
                    ("$version", reused.Version));
                var sameTask = PublicationReadTask(db, tx, reused.ReviewId)!;
                tx.Commit();
                return sameTask;
            }
        }
        // The revision deadline is fixed when the revision is first seen and is never extended
        // here.
        if (revision.DeadlineAt <= time)
            throw Fault("publication_review_expired", "This revision's bounded review window ended; it was not automatically extended.", 409);
        // At most three explicit retries. For example, retry_count 2 becomes 3 and is queued, and
        // the next request is refused with 429.
        if (revision.RetryCount >= 3)
            throw Fault("publication_retry_limit", "This revision exhausted its bounded review retries; it was not automatically requeued.", 429);
        var retryCount = checked(revision.RetryCount + 1);
        var nextGeneration = checked(state.Generation + 1);
        // This compare-and-set on retry_count matches only the count read above.
        Run(db, tx, "UPDATE publication_eligibility_revisions SET retry_count=$retries WHERE service_id=$id AND revision=$revision AND retry_count=$previous",
            ("$retries", retryCount), ("$id", serviceId), ("$revision", current.Revision), ("$previous", revision.RetryCount));
        Run(db, tx, "UPDATE publication_eligibility_state SET generation=$generation,version=version+1,updated_at=$now WHERE service_id=$id AND generation=$previous",
            ("$generation", nextGeneration), ("$now", PublicationTime(time)), ("$id", serviceId),
            ("$previous", state.Generation));
        // The new task carries the raised generation, so any earlier review of this card becomes
        // stale when it is completed.
        var task = PublicationCreateTask(db, tx, current, nextGeneration, policyVersion,
            retryCount, time, revision.DeadlineAt);
        tx.Commit();
        return task;
    }
    /// <summary>
    /// Applies a reviewer's outcome to one review, using an expected version for optimistic
    /// concurrency. A review whose snapshot has moved on is closed as superseded instead of being
    /// applied.
    /// </summary>
    internal PublicationReviewResult CompletePublicationReview(
        string reviewId, int expectedVersion, string decision, string reasonCode,
        string technicalState, DateTimeOffset validUntil, DateTimeOffset? now = null)
    {
        PublicationId(reviewId);
        PublicationCode(reasonCode, "reason_code");
        var time = PublicationNow(now);
        // The value is normalized to UTC before any comparison with the current time or the stored
        // deadline.
        validUntil = validUntil.ToUniversalTime();
        if (expectedVersion < 1 ||
            decision is not ("allow" or "allow_with_notice" or "hold" or "disallow") ||
            technicalState is not ("completed" or "unavailable" or "unsupported"))
            throw Fault("publication_review_invalid", "Use the exact review version and separate supported policy and technical outcomes.", 400);
        var provisionalAllow = decision is "allow" or "allow_with_notice";
        // Provisional reasons explain why an expiry review is still needed; they
        // are not evidence of completed location/classifier checks.
        var explicitProvisionalKind = reasonCode is "provisional_allow" or "legacy_provisional";
        // An allow needs validUntil after now and no later than now plus
        // PublicationMaximumValidity. Incomplete checks are accepted only with an explicit
        // provisional reason. For example, technicalState "unavailable" with reason
        // "provisional_allow" and validUntil one hour ahead passes, provided that hour is within
        // the maximum.
        if (provisionalAllow &&
            (validUntil <= time || validUntil > time + PublicationMaximumValidity ||
             (technicalState != "completed" && !explicitProvisionalKind)))
            throw Fault("publication_review_validity_invalid", "An allowed revision needs bounded future validity and an explicit provisional reason for incomplete checks.", 400);
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        RequirePublicationReady(db, tx);
        var review = PublicationReadTask(db, tx, reviewId)
            ?? throw Fault("not_found", "The publication review is unavailable.", 404);
        // The conflict carries the stored version so the caller can re-read and retry.
        if (review.Version != expectedVersion)
            throw new ApiFault(409, "publication_review_version_conflict", "Read the current review version before completing it.", review.Version, null);
        // Terminal reviews are immutable. Only queued or running ones can be completed.
        if (review.TechnicalState is not ("queued" or "running"))
            throw Fault("publication_review_already_completed", "A completed review cannot be overwritten; request a bounded explicit retry.", 409);
        // Tracking first means an edit made after queuing raises the generation, and the staleness
        // test below then catches it.
        TrackPublicationRevision(db, tx, review.ServiceId, time);
        var current = PublicationReadCurrent(db, tx, review.ServiceId);
        var state = PublicationReadState(db, tx, review.ServiceId);
        // The review is stale if the card is gone, private or has an invalid source, if its
        // revision, hash or generation has moved, or if its deadline has passed.
        var stale = current is null || state is null || !current.PublicScope || !current.SourceValid ||
            current.Revision != review.Revision || current.Hash != review.ContentHash ||
            state.Generation != review.Generation || review.DeadlineAt <= time;
        if (stale)
        {
            // A stale review is closed as hold, review_superseded, unavailable with no validity.
            // It returns applied=false instead of throwing, so the closure is committed.
            Run(db, tx, "UPDATE publication_eligibility_reviews SET version=version+1,decision='hold',reason_code='review_superseded',technical_state='unavailable',valid_until=NULL,completed_at=$now WHERE review_id=$id AND version=$version",
                ("$now", PublicationTime(time)), ("$id", reviewId), ("$version", expectedVersion));
            var staleTask = PublicationReadTask(db, tx, reviewId);
            tx.Commit();
            return new PublicationReviewResult(staleTask!, false, "stale_review");
        }
        // This deadline check runs after the staleness branch, so a stale review is still closed
        // even when its requested expiry is invalid.
        if (provisionalAllow && explicitProvisionalKind && validUntil > review.DeadlineAt)
            throw Fault("publication_provisional_expiry_invalid", "A provisional decision cannot exceed this revision's original bounded deadline.", 400);
        // valid_until is stored only for allow outcomes. Hold and disallow results carry NULL.
        Run(db, tx, "UPDATE publication_eligibility_reviews SET version=version+1,decision=$decision,reason_code=$reason,technical_state=$technical,valid_until=$until,completed_at=$now WHERE review_id=$id AND version=$version",
            ("$decision", decision), ("$reason", reasonCode), ("$technical", technicalState),
            ("$until", provisionalAllow ? PublicationTime(validUntil) : null), ("$now", PublicationTime(time)),
            ("$id", reviewId), ("$version", expectedVersion));
        // An allow points the state at this review, guarded by generation. Any other outcome
        // clears the pointer only if it currently names this revision. State is non-null here
        // because the staleness test ruled out null.
        if (provisionalAllow)
            Run(db, tx, "UPDATE publication_eligibility_state SET published_revision=$revision,published_review_id=$review,version=version+1,updated_at=$now WHERE service_id=$id AND generation=$generation",
                ("$revision", review.Revision), ("$review", review.ReviewId), ("$now", PublicationTime(time)),
                ("$id", review.ServiceId), ("$generation", review.Generation));
        else if (state!.PublishedRevision == review.Revision)
            Run(db, tx, "UPDATE publication_eligibility_state SET published_revision=NULL,published_review_id=NULL,version=version+1,updated_at=$now WHERE service_id=$id AND generation=$generation",
                ("$now", PublicationTime(time)), ("$id", review.ServiceId), ("$generation", review.Generation));
        var result = PublicationReadTask(db, tx, reviewId);
        tx.Commit();
        return new PublicationReviewResult(result!, true, "applied");
    }
    /// <summary>
    /// Decides whether a revision's source may appear publicly. Native rows always qualify, while
    /// archive rows need a matching public, published visibility record.
    /// </summary>
    private static bool PublicationHistoricalScope(
        SqliteConnection db, SqliteTransaction tx, string id, int revision,
        string cardType, string source)
    {
        // Private archive rows predate the later native/private boundary. Only
        // transactionally public, published rows receive this legacy exception.
        if (source == "native") return true;
        // If the visibility table is absent, archive rows do not qualify.
        return PublicationTable(db, tx, "capability_revision_visibility") &&
            Scalar(db, tx, "SELECT 1 FROM capability_revision_visibility WHERE service_id=$id AND version=$revision AND card_type=$type AND visibility='public' AND status='published'",
                ("$id", id), ("$revision", revision), ("$type", cardType)) is not null;
    }
    /// <summary>
    /// Shared public invalidation. A whitespace change has a different content
    /// hash and leaves any previously allowed revision pending across native
    /// and archive readers.
    /// </summary>
    internal static PublicationPublicRevision? ResolvePublicationRevision(
        SqliteConnection db, SqliteTransaction tx, string id, int? revision = null,
        DateTimeOffset? now = null)
    {
        // Without publication tables or a current card there is nothing to resolve, and the result
        // is null.
        if (!PublicationReady(db, tx)) return null;
        var current = PublicationReadCurrent(db, tx, id);
        if (current is null) return null;
        var state = PublicationReadState(db, tx, id);
        // The version is chosen in order: the explicit argument, then the published revision, then
        // the current one. For example, with no state row and no argument it resolves the current
        // revision.
        var version = revision ?? state?.PublishedRevision ?? current.Revision;
        if (version < 1) throw Fault("invalid_version", "Version must be positive.", 400);
        var content = PublicationReadRevision(db, tx, id, version);
        // The published review is used when the pointer names this version. Otherwise the latest
        // review for the version is looked up with the true flag first, then the false flag.
        var review = state?.PublishedRevision == version && state.PublishedReviewId is not null
            ? PublicationReadTask(db, tx, state.PublishedReviewId)
            : PublicationLatestReview(db, tx, id, version, true)
                ?? PublicationLatestReview(db, tx, id, version, false);
        var legacyShellVerified = false;
        string? legacyArchiveBody = null;
        if (content is not null)
        {
            // Archive content is verified by hashing its stored body_json against the recorded
            // content hash. Native content is verified by recomputing the hash from its legacy
            // JSON, and a parse failure leaves it unverified.
            if (content.Source == "archive" &&
                PublicationTable(db, tx, "public_capability_revisions"))
            {
                legacyArchiveBody = Scalar(db, tx,
                    "SELECT body_json FROM public_capability_revisions WHERE service_id=$id AND version=$revision",
                    ("$id", id), ("$revision", version)) as string;
                legacyShellVerified = legacyArchiveBody is not null &&
                    Hash(legacyArchiveBody) == content.Hash;
            }
            else if (content.Source == "native")
            {
                try
                {
                    legacyShellVerified = PublicationNativeContentHash(
                        content.LegacyCardJson) == content.Hash;
                }
                catch (JsonException) { }
            }
        }
        // The current snapshot must still match the recorded state and be public with a valid
        // source, even when an older version is being resolved.
        var renewedInitialCurrent = state is not null &&
            state.Revision == current.Revision && state.Hash == current.Hash &&
            state.CardType == current.CardType && state.PublicScope &&
            current.PublicScope && current.SourceValid;
        // Reviews without an expiry qualify only under these two reason codes, each backed by a
        // matching check.
        var renewedTextAllowed = review is not null && review.ValidUntil is null &&
            ((review.ReasonCode == "degraded_text_allow" &&
              PublicationTerminalTextAllowed(db, tx, review)) ||
             (review.ReasonCode == "content_recheck_text_allow" &&
              ContentCardReviewAllowed(db, tx, review)));
        // Eligibility also requires the review to belong to this service, revision and hash, the
        // card type to be unchanged, and the source to pass the historical-scope rule.
        var eligible = renewedInitialCurrent && content is not null && review is not null &&
            review.ServiceId == id && review.Revision == version &&
            review.ContentHash == content.Hash && content.CardType == current.CardType &&
            legacyShellVerified && PublicationHistoricalScope(
                db, tx, id, version, current.CardType, content.Source);
        // A provisional allow remains effective only if its exact bounded
        // validity has not elapsed.
        if (eligible && (review!.Decision is not ("allow" or "allow_with_notice") ||
            (!renewedTextAllowed && (review.ValidUntil is null ||
             review.ValidUntil <= PublicationNow(now)))))
            eligible = false;
        // Ordinary edition history never reactivates an older allow after a
        // correction, even when its later review still references that revision.
        if (eligible && version == current.Revision && content!.Hash != current.Hash)
            eligible = false;
        // With the text policy installed, eligible bodies are served with media fields stripped.
        // Otherwise the stored JSON is served unchanged.
        var policyReady = eligible && PublicationPolicyReady(db, tx);
        // An ineligible result carries "{}" as its body and no archive body. A missing review is
        // reported as hold, review_required, queued under the baseline policy.
        return new PublicationPublicRevision(
            version, content?.Hash ?? current.Hash,
            eligible ? policyReady
                ? PublicationTextProjection(content!.LegacyCardJson)
                : content!.LegacyCardJson
                : "{}", eligible,
            review?.Decision ?? "hold", review?.ReasonCode ?? "review_required",
            review?.TechnicalState ?? "queued", review?.ValidUntil,
            eligible && legacyArchiveBody is not null
                ? policyReady
                    ? PublicationMediaProjection(db, tx, id, version, content!.Hash, legacyArchiveBody)
                    : legacyArchiveBody
                : null,
            content?.CardType ?? current.CardType,
            review?.PolicyVersion ?? PublicationBaselinePolicy, review?.Generation ?? state?.Generation ?? 0);
    }
    /// <summary>
    /// Reports a card's review status inside a deferred transaction. When the publication tables
    /// are absent, it reports not-ready with zero generation and version.
    /// </summary>
    public PublicationReviewStatus ReadPublicationReview(string serviceId)
    {
        PublicationId(serviceId);
        using var db = store.Open();
        using var tx = db.BeginTransaction(deferred: true);
        var current = PublicationReadCurrent(db, tx, serviceId)
            ?? throw Fault("not_found", "The card is unavailable.", 404);
        if (!PublicationReady(db, tx))
        {
            tx.Commit();
            return new PublicationReviewStatus(serviceId, false, current.Revision, current.Hash,
                0, 0, null, null, false);
        }
        var state = PublicationReadState(db, tx, serviceId);
        var review = PublicationLatestReview(db, tx, serviceId, current.Revision, false);
        var public_ = ResolvePublicationRevision(db, tx, serviceId);
        var result = new PublicationReviewStatus(serviceId, true, current.Revision, current.Hash,
            state?.Generation ?? 0, state?.Version ?? 0, state?.PublishedRevision,
            review, public_?.Eligible ?? false);
        tx.Commit();
        return result;
    }
    internal static bool PublicationPolicyReady(
        SqliteConnection db, SqliteTransaction? tx)
    {
        // The policy counts as installed only when the meta value equals this exact string.
        return Scalar(db, tx, "SELECT v FROM meta WHERE k=$key", ("$key", PublicationPolicyKey)) as string ==
            "pelnoro.publication-text-policy.v1";
    }
    /// <summary>
    /// Allows an expiry-free renewal only with an expiry-phase public_text_only check row bound to
    /// the same review, service, revision, hash and policy.
    /// </summary>
    private static bool PublicationTerminalTextAllowed(
        SqliteConnection db, SqliteTransaction? tx, PublicationReviewTask task) =>
        PublicationPolicyReady(db, tx) && Scalar(db, tx,
        "SELECT 1 FROM publication_policy_checks WHERE review_id=$review AND service_id=$id AND revision=$v AND content_hash=$hash AND policy_version=$policy AND phase='expiry' AND scope='public_text_only'",
        ("$review", task.ReviewId), ("$id", task.ServiceId), ("$v", task.Revision),
        ("$hash", task.ContentHash), ("$policy", task.PolicyVersion)) is not null;
    /// <summary>
    /// Installs the text-policy schema once. It returns early when the marker already exists,
    /// refuses when the table exists without the marker, and takes a backup before any schema
    /// change.
    /// </summary>
    public void InitializePublicationPolicy(string absoluteBackupPath)
    {
        if (!Path.IsPathFullyQualified(absoluteBackupPath))
            throw Fault("publication_backup_required", "Use a new absolute backup path.", 400);

        using var db = store.Open();
        RequirePublicationReady(db, null);
        if (PublicationPolicyReady(db, null)) return;
        if (PublicationTable(db, null, "publication_policy_checks"))
            throw Fault("publication_schema_incomplete", "Unrecognized policy metadata was preserved.", 409);
        store.Backup(absoluteBackupPath);

        using var tx = db.BeginTransaction();
        // The trigger fires when a card becomes publicly published, either with a new published
        // revision or with its scope switched on. It copies the highest-cursor upsert row for that
        // service and revision back into directory_sync with a fresh received_at.
        Run(db, tx, """
CREATE TABLE publication_policy_checks(
 review_id TEXT PRIMARY KEY REFERENCES publication_eligibility_reviews(review_id),
 service_id TEXT NOT NULL,revision INTEGER NOT NULL,content_hash TEXT NOT NULL,policy_version TEXT NOT NULL,
 phase TEXT NOT NULL CHECK(phase IN('initial','supplement','expiry')),language TEXT NOT NULL,
 text_hash TEXT NOT NULL,provider TEXT,model TEXT,source TEXT NOT NULL,
 scope TEXT NOT NULL,locations_json TEXT NOT NULL CHECK(json_valid(locations_json)),context_passes INTEGER NOT NULL CHECK(context_passes BETWEEN 0 AND 1),
 needs_supplement INTEGER NOT NULL CHECK(needs_supplement IN(0,1)),next_check_at TEXT,created_at TEXT NOT NULL,
 UNIQUE(service_id,revision,content_hash,policy_version,phase));
CREATE INDEX publication_policy_due ON publication_policy_checks(needs_supplement,next_check_at);
CREATE TRIGGER publication_policy_native_visible AFTER UPDATE OF published_revision,public_scope ON publication_eligibility_state
 WHEN NEW.public_scope=1 AND NEW.published_revision IS NOT NULL AND (NEW.published_revision IS NOT OLD.published_revision OR OLD.public_scope=0) BEGIN
  INSERT INTO directory_sync(id,kind,revision,record_jws,received_at)
   SELECT id,kind,revision,record_jws,strftime('%Y-%m-%dT%H:%M:%fZ','now') FROM directory_sync
    WHERE id=NEW.service_id AND kind='upsert' AND revision=NEW.published_revision ORDER BY cursor DESC LIMIT 1;
 END;
""");
        // The marker is written in the same transaction as the schema, so PublicationPolicyReady
        // turns true only once everything commits.
        Run(db, tx, "INSERT INTO meta(k,v) VALUES($key,'pelnoro.publication-text-policy.v1')",
            ("$key", PublicationPolicyKey));
        SpatialReadIndex.InstallInvalidation(db, tx, ["publication_policy_checks"]);
        RequireMigrationForeignKeys(db, tx);
        tx.Commit();
    }

    /// <summary>
    /// Names are matched exactly and case-sensitively, at any depth.
    /// </summary>
    private static bool PublicationMediaField(string name) => name is
        "image" or "media" or "images" or "image_url" or "thumbnail" or "image_bytes" or
        "attachments" or "preview_url" or "attachment";

    /// <summary>
    /// Removes media-named fields at every depth. The notice is added only when a removed field
    /// held a non-null value and the root is an object. For example, {"title":"x","image":"a.png"}
    /// becomes {"title":"x","publication_media_notice":"unsupported_media_hidden_text_only"}, while
    /// "image":null is removed without a notice.
    /// </summary>
    internal static string PublicationTextProjection(string raw, bool addNotice = true)
    {
        var node = JsonNode.Parse(raw)!;
        var hidden = false;
        void Visit(JsonNode? n)
        {
            if (n is JsonObject o)
                foreach (var name in o.Select(p => p.Key).ToArray())
                {
                    if (PublicationMediaField(name))
                    {
                        if (o[name] is not null) hidden = true;
                        o.Remove(name);
                    }
                    else Visit(o[name]);
                }
            else if (n is JsonArray a)
                for (var i = a.Count - 1; i >= 0; i--)
                {
                    var child = a[i]; Visit(child);
                    if (child is null) a.RemoveAt(i);
                }
        }
        Visit(node);
        if (addNotice && hidden && node is JsonObject final)
            final["publication_media_notice"] = "unsupported_media_hidden_text_only";
        return node!.ToJsonString(Json.Options);
    }
    /// <summary>
    /// Gathers the distinct string values outside media fields, in document order, each followed by
    /// a newline. Property names, numbers and booleans are not included.
    /// </summary>
    internal static PublicationPolicyInput PublicationPolicyText(string raw)
    {
        using var document = JsonDocument.Parse(raw, new JsonDocumentOptions{MaxDepth = 32});
        var text = new StringBuilder();
        var media = false;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        void Visit(JsonElement node, string name, int depth)
        {
            // The explicit depth limit of 30 throws before the parser's MaxDepth of 32 could be
            // reached.
            if (depth > 30) throw new JsonException("Bounded public revision required.");
            if (node.ValueKind == JsonValueKind.Object)
                foreach (var p in node.EnumerateObject())
                {
                    if (PublicationMediaField(p.Name)) media |= p.Value.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null);
                    else Visit(p.Value, p.Name, depth + 1);
                }
            else if (node.ValueKind == JsonValueKind.Array)
                foreach (var child in node.EnumerateArray()) Visit(child, name, depth + 1);
            else if (node.ValueKind == JsonValueKind.String)
            {
                var value = node.GetString()!;
                if (seen.Add(value)) text.Append(value).Append('\n');
            }
        }
        Visit(document.RootElement, "", 0);
        var trusted = text.ToString();
        // Any character in the CJK Unified Ideographs block U+4E00 to U+9FFF marks the text as
        // zh_or_mixed.
        var han = trusted.Any(c => c is >= (char)0x4E00 and <= (char)0x9FFF);
        return new(trusted, han ? "zh_or_mixed" : "en_or_unknown", media);
    }
    /// <summary>
    /// Hashes the moderation request body as it would be serialized for this text. Empty text
    /// produces an empty input array rather than an empty text item.
    /// </summary>
    internal static string PublicationTextRequestHash(string text)
    {
        using var stream = new MemoryStream();
        // The writer is disposed before ToArray so that its buffered bytes are flushed into the
        // stream. The result is the lowercase hex SHA-256 of that UTF-8 JSON.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("model", "omni-moderation-latest");
            writer.WriteStartArray("input");
            if (text.Length > 0)
            {
                writer.WriteStartObject();
                writer.WriteString("type", "text");
                writer.WriteString("text", text);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        return Convert.ToHexStringLower(SHA256.HashData(stream.ToArray()));
    }
}
}
