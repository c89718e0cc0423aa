/*
 * Runs one command-line operator action against an existing SQLite store. It reads a size-limited
 * JSON request file and checks it strictly against the --database argument. It then either prints
 * a read-only snapshot of one account or principal, or applies one audited review decision. For a
 * decision it creates a new receipt file, takes an integrity-checked backup beside it, writes a
 * "prepared" receipt, re-checks the store, calls the store's operator method, re-reads the target
 * and overwrites the receipt with an "applied" record. On failure, the error is mapped to a code,
 * printed, and written over a prepared receipt that has not yet been finalized.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace DaldeLio;

/// <summary>Minimal local execution of an audited intent-account verification decision.</summary>
public static class IntentAccountOperatorCli
{
    /// <summary>
    /// Serves both as the schema_version a request must carry and as the version field of every
    /// printed or written result.
    /// </summary>
    public const string Version = "pelnoro.intent-account-review.v1";
    /// <summary>
    /// Request files with zero bytes or more than 16 KiB are rejected before reading, which also
    /// keeps the later cast to int in range.
    /// </summary>
    private const int BodyLimit = 16_384;
    /// <summary>
    /// Copies the shared options, but refuses numbers written as JSON strings and caps nesting at
    /// 6, the same depth Decode uses for its raw parse.
    /// </summary>
    private static readonly JsonSerializerOptions Wire = new(Json.Options)
        { NumberHandling = JsonNumberHandling.Strict, MaxDepth = 6 };
    private static readonly Dictionary<string, string[]> AccountColumns = new(StringComparer.Ordinal)
    {
        ["accounts"] = ["account_id", "public_key_pem", "public_key_sha256", "email", "status",
            "contact_status", "contact_verification_source", "contact_verified_at", "contact_expires_at", "version",
            "registration_key", "registration_digest", "registration_receipt_json", "created_at", "updated_at"],
        ["principals"] = ["principal_id", "kind", "display_name", "verification_status",
            "verification_source", "verified_at", "verification_expires_at", "version", "created_at", "updated_at"],
        ["account_principals"] = ["account_id", "principal_id", "role"],
        ["intent_verification_events"] = ["event_id", "account_id", "principal_id", "target_type", "decision",
            "source", "method", "reviewer", "evidence_ref", "checked_at", "expires_at", "recorded_at",
            "previous_version", "new_version"]
    };

    /// <summary>
    /// Every rejection carries the same generic message; only the code and the status (400 unless
    /// given) differ.
    /// </summary>
    private static ApiFault Fault(string code, int status = StatusCodes.Status400BadRequest) =>
        new(status, code, "The local operator request was not completed; inspect the existing target before reconciling an uncertain outcome.");
    private static string Sha(byte[] value) => Convert.ToHexStringLower(SHA256.HashData(value));
    /// <summary>
    /// Accepts 8 to 160 characters, starting with a letter or digit, then letters, digits, '.',
    /// '_', ':' or '-'. For example "rev-0001" passes, "rev-001" is too short and "_abcdefgh" fails
    /// on its first character; null fails.
    /// </summary>
    private static bool Opaque(string? value) => value is not null && value.Length is >= 8 and <= 160 &&
        Regex.IsMatch(value, "^[A-Za-z0-9][A-Za-z0-9._:-]*$", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    /// <summary>
    /// Returns the normalized full path that all later equality checks compare against. Relative
    /// paths and paths beginning with \\ are rejected. The loop walks from the path up to its root
    /// and rejects any existing entry that is a reparse point, such as a symbolic link or junction.
    /// </summary>
    private static string PathBinding(string value)
    {
        if (!Path.IsPathFullyQualified(value) || value.StartsWith(@"\\", StringComparison.Ordinal))
            throw Fault("intent_operator_absolute_local_path_required");
        string full = Path.GetFullPath(value);
        // The loop ends when GetDirectoryName returns null at the root; components that do not
        // exist are skipped, so the path itself may be new, as the receipt path is.
        for (string? cursor = full; cursor is not null; cursor = Path.GetDirectoryName(cursor))
            if ((File.Exists(cursor) || Directory.Exists(cursor)) &&
                (File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0)
                throw Fault("intent_operator_reparse_path_rejected");
        return full;
    }

    /// <summary>
    /// Pooling is off so disposing the connection releases the file. The busy timeout is 10
    /// seconds. If Open throws, the connection is disposed before the exception is rethrown.
    /// </summary>
    private static SqliteConnection ReadOnly(string path)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
            DefaultTimeout = 10
        }.ToString());
        try { connection.Open(); return connection; }
        catch { connection.Dispose(); throw; }
    }

    /// <summary>
    /// Runs inside the caller's transaction and turns DBNull into null, so an "is null" check
    /// covers both a missing row and a NULL value.
    /// </summary>
    private static object? Scalar(SqliteConnection db, SqliteTransaction tx, string sql, params (string Name, object Value)[] parameters)
    {
        using var command = Store.Cmd(db, sql, parameters);
        command.Transaction = tx;
        object? value = command.ExecuteScalar();
        return value is DBNull ? null : value;
    }

    private static void Preflight(SqliteConnection db, SqliteTransaction tx)
    {
        // The pattern needs the stored value to come back as the string "1"; a value of any other
        // type fails it.
        if (Scalar(db, tx, "SELECT v FROM meta WHERE k='schema'") is not "1" ||
            Scalar(db, tx, "SELECT v FROM meta WHERE k='intent_accounts_schema'") is not "1")
            throw Fault("intent_operator_schema_required", StatusCodes.Status409Conflict);
        if (Scalar(db, tx, "SELECT v FROM meta WHERE k='intent_accounts_mode'") is not "real_review")
            throw Fault("intent_operator_real_review_required", StatusCodes.Status409Conflict);
        foreach (var table in AccountColumns)
        {
            var columns = new HashSet<string>(StringComparer.Ordinal);
            // A table that does not exist yields no rows, so its required columns are missing and
            // the check below fails.
            using var command = Store.Cmd(db, "PRAGMA table_info(" + table.Key + ")");
            command.Transaction = tx;
            using var reader = command.ExecuteReader();
            while (reader.Read()) columns.Add(reader.GetString(1));
            if (!table.Value.All(columns.Contains))
                throw Fault("intent_operator_schema_incomplete", StatusCodes.Status409Conflict);
        }
    }

    /// <summary>
    /// Checks that the main store has fully initialized this database. It needs the listed tables
    /// and indexes, directory_publication_schema = 1, the recorded visibility migration, WAL
    /// journal mode, and three columns on services. Each failure gives the same 409 code.
    /// </summary>
    private static void ExistingStoreOnly(SqliteConnection db, SqliteTransaction tx)
    {
        foreach (string table in new[]
        {
            "services", "publishers", "requests", "changes", "service_details", "service_io", "service_verification",
            "site_restrictions", "intent_schema_migrations", "activity_reads", "activity_receipts", "activity_context",
            "activity_sources", "activity_revenue_corrections", "site_feedback", "directory_records",
            "directory_availability", "directory_retired_epochs", "directory_price_history", "directory_requests",
            "directory_sync"
        })
            if (Scalar(db, tx, "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$n",
                ("$n", table)) is null)
                throw Fault("intent_operator_store_not_initialized", StatusCodes.Status409Conflict);
        foreach (string index in new[] { "ix_provider", "ix_activity_receipts_service", "ix_site_feedback_public" })
            if (Scalar(db, tx, "SELECT 1 FROM sqlite_master WHERE type='index' AND name=$n",
                ("$n", index)) is null)
                throw Fault("intent_operator_store_not_initialized", StatusCodes.Status409Conflict);
        if (Scalar(db, tx, "SELECT v FROM meta WHERE k='directory_publication_schema'") is not "1" ||
            Scalar(db, tx,
                "SELECT 1 FROM intent_schema_migrations WHERE migration_id=$m", ("$m", "pelnoro.intent-visibility.v1")) is null ||
            !string.Equals(Scalar(db, tx, "PRAGMA journal_mode") as string, "wal", StringComparison.OrdinalIgnoreCase))
            throw Fault("intent_operator_store_not_initialized", StatusCodes.Status409Conflict);
        var columns = new HashSet<string>(StringComparer.Ordinal);
        using var command = Store.Cmd(db, "PRAGMA table_info(services)");
        command.Transaction = tx;
        using var reader = command.ExecuteReader();
        while (reader.Read()) columns.Add(reader.GetString(1));
        if (!new[] { "card_type", "visibility", "status" }.All(columns.Contains))
            throw Fault("intent_operator_store_not_initialized", StatusCodes.Status409Conflict);
    }

    /// <summary>
    /// Both queries return the same seven-column shape and select NULL where a column does not
    /// apply: accounts have no kind and principals have no contact status. A missing row gives 404.
    /// The newest verification event for the target is then attached if one exists.
    /// </summary>
    private static Target ReadTarget(SqliteConnection db, SqliteTransaction tx, Request input)
    {
        bool account = input.TargetType == "account";
        string sql = account
            ? "SELECT version,status,contact_status,NULL,contact_verification_source,contact_verified_at,contact_expires_at FROM accounts WHERE account_id=$id"
            : "SELECT version,verification_status,NULL,kind,verification_source,verified_at,verification_expires_at FROM principals WHERE principal_id=$id";
        Target result;
        using (var command = Store.Cmd(db, sql, ("$id", input.TargetId)))
        {
            command.Transaction = tx;
            using var reader = command.ExecuteReader();
            if (!reader.Read()) throw Fault("not_found", StatusCodes.Status404NotFound);
            result = new Target(input.TargetType, input.TargetId, reader.GetInt32(0), reader.GetString(1),
                reader.IsDBNull(2) ? null : reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetString(4), reader.IsDBNull(5) ? null : reader.GetString(5),
                reader.IsDBNull(6) ? null : reader.GetString(6), null);
        }
        // The newest event has the highest new_version; ties go to the later recorded_at, then the
        // larger event_id. The column name is taken from one of two literals.
        using var eventCommand = Store.Cmd(db, "SELECT event_id,target_type,decision,source,previous_version,new_version,recorded_at FROM intent_verification_events WHERE " +
            (account ? "account_id" : "principal_id") + "=$id ORDER BY new_version DESC,recorded_at DESC,event_id DESC LIMIT 1",
            ("$id", input.TargetId));
        eventCommand.Transaction = tx;
        using var eventReader = eventCommand.ExecuteReader();
        if (eventReader.Read())
            result = result with
            {
                LatestEvent = new EventSummary(eventReader.GetString(0), eventReader.GetString(1), eventReader.GetString(2),
                    eventReader.GetString(3), eventReader.GetInt32(4), eventReader.GetInt32(5), eventReader.GetString(6))
            };
        return result;
    }

    /// <summary>
    /// The preflight checks and the target read share one read transaction on a fresh read-only
    /// connection. Each call opens its own connection, so TryRun's before, recheck and after reads
    /// are separate snapshots. forReview adds the full-store checks.
    /// </summary>
    private static Target Inspect(string database, Request input, bool forReview = false)
    {
        using var db = ReadOnly(database);
        using var tx = db.BeginTransaction(deferred: true);
        Preflight(db, tx);
        if (forReview) ExistingStoreOnly(db, tx);
        return ReadTarget(db, tx, input);
    }

    /// <summary>
    /// Parses the bytes twice: as a raw document to check shape and key presence, and as a typed
    /// Request. Which keys are required depends on the action, and any other top-level key is
    /// rejected. So an inspect request may not carry expected_version, decision or audit.
    /// </summary>
    private static Request Decode(byte[] bytes, string database)
    {
        Json.ValidateBody(bytes);
        using var doc = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 6 });
        if (doc.RootElement.ValueKind != JsonValueKind.Object) throw Fault("intent_operator_request_invalid");
        var input = JsonSerializer.Deserialize<Request>(bytes, Wire) ?? throw Fault("intent_operator_request_invalid");
        bool inspect = input.Action == "inspect";
        string[] required = inspect
            ? ["schema_version", "database_path", "action", "target_type", "target_id"]
            : ["schema_version", "database_path", "action", "target_type", "target_id", "expected_version", "decision", "audit"];
        // Key presence is tested on the raw document, because the typed record cannot tell a
        // missing key from a null or default value. database_path must normalize to the --database
        // path, compared case-insensitively.
        if (input.SchemaVersion != Version || !required.All(name => doc.RootElement.TryGetProperty(name, out _)) ||
            doc.RootElement.EnumerateObject().Any(p => !required.Contains(p.Name)) ||
            input.TargetType is not ("account" or "principal") || !Opaque(input.TargetId) ||
            input.DatabasePath is null || !PathBinding(input.DatabasePath).Equals(database, StringComparison.OrdinalIgnoreCase))
            throw Fault("intent_operator_request_invalid");
        if (inspect) return input;

        var audit = input.Audit;
        // contact and account_status must target an account, and principal must target a
        // principal. expected_version must lie between 1 and int.MaxValue - 1, so 0 and
        // int.MaxValue fail and 5 passes. The audit must have source manual_evidence, opaque
        // reviewer and evidence_ref, and a non-default checked_at.
        if (input.Action is not ("contact" or "principal" or "account_status") ||
            input.TargetType != (input.Action == "principal" ? "principal" : "account") || input.ExpectedVersion is null or <= 0 or int.MaxValue ||
            audit is null || audit.Source != "manual_evidence" || !Opaque(audit.Reviewer) || !Opaque(audit.EvidenceRef) || audit.CheckedAt == default)
            throw Fault("intent_operator_manual_audit_required");
        // account_status allows active, paused or revoked; contact and principal allow only
        // verified or revoked.
        if ((input.Action == "account_status" && input.Decision is not ("active" or "paused" or "revoked")) ||
            (input.Action != "account_status" && input.Decision is not ("verified" or "revoked")))
            throw Fault("intent_operator_decision_invalid");
        // The five audit keys must appear in the raw JSON. Their values were already checked on
        // the typed object, and other audit keys are not checked here.
        var auditElement = doc.RootElement.GetProperty("audit");
        if (auditElement.ValueKind != JsonValueKind.Object ||
            !new[] { "reviewer", "evidence_ref", "checked_at", "source", "method" }.All(name => auditElement.TryGetProperty(name, out _)))
            throw Fault("intent_operator_manual_audit_required");
        return input;
    }

    /// <summary>
    /// Makes a new, uniquely named file in the receipt directory and keeps its handle open while
    /// SQLite's online backup writes into it. It checks the copy with integrity_check and then
    /// hashes the file through the same handle. No code here deletes the file.
    /// </summary>
    private static (string Path, string Hash) Backup(string database, string parent)
    {
        string backup = Path.Combine(parent, "iar-" + Guid.NewGuid().ToString("N") + ".sqlite");
        using var createdFile = new FileStream(backup, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite);
        using (var source = ReadOnly(database))
        using (var destination = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = backup,
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false
        }.ToString()))
        {
            destination.Open();
            source.BackupDatabase(destination);
            using var check = Store.Cmd(destination, "PRAGMA integrity_check");
            // integrity_check returns the single text "ok" only when it finds no problems.
            if (check.ExecuteScalar() as string != "ok") throw Fault("intent_operator_backup_invalid", StatusCodes.Status409Conflict);
        }
        // The destination connection is already disposed, and pooling is off, so the hash covers
        // the completed copy.
        createdFile.Position = 0;
        return (backup, Convert.ToHexStringLower(SHA256.HashData(createdFile)));
    }

    /// <summary>
    /// Replaces the whole file content. Truncating before writing keeps a shorter later receipt
    /// from leaving bytes of the earlier one, and Flush(true) asks the OS to push the bytes to
    /// disk.
    /// </summary>
    private static void Write(FileStream file, object value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(Json.String(value));
        file.Position = 0;
        file.SetLength(0);
        file.Write(bytes);
        file.Flush(true);
    }

    /// <summary>
    /// Returns false only when the flag is absent, so other startup code can run. Otherwise it
    /// always returns true and reports failure through printed JSON and exit code 2.
    /// </summary>
    public static bool TryRun(string[] args)
    {
        if (!args.Contains("--intent-account-review", StringComparer.Ordinal)) return false;
        string? requestHash = null, databaseHash = null, backupPath = null, backupHash = null;
        Request? input = null;
        Target? before = null;
        FileStream? receipt = null;
        bool wroteReceipt = false, applied = false, invoked = false, finalized = false;
        try
        {
            // Inspect takes four arguments: the flag, the request path, --database and the
            // database path. A decision adds --receipt and a receipt path; the check after Decode
            // ties the argument count to the action.
            if ((args.Length != 4 && args.Length != 6) || args[0] != "--intent-account-review" || args[2] != "--database" ||
                (args.Length == 6 && args[4] != "--receipt")) throw Fault("intent_operator_arguments_invalid");
            string requestPath = PathBinding(args[1]), database = PathBinding(args[3]);
            if (!File.Exists(requestPath) || !File.Exists(database) || requestPath.Equals(database, StringComparison.OrdinalIgnoreCase))
                throw Fault("intent_operator_existing_files_required");
            using var requestFile = new FileStream(requestPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (requestFile.Length is <= 0 or > BodyLimit) throw Fault("intent_operator_request_invalid");
            byte[] bytes = new byte[checked((int)requestFile.Length)];
            requestFile.ReadExactly(bytes);
            requestHash = Sha(bytes);
            // Binds the path, not the contents: the SHA-256 of the upper-cased normalized path,
            // matching the case-insensitive path comparisons.
            databaseHash = Sha(Encoding.UTF8.GetBytes(database.ToUpperInvariant()));
            input = Decode(bytes, database);
            if ((input.Action == "inspect") != (args.Length == 4))
                throw Fault("intent_operator_arguments_invalid");
            // Held open until the try block ends; FileShare.ReadWrite leaves room for the SQLite
            // connections opened later.
            using var databaseFile = new FileStream(database, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // For a decision this also runs the full-store checks before anything is created.
            before = Inspect(database, input, input.Action != "inspect");
            if (input.Action == "inspect")
            {
                Console.WriteLine(Json.String(new { version = Version, state = "inspected",
                    request_sha256 = requestHash, database_binding_sha256 = databaseHash,
                    target = before, mutation = false,
                    boundary = "Stored operator record only, not a new verification or assurance determination." }));
                return true;
            }

            // audit.method must equal the method implied by the action. For principals it also
            // depends on the stored kind: "organization" maps to organization_and_representative,
            // and any other kind or null maps to individual_identity.
            string evidenceMethod = input.Action == "contact" ? "email_control" :
                input.Action == "account_status" ? "account_status" :
                before!.Kind == "organization" ? "organization_and_representative" : "individual_identity";
            var audit = input.Audit!;
            int expected = input.ExpectedVersion!.Value;
            if (audit.Method != evidenceMethod) throw Fault("intent_verification_audit_invalid");

            // The receipt must be a new path in an existing directory, distinct from the database
            // and the request file.
            string receiptPath = PathBinding(args[5]);
            string receiptParent = Path.GetDirectoryName(receiptPath)!;
            if (!Directory.Exists(receiptParent) || File.Exists(receiptPath) || Directory.Exists(receiptPath) ||
                receiptPath.Equals(database, StringComparison.OrdinalIgnoreCase) || receiptPath.Equals(requestPath, StringComparison.OrdinalIgnoreCase))
                throw Fault("intent_operator_new_receipt_required", StatusCodes.Status409Conflict);

            // CreateNew fails if the file appeared after the checks above; WriteThrough sends
            // writes straight to storage.
            receipt = new FileStream(receiptPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough);
            (backupPath, backupHash) = Backup(database, receiptParent);
            // The prepared record is on disk before any store call and holds the backup path,
            // backup hash and before-snapshot.
            Write(receipt, new { version = Version, state = "prepared", error = (string?)null,
                request_sha256 = requestHash, database_binding_sha256 = databaseHash,
                action = input.Action, target_type = input.TargetType, target_id = input.TargetId,
                expected_version = input.ExpectedVersion, decision = input.Decision,
                backup_path = backupPath, backup_sha256 = backupHash, before, current = (Target?)null,
                applied = false, operation_invoked = false, confirmation_required = false, mutation = false,
                boundary = "Manual operator audit only; this program does not verify contact ownership or legal identity." });
            // From here a failure rewrites the prepared receipt with the outcome.
            wroteReceipt = true;
            // Repeats every check on a fresh snapshot just before the store call; the result is
            // discarded.
            Inspect(database, input, true);
            // Set before the store is built, so any non-ApiFault exception from here on is
            // reported as state "unknown".
            invoked = true;
            var storeOptions = new Store(database, 10_000, false);
            var store = new IntentAccountStore(storeOptions, false);
            // Each branch passes the expected version and audit to the matching store method for
            // this action.
            if (input.Action == "contact")
                store.ReviewContactForOperator(input.TargetId, expected, input.Decision!, audit);
            else if (input.Action == "principal")
                store.ReviewPrincipalForOperator(input.TargetId, expected, input.Decision!, audit);
            else store.SetAccountStatusForOperator(input.TargetId, expected, input.Decision!, audit);
            applied = true;
            // If this re-read throws, applied is already true, so the outcome is "unknown" and the
            // receipt is rewritten.
            Target current = Inspect(database, input, false);
            // Set before the applied receipt is written, so if that write fails, the catch block
            // prints the outcome but does not write the receipt again.
            finalized = true;
            var applied_ = new { version = Version, state = "applied", error = (string?)null,
                request_sha256 = requestHash, database_binding_sha256 = databaseHash, action = input.Action,
                target_type = input.TargetType, target_id = input.TargetId, expected_version = input.ExpectedVersion,
                decision = input.Decision, backup_path = backupPath, backup_sha256 = backupHash, before,
                current, applied = true, operation_invoked = true, confirmation_required = false, mutation = false,
                boundary = "Manual operator audit only; this program does not verify contact ownership or legal identity." };
            Write(receipt, applied_);
            Console.WriteLine(Json.String(applied_));
        }
        catch (Exception exception)
        {
            // "unknown" means the store call finished, or it was started and failed with something
            // other than an ApiFault. A SqliteException during the review call gives "unknown"
            // with confirmation_required true; an ApiFault before completion gives "rejected".
            string state = applied || invoked && exception is not ApiFault ? "unknown" : "rejected";
            // ApiFault keeps its own code; JSON, SQLite and file errors get fixed codes, and
            // anything else counts as unconfirmed.
            string code = exception is ApiFault api ? api.Code :
                exception is JsonException ? "intent_operator_request_invalid" :
                exception is SqliteException ? "intent_operator_database_unavailable" :
                exception is IOException or UnauthorizedAccessException ? "intent_operator_io_unconfirmed" :
                "intent_operator_operation_unconfirmed";
            var outcome = new { version = Version, state, error = code, request_sha256 = requestHash,
                database_binding_sha256 = databaseHash, action = input?.Action, target_type = input?.TargetType,
                target_id = input?.TargetId, expected_version = input?.ExpectedVersion, decision = input?.Decision,
                backup_path = backupPath, backup_sha256 = backupHash, before, current = (Target?)null,
                applied, operation_invoked = invoked, confirmation_required = state == "unknown", mutation = false,
                boundary = "Manual operator audit only; this program does not verify contact ownership or legal identity." };
            // Only a prepared receipt that has not been finalized is rewritten. Errors from that
            // write are ignored, so the outcome is still printed.
            if (receipt is not null && wroteReceipt && !finalized)
            {
                finalized = true;
                try { Write(receipt, outcome); } catch { }
            }
            Console.WriteLine(Json.String(outcome));
            // Every failure sets exit code 2, while TryRun still returns true.
            Environment.ExitCode = 2;
        }
        finally { receipt?.Dispose(); }
        return true;
    }

    /// <summary>
    /// ExpectedVersion, Decision and Audit are used only by decision actions; Decode rejects them
    /// on inspect.
    /// </summary>
    private sealed record Request(string SchemaVersion, string DatabasePath, string Action, string TargetType,
        string TargetId, int? ExpectedVersion = null, string? Decision = null, IntentOperatorVerification? Audit = null);
    private sealed record EventSummary(string EventId, string TargetType, string Decision,
        string Source, int PreviousVersion, int NewVersion, string RecordedAt);
    /// <summary>
    /// Kind is null for accounts and ContactStatus is null for principals. LatestEvent is null when
    /// the target has no recorded events.
    /// </summary>
    private sealed record Target(string TargetType, string TargetId, int Version, string Status,
        string? ContactStatus, string? Kind, string? VerificationSource, string? VerifiedAt, string? ExpiresAt,
        EventSummary? LatestEvent);
}
