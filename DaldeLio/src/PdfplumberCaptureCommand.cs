/*
 * Dispatches command-line flags that start with "--pdfplumber-" to one of four fixed actions: a
 * single diagnostic, a research capture, an identity import, or a read-only preflight. Every
 * action first passes ValidateArguments, which allows exactly one known flag and requires the
 * current directory to equal the fixed worktree. The preflight checks SHA-256 hashes of a SQLite
 * snapshot and a plan file before reading them, then searches the snapshot for services that
 * mention pdfplumber. It builds an anonymous object that TryRunAsync prints as JSON. SafePath
 * resolves every preflight path, keeping it under the root and refusing reparse points.
 */
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DaldeLio;

/// <summary>
/// Database is the snapshot path and Sha256 the hash VerifyHash confirmed; Identities counts
/// services with withdrawn=0 and PublicBodies counts all public_capabilities rows.
/// </summary>
public sealed record PdfplumberSnapshotIdentity(
    string Database, string Sha256, int Identities, int PublicBodies,
    PdfplumberSnapshotMatch[] Matches);

/// <summary>
/// One snapshot service that mentions pdfplumber, with its public source URL and listing ownership
/// when it has them.
/// </summary>
public sealed record PdfplumberSnapshotMatch(
    string ServiceId, string? SourceUrl, int Version, string Provider, string? RecordOwner, string? OwnershipState);

public static class PdfplumberCaptureCommand
{
    public const string Flag = "--pdfplumber-capture-preflight";
    public const string CaptureFlag = "--pdfplumber-capture";
    public const string IdentityFlag = "--pdfplumber-research-identity";
    public const string Worktree = @"D:\Projects\CalbeNixYellowPages\.local\worktrees\pelnoro-deep-v1";
    internal const string Snapshot = ".local/deep-cards-v1/backups/pre-integration-33643f0-20261021-01/pelnoro.sqlite";
    /// <summary>
    /// Both expected hashes are lowercase hex because VerifyHash compares them with ordinal
    /// equality against Hash's lowercased output.
    /// </summary>
    internal const string SnapshotSha = "e995377f36f54bc6b74aa38a0fa74cfce6eeecac2eac45f4e0b5c5b0dc56be03";
    internal const string FrozenPlan = "docs/deep-cards-v1/calibration-plan.json";
    internal const string FrozenPlanSha = "6f86e3df22576c912354b4e9663144a9cb463a2111d9b2bee3303f824a44c2b7";

    /// <summary>
    /// Returns false only when no argument starts with "--pdfplumber-", so the caller can handle
    /// other commands. A pdfplumber-like but unknown flag such as "--pdfplumber-x" makes
    /// ValidateArguments throw instead of returning false.
    /// </summary>
    public static async Task<bool> TryRunAsync(string[] args)
    {
        if (!args.Any(a => a.StartsWith("--pdfplumber-", StringComparison.OrdinalIgnoreCase))) return false;
        ValidateArguments(args, Environment.CurrentDirectory);
        if (args[0] == "--pdfplumber-diagnose-once")
        {
            using var cancel = new CancellationTokenSource();
            // Setting e.Cancel keeps Ctrl+C from ending the process and turns it into token
            // cancellation; the finally block removes the handler so it does not outlive this
            // command.
            ConsoleCancelEventHandler handler = (_, e) => { e.Cancel = true; cancel.Cancel(); };
            Console.CancelKeyPress += handler;
            try
            {
                var result = await PdfplumberSingleDiagnostic.RunRealAsync(Worktree, cancel.Token);
                Console.WriteLine(Json.String(result));
                // Only "path_response_observed" counts as success; every other state exits with 2.
                Environment.ExitCode = result.State == "path_response_observed" ? 0 : 2;
            }
            catch (Exception e)
            {
                // Any exception becomes a JSON stop record; an ApiFault supplies its own Code,
                // anything else gets the generic reason.
                Console.WriteLine(Json.String(new { state = "diagnostic_stopped",
                    reason = e is ApiFault fault ? fault.Code : "diagnostic_preflight_or_persistence_failed",
                    diagnostic = PublicSourceFailureDiagnostics.Capture(e) }));
                Environment.ExitCode = 2;
            }
            finally { Console.CancelKeyPress -= handler; }
            return true;
        }
        if (args[0] == CaptureFlag)
        {
            using var cancel = new CancellationTokenSource();
            ConsoleCancelEventHandler handler = (_, e) => { e.Cancel = true; cancel.Cancel(); };
            Console.CancelKeyPress += handler;
            try
            {
                // This branch has no catch, so capture exceptions reach the caller, while finally
                // still detaches the Ctrl+C handler.
                var result = await PdfplumberResearchCapture.CaptureAsync(Worktree, cancel.Token);
                Console.WriteLine(Json.String(new { result.State, result.AttemptId, result.Commit, result.Tree, result.UnknownReasons,
                    usage = result.Receipt.Usage, result.ExecutionState }));
                // Exit code 0 only for the "read_not_tested" state.
                Environment.ExitCode = result.State == "read_not_tested" ? 0 : 2;
            }
            finally { Console.CancelKeyPress -= handler; }
            return true;
        }
        if (args[0] == IdentityFlag)
        {
            Console.WriteLine(Json.String(await PdfplumberResearchCapture.ImportIdentityAsync(Worktree)));
            return true;
        }
        // After validation only Flag can reach here, so the preflight is the fallback.
        var preflight = Preflight(Worktree);
        Console.WriteLine(Json.String(preflight));
        // Preflight returns an anonymous object, so the ledger is read back by serializing it to a
        // JsonElement; GetBoolean throws if can_start_capture is not a JSON boolean.
        var ledger = JsonSerializer.SerializeToElement(preflight, Json.Options).GetProperty("research_ledger");
        Environment.ExitCode = ledger.GetProperty("can_start_capture").GetBoolean() ? 0 : 2;
        return true;
    }

