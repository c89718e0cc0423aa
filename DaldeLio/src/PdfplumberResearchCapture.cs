/*
 * Captures one research run against a single public repository under fixed budget limits, and
 * guards each step with hash checks and provenance markers. ValidateContext checks the registered
 * work item, the reference files and a prior receipt showing zero usage. Budget then opens or
 * creates the SQLite ledger and flips the work item's state from pending to initialized.
 * CaptureAsync refuses to run if the ledger already holds an attempt for the source, then inspects
 * the source and hands the result to Export, which writes only files that do not already exist.
 * ImportIdentityAsync later rebuilds that capture from the ledger, copies a hash-checked backup
 * database, and records the landing page as an unclaimed source identity in that copy.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Text; using System.Text.Json; using System.Text.Json.Nodes; using System.Threading; using System.Threading.Tasks; using Microsoft.Data.Sqlite;
namespace DaldeLio;
/// <summary>Real research capture of one frozen pdfplumber task revision.</summary>
internal static class PdfplumberResearchCapture
{
    internal const string TaskId = "PELNORO-DEEP-20261021-01";
    internal const string ThreadId = "01a15a19-9465-7db0-97db-0cda80349c25";
    internal const string Ledger = ".local/deep-cards-v1/research-capture/budget.sqlite";
    internal const string Import = ".local/deep-cards-v1/research-capture/import/pelnoro.sqlite";
    internal const string Output = ".local/deep-cards-v1/calibration/pdfplumber";
    internal const string RunId = "calibration-pdfplumber-20261021-01";
    internal const string ProfileId = "pdfplumber-python-extract-tables";
    private const string PriorReceipt = ".local/deep-cards-v1/r2b-pdfplumber-capture-20261021/summary.json";
    private const string PriorReceiptSha = "8889db7a35b72e5a75c20d7766767cb795db4d49407774b7e929927421fef3c7";
    private const string LedgerMarker = "pelnoro.deep.research-ledger.v1";
    private const string ImportMarker = "pelnoro.deep.research-import.v1";
    private const string Origin = "http://127.0.0.1:18249";
    /// <summary>
    /// Every fixed relative path is resolved under root through SafePath, so ValidateRegistration
    /// can compare the resolved strings directly with the paths stored in the work item.
    /// </summary>
    private static string At(string root, string relative) => PdfplumberCaptureCommand.SafePath(root, relative);
    /// <summary>
    /// Pooling is off, so disposing a connection releases the database file rather than leaving it
    /// held by a pooled connection.
    /// </summary>
    private static string Connection(string path, SqliteOpenMode mode) => new SqliteConnectionStringBuilder {
        DataSource = path, Mode = mode, Pooling = false,
    }.ToString();
    /// <summary>
    /// Every failed check becomes an InvalidDataException carrying its message; the callers rely on
    /// this to stop before any later write happens.
    /// </summary>
    private static void Need(bool ok, string message) { if (!ok) throw new InvalidDataException(message); }
    /// <summary>
    /// The marker value embeds the full file path and the proof hash. A ledger that is moved or
    /// copied elsewhere therefore no longer matches its stored marker, and VerifyMarker rejects it.
    /// </summary>
    private static string Provenance(string path, string proof) => Json.String(new {
        task = TaskId, thread = ThreadId, file = path, proof, scope = "this research phase; not whole-project collection history",
    });
    /// <summary>
    /// Accepts a work item only if its id, thread, both database paths, attempt id and origin hash
    /// all equal the fixed constants. GetProperty throws if any field is absent.
    /// </summary>
    internal static void ValidateRegistration(JsonElement item, string root)
    {
        var r = item.GetProperty("real_research_collection");
        Need(item.GetProperty("id").GetString() == TaskId && item.GetProperty("thread_id").GetString() == ThreadId,
            "Research task/owner mismatch.");
        Need(r.GetProperty("database").GetString() == At(root, Ledger)
            && r.GetProperty("import_database").GetString() == At(root, Import)
            && r.GetProperty("attempt_id").GetString() == RunId,
            "Only the registered frozen research paths and attempt are accepted.");
        Need(r.GetProperty("origin_evidence_sha256").GetString() == PriorReceiptSha,
            "Research origin evidence differs from the reviewed zero-collection receipt.");
    }
    internal static void ValidateContext(string root)
    {
        // Argument and hash checks run first, so a changed backup, plan or prior receipt stops the
        // run before anything is parsed or opened.
        PdfplumberCaptureCommand.ValidateArguments(new[] { "--pdfplumber-capture" }, root);
        PdfplumberCaptureCommand.VerifyHash(At(root, ".local/deep-cards-v1/backups/pre-integration-33643f0-20261021-01/pelnoro.sqlite"), "e995377f36f54bc6b74aa38a0fa74cfce6eeecac2eac45f4e0b5c5b0dc56be03");
        PdfplumberCaptureCommand.VerifyHash(At(root, "docs/deep-cards-v1/calibration-plan.json"), "6f86e3df22576c912354b4e9663144a9cb463a2111d9b2bee3303f824a44c2b7");
        PdfplumberCaptureCommand.VerifyHash(At(root, PriorReceipt), PriorReceiptSha);
        using var prior = JsonDocument.Parse(File.ReadAllText(At(root, PriorReceipt)));
        var budget = prior.RootElement.GetProperty("real_budget").GetProperty("current_usage");
        // Every counter in current_usage must be zero and the receipt must report that no ledger
        // was created. An empty usage object passes, because All is true on no elements.
        Need(budget.EnumerateObject().All(p => p.Value.GetInt32() == 0)
            && !prior.RootElement.GetProperty("real_ledger_created").GetBoolean(),
            "Reviewed research start history is not zero or has another ledger.");
        using var work = JsonDocument.Parse(File.ReadAllText(At(root, "执行/work_items.json")));
        // Single throws when the task id matches no work item or more than one, so a duplicated
        // registration is rejected as well.
        ValidateRegistration(work.RootElement.GetProperty("items").EnumerateArray().Single(i => i.GetProperty("id").GetString() == TaskId), root);
    }
    /// <summary>
    /// Opens the ledger at its full path. An existing file must already carry the matching marker;
    /// a new file is created and stamped.
    /// </summary>
    internal static Store OpenLedger(string path, string proof)
    {
        path = Path.GetFullPath(path);
        var provenance = Provenance(path, proof);
        // An existing file is reused only when its marker matches, and it is never rewritten or
        // reset.
        if (File.Exists(path)) { VerifyMarker(path, LedgerMarker, provenance); return new Store(path, 10_000, false); }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The empty file is made with CreateNew. If a file appeared after the existence check,
        // this throws instead of adopting that file.
        using (new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
        var store = new Store(path, 10_000, false);
        WriteMarker(store, LedgerMarker, provenance);
        return store;
    }
    private static void VerifyMarker(string path, string key, string expected)
    {
        // A missing row gives a null scalar, which fails the string comparison just like a wrong
        // value does.
        using var o = new SqliteConnection(Connection(path, SqliteOpenMode.ReadOnly)); o.Open();
        using var c = o.CreateCommand(); c.CommandText = "SELECT v FROM meta WHERE k=$key"; c.Parameters.AddWithValue("$key", key);
        Need(c.ExecuteScalar() as string == expected, "Existing research file has unknown provenance; it is never overwritten or reset.");
    }
    private static void WriteMarker(Store store, string key, string value)
    {
        using var o = store.Open(); using var c = o.CreateCommand();
        c.CommandText = "INSERT INTO meta(k,v) VALUES($key,$value)"; c.Parameters.AddWithValue("$key", key); c.Parameters.AddWithValue("$value", value); c.ExecuteNonQuery();
    }
    internal static void VerifyExistingLedger(string root)
    {
        ValidateContext(root);
        var path = At(root, Ledger);
        Need(File.Exists(path), "Existing research ledger required.");
        // The proof is always the prior receipt hash, the same one Budget uses when it creates the
        // ledger, so only a ledger made by that path verifies.
        VerifyMarker(path, LedgerMarker, Provenance(path, PriorReceiptSha));
    }
    internal static Store OpenVerifiedExistingLedger(string root)
    {
        VerifyExistingLedger(root);
        return new Store(At(root, Ledger), 10_000, false);
    }
    /// <summary>
    /// Validates the context, then opens the ledger. A missing file is tolerated only when the
    /// caller allows creation and the work item is still pending creation.
    /// </summary>
    private static DeepInspectionBudget Budget(string root, bool allowCreate = false)
    {
        ValidateContext(root);
        var path = At(root, Ledger);
        using var work = JsonDocument.Parse(File.ReadAllText(At(root, "执行/work_items.json")));
        var registered = work.RootElement.GetProperty("items").EnumerateArray()
            .Single(i => i.GetProperty("id").GetString() == TaskId);
        var variable = registered.GetProperty("real_research_collection");
        if (!File.Exists(path))
            Need(allowCreate && variable.GetProperty("state").GetString() == "registered_pending_create",
                "A previously initialized or unknown ledger is missing; it cannot be recreated.");
        var store = OpenLedger(path, PriorReceiptSha);
        // This runs whenever the state is still pending, including when the ledger file already
        // existed. It marks the state initialized with a UTC timestamp after the ledger is open.
        if (variable.GetProperty("state").GetString() == "registered_pending_create")
        {
            var full = At(root, "执行/work_items.json");
            // The file is edited as a mutable JsonNode tree so that other items and fields are
            // written back unchanged. The output is indented UTF-8 without a byte-order mark,
            // followed by a trailing newline.
            var workItems = JsonNode.Parse(File.ReadAllText(full))!.AsObject();
            var raw = workItems["items"]!.AsArray().Single(i => i!["id"]!.GetValue<string>() == TaskId)!["real_research_collection"]!.AsObject();
            raw["state"] = "initialized"; raw["ledger_created_at"] = DateTimeOffset.UtcNow.ToString("O");
            File.WriteAllText(full, workItems.ToJsonString(new JsonSerializerOptions(Json.Options) { WriteIndented = true }) + "\n", new UTF8Encoding(false));
        }
        return new DeepInspectionBudget(store);
    }
    /// <summary>
    /// Builds a read-only status view for display. It reports states, the remaining budget and
    /// whether a capture may start, and it never creates or changes the ledger.
    /// </summary>
    internal static object ReadLedgerView(string root, JsonElement item)
    {
        if (!item.TryGetProperty("real_research_collection", out var registered))
            return new { state = "unregistered", ledger = (string?)null, attempts = (object?)null, budget = (object?)null, canCapture = false, message = "No unique real research ledger registered." };
        ValidateRegistration(item, root);
        var path = At(root, Ledger);
        if (!File.Exists(path))
        {
            var ready = registered.GetProperty("state").GetString() == "registered_pending_create";
            // With no ledger, a pending registration reports the full allowance: 75 attempts, 900
            // HTTP requests, and 5 attempts and 60 requests in a batch. An initialized
            // registration whose file is gone reports no budget and cannot capture.
            return new { state = ready ? "registered_not_created" : "missing_initialized_ledger", ledger = (string?)path, attempts = (object?)null,
                budget = ready ? new { attempts_used = 0, http_used = 0, attempts_allowed = 75, http_allowed = 900, batch_attempts_allowed = 5, batch_http_allowed = 60 } : (object?)null, canCapture = ready,
                message = ready ? null : "Missing initialized ledger is never recreated or treated as zero." };
        }
        VerifyMarker(path, LedgerMarker, Provenance(path, PriorReceiptSha));
        using var db = new SqliteConnection(Connection(path, SqliteOpenMode.ReadOnly)); db.Open();
        // The deferred transaction puts all the counts and the attempt query on a single read
        // snapshot, so the totals agree with each other.
        using var tx = db.BeginTransaction(deferred: true);
        long Count(string sql)
        {
            using var c = db.CreateCommand(); c.Transaction = tx; c.CommandText = sql;
            return Convert.ToInt64(c.ExecuteScalar());
        }
        // A ledger stamped by OpenLedger but without the runs table yet counts as usable, with no
        // recorded usage.
        if (Count("SELECT count(*) FROM sqlite_master WHERE type='table' AND name='deep_inspection_runs'") == 0)
            return new { state = "initialized_before_budget_schema", ledger = path, canCapture = true,
                budget = (object?)null, attempts_allowed = 75, http_allowed = 900 };
        var used = Count("SELECT count(*) FROM deep_inspection_runs");
        var http = Count("SELECT coalesce(sum(http_attempts),0) FROM deep_inspection_runs");
        var batch = Count("SELECT count(*) FROM deep_inspection_runs WHERE batch='calibration'");
        var batchHttp = Count("SELECT coalesce(sum(http_attempts),0) FROM deep_inspection_runs WHERE batch='calibration'");
        using var command = db.CreateCommand();
        command.Transaction = tx;
        // For each run, the first subquery sums the unused allowance of HTTP rows whose bytes are
        // not confirmed, clamped at zero per row; for example, an allowance of 5000 with 1200
        // decoded reserves 3800. The second subquery counts those rows.
        command.CommandText = "SELECT id,status,started_at,http_attempts,decoded_bytes,source_files,reason,profile_id,source_version," +
            "(SELECT coalesce(sum(max(0,byte_allowance-decoded_bytes)),0) FROM deep_inspection_http h WHERE h.run_id=r.id AND h.bytes_confirmed=0)," +
            "(SELECT count(*) FROM deep_inspection_http h WHERE h.run_id=r.id AND h.bytes_confirmed=0)" +
            " FROM deep_inspection_runs r WHERE source_url=$source ORDER BY started_at,id";
        command.Parameters.AddWithValue("$source", "https://github.com/jsvine/pdfplumber");
        var attempts = new List<DeepInspectionUsage>();
        // The reserved total passed here is decoded_bytes plus the unconfirmed allowance, for
        // example 1200 + 3800 = 5000. Overall run and HTTP usage is repeated on every row, and the
        // two batch slots are zero.
        using (var reader = command.ExecuteReader()) while (reader.Read()) attempts.Add(new(
            reader.GetString(0), reader.GetString(1), reader.GetInt32(3), reader.GetInt32(4), reader.GetInt32(5),
            reader.IsDBNull(6) ? null : reader.GetString(6), (int)used, (int)http, 0, 0, reader.GetInt32(4) + reader.GetInt32(9),
            reader.GetInt32(10), reader.IsDBNull(7) ? null : reader.GetString(7), reader.IsDBNull(8) ? null : reader.GetString(8),
            DateTimeOffset.Parse(reader.GetString(2))));
        // Each remaining allowance is clamped at zero; 80 used attempts show 0 remaining, not -5.
        // Capture is offered only when no attempt exists for this source and all four counters are
        // below their caps.
        return new { state = attempts.Count == 0 ? "ready_without_prior_pdfplumber_attempt" : "persisted_attempt_no_automatic_replay",
            ledger = path, attempts, budget = new { attempts_used = used, http_used = http, attempts_allowed = Math.Max(0, 75 - used), http_allowed = Math.Max(0, 900 - http), batch_attempts_allowed = Math.Max(0, 5 - batch), batch_http_allowed = Math.Max(0, 60 - batchHttp) },
            canCapture = attempts.Count == 0 && used < 75 && http < 900 && batch < 5 && batchHttp < 60, message = (string?)null };
    }
    /// <summary>
    /// Budget may create the ledger here. The read-only count that follows makes sure any earlier
    /// attempt for the source blocks a new one instead of being replaced.
    /// </summary>
    internal static async Task<PdfplumberInspectionResult> CaptureAsync(string root, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var budget = Budget(root, allowCreate: true);
        using (var db = new SqliteConnection(Connection(At(root, Ledger), SqliteOpenMode.ReadOnly)))
        {
            db.Open(); using var c = db.CreateCommand(); c.CommandText = "SELECT count(*) FROM deep_inspection_runs WHERE source_url=$source";
            c.Parameters.AddWithValue("$source", "https://github.com/jsvine/pdfplumber"); Need(Convert.ToInt32(c.ExecuteScalar()) == 0, "A prior pdfplumber attempt exists; inspect its persisted receipt, never rerun or replace it.");
        }
        var result = await new PdfplumberInspectionAdapter(budget, new DeepInspectionReader(budget, new PublicSourceReader()))
            .InspectAsync(new PdfplumberInspectionPlan(RunId, ProfileId) { IncludeLandingPage = true }, token);
        // The export runs only after the inspection returns; a cancelled or failed inspection
        // writes no output files.
        Export(root, budget, result); return result;
    }
    /// <summary>
    /// CreateNew makes every output write-once. A second export into the same folder throws on the
    /// first file that already exists.
    /// </summary>
    private static void NewText(string path, string text)
    {
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var writer = new StreamWriter(stream, new UTF8Encoding(false)); writer.Write(text);
    }
    internal static void Export(string root, DeepInspectionBudget budget, PdfplumberInspectionResult result)
    {
        // capture.json and receipt.json are written before the per-request bodies, so they still
        // exist if a later body export throws.
        var freshDir = At(root, Output); Directory.CreateDirectory(freshDir);
        NewText(Path.Combine(freshDir, "capture.json"), Json.String(result));
        NewText(Path.Combine(freshDir, "receipt.json"), Json.String(result.Receipt));
        var exports = new List<object>();
        foreach (var attempt in result.Receipt.Requests)
        {
            // Requests that did not complete, or whose bytes were never confirmed, are listed with
            // their error text, or with the outcome when there is no error.
            if (attempt is null || attempt.Outcome != "completed" || !attempt.BytesConfirmed)
            {
                exports.Add(new { ordinal = attempt.Ordinal, status = "not_collected", reason = attempt.Error ?? attempt.Outcome });
                continue;
            }
            PublicSourceRead read;
            // Only API, JSON and invalid-data failures are recorded as unknown, using the fault
            // code or the exception type name. Any other exception ends the export.
            try { read = budget.CachedDocument(result.AttemptId, attempt.Ordinal); }
            catch (Exception error) when (error is ApiFault or JsonException or InvalidDataException)
            {
                exports.Add(new { ordinal = attempt.Ordinal, status = "unknown", reason = error is ApiFault fault ? fault.Code : error.GetType().Name });
                continue;
            }
            // Ordinals are zero-padded to two digits, so request 3 becomes 03-source.txt and
            // 03-source.json.
            NewText(Path.Combine(freshDir, $"{attempt.Ordinal:D2}-source.txt"), read.Text);
            NewText(Path.Combine(freshDir, $"{attempt.Ordinal:D2}-source.json"), Json.String(read));
            exports.Add(new { ordinal = attempt.Ordinal, status = "exported", read.Sha256 });
        }
        NewText(Path.Combine(freshDir, "body-export.json"), Json.String(exports));
        // The summary sits beside the output folder, not inside it. It marks capability as not
        // tested and carries the per-request export statuses.
        NewText(At(root, ".local/deep-cards-v1/calibration/pdfplumber.json"), Json.String(new {
            state = result.State, commit = result.Commit, tree = result.Tree,
            attemptId = result.AttemptId, unknownReasons = result.UnknownReasons, sources = result.Evidence,
            usage = result.Receipt.Usage, bodies = exports, capability = "not_tested",
            readResultOnly = false,
        }));
    }
    /// <summary>
    /// Makes or reopens a marked working copy of a hash-checked database, so the source database
    /// itself is only ever opened read-only.
    /// </summary>
    internal static Store ResearchCopy(string source, string destination, string expectedHash)
    {
        source = Path.GetFullPath(source); destination = Path.GetFullPath(destination);
        PdfplumberCaptureCommand.VerifyHash(source, expectedHash);
        var provenance = Provenance(destination, expectedHash);
        // An existing copy is reused only when its import marker matches. It is not copied again,
        // even if the source has changed since.
        if (File.Exists(destination)) { VerifyMarker(destination, ImportMarker, provenance); return new Store(destination, 10_000, true); }
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        using (new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
        using (var src = new SqliteConnection(Connection(source, SqliteOpenMode.ReadOnly)))
        using (var target = new SqliteConnection(Connection(destination, SqliteOpenMode.ReadWrite)))
        {
            // The online backup fills the freshly created empty file, and SQLite's integrity check
            // must then return exactly "ok".
            src.Open(); target.Open(); src.BackupDatabase(target);
            using (var check = target.CreateCommand()) { check.CommandText = "PRAGMA integrity_check"; Need(check.ExecuteScalar() as string == "ok", "Research copy integrity failure."); }
        }
        // The marker is written only after the copy passes its integrity check.
        var store = new Store(destination, 10_000, true); WriteMarker(store, ImportMarker, provenance); return store;
    }
    internal static JsonObject ImportInto(Store store, PublicSourceRead landing)
    {
        // The landing read must be the exact repository URL with a 2xx status and an untruncated
        // body.
        Need(landing.Document.Url == "https://github.com/jsvine/pdfplumber"
            && landing.Document.StatusCode is >= 200 and < 300 && !landing.Truncated,
            "Identity requires the real original repository landing response.");
        // The final URL may differ from the requested one only by a trailing slash.
        Need(landing.Document.FinalUrl is "https://github.com/jsvine/pdfplumber" or "https://github.com/jsvine/pdfplumber/",
            "Identity landing scope differs.");
        var catalog = store.Catalog ?? throw new InvalidOperationException("Research import requires catalog.");
        catalog.InitializePublicContributions();
        // The fixed idempotency key ties repeated imports to the same contribution.
        var contribution = JsonSerializer.SerializeToElement(new {
            schema = "pelnoro.public-source.v1", idempotencyKey = "research-pdfplumber-source-20261021-01",
            termsAcknowledged = true, landingUrl = "https://github.com/jsvine/pdfplumber",
        }, Json.Options);
        // Begin returns the contribution id that Complete needs, and the same contribution and
        // origin are passed to both calls.
        var started = catalog.BeginPublicSource(contribution, Origin);
        var receipt = catalog.CompletePublicSource(started.Body["contribution_id"]!.GetValue<string>(), contribution, landing.Document, Origin).Body;
        var serviceId = receipt["service_id"]?.GetValue<string>() ?? throw new InvalidDataException("No source identity receipt.");
        var version = catalog.ReadCapabilityVersion(serviceId, Origin);
        using var connection = store.Open();
        using var command = connection.CreateCommand();
        // The listing must belong to this service and source, come from a live public-lead service
        // of the directory-editor provider, and have no directory record. If any condition fails
        // there is no row, and the null result fails the check below.
        command.CommandText = "SELECT l.ownership_state FROM catalog_listings l JOIN public_capabilities p ON p.service_id=l.service_id " +
            "JOIN services s ON s.id=l.service_id WHERE l.service_id=$id AND p.source_url=$source AND s.provider='directory-editor' " +
            "AND s.withdrawn=0 AND json_extract(s.body,'$.origin_kind')='public_lead' " +
            "AND NOT EXISTS(SELECT 1 FROM directory_records n WHERE n.id=s.id)";
        command.Parameters.AddWithValue("$id", serviceId); command.Parameters.AddWithValue("$source", "https://github.com/jsvine/pdfplumber");
        Need(command.ExecuteScalar() as string == "unclaimed", "Research source identity is not unclaimed; stop before depth maintenance.");
        // The result is marked as identity only and not a qualified card; the receipt and version
        // nodes are deep-cloned so that they can be attached to the new object.
        return new JsonObject { ["source_receipt"] = receipt.DeepClone(), ["service_id"] = serviceId, ["version"] = version["version"]!.DeepClone(), ["identity_only"] = true, ["qualified_deep_card"] = false };
    }
    internal static async Task<JsonObject> ImportIdentityAsync(string root)
    {
        // Creation is not allowed here, so the ledger must already exist from an earlier capture.
        var budget = Budget(root, allowCreate: false);
        var result = await new PdfplumberInspectionAdapter(budget, new DeepInspectionReader(budget, new PublicSourceReader()))
            .RestoreAsync(new PdfplumberInspectionPlan(RunId, ProfileId) { IncludeLandingPage = true });
        // The restored capture must be in the read_not_tested state and carry an identity source
        // before any database copy is made.
        Need(result.State == "read_not_tested" && result.IdentitySource is not null,
            "Only a complete confirmed seven-read capture may create a research identity; no network retry.");
        var copy = ResearchCopy(At(root, ".local/deep-cards-v1/backups/pre-integration-33643f0-20261021-01/pelnoro.sqlite"), At(root, Import),
            "e995377f36f54bc6b74aa38a0fa74cfce6eeecac2eac45f4e0b5c5b0dc56be03");
        var value = ImportInto(copy, result.IdentitySource);
        // identity.json is written last, through NewText, so it cannot overwrite an earlier
        // identity file.
        NewText(Path.Combine(At(root, Output), "identity.json"), value.ToJsonString(Json.Options)); return value;
    }
}
