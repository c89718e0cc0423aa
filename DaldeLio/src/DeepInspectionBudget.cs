/*
 * Keeps durable, never-refunded ceilings in SQLite for discovery batches, deep inspection
 * attempts, their HTTP requests and decoded bytes, one fixed server landing trial and normal
 * capture grants. Most mutating paths open an immediate transaction, check counters against limits
 * such as 20/80/400 discovery units, 75 attempts, 24 supplements, 12 requests per run and 900
 * cumulative HTTP, and charge inside the same transaction, so the check and the charge commit
 * together. A run moves from Begin or BeginSupplement through ReserveRequest, AddBytes,
 * CompleteRequest and RecordDocument to Finish; RecoverInterrupted and the seal methods close rows
 * whose outcome is unknown. Receipt hashes a JSON projection of a run, and later reservations must
 * quote that digest exactly.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace DaldeLio;
/// <summary>
/// Durable independent ceilings for deep inspection. Discovery charges at most 20 batches,
/// 80 search requests, and 400 raw leads, independently from deep HTTP attempts.
/// A conservative reservation is never refunded; existing allocations are never reset to zero.
/// </summary>
public sealed partial class DeepInspectionBudget
{
    /// <summary>
    /// Per-run decoded byte ceiling used by ReserveRequestIn; diagnostic runs use 4,096 instead. It
    /// is also the allowance given to zero-allowance rows by RecoverInterrupted and the size cap
    /// for cached library material.
    /// </summary>
    public const int MaxDecodedBytes = 2_097_152;
    /// <summary>
    /// Request ceiling for each non-diagnostic run; a diagnostic run may reserve only one request.
    /// </summary>
    public const int MaxHttpAttempts = 12;
    public const int MaxSupplements = 24;
    readonly Store store;
    readonly TimeProvider clock;
    /// <summary>
    /// BeginSupplement refuses a parent whose EndedAt is less than this long ago; a parent ended at
    /// 10:00 is first eligible at 10:00 the next day.
    /// </summary>
    public static readonly TimeSpan SupplementCooldown = TimeSpan.FromHours(24);
    /// <summary>Create the global allocation on a fresh store; never resets an existing allocation.</summary>
    /// <remarks>Do not manufacture a fresh zero counter: an initialized store retains its bounded state,
    /// and uncertain counters must remain unavailable rather than silently becoming zero.</remarks>
    internal static void EnsureDiscoveryAllocation(SqliteConnection db, SqliteTransaction tx,
        bool allowCreate = false)
    {
        // The table name is matched case-insensitively, so a differently cased table still counts
        // as present.
        bool table = Scalar(db, tx,
            "SELECT count(*) FROM sqlite_master WHERE type='table' AND lower(name)='deep_discovery_budget'") > 0;
        if (table)
        {
            // One allocation row is the only success for an existing table; if the table exists
            // without its row, control falls through to the throw even when allowCreate is set.
            if (Scalar(db, tx,
                "SELECT count(*) FROM deep_discovery_budget WHERE id='PELNORO-DEEP-20261021-01'") == 1)
                return;
        }
        else if (allowCreate && Scalar(db, tx,
            "SELECT count(*) FROM sqlite_master WHERE " +
            "lower(name)='deep_discovery_budget' OR lower(name)='deep_discovery_reservations' OR " +
            "lower(name) GLOB 'unknown_discovery_*' OR lower(name)='discovery_candidate_reviews' OR " +
            "lower(name) GLOB 'discovery_inspection_*' OR lower(name) GLOB 'deep_server_*'") == 0)
        {
            // Creation happens only on a fresh store: allowCreate is set and no table of the
            // discovery, candidate-review, inspection or deep_server families exists. Any such
            // table means the store was initialized and its counter was lost.
            Execute(db, tx, """
                CREATE TABLE deep_discovery_budget
                    (id TEXT PRIMARY KEY,batches INTEGER NOT NULL,searches INTEGER NOT NULL,
                     leads INTEGER NOT NULL);
                INSERT INTO deep_discovery_budget(id,batches,searches,leads) VALUES('PELNORO-DEEP-20261021-01',0,0,0)
                """);
            return;
        }
        // Reached when the allocation row is missing, or when the table is missing and creation
        // was not allowed; no zero row is written, so every charging path stays blocked.
        throw new ApiFault(409, "discovery_budget_missing",
            "Discovery allocation is missing from an initialized store; usage remains unknown. No zero counter was created and no work was admitted.");
    }
    internal static void InitializeDiscoveryReservations(SqliteConnection db, SqliteTransaction tx)
    {
        Execute(db, tx, """
            CREATE TABLE IF NOT EXISTS deep_discovery_reservations(
              batch_id TEXT PRIMARY KEY,searches INTEGER NOT NULL,raw_leads INTEGER NOT NULL,
              status TEXT NOT NULL,observed_queries INTEGER,observed_raw_leads INTEGER,
              created_at TEXT NOT NULL,ended_at TEXT,owner_task_id TEXT);
            """);
        // Pre-existing init tables may not match exactly.
        bool owner = false;
        using (var c = Command(db, tx, "PRAGMA table_info(deep_discovery_reservations)"))
        using (var r = c.ExecuteReader()) while (r.Read())
            if (r.GetString(1) == "owner_task_id") owner = true;
        if (!owner)
            Execute(db, tx, "ALTER TABLE deep_discovery_reservations ADD COLUMN owner_task_id TEXT");
    }
    /// <summary>One replay-safe, independent per-batch reservation before any discovery dispatch.</summary>
    internal static JsonObject ReserveDiscovery(
        SqliteConnection db, SqliteTransaction tx, string batchId, int searches, int leads,
        string? ownerTaskId = null)
    {
        // A null batch ID is tested as the empty string and fails. The pattern needs an
        // alphanumeric first character and 8 to 128 characters in all; searches may be 0–4 and
        // leads 0–20 per batch.
        if (!System.Text.RegularExpressions.Regex.IsMatch(batchId ?? "", "^[A-Za-z0-9][A-Za-z0-9._:-]{7,127}$")
            || searches < 0 || searches > 4 || leads < 0 || leads > 20)
            throw new ApiFault(400, "discovery_reservation_invalid",
                "Use a stable batch ID and at most 4 queries/20 raw leads.");
        // Called without allowCreate, so a missing allocation throws 409 and is never recreated
        // here.
        EnsureDiscoveryAllocation(db, tx);
        // A replay with the same batch ID returns the stored status with duplicate=true and
        // charges nothing; any difference in searches, leads or owner, including null against a
        // value, is a conflict.
        using (var existing = Command(db, tx,
            "SELECT searches,raw_leads,status,owner_task_id FROM deep_discovery_reservations WHERE batch_id=$id",
            ("$id", batchId)))
        using (var r = existing.ExecuteReader())
            if (r.Read())
            {
                // Replay must not adopt an uncertain pre-migration package.
                if (r.GetInt32(0) != searches || r.GetInt32(1) != leads
                    || (r.IsDBNull(3) ? null : r.GetString(3)) != ownerTaskId)
                    throw new ApiFault(409, "discovery_reservation_conflict",
                        "This batch already has a different immutable reservation or owner; uncertain legacy reservations cannot be adopted.");
                return new JsonObject {
                    ["batch_id"] = batchId, ["searches"] = searches, ["raw_leads"] = leads, ["leads"] = leads,
                    ["paid_cost"] = 0, ["status"] = r.GetString(2), ["duplicate"] = true };
            }
        // Conditional update makes batch/request/raw-lead ceilings atomic across controllers.
        if (Execute(db, tx,
            "UPDATE deep_discovery_budget SET batches=batches+1,searches=searches+$s,leads=leads+$l "+
            "WHERE id='PELNORO-DEEP-20261021-01' AND batches<20 AND searches+$s<=80 AND leads+$l<=400",
            ("$s", searches), ("$l", leads)) != 1)
            throw new ApiFault(429, "discovery_budget",
                "Independent 20/80/400 discovery budget exhausted; no adapter dispatched.");
        // The reservation row is written after the charge in the same transaction, so a failed
        // insert rolls the charge back too.
        Execute(db, tx,
            "INSERT INTO deep_discovery_reservations(batch_id,searches,raw_leads,status,created_at,owner_task_id) "
            + "VALUES($id,$s,$l,'reserved',$at,$owner)",
            ("$id", batchId), ("$s", searches), ("$l", leads), ("$at", DateTimeOffset.UtcNow.ToString("O")), ("$owner", ownerTaskId));
        return new JsonObject {
            ["batch_id"] = batchId, ["searches"] = searches, ["raw_leads"] = leads, ["leads"] = leads,
            ["paid_cost"] = 0, ["status"] = "reserved", ["duplicate"] = false };
    }
    /// <summary>Report global charges separately from no-receipt historical facts.</summary>
    internal static JsonObject DiscoveryUsage(SqliteConnection db, SqliteTransaction tx)
    {
        // Fails with 409 before reading when the allocation is missing, so usage is never reported
        // as zero.
        EnsureDiscoveryAllocation(db, tx);
        // One query returns the global charges together with the count and sums of per-batch
        // reservation rows, so both come from the same snapshot.
        using (var c = Command(db, tx, "SELECT batches,searches,leads,(SELECT count(*) FROM deep_discovery_reservations),(SELECT coalesce(sum(searches),0) FROM deep_discovery_reservations),(SELECT coalesce(sum(raw_leads),0) FROM deep_discovery_reservations) FROM deep_discovery_budget WHERE id='PELNORO-DEEP-20261021-01'"))
        using (var r = c.ExecuteReader())
        {
            if (!r.Read()) throw new ApiFault(409, "discovery_budget_missing", "Existing discovery allocation must be present; not reconstructed as zero.");
            // Charges without a reservation row are reported as historical. For example, batches=7
            // with 5 reservation rows gives 2 unattributed batches.
            return new JsonObject {
                ["charged_batches"] = r.GetInt64(0), ["charged_searches"] = r.GetInt64(1),
                ["charged_raw_leads"] = r.GetInt64(2),
                ["limits"] = new JsonArray(20, 80, 400),
                ["historical_unattributed_batches"] = r.GetInt64(0) - r.GetInt64(3),
                ["historical_unattributed_searches"] = r.GetInt64(1) - r.GetInt64(4),
                ["historical_unattributed_raw_leads"] = r.GetInt64(2) - r.GetInt64(5),
                ["historical_details"] = "unknown_when_no_receipt; never_reset",
                ["accounting"] = "conservative_reservations_never_refunded; observed_fixture_inputs_are_separate",
                ["deep_inspection_budget_used"] = false };
        }
    }
    public JsonObject DiscoveryUsage()
    {
        using var db = store.Open();
        // Passes no transaction, so each statement runs in its own implicit transaction.
        return DiscoveryUsage(db, null);
    }
    // In-process lock serializing discovery reservations.
    readonly object discoveryGate = new();
    // In-process lock serializing the fixed server landing trial.
    readonly object serverTrialGate = new();
    /// <summary>
    /// The public constructor uses the system clock; the internal one accepts a TimeProvider so
    /// tests can control deadlines and cooldowns.
    /// </summary>
    public DeepInspectionBudget(Store store) : this(store, TimeProvider.System) { }
    internal RuntimeRequestProtection CreateRequestProtection() => new(store, clock);
    internal DeepInspectionBudget(Store store, TimeProvider clock)
    {
        this.store = store;
        this.clock = clock;
        // Serialize the initialization read across controllers, then close migration in-connection.
        using var db = store.Open();
        // An immediate transaction takes the write lock at BEGIN, so concurrent constructors
        // cannot both see a fresh store and both create the allocation.
        using var tx = db.BeginTransaction(deferred: false);
        // This must run before InitializeDiscoveryReservations: that method creates
        // deep_discovery_reservations, and the existence of that table would make a fresh store
        // look initialized and refuse creation.
        EnsureDiscoveryAllocation(db, tx, allowCreate: true);
        Execute(db, tx, """
            CREATE TABLE IF NOT EXISTS deep_inspection_runs(
              id TEXT PRIMARY KEY, source_url TEXT NOT NULL, batch TEXT NOT NULL, status TEXT NOT NULL,
              started_at TEXT NOT NULL, ended_at TEXT, http_attempts INTEGER NOT NULL DEFAULT 0,
              decoded_bytes INTEGER NOT NULL DEFAULT 0, source_files INTEGER NOT NULL DEFAULT 0, reason TEXT);
            CREATE TABLE IF NOT EXISTS deep_inspection_http(
              run_id TEXT NOT NULL REFERENCES deep_inspection_runs(id), ordinal INTEGER NOT NULL,
              url TEXT NOT NULL, reserved_at TEXT NOT NULL, PRIMARY KEY(run_id,ordinal));
            """);
        InitializeDiscoveryReservations(db, tx);
        // Each missing column is added with ALTER TABLE ADD COLUMN, so older stores gain the
        // supplement lineage columns with NULL values.
        MigrateColumns("deep_inspection_runs",
            ("profile_id", "TEXT"), ("source_version", "TEXT"),
            ("previous_attempt_id", "TEXT REFERENCES deep_inspection_runs(id)"),
            ("supplement_reason", "TEXT"), ("previous_receipt_sha256", "TEXT"));
        // SQLite fills existing rows with each column default, so older request rows read as
        // outcome 'reserved' and bytes_confirmed 0, and Usage counts them as unconfirmed.
        MigrateColumns("deep_inspection_http",
            ("byte_allowance", "INTEGER NOT NULL DEFAULT 0"), ("decoded_bytes", "INTEGER NOT NULL DEFAULT 0"),
            ("outcome", "TEXT NOT NULL DEFAULT 'reserved'"), ("http_status", "INTEGER"), ("error", "TEXT"),
            ("redirect_url", "TEXT"), ("completed_at", "TEXT"), ("bytes_confirmed", "INTEGER NOT NULL DEFAULT 0"),
            ("content_sha256", "TEXT"), ("content_type", "TEXT"), ("source_kind", "TEXT"),
            ("document_json", "TEXT"), ("failure_diagnostic_json", "TEXT"));
        // The first index allows one supplement per parent. The second allows one supplement per
        // URL, profile and version, and it also covers the server trial run, which is stored as a
        // supplement with version 'unresolved'.
        Execute(db, tx, """
            CREATE UNIQUE INDEX IF NOT EXISTS ix_deep_supplement_parent
              ON deep_inspection_runs(previous_attempt_id) WHERE previous_attempt_id IS NOT NULL;
            CREATE UNIQUE INDEX IF NOT EXISTS ix_deep_supplement_identity
              ON deep_inspection_runs(source_url,profile_id,source_version) WHERE batch='supplement'
            """);
        tx.Commit();

        // Captures the constructor's connection and transaction. Table names and types are
        // concatenated into SQL from the literals at the call sites above.
        void MigrateColumns(string table, params (string Name, string Type)[] columns)
        {
            var existing = new HashSet<string>();
            using (var c = Command(db, tx, "PRAGMA table_info(" + table + ")"))
            using (var r = c.ExecuteReader()) while (r.Read()) existing.Add(r.GetString(1));
            foreach (var (name, type) in columns)
                if (!existing.Contains(name))
                    Execute(db, tx, "ALTER TABLE " + table + " ADD COLUMN " + name + " " + type);
        }
    }

    // ------------------------ one parent-bound recovery supplement ------------------------

    /// <summary>Atomically reserve one recovery supplement against one persisted receipt.</summary>
    public DeepInspectionRun BeginSupplement(string id, string source, string previousAttemptId,
        string expectedReceiptSha256, string recoveryReason, string profileId, string sourceVersion)
    {
        // The URL is normalized before any comparison, so it matches the AbsoluteUri form stored
        // on the parent run.
        source = PublicContributionValidation.PublicUrl(source).AbsoluteUri;
        if (string.IsNullOrWhiteSpace(id) || id.Length > 180 || string.IsNullOrWhiteSpace(previousAttemptId)
            || previousAttemptId.Length > 180 || string.IsNullOrWhiteSpace(profileId) || profileId.Length > 180
            || string.IsNullOrWhiteSpace(sourceVersion) || sourceVersion.Length > 300
            || expectedReceiptSha256 is not { Length: 64 } || !expectedReceiptSha256.All(Uri.IsHexDigit)
            || recoveryReason is not ("transient_http" or "transient_transport" or "interrupted_source"))
            throw new ApiFault(400, "inspection_supplement_invalid",
                "Supplement requires a new ID, exact public scope, receipt digest and supported recovery reason.");
        using var db = store.Open();
        using var tx = db.BeginTransaction(deferred: false);
        // Attempt IDs are unique across all batches, including IDs of terminal runs.
        if (Scalar(db, tx, "SELECT count(*) FROM deep_inspection_runs WHERE id=$id", ("$id", id)) > 0)
            throw new ApiFault(409, "inspection_attempt_exists", "Attempt IDs are never reused or refunded.");
        if (Scalar(db, tx, "SELECT count(*) FROM deep_inspection_runs WHERE id=$id", ("$id", previousAttemptId)) == 0)
            throw new ApiFault(404, "inspection_parent_missing", "Previous persisted receipt does not exist.");
        var parent = Receipt(db, tx, previousAttemptId);
        // The digest is compared case-insensitively, although Receipt produces lowercase hex.
        if (!string.Equals(parent.Sha256, expectedReceiptSha256, StringComparison.OrdinalIgnoreCase))
            throw new ApiFault(409, "inspection_parent_changed", "Read the exact persisted receipt before reservation.");
        if (parent.SourceUrl != source || parent.Usage.ProfileId != profileId || parent.Usage.SourceVersion != sourceVersion)
            throw new ApiFault(409, "inspection_identity_mismatch", "Source URL, profile and source version must match the previous identity exactly.");
        // Only expand batches can be parents. Calibration, diagnostic and supplement runs cannot,
        // so supplements never chain.
        if (parent.Batch is not ("expand-1" or "expand-2" or "expand-3"))
            throw new ApiFault(409, "inspection_supplement_batch", "Calibration remains frozen; supplements cannot chain or replace its five attempts.");
        // The parent must be terminal, have an end time, have at least one request, and have every
        // request completed and not reserved or persistence_failed.
        if (parent.Usage.Status is not ("failed" or "partial_unknown" or "interrupted")
            || parent.EndedAt is null || !(parent.Requests.Length > 0
                && !parent.Requests.Any(r => r.CompletedAt is null || r.Outcome is "reserved" or "persistence_failed")))
            throw new ApiFault(409, "inspection_parent_not_closed", "Previous receipt must be terminal with accounted outcomes; no running execution is taken over.");
        // Attempts come ordered by ordinal, so last is the highest-numbered request that neither
        // completed nor redirected.
        var previous = parent.Requests.Where(r => r.Outcome is not ("completed" or "redirect")).ToArray();
        var last = previous.LastOrDefault();
        // Every failing request must match one of the three transient shapes, and the chosen
        // reason must also agree with the parent status, the parent reason and the last failure.
        // For example, a failed parent with reason source_http_error whose last failure is a
        // confirmed 503 passes for transient_http but not for transient_transport, which needs
        // source_unavailable.
        bool recoverable = previous.Length > 0 && previous.All(r => IsTransientHttpFailure(r) || IsTransientTransportFailure(r) || IsInterruptedSource(r)) && recoveryReason switch {
            "transient_http" => parent.Usage.Status is ("failed" or "partial_unknown") && parent.Usage.Reason is ("source_http_error" or "source_unavailable") && last is not null && IsTransientHttpFailure(last),
            "transient_transport" => parent.Usage.Status is ("failed" or "partial_unknown") && parent.Usage.Reason is "source_unavailable" && last is not null && IsTransientTransportFailure(last),
            "interrupted_source" => parent.Usage.Status == "interrupted" && parent.Usage.Reason == "source_timeout" && last is not null && IsInterruptedSource(last),
            _ => false };
        if (!recoverable)
            throw new ApiFault(409, "inspection_not_recoverable", "Persisted request evidence does not support this recovery reason.");
        var now = clock.GetUtcNow();
        if (now - parent.EndedAt.Value < SupplementCooldown)
            throw new ApiFault(429, "inspection_supplement_cooldown", "A terminal receipt must age for at least 24 hours; this never schedules a retry.");
        // Same limits as the unique indexes, checked first so the caller gets a 409 instead of a
        // constraint error.
        if (Scalar(db, tx, "SELECT count(*) FROM deep_inspection_runs WHERE previous_attempt_id=$parent OR (batch='supplement' AND source_url=$source AND profile_id=$profile AND source_version=$version)",
            ("$parent", previousAttemptId), ("$source", source), ("$profile", profileId), ("$version", sourceVersion)) > 0)
            throw new ApiFault(409, "inspection_supplement_exists", "Each persisted parent and exact identity can receive at most one supplement.");
        if (Scalar(db, tx, "SELECT count(*) FROM deep_inspection_runs WHERE source_url=$source AND profile_id=$profile AND source_version=$version AND status='running'",
            ("$source", source), ("$profile", profileId), ("$version", sourceVersion)) > 0)
            throw new ApiFault(409, "inspection_identity_running", "Another attempt for this exact identity is still running; no execution is taken over.");
        // A supplement counts against both the 75 non-cache attempts and the 24 supplement slots.
        if (Scalar(db, tx, "SELECT count(*) FROM deep_inspection_runs WHERE batch!='daily_cache'") >= 75
            || Scalar(db, tx, "SELECT count(*) FROM deep_inspection_runs WHERE batch='supplement'") >= MaxSupplements)
            throw new ApiFault(429, "inspection_candidate_budget", "75-attempt or approved 24-supplement allowance exhausted.");
        // Cumulative HTTP includes one unit for each admitted normal capture request.
        if (CumulativeHttp(db, tx) >= 900)
            throw new ApiFault(429, "inspection_http_budget", "Original cumulative HTTP ceiling exhausted; no supplement reserved.");
        // Only the run is reserved here; its requests are charged later through ReserveRequest,
        // and the parent digest is stored for lineage.
        Execute(db, tx, "INSERT INTO deep_inspection_runs(id,source_url,batch,status,started_at,profile_id,source_version,previous_attempt_id,supplement_reason,previous_receipt_sha256) VALUES($id,$source,'supplement','running',$at,$profile,$version,$parent,$reason,$digest)",
            ("$id", id), ("$source", source), ("$at", Now()), ("$profile", profileId), ("$version", sourceVersion), ("$parent", previousAttemptId), ("$reason", recoveryReason), ("$digest", parent.Sha256));
        tx.Commit();
        return new DeepInspectionRun(this, id);
    }

    /// <summary>
    /// Only a failed request whose body bytes are confirmed and whose status is one of these
    /// retry-class codes counts as a transient HTTP failure.
    /// </summary>
    internal static bool IsTransientHttpFailure(DeepInspectionHttpAttempt? r)
        => r is { Outcome: "failed", BytesConfirmed: true, Error: "source_http_error",
            HttpStatus: 408 or 425 or 429 or 500 or 502 or 503 or 504 };

    /// <summary>
    /// A confirmed transport exception with no status or a 2xx status, such as a read failing after
    /// a 200 response.
    /// </summary>
    internal static bool IsTransientTransportFailure(DeepInspectionHttpAttempt? r)
        => r is { Outcome: "failed", BytesConfirmed: true, Error: "HttpRequestException" or "IOException" }
            && r.HttpStatus is null or (>= 200 and <= 299);

    /// <summary>
    /// An interrupted request whose bytes stay unconfirmed and whose error is a cancellation
    /// exception.
    /// </summary>
    internal static bool IsInterruptedSource(DeepInspectionHttpAttempt? r)
        => r is { Outcome: "interrupted", BytesConfirmed: false,
            Error: "OperationCanceledException" or "TaskCanceledException" };

    // ------------------------------ attempt ledger ------------------------------

    /// <summary>Transactional evidence projection excludes raw page/API bodies.</summary>
    public DeepInspectionReceipt Receipt(string id)
    {
        using var db = store.Open();
        // The deferred transaction gives the run, usage and request reads one consistent snapshot.
        using var tx = db.BeginTransaction(deferred: true);
        return Receipt(db, tx, id);
    }

    /// <summary>Read one receipt through a read-only, unpooled connection.</summary>
    internal static DeepInspectionReceipt ReadOnlyReceipt(string path, string id)
    {
        // Opens the file read-only and unpooled, so no migration or allocation check runs and
        // nothing can be written.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        };
        using var db = new SqliteConnection(builder.ToString());
        db.Open();
        using var tx = db.BeginTransaction(deferred: true);
        return Receipt(db, tx, id);
    }

    /// <summary>
    /// Builds a receipt from the run row, its usage and its requests, and hashes a fixed JSON
    /// projection of them. The digest changes whenever this run's status, counters or any request
    /// row changes.
    /// </summary>
    private static DeepInspectionReceipt Receipt(SqliteConnection db, SqliteTransaction tx, string id)
    {
        string url, batch;
        DateTimeOffset? endedAt;
        string? previous, kind, digest;
        using (var c = Command(db, tx, "SELECT source_url,batch,ended_at,previous_attempt_id,supplement_reason,previous_receipt_sha256 FROM deep_inspection_runs WHERE id=$id", ("$id", id)))
        using (var r = c.ExecuteReader())
        {
            // A missing run surfaces as 404 inspection_parent_missing because callers use receipts
            // mainly to check parents.
            if (!r.Read()) throw new ApiFault(404, "inspection_parent_missing", "Persisted receipt does not exist.");
            url = r.GetString(0); batch = r.GetString(1);
            endedAt = r.IsDBNull(2) ? null : DateTimeOffset.Parse(r.GetString(2));
            previous = r.IsDBNull(3) ? null : r.GetString(3);
            kind = r.IsDBNull(4) ? null : r.GetString(4);
            digest = r.IsDBNull(5) ? null : r.GetString(5);
        }
        var u = Usage(db, tx, id);
        var attempts = Attempts(db, tx, id);
        var receipt = Json.String(new {
            source_url = url, batch, endedAt, previous_attempt_id = previous, supplement_reason = kind,
            previous_receipt_sha256 = digest, u.AttemptId, u.Status, u.StartedAt,
            u.HttpAttempts, u.DecodedBytes, u.SourceFiles, u.Reason, profile_id = u.ProfileId,
            source_version = u.SourceVersion, u.ByteBudgetUsed, u.UnconfirmedRequests, requests = attempts });
        // Lowercase hex of SHA-256 over the UTF-8 JSON; the fixed-trial and diagnostic paths
        // compare it exactly, while BeginSupplement ignores case.
        var sha = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(receipt)));
        return new DeepInspectionReceipt(url, batch, endedAt, previous, kind, digest, u, attempts, sha);
    }
    public DeepInspectionAllocation Allocation()
    {
        using var db = store.Open();
        using var tx = db.BeginTransaction(deferred: true);
        // Arguments in order: non-cache attempts, supplements, cumulative HTTP, distinct source
        // URLs, then the limits 75, 24, 900 and 50.
        return new((int)Scalar(db, tx, "SELECT count(*) FROM deep_inspection_runs WHERE batch!='daily_cache'"),
            (int)Scalar(db, tx, "SELECT count(*) FROM deep_inspection_runs WHERE batch='supplement'"),
            (int)CumulativeHttp(db, tx),
            (int)Scalar(db, tx, "SELECT count(DISTINCT source_url) FROM deep_inspection_runs"),
            75, MaxSupplements, 900, 50,
            // Qualified cards are public capabilities whose depth is current; unknown before the
            // public capability table exists.
            Scalar(db, tx, "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='public_capabilities'") == 0 ? null
                : (int)Scalar(db, tx, "SELECT count(*) FROM public_capabilities WHERE json_extract(body_json,'$.deep_card.review_state')='current'")) {
            DiagnosticAttempts = (int)Scalar(db, tx,
                "SELECT count(*) FROM deep_inspection_runs WHERE batch='diagnostic'"),
        };
    }
    /// <summary>Separately reserve the one fixed transport diagnostic.</summary>
    public DeepInspectionRun BeginPdfplumberDiagnostic()
        => BeginPdfplumberDiagnostic(
            "8d9d17fcbbe85ee6fc334d7bc9a62c57c78ab6c3ff0ab8e812601c8781c4d9b1");

    /// <summary>
    /// Reserves the single diagnostic run for the fixed calibration parent, provided the parent's
    /// receipt digest equals the expected value.
    /// </summary>
    internal DeepInspectionRun BeginPdfplumberDiagnostic(string expectedParentDigest)
    {
        using var db = store.Open();
        using var tx = db.BeginTransaction(deferred: false);
        // Any existing diagnostic batch row blocks this, so at most one diagnostic run exists per
        // store.
        if (Scalar(db, tx, "SELECT count(*) FROM deep_inspection_runs WHERE id=$id OR batch='diagnostic'",
            ("$id", "diagnostic-pdfplumber-20261021-01")) > 0)
            throw new ApiFault(409, "inspection_diagnostic_exists",
                "The one fixed diagnostic cannot be repeated or resumed.");
        var parent = Receipt(db, tx, "calibration-pdfplumber-20261021-01");
        if (parent.SourceUrl != "https://github.com/jsvine/pdfplumber"
            || parent.Batch != "calibration"
            || parent.Usage.ProfileId != "pdfplumber-python-extract-tables"
            || parent.Usage.SourceVersion != "unresolved")
            throw new ApiFault(409, "inspection_identity_mismatch", "Fixed diagnostic parent identity differs.");
        if (parent.Sha256 != expectedParentDigest)
            throw new ApiFault(409, "inspection_parent_changed",
                "Fixed diagnostic requires the exact original receipt.");
        // The parent must be a closed partial_unknown run with exactly one request, and that
        // request must be a confirmed HttpRequestException failure without HTTP status.
        if (!(parent.Usage.Status == "partial_unknown" && parent.EndedAt is not null
            && parent.Usage.UnconfirmedRequests == 0 && parent.Usage.HttpAttempts == 1
            && parent.Requests.Length == 1 && parent.Requests[0] is
            { Outcome: "failed", Error: "HttpRequestException", BytesConfirmed: true } failure
            && failure.HttpStatus is null))
            throw new ApiFault(409, "inspection_parent_not_closed",
                "The fixed diagnostic only relates to the closed original transport failure.");
        // Refuses when the parent already has a child or any run for that URL is still running.
        if (Scalar(db, tx, "SELECT count(*) FROM deep_inspection_runs WHERE previous_attempt_id=$parent OR (source_url=$source AND status='running')",
            ("$parent", "calibration-pdfplumber-20261021-01"),
            ("$source", "https://github.com/jsvine/pdfplumber")) > 0)
            throw new ApiFault(409, "inspection_diagnostic_exists",
                "A related or running execution already exists; no takeover.");
        // The supplement check here uses a strict comparison, unlike the at-or-above test in
        // BeginSupplement.
        if (Scalar(db, tx, "SELECT count(*) FROM deep_inspection_runs WHERE batch!='daily_cache'") >= 75
            || Scalar(db, tx, "SELECT count(*) FROM deep_inspection_runs WHERE batch='supplement'") > MaxSupplements)
            throw new ApiFault(429, "inspection_candidate_budget",
                "75 attempts exhausted or prior supplements exceed the approved 24-slot allocation.");
        if (CumulativeHttp(db, tx) >= 900)
            throw new ApiFault(429, "inspection_http_budget", "900 HTTP attempts exhausted.");
        // The diagnostic batch later limits the run to one page request of at most 4,096 bytes
        // within 10 seconds.
        Execute(db, tx, "INSERT INTO deep_inspection_runs(id,source_url,batch,status,started_at,profile_id,source_version,previous_attempt_id,previous_receipt_sha256) VALUES($id,$source,'diagnostic','running',$at,$profile,'unresolved',$parent,$digest)",
            ("$id", "diagnostic-pdfplumber-20261021-01"),
            ("$source", "https://github.com/jsvine/pdfplumber"), ("$at", Now()),
            ("$profile", "pdfplumber-python-extract-tables"),
            ("$parent", "calibration-pdfplumber-20261021-01"), ("$digest", parent.Sha256));
        tx.Commit();
        return new DeepInspectionRun(this, "diagnostic-pdfplumber-20261021-01");
    }

    /// <summary>
    /// Null parameter values are bound as DBNull, so the SQL receives NULL.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection db, SqliteTransaction? tx, string sql, params (string Name, object? Value)[] values)
    {
        var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }
    /// <summary>
    /// Returns the affected row count, which callers use as the guard result of conditional
    /// updates.
    /// </summary>
    private static int Execute(SqliteConnection db, SqliteTransaction? tx, string sql,
        params (string Name, object? Value)[] values)
    { using var c = Command(db, tx, sql, values); return c.ExecuteNonQuery(); }
    /// <summary>
    /// The first column of the first row as long; callers use it for counts and sums.
    /// </summary>
    private static long Scalar(SqliteConnection db, SqliteTransaction? tx, string sql,
        params (string Name, object? Value)[] values)
    { using var c = Command(db, tx, sql, values); return Convert.ToInt64(c.ExecuteScalar()!); }
    /// <summary>
    /// Each admitted normal capture request counts as one HTTP unit whatever its later outcome;
    /// stores without that table contribute zero.
    /// </summary>
    private static long NormalHttpReservations(SqliteConnection db, SqliteTransaction? tx)
        => Scalar(db, tx, "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='normal_capture_requests'") == 0
            ? 0 : Scalar(db, tx, "SELECT count(*) FROM normal_capture_requests");
    /// <summary>
    /// Feeds the 900-request ceiling shared by deep runs and normal capture.
    /// </summary>
    private static long CumulativeHttp(SqliteConnection db, SqliteTransaction? tx)
        => Scalar(db, tx, "SELECT coalesce(sum(http_attempts),0) FROM deep_inspection_runs")
            + NormalHttpReservations(db, tx);
    /// <summary>
    /// Round-trip format with +00:00 offset, which keeps string comparisons on started_at
    /// consistent with the day boundary in BeginCachedGapReviewIn.
    /// </summary>
    string Now() => clock.GetUtcNow().ToString("O");
    /// <summary>
    /// "gap-cache-", then the first 32 hex characters of SHA-256 of the gap ID, then "-";
    /// CachedGapAttemptId appends the workflow version, for example "3".
    /// </summary>
    static string CachedGapPrefix(string gapId) => "gap-cache-" + Convert.ToHexStringLower(
        SHA256.HashData(Encoding.UTF8.GetBytes(gapId)))[..32] + "-";
    internal static string CachedGapAttemptId(string gapId, int workflowVersion)
        => CachedGapPrefix(gapId) + workflowVersion;
    // Replay & fresh cache review
    internal static bool BeginCachedGapReviewIn(SqliteConnection db, SqliteTransaction tx, string id,
        string gapId, string source, string profile, string version, DateTimeOffset now,
        bool fresh = false)
    {
        // Returns false instead of throwing when the ID exists, when 10 cache or review runs
        // already started since UTC midnight, when the same gap started one within the last 24
        // hours, or when a fresh review lacks budget. At 00:05 the daily count starts again, but a
        // gap reviewed at 23:00 stays blocked until 23:00.
        now = now.ToUniversalTime();
        if (Scalar(db, tx, "SELECT count(*) FROM deep_inspection_runs WHERE id=$id", ("$id", id)) > 0) return false;
        string day = new DateTimeOffset(now.UtcDateTime.Date, TimeSpan.Zero).ToString("O");
        if (Scalar(db, tx, "SELECT count(*) FROM deep_inspection_runs WHERE batch IN('daily_cache','daily_review') AND started_at >=$day", ("$day", day)) >= 10) return false;
        string prefix = CachedGapPrefix(gapId);
        // The ID must come from this gap's prefix, because the 24-hour check matches runs by that
        // prefix.
        if (!id.StartsWith(prefix, StringComparison.Ordinal)) throw new InvalidOperationException("Cached Gap attempt identity mismatch.");
        if (Scalar(db, tx, "SELECT count(*) FROM deep_inspection_runs WHERE batch IN('daily_cache','daily_review') AND substr(id,1,length($prefix))=$prefix AND started_at >$after",
            ("$prefix", prefix), ("$after", now.AddHours(-24).ToString("O"))) > 0) return false;
        if (fresh && !FreshGapBudgetAvailableIn(db, tx)) return false;
        // Fresh reviews are stored as daily_review and count toward the 75 attempts; cache reviews
        // stay outside that count and may not reserve HTTP.
        Execute(db, tx, "INSERT INTO deep_inspection_runs(id,source_url,batch,status,started_at,profile_id,source_version) VALUES($id,$source,$batch,'running',$at,$profile,$version)",
            ("$id", id), ("$source", source), ("$batch", fresh ? "daily_review" : "daily_cache"), ("$at", now.ToString("O")), ("$profile", profile), ("$version", version));
        return true;
    }

    /// <summary>
    /// Checks attempt and HTTP room only; it does not charge anything.
    /// </summary>
    internal static bool FreshGapBudgetAvailableIn(SqliteConnection db, SqliteTransaction tx)
        => Scalar(db, tx, "SELECT count(*) FROM deep_inspection_runs WHERE batch!='daily_cache'") < 75
            && CumulativeHttp(db, tx) < 900;

    internal static DeepInspectionUsage GapReviewUsageIn(SqliteConnection db, SqliteTransaction tx, string id)
        => Usage(db, tx, id);

    internal static void EndCachedGapReviewIn(SqliteConnection db, SqliteTransaction tx, string id, bool completed, string reason, DateTimeOffset now)
    {
        // A cache-only review with any request row is a conflict, because that batch may not
        // dispatch.
        if (Scalar(db, tx, "SELECT count(*) FROM deep_inspection_runs WHERE id=$id AND batch='daily_cache'", ("$id", id)) != 0
            && Scalar(db, tx, "SELECT count(*) FROM deep_inspection_http WHERE run_id=$id", ("$id", id)) != 0)
            throw new ApiFault(409, "gap_review_accounting_conflict", "Cache review has unexpected request accounting.");
        // A completed result needs every request confirmed and completed or redirected.
        if (completed && Scalar(db, tx, "SELECT count(*) FROM deep_inspection_http WHERE run_id=$id AND (bytes_confirmed=0 OR outcome NOT IN('completed','redirect'))", ("$id", id)) != 0)
            throw new ApiFault(409, "gap_review_accounting_conflict", "Successful review requires accounted successful requests.");
        // Only running cache or review rows change, so ending the same review twice keeps the
        // first result.
        Execute(db, tx, "UPDATE deep_inspection_runs SET status=$status,reason=$reason,ended_at=$at WHERE id=$id AND batch IN('daily_cache','daily_review') AND status='running'",
            ("$id", id), ("$status", completed ? "completed" : "partial_unknown"), ("$reason", reason), ("$at", now.ToUniversalTime().ToString("O")));
    }

    /// <summary>
    /// Looks first in library_materials for the same URL and content digest within the byte cap,
    /// and otherwise in the first completed, confirmed and cached request with that URL and digest.
    /// Returns null when neither exists.
    /// </summary>
    internal CachedPublicEvidence? CachedGapEvidence(DeepEvidence evidence)
    {
        using (var db = store.Open())
        {
            if (Scalar(db, null, "SELECT count(*) FROM sqlite_master WHERE name='library_materials'") > 0)
            {
                using (var content = Command(db, null, "SELECT text_utf8,text_utf8_sha256,text_utf8_bytes FROM library_materials WHERE source_url=$url AND content_sha256=$sha AND text_utf8_bytes <=$max ORDER BY material_id LIMIT 1",
                    ("$url", evidence.SourceUrl), ("$sha", evidence.ContentSha256), ("$max", MaxDecodedBytes)))
                using (var r = content.ExecuteReader()) if (r.Read())
                {
                    // The text column is read as a byte array and rehashed; a length or digest
                    // mismatch throws.
                    var bytes = (byte[])r.GetValue(0); var sha = Convert.ToHexStringLower(SHA256.HashData(bytes));
                    if (bytes.Length != r.GetInt32(2) || sha != r.GetString(1) || sha != evidence.ContentSha256) throw new InvalidOperationException("Cached public evidence digest mismatch.");
                    // Strict UTF-8 decoding throws on invalid bytes, and the HTTP validators are
                    // taken from the newest matching request when one exists.
                    return CachedGapValidators(new(evidence.SourceUrl, sha, new UTF8Encoding(false, true).GetString(bytes), null, null));
                }
            }
        }
        string? id = null; int work = 0;
        using (var db = store.Open())
        using (var lookup = Command(db, null, "SELECT run_id,ordinal FROM deep_inspection_http WHERE url=$url AND content_sha256=$sha AND outcome='completed' AND bytes_confirmed=1 AND document_json IS NOT NULL ORDER BY run_id,ordinal LIMIT 1",
            ("$url", evidence.SourceUrl), ("$sha", evidence.ContentSha256)))
        using (var r = lookup.ExecuteReader()) if (r.Read()) (id, work) = (r.GetString(0), r.GetInt32(1));
        if (id is null) return null;
        // CachedDocument checks the stored JSON against its request row again before replay.
        var document = CachedDocument(id, work);
        return new(evidence.SourceUrl, document.Sha256, document.Text, document.ETag, document.LastModified);
    }

    /// <summary>
    /// Returns the input unchanged when no completed request carries the same URL and digest;
    /// otherwise it copies ETag and Last-Modified from the most recently completed one.
    /// </summary>
    CachedPublicEvidence CachedGapValidators(CachedPublicEvidence cached)
    {
        string? id = null; int work = 0;
        using (var db = store.Open())
        using (var lookup = Command(db, null, "SELECT run_id,ordinal FROM deep_inspection_http WHERE url=$url AND content_sha256=$sha AND outcome='completed' AND bytes_confirmed=1 AND document_json IS NOT NULL ORDER BY completed_at DESC,run_id,ordinal LIMIT 1",
            ("$url", cached.SourceUrl), ("$sha", cached.Sha256)))
        using (var r = lookup.ExecuteReader()) if (r.Read()) (id, work) = (r.GetString(0), r.GetInt32(1));
        if (id is null) return cached;
        var document = CachedDocument(id, work);
        return cached with { ETag = document.ETag, LastModified = document.LastModified };
    }

    /// <param name="source">Exactly one public HTTPS/HTTP page; this method never resolves targets.</param>
    public DeepInspectionRun Begin(string id, string source, string batch, string? profileId = null, string? sourceVersion = null)
    {
        using var db = store.Open();
        using var tx = db.BeginTransaction(deferred: false);
        // BeginIn does the checks and insert; this wrapper commits them in one immediate
        // transaction.
        var value = BeginIn(db, tx, id, source, batch, profileId, sourceVersion); tx.Commit(); return value;
    }
    /// <summary>
    /// Runs in the caller's transaction and does not commit; it requires the discovery allocation
    /// and HTTP room, then reserves an expand-1 run.
    /// </summary>
    internal DeepInspectionRun BeginAdmitted(SqliteConnection db, SqliteTransaction tx,
        string id, string source, string profile, string version)
    {
        EnsureDiscoveryAllocation(db, tx);
        if (CumulativeHttp(db, tx) >= 900)
            throw new ApiFault(429, "inspection_http_budget", "No HTTP budget remains for execution admission.");
        return BeginIn(db, tx, id, source, "expand-1", profile, version);
    }
    /// <summary>
    /// Profile and version must be both null or both present. Calibration allows 5 runs, each
    /// expand batch 15, and any other batch name throws before the store is touched.
    /// </summary>
    DeepInspectionRun BeginIn(SqliteConnection db, SqliteTransaction tx, string id, string source,
        string batch, string? profileId, string? sourceVersion)
    {
        source = PublicContributionValidation.PublicUrl(source).AbsoluteUri;
        if (string.IsNullOrWhiteSpace(id) || id.Length > 180 || (profileId is null) != (sourceVersion is null)
            || profileId is not null && (string.IsNullOrWhiteSpace(profileId) || profileId.Length > 180
                || string.IsNullOrWhiteSpace(sourceVersion) || sourceVersion.Length > 300))
            throw new ArgumentException("Stable attempt and paired profile/version are required.");
        int cap = batch switch { "calibration" => 5, "expand-1" or "expand-2" or "expand-3" => 15, _ =>throw new ArgumentException("Unknown authorized seed batch.") };
        if (Scalar(db, tx, "SELECT count(*) FROM deep_inspection_runs WHERE id=$id", ("$id", id)) > 0)
            throw new ApiFault(409, "inspection_attempt_exists", "Attempt already reserved; inspect its persisted receipt. Restart does not reset its budget.");
        // Two ceilings: 75 non-cache runs overall and the per-batch cap chosen above.
        if (Scalar(db, tx, "SELECT count(*) FROM deep_inspection_runs WHERE batch!='daily_cache'") >= 75
            || Scalar(db, tx, "SELECT count(*) FROM deep_inspection_runs WHERE batch=$batch", ("$batch", batch)) >= cap)
            throw new ApiFault(429, "inspection_candidate_budget", "Candidate or batch budget exhausted.");
        Execute(db, tx, "INSERT INTO deep_inspection_runs(id,source_url,batch,status,started_at,profile_id,source_version) VALUES($id,$source,$batch,'running',$at,$profile,$version)",
            ("$id", id), ("$source", source), ("$batch", batch), ("$at", Now()),
            ("$profile", profileId), ("$version", sourceVersion));
        return new DeepInspectionRun(this, id);
    }
    /// <summary>
    /// Reads one run with the global attempt and HTTP counts. Column 10 adds, for each unconfirmed
    /// request, its unused allowance clamped at zero, so an unconfirmed request is charged in full.
    /// For example, run bytes 1,000 and an unconfirmed request with allowance 4,096 that decoded
    /// 1,000 give 1,000 + 3,096 = 4,096 bytes used.
    /// </summary>
    static DeepInspectionUsage Usage(SqliteConnection db, SqliteTransaction? tx, string id)
    {
        using var command = Command(db, tx, """
            SELECT status,started_at,http_attempts,decoded_bytes,source_files,reason,profile_id,source_version,
             (SELECT count(*) FROM deep_inspection_runs WHERE batch!='daily_cache'),(SELECT coalesce(sum(http_attempts),0) FROM deep_inspection_runs),
             (SELECT coalesce(sum(max(0,byte_allowance-decoded_bytes)),0) FROM deep_inspection_http WHERE run_id=$id AND bytes_confirmed=0),
             (SELECT count(*) FROM deep_inspection_http WHERE run_id=$id AND bytes_confirmed=0)
            FROM deep_inspection_runs WHERE id=$id
            """, ("$id", id));
        using var r = command.ExecuteReader();
        if (!r.Read()) throw new InvalidOperationException("Missing inspection run");
        long normal = NormalHttpReservations(db, tx);
        // The checked addition throws on overflow instead of wrapping when normal capture
        // reservations are added to deep HTTP.
        return new DeepInspectionUsage(id, r.GetString(0), r.GetInt32(2), r.GetInt32(3), r.GetInt32(4), r.IsDBNull(5) ? null : r.GetString(5),
            r.GetInt32(8), checked(r.GetInt32(9) + (int)normal), 0, 0, r.GetInt32(3) + r.GetInt32(10), r.GetInt32(11), r.IsDBNull(6) ? null : r.GetString(6),
            r.IsDBNull(7) ? null : r.GetString(7), DateTimeOffset.Parse(r.GetString(1)));
    }
    public DeepInspectionUsage Usage(string id)
    { using var db = store.Open(); return Usage(db, null, id); }
    static bool Diagnostic(SqliteConnection db, SqliteTransaction? tx, string id)
        => Scalar(db, tx, "SELECT count(*) FROM deep_inspection_runs WHERE id=$id AND batch='diagnostic'",
            ("$id", id)) == 1;
    /// <summary>
    /// Deadline counted from started_at: 45 seconds, or 10 for a diagnostic run; the value turns
    /// negative once the deadline has passed.
    /// </summary>
    TimeSpan Remaining(DeepInspectionUsage usage, bool diagnostic = false)
        => TimeSpan.FromSeconds(diagnostic ? 10 : 45)
            - (clock.GetUtcNow() - usage.StartedAt);
    internal TimeSpan RemainingTime(string id)
    { using var db = store.Open(); return Remaining(Usage(db, null, id), Diagnostic(db, null, id)); }
    /// <summary>
    /// When the run is not running or its deadline has passed, this commits the caller's
    /// transaction and throws. The caller cannot continue with that transaction, and a running row
    /// is closed as budget_exhausted.
    /// </summary>
    void CheckRunning(SqliteConnection db, SqliteTransaction tx, DeepInspectionUsage u)
    {
        string? reason = u.Status != "running" ? "inspection_not_running" : Remaining(u,
            Diagnostic(db, tx, u.AttemptId)) <= TimeSpan.Zero ? "inspection_deadline" : null;
        if (reason is null) return;
        Execute(db, tx, "UPDATE deep_inspection_runs SET status='budget_exhausted',reason=$reason,ended_at=$at WHERE id=$id AND status='running'",
            ("$id", u.AttemptId), ("$reason", reason), ("$at", Now()));
        tx.Commit(); throw new ApiFault(429, reason, "Inspection cannot continue; unresolved conditions remain unknown.");
    }
    /// <summary>
    /// Closes a running run and commits before throwing, so the exhaustion survives although the
    /// caller's work stops.
    /// </summary>
    void Exhaust(SqliteConnection db, SqliteTransaction tx, string id, string reason)
    {
        Execute(db, tx, "UPDATE deep_inspection_runs SET status='budget_exhausted',reason=$reason,ended_at=$at WHERE id=$id AND status='running'",
            ("$id", id), ("$reason", reason), ("$at", Now()));
        tx.Commit(); throw new ApiFault(429, reason, "Persisted hard budget exhausted; no request sent.");
    }
    /// <summary>Durably reserve one additional request and its remaining per-run byte allowance.</summary>
    internal int ReserveRequest(string id, string url, int maximum, string kind)
    {
        // Reserves and commits one request; the ordinal it returns identifies the request in later
        // byte and completion calls.
        using var db = store.Open();
        using var tx = db.BeginTransaction(deferred: false);
        int ordinal = ReserveRequestIn(db, tx, id, url, maximum, kind, admissionAtomic: false);
        tx.Commit(); return ordinal;
    }
    /// <summary>
    /// Cache-only runs cannot reserve. The limit is 512 KiB for a page, 1 MiB for a tree and 128
    /// KiB for text or source, and maximum must lie between 1 and that limit.
    /// </summary>
    int ReserveRequestIn(SqliteConnection db, SqliteTransaction tx, string id, string url,
        int maximum, string kind, bool admissionAtomic = false)
    {
        if (Scalar(db, tx, "SELECT count(*) FROM deep_inspection_runs WHERE id=$id AND batch='daily_cache'", ("$id", id)) != 0)
            throw new ApiFault(409, "gap_cache_no_dispatch", "A cache-only review cannot reserve or dispatch HTTP.");
        url = PublicContributionValidation.PublicUrl(url).AbsoluteUri;
        int boundedSourceLimit = kind switch { "page" => 524_288,
            "tree" => 1 * 1_048_576,
            "text" or "source" => 1 * 128 * 1024,
            _ => throw new ArgumentException("Unknown source kind") };
        int allowance = maximum < 1 || maximum > boundedSourceLimit
            ? throw new ArgumentOutOfRangeException(nameof(maximum)) : maximum;
        var u = Usage(db, tx, id);
        // Atomic admission throws without committing, so the surrounding preparation rolls back
        // whole; the normal path instead commits a terminal state through CheckRunning or Exhaust.
        if (admissionAtomic)
        {
            if (u.Status != "running" || Remaining(u) <= TimeSpan.Zero)
                throw new ApiFault(409, "inspection_not_running", "Atomic admission expired.");
        }
        else CheckRunning(db, tx, u);
        // A diagnostic run admits only its fixed page URL with at most 4,096 bytes.
        bool diagnostic = Diagnostic(db, tx, id);
        if (diagnostic && (url != "https://github.com/jsvine/pdfplumber" || kind != "page" || maximum > 4_096))
            throw new ApiFault(409, "inspection_diagnostic_scope",
                "Only the fixed 4096-byte diagnostic page request is admitted.");
        // Previous requests must be confirmed complete; uncertainty never enables a duplicate payload.
        if (u.UnconfirmedRequests > 0)
            throw new ApiFault(409, "inspection_request_unresolved", "Prior request usage is unconfirmed; recover its receipt without retrying.");
        // HTTP limits: 12 requests per run, or 1 for a diagnostic, and 900 across the store.
        if (u.HttpAttempts >= (diagnostic ? 1 : MaxHttpAttempts)
            || u.CumulativeHttp >= 900)
        {
            if (admissionAtomic) throw new ApiFault(429, "inspection_http_budget", "Atomic admission has no request budget.");
            Exhaust(db, tx, id, "inspection_http_budget");
        }
        // The allowance is the smaller of the request maximum and what is left of the run cap.
        // With 2,000,000 bytes used and a 524,288 maximum, 97,152 bytes are granted.
        int remainingBytes = Math.Min(maximum, (diagnostic ? 4_096 : MaxDecodedBytes)
            - u.ByteBudgetUsed);
        if (remainingBytes <= 0)
        {
            if (admissionAtomic) throw new ApiFault(429, "inspection_byte_budget", "Atomic admission has no byte budget.");
            Exhaust(db, tx, id, "inspection_byte_budget");
        }
        // The next ordinal assumes http_attempts equals the number of request rows; the counter
        // and the row are written together below.
        int ordinal = u.HttpAttempts + 1;
        Execute(db, tx, "UPDATE deep_inspection_runs SET http_attempts=http_attempts+1 WHERE id=$id", ("$id", id));
        Execute(db, tx, "INSERT INTO deep_inspection_http(run_id,ordinal,url,reserved_at,byte_allowance,source_kind) VALUES($id,$n,$url,$at,$bytes,$kind)",
            ("$id", id), ("$n", ordinal), ("$url", url), ("$at", Now()), ("$bytes", remainingBytes), ("$kind", kind));
        return ordinal;
    }
    /// <summary>
    /// Returns the unused allowance of a reserved request. A missing or already completed request
    /// yields 0, because Convert.ToInt64 of a null scalar is 0.
    /// </summary>
    internal int RemainingBytes(string id, int ordinal)
    {
        using var db = store.Open(); using var tx = db.BeginTransaction(deferred: false);
        CheckRunning(db, tx, Usage(db, tx, id));
        long remaining = Scalar(db, tx, "SELECT byte_allowance-decoded_bytes FROM deep_inspection_http WHERE run_id=$id AND ordinal=$n AND outcome='reserved'",
            ("$id", id), ("$n", ordinal));
        tx.Commit();
        return checked((int)remaining);
    }
    /// <summary>
    /// The conditional update refuses a charge above the request allowance or for a request that is
    /// no longer reserved; the run total grows by the same amount in the same transaction.
    /// </summary>
    internal void AddBytes(string id, int ordinal, int amount)
    {
        if (amount < 0) throw new ArgumentOutOfRangeException(nameof(amount));
        using var db = store.Open(); using var tx = db.BeginTransaction(deferred: false);
        if (Execute(db, tx, "UPDATE deep_inspection_http SET decoded_bytes=decoded_bytes+$bytes WHERE run_id=$id AND ordinal=$n AND outcome='reserved' AND decoded_bytes+$bytes<=byte_allowance", ("$id", id), ("$n", ordinal), ("$bytes", amount)) != 1) throw new InvalidOperationException("Byte charge exceeds reserved request allowance.");
        Execute(db, tx, "UPDATE deep_inspection_runs SET decoded_bytes=decoded_bytes+$bytes WHERE id=$id", ("$id", id), ("$bytes", amount));
        tx.Commit();
    }
    internal void CompleteRequest(string id, int ordinal, PublicSourceAttemptResult result, bool accountingFailed)
    {
        // Completion and its byte reconciliation commit together or not at all.
        using var db = store.Open(); using var tx = db.BeginTransaction(deferred: false);
        CompleteRequestIn(db,tx,id,ordinal,result,accountingFailed); tx.Commit();
    }
    void CompleteRequestIn(SqliteConnection db, SqliteTransaction tx, string id, int ordinal,
        PublicSourceAttemptResult result,bool accountingFailed)
    {
        string url; string previous; int amount; int allowance;
        using (var c = Command(db,tx,"SELECT url,outcome,decoded_bytes,byte_allowance FROM deep_inspection_http WHERE run_id=$id AND ordinal=$n",("$id",id),("$n",ordinal)))
        using (var r = c.ExecuteReader()) { if (!r.Read()) throw new InvalidOperationException("Missing request reservation"); url=r.GetString(0); previous=r.GetString(1); amount=r.GetInt32(2); allowance=r.GetInt32(3); }
        // The result must describe the same reserved URL, report at least the bytes already
        // charged and no more than the allowance, and use a known outcome.
        if(previous!="reserved"|| result.Url!=url|| result.DecodedBytes<amount|| result.DecodedBytes>allowance|| result.Outcome is not ("completed" or "truncated" or "redirect" or "failed" or "interrupted")) throw new InvalidOperationException("Request result does not match its reservation.");
        // Throws when the redirect target is not an acceptable public URL.
        if(result.RedirectUrl is not null) PublicContributionValidation.PublicUrl(result.RedirectUrl);
        // Interrupted results and failed accounting leave the bytes unconfirmed, so Usage keeps
        // charging the request's full allowance.
        bool confirmed=!accountingFailed&&result.Outcome!="interrupted";
        // Failure diagnostics are kept only for failed or interrupted outcomes.
        string? diagnostic = result.FailureDiagnostic is null ? null : result.Outcome is "failed" or "interrupted"
            ? Json.String(PublicSourceFailureDiagnostics.Normalize(result.FailureDiagnostic)) : null;
        // Only the missing baseline receives bytes already retained in memory.
        Execute(db,tx,"UPDATE deep_inspection_runs SET decoded_bytes=decoded_bytes+$extra WHERE id=$id",("$id",id),("$extra",result.DecodedBytes-amount));
        // The request row takes the final byte count. When accounting failed, the outcome becomes
        // persistence_failed, which BeginSupplement treats as not closed.
        Execute(db,tx,"UPDATE deep_inspection_http SET decoded_bytes=$bytes,outcome=$outcome,http_status=$status,error=$error,redirect_url=$redirect,completed_at=$at,bytes_confirmed=$confirmed,failure_diagnostic_json=$diagnostic WHERE run_id=$id AND ordinal=$n",
            ("$id",id),("$n",ordinal),("$bytes",result.DecodedBytes),("$outcome",accountingFailed?"persistence_failed":result.Outcome),
            ("$status",result.HttpStatus),("$error",result.Error),("$redirect",result.RedirectUrl),("$at",Now()),("$confirmed",confirmed?1:0),
            ("$diagnostic",diagnostic));
    }
    internal void RecordDocument(string id, int ordinal, PublicSourceRead read, bool cache = false)
    {
        using var db = store.Open(); using var tx = db.BeginTransaction(deferred: false);
        RecordDocumentIn(db,tx,id,ordinal,read,cache); tx.Commit();
    }
    void RecordDocumentIn(SqliteConnection db, SqliteTransaction tx, string id, int ordinal,
        PublicSourceRead read,bool cache=false)
    {
        // A document body is cached only on request and only when not truncated.
        string? receipt = cache && !read.Truncated ? Json.String(read) : null;
        // Matches the request by final URL, byte count, outcome and confirmation. The content hash
        // can be set once, or set again to the same value, and an existing cached body is never
        // replaced by a different one.
        if (Execute(db,tx,"UPDATE deep_inspection_http SET content_sha256=$hash,content_type=$type,document_json=coalesce($cache,document_json) WHERE run_id=$id AND ordinal=$n AND url=$url AND decoded_bytes=$bytes AND outcome=$outcome AND bytes_confirmed=1 AND (content_sha256 IS NULL OR content_sha256=$hash) AND ($cache IS NULL OR document_json IS NULL OR document_json=$cache)",
            ("$id",id),("$n",ordinal),("$url",read.Document.FinalUrl),("$bytes",read.DecodedBytes),
            ("$outcome",read.Truncated?"truncated":"completed"),("$hash",read.Sha256),("$type",read.ContentType),("$cache",receipt)) != 1)
            throw new InvalidOperationException("Document does not match persisted final request.");
    }
    internal void BindResolvedVersion(string id, int resolverOrdinal, string resolverHash, string commit)
    {
        // Only a full 40-character hex commit is accepted.
        if (commit.Length != 40 || !commit.All(Uri.IsHexDigit))
            throw new ArgumentException("A full immutable commit is required.");
        using var db = store.Open(); using var tx = db.BeginTransaction(deferred: false);
        CheckRunning(db, tx, Usage(db, tx, id));
        // The version binds once: the resolver request must be completed, confirmed and cached,
        // and the run version must still be 'unresolved'.
        if (Scalar(db, tx, "SELECT count(*) FROM deep_inspection_http WHERE run_id=$id AND ordinal=$n AND outcome='completed' AND bytes_confirmed=1 AND content_sha256=$hash AND document_json IS NOT NULL",
                ("$id", id), ("$n", resolverOrdinal), ("$hash", resolverHash)) != 1
            || Execute(db, tx, "UPDATE deep_inspection_runs SET source_version=$v WHERE id=$id AND source_version='unresolved'",
                ("$v", commit), ("$id", id)) != 1)
            throw new ApiFault(409, "inspection_version_binding", "Version can be bound once from a confirmed resolver document.");
        tx.Commit();
    }
    /// <summary>
    /// Replays a cached document only after checking its JSON against every stored column and
    /// recomputing the text hash; truncated documents are refused.
    /// </summary>
    internal PublicSourceRead CachedDocument(string id, int ordinal)
    {
        using var db = store.Open();
        using var c = Command(db,null,"SELECT document_json,url,decoded_bytes,content_sha256,http_status,content_type FROM deep_inspection_http WHERE run_id=$id AND ordinal=$n AND outcome='completed' AND bytes_confirmed=1",("$id",id),("$n",ordinal));
        using var r = c.ExecuteReader();
        if (!r.Read()||r.IsDBNull(0)||r.IsDBNull(3)||r.IsDBNull(4)||r.IsDBNull(5)) throw new ApiFault(409,"inspection_cache_incomplete","Only completed, confirmed documents can be replayed.");
        PublicSourceRead? read; try { read=JsonSerializer.Deserialize<PublicSourceRead>(r.GetString(0),DeepCardContract.Wire); } catch (JsonException) { throw new ApiFault(409,"inspection_cache_invalid","Cached document shape is invalid."); }
        if(read is null||read.Document is null|| read.Text is null||read.Truncated||read.Document.FinalUrl!=r.GetString(1)||read.DecodedBytes!=r.GetInt32(2)||read.Sha256!=r.GetString(3)||read.Document.StatusCode!=r.GetInt32(4)||read.ContentType!=r.GetString(5)||Encoding.UTF8.GetByteCount(read.Text)!=read.DecodedBytes||Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(read.Text)))!=read.Sha256) throw new ApiFault(409,"inspection_cache_invalid","Cached document does not match its persisted request/hash.");
        return read;
    }
    internal void ReserveSourceFile(string id)
    {
        using var db = store.Open(); using var tx = db.BeginTransaction(deferred: false);
        var u = Usage(db, tx, id); CheckRunning(db,tx,u);
        // At most 3 source files per run and none for a diagnostic; Exhaust commits and throws
        // before the increment runs.
        if (Diagnostic(db,tx,id) || u.SourceFiles >= 3) Exhaust(db,tx,id,"inspection_source_file_budget");
        Execute(db, tx, "UPDATE deep_inspection_runs SET source_files=source_files+1 WHERE id=$id", ("$id", id));
        tx.Commit();
    }
    internal void Finish(string id,string status,string reason)
    {
        // Only terminal statuses are accepted here.
        if(status is not("completed" or "partial_unknown" or "failed" or "interrupted" or "budget_exhausted")) throw new ArgumentException("Invalid terminal inspection state.");
        using var db = store.Open(); using var tx = db.BeginTransaction(deferred: false);
        var u = Usage(db, tx, id);
        // Completed requires at least one request, none unconfirmed, a deadline not yet passed,
        // and every request completed or redirected; other terminal statuses are written without
        // these checks.
        if (status == "completed" && (u.HttpAttempts == 0 || u.UnconfirmedRequests != 0 || Remaining(u,Diagnostic(db,tx,id)) <= TimeSpan.Zero || Scalar(db, tx, "SELECT count(*) FROM deep_inspection_http WHERE run_id=$id AND outcome NOT IN('completed','redirect')", ("$id", id)) > 0))
            throw new InvalidOperationException("Incomplete or expired inspection cannot finish successfully.");
        // Only a running row changes, so a second Finish keeps the first terminal state.
        Execute(db, tx, "UPDATE deep_inspection_runs SET status=$status,reason=$reason,ended_at=$at WHERE id=$id AND status='running'",
            ("$id", id), ("$status", status), ("$reason", reason), ("$at", Now()));
        tx.Commit();
    }
    public DeepInspectionUsage RecoverInterrupted(string id)
    {
        using var db = store.Open(); using var tx = db.BeginTransaction(deferred: false);
        var u = Usage(db, tx, id);
        // A closed run with nothing unconfirmed is returned unchanged.
        if (u.Status != "running" && u.UnconfirmedRequests == 0) { tx.Commit(); return u; }
        // Persisted byte caps bound the unknown actual transfer; request count remains unconfirmed.
        Execute(db, tx, "UPDATE deep_inspection_http SET outcome='interrupted_unknown',error='process_interrupted_usage_unconfirmed',completed_at=$at,byte_allowance=CASE WHEN byte_allowance=0 THEN $max ELSE byte_allowance END WHERE run_id=$id AND outcome='reserved'",
            ("$id", id), ("$at", Now()), ("$max", MaxDecodedBytes));
        // Reserved requests are closed as interrupted_unknown but stay unconfirmed, so their
        // allowance is still charged.
        Execute(db, tx, "UPDATE deep_inspection_runs SET status='interrupted',reason='process_interrupted_usage_unconfirmed',ended_at=$at WHERE id=$id AND status='running'",
            ("$id", id), ("$at", Now()));
        // Usage is read again after commit on a new connection.
        tx.Commit(); return Usage(id);
    }
    public DeepInspectionHttpAttempt[] Attempts(string id)
    { using var db = store.Open(); return Attempts(db, null, id); }
    static DeepInspectionHttpAttempt[] Attempts(SqliteConnection db, SqliteTransaction? tx, string id)
    {
        // Checks whether the diagnostic column exists, so older or read-only stores without that
        // migration can still be listed.
        bool diagnostic=false; using(var cols=Command(db,tx,"PRAGMA table_info(deep_inspection_http)")) using(var colr=cols.ExecuteReader()) while(colr.Read()) if(colr.GetString(1)=="failure_diagnostic_json") diagnostic=true;
        using var c = Command(db, tx, "SELECT ordinal,url,reserved_at,byte_allowance,decoded_bytes,outcome,http_status,error,redirect_url,completed_at,bytes_confirmed,content_sha256,content_type,source_kind,"+(diagnostic?"failure_diagnostic_json":"NULL")+" FROM deep_inspection_http WHERE run_id=$id ORDER BY ordinal", ("$id", id));
        using var r = c.ExecuteReader();
        var rows=new List<DeepInspectionHttpAttempt>();
        string? Txt(int n) => r.IsDBNull(n) ? null : r.GetString(n);
        // A stored diagnostic of JSON null throws instead of being dropped.
        while (r.Read()) { string? diag=Txt(14); rows.Add(new DeepInspectionHttpAttempt(r.GetInt32(0), r.GetString(1),
            r.GetString(2), r.GetInt32(3), r.GetInt32(4), r.GetString(5), r.IsDBNull(6) ? null : r.GetInt32(6),
            Txt(7), Txt(8), Txt(9), r.GetInt32(10) == 1, Txt(11), Txt(12), Txt(13)) {
                FailureDiagnostic = diag is null ? null : PublicSourceFailureDiagnostics.Normalize(
                    JsonSerializer.Deserialize<PublicSourceFailureDiagnostic>(diag, DeepCardContract.Wire)
                    ?? throw new JsonException("Missing failure diagnostic.")) }); }
        return rows.ToArray();
    }

    // ----------------- Server landing-only non-destructive trial -----------------

    public object ReserveDiscovery(string batchId, int searches, int leads)
    {
        // The lock serializes callers within this process; across processes the immediate
        // transaction and the conditional counter update keep the ceilings.
        lock (discoveryGate)
        {
            using var db = store.Open(); using var tx = db.BeginTransaction(deferred: false);
            var value = ReserveDiscovery(db, tx, batchId, searches, leads);
            tx.Commit(); return value;
        }
    }

    /// <summary>One transaction; replay-safe; never rebinds a different bounded fixture.</summary>
    public ServerLandingGrant PrepareServerLandingTrial(ServerTrialApproval approval, ServerTrialPreparation request)
        => PrepareServerLandingTrial(approval, request, null);

    /// <remarks>Test-only fault hook; production callers use the public overload.</remarks>
    internal ServerLandingGrant PrepareServerLandingTrial(ServerTrialApproval approval,
        ServerTrialPreparation request, Action<string>? fault)
    {
        // The approval must carry the hash of this exact request.
        ServerLandingTrialContract.Validate(request);
        ServerLandingTrialContract.Need(approval is not null
            && approval.PreparationSha == ServerLandingTrialContract.Hash(request), "server_trial_explicit_approval_required");
        lock (serverTrialGate)
        {
            using var db = store.Open(); using var tx = db.BeginTransaction(deferred: false);
            // Throws when the discovery allocation is missing, so a store whose counters are
            // unknown admits no trial.
            EnsureDiscoveryAllocation(db, tx);
            Execute(db, tx, """
                CREATE TABLE IF NOT EXISTS deep_server_landing_trial(
                  slot INTEGER PRIMARY KEY CHECK(slot=1),grant_json TEXT NOT NULL,
                  grant_sha TEXT NOT NULL,
                  state TEXT NOT NULL,generation INTEGER NOT NULL,
                  receipt_sha TEXT,receipt_json TEXT);
                CREATE TABLE IF NOT EXISTS deep_server_trial_audit(
                  id INTEGER PRIMARY KEY AUTOINCREMENT,grant_sha TEXT NOT NULL,
                  receipt_sha TEXT NOT NULL,disposition TEXT NOT NULL,at TEXT NOT NULL)
                """);
            // An empty slot and an unused run ID are required, so a store ever receives only one
            // prepared trial.
            ServerLandingTrialContract.Need(Scalar(db, tx,
                "SELECT count(*) FROM deep_server_landing_trial")==0
                && Scalar(db, tx,"SELECT count(*) FROM deep_inspection_runs WHERE id=$id",
                    ("$id","server-landing-pdfplumber-20261021-01"))==0, "server_trial_already_allocated");
            // Both parent receipts are recomputed from the store and must match the digests in the
            // request, with the same URL, profile, unresolved version, closed state and no
            // unconfirmed requests.
            var parent = Receipt(db, tx, "calibration-pdfplumber-20261021-01");
            var diagnostic = Receipt(db, tx, "diagnostic-pdfplumber-20261021-01");
            ServerLandingTrialContract.Need(parent.Sha256 == request.ParentReceiptSha256
                && diagnostic.Sha256 == request.DiagnosticReceiptSha256
                && parent.SourceUrl == "https://github.com/jsvine/pdfplumber" && diagnostic.SourceUrl == parent.SourceUrl
                && parent.Batch == "calibration" && diagnostic.Batch == "diagnostic"
                && diagnostic.PreviousAttemptId == parent.Usage.AttemptId
                && parent.Usage.ProfileId == "pdfplumber-python-extract-tables" && diagnostic.Usage.ProfileId == parent.Usage.ProfileId
                && parent.Usage.SourceVersion == "unresolved" && diagnostic.Usage.SourceVersion == "unresolved"
                && parent.EndedAt is not null && diagnostic.EndedAt is not null
                && parent.Usage.Status != "running" && diagnostic.Usage.Status != "running"
                && parent.Usage.UnconfirmedRequests == 0 && diagnostic.Usage.UnconfirmedRequests == 0,
                "server_trial_parent_lineage");
            // The run count here includes every batch, daily_cache included.
            if (Scalar(db, tx, "SELECT count(*) FROM deep_inspection_runs") >= 75
                || Scalar(db, tx, "SELECT count(*) FROM deep_inspection_runs WHERE batch='supplement'") >= MaxSupplements)
                throw new ApiFault(429, "inspection_candidate_budget", "The fixed trial consumes one of the existing24 supplement slots only after explicit authorization.");
            var now = clock.GetUtcNow();
            // Generation 1, a 45-second expiry, one request of at most 524,288 bytes, and start
            // and receipt deadlines derived from the contract windows.
            var grant = new ServerLandingGrant("pelnoro.server-landing-grant.v2","server-landing-grant-20261021-01","server-landing-pdfplumber-20261021-01",1,
                "https://github.com/jsvine/pdfplumber","pdfplumber-python-extract-tables","unresolved",parent.Sha256,diagnostic.Sha256,request.ArtifactManifestSha256,
                request.EnvironmentSha256,request.ExpectedSid,request.ExpectedMachine,@"D:\PelnoRoResearch\PELNORO-DEEP-20261021-01\server-landing-trial-01",ServerLandingTrialContract.DirectorySha,
                "6f86e3df22576c912354b4e9663144a9cb463a2111d9b2bee3303f824a44c2b7",1,now,now.AddSeconds(45),
                524_288,1,false,approval.Fixture?"socket_free_fixture":"production_once",request.Clock,
                now+ServerLandingTrialContract.StartWindow,
                now+ServerLandingTrialContract.StartWindow+ServerLandingTrialContract.ExecutionLimit+ServerLandingTrialContract.ReceiptGrace);
            ServerLandingTrialContract.Validate(grant);
            // Runtime admission atomically and replay-safely reserves this one run/request.
            Execute(db, tx, "INSERT INTO deep_inspection_runs(id,source_url,batch,status,started_at,profile_id,source_version,supplement_reason) VALUES($id,$url,'supplement','running',$at,$profile,'unresolved','explicit_server_environment_trial')",
                ("$id",grant.RunId),("$url",grant.Url),("$at",now.ToString("O")),("$profile",grant.ProfileId));
            fault?.Invoke("after_run");
            // The run was just inserted with started_at equal to now, so the atomic path sees a
            // fresh 45-second deadline; ordinal 1 proves no earlier request exists.
            int ordinal = ReserveRequestIn(db,tx,grant.RunId,grant.Url,grant.MaximumBytes,"page",admissionAtomic:true);
            ServerLandingTrialContract.Need(ordinal==1, "server_trial_ordinal");
            fault?.Invoke("after_request");
            // The slot starts as prepared with generation 1 and no receipt; a fault before commit
            // rolls back the run, request and slot together.
            Execute(db, tx, """
                INSERT INTO deep_server_landing_trial VALUES(1,$json,$sha,'prepared',1,NULL,NULL)
                """, ("$json",Json.String(grant)),("$sha",ServerLandingTrialContract.Hash(grant)));
            fault?.Invoke("after_grant");
            tx.Commit(); return grant;
        }
    }

    /// <summary>
    /// Matches only the current slot's grant digest, so after a rebind the old digest no longer
    /// resolves.
    /// </summary>
    ServerLandingGrant TrialGrant(SqliteConnection db, SqliteTransaction? tx, string sha)
    {
        using var command = Command(db,tx,"SELECT grant_json FROM deep_server_landing_trial WHERE slot=1 AND grant_sha=$sha",("$sha",sha));
        var json = command.ExecuteScalar() as string ?? throw new ApiFault(409,"server_trial_grant_missing","No original authorized reservation matches this grant.");
        return ServerLandingTrialContract.Parse<ServerLandingGrant>(json);
    }

    /// <param name="receipt">One authenticated receipt/schema v1 child-process output.</param>
    public JsonObject ImportServerLandingReceipt(ServerLandingReceipt receipt)
    {
        lock (serverTrialGate)
        {
            using var db = store.Open(); using var tx = db.BeginTransaction(deferred: false);
            EnsureDiscoveryAllocation(db, tx);
            // The receipt must name the grant currently stored in the slot.
            var grant=TrialGrant(db,tx,receipt.GrantSha256);
            ServerLandingTrialContract.ValidateReceipt(grant,receipt);
            // A receipt that ended before worker output, or after its receipt deadline, is audit-only.
            string receiptSha=ServerLandingTrialContract.Hash(receipt);
            // A receipt already accepted makes import idempotent: the same receipt hash returns
            // cached_receipt, and any other receipt is a conflict.
            using(var c=Command(db,tx,"SELECT receipt_sha FROM deep_server_landing_trial WHERE slot=1"))
            {
                object? sha=c.ExecuteScalar();
                if(sha is string accepted)
                {
                    ServerLandingTrialContract.Need(accepted==receiptSha,"server_trial_receipt_replay_conflict");
                    tx.Commit();
                    return new JsonObject{["state"]="cached_receipt",["new_attempts"]=0,["new_http"]=0,
                        ["published"]=false};
                }
            }
            var usage=Usage(db,tx,grant.RunId);
            string? state;
            using(var c=Command(db,tx,"SELECT state FROM deep_server_landing_trial WHERE slot=1")) state=c.ExecuteScalar() as string;
            string? outcome;
            using(var c=Command(db,tx,"SELECT outcome FROM deep_inspection_http WHERE run_id=$id AND ordinal=1",("$id",grant.RunId))) outcome=c.ExecuteScalar() as string;
            var startBounds=ServerLandingTrialContract.LocalClockBounds(grant,receipt.StartedAtUtc);
            var finishBounds=ServerLandingTrialContract.LocalClockBounds(grant,receipt.FinishedAtUtc);
            // The earliest possible local start must not come before the grant was issued.
            ServerLandingTrialContract.Need(startBounds.EarliestUtc>=grant.IssuedAtUtc,"server_trial_receipt_before_issue");
            var now = clock.GetUtcNow();
            bool legacy = grant.SchemaVersion=="pelnoro.server-landing-grant.v1";
            // v1 grants expire on ExpiresAtUtc. v2 grants expire when the receipt deadline has
            // passed, when the latest possible start reaches the start deadline, or when the
            // receipt reports a clock change.
            bool expired = legacy
                ? now>=grant.ExpiresAtUtc || finishBounds.LatestUtc>=grant.ExpiresAtUtc
                : (grant.ReceiptDeadlineUtc.HasValue&&now>=grant.ReceiptDeadlineUtc.Value)
                    || (grant.StartDeadlineUtc.HasValue&&startBounds.LatestUtc>=grant.StartDeadlineUtc.Value)
                    || receipt.ClockChanged==true;
            // A slot that is not prepared, a run that is not running, a request that is not
            // reserved, or an expired grant leaves the receipt audit-only. An expired but
            // otherwise open trial is sealed first, and the audit row is inserted once per grant
            // and receipt pair.
            if (state!="prepared" || usage.Status!="running" || outcome!="reserved" || expired)
            {
                if (expired&&state=="prepared"&&usage.Status=="running"&&outcome=="reserved")
                    SealTrial(db,tx,grant.RunId,"grant_expired_unknown_remote_state");
                Execute(db,tx,"INSERT INTO deep_server_trial_audit(grant_sha,receipt_sha,disposition,at) SELECT $g,$r,'late_or_sealed_audit_only',$at WHERE NOT EXISTS(SELECT 1 FROM deep_server_trial_audit WHERE grant_sha=$g AND receipt_sha=$r)",
                    ("$g",receipt.GrantSha256),("$r",receiptSha),("$at",Now()));
                tx.Commit();
                return new JsonObject{["state"]="audit_only",["reason"]="late_cancelled_or_sealed",
                    ["new_attempts"]=0,["new_http"]=0,["published"]=false};
            }
            // A finish time that may lie in the future is refused.
            ServerLandingTrialContract.Need(finishBounds.EarliestUtc<=now,"server_trial_receipt_from_future");
            // The document check time must fall inside the receipt's own start and finish; local
            // bounds decide timing.
            if (receipt.Read is { } read)
            {
                if(legacy)
                    ServerLandingTrialContract.RemoteRemaining(grant,receipt.FinishedAtUtc);
                // Remote timestamps are audit-only. Local bounds remain authoritative.
                ServerLandingTrialContract.Need(read.Document.CheckedAt>=receipt.StartedAtUtc
                    &&read.Document.CheckedAt<=receipt.FinishedAtUtc,"server_trial_document_time");
            }
            // Without an attempt, the reservation is sealed as unknown. With one, the request is
            // completed, the document recorded, and the run closed as completed only for an
            // untruncated read of a completed attempt.
            if (receipt.Attempt is null) SealTrial(db,tx,grant.RunId,"remote_not_dispatched_or_unconfirmed");
            else
            {
                CompleteRequestIn(db,tx,grant.RunId,1,receipt.Attempt,false);
                if (receipt.Read is { } landing) RecordDocumentIn(db,tx,grant.RunId,1,landing,cache:true);
                bool landingRead=receipt.Read is { Truncated:false }&&receipt.Attempt.Outcome=="completed";
                Execute(db,tx,"UPDATE deep_inspection_runs SET status=$state,reason=$reason,ended_at=$at WHERE id=$id AND status='running'",
                    ("$state",landingRead?"completed":"partial_unknown"),("$reason",landingRead?"landing_read_not_tested":receipt.Reason??"landing_unknown"),
                    ("$at",Now()),("$id",grant.RunId));
            }
            // Both branches leave the slot imported with the receipt stored, so a later replay
            // takes the cached path at the top.
            Execute(db,tx,"UPDATE deep_server_landing_trial SET state='imported',receipt_sha=$sha,receipt_json=$json WHERE slot=1",
                ("$sha",receiptSha),("$json",Json.String(receipt)));
            tx.Commit();
            return new JsonObject{["state"]=receipt.Read is { Truncated:false }?"not_tested":"unknown",
                ["source_version"]="unresolved",["new_attempts"]=0,["new_http"]=0,["published"]=false,
                ["capability_executed"]=false};
        }
    }

    /// <summary>Exhaust the single HTTP reservation so no retry is possible.</summary>
    /// <remarks>Expired or parent-only failures use <see cref="SealFixedTrialAdmissionUnknown"/>; this is
    /// store evidence, not authority to dispatch remotely.</remarks>
    void SealTrial(SqliteConnection db, SqliteTransaction tx, string id, string reason)
    {
        // Closes the one reserved request and the running run with the same reason. The slot
        // generation rises on every call, so callers check that the trial is still open first.
        Execute(db,tx,"UPDATE deep_inspection_http SET outcome='interrupted_unknown',error=$reason,completed_at=$at WHERE run_id=$id AND ordinal=1 AND outcome='reserved'",
            ("$id",id),("$reason",reason),("$at",Now()));
        Execute(db,tx,"UPDATE deep_inspection_runs SET status='interrupted',reason=$reason,ended_at=$at WHERE id=$id AND status='running'",
            ("$id",id),("$reason",reason),("$at",Now()));
        Execute(db,tx,"UPDATE deep_server_landing_trial SET state='sealed_unknown',generation=generation+1 WHERE slot=1");
    }

    public void CancelServerLandingTrial(string grantSha)
    {
        // A grant digest that does not match the slot throws; a run that is no longer running
        // commits without change.
        lock (serverTrialGate)
        {
            using var db = store.Open(); using var tx = db.BeginTransaction(deferred: false);
            EnsureDiscoveryAllocation(db,tx); var grant=TrialGrant(db,tx,grantSha);
            // A cancel without a receipt never implies the worker did not read the page; seal to honour single-request cap.
            if(Usage(db,tx,grant.RunId).Status=="running") SealTrial(db,tx,grant.RunId,"operator_cancelled_unknown_remote_state");
            tx.Commit();
        }
    }

    /// <summary>
    /// Store-only recovery when fixed admission may have been interrupted: seal the unique
    /// `deep_server_landing_trial` row if no receipt was accepted (no server dispatch).
    /// </summary>
    internal JsonObject SealFixedTrialAdmissionUnknown(ServerTrialPreparation request, bool fixture=false)
    {
        // Recovers a possibly interrupted preparation using only store evidence.
        ServerLandingTrialContract.Validate(request);
        lock (serverTrialGate)
        {
            using var db = store.Open(); using var tx = db.BeginTransaction(deferred: false);
            // Counts the trial run row; a run without its slot table or slot row means the state
            // is unknown and throws.
            var legacy = Scalar(db, tx, "SELECT count(*) FROM deep_inspection_runs WHERE id=$id", ("$id","server-landing-pdfplumber-20261021-01"));
            if (Scalar(db, tx,"SELECT count(*) FROM sqlite_master WHERE type='table' AND name='deep_server_landing_trial'")==0)
            { ServerLandingTrialContract.Need(legacy==0,"capture_chain_trial_state_missing_unknown"); tx.Commit(); return new JsonObject{["state"]="no_fixed_admission_row_observed",["retry"]=false,["refund"]=false}; }
            string? grantJson=null,grantSha=null;
            using (var c=Command(db,tx,"SELECT grant_json,grant_sha FROM deep_server_landing_trial WHERE slot=1"))
            using (var r=c.ExecuteReader())
                if(r.Read()) { grantJson=r.GetString(0); grantSha=r.GetString(1); }
            if(grantJson is null) { ServerLandingTrialContract.Need(legacy==0,"capture_chain_trial_state_missing_unknown"); tx.Commit(); return new JsonObject{["state"]="no_fixed_admission_row_observed",["retry"]=false,["refund"]=false}; }
            var grant=ServerLandingTrialContract.Parse<ServerLandingGrant>(grantJson);
            ServerLandingTrialContract.Validate(grant);
            // The stored grant must hash to its column and match every binding field of the
            // request and the chosen transport.
            ServerLandingTrialContract.Need(grantSha==ServerLandingTrialContract.Hash(grant)
                && grant.SchemaVersion=="pelnoro.server-landing-grant.v2"
                && grant.Transport==(fixture?"socket_free_fixture":"production_once")
                && grant.ParentReceiptSha256==request.ParentReceiptSha256
                && grant.DiagnosticReceiptSha256==request.DiagnosticReceiptSha256
                && grant.ArtifactManifestSha256==request.ArtifactManifestSha256
                && grant.EnvironmentSha256==request.EnvironmentSha256
                && grant.ExpectedSid==request.ExpectedSid && grant.ExpectedMachine==request.ExpectedMachine
                && grant.Clock==request.Clock, "capture_chain_admission_recovery_binding");
            // Only a running trial is sealed; otherwise the result reports it as already terminal.
            if(Usage(db,tx,grant.RunId).Status=="running") SealTrial(db,tx,grant.RunId,"local_admission_output_unknown");
            tx.Commit();
            return new JsonObject{["state"]="fixed_admission_sealed_unknown_or_already_terminal",
                ["grant_sha256"]=grantSha,["retry"]=false,["refund"]=false};
        }
    }

    static void EnsureNormalCapture(SqliteConnection db,SqliteTransaction tx)
    {
        // Batch rows keep the limits fixed at first admission; request rows keep each grant, its
        // allowance and any receipt.
        Execute(db,tx,"""
            CREATE TABLE IF NOT EXISTS normal_capture_batches(id TEXT PRIMARY KEY,max_requests INTEGER NOT NULL,max_bytes INTEGER NOT NULL,allowlist_sha TEXT NOT NULL,created_at TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS normal_capture_requests(id TEXT PRIMARY KEY,batch_id TEXT NOT NULL REFERENCES normal_capture_batches(id),grant_sha TEXT NOT NULL,grant_json TEXT NOT NULL,state TEXT NOT NULL,allowance INTEGER NOT NULL,decoded_bytes INTEGER NOT NULL DEFAULT 0,requests INTEGER,receipt_sha TEXT,receipt_json TEXT,admitted_at TEXT NOT NULL);
            """);
    }
    internal NormalCaptureGrant AdmitNormalCapture(string id,string url,string artifactSha,NormalCaptureClock observation,bool fixture=false, NormalCaptureSources? sources=null, NormalCaptureBudgetConfiguration? configuration=null)
    {
        // Builds the grant before opening the store. The schema is v3 without sources, v4 with
        // sources and v5 with a budget configuration, which requires sources.
        NormalCaptureContract.RequestId(id); NormalCaptureContract.ValidateClock(observation);
        var now=clock.GetUtcNow();
        var selectedSource = sources?.Select(url);
        NormalCaptureContract.Need(configuration is null||sources is not null,"normal_capture_budget_configuration");
        var budget = configuration?.Selected();
        var source=new NormalCaptureGrant(budget is null?sources is null?"pelnoro.normal-capture-grant.v3":"pelnoro.normal-capture-grant.v4":"pelnoro.normal-capture-grant.v5",budget?.ActiveBatchId??"normal-pdfplumber-20261024-01",
            id,selectedSource?.Url??url,selectedSource?.ProfileId??"pdfplumber-python-extract-tables","unresolved",sources?.Sha()??NormalCaptureContract.AllowlistSha,artifactSha,
            fixture?"S-1-5-21-1-2-3-1001":"S-1-5-21-1000000000-2000000000-3000000000-1000",fixture?"FIXTURE":"WIN-HOST01.example",
            @"D:\PelnoRoResearch\PELNORO-DEEP-20261021-01\server-landing-trial-01",5_242_880,1,budget?.BatchMaximumRequests??10,budget?.BatchMaximumBytes??52428800L,false,fixture?"socket_free_fixture":"production_normal",
            now,now+ServerLandingTrialContract.StartWindow,now+ServerLandingTrialContract.StartWindow+ServerLandingTrialContract.ExecutionLimit+ServerLandingTrialContract.ReceiptGrace,observation) { Budget=budget };
        NormalCaptureContract.Validate(source);
        using var db=store.Open(); using var tx=db.BeginTransaction(deferred:false); EnsureNormalCapture(db,tx);
        // The first admission creates the batch row, and later ones must match its request limit,
        // byte limit and allowlist digest.
        Execute(db,tx,"INSERT OR IGNORE INTO normal_capture_batches VALUES($id,$requests,$bytes,$sha,$at)",("$id",source.BatchId),("$requests",source.BatchMaximumRequests),("$bytes",source.BatchMaximumBytes),("$sha",NormalCaptureContract.AllowlistSha),("$at",now.ToString("O")));
        NormalCaptureContract.Need(Scalar(db,tx,"SELECT count(*) FROM normal_capture_batches WHERE id=$id AND max_requests=$requests AND max_bytes=$bytes AND allowlist_sha=$sha",("$id",source.BatchId),("$requests",source.BatchMaximumRequests),("$bytes",source.BatchMaximumBytes),("$sha",NormalCaptureContract.AllowlistSha))==1,"normal_capture_batch_changed");
        // The request ID must be unused in both normal capture and deep inspection runs.
        NormalCaptureContract.Need(Scalar(db,tx,"SELECT count(*) FROM normal_capture_requests WHERE id=$id",("$id",id))==0 && Scalar(db,tx,"SELECT count(*) FROM deep_inspection_runs WHERE id=$id",("$id",id))==0,"normal_capture_duplicate_request");
        // Task totals span every batch. With the defaults, ten grants of 5,242,880 bytes reach
        // 52,428,800 exactly, and an eleventh fails the count.
        NormalCaptureContract.Need(Scalar(db,tx,"SELECT count(*) FROM normal_capture_requests")<(budget?.TaskMaximumRequests??10) && Scalar(db,tx,"SELECT coalesce(sum(allowance),0) FROM normal_capture_requests")+source.MaximumBytes<=(budget?.TaskMaximumBytes??52428800L),"normal_capture_batch_exhausted");
        NormalCaptureContract.Need(Scalar(db,tx,"SELECT count(*) FROM normal_capture_requests WHERE batch_id=$id",("$id",source.BatchId))<source.BatchMaximumRequests && Scalar(db,tx,"SELECT coalesce(sum(allowance),0) FROM normal_capture_requests WHERE batch_id=$id",("$id",source.BatchId))+source.MaximumBytes<=source.BatchMaximumBytes,"normal_capture_batch_allocation_exhausted");
        // Each admitted row itself adds one unit to CumulativeHttp through NormalHttpReservations.
        NormalCaptureContract.Need(CumulativeHttp(db,tx)<900,"normal_capture_http_exhausted");
        Execute(db,tx,"INSERT INTO normal_capture_requests(id,batch_id,grant_sha,grant_json,state,allowance,admitted_at) VALUES($id,$batch,$sha,$json,'admitted',$bytes,$at)",("$id",id),("$batch",source.BatchId),("$sha",ServerLandingTrialContract.Hash(source)),("$json",Json.String(source)),("$bytes",source.MaximumBytes),("$at",now.ToString("O")));
        tx.Commit(); return source;
    }
    internal string ImportNormalCaptureReceipt(byte[] wire)
    {
        var receipt=NormalCaptureWire.Decode(wire); string json,state,sha; NormalCaptureGrant grant;
        using var db=store.Open(); using var tx=db.BeginTransaction(deferred:false); EnsureNormalCapture(db,tx);
        using(var c=Command(db,tx,"SELECT grant_json,state,receipt_sha FROM normal_capture_requests WHERE id=$id",("$id",receipt.RequestId)))using(var rd=c.ExecuteReader())
        { NormalCaptureContract.Need(rd.Read(),"normal_capture_not_admitted"); json=rd.GetString(0);state=rd.GetString(1);sha=rd.IsDBNull(2)?null!:rd.GetString(2); }
        // The receipt is checked against the grant stored at admission.
        grant=ServerLandingTrialContract.Parse<NormalCaptureGrant>(json); NormalCaptureContract.ValidateReceipt(grant,receipt);
        string digest=ServerLandingTrialContract.BytesHash(wire);
        // Replays compare the SHA-256 of the raw wire bytes; the same bytes return the stored
        // state and different bytes are a conflict.
        if(sha is not null){NormalCaptureContract.Need(sha==digest,"normal_capture_receipt_conflict"); tx.Commit(); return state;}
        var valid=NormalCaptureContract.Bounds(grant,receipt.FinishedAtUtc); var now=clock.GetUtcNow();
        // The receipt is refused when its latest possible finish is after the grant's receipt
        // deadline.
        NormalCaptureContract.Need(now>=grant.IssuedAtUtc&&valid.High<=grant.ReceiptDeadlineUtc,"normal_capture_receipt_stale");
        state=receipt.Read is { Truncated:false }?"imported_not_tested":"imported_unknown";
        // Decoded bytes and request count come from the receipt, and the raw wire is stored as
        // UTF-8 text.
        Execute(db,tx,"UPDATE normal_capture_requests SET state=$state,decoded_bytes=$bytes,requests=$requests,receipt_sha=$sha,receipt_json=$json WHERE id=$id",("$state",state),("$bytes",receipt.DecodedBytes),("$requests",receipt.Requests),("$sha",digest),("$json",Encoding.UTF8.GetString(wire)),("$id",receipt.RequestId));
        tx.Commit(); return state;
    }
    internal void SealNormalCaptureUnknown(string id,string grantSha)
    {
        using var db=store.Open(); using var tx=db.BeginTransaction(deferred:false); EnsureNormalCapture(db,tx);
        // Seals only a request with this grant digest that has no accepted receipt.
        NormalCaptureContract.Need(Scalar(db,tx,"SELECT count(*) FROM normal_capture_requests WHERE id=$id AND grant_sha=$sha AND receipt_sha IS NULL",("$id",id),("$sha",grantSha))==1,"normal_capture_seal_scope");
        Execute(db,tx,"UPDATE normal_capture_requests SET state='unknown' WHERE id=$id",("$id",id));
        tx.Commit();
    }

    internal static void EnsureProgrammaticCaptureTables(SqliteConnection db, SqliteTransaction tx)
        => EnsureNormalCapture(db,tx);
}
