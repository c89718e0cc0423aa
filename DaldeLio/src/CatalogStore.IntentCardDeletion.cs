/*
 * Deletes a self-created owner-intent card and keeps a private receipt for each deletion.
 * InitializeIntentCardDeletions installs the receipt schema once, after dependency checks and a
 * backup. DeleteOwnedIntentCard checks ownership, scope and version in one write transaction and
 * stores the receipt. It then calls ApplyIntentCardDeletionState to replace the card with a
 * tombstone and to clear, cancel or revoke its dependent rows. The read and list methods return
 * stored receipts, and IntentCardDeletionRow re-checks each one against its row columns.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace DaldeLio;

public sealed partial class CatalogStore
{
    public object InitializeIntentCardDeletions(string absoluteNewBackup)
    {
        // The probe connection makes the precondition checks before any backup is written, so a
        // failing check leaves no backup behind.
        using (var probe = store.Open())
        {
            var current = Scalar(probe, null, "SELECT v FROM meta WHERE k=$key", ("$key", IntentCardDeletionSchema)) as string;
            if (current == "1") { ValidateIntentCardDeletionSchema(probe, null); return new { created = false, version = 1 }; }
            // A schema marker with any value other than "1", or the receipt table without a
            // marker, is refused rather than rebuilt.
            if (current != null || IntentCardDeletionTable(probe, null, "intent_card_deletions"))
                throw Fault("intent_card_deletion_schema_unknown", "Existing deletion receipts require compatibility mapping; nothing was overwritten.", 409);
            // Requires the accounts schema marker to be "1" and all seven listed tables to be
            // present.
            if (Scalar(probe, null, "SELECT v FROM meta WHERE k='intent_accounts_schema'") as string != "1" || !new[] { "accounts", "principals", "account_principals", "intent_card_owners", "public_capabilities", "public_capability_revisions", "capability_revision_visibility" }.All(name => IntentCardDeletionTable(probe, null, name)))
                throw Fault("intent_card_deletion_dependency_missing", "Initialize the existing account, card and revision domains first.", 409);
            if (!IntentReaderCompatibility.SupportsFloor(Scalar(probe, null, "SELECT v FROM meta WHERE k='intent_reader_floor'") as string))
                throw Fault("intent_reader_incompatible", "The private-data reader is incompatible.", 409);
        }
        // The path is checked only after the probe checks pass. The backup is taken before the
        // write transaction opens.
        if (!Path.IsPathFullyQualified(absoluteNewBackup)) throw Fault("intent_card_deletion_backup_required", "Use a new absolute consistent-backup destination.", 400);
        store.Backup(absoluteNewBackup);
        // Passing false for deferred starts an immediate transaction, so the write lock is held
        // from the re-check through to the commit.
        using var db = store.Open(); using var tx = db.BeginTransaction(false);
        // Repeats the probe's marker check under the lock, because the schema may have been
        // created between the probe and the backup.
        var schemaAdvisory = Scalar(db, tx, "SELECT v FROM meta WHERE k=$key", ("$key", IntentCardDeletionSchema)) as string;
        if (schemaAdvisory == "1") { ValidateIntentCardDeletionSchema(db, tx); tx.Commit(); return new { created = false, version = 1 }; }
        if (schemaAdvisory != null || IntentCardDeletionTable(db, tx, "intent_card_deletions"))
            throw Fault("intent_card_deletion_schema_unknown", "Deletion receipt storage changed before migration; no structure was overwritten.", 409);
        EnsureIntentCardDeletionSchema(db, tx);
        // foreign_key_check returns one row per violation, so any row aborts. The transaction is
        // then disposed without a commit and rolls back.
        using (var c = Store.Cmd(db, "PRAGMA foreign_key_check(intent_card_deletions)")) { c.Transaction = tx; using var r = c.ExecuteReader(); if (r.Read()) throw Fault("intent_card_deletion_foreign_keys", "Deletion receipt migration failed its foreign-key check.", 409); }
        tx.Commit(); return new { created = true, version = 1, backup = absoluteNewBackup };
    }

    /// <summary>
    /// Expects the column order used by every SELECT in this class. The receipt JSON in column 9
    /// must agree with columns 0, 1, 4, 5, 8 and 10, or the row is rejected. The result also
    /// carries the owner account, principal, request key and hash from columns 2, 3, 6 and 7.
    /// </summary>
    private static StoredIntentCardDeletion IntentCardDeletionRow(SqliteDataReader row)
    {
        var receipt = Decode<IntentCardDeletionReceipt>(row.GetString(9));
        if (receipt.SchemaVersion != "pelnoro.intent-card-deletion.v1" || receipt.Scope != "current_business_database_card_current_and_revision_bodies" || receipt.CardId != row.GetString(0) || receipt.DeletionId != row.GetString(1) || receipt.PreviousVersion != row.GetInt32(4) || receipt.Version != row.GetInt32(5) || receipt.DeletedAt != row.GetString(8) || receipt.TestOnly != row.GetBoolean(10))
            throw Fault("intent_card_deletion_receipt_invalid", "The stored deletion receipt is inconsistent.", 409);
        return new(row.GetString(2), row.GetString(3), row.GetString(6), row.GetString(7), receipt);
    }

    public IntentCardDeletionReceipt DeleteOwnedIntentCard(IntentAccountStore accounts, string actor, IntentCardDelete input)
    {
        IntentCardDeletionContract.Validate(input); accounts.RequireStore(store);
        using var db = store.Open(); using var tx = db.BeginTransaction(false);
        RequireIntentCardDeletions(db, tx);
        // The hash covers the whole encoded input, so reusing a key with any field changed counts
        // as a conflict.
        var account = accounts.RequireL1(db, tx, actor); var requestHash = Hash(Encode(input));
        // An idempotent replay: the same actor and key return the saved receipt without deleting
        // again.
        using (var c = Store.Cmd(db, "SELECT service_id,deletion_id,owner_account_id,owner_principal_id,previous_version,version,request_key,request_hash,deleted_at,receipt_json,test_only FROM intent_card_deletions WHERE owner_account_id=$account AND request_key=$key", ("$account", actor), ("$key", input.IdempotencyKey)))
        {
            c.Transaction = tx; using var r = c.ExecuteReader();
            // The principal check runs before the hash comparison, so a caller without the saved
            // principal gets a 404, not a conflict.
            if (r.Read()) { var saved = IntentCardDeletionRow(r); if (!account.Principals.Any(p => p.PrincipalId == saved.Principal)) throw Fault("not_found", "The owned card is unavailable.", 404); if (saved.Hash != requestHash) throw Fault("intent_card_deletion_request_conflict", "This key already identifies another deletion request.", 409); return saved.Receipt; }
        }
        // The card already has a receipt under a different key. The owner gets 410, and anyone
        // else gets the same 404 as an unknown card.
        using (var c = Store.Cmd(db, "SELECT service_id,deletion_id,owner_account_id,owner_principal_id,previous_version,version,request_key,request_hash,deleted_at,receipt_json,test_only FROM intent_card_deletions WHERE service_id=$id", ("$id", input.CardId)))
        {
            c.Transaction = tx; using var r = c.ExecuteReader();
            if (r.Read())
            {
                var saved = IntentCardDeletionRow(r);
                if (saved.Account != actor || !account.Principals.Any(p => p.PrincipalId == saved.Principal))
                    throw Fault("not_found", "The owned card is unavailable.", 404);
                throw Fault("intent_card_already_deleted", "This card was deleted. Read its existing deletion receipt; no new deletion was performed.", 410);
            }
        }
        string principal; int currentVersion;
        // The inner joins need an owner link, a services row and a public capability row. If any
        // is missing, no row comes back and the result is a 404.
        using (var c = Store.Cmd(db, "SELECT o.principal_id,s.version,s.provider,p.body_json FROM intent_card_owners o JOIN services s ON s.id=o.service_id JOIN public_capabilities p ON p.service_id=s.id WHERE s.id=$id", ("$id", input.CardId)))
        {
            c.Transaction = tx; using var row = c.ExecuteReader();
            if (!row.Read() || !account.Principals.Any(p => p.PrincipalId == row.GetString(0))) throw Fault("not_found", "The owned card is unavailable.", 404);
            principal = row.GetString(0); currentVersion = row.GetInt32(1);
            // Direct deletion applies only when the provider, the body's service_id and
            // intent_card.principal_ref all match the owning principal and record_kind is
            // "owner_intent".
            if (JsonNode.Parse(row.GetString(3)) is not JsonObject body || row.GetString(2) != principal || body["record_kind"]?.GetValue<string>() != "owner_intent" || body["service_id"]?.GetValue<string>() != input.CardId || body["intent_card"]?["principal_ref"]?.GetValue<string>() != principal)
                throw Fault("intent_card_deletion_scope", "Only a self-created owner-intent card can use direct deletion; original third-party evidence is not erased.", 409);
        }
        // A card that also exists as a directory record is refused, even when it passed the checks
        // above.
        if (IntentCardDeletionTable(db, tx, "directory_records") && Scalar(db, tx, "SELECT 1 FROM directory_records WHERE id=$id", ("$id", input.CardId)) != null)
            throw Fault("intent_card_deletion_scope", "A signed native resource requires its own existing authority and is not erased by owner-intent deletion.", 409);
        // The version is compared only after the ownership and scope checks. The fault carries the
        // current version so the caller can retry.
        if (currentVersion != input.ExpectedVersion) throw new ApiFault(409, "intent_card_deletion_version_conflict", "Read the current card version before confirming deletion.", currentVersion, null);
        // For example, ExpectedVersion 3 gives a receipt with previous version 3 and version 4.
        // checked throws at int.MaxValue instead of wrapping.
        var nextVersion = checked(currentVersion + 1); var now = DateTimeOffset.UtcNow.ToString("O");
        var receipt = new IntentCardDeletionReceipt("pelnoro.intent-card-deletion.v1", Id("deletion-"), input.CardId, currentVersion, nextVersion, now, "current_business_database_card_current_and_revision_bodies", accounts.TestOnly);
        // The receipt is inserted in the same transaction as the state change, so both commit
        // together or neither does.
        Run(db, tx, "INSERT INTO intent_card_deletions(service_id,deletion_id,owner_account_id,owner_principal_id,previous_version,version,request_key,request_hash,deleted_at,receipt_json,test_only)\nVALUES($id,$deletion,$account,$principal,$previous,$version,$key,$hash,$at,$receipt,$test)", ("$id", input.CardId), ("$deletion", receipt.DeletionId), ("$account", actor), ("$principal", principal), ("$previous", currentVersion), ("$version", nextVersion), ("$key", input.IdempotencyKey), ("$hash", requestHash), ("$at", now), ("$receipt", Encode(receipt)), ("$test", accounts.TestOnly ? 1 : 0));
        // Any fault raised inside ApplyIntentCardDeletionState prevents the commit, and the
        // receipt insert is discarded with it.
        ApplyIntentCardDeletionState(db, tx, input.CardId, principal, nextVersion, now); tx.Commit(); return receipt;
    }

    public IntentCardDeletionReceipt ReadOwnedIntentCardDeletion(IntentAccountStore accounts, string actor, string id)
    {
        IntentCardDeletionContract.Id(id, "card_id"); accounts.RequireStore(store);
        // Passing true for deferred gives a read transaction. The query is limited to the actor's
        // own account, so other owners' receipts read as 404.
        using var db = store.Open(); using var tx = db.BeginTransaction(true); RequireIntentCardDeletions(db, tx); accounts.OwnerAccount(db, tx, actor);
        using var c = Store.Cmd(db, "SELECT service_id,deletion_id,owner_account_id,owner_principal_id,previous_version,version,request_key,request_hash,deleted_at,receipt_json,test_only FROM intent_card_deletions WHERE service_id=$id AND owner_account_id=$account", ("$id", id), ("$account", actor)); c.Transaction = tx; using var r = c.ExecuteReader();
        if (!r.Read()) throw Fault("not_found", "This private deletion receipt is unavailable.", 404); return IntentCardDeletionRow(r).Receipt;
    }

    public IntentCardDeletionPage ListOwnedIntentCardDeletions(IntentAccountStore accounts, string actor, IntentCardDeletionList input)
    {
        // The limit is checked before any database work. For example, 0 or 51 fails with 400.
        if (input.Limit is < 1 or > 50) throw Fault("intent_card_deletion_list_invalid", "Use a deletion receipt page size from 1 to 50.", 400);
        if (input.After != null) IntentCardDeletionContract.Id(input.After, "after"); accounts.RequireStore(store);
        using var db = store.Open(); using var tx = db.BeginTransaction(true); RequireIntentCardDeletions(db, tx); accounts.OwnerAccount(db, tx, actor);
        // The total counts all of the owner's receipts and ignores the After cursor.
        var total = Convert.ToInt64(Scalar(db, tx, "SELECT count(*) FROM intent_card_deletions WHERE owner_account_id=$account", ("$account", actor)));
        var rows = new List<IntentCardDeletionReceipt>(); var hasMore = false;
        // Keyset paging by service_id. Fetching Limit + 1 rows shows whether another page exists
        // without a second query.
        using (var c = Store.Cmd(db, "SELECT service_id,deletion_id,owner_account_id,owner_principal_id,previous_version,version,request_key,request_hash,deleted_at,receipt_json,test_only FROM intent_card_deletions WHERE owner_account_id=$account AND ($after IS NULL OR service_id>$after) ORDER BY service_id LIMIT $limit", ("$account", actor), ("$after", input.After), ("$limit", input.Limit + 1)))
        {
            c.Transaction = tx; using var r = c.ExecuteReader();
            // With Limit 2 and three matching rows, two receipts are returned, hasMore becomes
            // true and the third row is never decoded.
            while (r.Read()) { if (rows.Count == input.Limit) { hasMore = true; break; } rows.Add(IntentCardDeletionRow(r).Receipt); }
        }
        // The next cursor is the last returned card id. The final flag is true only when no
        // further page exists.
        return new(rows.ToArray(), total, hasMore ? rows[^1].CardId : null, !hasMore);
    }

    /// <summary>
    /// Works on the caller's connection and transaction and never commits. A card with no services
    /// row is a silent no-op. Most writes are guarded so that running the same proof again changes
    /// nothing further.
    /// </summary>
    internal static void ApplyIntentCardDeletionState(SqliteConnection db, SqliteTransaction? tx, string id, string principal, int version, string deletedAt)
    {
        IntentCardDeletionContract.Id(id, "card_id"); IntentCardDeletionContract.Id(principal, "principal_id");
        // The version must be at least 2, and the timestamp must parse in round-trip form. The
        // card id and principal pass the contract's id check.
        if (version < 2 || !DateTimeOffset.TryParse(deletedAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out _)) throw Fault("intent_card_deletion_proof_invalid", "Use the exact valid deletion proof metadata.", 409);
        string owner; int currentVersion;
        using (var c = Store.Cmd(db, "SELECT provider,version FROM services WHERE id=$id", ("$id", id))) { c.Transaction = tx; using var r = c.ExecuteReader(); if (!r.Read()) return; owner = r.GetString(0); currentVersion = r.GetInt32(1); }
        // An equal version is allowed so the same proof can be applied again. A newer version or a
        // different provider is refused before anything is erased.
        if (owner != principal || currentVersion > version) throw Fault("intent_card_deletion_restore_conflict", "The target identity or version conflicts with this deletion proof; nothing was erased.", 409);
        var link = Scalar(db, tx, "SELECT principal_id FROM intent_card_owners WHERE service_id=$id", ("$id", id)) as string;
        // With an owner link present, it must name this principal. With no link, which is the
        // state after a completed deletion, a stored receipt for this card and principal must
        // exist.
        if ((link != null && link != principal) || (link == null && (!IntentCardDeletionTable(db, tx, "intent_card_deletions") || Scalar(db, tx, "SELECT 1 FROM intent_card_deletions WHERE service_id=$id AND owner_principal_id=$p", ("$id", id), ("$p", principal)) == null)))
            throw Fault("intent_card_deletion_restore_conflict", "The target authority conflicts with this deletion proof; nothing was erased.", 409);
        // Each optional catalog table is cleared only when it exists.
        if (IndependentTableExists(db, tx, "intent_catalog_dynamic_states")) Run(db, tx, "DELETE FROM intent_catalog_dynamic_states WHERE service_id=$id", ("$id", id));
        if (IndependentTableExists(db, tx, "intent_catalog_sources")) Run(db, tx, "DELETE FROM intent_catalog_sources WHERE service_id=$id", ("$id", id));
        if (IndependentTableExists(db, tx, EvidenceTable)) Run(db, tx, "DELETE FROM intent_catalog_evidence WHERE service_id=$id", ("$id", id));
        if (IndependentTableExists(db, tx, LightweightCatalogTable)) Run(db, tx, "DELETE FROM intent_lightweight_catalogs WHERE service_id=$id", ("$id", id));
        // The tombstone body keeps only the id and provider, with empty texts, paused availability
        // and origin "deleted".
        var tombstone = new Card { ServiceId = id, ProviderId = principal, Title = "Deleted card", Summary = "", Description = "", Availability = "paused", OriginKind = "deleted" };
        var body = Encode(tombstone); var scope = "current_business_database_card_current_and_revision_bodies";
        // The update runs only when some field still differs. changed records whether it ran, and
        // status_version advances only then.
        var changed = 0; using (var c = Store.Cmd(db, "UPDATE services SET body=$body,version=$version,status_version=status_version+1,updated=$at,status_at=$at,withdrawn=1,visibility='private',status='archived' WHERE id=$id AND (body!=$body OR version!=$version OR withdrawn!=1 OR visibility!='private' OR status!='archived')", ("$body", body), ("$version", version), ("$at", deletedAt), ("$id", id))) { c.Transaction = tx; changed = c.ExecuteNonQuery(); }
        // The current public body is replaced with minimal deletion metadata at the new version,
        // so none of the card's own fields remain.
        Run(db, tx, "UPDATE public_capabilities SET body_json=json_object('service_id',service_id,'version',$version,'record_kind','owner_intent_deleted','deleted_at',$at,'deletion_scope',$scope),updated_at=$at WHERE service_id=$id", ("$version", version), ("$at", deletedAt), ("$scope", scope), ("$id", id));
        // Every earlier revision body is overwritten in the same way, but each keeps its own
        // version number.
        Run(db, tx, "UPDATE public_capability_revisions SET body_json=json_object('service_id',service_id,'version',version,'record_kind','owner_intent_deleted','deleted_at',$at,'deletion_scope',$scope) WHERE service_id=$id", ("$at", deletedAt), ("$scope", scope), ("$id", id));
        // Adds a revision at the new version, copied from the body just rewritten. NOT EXISTS
        // stops a rerun from adding a duplicate.
        Run(db, tx, "INSERT INTO public_capability_revisions(service_id,version,body_json,contribution_id,created_at) SELECT service_id,$version,body_json,NULL,$at FROM public_capabilities WHERE service_id=$id AND NOT EXISTS(SELECT 1 FROM public_capability_revisions WHERE service_id=$id AND version=$version)", ("$version", version), ("$at", deletedAt), ("$id", id));
        // Detail tables are keyed by id, and the derived caches below are keyed by card_id. Tables
        // that are absent are skipped.
        foreach (var table in new[] { "service_details", "service_io", "service_verification" }) if (IntentCardDeletionTable(db, tx, table)) Run(db, tx, $"DELETE FROM {table} WHERE id=$id", ("$id", id));
        foreach (var derived in new[] { "public_embedding_cache", "public_sphere_layouts", "public_semantic_layout_candidates" }) if (IntentCardDeletionTable(db, tx, derived)) Run(db, tx, $"DELETE FROM {derived} WHERE card_id=$id", ("$id", id));
        if (IntentCardDeletionTable(db, tx, "discovery_tasks"))
        {
            // Long-watch tasks for this need are cancelled and their criteria emptied. The WHERE
            // clause skips rows that are already cleared, so their version is not bumped again.
            Run(db, tx, "UPDATE discovery_tasks SET status='cancelled',criteria_json=json_set(criteria_json,'$.all',json('[]'),'$.any',json('[]')),version=version+1,updated_at=$at WHERE task_type='long_watch' AND need_service_id=$id AND owner_principal_id=$p AND (status!='cancelled' OR COALESCE(json_array_length(criteria_json,'$.all'),0)>0 OR COALESCE(json_array_length(criteria_json,'$.any'),0)>0)", ("$at", deletedAt), ("$id", id), ("$p", principal));
            // Only broadcasts still queued, blocked or ready are cancelled. COALESCE keeps an
            // earlier cancellation time. The subquery matches tasks of every type for this need.
            if (IntentCardDeletionTable(db, tx, "proposal_broadcasts")) Run(db, tx, "UPDATE proposal_broadcasts SET status='cancelled',cancelled_at=COALESCE(cancelled_at,$at),version=version+1 WHERE sender_principal_id=$p AND status IN('queued','blocked','ready') AND task_id IN(SELECT task_id FROM discovery_tasks WHERE need_service_id=$id AND owner_principal_id=$p)", ("$at", deletedAt), ("$p", principal), ("$id", id));
        }
        // token_version is bumped along with the revocation. Subscriptions that are already
        // revoked are left alone.
        if (IntentCardDeletionTable(db, tx, "watch_subscriptions")) Run(db, tx, "UPDATE watch_subscriptions SET status='revoked',revoked_at=COALESCE(revoked_at,$at),updated_at=$at,token_version=token_version+1,version=version+1 WHERE target_service_id=$id AND owner_principal_id=$p AND status!='revoked'", ("$at", deletedAt), ("$id", id), ("$p", principal));
        if (IntentCardDeletionTable(db, tx, "match_events"))
        {
            // The rows are collected first and the reader is closed before any update runs. A
            // match on either the need side or the capability side is included, unless it is
            // already neutralised.
            var rows = new List<(string Id, string Need, int Rev, int Ver)>(); using (var c = Store.Cmd(db, "SELECT match_event_id,need_service_id,need_revision,version FROM match_events WHERE (need_service_id=$id OR capability_service_id=$id) AND (match_class!='not_match' OR source_state_hash!='unavailable')", ("$id", id))) { c.Transaction = tx; using var r = c.ExecuteReader(); while (r.Read()) rows.Add((r.GetString(0), r.GetString(1), r.GetInt32(2), r.GetInt32(3))); }
            foreach (var row in rows)
            {
                // An optimistic update on the read version. A concurrent change makes the count
                // differ from 1, and the fault aborts the whole deletion.
                using var c = Store.Cmd(db, "UPDATE match_events SET match_class='not_match',source_state_hash='unavailable',status='new',matched_at=$at,version=version+1 WHERE match_event_id=$id AND version=$version", ("$at", deletedAt), ("$id", row.Id), ("$version", row.Ver)); c.Transaction = tx;
                if (c.ExecuteNonQuery() != 1) throw Fault("intent_card_deletion_match_conflict", "A related match changed; deletion was not committed.", 409);
                // The journal entry uses the version just written, which is the read version plus
                // one.
                JournalMatch(db, tx, row.Id, row.Need, row.Rev, row.Ver + 1, deletedAt);
            }
        }
        // The owner link is removed last, so later reruns rely on the stored receipt check above.
        Run(db, tx, "DELETE FROM intent_card_owners WHERE service_id=$id AND principal_id=$p", ("$id", id), ("$p", principal));
        TrackPublicationRevision(db, tx, id, null);
        // A change event is logged only when the services row was actually updated, so a rerun
        // adds no duplicate event.
        if (changed != 0) Run(db, tx, "INSERT INTO changes(service,version,status_version,event,at) SELECT id,version,status_version,'intent_deleted',$at FROM services WHERE id=$id", ("$at", deletedAt), ("$id", id));
    }
}