    internal static void ValidateArguments(string[] args, string root)
    {
        if (args.Length != 1 || args[0] is not (Flag or CaptureFlag or IdentityFlag
            or "--pdfplumber-diagnose-once"))
            throw new ArgumentException(
                "Frozen commands accept no URL, database, execution, or configuration arguments.");
        // The root is normalized with GetFullPath and a trailing separator trimmed, so
        // "...\pelnoro-deep-v1\" and any letter casing still match Worktree.
        if (!string.Equals(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar),
            Worktree, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Run this frozen task preflight from its authorized worktree root.");
    }

    internal static object Preflight(string root)
    {
        // The snapshot is hash-checked and read before the plan and work item, so a changed
        // snapshot stops the preflight before any other file is opened.
        var snapshot = ReadSnapshot(SafePath(root, Snapshot), SnapshotSha);
        string frozen = SafePath(root, FrozenPlan);
        VerifyHash(frozen, FrozenPlanSha);
        string item = SafePath(root, "执行/work_items.json");
        using var doc = JsonDocument.Parse(File.ReadAllText(item));
        // Single throws if the work item id appears zero times or more than once.
        var workItem = doc.RootElement.GetProperty("items").EnumerateArray().Single(i =>
            i.GetProperty("id").GetString() == "PELNORO-DEEP-20261021-01");
        // Context validation runs only for work items that carry a real_research_collection
        // property.
        if (workItem.TryGetProperty("real_research_collection", out _))
            PdfplumberResearchCapture.ValidateContext(root);
        var ledger = PdfplumberResearchCapture.ReadLedgerView(root, workItem);
        // The budget element is cloned because the using-scoped JsonDocument is disposed when this
        // method returns, and an uncloned element could not be serialized later. The work items
        // file is hashed and reported, not checked against a frozen value.
        return new { schema = "pelnoro.pdfplumber-preflight.v1", work_item = "PELNORO-DEEP-20261021-01",
            execution = "01a15a19-9465-7db0-97db-0cda80349c25", request = "https://github.com/jsvine/pdfplumber",
            mode = "read_only_preflight", snapshot,
            scope = "Only the authorized immutable 45-card snapshot; not proof of absence across the whole project.",
            task_plan_sha256 = FrozenPlanSha, work_item_sha256 = Hash(item), budget = workItem.GetProperty("budget").Clone(),
            research_ledger = ledger,
            budgets = new { steps_used = 1, expected_attempts = 12, bytes = 2_097_152, records = 45,
                source_requests = 3, projects = 0, network = 0 },
            counters = new { network = 0, search_results = 0, downloaded_bytes = 0, records_processed = 0,
                records_queued = 0, write_attempts = 0 },
            live = "Not assessed by read-only preflight; use capture, identity and maintenance receipts.",
            calibration = "not_tested",
            unknown_reasons = new [] { snapshot.Matches.Length == 0
                ? "No matching original identity in this snapshot; new research identity is permitted only from a confirmed landing response."
                : "Matching identities require exact source and maintenance-scope review.",
                "Whole-project identity scope unverified. Persisted capture/run state is shown separately above." } };
    }

    internal static PdfplumberSnapshotIdentity ReadSnapshot(string path, string expectedHash)
    {
        VerifyHash(path, expectedHash);
        // Read-only mode means a missing or altered file is never written to; pooling is off so
        // the file is released when the connection is disposed.
        var builder = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
        using var db = new SqliteConnection(builder.ToString());
        db.Open();
        // Both counts and the match query run in one deferred transaction, so they read the same
        // database state.
        using var tx = db.BeginTransaction(deferred: true);
        int Count(string sql) { using var c = db.CreateCommand(); c.Transaction = tx; c.CommandText = sql; return Convert.ToInt32(c.ExecuteScalar()); }
        using var command = db.CreateCommand();
        command.Transaction = tx;
        // The LEFT JOINs let a service match through any of six columns, and a NULL column drops
        // out because lower(NULL) LIKE gives NULL. DISTINCT merges rows that repeat through
        // several joined rows, but one service with two different source URLs still yields two
        // matches.
        command.CommandText = """
            SELECT DISTINCT s.id,p.source_url,s.version,s.provider,l.record_owner,l.ownership_state
            FROM services s LEFT JOIN public_capabilities p ON p.service_id=s.id
            LEFT JOIN service_details d ON d.id=s.id LEFT JOIN catalog_listings l ON l.service_id=s.id
            WHERE lower(p.source_url) LIKE '%pdfplumber%' OR lower(p.body_json) LIKE '%pdfplumber%'
             OR lower(s.body) LIKE '%pdfplumber%' OR lower(d.profile) LIKE '%pdfplumber%'
             OR lower(l.locator_key) LIKE '%pdfplumber%' OR lower(l.body_json) LIKE '%pdfplumber%'
            ORDER BY s.id
            """;
        int identities = Count("SELECT count(*) FROM services WHERE withdrawn=0");
        int bodies = Count("SELECT count(*) FROM public_capabilities");
        var matches = new List<PdfplumberSnapshotMatch>();
        using var reader = command.ExecuteReader();
        // Columns 1, 4 and 5 come from LEFT JOINs and may be NULL; id, version and provider are
        // read from services directly.
        while (reader.Read()) matches.Add(new PdfplumberSnapshotMatch(
            reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1),
            reader.GetInt32(2), reader.GetString(3),
            reader.IsDBNull(4) ? null : reader.GetString(4),
            reader.IsDBNull(5) ? null : reader.GetString(5)));
        return new(path, expectedHash, identities, bodies, matches.ToArray());
    }

