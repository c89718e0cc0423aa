/*
 * Accepts public, unauthenticated contributions (corrections, observations and capability bundles)
 * and serves capability cards, bundles and stored contribution receipts from a SQLite catalog.
 * Each write checks its JSON envelope with the bounded PublicText/PublicTexts helpers and then
 * looks for a replayed request, so a repeated submission gets its stored body back with status 200
 * and no new contribution id. After that it records the request and receipt, writes the
 * contribution row and marks the object with TrackIndependentContentObject. The correction path
 * runs inside a connection and transaction supplied by its caller and never commits. The
 * observation and bundle paths open and commit their own transaction. Reads open deferred
 * transactions and pass results through the Independent* projection helpers before returning them.
 */
namespace DaldeLio;

using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

//
// Public, unauthenticated contributions.  Every successful response carries a
// receipt directly in its body.  This boundary deliberately performs no email,
// phone or device authentication: unverified actors may help improve the
// commons while staying inside the same bounded schemas.
//
public sealed partial class CatalogStore
{
    /// <summary>
    /// Applies a correction directly only when a live card row exists, the listing is EditorOwned
    /// and "unclaimed", and expected_version matches the active version. Otherwise it keeps the
    /// correction as a suggestion. For example, with active version 4, an expected_version of 4 on
    /// an unclaimed editor-owned card publishes version 5 and returns 200. An expected_version of 3
    /// returns 409 with current_version 4. A provider-maintained target returns 202.
    /// </summary>
    private PublicContributionResult WritePublicCorrectionIn(
        SqliteConnection db,
        SqliteTransaction tx,
        System.Text.Json.JsonElement input,
        string origin,
        Action<JsonObject>? maintainedTransform = null,
        PublicContributionPolicy policy = PublicContributionPolicy.Strict)
    {
        var correction = PublicInput(input, "correction", policy);
        var id = PublicText(correction, "service_id", 1, 64);
        // A missing expected_version is a 400 Fault. A value that is not an integer fails inside
        // GetValue<int> instead.
        var expected = (correction["expected_version"] ?? throw Fault("expected_version_required", "需要当前版本。", 400)).GetValue<int>();
        // URLs are normalised by PublicUrl before ordinal deduplication, so two inputs that
        // normalise to the same string count once.
        var urls = PublicTexts(correction, "source_urls", 25, 2000).Select(PublicUrl).Distinct(StringComparer.Ordinal).ToArray();
        if (urls.Length == 0)
            throw Fault("correction_sources_required", "更正须提供公开依据。", 400);
        PublicText(correction, "reason", 1, 2000);
        var changes = correction["changes"] as JsonObject;
        // The changes object must have 1 to 20 keys, each in CorrectableFields. Twenty-one keys,
        // or a single unknown key, is rejected whole.
        if (changes is null || changes.Count is < 1 or > 20 || changes.Any(p => !CorrectableFields.Contains(p.Key)))
            throw Fault("invalid_correction_fields", "更正只能包含可编辑的公开事实字段。", 400);

        // The replay check comes before Active and Id, so a resubmission neither mints a new
        // contribution id nor writes again.
        if (PublicReplay(db, tx, "correction", correction) is { } replay)
            return new(200, replay.Body);

        var existing = Active(db, tx, id);
        var contributionId = Id("contribution-");
        var liveCard = Scalar(db, tx,
            "SELECT body_json FROM public_capabilities WHERE service_id=$id",
            ("$id", id)) as string;
        var state = Scalar(db, tx,
                "SELECT ownership_state FROM catalog_listings WHERE service_id=$id",
                ("$id", id)) as string;
        var stale = existing.Version != expected;
        // All four conditions must hold. A stale version alone is enough to divert even an
        // unclaimed editor-owned card to review.
        var selfUpdate = liveCard is not null && EditorOwned(existing)
            && state == "unclaimed" && !stale;
        var receipt = Receipt(
            contributionId,
            selfUpdate ? "published" : "needs_review",
            origin,
            id,
            existing.Version,
            changed: selfUpdate ? changes.Select(p => p.Key).ToArray() : Array.Empty<string>(),
            sources: urls,
            warnings: selfUpdate
                ? ["带来源的投稿者更正；不是本站独立认证。"]
                : [stale
                    ? "期望版本已过时；更正建议已保留，没有覆盖当前内容。"
                    : "目标由提供者维护或不是本站未认领来源；第三方异议并列保存，不覆盖签名正文。"]);
        // A stale suggestion is still stored below. These fields only explain the 409 and tell the
        // caller which version to read back.
        if (stale)
        {
            receipt["error_code"] = "version_conflict";
            receipt["message"] = "请读取当前名片再基于新版本提交更正；本建议已保留。";
            receipt["current_version"] = existing.Version;
        }
        // The request row is written with the receipt as it stands at this point. Later additions
        // (archive, version, maintenance_gap) reach storage through SavePublicReceipt.
        InsertPublicRequest(db, tx, contributionId, "correction", correction, receipt);
        var now = DateTimeOffset.UtcNow.ToString("O");
        if (selfUpdate)
        {
            // The before-image is taken from the unmodified live body. Here expected equals
            // existing.Version, because selfUpdate excludes stale requests.
            receipt["previous_version_archive"] = PreservePublicBeforeImage(
                db, tx, id, expected, liveCard!, contributionId, now);
            var card = JsonNode.Parse(liveCard!)!.AsObject();
            // Each change replaces a whole top-level field. The value is deep-cloned because a
            // JsonNode that already has a parent cannot be attached to a second one. A JSON null
            // sets the field to null and does not remove it.
            foreach (var pair in changes)
                card[pair.Key] = pair.Value?.DeepClone();
            // Validation runs on the merged card before the version bump and before
            // maintainedTransform, so edits made by the transform are not validated here.
            ValidatePublicCard(card, policy);
            var next = existing.Version + 1;
            card["version"] = next;
            card["updated_at"] = now;
            maintainedTransform?.Invoke(card);
            // A nested deep_card is brought to the new version and marked "stale", so its review
            // no longer counts as current for the changed card.
            if (card["deep_card"] is JsonObject deepUpdate)
            {
                deepUpdate["card_version"] = next;
                deepUpdate["updated_at"] = now;
                deepUpdate["review_state"] = "stale";
            }
            card["last_correction"] = new JsonObject
            {
                ["contribution_id"] = contributionId,
                ["reason"] = correction["reason"]!.DeepClone(),
                ["source_urls"] = System.Text.Json.JsonSerializer.SerializeToNode(urls, Json.Options),
                ["reported_by"] = "contributor",
            };
            // The merged card must still carry source_url and source_check.checked_at as strings.
            // checked_at is parsed with the invariant culture to date the catalog item.
            var sourceUrl = card["source_url"]!.GetValue<string>();
            var item = PublicCatalogItem(
                card, sourceUrl, id,
                DateTimeOffset.Parse(card["source_check"]!["checked_at"]!.GetValue<string>(),
                    System.Globalization.CultureInfo.InvariantCulture));
            // The catalog revision is bumped by one, separately from the card version.
            SaveListing(db, tx, id, item, existing, existing.CatalogRevision + 1, PublicActor, now,
                PublicLegacyCard(card, id));
            Run(db, tx,
                "UPDATE public_capabilities SET body_json=$body,updated_at=$now WHERE service_id=$id",
                ("$body", card.ToJsonString(Json.Options)), ("$now", now), ("$id", id));
            // The same serialized body goes into the live row and the append-only revision row
            // under version next, so the two stay in step.
            Run(db, tx,
                "INSERT INTO public_capability_revisions(service_id,version,body_json,contribution_id,created_at) VALUES($id,$v,$body,$c,$now)",
                ("$id", id), ("$v", next), ("$body", card.ToJsonString(Json.Options)), ("$c", contributionId), ("$now", now));
            TrackPublicationRevision(db, tx, id, null);
            receipt["version"] = next;
            // The receipt is saved now with its version, then saved again at the end once
            // maintenance_gap has been added.
            SavePublicReceipt(db, tx, contributionId, receipt);
        }
        // A copy of the correction is stored for published and review outcomes alike, tagged with
        // the same contribution id and status as the receipt.
        var rest = (JsonObject)correction.DeepClone();
        rest["contribution_id"] = contributionId;
        rest["reported_by"] = "contributor";
        rest["received_at"] = now;
        rest["status"] = selfUpdate ? "published" : "needs_review";
        Run(db, tx, "INSERT INTO public_capability_corrections VALUES($id,$service,$body,$status,$now)",
            ("$id", contributionId), ("$service", id), ("$body", rest.ToJsonString(Json.Options)),
            ("$status", selfUpdate ? "published" : "needs_review"), ("$now", now));
        // Maintenance is requested only for published corrections. The final flag is true only
        // when no transform was supplied and the policy is Strict. Unpublished corrections record
        // why nothing was queued.
        receipt["maintenance_gap"] = selfUpdate
            ? FixedProfileMaintenanceIn(db, tx, contributionId, id, receipt["version"]!.GetValue<int>(), origin,
                maintainedTransform is null && policy == PublicContributionPolicy.Strict)
            : MaintenanceNotQueued(stale ? "version_conflict" : "correction_not_published");
        SavePublicReceipt(db, tx, contributionId, receipt);
        TrackIndependentContentObject(db, tx, "correction", contributionId);
        return new(stale ? 409 : selfUpdate ? 200 : 202,
            IndependentContributionReceipt(db, tx, "correction", receipt));
    }

