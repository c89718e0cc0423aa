/*
 * Handles resource ownership claims, owner maintenance of catalog listings, listing withdrawal,
 * correction requests, the pending review queues and validation of content-backfill scope. Each
 * write passes to Request an actor, an operation key built from a prefix and the record id, the
 * input's idempotency key, the input, and a body that runs on a connection and transaction. When
 * an IntentAccountStore is supplied, a second delegate is also passed; it re-checks the account's
 * L1 level and ownership. Reads open their own connection and run without a transaction. Several
 * steps use catalog revision and card version as optimistic concurrency tokens.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace DaldeLio;

public sealed partial class CatalogStore
{
    /// <summary>
    /// Decides a claim inside the transaction. It loads the claim and checks that it is still
    /// pending and still matches the live listing. On approval it also checks the challenge proof
    /// and hands the listing to the claimant. It records the decision and returns the earlier-read
    /// view with the new status, method and reason.
    /// </summary>
    private ClaimView DecideClaimCore(string reviewer, string id, ClaimDecision input, IntentAccountStore? accounts, string? authenticatedAccount) =>
        Request(reviewer, "claim-decision:" + id, input.IdempotencyKey, input, (db, tx) =>
        {
            // With accounts present, L1 is required before any input is validated or any row is
            // read.
            if (accounts is not null) accounts.RequireL1(db, tx, authenticatedAccount);
            if (input.Status is not ("approved" or "rejected")) throw Fault("catalog_decision", "决定无效。", 400);
            Rules.Text(input.Reason, 2, 500, "处置理由");
            string claimant;
            ClaimView claim;
            string recordedHash;
            // SELECT * is read by position: column 2 is taken as the claimant and column 6 as the
            // stored challenge hash, so these depend on the table's column order.
            using (var q = Store.Cmd(db, "SELECT * FROM catalog_claims WHERE id=$id", ("$id", id)))
            {
                // Microsoft.Data.Sqlite rejects a command whose Transaction does not match the
                // connection's pending transaction, so the command is bound to tx.
                q.Transaction = tx;
                using var r = q.ExecuteReader();
                if (!r.Read()) throw Fault("not_found", "记录不可用。", 404);
                claim = Claim(r); claimant = r.GetString(2); recordedHash = r.GetString(6);
            }
            // A claim that belongs to another account gets the same 404 as a missing row, so the
            // two cases look alike to the caller.
            if (accounts is not null && claimant != authenticatedAccount)
                throw Fault("not_found", "记录不可用。", 404);
            // A claim can be decided only once; a second approve or reject on it fails here with
            // 409.
            if (claim.Status != "pending") throw Fault("catalog_claim_not_pending", "申请已结束或过期。", 409);
            var current = Active(db, tx, claim.ServiceId);
            // The claim is pinned to the listing's revision and source locator as they were when
            // it was filed. Any later edit, including an approval of a competing claim, bumps the
            // revision and voids this one.
            if (current.Metadata is null || current.CatalogRevision != claim.Revision ||
                Locator(Decode<CatalogItem>(current.Metadata)) != claim.SourceLocator)
                throw Fault("version_conflict", "原来源或名片已变，请重新申请。", 409);
            if (input.Status == "approved")
            {
                // The method, the normalized source URL and the hash of the observed challenge
                // must all match. Any mismatch gives the same 403, so the caller cannot tell which
                // check failed.
                if (input.VerificationMethod is not ("original_channel_public_marker" or "original_channel_message") ||
                    NormalizeUrl(input.SourceUrl) != claim.SourceUrl ||
                    Hash(input.ObservedChallenge ?? "") != recordedHash)
                    throw Fault("catalog_original_channel_required", "须核对准确原渠道的挑战，截图或本站登录不构成证明。", 403);
                // The challenge also carries the card version it was issued against; it must still
                // equal the live version.
                if (ResourceClaimMarkerVersion(input.ObservedChallenge) != current.Version)
                    throw Fault("version_conflict", "The resource card changed after this challenge was issued. Request a new challenge; no control was granted.", 409);
                // Any non-null string in provider_subject means a maintainer already exists; only
                // NULL lets approval proceed.
                if (Scalar(db, tx, "SELECT provider_subject FROM catalog_listings WHERE service_id=$s",
                    ("$s", claim.ServiceId)) is string)
                    throw Fault("catalog_already_claimed", "已有维护者，不能抢占。", 409);
                // Approval clears confirmed fields and bumps the revision, which makes every other
                // pending claim on this service fail the revision check above.
                Run(db, tx, "UPDATE catalog_listings SET provider_subject=$a,ownership_state='claimed',confirmed_fields_json='[]',revision=revision+1 WHERE service_id=$s",
                    ("$a", claimant), ("$s", claim.ServiceId));
            }
            // The verification method is stored only for approvals; rejections store NULL in that
            // column.
            Run(db, tx, "UPDATE catalog_claims SET status=$status,reviewer=$a,verification_method=$m,decision_reason=$reason,decided_at=$now WHERE id=$id",
                ("$status", input.Status), ("$a", reviewer),
                ("$m", input.Status == "approved" ? input.VerificationMethod : null),
                ("$reason", input.Reason), ("$now", DateTimeOffset.UtcNow.ToString("O")),
                ("$id", id));
            return claim with
            {
                Status = input.Status,
                VerificationMethod = input.Status == "approved" ? input.VerificationMethod : null,
                DecisionReason = input.Reason
            };
        }, accounts is null ? null : (db, tx) =>
        {
            // This delegate repeats the L1 check and requires the claim's service to be public,
            // published, a capability card, not withdrawn, free of a disabled publisher and of
            // service or provider restrictions. No matching row yields null, which differs from
            // the account and gives 404.
            accounts.RequireL1(db, tx, authenticatedAccount);
            if (Scalar(db, tx, """
                SELECT c.actor FROM catalog_claims c
                JOIN services s ON s.id=c.service_id
                WHERE c.id=$id AND s.visibility='public' AND s.status='published'
                  AND s.card_type='capability' AND s.withdrawn=0
                  AND NOT EXISTS(SELECT 1 FROM publishers b WHERE b.id=s.provider AND b.enabled=0)
                  AND NOT EXISTS(SELECT 1 FROM site_restrictions b
                      WHERE (b.scope='service' AND b.subject=s.id)
                         OR (b.scope='provider' AND b.subject=s.provider))
                """, ("$id", id)) as string != authenticatedAccount)
                throw Fault("not_found", "记录不可用。", 404);
        });

    /// <summary>
    /// Returns the stored listing body only when actor is its provider_subject; a missing listing
    /// and someone else's listing both give 404.
    /// </summary>
    public CatalogItem MaintenanceDraft(string actor, string id)
    {
        Subject(actor);
        using var db = store.Open();
        using var q = Store.Cmd(db, "SELECT body_json FROM catalog_listings WHERE service_id=$id AND provider_subject=$a", ("$id", id), ("$a", actor));
        var body = q.ExecuteScalar() as string ?? throw Fault("not_found", "记录不可用。", 404);
        return Decode<CatalogItem>(body);
    }

    /// <summary>
    /// Public entry point; it passes no account store, so no second delegate is given to Request.
    /// </summary>
    public object Maintain(string actor, string id, CatalogMaintenance input) =>
        MaintainCore(actor, id, input, null);

    private object MaintainCore(string actor, string id, CatalogMaintenance input, IntentAccountStore? accounts) =>
        Request(actor, "maintain:" + id, input.IdempotencyKey, input, (db, tx) => MaintainInTransaction(db, tx, actor, id, input), accounts is null ? null : (db, tx) =>
        {
            // Requires L1 and that the account is the listing's current provider_subject; anything
            // else reads as 404.
            accounts.RequireL1(db, tx, actor);
            if (Scalar(db, tx, "SELECT provider_subject FROM catalog_listings WHERE service_id=$id",
                ("$id", id)) as string != actor)
                throw Fault("not_found", "记录不可用。", 404);
        });

    /// <summary>
    /// Applies an owner's edit to a listing. It checks ownership, the concurrency tokens, source
    /// identity and confirmed fields. Then it writes the listing, and for editor-owned records that
    /// have a public_capabilities row it also rewrites that card and appends a revision. It returns
    /// the new catalog revision.
    /// </summary>
    private object MaintainInTransaction(SqliteConnection db, SqliteTransaction tx, string actor, string id, CatalogMaintenance input)
    {
            var current = Active(db, tx, id);
            // Ownership is checked again inside the transaction, so it holds even when no account
            // delegate ran.
            if (current.Metadata is null || Scalar(db, tx, "SELECT provider_subject FROM catalog_listings WHERE service_id=$id",
                ("$id", id)) as string != actor)
                throw Fault("not_found", "记录不可用。", 404);
            if (input.Item is null) throw Fault("catalog_item_invalid", "名片资料不能为空。", 400);
            // Both tokens must match. Example: if the listing is at revision 4 and version 7, the
            // request needs ExpectedRevision 4 and Item.ExpectedVersion 7; any other pair gives
            // 409.
            if (current.CatalogRevision != input.ExpectedRevision || input.Item.ExpectedVersion != current.Version)
                throw Fault("version_conflict", "名片已变化，请刷新。", 409);
            var next = Normalize(input.Item);
            // Maintenance may not move the listing to a different source locator or service id.
            if (Locator(next) != Locator(Decode<CatalogItem>(current.Metadata)) || next.ServiceId != id)
                throw Fault("catalog_source_identity_changed", "维护不改变原来源控制范围。", 409);
            string[] fields = ["title", "description", "categories", "regions", "contact_entry", "price_info", "availability", "stock_info", "declared_constraints"];
            // A null list is rejected, but an empty list passes this check. Each entry must be one
            // of the nine names above.
            if (input.ConfirmedFieldPaths is null || input.ConfirmedFieldPaths.Any(f => !fields.Contains(f))) throw Fault("catalog_confirmed_fields", "只确认本次明确选择的字段。", 400);
            // A provider_quote price needs price_info among the confirmed fields, even when other
            // fields are confirmed.
            if (next.PriceInfo.Type == "provider_quote" && !input.ConfirmedFieldPaths.Contains("price_info"))
                throw Fault("catalog_confirmed_fields", "提供者价目须明确确认本次价格字段。", 400);
            // For records that are not editor-owned, title and description must stay equal to the
            // current card's.
            if (!EditorOwned(current) &&
                (Decode<Card>(current.Card).Title != next.Title || Decode<Card>(current.Card).Description != next.Description))
                throw Fault("catalog_signed_body_preserved", "原发布者正文仍须沿原发布协议更新。", 400);
            // existing_node access is allowed only when NativeExecutable finds a usable entry for
            // this service.
            if (next.AccessMode == "existing_node" && !NativeExecutable(db, tx, id)) throw Fault("catalog_no_node", "没有原登记机器入口。", 400);
            var nextRev = current.CatalogRevision + 1; var at = DateTimeOffset.UtcNow.ToString("O");
            // Looks for the table in sqlite_master so the step still works on databases that lack
            // public_capabilities.
            var publicTable = Convert.ToInt64(Scalar(db, tx,
                "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='public_capabilities'")) != 0;
            var storedPublic = publicTable
                ? Scalar(db, tx, "SELECT body_json FROM public_capabilities WHERE service_id=$id", ("$id", id)) as string
                : null;
            if (EditorOwned(current) && storedPublic is not null)
            {
                var publicCard = PublishedBodyObject(storedPublic, id, current.Version);
                // Only public_source records are edited here; other kinds are refused with 409
                // before anything is written.
                if (publicCard["record_kind"]?.GetValue<string>() != "public_source")
                    throw Fault("resource_maintenance_source_required", "Use the original owner-card editor for this record kind.", 409);
                // The old body is saved under the old version before any field changes.
                PreservePublicBeforeImage(db, tx, id, current.Version, storedPublic, null, at);
                // checked makes version overflow throw rather than wrap.
                var version = checked(current.Version + 1);
                publicCard["version"] = version;
                publicCard["updated_at"] = at;
                publicCard["title"] = next.Title;
                publicCard["description"] = next.Description;
                // summary is regenerated only when the description changed, capped at 260
                // characters. Example: a new 400-character description gives its first 260; a
                // 100-character one is copied whole.
                if (publicCard["description"]?.GetValue<string>() !=
                    JsonNode.Parse(storedPublic)?["description"]?.GetValue<string>())
                    publicCard["summary"] = next.Description[..Math.Min(260, next.Description.Length)];
                // The contact object is replaced whole, carries the next catalog revision and is
                // always marked unverified.
                publicCard["provider_contact"] = new JsonObject {
                    ["entry_url"] = next.ContactEntry,
                    ["catalog_revision"] = nextRev,
                    ["basis"] = "resource_controller_declaration",
                    ["identity_verified"] = false
                };
                // A deep card, if present, takes the new version and timestamp and is flagged
                // stale for review.
                if (publicCard["deep_card"] is JsonObject deep)
                {
                    deep["card_version"] = version; deep["updated_at"] = at;
                    deep["review_state"] = "stale";
                }
                SaveListing(db, tx, id, next, current, nextRev, actor, at,
                    PublicLegacyCard(publicCard, id));
                Run(db, tx, "UPDATE public_capabilities SET body_json=$body,updated_at=$now WHERE service_id=$id",
                    ("$body", publicCard.ToJsonString(Json.Options)), ("$now", at), ("$id", id));
                // Each public edit appends a revision row with a NULL contribution id.
                Run(db, tx, "INSERT INTO public_capability_revisions(service_id,version,body_json,contribution_id,created_at) VALUES($id,$version,$body,NULL,$now)",
                    ("$id", id), ("$version", version), ("$body", publicCard.ToJsonString(Json.Options)), ("$now", at));
            }
            else SaveListing(db, tx, id, next, current, nextRev, actor, at, null);
            // Stored fields are deduplicated and sorted. Example: ["title","price_info","title"]
            // is stored as ["price_info","title"]. This overwrites whatever SaveListing left in
            // the column.
            Run(db, tx, "UPDATE catalog_listings SET confirmed_fields_json=$f WHERE service_id=$id", ("$f", Encode(input.ConfirmedFieldPaths.Distinct().Order().ToArray())), ("$id", id));
            TrackPublicationRevision(db, tx, id);
            // version here is the new catalog revision, not the card version.
            return new { serviceId = id, version = nextRev };
    }

    /// <summary>
    /// Withdraws an editor-owned listing. With editor set, the provider_subject check is skipped,
    /// so editors can withdraw any such listing.
    /// </summary>
    public object WithdrawListing(string actor, string id, CatalogWithdrawal input, bool editor = false) =>
        Request(actor, "withdraw-listing:" + id, input.IdempotencyKey, input, (db, tx) =>
        {
            var current = ReadExisting(db, tx, id) ?? throw Fault("not_found", "记录不可用。", 404);
            // Listings that are not editor-owned cannot be withdrawn here; they get 403.
            if (!EditorOwned(current))
                throw Fault("catalog_control_required",
                    "原提供者名片仍使用原发布者撤回入口。", 403);
            if (!editor && Scalar(db, tx, "SELECT provider_subject FROM catalog_listings WHERE service_id=$id",
                ("$id", id)) as string != actor) throw Fault("not_found", "记录不可用。", 404);
            // The tokens are checked even for an already withdrawn listing, so a stale repeat
            // still gets 409.
            if (current.Version != input.ExpectedVersion || current.CatalogRevision != input.ExpectedRevision)
                throw Fault("version_conflict", "名片已变化，请刷新。", 409);
            // An already withdrawn listing is not changed again, yet the call still succeeds and
            // reports withdrawn.
            if (!current.Withdrawn)
            {
                var at = DateTimeOffset.UtcNow.ToString("O");
                Run(db, tx, "UPDATE services SET withdrawn=1,version=version+1,updated=$at WHERE id=$id",
                    ("$at", at), ("$id", id));
                // The change row copies the version after its increment, taken from the updated
                // services row.
                Run(db, tx, "INSERT INTO changes(service,version,status_version,event,at) SELECT id,version,status_version,'withdrawn',$at FROM services WHERE id=$id",
                    ("$at", at), ("$id", id));
            }
            TrackPublicationRevision(db, tx, id);
            return new { serviceId = id, withdrawn = true };
        });
    /// <summary>
    /// Maps a catalog_corrections row by position, using columns 0, 1, 3, 4 and 5, and column 8 as
    /// a nullable decision reason.
    /// </summary>
    private static CorrectionView Correction(SqliteDataReader r) => new(r.GetString(0), r.GetString(1), r.GetString(3), r.GetString(4), r.GetString(5),
        r.IsDBNull(8) ? null : r.GetString(8));
    public CorrectionView CreateCorrection(string actor, string id, CorrectionRequest input)
    {
        return Request(actor, "correction:" + id, input.IdempotencyKey, input, (db, tx) =>
        {
            // Any existing listing can receive a request; no ownership or account check applies.
            if (ReadExisting(db, tx, id) is null) throw Fault("not_found", "记录不可用。", 404);
            if (input.Kind is not ("correction" or "privacy")) throw Fault("catalog_correction_kind", "请求类型无效。", 400);
            // The description must be 5 to 1200 characters.
            Rules.Text(input.Description, 5, 1200, "请求说明");
            var value = new CorrectionView(Id("correction-"), id, input.Kind, input.Description, "pending", null);
            Run(db, tx, "INSERT INTO catalog_corrections(id,service_id,actor,kind,description,status,created_at) VALUES($id,$s,$a,$k,$d,'pending',$now)",
                ("$id", value.CorrectionId), ("$s", id), ("$a", actor), ("$k", input.Kind), ("$d", input.Description), ("$now", DateTimeOffset.UtcNow.ToString("O")));
            return value;
        });
    }
    /// <summary>
    /// editor is bound as 1 or 0, so editors read any correction and others only their own; both
    /// misses give 404.
    /// </summary>
    public CorrectionView ReadCorrection(string actor, string id, bool editor = false)
    {
        Subject(actor);
        using var db = store.Open();
        using var q = Store.Cmd(db, "SELECT * FROM catalog_corrections WHERE id=$id AND (actor=$a OR $editor=1)",
            ("$id", id), ("$a", actor), ("$editor", editor ? 1L : 0L));
        using var r = q.ExecuteReader();
        if (!r.Read()) throw Fault("not_found", "记录不可用。", 404);
        return Correction(r);
    }
    public CorrectionView DecideCorrection(string reviewer, string id, CorrectionDecision input)
    {
        return Request(reviewer, "correction-decision:" + id, input.IdempotencyKey, input, (db, tx) =>
        {
            // needs_info is not final: pending and needs_info requests can be decided again, while
            // upheld and dismissed are closed by the check below.
            if (input.Status is not ("upheld" or "dismissed" or "needs_info")) throw Fault("catalog_decision", "处置类型无效。", 400);
            Rules.Text(input.Reason, 2, 500, "处置理由");
            CorrectionView value;
            using (var q = Store.Cmd(db, "SELECT * FROM catalog_corrections WHERE id=$id", ("$id", id)))
            {
                q.Transaction = tx;
                using var r = q.ExecuteReader();
                if (!r.Read()) throw Fault("not_found", "记录不可用。", 404);
                value = Correction(r);
            }
            if (value.Status is "upheld" or "dismissed") throw Fault("catalog_request_finished", "此请求已处理。", 409);
            Run(db, tx, "UPDATE catalog_corrections SET status=$s,reviewer=$a,reason=$r,decided_at=$now WHERE id=$id",
                ("$s", input.Status), ("$a", reviewer), ("$r", input.Reason), ("$now", DateTimeOffset.UtcNow.ToString("O")), ("$id", id));
            // The stored status before this call is not kept; the view returns the new status and
            // reason.
            return value with { Status = input.Status, DecisionReason = input.Reason };
        });
    }
    /// <summary>
    /// Returns the ids of unexpired pending claims, oldest first, capped at 100. Expiry compares
    /// expires_ms with the current Unix time in milliseconds.
    /// </summary>
    public string[] PendingClaims()
    {
        using var db = store.Open();
        using var q = Store.Cmd(db, "SELECT id FROM catalog_claims WHERE status='pending' AND expires_ms>$now ORDER BY created_at LIMIT 100",
            ("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        using var r = q.ExecuteReader();
        var a = new List<string>(); while (r.Read()) a.Add(r.GetString(0)); return [.. a];
    }
    /// <summary>
    /// Returns ids of pending and needs_info corrections, oldest first, capped at 100; corrections
    /// have no expiry filter.
    /// </summary>
    public string[] PendingCorrections()
    {
        using var db = store.Open();
        using var q = Store.Cmd(db, "SELECT id FROM catalog_corrections WHERE status IN('pending','needs_info') ORDER BY created_at LIMIT 100");
        using var r = q.ExecuteReader(); var a = new List<string>(); while (r.Read()) a.Add(r.GetString(0)); return [.. a];
    }

    /// <summary>
    /// Returns false when no schema row exists and true for either known schema. It throws 409 on
    /// any other value, leaving that value in place.
    /// </summary>
    private static bool BackfillReady(SqliteConnection db, SqliteTransaction tx)
    {
        var schema = Scalar(db, tx, "SELECT v FROM meta WHERE k='content_backfill_schema'") as string;
        if (schema is not null && schema is not (BackfillSchema or BackfillSelectionSchema))
            throw Fault("backfill_schema_unknown", "Unknown backfill metadata was preserved.", 409);
        return schema is BackfillSchema or BackfillSelectionSchema;
    }
    private static void RequireBackfill(SqliteConnection db, SqliteTransaction tx)
    {
        if (!BackfillReady(db, tx))
            throw Fault("backfill_not_initialized", "Initialize the local scoped backfill metadata first.", 409);
    }
    /// <summary>
    /// Job ids must be 1 to 100 characters, start with an ASCII letter or digit, and otherwise use
    /// only ASCII letters, digits, '-', '.' or '_'. Example: "job-1.a" passes, while "-job" and
    /// "job 1" fail.
    /// </summary>
    private static void BackfillId(string id)
    {
        if (string.IsNullOrEmpty(id) || id.Length > 100 || !char.IsAsciiLetterOrDigit(id[0]) ||
            id.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '.' and not '_'))
            throw Fault("backfill_job_id_invalid", "Use a bounded stable job identifier.", 400);
    }
    /// <summary>
    /// Validates a scope in three passes (bounds, then values, then ValidateBackfillSelection) and
    /// returns a canonical copy, so that equal scopes compare and store alike.
    /// </summary>
    private static ContentBackfillScope BackfillScope(ContentBackfillScope scope)
    {
        // A null scope is caught first by short-circuit. Categories must be non-null with at most
        // 16 entries. Languages may be empty but not null. Kinds need 1 to 6 entries. MaxItems
        // must be 1 to 10,000.
        if (scope is null || scope.PolicyVersion != "pelnoro.content-policy.v2.2-text.1" ||
            scope.Kinds is not { Length: >= 1 and <= 6 } || scope.Categories is not { Length: <= 16 } ||
            scope.Languages is null || scope.Languages.Length > 2 || scope.Media is not ("all" or "text_only" or "with_media") ||
            scope.Risk is not ("all" or "restricted" or "provisional_or_unknown" or "allowed") ||
            scope.MaxItems is < 1 or > 10_000)
            throw Fault("backfill_scope_invalid", "Use the supported policy and bounded kind/category/language/media/decision-state scope.", 400);
        // Duplicate kinds or languages are rejected, while duplicate categories are accepted and
        // merged below. The 80-character category limit applies before trimming.
        if (scope.Kinds.Any(kind => !BackfillKinds.Contains(kind, StringComparer.Ordinal)) ||
            scope.Kinds.Distinct(StringComparer.Ordinal).Count() != scope.Kinds.Length ||
            scope.Languages.Any(language => language is not ("zh_or_mixed" or "en_or_unknown")) ||
            scope.Languages.Distinct(StringComparer.Ordinal).Count() != scope.Languages.Length ||
            scope.Categories.Any(category => string.IsNullOrWhiteSpace(category) || category.Length > 80 || category.Any(char.IsControl)))
            throw Fault("backfill_scope_invalid", "Scope selectors must use actual supported metadata.", 400);
        ValidateBackfillSelection(scope);
        // Kinds and languages are only sorted ordinally. Categories are trimmed, lowercased with
        // the invariant culture, deduplicated and sorted, so [" Food", "food"] becomes ["food"].
        return scope with
        {
            Kinds = [.. scope.Kinds.Order(StringComparer.Ordinal)],
            Categories = [.. scope.Categories.Select(value => value.Trim().ToLowerInvariant()).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)],
            Languages = [.. scope.Languages.Order(StringComparer.Ordinal)]
        };
    }
}
