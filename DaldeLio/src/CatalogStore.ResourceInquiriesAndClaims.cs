/*
 * Stores and reads the policy that a verified resource controller sets for inquiries about a
 * claimed public resource, and builds the SQL that decides which services can receive mailbox
 * inquiries. A policy change is checked by ValidateResourceInquiry and then saved by
 * SaveClaimedInquiry as a versioned receipt row in catalog_requests. ClaimedInquirySql reads that
 * receipt back and accepts it only while the listing, account, contact verification, owner
 * principal and approved claim all still hold. MailboxCardSourceSql adds those claimed resources
 * to owner intent cards, and ReadMailboxCard and the page helpers build on it. The file also
 * restores intent-card deletions from a separate ledger and handles resource-claim challenges,
 * verification and maintenance.
 */
using System.Data.Common;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace DaldeLio;

public sealed partial class CatalogStore
{
    /// <summary>
    /// Checks a requested inquiry policy and returns the settings with PrincipalRef resolved. It
    /// takes the transaction the caller will save in, so the owner and principal checks use the
    /// same snapshot as SaveClaimedInquiry.
    /// </summary>
    private ResourceInquirySettings ValidateResourceInquiry(SqliteConnection db, SqliteTransaction tx,
        IntentAccountStore accounts, string actor, ResourceInquiryChange input)
    {
        // A negative ExpectedPolicyVersion turns the settings into null, so the request fails the
        // same way as a missing or unlisted policy. For example, -1 gives resource_inquiry_invalid
        // (400).
        var settings = input.ExpectedPolicyVersion < 0 ? null : input.Settings;
        if (settings is null || settings.InquiryPolicy is not ("disabled" or "contact_only" or "manual_mailbox" or "agent_auto"))
            throw Fault("resource_inquiry_invalid", "Select a documented inquiry policy and its current policy version.", 400);
        var owner = accounts.RequireL1(db, tx, actor);
        // If no principal is given, one is picked only when the owner has exactly one. With
        // principals [P1] and a null ref the result is P1. With two principals and a null ref it
        // is null, which gives the 404 below.
        var principal = settings.PrincipalRef ?? (owner.Principals.Length == 1 ? owner.Principals[0].PrincipalId : null);
        if (principal is null || owner.Principals.All(p => p.PrincipalId != principal))
            throw Fault("not_found", "Select a principal owned by the resource controller.", 404);
        if (settings.InquiryRules is not null) InquiryReceivingRulesContract.Validate(settings.InquiryRules);
        // Only agent_auto needs an endpoint. An endpoint supplied with any other policy is still
        // checked for length and shape below.
        if (settings.InquiryPolicy == "agent_auto" && string.IsNullOrWhiteSpace(settings.AgentEndpoint))
            throw Fault("resource_inquiry_endpoint_required", "agent_auto needs an explicitly selected HTTPS agent endpoint; manual_mailbox does not.", 400);
        if (settings.AgentEndpoint is not null
            && (settings.AgentEndpoint.Length > 2000 || !IntentCardContract.SafeEndpoint(settings.AgentEndpoint)))
            throw Fault("resource_inquiry_endpoint_invalid", "Use a public HTTPS agent endpoint without credentials or secret query parameters.", 400);
        return settings with { PrincipalRef = principal };
    }