    /// <summary>
    /// All field checks run before the database is opened, so a malformed observation never takes a
    /// transaction.
    /// </summary>
    public PublicContributionResult WritePublicObservation(System.Text.Json.JsonElement input, string origin)
    {
        var envelope = PublicInput(input, "observation", PublicContributionPolicy.Strict);
        var serviceId = PublicText(envelope, "service_id", 1, 64);
        var stage = PublicText(envelope, "stage", 1, 40);
        var outcome = PublicText(envelope, "outcome", 1, 50);
        // Stage and outcome must each be one of six fixed values. Anything else is a 400.
        if (stage is not "connection" and not "authentication" and not "installation"
            and not "execution" and not "output_check" and not "user_confirmation")
            throw Fault("invalid_observation_stage", "观察阶段无效。", 400);
        if (outcome is not "passed" and not "partial" and not "failed"
            and not "not_tested" and not "unknown" and not "task_success")
            throw Fault("invalid_observation_outcome", "观察结果无效。", 400);
        // occurred_at must parse in round-trip form and lie no more than five minutes ahead. With
        // the clock at 12:00 UTC, 12:04 is accepted and 12:06 is rejected.
        if (!DateTimeOffset.TryParse(PublicText(envelope, "occurred_at", 1, 80), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var occurred) || occurred > DateTimeOffset.UtcNow.AddMinutes(5))
            throw Fault("invalid_observation_time", "观察时间无效或在未来。", 400);
        var checks = PublicTexts(envelope, "checks_performed", 30, 1500);
        // An outcome of task_success needs at least one entry in checks_performed. Other outcomes
        // may send none.
        if (outcome == "task_success" && checks.Length == 0)
            throw Fault("observation_checks_required", "任务成功必须明确说明执行了哪些检查。", 400);
        PublicTexts(envelope, "unknowns", 30, 1500);
        var _evidence = PublicTexts(envelope, "evidence_urls", 25, 2000).Select(PublicUrl).ToArray();
        PublicText(envelope, "input_category", 1, 300);

        using var db = store.Open();
        using var tx = db.BeginTransaction();
        // An early return here disposes the transaction without committing it, so a replay writes
        // nothing.
        if (PublicReplay(db, tx, "observation", envelope) is { } replay)
            return new(200, replay.Body);
        var existing = Active(db, tx, serviceId);
        var contributionId = Id("contribution-");
        var now = DateTimeOffset.UtcNow.ToString("O");
        var receipt = Receipt(contributionId, "published", origin, serviceId,
            existing.Version, sources: PublicTexts(envelope, "evidence_urls", 25, 2000),
            warnings: ["观察为投稿者上报，限定于给定版本和环境；不计商业调用、收益或总体成功率。"]);
        // Related limits come only from the card itself. Troubleshooting and alternatives are
        // always empty arrays.
        receipt["related_limits"] = KnownLimits(db, tx, serviceId);
        receipt["troubleshooting"] = new JsonArray();
        receipt["alternatives"] = new JsonArray();
        receipt["related_information_note"] = "仅返回该名片已有条件；没有匹配排查资料或经核对的替代候选，不声称自动解决。";
        receipt["reported_service_version"] = envelope["service_version"]?.DeepClone();
        // maintenance_gap is computed before InsertPublicRequest, so the stored request row
        // already carries it.
        receipt["maintenance_gap"] = ObservationMaintenanceIn(db, tx, contributionId, envelope, origin);
        InsertPublicRequest(db, tx, contributionId, "observation", envelope, receipt);
        // The envelope is altered only after the request row captured it. These contributor and
        // identity_verified markers go into the observation row alone.
        envelope["contribution_id"] = contributionId;
        envelope["reported_by"] = "contributor";
        envelope["identity_verified"] = false;
        envelope["received_at"] = now;
        Run(db, tx, "INSERT INTO public_capability_observations VALUES($id,$s,$body,$now)",
            ("$id", contributionId), ("$s", serviceId), ("$body", envelope.ToJsonString(Json.Options)), ("$now", now));
        TrackIndependentContentObject(db, tx, "observation", contributionId);
        var independent = IndependentContributionReceipt(db, tx, "observation", receipt);
        // Commit comes last. Any throw before it leaves the transaction uncommitted when it is
        // disposed, and nothing is written.
        tx.Commit();
        return new(201, independent);
    }