    internal static string SafePath(string root, string relative)
    {
        // The separator appended to full stops a sibling such as "C:\w2" from passing as inside
        // "C:\w", and also rejects a relative path that resolves to the root itself.
        string full = Path.GetFullPath(root), path = Path.GetFullPath(Path.Combine(full, relative));
        if (!path.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Preflight path leaves the authorized worktree.");
        // Walks from the target up to the root inclusive and rejects any existing element that is
        // a reparse point. For root C:\w and "a\b.txt" it checks C:\w\a\b.txt, C:\w\a, then C:\w,
        // and stops when the parent is shorter than the root.
        for (var step = path; step.Length >= full.Length; step = Path.GetDirectoryName(step) ?? "")
            if ((File.Exists(step) || Directory.Exists(step)) &&
                (File.GetAttributes(step) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Preflight does not follow reparse points.");
        return path;
    }

    /// <summary>
    /// Streams the whole file through SHA-256 and returns 64 lowercase hex characters.
    /// </summary>
    internal static string Hash(string path) { using var f = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(f)).ToLowerInvariant(); }
    internal static void VerifyHash(string path, string expectedHash)
    {
        // Existence is checked first so a missing file raises FileNotFoundException carrying its
        // path, and SQLite never gets a chance to create an empty database.
        if (!File.Exists(path)) throw new FileNotFoundException("Required existing preflight evidence is missing; no database is created.", path);
        if (Hash(path) != expectedHash) throw new InvalidDataException("Frozen preflight evidence hash mismatch.");
    }
}

/// <summary>
/// ExpectedCommit defaults to null, and IncludeLandingPage is init-only and false unless it is set
/// when the plan is created.
/// </summary>
public sealed record PdfplumberInspectionPlan(
    string AttemptId, string ProfileId, string? ExpectedCommit = null)
{
    public bool IncludeLandingPage { get; init; }
}