    /// <summary>
    /// Saves one new policy version as an inquiry receipt, using optimistic versioning against the
    /// latest receipt for this service and actor. The caller must have run ValidateResourceInquiry
    /// first, because the principal is taken from settings as given.
    /// </summary>
    private ResourceInquiryReceipt SaveClaimedInquiry(SqliteConnection db, SqliteTransaction tx, IntentAccountStore accounts,
        string actor, string id, string key, ResourceInquiryChange input, ResourceInquirySettings settings)
    {
        var current = LatestClaimedInquiry(db, tx, id, actor);
        // With no receipt yet, the expected version is 0. The first save must send 0 and gets
        // policy version 1, the next must send 1, and so on. A stale number gives 409.
        int expected = current?.PolicyVersion ?? 0;
        if (expected != input.ExpectedPolicyVersion)
            throw Fault("resource_inquiry_version_conflict", "The resource inquiry policy changed; read it before confirming this update.", 409);
        var claim = CurrentResourceClaim(db, tx, id, actor)
            ?? throw Fault("resource_control_required", "A retained approval for this exact resource controller is required.", 403);
        var item = Active(db, tx, id);
        // checked() raises OverflowException rather than wrapping when the version is already
        // int.MaxValue. The receipt records the listing's current version and catalog revision at
        // confirmation time.
        ResourceInquiryReceipt receipt = new(ClaimedInquirySchema, id, claim, checked(expected + 1), item.Version,
            item.CatalogRevision, settings, DateTimeOffset.UtcNow.ToString("O"), accounts.TestOnly);
        // ClaimedInquirySql later finds these rows by the actor and an operation of the form
        // 'claimed-inquiry-policy:<id>:v1', and picks the row with the highest policy_version. The
        // digest holds a hash of the request input, and the response holds the full receipt.
        Run(db, tx, "INSERT INTO catalog_requests(actor,operation,request_key,digest,response) VALUES($actor,$operation,$key,$digest,$response)",
            ("$actor", actor), ("$operation", ClaimedInquiryOperation(id)), ("$key", key),
            ("$digest", Hash(Encode(input))), ("$response", Encode(receipt)));
        return receipt;
    }

    /// <summary>
    /// Returns a SQL fragment that starts at FROM, so callers put their own SELECT list in front
    /// and may add more AND conditions after it. Rows come only from public published capability
    /// services with a claimed listing, an active account with verified contact, and the latest
    /// receipt that still matches the latest approved claim for the listing's locator.
    /// </summary>
    private string ClaimedInquirySql(SqliteConnection db, SqliteTransaction tx)
    {
        // This is evaluated inside SQL. In test_only account mode, a contact verified by the
        // 'synthetic_fixture' source counts; otherwise only 'manual_evidence' counts.
        var testOnly = "CASE WHEN (SELECT v FROM meta WHERE k='intent_accounts_mode')='test_only' THEN 'synthetic_fixture' ELSE 'manual_evidence' END";
        // The email-verification alternative is included only when the intent_email_accounts table
        // exists. Without it the alternative is the literal 0, so only a non-expired contact
        // verification from the source above qualifies.
        bool mailbox = Scalar(db, tx, "SELECT 1 FROM sqlite_master WHERE type='table' AND name='intent_email_accounts'") is not null;
        string emailVerified = mailbox
            ? "EXISTS(SELECT 1 FROM intent_email_accounts e WHERE e.account_id=a.account_id AND e.email_key=lower(a.email) AND e.verification_source="
                + "CASE WHEN (SELECT v FROM meta WHERE k='intent_accounts_mode')='test_only' THEN 'email_otp_fixture' ELSE 'email_otp' END)"
            : "0";
        // The catalog_requests join picks a single row per listing: the provider's receipt for
        // this service with the highest policy_version cast to an integer. Older versions are
        // never considered, even if the newest one fails a later condition.
        return "FROM catalog_listings l JOIN services s ON s.id=l.service_id JOIN accounts a ON a.account_id=l.provider_subject\r\n"
            + "JOIN catalog_requests r ON r.rowid=(SELECT cr.rowid FROM catalog_requests cr WHERE cr.actor=l.provider_subject AND cr.operation='claimed-inquiry-policy:'||s.id||':v1' ORDER BY CAST(json_extract(cr.response,'$.policy_version') AS INTEGER) DESC LIMIT 1)\r\n"
            + "WHERE s.visibility='public' AND s.status='published' AND s.card_type='capability' AND s.withdrawn=0 "
            + "AND NOT EXISTS(SELECT 1 FROM publishers b WHERE b.id=s.provider AND b.enabled=0) AND NOT EXISTS(SELECT 1 FROM site_restrictions b WHERE (b.scope='service' AND b.subject=s.id) OR (b.scope='provider' AND b.subject=s.provider)) AND "
            + Store.PublicationReadPredicate(db, tx)
            + " AND "
            + (Store.PublicationEligibilityEnabled(db, tx)
                ? "(s.version=" + MailboxPublishedVersionSql(db, tx) + " OR json_extract(r.response,'$.service_version')=" + MailboxPublishedVersionSql(db, tx) + ")"
                : "1=1")
            + " AND l.ownership_state='claimed' AND a.status='active' AND a.contact_status='verified' AND ((a.contact_verification_source=" + testOnly + " AND (a.contact_expires_at IS NULL OR julianday(a.contact_expires_at)>julianday('now'))) OR " + emailVerified
            + ") AND json_extract(r.response,'$.schema_version')='" + ClaimedInquirySchema + "' AND json_extract(r.response,'$.service_id')=s.id\r\n"
            + "AND json_type(r.response,'$.policy_version')='integer' AND json_extract(r.response,'$.policy_version')>0\r\n"
            + "AND EXISTS(SELECT 1 FROM account_principals ap WHERE ap.account_id=l.provider_subject AND ap.principal_id=json_extract(r.response,'$.inquiry.principal_ref') AND ap.role='owner')\r\n"
            + "AND json_extract(r.response,'$.claim_id')=(SELECT c.id FROM catalog_claims c WHERE c.service_id=s.id AND c.actor=l.provider_subject AND c.status='approved' AND c.locator=l.locator_key ORDER BY c.decided_at DESC,c.id DESC LIMIT 1)";
    }