    /// <summary>
    /// Joins the card's limitations and unknowns, in that order, and caps the result at 30 entries.
    /// For example, 25 limitations and 10 unknowns yield all 25 limitations and the first 5
    /// unknowns. A missing card, or fields that are not arrays, contribute nothing.
    /// </summary>
    private static JsonArray KnownLimits(SqliteConnection db, SqliteTransaction tx, string id)
    {
        var body = Scalar(db, tx,
            "SELECT body_json FROM public_capabilities WHERE service_id=$id", ("$id", id)) as string;
        if (body is null)
            return new JsonArray();
        var card = JsonNode.Parse(body)!.AsObject();
        var limitations = card["limitations"] as JsonArray ?? [];
        var unknowns = card["unknowns"] as JsonArray ?? [];
        return new JsonArray(limitations.Concat(unknowns).Take(30).Select(p => p?.DeepClone()).ToArray());
    }

    public PublicContributionResult WritePublicBundle(System.Text.Json.JsonElement input, string origin)
    {
        var bundle = PublicInput(input, "bundle", PublicContributionPolicy.Strict);
        PublicText(bundle, "title", 2, 200);
        // items must hold 1 to 30 entries. connections must be present as an array, may be empty,
        // and may hold at most 60 entries.
        if (bundle["items"] is not JsonArray items || items.Count is < 1 or > 30)
            throw Fault("invalid_bundle", "清单需要1—30项能力和最多60项衔接。", 400);
        var connections = bundle["connections"] as JsonArray;
        if (connections is null || connections.Count > 60)
            throw Fault("invalid_bundle", "清单需要1—30项能力和最多60项衔接。", 400);
        // seen is filled by the item loop and then read by the connection loop, so the item loop
        // must run first.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        using var db = store.Open();
        using var tx = db.BeginTransaction();
        if (PublicReplay(db, tx, "bundle", bundle) is { } replay)
            return new(200, replay.Body);
        foreach (var node in items)
        {
            if (node is not JsonObject item)
                throw Fault("invalid_bundle_item", "清单项无效。", 400);
            var id = PublicText(item, "service_id", 1, 64);
            if (!seen.Add(id)) throw Fault("duplicate_bundle_item", "同一清单不重复引用同一能力。", 400);
            PublicText(item, "role", 1, 1000);
            var existing = Active(db, tx, id);
            // A missing item version compares as null against an int and also yields the 409,
            // which carries the current version.
            if (item["version"]?.GetValue<int>() != existing.Version) throw new ApiFault(409, "version_conflict", "清单引用的版本已变化，请先读回能力。", existing.Version, null);
        }
        // Every connection must point from and to service ids listed in this bundle's items, so it
        // cannot reference an outside capability.
        foreach (var node in connections)
        {
            if (node is not JsonObject link
                || !seen.Contains(PublicText(link, "from", 1, 64)) || !seen.Contains(PublicText(link, "to", 1, 64)))
                throw Fault("invalid_bundle_connection", "衔接只能引用本清单中的稳定能力ID。", 400);
            PublicTexts(link, "conditions", 20, 1500);
            PublicTexts(link, "unknowns", 20, 1500);
        }
        var contributionId = Id("contribution-");
        var bundleId = Id("bundle-");
        // Bundles have no target service. The receipt carries the new bundleId with version 1.
        var receipt = Receipt(contributionId, "published", origin, null, 1, bundleId,
            warnings: ["公共能力清单仅记录引用与条件，不保存私人任务，不执行工作流。"]);
        InsertPublicRequest(db, tx, contributionId, "bundle", bundle, receipt);
        var now = DateTimeOffset.UtcNow.ToString("O");
        // public_intake and request_id are removed only after InsertPublicRequest has stored them,
        // so they stay in the request row but not in the published body.
        bundle.Remove("public_intake"); bundle.Remove("request_id");
        bundle["schema_version"] = "pelnoro.capability-bundle.v1";
        bundle["bundle_id"] = bundleId;
        bundle["version"] = 1;
        bundle["created_at"] = now;
        bundle["read_url"] = PublicOrigin(origin) + "/api/v1/capability-bundles/" + bundleId;
        bundle["page_url"] = PublicOrigin(origin) + "/bundles/" + bundleId;
        bundle["execution_supported"] = false;
        Run(db, tx, "INSERT INTO public_capability_bundles VALUES($id,$body,$now)",
            ("$id", bundleId), ("$body", bundle.ToJsonString(Json.Options)), ("$now", now));
        TrackIndependentContentObject(db, tx, "bundle", bundleId);
        var independent = IndependentContributionReceipt(db, tx, "bundle", receipt);
        tx.Commit();
        return new(201, independent);
    }

