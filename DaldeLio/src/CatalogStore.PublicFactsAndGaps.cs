/*
 * Turns pending proposal broadcast targets into automatic "clarification" replies built from
 * public capability facts, and keeps public gap records: their table schema, a deduplicating
 * identity hash, JSON views, receipts and requeue timing. The public-facts path runs in two
 * phases. PreparePublicFactsReply reads candidates and returns a plan whose binding records card
 * id, revision, body hash and principal. CommitPublicFactsReply passes that plan to
 * ReplyProposalCore, where VerifyPublicFactualBinding can re-read the source and reject any change
 * with a 409. PumpPublicFactsReply runs both phases under proposalPumpLock and rotates through
 * threads using the shared factualLastThread cursor.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DaldeLio;

public sealed partial class CatalogStore
{
    /// <summary>
    /// Returns a plan for the first target and card pair whose source passes ReadFactualSource, or
    /// null when none of the at most eight selected targets yields one; only one reply is planned
    /// per call.
    /// </summary>
    internal PublicFactualPlan? PreparePublicFactsReply(IntentAccountStore accounts)
    {
        accounts.RequireStore(store);
        using var db = store.Open();
        using var tx = db.BeginTransaction(true);
        var targets = new List<(string Broadcast, string Thread, string Recipient, int Version, string RawVersions)>();
        // Selects unanswered targets that are still pending or pulled, whose broadcast is neither
        // cancelled nor expired and has a future expires_at, and which relate to a capability with
        // public_facts_reception enabled. DISTINCT is needed because the json_each join yields one
        // row per matching service id. Threads after the cursor sort first, then the rest wrap
        // around: with cursor "t5" and threads t3, t5 and t7 the order is t7, t3, t5. An empty
        // cursor puts every non-empty thread id first.
        using (var c = Store.Cmd(db,
            "SELECT DISTINCT t.broadcast_id,t.thread_id,t.recipient_principal_id,t.version,t.card_versions_json FROM proposal_broadcast_targets t JOIN proposal_broadcasts b ON b.broadcast_id=t.broadcast_id JOIN json_each(t.related_service_ids_json) ids JOIN public_capabilities pc ON pc.service_id=ids.value WHERE t.responded_at IS NULL AND t.delivery_status IN('pending','pulled') AND b.status NOT IN('cancelled','expired') AND julianday(b.expires_at)>julianday('now') AND json_extract(pc.body_json,'$.intent_card.public_facts_reception.enabled')=1 ORDER BY CASE WHEN t.thread_id>$after THEN 0 ELSE 1 END,t.thread_id LIMIT 8",
            ("$after", factualLastThread ?? ""))) {
            // Microsoft.Data.Sqlite requires each command on a connection with an open transaction
            // to carry that transaction; without this assignment the reader would throw.
            c.Transaction = tx;
            using var r = c.ExecuteReader();
            while (r.Read())
                targets.Add((r.GetString(0), r.GetString(1), r.GetString(2), r.GetInt32(3), r.GetString(4)));
        }
        foreach (var target in targets)
        {
            // The cursor advances for every target that is inspected, even one that yields no
            // reply, so the next pump moves past it instead of retrying it first.
            factualLastThread = target.Thread;
            // Maps each card id to the version the target saw; the sorted dictionary makes the
            // order in which cards are tried deterministic.
            foreach (var candidate in Decode<SortedDictionary<string, int>>(target.RawVersions))
            {
                var source = ReadFactualSource(db, tx, candidate.Key, target.Recipient, candidate.Value);
                if (source == null) continue;

                // The request id depends only on the thread, so every attempt for the same thread
                // produces the same id.
                var request = new ProposalReply("public-facts-" + Hash(target.Thread), target.Broadcast, target.Thread,
                    target.Version, source.Payload, "clarification", null, target.Recipient, default, true);
                return new PublicFactualPlan(source.Actor, request, source.Binding);
            }
        }
        return null;
    }

    // The worker must verify delivery/version/public body immediately before staging, exactly like a
    // user reply. The resulting proposal is still independently validated again in ReplyProposalCore.
    internal ProposalInboxItem CommitPublicFactsReply(IntentAccountStore accounts, PublicFactualPlan plan)
        => ReplyProposalCore(accounts, plan.Actor, plan.Request, plan.Binding);

    /// <summary>
    /// Returns true only when a reply was committed. It returns false when there is no plan or the
    /// commit was rejected with 403, 404, 409 or 410; any other fault propagates. The lock makes
    /// prepare, commit and the cursor update one unit with respect to other pumps on this instance.
    /// </summary>
    public bool PumpPublicFactsReply(IntentAccountStore accounts)
    {
        lock (proposalPumpLock)
        {
            var plan = PreparePublicFactsReply(accounts);
            if (plan == null) return false;
            try
            {
                CommitPublicFactsReply(accounts, plan);
                return true;
            }
            catch (ApiFault f) when (f.Status is 403 or 404 or 409 or 410)
            {
                // A concurrent user reply or revocation owns the target. The next pump reads a fresh
                // snapshot; transport authorization, rate limits and detailed audit remain intact.
                return false;
            }
        }
    }

    /// <summary>
    /// Rebuilds the source from the binding's own card id, principal and revision and throws a 409
    /// in any of these cases: the target already responded, its principal differs, it no longer
    /// lists the card at that revision, the owning account is no longer the actor, the published
    /// body hash changed, or the rebuilt payload encodes differently from the one in the request.
    /// </summary>
    private void VerifyPublicFactualBinding(SqliteConnection db, SqliteTransaction tx, string actor,
        ProposalReply request, StoredProposalTarget target, PublicFactualBinding binding)
    {
        var current = ReadFactualSource(db, tx, binding.CardId, binding.Principal, binding.Revision);
        if (target.HasResponded || target.Principal != binding.Principal
            || !target.CardVersions.TryGetValue(binding.CardId, out var targetRevision)
            || targetRevision != binding.Revision || current == null || current.Actor != actor
            || current.Binding.BodyHash != binding.BodyHash
            || Hash(Encode(current.Payload)) != Hash(Encode(request.Payload)))
            throw Fault("public_facts_reception_changed", "The public-facts consent, source or target changed; no automatic reply was sent.", 409);
    }

    /// <summary>
    /// Returns null rather than throwing on every mismatch, so PreparePublicFactsReply can simply
    /// skip to the next candidate card.
    /// </summary>
    private FactualSource? ReadFactualSource(SqliteConnection db, SqliteTransaction tx, string id, string principal, int revision)
    {
        var card = ReadMailboxCard(db, tx, id);
        // The mailbox card must belong to the recipient principal and sit at exactly the revision
        // the target recorded.
        if (card == null || card.Principal != principal || card.Version != revision) return null;
        var resolved = ResolvePublicationRevision(db, tx, id, null, null);
        // The resolved publication must be an eligible capability with a body, at that same
        // revision.
        if (resolved == null || !resolved.Eligible || resolved.CardType != "capability"
            || resolved.RawBody == null || resolved.Revision != revision) return null;
        string? actor, rawPublic;
        // Finds the owner account of the principal that owns the card (the lowest account_id when
        // there are several) and the stored public capability body; no row means no source.
        using (var m = Store.Cmd(db,
            "SELECT ap.account_id,pc.body_json FROM intent_card_owners o JOIN account_principals ap ON ap.principal_id=o.principal_id AND ap.role='owner' JOIN public_capabilities pc ON pc.service_id=o.service_id WHERE o.service_id=$id AND o.principal_id=$p ORDER BY ap.account_id LIMIT 1",
            ("$id", id), ("$p", principal))) {
            m.Transaction = tx;
            using var r = m.ExecuteReader();
            if (!r.Read()) return null;
            actor = r.GetString(0);
            rawPublic = r.GetString(1);
        }
        // Two bodies are compared: the resolved publication body and the stored public capability
        // body. The consent passed to Build is derived from the contracts of both.
        using var published = JsonDocument.Parse(resolved.RawBody);
        using var approved = JsonDocument.Parse(rawPublic);
        // If either body lacks an intent_card, no reply is built.
        if (!published.RootElement.TryGetProperty("intent_card", out var intent)
            || !approved.RootElement.TryGetProperty("intent_card", out var approvedIntent)) return null;
        var contract = PublicFactsReceptionContract.FromIntentCard(intent);
        var approvedContract = PublicFactsReceptionContract.FromIntentCard(approvedIntent);
        var consent = PublicFactsReceptionContract.Narrow(contract, approvedContract);
        // The reference label has the form card id plus ":v" plus revision, for example
        // "card1:v3". Build may return null, and then there is no source.
        var reply = PublicFactsReceptionContract.Build(intent, consent, id + ":v" + revision, false);
        if (reply == null) return null;
        // The binding hashes the resolved raw body; VerifyPublicFactualBinding later compares this
        // hash against a fresh read.
        return new FactualSource(actor!, new ProposalPayload(reply.Summary, Array.Empty<string>(), null, EvidenceRefs: reply.EvidenceRefs, Commitment: "exploratory"),
            new PublicFactualBinding(id, revision, Hash(resolved.RawBody), principal));
    }

    /// <summary>
    /// Creates the gap tables idempotently. The UNIQUE identity column stops two gaps from sharing
    /// an identity hash, and the contribution_id primary key links each contribution to at most one
    /// gap. The queue index follows the status, next_review_ms, created_at order.
    /// </summary>
    private static void InitializePublicGaps(SqliteConnection db, SqliteTransaction tx)
    {
        Run(db, tx, """
CREATE TABLE IF NOT EXISTS public_gaps(
 id TEXT PRIMARY KEY,identity TEXT NOT NULL UNIQUE,request_json TEXT NOT NULL CHECK(json_valid(request_json)),
 status TEXT NOT NULL CHECK(status IN('received','pending_review','checked','rejected','archived')),
 workflow_version INTEGER NOT NULL,fact_assessment TEXT NOT NULL,lease_until_ms INTEGER,next_review_ms INTEGER NOT NULL,
 created_at TEXT NOT NULL,updated_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS public_gap_contributions(
 contribution_id TEXT PRIMARY KEY REFERENCES public_contributions(id),gap_id TEXT NOT NULL REFERENCES public_gaps(id));
CREATE INDEX IF NOT EXISTS public_gap_queue ON public_gaps(status,next_review_ms,created_at);
CREATE INDEX IF NOT EXISTS public_gap_receipts ON public_gap_contributions(gap_id);
""");
    }
    /// <summary>
    /// Hashes a canonical JSON description of what a gap is about. The default checker and
    /// dictionary apply to new submissions, while MatchingGaps passes each stored gap's own
    /// versions so that old gaps are recomputed under their original rules.
    /// </summary>
    private string GapIdentity(PublicGapRequest request, string origin, SqliteConnection db, SqliteTransaction tx,
        string checker = GapChecker, string dictionary = "pelnoro.conditions.v1")
    {
        var subject = request.Subject;
        var view = ReadCapabilityVersion(db, tx, subject.CardId, origin, subject.CardVersion);
        var refs = new List<string>();
        string[]? executors = null;
        if (subject.Profile is { } reference)
        {
            var resolved = RecipeContract.Resolve(reference, view);
            var card = resolved.Card;
            // Claims are filtered to the condition key when one is given, serialized as key/value
            // JSON, deduplicated and ordinally sorted, so the order of claims in the card does not
            // change the hash.
            executors = resolved.Profile.Claims.Where(c => request.ConditionKey == null || c.Key == request.ConditionKey)
                .Select(c => Json.String(new { c.Key, c.Value })).Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal).ToArray();
            // Keeps evidence that lists the profile, matches the component version, covers the
            // condition key when one is set, and appears in EvidenceIds when that list is
            // non-empty; an empty list admits all such evidence. Lowercasing the digest lets
            // differing letter case hash the same.
            refs.AddRange(card.Evidence.Where(e => e.ProfileIds.Contains(reference.ProfileId)
                && e.SourceVersion == reference.ComponentVersion && (request.ConditionKey == null || e.Covers.Any(c => c.Key == request.ConditionKey))
                && (request.EvidenceIds.Length == 0 || request.EvidenceIds.Contains(e.EvidenceId)))
                .Select(e => Json.String(new { e.SourceUrl, e.SourceVersion, content_sha256 = e.ContentSha256.ToLowerInvariant() })));
        }
        else if (view["library_material"]?["attachments"] is JsonArray attachments)
            foreach (var attachment in attachments.OfType<JsonObject>())
            {
                // Attachments with a missing or non-string URL or digest, or a digest that fails
                // the Sha check, are skipped.
                if (attachment["source_url"] is not JsonValue source || !source.TryGetValue<string>(out var sourceUrl)
                    || attachment["content_sha256"] is not JsonValue digest || !digest.TryGetValue<string>(out var sha)
                    || !ServerLandingTrialContract.Sha(sha)) continue;
                refs.Add(Json.String(new { source_url = sourceUrl, content_sha256 = sha.ToLowerInvariant() }));
            }
        // With no usable references, a single placeholder built from the card's source_url, or
        // "unresolved", keeps the identity computable.
        if (refs.Count == 0) refs.Add(Json.String(new { source_url = view["source_url"]?.GetValue<string>() ?? "unresolved", content_sha256 = "unresolved" }));
        // References are deduplicated and sorted before hashing, so two submissions that list the
        // same evidence in a different order get the same identity.
        return Hash(Json.String(new
        {
            schema_version = "pelnoro.public-gap.v1",
            dictionary_version = dictionary,
            checker_version = checker,
            subject.CardId,
            evidence_refs = refs.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray(),
            profile_id = subject.Profile?.ProfileId,
            component_version = subject.Profile?.ComponentVersion,
            executor_claims = executors ?? [],
            request.Code,
            condition_key = request.ConditionKey
        }));
    }
    /// <summary>
    /// SQL prefilters by card, code, condition key and profile id; IS makes a null key or profile
    /// match only a null. Each candidate's identity is then recomputed, and those equal to the
    /// given identity are returned oldest first.
    /// </summary>
    private List<JsonObject> MatchingGaps(SqliteConnection db, SqliteTransaction tx, PublicGapRequest request, string origin, string identity)
    {
        var ids = new List<string>();
        using (var c = Store.Cmd(db, "SELECT id FROM public_gaps WHERE json_extract(request_json,'$.subject.card_id')=$card AND json_extract(request_json,'$.code')=$code AND json_extract(request_json,'$.condition_key') IS $key AND json_extract(request_json,'$.subject.profile.profile_id') IS $profile ORDER BY created_at,id",
            ("$card", request.Subject.CardId), ("$code", request.Code), ("$key", request.ConditionKey),
            ("$profile", request.Subject.Profile?.ProfileId))) {
            c.Transaction = tx;
            using var r = c.ExecuteReader();
            while (r.Read()) ids.Add(r.GetString(0));
        }
        var matches = new List<JsonObject>();
        foreach (var id in ids)
        {
            // A gap whose view or scope now fails with 403, 404 or 409 is left out of the matches
            // rather than failing the whole lookup.
            var view = GapView(db, tx, id, origin);
            try
            {
                var parsed = GapRequest(view);
                if (GapIdentity(parsed, origin, db, tx, view["checker_version"]!.GetValue<string>(),
                    view["dictionary_version"]!.GetValue<string>()) == identity) matches.Add(view);
            }
            catch (ApiFault f) when (f.Status is 403 or 404 or 409)
            {
                // Lifecycle/rule changes do not rewrite the old fact. Its source scope was verified when submitted.
            }
        }
        return matches;
    }
    /// <summary>
    /// Prefers a gap in pending_review, then one in received, then the oldest match of any status;
    /// returns null for an empty list.
    /// </summary>
    private static JsonObject? PreferredGap(List<JsonObject> matches)
        => matches.FirstOrDefault(v => v["status"]!.GetValue<string>() == "pending_review")
            ?? matches.FirstOrDefault(v => v["status"]!.GetValue<string>() == "received") ?? matches.FirstOrDefault();
    /// <summary>
    /// Works on a deep copy, so the caller's object is unchanged. It drops request_id and
    /// public_intake and pins the dictionary and checker versions the gap will be evaluated under.
    /// </summary>
    private static JsonObject QueuedGapRequest(JsonObject value, bool hasDemand = true)
    {
        var clean = (JsonObject)value.DeepClone();
        clean.Remove("request_id");
        clean.Remove("public_intake");
        // Submissions admitted before a rule upgrade remain bound to their original algorithm. A later
        // inspection walks that captured contract instead of retroactively changing the evidence gate.
        clean["dictionary_version"] = "pelnoro.conditions.v1";
        clean["checker_version"] = GapChecker;
        clean["has_demand"] = hasDemand;
        return clean;
    }
    /// <summary>
    /// Returns the latest time, across all matches, at which a resubmission may be admitted; an
    /// empty list gives 0. For example, a received gap with next_review_ms 1000 and a checked gap
    /// readmitted at 5000 give 5000. A readmission time that cannot be parsed becomes
    /// long.MaxValue, which blocks indefinitely.
    /// </summary>
    private static long SemanticCooldownAt(SqliteConnection db, SqliteTransaction tx, List<JsonObject> matches)
    {
        long readyAt = 0;
        foreach (var match in matches)
        {
            var id = match["gap_id"]!.GetValue<string>();
            // Dropping the last character of the attempt-0 id gives a prefix, and the query
            // matches any run id that starts with it.
            var prefix = DeepInspectionBudget.CachedGapAttemptId(id, 0)[..^1];
            // Checks sqlite_master first, so a database without deep_inspection_runs does not
            // fail; the && skips the run query in that case.
            bool attempted = Scalar(db, tx, "SELECT name FROM sqlite_master WHERE type='table' AND name='deep_inspection_runs'") is string
                && Scalar(db, tx, "SELECT 1 FROM deep_inspection_runs WHERE batch IN('daily_cache','daily_review') AND substr(id,1,length($prefix))=$prefix LIMIT 1", ("$prefix", prefix)) != null;
            if (attempted || match["status"]!.GetValue<string>() is "checked" or "rejected" or "archived")
                readyAt = Math.Max(readyAt, GapReadmissionAt(db, tx, id, match) ?? long.MaxValue);
            else readyAt = Math.Max(readyAt, match["next_review_ms"]!.GetValue<long>());
        }
        return readyAt;
    }
    /// <summary>
    /// Reads the capability version either on the given connection and transaction or through the
    /// overload that opens its own, then throws 409 faults when the requested scope does not match
    /// the published facts.
    /// </summary>
    private DeepCard? ValidateGapScope(PublicGapRequest input, string origin, SqliteConnection? db = null, SqliteTransaction? tx = null)
    {
        var view = (db == null)
            ? ReadCapabilityVersion(input.Subject.CardId, origin, input.Subject.CardVersion)
            : ReadCapabilityVersion(db, tx!, input.Subject.CardId, origin, input.Subject.CardVersion);
        var reference = input.Subject.Profile;
        if (reference == null)
        {
            // A card that has a deep_card must be addressed through a profile; a request without
            // one is accepted only for cards without depth, and then the method returns null.
            if (view["deep_card"] != null) throw Fault("gap_scope_invalid", "This exact card already has depth; specify its fixed profile.", 409);
            return null;
        }
        var resolved = RecipeContract.Resolve(reference, view);
        if (resolved.CardId != reference.CardId || resolved.CardVersion != reference.CardVersion
            || !RecipeContract.Matches(reference, resolved.Profile))
            throw Fault("gap_scope_invalid", "The exact profile/component/recipe reference does not match published facts.", 409);
        var card = resolved.Card;
        // Each listed evidence id must name exactly one evidence entry that matches the component
        // version, lists the profile and covers the condition key when one is set. An empty
        // EvidenceIds list passes unchecked.
        foreach (var id in input.EvidenceIds)
            if (card.Evidence.SingleOrDefault(e => e.EvidenceId == id) is not { } evidence
                || evidence.SourceVersion != reference.ComponentVersion
                || !evidence.ProfileIds.Contains(reference.ProfileId)
                || input.ConditionKey != null && !evidence.Covers.Any(c => c.Key == input.ConditionKey))
                throw Fault("gap_evidence_scope", "Evidence must cover this exact version/profile/component and registered condition key.", 409);
        return card;
    }
    /// <summary>
    /// Builds the public JSON for a gap from the stored request and its row columns. The
    /// transaction may be null, as in ReadPublicGap. A missing row raises a 404.
    /// </summary>
    private static JsonObject GapView(SqliteConnection db, SqliteTransaction? tx, string id, string origin)
    {
        using var c = Store.Cmd(db, "SELECT request_json,status,workflow_version,fact_assessment,lease_until_ms,next_review_ms,created_at,updated_at FROM public_gaps WHERE id=$id", ("$id", id));
        c.Transaction = tx;
        using var r = c.ExecuteReader();
        if (!r.Read()) throw Fault("not_found", "公开缺口不存在。", 404);
        var request = JsonNode.Parse(r.GetString(0))!.AsObject();
        var view = new JsonObject
        {
            ["schema_version"] = request["schema_version"]!.DeepClone(), ["dictionary_version"] = request["dictionary_version"]!.DeepClone(),
            ["checker_version"] = request["checker_version"]!.DeepClone(), ["gap_id"] = id, ["subject"] = request["subject"]!.DeepClone(),
            ["code"] = request["code"]!.DeepClone(), ["condition_key"] = request["condition_key"]?.DeepClone(),
            ["evidence_ids"] = request["evidence_ids"]!.DeepClone(), ["status"] = r.GetString(1), ["workflow_version"] = r.GetInt32(2),
            ["fact_assessment"] = r.GetString(3), ["lease_until_ms"] = r.IsDBNull(4) ? null : r.GetInt64(4), ["next_review_ms"] = r.GetInt64(5),
            ["created_at"] = r.GetString(6), ["updated_at"] = r.GetString(7), ["status_url"] = PublicOrigin(origin) + "/api/v1/public-gaps/" + id,
            ["page_url"] = PublicOrigin(origin) + "/gaps/" + id, ["fact_mutation"] = false, ["execution_state"] = "not_executed"
        };
        // fact_mutation is true only when a stored processing_result has the state "published";
        // otherwise it stays false.
        if (request["processing_result"] is { } result)
        {
            view["processing_result"] = result.DeepClone();
            view["fact_mutation"] = result["state"]?.GetValue<string>() == "published";
        }
        // The discovery key appears only when there is feedback.
        var discovery = DiscoveryGapFeedback(db, tx, id);
        if (discovery.Count > 0) view["discovery"] = discovery;
        return view;
    }
    /// <summary>
    /// Rebuilds a request from a view, with a fixed schema and an internal source tag, so that
    /// scope and identity can be checked again.
    /// </summary>
    private static PublicGapRequest GapRequest(JsonObject view) => new(
        "pelnoro.public-gap.v1", "internal-gap-read", true, view["subject"]!.Deserialize<PublicGapSubject>(DeepCardContract.Wire),
        view["code"]!.GetValue<string>(), view["condition_key"]?.GetValue<string>(), view["evidence_ids"]!.Deserialize<string[]>(Json.Options));
    /// <summary>
    /// Runs without a transaction. Scope is validated again on every read, so a gap whose card or
    /// profile no longer matches raises a fault instead of returning its view.
    /// </summary>
    public JsonObject ReadPublicGap(string id, string origin)
    {
        using var db = store.Open();
        var view = GapView(db, null, id, origin);
        ValidateGapScope(GapRequest(view), origin);
        return view;
    }
    /// <summary>
    /// Wraps the generic receipt with gap fields; the submitted subject and evidence ids are added
    /// only when the original submission is supplied.
    /// </summary>
    private JsonObject GapReceipt(string contributionId, JsonObject view, string origin, bool duplicate = false, PublicGapRequest? submitted = null)
    {
        var receipt = Receipt(contributionId, view["status"]!.GetValue<string>(), origin, null, null, null, null, null,
            ["公开缺口仅供复核；处理状态不等于能力事实验证、执行或发布。"], duplicate);
        receipt["gap_id"] = view["gap_id"]!.DeepClone();
        receipt["gap_status_url"] = view["status_url"]!.DeepClone();
        // Compatibility with the earlier unpublished gap receipts. Both names return the held audit envelope.
        receipt["read_url"] = view["status_url"]!.DeepClone();
        receipt["workflow_version"] = view["workflow_version"]!.DeepClone();
        if (view["processing_result"] is { } result) receipt["processing_result"] = result.DeepClone();
        if (submitted != null)
        {
            receipt["submitted_subject"] = JsonSerializer.SerializeToNode(submitted.Subject, Json.Options);
            receipt["submitted_evidence_ids"] = JsonSerializer.SerializeToNode(submitted.EvidenceIds, Json.Options);
        }
        return receipt;
    }
    /// <summary>
    /// Re-reads the gap, which also validates its scope again, and rebuilds the receipt while
    /// keeping the duplicate flag. It copies the four retained fields from the old receipt because
    /// GapReceipt called without a submission does not produce them.
    /// </summary>
    private JsonObject RefreshGapReceipt(JsonObject receipt, string origin)
    {
        var view = ReadPublicGap(receipt["gap_id"]!.GetValue<string>(), origin);
        var refreshed = GapReceipt(receipt["contribution_id"]!.GetValue<string>(), view, origin,
            receipt["duplicate"]?.GetValue<bool>() == true, null);
        foreach (var retained in new[] { "submitted_subject", "submitted_evidence_ids", "has_demand", "demand_origin" })
            if (receipt[retained] != null) refreshed[retained] = receipt[retained]!.DeepClone();
        return refreshed;
    }
    /// <summary>
    /// Bases the time on the latest inspection run start if any exists, else on updated_at. It
    /// returns null when that text does not parse, otherwise the later of next_review_ms and the
    /// base time plus 24 hours. For example, a run started at 10:00 with an earlier next_review_ms
    /// gives 10:00 the next day.
    /// </summary>
    private static long? GapReadmissionAt(SqliteConnection db, SqliteTransaction tx, string id, JsonObject view)
    {
        string? attempted = null;
        if (Scalar(db, tx, "SELECT name FROM sqlite_master WHERE type='table' AND name='deep_inspection_runs'") is string)
        {
            var prefix = DeepInspectionBudget.CachedGapAttemptId(id, 0)[..^1];
            attempted = Scalar(db, tx,
                "SELECT started_at FROM deep_inspection_runs WHERE batch IN('daily_cache','daily_review') AND substr(id,1,length($prefix))=$prefix ORDER BY started_at DESC LIMIT 1",
                ("$prefix", prefix)) as string;
        }
        if (!DateTimeOffset.TryParse(attempted ?? view["updated_at"]!.GetValue<string>(),
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var settledAt)) return null;
        var cacheCooldown = settledAt.AddHours(24).ToUnixTimeMilliseconds();
        // Never make an immature workflow stricter. A mature result is retried 24 hours later without
        // spending another submitter quota or turning the old audit value into fresh external evidence.
        return Math.Max(view["next_review_ms"]!.GetValue<long>(), cacheCooldown);
    }
    private static void RequeueGapIn(SqliteConnection db, SqliteTransaction tx, string id, JsonObject view, long readyAt, DateTimeOffset now)
    {
        // Reloads the raw request_json because the view does not carry worker_attempt_id, which
        // must be stripped along with processing_result.
        var request = JsonNode.Parse((string)Scalar(db, tx, "SELECT request_json FROM public_gaps WHERE id=$id", ("$id", id))!)!.AsObject();
        request.Remove("worker_attempt_id");
        request.Remove("processing_result");
        // Resets the gap to received, bumps workflow_version, sets the assessment to unknown and
        // clears the lease. The workflow_version condition means that if another writer has
        // already moved the version, this update matches no row.
        Run(db, tx, "UPDATE public_gaps SET request_json=$request,status='received',workflow_version=workflow_version+1,fact_assessment='unknown',lease_until_ms=NULL,next_review_ms=$next,updated_at=$now WHERE id=$id AND workflow_version=$version",
            ("$request", request.ToJsonString(Json.Options)), ("$next", readyAt), ("$now", now.ToString("O")),
            ("$id", id), ("$version", view["workflow_version"]!.GetValue<int>()));
    }
    /// <summary>
    /// Commits only when WritePublicGapIn returns; an exception disposes the transaction
    /// uncommitted, so none of its writes persist.
    /// </summary>
    public PublicContributionResult WritePublicGap(JsonElement input, string origin)
    {
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        var result = WritePublicGapIn(db, tx, input, origin);
        tx.Commit();
        return result;
    }
}