    /// <summary>
    /// The returned fragment refers to the alias s, so it is only valid inside queries that alias
    /// services as s. When publication eligibility is off it is just s.version.
    /// </summary>
    private static string MailboxPublishedVersionSql(SqliteConnection db, SqliteTransaction tx)
        => Store.PublicationEligibilityEnabled(db, tx) ? "(SELECT me.published_revision FROM publication_eligibility_state me WHERE me.service_id=s.id)" : "s.version";

    /// <summary>
    /// Builds the row source for mailbox cards as a UNION ALL of two branches. The first covers
    /// owner intent cards, and the second covers claimed resources that have no intent_card_owners
    /// row. Each branch yields service_id, version, principal_id, inquiry_policy, rules_json and
    /// current_rules_json.
    /// </summary>
    internal string MailboxCardSourceSql(SqliteConnection db, SqliteTransaction tx)
    {
        bool eligibility = Store.PublicationEligibilityEnabled(db, tx);
        // When eligibility is on, the policy, rules and expiry come from the pinned published
        // revision, and the current public_capabilities body must also qualify on policy and
        // expiry. When it is off, both sources are the same current body.
        string bodySource = eligibility ? "mailbox_revision.body_json" : "pc.body_json";
        string version = eligibility ? "r.revision" : "s.version";
        string pin = eligibility ? Store.PublicationEligibilityJoin(db, tx) + " JOIN public_capability_revisions mailbox_revision ON mailbox_revision.service_id=s.id AND mailbox_revision.version=r.revision" : "";
        // If either the pinned or the current body says manual_mailbox, the card is
        // manual_mailbox. For example, pinned agent_auto with current manual_mailbox gives
        // manual_mailbox.
        return "SELECT s.id AS service_id," + version + " AS version,o.principal_id,CASE WHEN " + "json_extract(" + bodySource + ",'$.intent_card.inquiry_policy')='manual_mailbox' OR json_extract(pc.body_json,'$.intent_card.inquiry_policy')='manual_mailbox' THEN 'manual_mailbox' ELSE 'agent_auto' END AS inquiry_policy,json_extract(" + bodySource + ",'$.intent_card.inquiry_rules') AS rules_json,json_extract(pc.body_json,'$.intent_card.inquiry_rules') AS current_rules_json "
            + "FROM services s" + pin + " JOIN intent_card_owners o ON o.service_id=s.id JOIN public_capabilities pc ON pc.service_id=s.id "
            + "WHERE s.visibility='public' AND s.status='published' AND s.card_type='capability' AND s.withdrawn=0 "
            + "AND NOT EXISTS(SELECT 1 FROM publishers b WHERE b.id=s.provider AND b.enabled=0) AND NOT EXISTS(SELECT 1 FROM site_restrictions b WHERE (b.scope='service' AND b.subject=s.id) OR (b.scope='provider' AND b.subject=s.provider)) "
            + "AND json_extract(" + bodySource + ",'$.intent_card.inquiry_policy') IN('manual_mailbox','agent_auto') AND json_extract(pc.body_json,'$.intent_card.inquiry_policy') IN('manual_mailbox','agent_auto') "
            + "AND (json_extract(" + bodySource + ",'$.intent_card.expires_at') IS NULL OR julianday(json_extract(" + bodySource + ",'$.intent_card.expires_at'))>julianday('now')) "
            + "AND (json_extract(pc.body_json,'$.intent_card.expires_at') IS NULL OR julianday(json_extract(pc.body_json,'$.intent_card.expires_at'))>julianday('now')) "
            // A claimed resource may create a mailbox even when it is not an intent_card owner card. Its owner-selected current policy is authoritative over the imported original body.
            + "UNION ALL SELECT s.id AS service_id," + MailboxPublishedVersionSql(db, tx) + " AS version,json_extract(r.response,'$.inquiry.principal_ref') AS principal_id,"
            + "json_extract(r.response,'$.inquiry.inquiry_policy') AS inquiry_policy,json_extract(r.response,'$.inquiry.inquiry_rules') AS rules_json,json_extract(r.response,'$.inquiry.inquiry_rules') AS current_rules_json "
            + ClaimedInquirySql(db, tx) + " AND json_extract(r.response,'$.inquiry.inquiry_policy') IN('manual_mailbox','agent_auto') "
            + "AND NOT EXISTS(SELECT 1 FROM intent_card_owners o WHERE o.service_id=s.id)";
    }