    /// <summary>
    /// Looks up by contribution id when one is given and by request_id otherwise. The scope check
    /// runs before any projection or refresh.
    /// </summary>
    public JsonObject ReadPublicContribution(string? id, string? requestId, string? origin)
    {
        using var db = store.Open();
        using var tx = db.BeginTransaction(true);
        string kind;
        JsonObject receipt;
        using (var command = Store.Cmd(db, id is null
            ? "SELECT kind,request_json,response_json FROM public_contributions WHERE request_id=$key"
            : "SELECT kind,request_json,response_json FROM public_contributions WHERE id=$key",
            ("$key", id ?? requestId)))
        {
            // Microsoft.Data.Sqlite requires commands on a connection with a pending transaction
            // to be bound to it.
            command.Transaction = tx;

            using var r = command.ExecuteReader();
            if (!r.Read())
                throw Fault("not_found", "没有这条公共贡献请求。", 404);
            kind = r.GetString(0);
            // Column 2 is the response (the receipt). Column 1 is the original request, used only
            // for the scope check.
            receipt = JsonNode.Parse(r.GetString(2))!.AsObject();
            RequirePublicContributionScope(
                db, tx, kind, JsonNode.Parse(r.GetString(1))!.AsObject(), receipt);
        }
        receipt = IndependentContributionReceipt(db, tx, kind, receipt);
        // The first matching marker decides the result. Hidden content is returned as projected.
        // Otherwise an inspection plan, then a discovery task, then a gap refreshes the receipt
        // for the caller's origin.
        if (receipt["content_public"]?.GetValue<bool>() == false)
            return receipt;
        if (receipt["discovery_inspection_plan_id"] is not null)
            return RefreshDiscoveryInspectionReceipt(receipt, origin);
        if (receipt["discovery_task_id"] is not null)
            return RefreshDiscoveryReceipt(receipt, origin);
        return receipt["gap_id"] is null
            ? receipt
            : RefreshGapReceipt(receipt, origin);
    }

