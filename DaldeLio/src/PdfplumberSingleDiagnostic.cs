/*
 * Runs one bounded, non-repeatable GET against a fixed source URL and records its outcome in an
 * existing research ledger. RunRealAsync drives the order: it checks arguments and the release
 * entry in the work items file, refuses if any diagnostic run already exists, and backs up the
 * ledger with integrity and data-hash checks. It then reopens the ledger as a budget, re-confirms
 * the parent receipt digest, and calls ExecuteAsync. ExecuteAsync maps every outcome to a run
 * finish state and reason. Each step writes its JSON report into a new file and refuses to
 * overwrite an existing one.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DaldeLio;

/// <summary>Observable result. Diagnostic evidence is never a qualified deep card.</summary>
public sealed record PdfplumberDiagnosticResult(string AttemptId, string State, string? Reason,
    DeepInspectionReceipt Receipt, DateTimeOffset FinishedAt, bool? BodyTruncated)
{
    /// <summary>
    /// Fixed at false, so no diagnostic result can count as a qualified card whatever its state.
    /// </summary>
    public bool QualifiedDeepCard => false;
    public string WireBytes => "unknown";
}

internal sealed record DiagnosticLedgerBackup(string Path, string Sha256,
    string Integrity, string OriginalDataSha256, string ParentReceiptDigest);

/// <summary>Exactly one GET of the frozen pdfplumber URL.</summary>
internal static class PdfplumberSingleDiagnostic
{
    /// <summary>
    /// The only argument RunRealAsync passes to ValidateArguments.
    /// </summary>
    internal const string Flag = "--pdfplumber-diagnose-once";
    internal const string RunId = "diagnostic-pdfplumber-20261021-01";
    /// <summary>
    /// Expected receipt hash of the calibration run; every backup and execution step compares
    /// against it unless a synthetic digest is supplied.
    /// </summary>
    internal const string ParentDigest = "8d9d17fcbbe85ee6fc334d7bc9a62c57c78ab6c3ff0ab8e812601c8781c4d9b1";
    internal const string BackupPath = ".local/deep-cards-v1/backups/pre-pdfplumber-diagnostic-20261021-01/budget.sqlite";
    const string ReportPath = ".local/deep-cards-v1/research-capture/diagnostic-pdfplumber-20261021-01";

    /// <summary>
    /// Every precondition failure surfaces as InvalidDataException carrying the given message.
    /// </summary>
    static void Need(bool ok, string message)
    { if (!ok) throw new InvalidDataException(message); }

    static string At(string root, string path)
        => PdfplumberCaptureCommand.SafePath(root, path);

    static SqliteConnection Open(string path, SqliteOpenMode mode)
    {
        // Pooling is off, so disposing the connection closes the database file instead of keeping
        // it in a pool.
        var b = new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Pooling = false };
        var c = new SqliteConnection(b.ToString()); c.Open(); return c;
    }

    internal static void ValidateRelease(JsonElement item, string root)
    {
        // GetProperty throws if any expected key is missing, so a malformed entry fails as well as
        // a mismatched one.
        Need(item.GetProperty("id").GetString() == "PELNORO-DEEP-20261021-01" &&
            item.GetProperty("thread_id").GetString() == "01a15a19-9465-7db0-97db-0cda80349c25",
            "Diagnostic owner differs.");
        var d = item.GetProperty("r2b_single_diagnostic");
        // The entry must explicitly set execution_released to true; otherwise nothing runs.
        Need(d.GetProperty("execution_released").GetBoolean(),
            "Offline implementation is not a release to execute the real diagnostic.");
        Need(d.GetProperty("attempt_id").GetString() == RunId &&
            d.GetProperty("parent_receipt_digest").GetString() == ParentDigest &&
            d.GetProperty("source_url").GetString() == "https://github.com/jsvine/pdfplumber" &&
            d.GetProperty("database").GetString() == At(root,
              ".local/deep-cards-v1/research-capture/budget.sqlite"),
            "Fixed diagnostic identity or database differs.");
    }

    /// <summary>
    /// Hashes only the run rows, the HTTP rows and one meta key, each in a fixed order, so two
    /// databases with the same ledger content give equal hashes.
    /// </summary>
    static string SnapshotData(SqliteConnection db)
    {
        object[][] Rows(string sql)
        {
            using var cmd = db.CreateCommand(); cmd.CommandText = sql;
            using var r = cmd.ExecuteReader();
            var list = new List<object?[]>();
            while (r.Read()) { object?[] row = new object?[r.FieldCount];
              // DBNull becomes null so missing values serialise the same way in both databases.
              for (int i = 0; i < row.Length; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i); list.Add(row); }
            return list.ToArray()!;
        }
        string canon = Json.String(new
        {
            runs = Rows("SELECT * FROM deep_inspection_runs ORDER BY id"),
            http = Rows("SELECT * FROM deep_inspection_http ORDER BY run_id,ordinal"),
            meta = Rows("SELECT k,v FROM meta WHERE k='pelnoro.deep.research-ledger.v1'")
        });
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canon)));
    }

    internal static DiagnosticLedgerBackup BackupBeforeMigration(string source, string destination,
        string? syntheticParentDigest = null)
    {
        // The ledger must already exist; the parent receipt is checked before anything is copied.
        Need(File.Exists(source), "Existing research ledger is required; no new ledger is created.");
        string parent = syntheticParentDigest ?? ParentDigest;
        Need(DeepInspectionBudget.ReadOnlyReceipt(source, "calibration-pdfplumber-20261021-01")
            .Sha256 == parent,
            "Original read-only parent receipt differs; no backup/migration/send.");
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // CreateNew throws if the backup file already exists, so an earlier backup is never
        // overwritten; the empty file is then filled by BackupDatabase.
        using (File.Open(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
        string sourceData; 
        using (var src = Open(source, SqliteOpenMode.ReadOnly))
        using (var dst = Open(destination, SqliteOpenMode.ReadWriteCreate))
        {
            src.BackupDatabase(dst);
            using (var check = dst.CreateCommand())
            { check.CommandText = "PRAGMA integrity_check";
              Need(check.ExecuteScalar() as string == "ok", "Diagnostic pre-migration backup integrity failure."); }
            sourceData = SnapshotData(src);
            // Comparing the source and backup snapshots inside the same using block catches any
            // change to the ledger between copy and check.
            Need(sourceData == SnapshotData(dst), "Ledger changed relative to its backup; no migration or send.");
        }
        // Re-reads the parent receipt from the backup so the copy itself is shown to carry the
        // same parent.
        Need(DeepInspectionBudget.ReadOnlyReceipt(destination, "calibration-pdfplumber-20261021-01").Sha256 == parent,
            "Backup parent receipt differs; no migration/send.");
        return new(destination, PdfplumberCaptureCommand.Hash(destination), "ok", sourceData, parent);
    }

    internal static async Task<PdfplumberDiagnosticResult> ExecuteAsync(DeepInspectionBudget budget,
        IPublicDetailedSourceReader source, CancellationToken token, string? syntheticParentDigest = null)
    {
        token.ThrowIfCancellationRequested();
        DeepInspectionRun run = syntheticParentDigest is null
            ? budget.BeginPdfplumberDiagnostic()
            : budget.BeginPdfplumberDiagnostic(syntheticParentDigest);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        TimeSpan remaining = run.RemainingTime();
        // A run with no time left gets a zero delay, so the linked token cancels at once and the
        // read ends in the cancellation branch.
        linked.CancelAfter(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero);
        string state = "partial_unknown";
        string? reason = null;
        bool? truncated = null;
        bool persistenceFailed = false;
        try
        {
            var reader = new DeepInspectionReader(budget, source);
            var read = await reader.ReadBoundAsync(run,
                new DeepInspectionSource("https://github.com/jsvine/pdfplumber", "page"),
                cache: false,
                persist: operation =>
                {
                    // The first persistence exception sets the flag and is rethrown, so the
                    // generic catch below skips it and the final catch marks the run failed.
                    try { operation(); }
                    catch (Exception) when (!persistenceFailed)
                    {
                        persistenceFailed = true;
                        throw;
                    }
                },
                token: linked.Token,
                acceptRequest: actual =>
                {
                    // Any request to a different URL is rejected with a 409 fault, which becomes
                    // the reason via its code.
                    if (actual != "https://github.com/jsvine/pdfplumber")
                        throw new ApiFault(409, "inspection_diagnostic_scope", "Diagnostic URL is frozen.");
                },
                maximumBytes: 4096).ConfigureAwait(false);
            truncated = read.Truncated;
            state = "path_response_observed";
            if (read.Truncated) reason = "diagnostic_body_limit";
            // An untruncated body finishes as completed with no reason; a body over 4096 bytes
            // finishes as partial_unknown with diagnostic_body_limit.
            run.Finish(read.Truncated ? "partial_unknown" : "completed", reason);
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation wins. Otherwise no remaining time means inspection_deadline,
            // finished as budget_exhausted. Anything else is source_timeout, finished as
            // interrupted.
            reason = token.IsCancellationRequested ? "caller_cancelled"
                : run.RemainingTime() <= TimeSpan.Zero ? "inspection_deadline" : "source_timeout";
            run.Finish(reason == "inspection_deadline" ? "budget_exhausted" : "interrupted", reason);
        }
        catch (Exception e) when (!persistenceFailed)
        {
            // An ApiFault contributes its own code, a regex timeout counts as an invalid format,
            // and every other error counts as the source being unavailable.
            reason = e is ApiFault f ? f.Code
                : e is System.Text.RegularExpressions.RegexMatchTimeoutException ? "source_format_invalid"
                : "source_unavailable";
            if (run.Usage().Status == "budget_exhausted")
                run.Finish("budget_exhausted", reason);
            else run.Finish("partial_unknown", reason);
        }
        catch
        {
            // Reached only after a persistence failure; the run is marked failed and the exception
            // propagates instead of returning a result.
            run.Finish("failed", "inspection_persistence_failed");
            throw;
        }
        // After a caught failure the state stays partial_unknown and truncated stays null.
        return new PdfplumberDiagnosticResult(run.Id, state, reason, budget.Receipt(run.Id), DateTimeOffset.UtcNow, truncated);
    }

    static void NewJson(string path, object value)
    {
        // CreateNew refuses to overwrite an existing report file.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        // UTF-8 without a byte order mark.
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        writer.Write(Json.String(value));
    }

    internal static async Task<PdfplumberDiagnosticResult> RunRealAsync(string root, CancellationToken token)
    {
        PdfplumberCaptureCommand.ValidateArguments(new[] { Flag }, root);
        // Single throws unless exactly one work item has the expected id.
        using (var j = JsonDocument.Parse(File.ReadAllText(At(root, "执行/work_items.json"))))
            ValidateRelease(j.RootElement.GetProperty("items").EnumerateArray()
                .Single(i => i.GetProperty("id").GetString() == "PELNORO-DEEP-20261021-01"), root);
        PdfplumberResearchCapture.VerifyExistingLedger(root);
        string db = At(root, ".local/deep-cards-v1/research-capture/budget.sqlite");
        using (var inspect = Open(db, SqliteOpenMode.ReadOnly))
        using (var cmd = inspect.CreateCommand())
        {
            // Any earlier run in the diagnostic batch, or one with this run id, blocks the
            // command, so it can never be resumed.
            cmd.CommandText = "SELECT count(*) FROM deep_inspection_runs WHERE batch='diagnostic' OR id=$id";
            cmd.Parameters.AddWithValue("$id", RunId);
            Need(Convert.ToInt32(cmd.ExecuteScalar()) == 0, "A diagnostic already exists; this command cannot be repeated or resumed.");
        }
        // The backup happens before the ledger is reopened as a budget, so a failed backup stops
        // everything before a send.
        var backup = BackupBeforeMigration(db, At(root, BackupPath));
        string output = At(root, ReportPath);
        Directory.CreateDirectory(output);
        NewJson(Path.Combine(output, "backup.json"), backup);
        var budget = new DeepInspectionBudget(PdfplumberResearchCapture.OpenVerifiedExistingLedger(root));
        // Confirms the parent receipt survived reopening before the single request is admitted.
        Need(budget.Receipt("calibration-pdfplumber-20261021-01").Sha256 == ParentDigest,
            "Original parent digest changed after compatible migration; no admission or send.");
        var result = await ExecuteAsync(budget, new PublicSourceReader(), token);
        // The result is written only after ExecuteAsync returns; a persistence failure throws and
        // leaves no diagnostic.json.
        NewJson(Path.Combine(output, "diagnostic.json"), result);
        NewJson(Path.Combine(output, "receipt.json"), result.Receipt);
        return result;
    }
}