    /// <summary>
    /// Merges the rules from the selected source with the current rules so the result is never
    /// looser than either. For example, selected types [a,b] and current [b,c] give [b]; intervals
    /// of 60 and 30 seconds give 60; payload limits of 4096 and 1024 bytes give 1024.
    /// </summary>
    private static InquiryReceivingRules? MailboxRules(InquiryReceivingRules? selected,
        InquiryReceivingRules? current)
    {
        if (selected is null) return current;
        if (current is null) return selected;
        // Choosing a later policy can tighten, never widen, the old counterpart boundary.
        string[]? types = selected.AllowedMessageTypes is null ? current.AllowedMessageTypes
            : current.AllowedMessageTypes is null ? selected.AllowedMessageTypes
            : selected.AllowedMessageTypes.Intersect(current.AllowedMessageTypes, StringComparer.Ordinal).ToArray();
        return new(types,
            Math.Max(selected.MinimumInquiryIntervalSeconds, current.MinimumInquiryIntervalSeconds),
            Math.Max(selected.MinimumMessageIntervalSeconds, current.MinimumMessageIntervalSeconds),
            Math.Min(selected.MaximumPayloadBytes, current.MaximumPayloadBytes));
    }

    /// <summary>
    /// Reads the mailbox card for one service from the MailboxCardSourceSql source, or returns null
    /// when no row qualifies. Only the first row is used if both union branches or several owner
    /// rows match.
    /// </summary>
    internal MailboxCard? ReadMailboxCard(SqliteConnection db, SqliteTransaction tx, string id)
    {
        const string sql =
            "SELECT mc.principal_id,mc.version,mc.inquiry_policy,mc.rules_json,mc.current_rules_json FROM (" + "@SOURCE@" + ") mc WHERE mc.service_id=$id";
        string source = MailboxCardSourceSql(db, tx);
        using var cmd = Store.Cmd(db, sql.Replace("@SOURCE@", source), ("$id", id)); cmd.Transaction = tx;
        // Column 3 holds the selected or pinned rules and column 4 the current rules, and a NULL
        // in either leaves that side out of the merge. In the claimed branch both columns hold the
        // same receipt rules, so the merge returns them unchanged.
        using var r = cmd.ExecuteReader(); return r.Read()
            ? new(r.GetString(0), r.GetInt32(1), r.GetString(2),
                MailboxRules(r.IsDBNull(3) ? null : Decode<InquiryReceivingRules>(r.GetString(3)),
                    r.IsDBNull(4) ? null : Decode<InquiryReceivingRules>(r.GetString(4))))
            : null;
    }