    /// <summary>
    /// A resolved publication revision replaces both the version and the raw body. A revision that
    /// is not Eligible is a 404 and does not fall back to the live card. With no body row at all,
    /// the legacy body is built instead.
    /// </summary>
    public JsonObject ReadPublicCapability(string id, string? origin)
    {
        using var db = store.Open();
        using var tx = db.BeginTransaction(true);
        Store.RequirePublicIntent(db, tx, id);
        var current = Active(db, tx, id);
        var capability = Scalar(db, tx,
            "SELECT body_json FROM public_capabilities WHERE service_id=$id",
            ("$id", id)) as string;
        var revision = ResolvePublicationRevision(db, tx, id, null, null);
        if (revision is not null)
        {
            if (!revision.Eligible) throw Fault("not_found", "This revision is not public.", 404);
            current = current with { Version = revision.Revision, Card = revision.LegacyCardJson };
            capability = revision.RawBody;
        }
        if (capability is null)
            return AddCurrentClaimedResourceInquiry(
                db, tx, id, LegacyCapabilityBody(db, tx, id, current, origin));
        var body = JsonNode.Parse(capability)!.AsObject();
        body["version"] = current.Version;
        body["ownership_state"] = Scalar(db, tx,
            "SELECT ownership_state FROM catalog_listings WHERE service_id=$id", ("$id", id)) as string ?? "unclaimed";
        // sqlite_master is checked first so the owner query runs only when the intent_card_owners
        // table exists. A row there overrides the listing state with "claimed".
        if (Scalar(db, tx,
            "SELECT 1 FROM sqlite_master WHERE type='table' AND name='intent_card_owners'") is not null
            && Scalar(db, tx, "SELECT 1 FROM intent_card_owners WHERE service_id=$id", ("$id", id)) is not null)
        {
            body["ownership_state"] = "claimed";
            body["ownership_basis"] = "account_principal_declaration";
        }
        // Derived after the owner override, so provider_claimed always agrees with the final
        // ownership_state.
        body["provider_claimed"] = body["ownership_state"]!.GetValue<string>() == "claimed";
        body["read_url"] = PublicOrigin(origin) + "/api/v1/capabilities/" + id;
        body["page_url"] = PublicOrigin(origin) + "/capabilities/" + id;
        // Archived pages must not silently inherit the later live card's
        // observations or corrections.  The live card remains the default.
        if (!ReadArchivedBodyHistory)
            body["observations"] = PublicRows(db, tx,
                "SELECT id,body_json FROM public_capability_observations WHERE service_id=$id ORDER BY created_at DESC,id", id, "observation");
        if (!ReadArchivedBodyHistory)
            body["corrections"] = PublicRows(db, tx,
                "SELECT id,body_json FROM public_capability_corrections WHERE service_id=$id ORDER BY created_at DESC,id", id, "correction");
        return AddCurrentClaimedResourceInquiry(db, tx, id, body);
    }

