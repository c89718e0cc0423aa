/*
 * Serves an account's own intent cards and its private data requests from SQLite. Each public
 * method opens a connection and one transaction, checks that the caller's account owns the card,
 * task or request through its principals, and then reads or writes. The private-request methods
 * depend on the meta schema marker being "1", which InitializeIntentDataRequests sets once, so
 * that method must succeed before create, read, list, preview or resolve will work. Reads use
 * deferred transactions (BeginTransaction(true)), and writes use immediate ones (false) so their
 * checks and inserts hold the write lock together.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace DaldeLio;

public sealed partial class CatalogStore
{
    /// <summary>
    /// Returns the published body of a card at a chosen version, only if the card's owner principal
    /// is one of the account's principals. An unowned card and a missing card raise the same 404,
    /// so the response does not tell them apart.
    /// </summary>
    public JsonObject ReadOwnedIntentCard(IntentAccountStore accounts, string authenticatedAccountId,
        string id, int? version = null)
    {
        accounts.RequireStore(store);
        using var db = store.Open();
        // A deferred transaction, so every read below runs inside one transaction and nothing is
        // committed.
        using var tx = db.BeginTransaction(true);
        var account = accounts.OwnerAccount(db, tx, authenticatedAccountId);
        var ownedPrincipal = Scalar(db, tx,
            "SELECT principal_id FROM intent_card_owners WHERE service_id=$id", ("$id", id)) as string;
        if (ownedPrincipal == null || !account.Principals.Any(p => p.PrincipalId == ownedPrincipal))
            throw Fault("not_found", "The card is unavailable.", 404);
        var current = store.Get(db, id, tx) ?? throw Fault("not_found", "The card is unavailable.", 404);
        // A null version means the current one. With current version 5, passing null reads version
        // 5, while 0 or -2 fails with 400.
        var requested = version ?? current.Version;
        if (requested <= 0) throw Fault("invalid_version", "Version must be positive.", 400);
        var body = Scalar(db, tx,
            "SELECT body_json FROM public_capability_revisions WHERE service_id=$id AND version=$v",
            ("$id", id), ("$v", requested)) as string;
        // The live public_capabilities body is used only when the current version has no revision
        // row. If current is 5 and revision 5 is absent, the live body is returned, but a missing
        // revision 3 ends in version_not_found.
        if (body is null && requested == current.Version)
            body = Scalar(db, tx, "SELECT body_json FROM public_capabilities WHERE service_id=$id",
                ("$id", id)) as string;
        if (body is null) throw Fault("version_not_found", "The exact card version does not exist.", 404);
        var result = PublishedBodyObject(body, id, requested);
        // Eligibility data is added only when the store flag is on. current_revision is filled
        // only when the resolved revision is eligible, and candidate_revision is always the card's
        // current version.
        if (Store.PublicationEligibilityEnabled(db, tx))
        {
            var revision = ResolvePublicationRevision(db, tx, id, null, null);
            var artifact = PublicationLatestReview(db, tx, id, current.Version, false);
            result["publication_eligibility"] = JsonSerializer.SerializeToNode(new
            {
                current_revision = revision?.Eligible == true ? revision.Revision : (int?)null,
                candidate_revision = current.Version,
                candidate_decision = revision?.Decision,
                candidate_reason = revision?.ReasonCode,
                candidate_state = revision?.TechnicalState,
                fully_reviewed = revision?.FullyReviewed == true,
                last_artifact_decision = artifact?.Decision,
                last_artifact_reason = artifact?.ReasonCode,
                last_artifact_state = artifact?.TechnicalState,
                next_deadline = artifact?.DeadlineAt,
                allowed_responses = new[]{"edit_and_resubmit","pause_or_withdraw","delete_own_card"}
            }, Json.Options);
        }
        return result;
    }

    /// <summary>
    /// Lists the account's cards of one type in pages, ordered by id, using the last id seen as the
    /// cursor. cardType must be exactly "capability" or "need", limit must be 1 to 100, and a
    /// cursor must match the id pattern, or the call fails with 400 before the database is opened.
    /// </summary>
    public JsonObject ListOwnedIntentCards(IntentAccountStore accounts, string authenticatedAccountId,
        string cardType, string? after = null, int limit = 20)
    {
        accounts.RequireStore(store);
        if (cardType is not ("capability" or "need") || limit is < 1 or > 100 ||
            (after != null && !Rules.IdRegex().IsMatch(after)))
            throw Fault("intent_list_invalid", "Use capability or need, a valid cursor and a page limit from 1 to 100.", 400);
        using var db = store.Open();
        using var tx = db.BeginTransaction(true);
        accounts.OwnerAccount(db, tx, authenticatedAccountId);
        // total counts every owned card of this type without regard to the cursor or limit, so it
        // stays the same from page to page.
        var total = Convert.ToInt64(Scalar(db, tx,
            "SELECT count(*) FROM services s JOIN intent_card_owners o ON o.service_id=s.id " +
            "WHERE s.card_type=$type AND EXISTS(SELECT 1 FROM account_principals ap " +
            "WHERE ap.principal_id=o.principal_id AND ap.account_id=$account AND ap.role='owner')",
            ("$type", cardType), ("$account", authenticatedAccountId))!);
        // One row more than the limit is fetched, so the loop can tell whether another page exists
        // without running a second query.
        using var cmd = Store.Cmd(db,
            "SELECT s.id,s.version,s.visibility,s.status,s.updated,json_extract(p.body_json,'$.intent_card.title') " +
            "FROM services s JOIN intent_card_owners o ON o.service_id=s.id " +
            "JOIN public_capabilities p ON p.service_id=s.id " +
            "WHERE s.card_type=$type AND EXISTS(SELECT 1 FROM account_principals ap " +
            "WHERE ap.principal_id=o.principal_id AND ap.account_id=$account AND ap.role='owner') " +
            "AND ($after IS NULL OR s.id>$after) ORDER BY s.id LIMIT $limit",
            ("$type", cardType), ("$account", authenticatedAccountId),
            ("$after", after), ("$limit", limit + 1));
        cmd.Transaction = tx; using var reader = cmd.ExecuteReader();
        var items = new JsonArray(); string? next = null; var more = false;
        while (reader.Read())
        {
            // With limit 20 and 21 rows, the first 20 are added and the 21st only sets more. next
            // then holds the 20th id and becomes next_after. With 20 rows or fewer, next_after is
            // null and end is true.
            if (items.Count == limit) { more = true; break; }
            next = reader.GetString(0);
            items.Add(new JsonObject {
                ["card_id"] = next,
                ["version"] = reader.GetInt32(1),
                ["card_type"] = cardType,
                ["visibility"] = reader.GetString(2),
                ["status"] = reader.GetString(3),
                ["updated_at"] = reader.GetString(4),
                ["title"] = reader.IsDBNull(5) ? "" : reader.GetString(5)
            });
        }
        return new JsonObject { ["items"] = items, ["total"] = total,
            ["next_after"] = more ? next : null, ["end"] = !more,
            ["scope"] = "authenticated_account_only" };
    }

    /// <summary>
    /// Checks sqlite_master for a table with exactly this name. Indexes and views do not count.
    /// </summary>
    static bool IntentDataTable(SqliteConnection db, SqliteTransaction? tx, string name) =>
        Scalar(db, tx, "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$name", ("$name", name)) is not null;

    /// <summary>
    /// Trims the text, drops trailing semicolons and collapses every run of whitespace into one
    /// space, so stored and expected SQL compare equal despite line breaks. For example "CREATE
    /// TABLE x(\n a);" becomes "CREATE TABLE x( a)". Letter case still has to match.
    /// </summary>
    static string NormalizedIntentDataSql(string sql) =>
        string.Join(' ', sql.Trim().TrimEnd(';').Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Passes only when the meta marker is "1" and the table and both indexes exist with SQL text
    /// that matches the expected statements after normalization. Any difference raises 409 and
    /// changes nothing.
    /// </summary>
    internal static void ValidateIntentDataRequestSchema(SqliteConnection db,
        SqliteTransaction? tx)
    {
        if (Scalar(db, tx, "SELECT v FROM meta WHERE k=$key",
                ("$key", IntentDataRequestsSchema)) as string != "1")
            throw Fault("intent_data_request_schema_unknown",
                "The private request schema needs compatibility mapping; nothing was overwritten.", 409);
        // Each tuple holds the sqlite_master type, the object name and the expected creation SQL.
        foreach (var expected in new[] {
            ("table", "intent_data_requests", IntentDataRequestTableSql),
            ("index", "intent_data_request_owner_page", IntentDataRequestOwnerIndexSql),
            ("index", "intent_data_request_owner_key", IntentDataRequestKeyIndexSql) })
        {
            var actual = Scalar(db, tx,
                "SELECT sql FROM sqlite_master WHERE type=$type AND name=$name",
                ("$type", expected.Item1), ("$name", expected.Item2)) as string;
            if (actual is null || NormalizedIntentDataSql(actual) != NormalizedIntentDataSql(expected.Item3))
                throw Fault("intent_data_request_schema_unknown",
                    "The private request structures need compatibility mapping; nothing was overwritten.", 409);
        }
    }

    /// <summary>
    /// A lighter gate than the full validation: it reads only the marker. No marker gives 503 (not
    /// initialized), any value other than "1" gives 409, and the table structure is not compared.
    /// </summary>
    static void RequireIntentDataRequests(SqliteConnection db, SqliteTransaction? tx)
    {
        var schema = Scalar(db, tx, "SELECT v FROM meta WHERE k=$key",
            ("$key", IntentDataRequestsSchema)) as string;
        if (schema is null)
            throw Fault("intent_data_requests_disabled",
                "Private data requests have not been initialized on this instance.", 503);
        if (schema != "1") throw Fault("intent_data_request_schema_unknown",
            "A different private request schema is required.", 409);
    }

    /// <summary>
    /// Idempotent one-time migration. A probe connection checks the current state, a backup is
    /// taken, and then an immediate transaction checks again and creates the structures. If the
    /// schema is already at "1" and valid, it returns changed=false and writes nothing.
    /// </summary>
    public object InitializeIntentDataRequests(string backup)
    {
        // Fail before writing or changing production access when the account
        // identity schema or reader compatibility cannot be established.
        using (var probe = store.Open())
        {
            var current = Scalar(probe, null, "SELECT v FROM meta WHERE k=$key",
                ("$key", IntentDataRequestsSchema)) as string;
            // An already-initialized instance returns here, before the backup path is checked, so
            // a repeat call needs no backup destination.
            if (current == "1")
            {
                ValidateIntentDataRequestSchema(probe, null);
                return new { changed = false, schema_version = 1 };
            }
            // A marker with another value, or the table without any marker, is treated as foreign
            // storage and is never overwritten.
            if (current is not null || IntentDataTable(probe, null, "intent_data_requests"))
                throw Fault("intent_data_request_schema_unknown",
                    "Existing private requests require compatibility mapping; nothing was overwritten.", 409);
            var accountSchema = Scalar(probe, null,
                "SELECT v FROM meta WHERE k='intent_accounts_schema'") as string;
            // The accounts domain must be at schema "1", with both its tables present, because
            // requests are keyed by accounts and principals.
            if (accountSchema != "1" || !IntentDataTable(probe, null, "accounts") ||
                !IntentDataTable(probe, null, "principals"))
                throw Fault("intent_data_request_dependency_missing",
                    "Initialize the existing account domain first.", 409);
            var callerFloor = Scalar(probe, null, "SELECT v FROM meta WHERE k='intent_reader_floor'")
                as string;
            if (!IntentReaderCompatibility.SupportsFloor(callerFloor))
                throw Fault("intent_reader_incompatible",
                    "The existing private-data reader is incompatible.", 409);
        }
        // The path check runs only after the probe passes, so dependency and compatibility faults
        // take precedence over a bad backup path.
        if (!Path.IsPathFullyQualified(backup)) throw Fault("intent_data_request_backup_required",
            "Use a new absolute consistent-backup destination.", 400);
        // The backup is taken before the write transaction opens, so it holds the database as it
        // was before the migration.
        store.Backup(backup);
        using var db = store.Open();
        // BeginTransaction(false) starts an immediate transaction, so the write lock is taken
        // before the marker is read again below.
        using var tx = db.BeginTransaction(false);
        // Another committed initialization wins inside the IMMEDIATE lock;
        // do not close or change the evidence of an existing schema.
        var concurrent = Scalar(db, tx, "SELECT v FROM meta WHERE k=$key",
            ("$key", IntentDataRequestsSchema)) as string;
        // Another process may have finished initialization between the probe and this lock. Its
        // result is validated and committed unchanged instead of being recreated.
        if (concurrent == "1")
        {
            ValidateIntentDataRequestSchema(db, tx);
            tx.Commit();
            return new { changed = false, schema_version = 1 };
        }
        if (concurrent is not null || IntentDataTable(db, tx, "intent_data_requests"))
            throw Fault("intent_data_request_schema_unknown",
                "Private request storage changed before migration; no structure was overwritten.", 409);
        // The table must exist before its indexes. The marker is inserted last, and then the new
        // objects are checked against the expected SQL. A fault before Commit leaves the
        // transaction uncommitted, so disposing it rolls back.
        Run(db, tx, IntentDataRequestTableSql);
        Run(db, tx, IntentDataRequestOwnerIndexSql);
        Run(db, tx, IntentDataRequestKeyIndexSql);
        Run(db, tx, "INSERT INTO meta(k,v) VALUES($key,'1')",
            ("$key", IntentDataRequestsSchema));
        ValidateIntentDataRequestSchema(db, tx);
        // foreign_key_check returns one row per violating row, so a single row is enough to abort
        // the migration.
        using (var check = Store.Cmd(db, "PRAGMA foreign_key_check(intent_data_requests)"))
        {
            check.Transaction = tx;
            using var rows = check.ExecuteReader();
            if (rows.Read())
                throw Fault("intent_data_request_foreign_keys",
                    "The private request migration failed its foreign-key check.", 409);
        }
        tx.Commit();
        return new { changed = true, schema_version = 1, backup };
    }

    /// <summary>
    /// Resolves a request target to its object id, owner principal and version. For "account" the
    /// object id may be null or must equal the caller's account id, and the principal is null. Any
    /// kind other than "account" or "card" is treated as a discovery task.
    /// </summary>
    static IntentDataTarget OwnedIntentDataTarget(SqliteConnection db, SqliteTransaction tx,
        IntentOwnerAccountView account, string kind, string? objectId)
    {
        if (kind == "account")
        {
            if (objectId != null && objectId != account.AccountId)
                throw Fault("not_found", "The owned private target is unavailable.", 404);
            return new IntentDataTarget(account.AccountId, null, account.Version);
        }
        var isCard = kind == "card";
        // && binds tighter than ||, so this fails when a card lacks either card table, or when a
        // non-card kind lacks discovery_tasks. Both cases report the same 404 as an unowned
        // target.
        if (isCard && (!IntentDataTable(db, tx, "intent_card_owners") ||
                !IntentDataTable(db, tx, "public_capabilities")) ||
            !isCard && !IntentDataTable(db, tx, "discovery_tasks"))
            throw Fault("not_found", "The owned private target is unavailable.", 404);
        // A card qualifies only if its public body has record_kind "owner_intent" and a
        // principal_ref equal to the owner row's principal.
        var sql = isCard
            ? "SELECT o.principal_id,s.version FROM services s JOIN intent_card_owners o ON o.service_id=s.id " +
              "JOIN public_capabilities p ON p.service_id=s.id WHERE s.id=$id AND " +
              "json_extract(p.body_json,'$.record_kind')='owner_intent' AND " +
              "json_extract(p.body_json,'$.intent_card.principal_ref')=o.principal_id"
            : "SELECT owner_principal_id,version FROM discovery_tasks WHERE task_id=$id AND task_type='discovery'";
        using var cmd = Store.Cmd(db, sql, ("$id", objectId));
        cmd.Transaction = tx; using var row = cmd.ExecuteReader();
        // The stored owner principal must belong to the caller's account. Otherwise the result is
        // the same 404 as a missing row.
        if (!row.Read() || !account.Principals.Any(p => p.PrincipalId == row.GetString(0)))
            throw Fault("not_found", "The owned private target is unavailable.", 404);
        return new IntentDataTarget(objectId!, row.GetString(0), row.GetInt32(1));
    }

    /// <summary>
    /// Maps columns 0 to 11 by position, so every SELECT passed here must list request_id through
    /// test_only first and in this order. Extra columns may follow.
    /// </summary>
    static IntentDataRequestReceipt IntentDataRequestRow(SqliteDataReader row) =>
        new(row.GetString(0), row.GetString(1), row.GetString(2), row.GetString(3),
            row.GetString(4), row.GetInt32(5), row.GetInt32(6), row.GetString(7),
            row.GetString(8), row.GetString(9), row.GetString(10), row.GetBoolean(11));

    /// <summary>
    /// An idempotent replay reports the request as it stood when created: pending, version 1, the
    /// original outcome text and updated equal to created, even if the stored row has since
    /// changed.
    /// </summary>
    static IntentDataRequestReceipt IntentDataRequestCreationReceipt(
        IntentDataRequestReceipt current) =>
        current with {
            Status = "pending",
            Version = 1,
            Outcome = "Request received only. No data was corrected, erased or removed from backups.",
            UpdatedAt = current.CreatedAt
        };

    /// <summary>
    /// Creates a pending request inside an immediate transaction. A repeated idempotency key with
    /// the same input hash replays the creation receipt, while the same key with a different hash
    /// raises 409.
    /// </summary>
    public IntentDataRequestReceipt CreateIntentDataRequest(IntentAccountStore accounts,
        string actor, IntentDataRequestCreate input)
    {
        IntentDataRequestContract.Validate(input);
        accounts.RequireStore(store);
        using var db = store.Open();
        using var tx = db.BeginTransaction(false);
        RequireIntentDataRequests(db, tx);
        var account = accounts.RequireL1(db, tx, actor);
        var target = OwnedIntentDataTarget(db, tx, account, input.ObjectKind, input.ObjectId);
        // The hash covers the encoded input, so any change to a field under a reused key appears
        // as a conflict.
        var hash = Hash(Encode(input));
        // The lookup is scoped to the owner, so two accounts can use the same idempotency key
        // independently.
        using (var existing = Store.Cmd(db,
            "SELECT request_id,object_kind,object_id,action,status,version,target_version,description,outcome,created_at,updated_at,test_only,request_hash FROM intent_data_requests " +
            "WHERE owner_account_id=$owner AND idempotency_key=$key", ("$owner", actor),
            ("$key", input.IdempotencyKey)))
        {
            existing.Transaction = tx; using var row = existing.ExecuteReader();
            if (row.Read()) {
                if (row.GetString(12) != hash)
                    throw Fault("intent_data_request_conflict",
                        "This key already identifies another private data request.", 409);
                return IntentDataRequestCreationReceipt(IntentDataRequestRow(row));
            }
        }
        // The version is checked only after the replay lookup, so a retried request still succeeds
        // after its target has changed. The fault carries the current version, for example 4 when
        // the input expected 3, so the caller can read again and resubmit.
        if (target.Version != input.ExpectedVersion) throw new ApiFault(409,
            "intent_data_target_version_conflict", "Read the current owned target before submitting a request.", target.Version);
        var id = Id("data-request-");
        // Round-trip ("O") UTC text. It is used for both created_at and updated_at.
        var now = DateTimeOffset.UtcNow.ToString("O");
        Run(db, tx, "INSERT INTO intent_data_requests(request_id,owner_account_id,owner_principal_id,object_kind,object_id,action,status,version,target_version,description,outcome,idempotency_key,request_hash,created_at,updated_at,test_only)\r\nVALUES($id,$owner,$principal,$kind,$target,$action,'pending',1,$version,$description,$outcome,$key,$hash,$at,$at,$test)",
            ("$id", id), ("$owner", actor), ("$principal", target.Principal),
            ("$kind", input.ObjectKind), ("$target", target.ObjectId),
            ("$action", input.Action), ("$version", input.ExpectedVersion),
            ("$description", input.Description),
            ("$outcome", "Request received only. No data was corrected, erased or removed from backups."),
            ("$key", input.IdempotencyKey), ("$hash", hash), ("$at", now),
            ("$test", accounts.TestOnly ? 1 : 0));
        // The receipt is built from the same values that were just inserted, so no second read is
        // needed before the commit.
        var receipt = new IntentDataRequestReceipt(id, input.ObjectKind, target.ObjectId,
            input.Action, "pending", 1, input.ExpectedVersion, input.Description,
            "Request received only. No data was corrected, erased or removed from backups.",
            now, now, accounts.TestOnly);
        tx.Commit(); return receipt;
    }

    /// <summary>
    /// Returns one request only if it belongs to the actor. Another account's request raises the
    /// same 404 as a missing one.
    /// </summary>
    public IntentDataRequestReceipt ReadIntentDataRequest(IntentAccountStore accounts,
        string actor, string requestId)
    {
        IntentDataRequestContract.Id(requestId, "request_id");
        accounts.RequireStore(store);
        using var db = store.Open(); using var tx = db.BeginTransaction(true);
        RequireIntentDataRequests(db, tx); accounts.OwnerAccount(db, tx, actor);
        using var cmd = Store.Cmd(db,
            "SELECT request_id,object_kind,object_id,action,status,version,target_version,description,outcome,created_at,updated_at,test_only FROM intent_data_requests " +
            "WHERE request_id=$id AND owner_account_id=$owner", ("$id", requestId),
            ("$owner", actor));
        cmd.Transaction = tx; using var row = cmd.ExecuteReader();
        if (!row.Read()) throw Fault("not_found", "This private request is unavailable.", 404);
        return IntentDataRequestRow(row);
    }

    /// <summary>
    /// Pages the actor's requests by request_id, with the same limit+1 probe as the card list. The
    /// next cursor is the request_id of the last returned item, and total ignores the cursor.
    /// </summary>
    public IntentDataRequestPage ListIntentDataRequests(IntentAccountStore accounts,
        string actor, string? after = null, int limit = 20)
    {
        IntentDataRequestContract.ValidatePage(after, limit);
        accounts.RequireStore(store);
        using var db = store.Open(); using var tx = db.BeginTransaction(true);
        RequireIntentDataRequests(db, tx); accounts.OwnerAccount(db, tx, actor);
        var total = Convert.ToInt64(Scalar(db, tx,
            "SELECT count(*) FROM intent_data_requests WHERE owner_account_id=$owner",
            ("$owner", actor))!);
        var items = new List<IntentDataRequestReceipt>();
        var more = false;
        using var cmd = Store.Cmd(db,
            "SELECT request_id,object_kind,object_id,action,status,version,target_version,description,outcome,created_at,updated_at,test_only FROM intent_data_requests " +
            "WHERE owner_account_id=$owner AND ($after IS NULL OR request_id>$after) ORDER BY request_id LIMIT $limit",
            ("$owner", actor), ("$after", after), ("$limit", limit + 1));
        cmd.Transaction = tx; using var row = cmd.ExecuteReader();
        while (row.Read())
        {
            if (items.Count == limit) { more = true; break; }
            items.Add(IntentDataRequestRow(row));
        }
        return new IntentDataRequestPage(items.ToArray(), total, more ? items[^1].RequestId : null,
            !more, accounts.TestOnly);
    }

    /// <summary>
    /// Operator entry point with no account check. It uses a deferred transaction that is never
    /// committed, so disposal ends it without changes.
    /// </summary>
    internal IntentDataRequestOperatorPreview PreviewIntentDataRequestForOperator(string requestId)
    {
        IntentDataRequestContract.Id(requestId, "request_id");
        using var db = store.Open(); using var tx = db.BeginTransaction(true);
        return PreviewIntentDataRequestForOperator(db, tx, requestId);
    }

    /// <summary>
    /// This overload takes the caller's connection and transaction, so the preview can share one
    /// transaction with other operator steps.
    /// </summary>
    internal static IntentDataRequestOperatorPreview PreviewIntentDataRequestForOperator(
        SqliteConnection db, SqliteTransaction tx, string requestId)
    {
        IntentDataRequestContract.Id(requestId, "request_id");
        RequireIntentDataRequests(db, tx);
        IntentDataRequestReceipt current; string owner; string? principal;
        using (var cmd = Store.Cmd(db,
            "SELECT request_id,object_kind,object_id,action,status,version,target_version,description,outcome,created_at,updated_at,test_only,owner_account_id,owner_principal_id FROM intent_data_requests WHERE request_id=$id",
            ("$id", requestId)))
        {
            cmd.Transaction = tx; using var row = cmd.ExecuteReader();
            if (!row.Read()) throw Fault("not_found", "The private request is unavailable.", 404);
            current = IntentDataRequestRow(row); owner = row.GetString(12);
            principal = row.IsDBNull(13) ? null : row.GetString(13);
        }
        // Checks the target's current version again using the owner and principal recorded on the
        // request, and requires that principal still to be an owner of that account. Any kind
        // other than "account" or "card" falls through to the discovery-task query.
        var table = current.ObjectKind switch {
            "account" => "SELECT version FROM accounts WHERE account_id=$id AND account_id=$owner",
            "card" => "SELECT s.version FROM services s JOIN intent_card_owners o ON o.service_id=s.id JOIN public_capabilities p ON p.service_id=s.id WHERE s.id=$id AND o.principal_id=$principal AND json_extract(p.body_json,'$.record_kind')='owner_intent' AND EXISTS(SELECT 1 FROM account_principals a WHERE a.account_id=$owner AND a.principal_id=o.principal_id AND a.role='owner')",
            _ => "SELECT version FROM discovery_tasks t WHERE task_id=$id AND task_type='discovery' AND owner_principal_id=$principal AND EXISTS(SELECT 1 FROM account_principals a WHERE a.account_id=$owner AND a.principal_id=t.owner_principal_id AND a.role='owner')"
        };
        // The account query binds no $principal, because account requests store a null principal.
        var value = current.ObjectKind == "account" ? Scalar(db, tx, table,
            ("$id", current.ObjectId), ("$owner", owner)) : Scalar(db, tx, table,
            ("$id", current.ObjectId), ("$owner", owner), ("$principal", principal));
        // A null version means the target is gone or no longer owned. With target_version 3 and a
        // current version of 4, the preview shows that the target exists but does not match.
        int? currentVersion = value is null ? null : Convert.ToInt32(value);
        return new IntentDataRequestOperatorPreview(current, owner, principal,
            currentVersion, currentVersion.HasValue, currentVersion == current.TargetVersion,
            "none", "Read-only request/target metadata. No card, trace, proposal, account, artifact or backup was changed. Erasure scope and retention policy have not been selected by this endpoint.");
    }

    /// <summary>
    /// Validates the arguments before opening the database, runs the resolution in an immediate
    /// transaction and commits only if the inner call returns without a fault.
    /// </summary>
    internal IntentDataRequestReceipt ResolveIntentDataRequestForOperator(string requestId,
        int expectedVersion, string status, string outcome)
    {
        IntentDataRequestContract.ValidateResolution(requestId, expectedVersion, status, outcome);
        using var db = store.Open(); using var tx = db.BeginTransaction(false);
        var receipt = ResolveIntentDataRequestForOperator(db, tx, requestId,
            expectedVersion, status, outcome);
        tx.Commit(); return receipt;
    }
}