    /// <summary>
    /// Returns the current controller-chosen inquiry policy for a service as a JSON object, or
    /// null. It gives null when the accounts table is missing, because ClaimedInquirySql joins it,
    /// and when no receipt passes every condition in that SQL.
    /// </summary>
    internal JsonObject? CurrentClaimedResourceInquiry(SqliteConnection db, SqliteTransaction tx, string id)
    {
        if (Scalar(db, tx, "SELECT 1 FROM sqlite_master WHERE type='table' AND name='accounts'") is null) return null;
        var body = Scalar(db, tx, "SELECT r.response " + ClaimedInquirySql(db, tx) + " AND s.id=$id", ("$id", id)) as string;
        if (body is null) return null;
        var inquiry = Decode<ResourceInquiryReceipt>(body);
        // The object is labelled as a current policy, not the original signed body, and carries
        // the policy and catalog versions so readers can tell which confirmation they see.
        return JsonSerializer.SerializeToNode(new {
            source = "claimed_resource_controller",
            evidence = "current_inquiry_policy_not_original_signed_body",
            policy_version = inquiry.PolicyVersion, catalog_revision = inquiry.CatalogRevision,
            service_version = inquiry.ServiceVersion, inquiry_policy = inquiry.Inquiry.InquiryPolicy,
            agent_endpoint = inquiry.Inquiry.AgentEndpoint, inquiry_rules = inquiry.Inquiry.InquiryRules
        }, Json.Options)!.AsObject();
    }

    // The original signed body stays unchanged. The current controller field is a
    // separate, versioned supplement.
    private JsonObject AddCurrentClaimedResourceInquiry(SqliteConnection db, SqliteTransaction tx, string id, JsonObject body)
    {
        // The pinned publication revision is resolved from the body's version field, and the
        // supplement is added only if that revision is eligible.
        var pinned = ResolvePublicationRevision(db, tx, id, body["version"]?.GetValue<int>(), null);
        if (pinned is { Eligible: false }) return body;
        var current = CurrentClaimedResourceInquiry(db, tx, id);
        if (current is not null)
        {
            if (pinned is not null && Convert.ToInt32(Scalar(db, tx, "SELECT version FROM services WHERE id=$id", ("$id", id))) != pinned.Revision
                && current["service_version_at_confirmation"]?.GetValue<int>() != pinned.Revision) return body;
            body["current_inquiry"] = current;
        }
        return body;
    }

    /// <summary>
    /// Builds a one-line bilingual note about the controller's current inquiry choice, or returns
    /// an empty string when the body has no current_inquiry object. Any policy value not listed,
    /// including contact_only or a missing one, is shown as "Original contact only". A missing
    /// version number is shown as "?".
    /// </summary>
    internal static string CurrentInquiryNotice(JsonObject body)
    {
        if (body["current_inquiry"] is not JsonObject current) return "";
        string policy = current["inquiry_policy"]?.GetValue<string>() switch {
            "manual_mailbox" => HumanLanguage.Text("手动信箱", "Manual mailbox"),
            "agent_auto" => HumanLanguage.Text("本人授权代理", "Authorized agent"),
            "disabled" => HumanLanguage.Text("暂不接洽", "Disabled"),
            _ => HumanLanguage.Text("仅原联系入口", "Original contact only")
        };
        return "<p class='fine-print'>" + Views.E(HumanLanguage.Text("资源控制人当前选择：", "Resource controller's current choice: ")
            + policy + HumanLanguage.Text("；接洽政策版本 ", "; inquiry-policy version ") + (current["policy_version"]?.ToString() ?? "?")
            + HumanLanguage.Text("，catalog修订 ", ", catalog revision ") + (current["catalog_revision"]?.ToString() ?? "?")
            + HumanLanguage.Text("。此为当前接洽授权，不改写原签名正文，也不是身份认证或履约承诺。", ". This is current inquiry consent, separate from the original signed content, identity certification and any fulfilment promise.")) + "</p>";
    }

    /// <summary>
    /// Returns false when the intent_card_deletions table does not exist, so databases without
    /// deletion support report no deletions.
    /// </summary>
    internal static bool IsDeletedOwnerCard(SqliteConnection db, SqliteTransaction tx, string id)
    {
        if (Scalar(db, tx, "SELECT 1 FROM sqlite_master WHERE type='table' AND name='intent_card_deletions'") is null) return false;
        return Scalar(db, tx, "SELECT 1 FROM intent_card_deletions WHERE service_id=$id", ("$id", id)) is not null;
    }