    /// <summary>
    /// Returns at most 100 rows in the SQL order, newest first with ties broken by id. Rows refused
    /// by IndependentContentAllowed are skipped and do not count toward the 100.
    /// </summary>
    private static JsonArray PublicRows(
        SqliteConnection db, SqliteTransaction tx, string sql, string id, string kind)
    {
        using var command = Store.Cmd(db, sql, ("$id", id));
        command.Transaction = tx;
        using var reader = command.ExecuteReader();
        var rows = new JsonArray();
        while (reader.Read())
        {
            var rowId = reader.GetString(0);
            if (!IndependentContentAllowed(db, tx, kind, rowId))
                continue;
            var row = JsonNode.Parse(reader.GetString(1))!.AsObject();
            rows.Add(IndependentPublicProjection(db, tx, kind, rowId, row));
            if (rows.Count == 100) break;
        }
        return rows;
    }
    /// <summary>
    /// Each referenced service goes through RequirePublicIntent and Active before the bundle is
    /// projected. The read and page URLs are rebuilt from the current origin, not from the stored
    /// body.
    /// </summary>
    public JsonObject ReadPublicBundle(string id, string? origin)
    {
        using var db = store.Open();
        using var tx = db.BeginTransaction(true);
        var body = Scalar(db, tx,
            "SELECT body_json FROM public_capability_bundles WHERE id=$id", ("$id", id)) as string
            ?? throw Fault("not_found", "没有这份公开能力清单。", 404);
        var bundle = JsonNode.Parse(body)!.AsObject();
        foreach (var item in bundle["items"]!.AsArray())
        {
            var serviceId = item!["service_id"]!.GetValue<string>();
            Store.RequirePublicIntent(db, tx, serviceId); Active(db, tx, serviceId);
        }
        bundle = IndependentPublicProjection(db, tx, "bundle", id, bundle);
        bundle["read_url"] = PublicOrigin(origin) + "/api/v1/capability-bundles/" + id;
        bundle["page_url"] = PublicOrigin(origin) + "/bundles/" + id;
        return bundle;
    }
}
