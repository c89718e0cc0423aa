/*
 * Runs public cooperation summaries through a preview, confirm and moderate lifecycle, and reads
 * exact versions of published capability bodies. The owner previews a summary, which is stored
 * with a digest of its revision and payload. The owner then confirms by echoing that revision and
 * digest, which moves the row to pending. A reviewer approves or rejects it, and approval copies
 * the payload into public_payload and points the cooperation's approved_summary at it. Capability
 * reads take a body from an eligible publication revision, an archived revision, the current body
 * or a legacy native profile, check its JSON shape, then add the read basis and URLs.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
namespace DaldeLio;
public sealed partial class CatalogStore
{
    /// <summary>
    /// When owner is null the `$a IS NULL` branch drops the owner filter, so moderation can load
    /// any row. A missing row and an owner mismatch both give the same 404. The trailing false
    /// leaves CanConfirm off.
    /// </summary>
    static SummaryDraft Draft(SqliteConnection db, SqliteTransaction tx, string id, string? owner = null)
    {
        using var c = Store.Cmd(db, "SELECT id,cooperation_id,revision,digest,status,payload FROM catalog_public_summaries WHERE id=$id AND ($a IS NULL OR owner=$a)", ("$id", id), ("$a", owner)); c.Transaction = tx;
        using var r = c.ExecuteReader(); if (!r.Read()) throw Fault("not_found", "记录不可用。", 404);
        return new(r.GetString(0), r.GetString(1), r.GetInt32(2), r.GetString(3), r.GetString(4), Decode<PublicCooperationSummary>(r.GetString(5)), false);
    }

    /// <summary>
    /// Two steps run under one operation key per cooperation: "preview" writes a new draft row, and
    /// "confirm" promotes an existing draft. Any other action, or a confirm without DraftId, is
    /// rejected.
    /// </summary>
    public SummaryDraft PublicSummary(string actor, string id, SummaryRequest input) => Request<SummaryDraft>(actor, "cooperation-summary:" + id, input.IdempotencyKey, input, (db, tx) =>
    {
        // Header is loaded with the actor and Owner is checked before either branch, so only the
        // record's owner can preview or confirm.
        var h = Header(db, tx, id, actor); Owner(h, actor);
        if (input.Action == "preview")
        {
            // The digest covers the revision as well as the payload, so the same payload taken at
            // revision 3 and at revision 4 gives different digests.
            var payload = SafeSummary(db, tx, h); var draft = new SummaryDraft(Id("summary-"), id, h.Revision, Hash(Encode(new { v = h.Revision, payload })), "preview", payload, true);
            // The draft stores the revision it was built from and the scope basis from
            // SummaryScope next to the payload, and confirm later compares against these.
            Run(db, tx, "INSERT INTO catalog_public_summaries(id,cooperation_id,owner,revision,digest,payload,status,basis_json) VALUES($id,$coop,$a,$v,$d,$p,'preview',$b)", ("$id", draft.DraftId), ("$coop", id), ("$a", actor), ("$v", h.Revision), ("$d", draft.Digest), ("$p", Encode(payload)), ("$b", Encode(SummaryScope(db, tx, h)))); return draft;
        }
        if (input.Action != "confirm" || input.DraftId is null) throw Fault("catalog_summary_action", "请先预览准确公开内容。", 400);
        // All five checks must hold. For example, a draft previewed at revision 4 followed by a
        // record edit to revision 5 fails on row.Revision != h.Revision with 409. The status check
        // means a draft that is already pending cannot be confirmed a second time.
        var row = Draft(db, tx, input.DraftId, actor); if (row.CooperationId != id || row.Revision != h.Revision || input.ExpectedRevision != row.Revision || input.Digest != row.Digest || row.Status != "preview") throw Fault("version_conflict", "摘要或原事实已变化，请重新预览。", 409);
        // The status becomes pending before IndependentConfirmSummary runs, and the row is read
        // again afterwards so the returned status reflects whatever that call left.
        Run(db, tx, "UPDATE catalog_public_summaries SET status='pending' WHERE id=$id", ("$id", row.DraftId));
        IndependentConfirmSummary(db, tx, row.DraftId);
        return Draft(db, tx, row.DraftId, actor);
    });

    /// <summary>
    /// Ownership comes from a separate owner lookup. Owners get their draft at any status.
    /// Non-owners need the editor flag and a status past preview, so preview drafts stay visible
    /// only to their owner.
    /// </summary>
    public SummaryDraft ReadSummaryDraft(string actor, string id, bool editor = false)
    {
        Subject(actor); using var db = store.Open();
        var owner = Scalar(db, null, "SELECT owner FROM catalog_public_summaries WHERE id=$id", ("$id", id)) is string actual && actual == actor;
        var draft = Draft(db, null, id, owner ? actor : null);
        if (!owner && (!editor || draft.Status is not ("pending" or "approved" or "rejected" or "superseded" or "content_hold" or "content_disallowed"))) throw Fault("not_found", "记录不可用。", 404);
        return draft with { CanConfirm = owner };
    }

    public SummaryDraft ModerateSummary(string reviewer, string id, SummaryDecision input) => Request<SummaryDraft>(reviewer, "summary-decision:" + id, input.IdempotencyKey, input, (db, tx) =>
    {
        if (input.Status is not ("approved" or "rejected") || input.Reason is not ("whitelist_only" or "privacy" or "unsupported_content")) throw Fault("catalog_summary_moderation", "审核依据只涉及隐私和内容规则，不按正负结论筛选。", 400);
        // The draft is loaded without an owner filter and must still be pending at the
        // cooperation's current revision. A record edited after confirmation makes its pending
        // draft unmoderatable with 409. The service must also pass Active.
        var d = Draft(db, tx, id); var h = Header(db, tx, d.CooperationId); if (d.Status != "pending" || d.Revision != h.Revision) throw Fault("version_conflict", "摘要或事实已变化。", 409); Active(db, tx, h.ServiceId);
        if (input.Status == "approved" && input.Reason != "whitelist_only") throw Fault("catalog_summary_moderation", "只批准无私人原文的白名单摘要。", 400);
        // public_payload is filled only on approval and set to NULL otherwise, so a rejected row
        // never carries listable content.
        Run(db, tx, "UPDATE catalog_public_summaries SET status=$s,reviewer=$a,reason=$r,public_payload=CASE WHEN $s='approved' THEN payload ELSE NULL END WHERE id=$id", ("$s", input.Status), ("$a", reviewer), ("$r", input.Reason), ("$id", id));
        // Approval repoints the cooperation to this draft, and PublicSummaries joins on that
        // pointer, so only the latest approved draft is listed.
        if (input.Status == "approved") Run(db, tx, "UPDATE catalog_cooperations SET approved_summary=$d WHERE id=$id", ("$d", id), ("$id", h.Id));
        TrackIndependentContentObject(db, tx, "summary", id);
        return Draft(db, tx, id);
    });
    /// <summary>
    /// Only the owner may withdraw. The work is done by Changed with its flag set, and the response
    /// is the constant { shown = true }.
    /// </summary>
    public object WithdrawSummary(string actor, string id, CooperationLink input) => Request<object>(actor, "cooperation-withdraw:" + id, input.IdempotencyKey, input, (db, tx) => { var h = Header(db, tx, id, actor); Owner(h, actor); Changed(db, tx, id, true); return new { shown = true }; });
    public object DeleteCooperation(string actor, string id, CooperationLink input) => Request<object>(actor, "cooperation-delete:" + id, input.IdempotencyKey, input, (db, tx) =>
    {
        // Deletion is limited to the record's owner, checked before any row is removed.
        var h = Header(db, tx, id, actor); Owner(h, actor);
        // Transient write retries for this permanent record are replay records
        // tied to its identifier; remove recoverable operation rows and then
        // the record's authoritative rows inside the same transaction.
        Run(db, tx, "DELETE FROM catalog_requests WHERE operation LIKE $suffix OR json_extract(response,'$.cooperation_id')=$id",
            ("$suffix", "%:" + id), ("$id", id));
        // Summary ids are collected before the parent delete, because that delete removes the
        // summary rows and their ids could not be queried afterwards.
        var summaryIds = new List<string>();
        using (var c = Store.Cmd(db, "SELECT id FROM catalog_public_summaries WHERE cooperation_id=$id", ("$id", id)))
        {
            c.Transaction = tx;
            using var r = c.ExecuteReader();
            while (r.Read()) summaryIds.Add(r.GetString(0));
        }
        // Summary safety is tracked independently from the detail fact. Delete
        // the parent record row; recursive storage rules remove the summaries.
        Run(db, tx, "DELETE FROM catalog_cooperations WHERE id=$id", ("$id", id));
        // Each removed summary is passed to TrackIndependentContentObject after the delete, inside
        // the same transaction.
        foreach (var summaryId in summaryIds) TrackIndependentContentObject(db, tx, "summary", summaryId);
        return new { deleted = true };
    });

    /// <summary>
    /// Returns at most 100 pending drafts, oldest insert first by rowid. Drafts whose revision no
    /// longer matches their cooperation are excluded, matching the revision check in
    /// ModerateSummary.
    /// </summary>
    public string[] PendingSummaries()
    {
        using var db = store.Open(); using var c = Store.Cmd(db, "SELECT p.id FROM catalog_public_summaries p JOIN catalog_cooperations c ON c.id=p.cooperation_id WHERE p.status='pending' AND p.revision=c.revision ORDER BY p.rowid LIMIT 100");
        using var r = c.ExecuteReader(); var ids = new List<string>(); while (r.Read()) ids.Add(r.GetString(0)); return ids.ToArray();
    }

    /// <summary>
    /// Unavailable, restricted or source-less services give an empty array rather than an error.
    /// Bad page or limit values give 400.
    /// </summary>
    public PublicCooperationSummary[] PublicSummaries(string serviceId, int page = 1, int limit = 10000)
    {
        // Page bounds always reject; the large upper limit is a trusted
        // governor for existing full listings and summary detail loading.
        if (page is < 1 or > 1000000 || limit is < 1 or > 10000) throw Fault("catalog_page", "页码或大小无效。", 400);
        using var db = store.Open(); using var tx = db.BeginTransaction(true);
        // A missing service yields an empty provider string, which is what IsRestricted receives.
        var provider = Scalar(db,tx,"SELECT provider FROM services WHERE id=$id",("$id",serviceId)) as string ?? "";
        if (!Store.PublicIntentAvailable(db, tx, serviceId) || Store.IsRestricted(db, tx, serviceId, provider) || !PublicSourceAvailable(db, serviceId, tx)) return Array.Empty<PublicCooperationSummary>();
        // Rows are joined through approved_summary, so each cooperation contributes at most its
        // single approved draft, newest cooperation first with id as tie-break.
        using var c = Store.Cmd(db, "SELECT p.id,p.public_payload FROM catalog_cooperations c JOIN catalog_public_summaries p ON p.id=c.approved_summary JOIN services s ON s.id=c.service_id WHERE c.service_id=$id AND s.withdrawn=0 AND p.status='approved' AND p.public_payload IS NOT NULL ORDER BY c.created_at DESC,c.id", ("$id", serviceId)); c.Transaction = tx;
        // Paging is applied after the IndependentContentAllowed filter, so skipped rows count only
        // allowed summaries. For page 2 and limit 10, the first 10 allowed rows are skipped and up
        // to 10 more are collected. skip is long because (1000000-1)*10000 exceeds int range.
        using var r = c.ExecuteReader(); var result = new List<PublicCooperationSummary>(); long skip = (long)(page - 1) * limit; while (r.Read()) { if (!IndependentContentAllowed(db,tx,"summary",r.GetString(0))) continue; if (skip-->0) continue; result.Add(Decode<PublicCooperationSummary>(r.GetString(1))); if (result.Count==limit) break; } return result.ToArray();
    }
    public JsonObject ReadCapabilityVersion(string id, string origin, int? version = null)
    {
        // A null version goes to the current public read. Only an explicit version goes through
        // the exact-version path.
        if (version is null) return ReadPublicCapability(id, origin);
        if (version <= 0) throw Fault("invalid_version", "Version must be positive.", 400);
        using var db = store.Open(); using var tx = db.BeginTransaction(true);
        return ReadCapabilityVersion(db, tx, id, origin, version.Value);
    }
    /// <summary>
    /// default here is false, so a single-card read surfaces corrupt stored JSON as an exception.
    /// </summary>
    internal JsonObject ReadCapabilityVersion(SqliteConnection db, SqliteTransaction tx, string id, string origin, int version)
        => ReadCapabilityVersionIn(db, tx, id, origin, version, default, false);
    /// <summary>
    /// List reads pass true, so a corrupt body becomes a read_failure object instead of failing the
    /// whole list.
    /// </summary>
    internal JsonObject ReadCapabilityListVersion(SqliteConnection db, SqliteTransaction tx, string id, string origin, int version)
        => ReadCapabilityVersionIn(db, tx, id, origin, version, true, false);
    /// <summary>
    /// Validates a stored body and throws JsonException for structural problems, which the tolerant
    /// list path catches in ReadCapabilityVersionIn.
    /// </summary>
    static JsonObject PublishedBodyObject(string raw, string id, int version)
    {
        // A body that parses to an array or scalar is treated as unreadable rather than read.
        var body = JsonNode.Parse(raw) as JsonObject ?? throw new JsonException("Stored public body is not an object.");
        static bool IsString(JsonNode? node) => node is JsonValue value && value.GetValueKind() == JsonValueKind.String;
        // The version and identity checks here fire only when the fields are readable. Unreadable
        // types fall through to the JsonException check below.
        if (body["version"] is JsonValue storedVersion && storedVersion.TryGetValue<int>(out var stored) && stored != version)
            throw Fault("version_not_found", "Stored body does not contain this exact version.", 404);
        if (body["service_id"] is JsonValue storedId && storedId.TryGetValue<string>(out var storedIdentity) && storedIdentity is not null && storedIdentity != id)
            throw Fault("capability_identity_mismatch", "Stored body does not belong to this exact identity.", 409);
        // These required public-contract fields most often expose text-schema
        // drift in a historical row. Check them before lower-value object
        // shapes so a single read cannot jump to an unrelated later error.
        if (!IsString(body["service_id"]) ||
            body["version"] is not JsonValue versionValue || !versionValue.TryGetValue<int>(out _) ||
            !IsString(body["title"]))
            throw new JsonException("Stored public body has unreadable required field types.");
        // read_failure is reserved for the object built in the tolerant catch, so a stored body
        // may not carry one.
        if (body.ContainsKey("read_failure")) throw new JsonException("Stored body cannot declare a projection failure.");
        // Optional projection values can fail while the same top-level object
        // remains parseable. Check every optional boolean field before the
        // dependent reason so one corrupt ordinary legacy row cannot receive a
        // complete-looking response.
        if (body["compatibility_record"] is { } lossyNode) { if (lossyNode is not JsonValue lossyValue || !lossyValue.TryGetValue<bool>(out _)) throw new JsonException("Stored compatibility flag has an unreadable type."); }
        // Each of these keys, when present, must hold an object. The field checks on the next line
        // rely on that.
        foreach (var nested in new[] { "programmatic", "library_material", "source_check" })
            if (body[nested] is { } nestedNode && nestedNode is not JsonObject) throw new JsonException("Stored metadata container has an unreadable type.");
        if ((body["programmatic"] is JsonObject programmatic && programmatic["schema_version"] is { } schemaVersion && !IsString(schemaVersion)) ||
            (body["library_material"] is JsonObject library && library["organization"] is { } organization && !IsString(organization)))
            throw new JsonException("Stored metadata field has an unreadable type.");
        // The reason's type is checked only when compatibility_record is true. Otherwise
        // deep_inspection_reason may hold any type.
        bool lossyCompatibility = body["compatibility_record"] is JsonValue isLossy && isLossy.TryGetValue<bool>(out var compatible) && compatible;
        if (lossyCompatibility && body["deep_inspection_reason"] is { } reasonNode && !IsString(reasonNode))
            throw new JsonException("Stored compatibility reason has an unreadable type.");
        return body;
    }

    /// <summary>
    /// body_sha256 is null when no raw hash is passed.
    /// </summary>
    internal static JsonObject PublishedReadFailure(string id, int version, string code, string? rawSha = null)
        => new()
        {
            ["code"] = code,
            ["scope"] = "fixed_card_data",
            ["card_id"] = id,
            ["card_version"] = version,
            ["body_sha256"] = rawSha
        };

    JsonObject ReadCapabilityVersionIn(SqliteConnection db, SqliteTransaction tx, string id, string origin, int version, bool tolerateBadData, bool currentBody = false)
    {
        if (version <= 0) throw Fault("invalid_version", "Version must be positive.", 400);
        // Active returns the current card and version. Both may be replaced below by the
        // publication revision's values.
        var current = Active(db, tx, id);
        // For a current-body read no version is passed, so the revision lookup is not pinned to
        // the requested number.
        var revision = ResolvePublicationRevision(db, tx, id, currentBody ? null : version);
        if (revision is not null)
        {
            if (!revision.Eligible) throw Fault("version_not_found", "This exact revision is not public.", 404);
            // The v2 scope is the authority. Read this revision through the
            // main card-list projection, even when the legacy card version is
            // missing or ahead of the row being reconstructed/migrated.
            current = current with { Version = revision.Revision, Card = revision.LegacyCardJson };
            version = revision.Revision;
        }
        // With no publication revision, the identity must appear exactly once in the public
        // selection, otherwise 404.
        if (revision is null && store.ReadPublicSelected(db, tx, new[] { id }).Count != 1) throw Fault("not_found", "This identity is not publicly visible.", 404);
        var raw = currentBody ? Scalar(db, tx, "SELECT body_json FROM public_capabilities WHERE service_id=$id", ("$id", id)) as string
            : Scalar(db, tx, "SELECT body_json FROM public_capability_revisions WHERE service_id=$id AND version=$v", ("$id", id), ("$v", version)) as string;
        var basis = currentBody ? "current_published_body" : "archived_revision";
        // When a revision exists, its raw body replaces whatever the table lookups returned.
        if (revision is not null) { raw = revision.RawBody; basis = "eligible_public_revision"; }
        // The revision-scope check runs for every non-current read that has a body, including one
        // taken from the publication revision.
        if (!currentBody && raw is not null) RequirePublicRevisionScope(db, tx, id, version, "capability");
        // A missing historical revision is only ever the unmigrated current
        // version; do not treat a target's current body as any other version.
        if (!currentBody && raw is null && current.Version == version) { raw = Scalar(db, tx, "SELECT body_json FROM public_capabilities WHERE service_id=$id", ("$id", id)) as string; basis = "current_body_exact_match_no_historical_revision"; }
        JsonObject body;
        if (raw is not null)
        {
            // In tolerant mode a corrupt body yields a minimal object carrying the title from the
            // current card and a hash of the raw text, so listings can show the card and flag it.
            try { body = PublishedBodyObject(raw, id, version); }
            catch (JsonException) when (tolerateBadData) { var failure = Decode<Card>(current.Card); return new JsonObject { ["service_id"] = id, ["version"] = version, ["title"] = failure.Title, ["read_failure"] = PublishedReadFailure(id, version, "published_body_unreadable", Hash(raw)) }; }
            // After validation these fields are known to have the right types, so GetValue cannot
            // fail here. These checks cover the cases the earlier conditional checks allowed
            // through.
            if (body["version"]!.GetValue<int>() != version) throw Fault("version_not_found", "Stored body does not contain this exact version.", 404);
            if (body["service_id"]!.GetValue<string>() != id) throw Fault("capability_identity_mismatch", "Stored body does not belong to this exact identity.", 409);
        }
        else if (current.Version == version) { body = LegacyCapabilityBody(db, tx, id, current, origin); basis = "native_current_profile_no_historical_revision"; }
        else throw Fault("version_not_found", "The exact card version does not exist.", 404);
        // Any trailing slash is trimmed from origin before building the versioned read_url.
        // page_url is written only for non-compatibility bodies, so a legacy body keeps the
        // page_url set in LegacyCapabilityBody.
        body["version_read_basis"] = basis; body["read_url"] = origin.TrimEnd('/') + "/api/v1/capabilities/" + id + "?version=" + version; if (body["compatibility_record"]?.GetValue<bool>() != true) body["page_url"] = origin.TrimEnd('/') + "/capabilities/" + id + "?version=" + version; return AddCurrentClaimedResourceInquiry(db, tx, id, body);
    }

    /// <summary>
    /// Builds a compatibility body for the current version from the current card and the public
    /// profile record. It sets compatibility_record to true.
    /// </summary>
    JsonObject LegacyCapabilityBody(SqliteConnection db, SqliteTransaction tx, string id, Existing current, string origin)
    {
        var record = store.ReadPublicSelected(db, tx, new[] { id }).SingleOrDefault();
        if (record is null)
        {
            // If the current global version is ahead of a newly migrated row,
            // the exact historical revision is still public even though no
            // native profile table is the source of truth for that revision.
            var revision = ResolvePublicationRevision(db, tx, id, current.Version);
            if (revision is not null && revision.Eligible) record = new Record(Decode<Card>(revision.LegacyCardJson), revision.Revision, 0, DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch, false);
        }
        if (record is null) throw Fault("not_found", "The original profile is not publicly visible.", 404);
        // Card fields come from the current card, not from the record, and the record supplies
        // only profile and updated_at.
        var card = Decode<Card>(current.Card);
        var body = JsonSerializer.SerializeToNode(card, Json.Options)!.AsObject();
        body["schema_version"] = "pelnoro.capability.v1"; body["service_id"] = id; body["version"] = current.Version; body["record_kind"] = card.OriginKind; body["provider_claimed"] = card.OriginKind == "provider_declared"; body["source_url"] = card.SourceUrl; body["compatibility_record"] = true;
        body["profile"] = JsonSerializer.SerializeToNode(record.Profile, Json.Options); body["updated_at"] = record.UpdatedAt.ToString("O");
        // Native IO/verification records are valid only at the exact exposed
        // version. No fields are fabricated or copied across versions.
        var exposedVersion = Convert.ToInt32(Scalar(db, tx, "SELECT version FROM services WHERE id=$id", ("$id", id)));
        // Each contract field is parsed from its table only when versions match and a string is
        // stored, otherwise it is set to null.
        foreach (var (name, sql) in new[] { ("input_contract", "SELECT input_contract FROM service_io WHERE id=$id"), ("output_contract", "SELECT output_contract FROM service_io WHERE id=$id"), ("verification_policy", "SELECT policy_json FROM service_verification WHERE id=$id") })
            body[name] = exposedVersion == current.Version && Scalar(db, tx, sql, ("$id", id)) is string text ? JsonNode.Parse(text) : null;
        body["deep_inspection_supported"] = false; body["deep_inspection_reason"] = "Native profile retained; this version of the maintained deep importer only supports unclaimed public-source cards.";
        body["unknowns"] = new JsonArray("原生公开profile及输入输出、核验说明保留；尚无深度profile，不据此推断条件匹配。");
        // These URLs use PublicOrigin and carry no version query. ReadCapabilityVersionIn later
        // overwrites read_url but leaves this page_url in place.
        body["read_url"] = PublicOrigin(origin) + "/api/v1/capabilities/" + id;
        body["page_url"] = PublicOrigin(origin) + "/services/" + id;
        return body;
    }
    /// <summary>
    /// Opens its own connection and write transaction and commits only when PublishDeepCardIn
    /// returns normally. An exception leaves the transaction uncommitted, and it is disposed
    /// without being applied.
    /// </summary>
    public PublicContributionResult PublishDeepCard(string requestId, string actor, string serviceId, int expectedVersion, DeepCard deep, string origin, RecipeContractSet? recipeContracts = null, RecipeScenarioSet? recipeScenarios = null)
    { using var db = store.Open(); using var tx = db.BeginTransaction(); var r = PublishDeepCardIn(db, tx, requestId, actor, serviceId, expectedVersion, deep, origin, recipeContracts, recipeScenarios, null); tx.Commit(); return r; }
}