    /// <summary>
    /// Replays every deletion recorded in a separate ledger database into a restored database, in
    /// one transaction that is committed only if every entry and the foreign-key check pass. The
    /// returned proof is a hash of the encoded ledger rows in service_id order, so the same ledger
    /// always gives the same proof.
    /// </summary>
    internal static IntentCardDeletionReconciliation ReconcileIntentCardDeletions(string restoredDatabase, string ledgerDatabase)
    {
        LocalArtifactBackup.Safe(restoredDatabase);
        LocalArtifactBackup.Safe(ledgerDatabase);
        // The ledger must exist and must be a different file, with paths compared
        // case-insensitively after full-path resolution. Otherwise the restored copy would be
        // checked against itself.
        if (!File.Exists(ledgerDatabase) || Path.GetFullPath(restoredDatabase).Equals(Path.GetFullPath(ledgerDatabase), StringComparison.OrdinalIgnoreCase)) throw new IOException("Use a separate existing current deletion ledger database.");
        using var ledger = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = ledgerDatabase, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        // The ledger is opened read-only with a deferred transaction, so all its rows are read
        // from one consistent snapshot.
        ledger.Open(); using var lt = ledger.BeginTransaction(true);
        ValidateIntentCardDeletionSchema(ledger, lt);
        var currentMode = Scalar(ledger, lt, "SELECT v FROM meta WHERE k='intent_accounts_mode'") as string;
        var deletions = new List<StoredIntentCardDeletion>();
        using (var cmd = Store.Cmd(ledger, "SELECT service_id,deletion_id,owner_account_id,owner_principal_id,previous_version,version,request_key,request_hash,deleted_at,receipt_json,test_only FROM intent_card_deletions ORDER BY service_id")) { cmd.Transaction = lt; using var r = cmd.ExecuteReader(); while (r.Read()) deletions.Add(IntentCardDeletionRow(r)); }
        var proof = Hash(Encode(deletions));
        using var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = restoredDatabase, Mode = SqliteOpenMode.ReadWrite, Pooling = false }.ToString());
        // Foreign keys are turned on and a 10-second busy timeout is set before the immediate
        // (write-locking) transaction starts, so the final foreign_key_check reflects the inserts.
        db.Open(); using (var cmd = Store.Cmd(db, "PRAGMA foreign_keys=ON; PRAGMA busy_timeout=10000")) cmd.ExecuteNonQuery();
        using var tx = db.BeginTransaction(false);
        try {
            // restored counts every deletion applied, including those already present. already
            // counts only the present ones, and missing counts services absent from the restored
            // database, which are skipped.
            int restored = 0, missing = 0, already = 0;
            foreach (var deletion in deletions) {
                var proved = deletion.Receipt;
                var id = proved.CardId;
                var provider = Scalar(db, tx, "SELECT provider FROM services WHERE id=$id", ("$id", id)) as string;
                if (provider is null) { missing++; continue; }
                // The service's provider, the account mode and the owner principal in the restored
                // database must all match the ledger entry. Any mismatch aborts the whole
                // reconciliation, and nothing is committed.
                if (provider != deletion.Principal || Scalar(db, tx, "SELECT v FROM meta WHERE k='intent_accounts_mode'") as string != currentMode
                    || Scalar(db, tx, "SELECT 1 FROM account_principals WHERE account_id=$a AND principal_id=$p AND role='owner'", ("$a", deletion.Account), ("$p", deletion.Principal)) is null)
                    throw new IOException("Restore deletion identity conflicts with the supplied ledger.");
                var kind = Scalar(db, tx, "SELECT json_extract(body_json,'$.record_kind') FROM public_capabilities WHERE service_id=$id", ("$id", id)) as string;
                // Only owner intent cards, whether live or already marked deleted, may be erased
                // this way. Any other public resource stops the run.
                if (kind is not ("owner_intent" or "owner_intent_deleted")) throw new IOException("Deletion proof cannot erase an unrelated public resource.");
                EnsureIntentCardDeletionSchema(db, tx);
                // An existing deletion row must equal the ledger row exactly, compared as a whole
                // record, or the run stops. When there is no row, the reader is closed before the
                // insert runs on the same connection.
                using (var cmd = Store.Cmd(db, "SELECT service_id,deletion_id,owner_account_id,owner_principal_id,previous_version,version,request_key,request_hash,deleted_at,receipt_json,test_only FROM intent_card_deletions WHERE service_id=$id", ("$id", id))) { cmd.Transaction = tx; using var r = cmd.ExecuteReader(); if (r.Read()) { var existing = IntentCardDeletionRow(r); if (existing != deletion) throw new IOException("Restore deletion receipt conflicts with the supplied ledger."); already++; } else { r.Close(); Run(db, tx, "INSERT INTO intent_card_deletions(service_id,deletion_id,owner_account_id,owner_principal_id,previous_version,version,request_key,request_hash,deleted_at,receipt_json,test_only) VALUES($id,$deletion,$account,$principal,$previous,$version,$key,$hash,$at,$receipt,$test)", ("$id", id), ("$deletion", proved.DeletionId), ("$account", deletion.Account), ("$principal", deletion.Principal), ("$previous", proved.PreviousVersion), ("$version", proved.Version), ("$key", deletion.Key), ("$hash", deletion.Hash), ("$at", proved.DeletedAt), ("$receipt", Encode(proved)), ("$test", proved.TestOnly ? 1 : 0)); } }
                // The deletion state is applied for each entry even if its row already existed, so
                // a partly restored card is brought fully to the deleted state.
                ApplyIntentCardDeletionState(db, tx, id, deletion.Principal, proved.Version, proved.DeletedAt); restored++;
            }
            // Any row returned by foreign_key_check is a violation, so the run throws before
            // commit. The finally block then disposes the uncommitted transaction, which rolls
            // back every change.
            using (var cmd = Store.Cmd(db, "PRAGMA foreign_key_check")) { cmd.Transaction = tx; using var r = cmd.ExecuteReader(); if (r.Read()) throw new IOException("Restored deletion reconciliation failed foreign-key checks."); }
            tx.Commit(); return new("reconciled_against_explicit_current_ledger", restored, missing, already, proof);
        } finally { tx.Dispose(); }
    }

    /// <summary>
    /// Starts a resource-control claim for an L1 account on a publicly visible listing. If the
    /// listing is missing or hidden, the request fails with 409 and no claim is created.
    /// </summary>
    public IntentResourceClaim BeginIntentResourceClaim(IntentAccountStore accounts, string accountId, string serviceId, ClaimRequest input)
    {
        accounts.RequireStore(store); accounts.RequireL1(accountId);
        using (var db = store.Open()) using (var cmd = Store.Cmd(db, "SELECT l.body_json FROM catalog_listings l JOIN services s ON s.id=l.service_id WHERE s.id=$id AND s.visibility='public' AND s.status='published' AND s.card_type='capability' AND s.withdrawn=0 AND NOT EXISTS(SELECT 1 FROM publishers b WHERE b.id=s.provider AND b.enabled=0) AND NOT EXISTS(SELECT 1 FROM site_restrictions b WHERE (b.scope='service' AND b.subject=s.id) OR (b.scope='provider' AND b.subject=s.provider))", ("$id", serviceId)))
        {
            if (cmd.ExecuteScalar() is not string listing) throw Fault("resource_claim_source_unavailable", "This resource lacks a supported authoritative original locator; no claim was created. Ordinary self-owned publication remains available.", 409);
            // ResourceProofUrl runs on the listing's source URL before any claim exists, so a
            // failure there leaves nothing behind. Its result is not kept here.
            ResourceProofUrl(Decode<CatalogItem>(listing).SourceUrl);
        }
        var claim = CreateClaimCore(accountId, serviceId, input, accounts);
        var read = ReadClaim(accountId, claim.ClaimId, false);
        // The challenge is returned only while the claim is still pending. Any other status hides
        // it.
        var pending = read with { Challenge = read.Status == "pending" ? claim.Challenge : null };
        return new(pending, ResourceProofUrl(pending.SourceUrl),
            "Place only the exact challenge text at this fixed controlled location. Verification independently reads it; email control and screenshots are not resource control or an identity badge.", accounts.TestOnly);
    }

    public IntentResourceClaim ReadIntentResourceClaim(IntentAccountStore accounts, string accountId, string claimId)
    {
        accounts.RequireStore(store); accounts.RequireL1(accountId);
        var claim = ReadClaim(accountId, claimId, false);
        return new(claim, ResourceProofUrl(claim.SourceUrl), "Resource control only; not identity verification.", accounts.TestOnly);
    }

    /// <summary>
    /// Verifies a pending claim by fetching the fixed proof URL and approving the claim if the
    /// marker is there. A claim that is not pending cannot be verified again.
    /// </summary>
    public async Task<IntentResourceClaim> VerifyIntentResourceClaimAsync(IntentAccountStore accounts, string accountId, string claimId, IPublicDetailedSourceReader reader, CancellationToken token)
    {
        accounts.RequireStore(store); accounts.RequireL1(accountId);
        var claim = ReadClaim(accountId, claimId, false);
        if (claim.Status != "pending") throw Fault("catalog_claim_not_pending", "The claim is expired or already completed; its proof cannot be replayed.", 409);
        // The fetch decodes at most 16384 bytes and does not follow redirects.
        var proofUrl=ResourceProofUrl(claim.SourceUrl); var source = await reader.ReadDetailedAsync(proofUrl, new() { MaxDecodedBytes = 16384, FollowRedirects = false }, token);
        // The proof is rejected if the text was truncated, the status was not 200, or the final
        // URL differs from the proof URL. The trimmed text must also be the whole marker: the
        // prefix, an optional v2 segment with a positive number of up to ten digits, then 48
        // lowercase hex characters. The regex has a 100 ms timeout.
        var read=source; if (read.Truncated || read.Document.StatusCode != 200 || read.Document.FinalUrl != proofUrl || !Regex.IsMatch(read.Text.Trim(),@"\Apelnoro-(?:v2-[1-9][0-9]{0,9}-)?[a-f0-9]{48}\z",RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(100))) throw Fault("resource_control_not_proven", "The exact bounded control marker was not found at the fixed source location.", 403);
        // The approval uses a fixed decider name and the request key "resource-verify-" plus the
        // claim id. The trimmed marker text is passed in as evidence.
        var verified = DecideClaimCore("resource-control-checker", claimId, new("resource-verify-" + claimId, "approved", claim.SourceUrl, read.Text.Trim(), "original_channel_public_marker", "Server read the fixed original resource control marker; not identity verification."), accounts, accountId);
        return new(verified, proofUrl, "Original publisher body, evidence and identity certification remain unchanged; only this resource's catalog maintenance control was verified.", accounts.TestOnly);
    }

    /// <summary>
    /// Returns the stored listing body as the starting point for maintenance edits. Only the
    /// account recorded as provider_subject can read it; any other account gets 404.
    /// </summary>
    public CatalogItem IntentResourceMaintenanceDraft(IntentAccountStore accounts, string accountId, string serviceId)
    {
        // A deferred read transaction keeps the L1 check and the listing read on the same
        // snapshot.
        accounts.RequireStore(store); using var db=store.Open(); using var tx=db.BeginTransaction(true); accounts.RequireL1(db,tx,accountId);
        var body=Scalar(db,tx,"SELECT body_json FROM catalog_listings WHERE service_id=$id AND provider_subject=$account",("$id",serviceId),("$account",accountId)) as string ?? throw Fault("not_found","记录不可用。",404);
        var value=Decode<CatalogItem>(body); tx.Commit(); return value;
    }

    /// <summary>
    /// Checks that the account store belongs to this catalog store, then hands off to MaintainCore.
    /// </summary>
    public object MaintainIntentResource(IntentAccountStore accounts, string accountId, string serviceId, CatalogMaintenance input)
    {
        accounts.RequireStore(store);
        return MaintainCore(accountId, serviceId, input, accounts);
    }

    /// <summary>
    /// Requires an L1 account that is the listing's provider_subject for a publicly visible
    /// capability. A missing resource, a hidden resource and one owned by another account all give
    /// the same 404.
    /// </summary>
    private void RequireResourceEditOwner(SqliteConnection db, SqliteTransaction tx, IntentAccountStore accounts, string accountId, string serviceId)
    {
        accounts.RequireL1(db, tx, accountId);
        if (Scalar(db, tx, "SELECT l.provider_subject FROM catalog_listings l JOIN services s ON s.id=l.service_id WHERE s.id=$id AND s.visibility='public' AND s.status='published' AND s.card_type='capability' AND s.withdrawn=0 AND NOT EXISTS(SELECT 1 FROM publishers b WHERE b.id=s.provider AND b.enabled=0) AND NOT EXISTS(SELECT 1 FROM site_restrictions b WHERE (b.scope='service' AND b.subject=s.id) OR (b.scope='provider' AND b.subject=s.provider))", ("$id", serviceId)) as string != accountId)
            throw Fault("not_found", "The controlled public resource is unavailable.", 404);
    }
}
