/*
 * Runs the directory program's command-line jobs as child processes and checks their exit codes,
 * the JSON they print and the files they write or leave alone. Host tests start the built dll
 * through dotnet. The Wine tests use a self-contained Windows publish that sees a host folder as
 * its D: drive, because those jobs only accept fixed D:\ paths. Shared static helpers locate the
 * worktree, run a process under a time limit and seed SQLite files; the Wine fixture publishes and
 * boots its prefix once for its test class. Under Wine the job's JSON is read from the last line
 * of standard output.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Enterprise.Tests;

/// <summary>
/// The command-line jobs of CalbeNix.Directory, run through the built program's Main as a child
/// process: arguments in, exit code and JSON out.
/// </summary>
public class DirectoryCliTests
{
    /// <summary>
    /// Computed once, when the class is first used, and shared by the Wine fixture to place its
    /// out/ folders.
    /// </summary>
    internal static readonly string Root = FindRoot();
    /// <summary>
    /// Walks up from the test binaries' folder, one parent at a time, until it finds a folder
    /// holding the solution file. The search only ends inside the worktree, so the tests must run
    /// from somewhere under it.
    /// </summary>
    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Enterprise.slnx"))) dir = dir.Parent!;
        return dir.FullName;
    }
    /// <summary>
    /// Picks Release or Debug by whether the test's own output path contains "Release". That way
    /// the jobs run from the build of the same configuration as the tests; the framework folder is
    /// fixed at net10.0.
    /// </summary>
    internal static string Program => Path.Combine(Root, "DaldeLio", "bin", AppContext.BaseDirectory.Contains("Release") ? "Release" : "Debug", "net10.0", "CalbeNix.Directory.dll");

    /// <summary>
    /// Runs the host jobs, the Windows publish and every Wine command. It returns the exit code and
    /// the full text of both streams.
    /// </summary>
    internal static async Task<(int Exit, string Out, string Err)> Run(ProcessStartInfo info)
    {
        // Shell execution must be off for the streams to be redirected and for the Environment
        // entries set by the Wine fixture to take effect.
        info.RedirectStandardOutput = true; info.RedirectStandardError = true; info.UseShellExecute = false;
        using var p = Process.Start(info)!;
        // Both streams are read before waiting for exit. If the output was read only after exit, a
        // child that filled a pipe buffer would block and the wait would never end.
        var output = p.StandardOutput.ReadToEndAsync(); var error = p.StandardError.ReadToEndAsync();
        // A job gets 120 seconds. When the time runs out, the whole process tree (dotnet or wine
        // and its children) is killed and the cancellation is rethrown, so the test fails instead
        // of hanging.
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(120));
        try { await p.WaitForExitAsync(limit.Token); } catch (OperationCanceledException) { p.Kill(true); throw; }
        // The reads finish once the child has exited and closed its pipes, so awaiting them here
        // returns the complete text.
        return (p.ExitCode, await output, await error);
    }

    /// <summary>
    /// Runs "dotnet &lt;dll&gt; args...". ArgumentList passes each element as one argument, so temp
    /// paths that contain spaces reach Main intact.
    /// </summary>
    internal static Task<(int Exit, string Out, string Err)> Directory(params string[] args)
    {
        var info = new ProcessStartInfo("dotnet");
        info.ArgumentList.Add(Program);
        foreach (var a in args) info.ArgumentList.Add(a);
        return Run(info);
    }

    /// <summary>
    /// Runs a script that may hold several statements separated by semicolons, and creates the file
    /// if it is absent. With pooling off, disposing the connection releases the file, so a job or a
    /// later directory delete can use it at once.
    /// </summary>
    internal static void Sql(string database, string sql)
    {
        using var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = database, Pooling = false }.ToString());
        db.Open(); using var c = db.CreateCommand(); c.CommandText = sql; c.ExecuteNonQuery();
    }

    /// <summary>
    /// Each call gets its own new temp folder, for example "directory-cli-growth-" plus a random
    /// suffix, so tests running in parallel never share files.
    /// </summary>
    static string Temp(string name) => System.IO.Directory.CreateTempSubdirectory("directory-cli-" + name + "-").FullName;

    /// <summary>
    /// Builds a fresh snapshot under a GUID file name, so several snapshots can sit in one folder.
    /// It holds three services, one of them withdrawn (svc-c has 1). Its single listing's
    /// data_origin is synthetic_fixture when synthetic is true and public_source otherwise.
    /// </summary>
    static string Snapshot(string dir, bool synthetic = false)
    {
        var path = Path.Combine(dir, $"snapshot-{Guid.NewGuid():N}.sqlite");
        Sql(path, "CREATE TABLE services(id TEXT PRIMARY KEY, withdrawn INTEGER NOT NULL); CREATE TABLE catalog_listings(id TEXT PRIMARY KEY, body_json TEXT NOT NULL);" +
            "INSERT INTO services VALUES('svc-a',0),('svc-b',0),('svc-c',1);" +
            (synthetic ? "INSERT INTO catalog_listings VALUES('l-1','{\"data_origin\":\"synthetic_fixture\"}');" : "INSERT INTO catalog_listings VALUES('l-1','{\"data_origin\":\"public_source\"}');"));
        return path;
    }

    /// <summary>
    /// Builds a new database from a snapshot with --apply, on a loopback base URL.
    /// </summary>
    [Fact]
    public async Task Deep_bootstrap_copies_the_snapshot_into_a_new_database()
    {
        var dir = Temp("bootstrap");
        // The database goes into a "live" subfolder that does not exist yet, so the job must
        // create the folder as well as the file.
        var db = Path.Combine(dir, "live", "directory.db"); var report = Path.Combine(dir, "report");
        var (exit, output, error) = await Directory("--deep-bootstrap", "--database", db, "--base-url", "http://127.0.0.1:18219", "--report-dir", report, "--from-snapshot", Snapshot(dir), "--apply");
        Assert.True(exit == 0, error);
        var result = JsonNode.Parse(output)!;
        Assert.Equal("applied", (string?)result["mode"]);
        // The expected 2 matches the snapshot's two services with withdrawn 0 (svc-a and svc-b);
        // the withdrawn svc-c is not counted.
        Assert.Equal(2, (int)result["accepted_services"]!);
        Assert.True(File.Exists(db));
        // The report file holds the same JSON the job printed. Trimming on both sides ignores a
        // trailing newline on either one.
        Assert.Equal(output.Trim(), File.ReadAllText(Path.Combine(report, "bootstrap.json")).Trim());
        System.IO.Directory.Delete(dir, true);
    }

    /// <summary>
    /// Each of the three refused runs below changes one input, and every run shares one report
    /// folder. That is why the final check can show that no refusal wrote a report.
    /// </summary>
    [Fact]
    public async Task Deep_bootstrap_refuses_test_sources_existing_targets_and_remote_origins()
    {
        var dir = Temp("bootstrap-refused");
        var report = Path.Combine(dir, "report");
        // A snapshot with a synthetic listing is refused even as a dry run.
        var synthetic = System.IO.Directory.CreateDirectory(Path.Combine(dir, "synthetic")).FullName;
        // This snapshot sits in its own subfolder, and the run has no --apply flag, so the refusal
        // comes from the synthetic listing alone.
        var (exit, _, error) = await Directory("--deep-bootstrap", "--database", Path.Combine(dir, "new.db"), "--base-url", "http://127.0.0.1:18219", "--report-dir", report, "--from-snapshot", Snapshot(synthetic, true));
        Assert.NotEqual(0, exit); Assert.Contains("Synthetic/test sources cannot bootstrap", error);
        // An existing destination is never overwritten.
        var existing = Path.Combine(dir, "existing.db"); File.WriteAllText(existing, "keep");
        (exit, _, error) = await Directory("--deep-bootstrap", "--database", existing, "--base-url", "http://127.0.0.1:18219", "--report-dir", report, "--from-snapshot", Snapshot(dir), "--apply");
        // The existing file holds plain text rather than a database, and it must still read "keep"
        // afterwards, so a refused run never touches it.
        Assert.NotEqual(0, exit); Assert.Equal("keep", File.ReadAllText(existing));
        // Only a bare loopback origin is accepted.
        (exit, _, error) = await Directory("--deep-bootstrap", "--database", Path.Combine(dir, "new.db"), "--base-url", "https://example.com", "--report-dir", report, "--from-snapshot", Snapshot(dir));
        // An https origin on a public host is refused with a message naming the loopback rule.
        Assert.NotEqual(0, exit); Assert.Contains("loopback origin", error);
        // This covers all three refusals above, because they share the report folder.
        Assert.False(File.Exists(Path.Combine(report, "bootstrap.json")));
        System.IO.Directory.Delete(dir, true);
    }

    [Fact]
    public async Task Deep_maintain_refuses_a_profile_without_its_id_as_an_invalid_card()
    {
        var dir = Temp("deep-profile");
        // The profile has a version, a summary and one claim, but no id field. That missing id is
        // the only defect the card carries.
        var profile = new { component_version = "1.0", summary = "Command line OCR.", claims = new[] { new { key = "operation", value = "ocr", conclusion = "unknown", unknown_reason = "untested", evidence_refs = Array.Empty<string>() } } };
        var card = new { schema_version = "pelnoro.deep-card.v1", dictionary_version = "pelnoro.conditions.v1", card_version = 1, updated_at = "2026-12-01T00:00:00Z", review_state = "current", profiles = new[] { profile }, evidence = Array.Empty<object>() };
        string plan = Path.Combine(dir, "plan.json");
        // One plan item wraps the card, naming service svc-a at expected version 1. The database
        // path given to the job below does not exist yet.
        File.WriteAllText(plan, JsonSerializer.Serialize(new { schema_version = "pelnoro.deep-publication.v1", items = new[] { new { request_id = "deep-profile-0001", service_id = "svc-a", expected_version = 1, deep_card = card } } }));
        var (exit, _, error) = await Directory("--deep-maintain", plan, "--database", Path.Combine(dir, "directory.db"), "--base-url", "http://127.0.0.1:18219", "--report-dir", Path.Combine(dir, "report"), "--limit", "1");
        Assert.NotEqual(0, exit); Assert.Contains("Invalid profile.", error);
        System.IO.Directory.Delete(dir, true);
    }

    [Fact]
    public async Task Growth_summary_reports_not_observed_without_events()
    {
        var dir = Temp("growth");
        // The database holds only an unrelated table, so none of the tables the growth job reads
        // exist.
        var db = Path.Combine(dir, "directory.db"); Sql(db, "CREATE TABLE unrelated(id INTEGER PRIMARY KEY)");
        var (exit, output, error) = await Directory("--growth-summary", "--database", db);
        Assert.True(exit == 0, error);
        var summary = JsonNode.Parse(output)!;
        Assert.Equal("not_observed", (string?)summary["state"]);
        // Unknown counts stay null rather than reading as measured zeros.
        Assert.Null(summary["layers"]);
        System.IO.Directory.Delete(dir, true);
    }

    [Fact]
    public async Task Gap_review_of_an_unknown_gap_is_refused_and_no_origin_but_loopback_is_accepted()
    {
        var dir = Temp("gap");
        var db = Path.Combine(dir, "directory.db"); Sql(db, "CREATE TABLE unrelated(id INTEGER PRIMARY KEY)");
        // Both runs ask to claim the same unknown gap id with identical arguments. Only the origin
        // and the receipt path differ between them.
        string[] Args(string origin, string receipt) => ["--gap-review", "--database", db, "--base-url", origin, "--gap-id", "gap-missing-0001", "--request-id", "review-0001", "--expected-version", "1", "--action", "claim", "--receipt", receipt];
        var (exit, _, error) = await Directory(Args("https://example.com", Path.Combine(dir, "remote.json")));
        Assert.NotEqual(0, exit); Assert.Contains("loopback origin", error);
        // The remote-origin refusal happens before any receipt file is created.
        Assert.False(File.Exists(Path.Combine(dir, "remote.json")));
        (exit, _, error) = await Directory(Args("http://127.0.0.1:18219", Path.Combine(dir, "receipt.json")));
        Assert.NotEqual(0, exit);
        // With a loopback origin the job gets as far as creating the receipt, and it leaves the
        // file empty when the gap is unknown. ReadAllText would throw if the file were absent, so
        // this line also proves the file exists.
        Assert.Equal("", File.ReadAllText(Path.Combine(dir, "receipt.json")));
        System.IO.Directory.Delete(dir, true);
    }

    [Fact]
    public async Task Discovery_enqueue_then_status_reads_the_queued_task_without_dispatch()
    {
        var dir = Temp("discovery");
        var db = Path.Combine(dir, "directory.db"); Sql(db, "CREATE TABLE unrelated(id INTEGER PRIMARY KEY)");
        var request = Path.Combine(dir, "request.json");
        // The topic is given as an alias; the job is expected to map it to the registered topic
        // id.
        File.WriteAllText(request, """{"schema_version":"pelnoro.unknown-discovery.v1","request_id":"discover-0001","task_kind":"unknown_discovery","trigger":"exploration","gap_id":null,"topic_id":"tables-from-pdf","known_url":null}""");
        var (exit, output, error) = await Directory("--discovery", "--action", "enqueue", "--database", db, "--input", request);
        Assert.True(exit == 0, error);
        var task = JsonNode.Parse(output)!;
        // Topic aliases resolve to the registered topic; the plan is fixed, never free text.
        Assert.Equal("pdf-tables", (string?)task["topic_id"]);
        (exit, output, error) = await Directory("--discovery", "--action", "status", "--database", db, "--task-id", (string)task["discovery_task_id"]!, "--base-url", "http://127.0.0.1:18219");
        Assert.True(exit == 0, error);
        var status = JsonNode.Parse(output)!;
        Assert.Equal("queued", (string?)status["status"]); Assert.False((bool)status["published"]!);
        // Zero HTTP attempts, together with the queued status and published false, shows that
        // enqueuing stored the task without sending any request.
        Assert.Equal(0, (int)status["http_usage"]!["attempts"]!);
        // An unregistered topic is refused and the exit code says so.
        File.WriteAllText(request, """{"schema_version":"pelnoro.unknown-discovery.v1","request_id":"discover-0002","task_kind":"unknown_discovery","trigger":"exploration","gap_id":null,"topic_id":"anything at all","known_url":null}""");
        (exit, _, error) = await Directory("--discovery", "--action", "enqueue", "--database", db, "--input", request);
        // Exit code 2, rather than just any nonzero code, marks the refusal of an unregistered
        // topic.
        Assert.Equal(2, exit); Assert.Contains("Only registered topics", error);
        System.IO.Directory.Delete(dir, true);
    }

    [Fact]
    public async Task Legacy_export_outside_the_offline_worktree_is_refused()
    {
        var dir = Temp("legacy-native");
        var db = Path.Combine(dir, "old.sqlite"); Sql(db, "CREATE TABLE services(id TEXT PRIMARY KEY, version INTEGER)");
        // The database and output paths are under a host temp folder, not the fixed offline
        // worktree, so the export is refused before anything is written.
        var (exit, _, error) = await Directory("--programmatic-legacy-export", "--database", db, "--output", Path.Combine(dir, "export"));
        Assert.NotEqual(0, exit);
        Assert.Contains("Only a new offline worktree output is allowed", error);
        // The output folder must not exist afterwards, so the refusal creates nothing on disk.
        Assert.False(System.IO.Directory.Exists(Path.Combine(dir, "export")));
        System.IO.Directory.Delete(dir, true);
    }

    [Fact]
    public async Task Selected_password_scope_is_a_pure_digest_and_other_arguments_are_refused()
    {
        // Two 64-character lowercase hex strings, shaped like SHA-256 digests, serve as the
        // artifact and archive inputs.
        string a = new('a', 64), b = new('b', 64);
        var (exit, output, _) = await Directory("--capture-selected-password", "scope", "--artifact-sha256", a, "--archive-sha256", b);
        Assert.Equal(0, exit);
        var scope = JsonNode.Parse(output)!;
        // The scope command reports that it made no mutations and sent no source requests.
        Assert.Equal(0, (int)scope["mutations"]!); Assert.Equal(0, (int)scope["source_requests"]!);
        var (_, again, _) = await Directory("--capture-selected-password", "scope", "--artifact-sha256", a, "--archive-sha256", b);
        // Two runs with equal inputs must print the same scope value, so the value depends only on
        // the arguments.
        Assert.Equal((string?)scope["scope"], (string?)JsonNode.Parse(again)!["scope"]);
        // Any other shape (here a non-hex artifact hash) is refused with no mutation.
        (exit, output, _) = await Directory("--capture-selected-password", "scope", "--artifact-sha256", "x", "--archive-sha256", b);
        // On refusal the job exits with 64 and still prints JSON on standard output, with the
        // state refused_no_mutation.
        Assert.Equal(64, exit); Assert.Equal("refused_no_mutation", (string?)JsonNode.Parse(output)!["state"]);
    }

    [Fact]
    public async Task Programmatic_batch_scope_is_unapproved_and_unknown_batch_arguments_are_refused()
    {
        var (exit, output, _) = await Directory("--programmatic-batch-scope");
        Assert.Equal(0, exit);
        var scope = JsonNode.Parse(output)!;
        Assert.False((bool)scope["approved"]!); Assert.False((bool)scope["installed"]!);
        // The scope reports a fixed task limit of 900 seconds; the Wine template test checks the
        // same limit as PT900S in the task XML.
        Assert.Equal(900, (int)scope["task_time_limit_seconds"]!);
        (exit, _, var error) = await Directory("--programmatic-batch-scope", "--extra");
        // One extra unknown flag is enough to make the scope command fail with
        // batch_exact_arguments_required.
        Assert.NotEqual(0, exit); Assert.Contains("batch_exact_arguments_required", error);
    }
}

/// <summary>
/// Publishes CalbeNix.Directory for Windows once and prepares a Wine prefix whose D: drive is a
/// folder under out/, so the fixed D:\ offline worktree paths of the commands exist.
/// </summary>
public sealed class DirectoryWineFixture : IDisposable
{
    // Prefix and drive stay at fixed places in this worktree's out/ folder: a running wineserver
    // keeps the drive mapping it has seen, so the D: link is never pointed elsewhere.
    public readonly string Prefix = Path.Combine(DirectoryCliTests.Root, "out", "wine-dircli");
    /// <summary>
    /// The self-contained Windows publish is written here, and every Wine run starts
    /// CalbeNix.Directory.exe from this folder.
    /// </summary>
    public readonly string Out = Path.Combine(DirectoryCliTests.Root, "out", "dircli-site");
    /// <summary>
    /// The host folder behind the prefix's D: drive. Host() maps D:\ paths into it.
    /// </summary>
    public readonly string Drive = Path.Combine(DirectoryCliTests.Root, "out", "wine-dircli-d");
    /// <summary>
    /// Runs once per test class that uses the fixture. It blocks until the publish and the prefix
    /// boot have both finished, because a constructor cannot be async.
    /// </summary>
    public DirectoryWineFixture()
    {
        // Emptying the drive first clears files from earlier runs. Otherwise a leftover export or
        // ledger would make the first export or crawl fail as a second one.
        if (System.IO.Directory.Exists(Drive)) System.IO.Directory.Delete(Drive, true);
        System.IO.Directory.CreateDirectory(Drive);
        // Publishes for the Windows runtime that matches the host architecture: win-arm64 on Arm64
        // hosts and win-x64 otherwise.
        var rid = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.Arm64 ? "win-arm64" : "win-x64";
        var publish = new ProcessStartInfo("dotnet") { WorkingDirectory = DirectoryCliTests.Root };
        // A self-contained publish carries its own runtime, so wine can start the exe without .NET
        // installed in the prefix.
        foreach (var a in new[] { "publish", "DaldeLio", "-c", "Release", "-r", rid, "--self-contained", "-o", Out }) publish.ArgumentList.Add(a);
        var (exit, output, error) = DirectoryCliTests.Run(publish).GetAwaiter().GetResult();
        // A failed publish fails fixture setup, and with it every test in the class; the build
        // output is shown as the message.
        Assert.True(exit == 0, output + error);
        var boot = new ProcessStartInfo("wineboot", "-i"); Environment(boot);
        // The wineboot result is not checked. Later test runs show whether the prefix works.
        DirectoryCliTests.Run(boot).GetAwaiter().GetResult();
        var link = Path.Combine(Prefix, "dosdevices", "d:");
        // LinkTarget is null when d: is absent or is not a link, and File.Delete does nothing for
        // an absent path. So the link is created on first use and only replaced when it points
        // somewhere else.
        if (new FileInfo(link).LinkTarget != Drive) { File.Delete(link); File.CreateSymbolicLink(link, Drive); }
    }
    /// <summary>
    /// Sets the prefix the process uses and turns off Wine's debug channels. It also sets the
    /// runtime's W^X setting to 0 for the Windows process.
    /// </summary>
    public void Environment(ProcessStartInfo info) { info.Environment["WINEPREFIX"] = Prefix; info.Environment["WINEDEBUG"] = "-all"; info.Environment["DOTNET_EnableWriteXorExecute"] = "0"; }
    /// <summary>
    /// Starts the published exe under wine with the fixture's environment. It shares the 120-second
    /// limit and stream capture of DirectoryCliTests.Run.
    /// </summary>
    public Task<(int Exit, string Out, string Err)> Run(params string[] args)
    {
        var info = new ProcessStartInfo("wine"); Environment(info);
        info.ArgumentList.Add(Path.Combine(Out, "CalbeNix.Directory.exe"));
        foreach (var a in args) info.ArgumentList.Add(a);
        return DirectoryCliTests.Run(info);
    }
    /// <summary>The host path of a D:\ path.</summary>
    public string Host(string windowsPath) => Path.Combine(Drive, windowsPath[3..].Replace('\\', '/'));
    /// <summary>
    /// Leaves an empty drive folder for the next fixture instance. An IOException while deleting is
    /// ignored.
    /// </summary>
    public void Dispose() { try { System.IO.Directory.Delete(Drive, true); System.IO.Directory.CreateDirectory(Drive); } catch (IOException) { } }
}

/// <summary>
/// Every test here shares one fixture, and so one D: drive. Each one writes under its own subfolder
/// (legacy-export, legacy-import, crawl, short, parse) so that they do not collide.
/// </summary>
public class DirectoryCliWineTests(DirectoryWineFixture wine) : IClassFixture<DirectoryWineFixture>
{
    /// <summary>
    /// A fixed D:\ prefix; each test appends its own suffix. Host() drops the first three
    /// characters ("D:\") and swaps backslashes, so Offline + "crawl" maps to
    /// Drive/Projects/.../offline-crawl.
    /// </summary>
    const string Offline = @"D:\Projects\CalbeNixYellowPages\.local\worktrees\pelnoro-deep-v1\.local\deep-cards-v1\offline-";

    // Under Wine a refusal (an unhandled exception) ends the launcher with exit code 0 after
    // winedbg's dump, so refusals are recognised by their code on standard error.
    static string Hash(string path) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));

    /// <summary>
    /// A catalog with the schema the site creates, holding one service and its public capability.
    /// </summary>
    static void Catalog(string path)
    {
        // The catalog lives in a folder that does not exist yet under the drive, and SQLite
        // creates the file but not its folders.
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The one capability records a source URL and a checked final_url that differs from it by
        // a trailing slash. The export test expects both to be kept.
        DirectoryCliTests.Sql(path, "CREATE TABLE services(id TEXT PRIMARY KEY, version INTEGER NOT NULL, body TEXT NOT NULL DEFAULT '{}');" +
            "CREATE TABLE public_capabilities(service_id TEXT PRIMARY KEY, source_url TEXT NOT NULL, body_json TEXT NOT NULL);" +
            "INSERT INTO services(id,version) VALUES('svc-legacy-1',3);" +
            "INSERT INTO public_capabilities VALUES('svc-legacy-1','https://example.com/tool','{\"source_check\":{\"final_url\":\"https://example.com/tool/\"}}');");
    }

    [Fact]
    public async Task Legacy_export_writes_a_baseline_and_its_map_once()
    {
        var database = Offline + @"legacy-export\old.sqlite"; var output = Offline + @"legacy-export\baseline";
        // The catalog is written through the host path, and the job is given the D:\ form of the
        // same path.
        Catalog(wine.Host(database));
        var (exit, stdout, stderr) = await wine.Run("--programmatic-legacy-export", "--database", database, "--output", output);
        Assert.True(exit == 0, stdout + stderr);
        // Only the last line of standard output is parsed, so any lines printed before the job's
        // JSON do not break the parse.
        var result = JsonNode.Parse(stdout.Trim().Split('\n')[^1])!;
        Assert.Equal("baseline_exported_offline", (string?)result["certification"]);
        // The one seeded service is counted in the total, but it is not certifiable.
        Assert.Equal(1, (int)result["total"]!); Assert.Equal(0, (int)result["certifiable"]!);
        var map = JsonNode.Parse(File.ReadAllText(wine.Host(output + @"\baseline-map.json")))!;
        // The map names the baseline by digest. The test checks it both against the hash of the
        // baseline file on disk and against the digest the job printed.
        Assert.Equal(Hash(wine.Host(output + @"\baseline.sqlite")), (string?)map["baseline_sha256"]);
        Assert.Equal((string?)result["baseline_sha256"], (string?)map["baseline_sha256"]);
        // The recorded and checked URLs of the identity are both kept, normalised.
        Assert.Equal(2, map["identities"]![0]!["document_urls"]!.AsArray().Count);
        // A second export into the same output is refused; the baseline is never overwritten.
        (exit, _, stderr) = await wine.Run("--programmatic-legacy-export", "--database", database, "--output", output);
        // The second run uses the same output folder, which already holds the baseline and its map
        // from the first run.
        Assert.Contains("legacy_fresh_export", stderr);
    }

    [Fact]
    public async Task Legacy_import_merges_a_delivery_once_after_checking_its_digests()
    {
        // Unlike Catalog(), this builds the schema through the library's own store with
        // InitializeLibraryMaterials, so the export and import run on a full catalog.
        var database = Offline + @"legacy-import\old.sqlite"; var export = Offline + @"legacy-import\baseline";
        // A catalog database as the directory creates it (setup only; the jobs run through Main).
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(wine.Host(database))!);
        new DaldeLio.Store(wine.Host(database), 100000, true).Catalog!.InitializeLibraryMaterials();
        // Releases pooled connections the store opened. Then the file can be copied below and
        // opened by the Wine process.
        SqliteConnection.ClearAllPools();
        var (exit, stdout, stderr) = await wine.Run("--programmatic-legacy-export", "--database", database, "--output", export);
        Assert.True(exit == 0 && stdout.Contains("baseline_exported_offline"), stdout + stderr);
        var target = Offline + @"legacy-import\target"; var collected = Offline + @"legacy-import\collected";
        System.IO.Directory.CreateDirectory(wine.Host(target)); System.IO.Directory.CreateDirectory(wine.Host(collected));
        // The target and the collected delivery both start as byte-for-byte copies of the same
        // catalog.
        File.Copy(wine.Host(database), wine.Host(target + @"\catalog.sqlite"));
        File.Copy(wine.Host(database), wine.Host(collected + @"\catalog-final.sqlite"));
        var final = wine.Host(collected + @"\catalog-final.sqlite");
        // The delivery lists catalog-final.sqlite with the size and SHA-256 measured from the file
        // itself, so only the command-line digests differ between the import runs.
        File.WriteAllText(wine.Host(collected + @"\delivery.json"), JsonSerializer.Serialize(new
        {
            schema_version = "pelnoro.programmatic-delivery.v1", run_id = "pb-legacy-test-01",
            files = new[] { new { file_id = new string('0', 64), relative_path = "catalog-final.sqlite", bytes = new FileInfo(final).Length, sha256 = Hash(final) } },
            total_bytes = new FileInfo(final).Length, missing = Array.Empty<string>()
        }));
        var map = export + @"\baseline-map.json";
        // Hashed from the delivery file as written. Any later rewrite of delivery.json would stop
        // this digest from matching.
        var delivery = Hash(wine.Host(collected + @"\delivery.json"));
        // Each import run passes the same paths, and only the two expected digests vary between
        // calls.
        Task<(int Exit, string Out, string Err)> Import(string deliverySha, string mapSha) => wine.Run("--programmatic-legacy-import", "--target-root", target, "--collected", collected,
            "--baseline-map", map, "--delivery-sha256", deliverySha, "--baseline-map-sha256", mapSha);
        // A delivery or map digest other than the file's own is refused before any merge.
        (_, _, stderr) = await Import(new string('1', 64), Hash(wine.Host(map)));
        Assert.Contains("legacy_delivery_binding", stderr);
        (_, _, stderr) = await Import(delivery, new string('2', 64));
        Assert.Contains("legacy_map_binding", stderr);
        // After both refused imports the target catalog still hashes the same as the source
        // database, so neither refusal merged anything.
        Assert.Equal(Hash(wine.Host(database)), Hash(wine.Host(target + @"\catalog.sqlite")));
        (exit, stdout, stderr) = await Import(delivery, Hash(wine.Host(map)));
        Assert.True(exit == 0, stdout + stderr);
        var imported = JsonNode.Parse(stdout.Trim().Split('\n')[^1])!;
        Assert.Equal("imported_not_executed", (string?)imported["state"]); Assert.Equal("pb-legacy-test-01", (string?)imported["run_id"]);
        // The first accepted import is not a duplicate; the state imported_not_executed and the
        // run id come from delivery.json.
        Assert.False((bool)imported["duplicate"]!);
        // The same delivery again is a replay: the stored receipt comes back marked duplicate.
        (exit, stdout, _) = await Import(delivery, Hash(wine.Host(map)));
        // The replay succeeds, and the stored receipt it returns is flagged duplicate.
        Assert.True((bool)JsonNode.Parse(stdout.Trim().Split('\n')[^1])!["duplicate"]!);
    }

    [Fact]
    public async Task Programmatic_fixture_crawl_reads_each_seed_once_and_keeps_its_evidence()
    {
        const string Worktree = @"D:\Projects\CalbeNixYellowPages\.local\worktrees\pelnoro-deep-v1";
        // The fixture files are written through the host path. The job is given their D:\ paths.
        var fixtures = wine.Host(Worktree + @"\fixtures-crawl"); System.IO.Directory.CreateDirectory(fixtures);
        // One frozen seed; the manifest answers exactly that URL with a small HTML page.
        File.WriteAllText(Path.Combine(fixtures, "seeds.json"), """{"schema_version":"pelnoro.programmatic-seeds.v1","run_id":"x","seeds":[{"url":"https://example.com/tools/pdf","family":"directory_chain","root_seed_id":"seed-1"}]}""");
        File.WriteAllText(Path.Combine(fixtures, "manifest.json"), """{"schema_version":"pelnoro.programmatic-fixture-manifest.v1","seeds":[],"responses":[{"method":"GET","url":"https://example.com/tools/pdf","status":200,"body":"<html><head><title>PDF table tool</title></head><body><h1>PDF table tool</h1></body></html>","content_type":"text/html"}]}""");
        File.WriteAllText(Path.Combine(fixtures, "campaign.json"), "{}");
        var run = Offline + "crawl";
        // Fixture mode and transport read responses from the manifest instead of the network. The
        // 10-request and 5-seed budgets are above what one seed needs, so the run stops when it
        // has nothing left to fetch.
        var (exit, stdout, stderr) = await wine.Run("--programmatic-campaign-config", Worktree + @"\fixtures-crawl\campaign.json", "--programmatic-run-dir", run, "--programmatic-run-id", "crawl-1",
            "--programmatic-max-requests", "10", "--programmatic-max-response-bytes", "1048576", "--programmatic-max-document-bytes", "262144", "--programmatic-max-wall-seconds", "240",
            "--programmatic-max-host-requests", "5", "--programmatic-max-e2-requests", "0", "--programmatic-max-e2-bytes", "0", "--programmatic-max-seeds", "5",
            "--programmatic-mode", "offline_fixture", "--programmatic-lifecycle", "serial", "--programmatic-transport", "fixture",
            "--programmatic-frozen-seeds", Worktree + @"\fixtures-crawl\seeds.json", "--programmatic-fixture-manifest", Worktree + @"\fixtures-crawl\manifest.json");
        // Both checks are needed, because under Wine an unhandled exception can still end with
        // exit code 0.
        Assert.True(exit == 0 && !stderr.Contains("Unhandled exception"), stdout + stderr);
        var report = JsonNode.Parse(File.ReadAllText(wine.Host(run + @"\run-report.json")))!;
        Assert.Equal("completed", (string?)report["status"]); Assert.Equal("frontier_exhausted", (string?)report["stop_reason"]);
        // One request for the one seed, and zero external dispatches, because the fixture
        // transport answered it.
        Assert.Equal(1, (int)report["requests"]!); Assert.Equal(0, (int)report["external_dispatches"]!);
        // One content-addressed artifact and one receipt per request; the ledger hash is the hash
        // of the ledger as written.
        var artifact = Assert.Single(System.IO.Directory.GetFiles(wine.Host(run + @"\artifacts")));
        // The artifact's file name without its extension equals the SHA-256 of its bytes, which is
        // what content-addressed means here.
        Assert.Equal(Path.GetFileNameWithoutExtension(artifact), Hash(artifact));
        Assert.Single(System.IO.Directory.GetFiles(wine.Host(run + @"\http-receipts")));
        // The .sha256 file holds exactly the lowercase hex digest of the ledger bytes, with no
        // newline, since it is compared as read.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(wine.Host(run + @"\source-ledger.json")))), File.ReadAllText(wine.Host(run + @"\source-ledger.sha256")));
        // A second run into the same directory never rewrites the ledger.
        (_, _, stderr) = await wine.Run("--programmatic-campaign-config", Worktree + @"\fixtures-crawl\campaign.json", "--programmatic-run-dir", run, "--programmatic-run-id", "crawl-1",
            "--programmatic-max-requests", "10", "--programmatic-max-response-bytes", "1048576", "--programmatic-max-document-bytes", "262144", "--programmatic-max-wall-seconds", "240",
            "--programmatic-max-host-requests", "5", "--programmatic-max-e2-requests", "0", "--programmatic-max-e2-bytes", "0", "--programmatic-max-seeds", "5",
            "--programmatic-mode", "offline_fixture", "--programmatic-lifecycle", "serial", "--programmatic-transport", "fixture",
            "--programmatic-frozen-seeds", Worktree + @"\fixtures-crawl\seeds.json", "--programmatic-fixture-manifest", Worktree + @"\fixtures-crawl\manifest.json");
        // The rerun uses the same run directory and run id. Its refusal on standard error names
        // the ledger file.
        Assert.Contains("source-ledger.json", stderr);
    }

    [Fact]
    public async Task Programmatic_fixture_crawl_within_a_minute_keeps_a_sample_key_in_a_schema_default_redacted()
    {
        // Same kind of crawl as above, in its own fixtures and run folders.
        const string Worktree = @"D:\Projects\CalbeNixYellowPages\.local\worktrees\pelnoro-deep-v1";
        var fixtures = wine.Host(Worktree + @"\fixtures-short"); System.IO.Directory.CreateDirectory(fixtures);
        File.WriteAllText(Path.Combine(fixtures, "seeds.json"), """{"schema_version":"pelnoro.programmatic-seeds.v1","run_id":"x","seeds":[{"url":"https://example.com/tools.json","family":"directory_chain","root_seed_id":"seed-1"}]}""");
        // The single JSON response is a tool list whose input schema gives a string property a
        // default that begins with "sk-sample".
        File.WriteAllText(Path.Combine(fixtures, "manifest.json"), """{"schema_version":"pelnoro.programmatic-fixture-manifest.v1","seeds":[],"responses":[{"method":"GET","url":"https://example.com/tools.json","status":200,"body":"{\"tools\":[{\"name\":\"convert\",\"inputSchema\":{\"type\":\"object\",\"properties\":{\"format\":{\"type\":\"string\",\"default\":\"sk-sample0000000000\"}}}}]}","content_type":"application/json"}]}""");
        File.WriteAllText(Path.Combine(fixtures, "campaign.json"), "{}");
        var run = Offline + "short";
        // A wall limit under the two static partitions' 120 seconds each still completes.
        var (exit, stdout, stderr) = await wine.Run("--programmatic-campaign-config", Worktree + @"\fixtures-short\campaign.json", "--programmatic-run-dir", run, "--programmatic-run-id", "short-1",
            "--programmatic-max-requests", "10", "--programmatic-max-response-bytes", "1048576", "--programmatic-max-document-bytes", "262144", "--programmatic-max-wall-seconds", "60",
            "--programmatic-max-host-requests", "5", "--programmatic-max-e2-requests", "0", "--programmatic-max-e2-bytes", "0", "--programmatic-max-seeds", "5",
            "--programmatic-mode", "offline_fixture", "--programmatic-lifecycle", "serial", "--programmatic-transport", "fixture",
            "--programmatic-frozen-seeds", Worktree + @"\fixtures-short\seeds.json", "--programmatic-fixture-manifest", Worktree + @"\fixtures-short\manifest.json");
        Assert.True(exit == 0 && !stderr.Contains("Unhandled exception"), stdout + stderr);
        // Completed even though the wall limit is 60 seconds, which is below the partitions' 120
        // seconds each.
        Assert.Equal("completed", (string?)JsonNode.Parse(File.ReadAllText(wine.Host(run + @"\run-report.json")))!["status"]);
        // The one stored artifact must not contain the sample value from the schema default.
        Assert.DoesNotContain("sk-sample", File.ReadAllText(Assert.Single(System.IO.Directory.GetFiles(wine.Host(run + @"\artifacts")))));
    }

    [Fact]
    public async Task Programmatic_fixture_crawl_reads_a_crlf_text_and_a_json_that_repeats_a_name()
    {
        const string Worktree = @"D:\Projects\CalbeNixYellowPages\.local\worktrees\pelnoro-deep-v1";
        var fixtures = wine.Host(Worktree + @"\fixtures-parse"); System.IO.Directory.CreateDirectory(fixtures);
        // Two seeds: a JSON document and a plain-text one.
        File.WriteAllText(Path.Combine(fixtures, "seeds.json"), """{"schema_version":"pelnoro.programmatic-seeds.v1","run_id":"x","seeds":[{"url":"https://example.com/tool.json","family":"directory_chain","root_seed_id":"seed-1"},{"url":"https://example.com/tool.txt","family":"directory_chain","root_seed_id":"seed-2"}]}""");
        // The JSON body repeats the "name" key in its top-level object, and the text body ends its
        // lines with CR LF.
        File.WriteAllText(Path.Combine(fixtures, "manifest.json"), """{"schema_version":"pelnoro.programmatic-fixture-manifest.v1","seeds":[],"responses":[{"method":"GET","url":"https://example.com/tool.json","status":200,"body":"{\"name\":\"a\",\"name\":\"b\",\"description\":\"x\"}","content_type":"application/json"},{"method":"GET","url":"https://example.com/tool.txt","status":200,"body":"# PDF table tool\r\nTurns PDF tables into CSV, free plan included.\r\n","content_type":"text/plain"}]}""");
        File.WriteAllText(Path.Combine(fixtures, "campaign.json"), "{}");
        var run = Offline + "parse";
        var (exit, stdout, stderr) = await wine.Run("--programmatic-campaign-config", Worktree + @"\fixtures-parse\campaign.json", "--programmatic-run-dir", run, "--programmatic-run-id", "parse-1",
            "--programmatic-max-requests", "10", "--programmatic-max-response-bytes", "1048576", "--programmatic-max-document-bytes", "262144", "--programmatic-max-wall-seconds", "240",
            "--programmatic-max-host-requests", "5", "--programmatic-max-e2-requests", "0", "--programmatic-max-e2-bytes", "0", "--programmatic-max-seeds", "5",
            "--programmatic-mode", "offline_fixture", "--programmatic-lifecycle", "serial", "--programmatic-transport", "fixture",
            "--programmatic-frozen-seeds", Worktree + @"\fixtures-parse\seeds.json", "--programmatic-fixture-manifest", Worktree + @"\fixtures-parse\manifest.json");
        // A repeated name in the top-level object is read as one record, not an unhandled exception.
        Assert.True(exit == 0 && !stderr.Contains("Unhandled exception"), stdout + stderr);
        var report = JsonNode.Parse(File.ReadAllText(wine.Host(run + @"\run-report.json")))!;
        // Both seeds are processed, including the JSON with the repeated key.
        Assert.Equal("completed", (string?)report["status"]); Assert.Equal(2, (int)report["processed"]!);
        // A prose line ending in CR LF is the text source's description.
        using var db = new SqliteConnection("Data Source=" + wine.Host(run + @"\catalog.sqlite") + ";Pooling=False"); db.Open();
        // Joins every stored summary with '|', so the check below passes if any capability holds
        // the expected sentence. ExecuteScalar gives null when there is no row, and then the check
        // fails.
        using var summary = db.CreateCommand(); summary.CommandText = "SELECT group_concat(json_extract(body_json,'$.summary'),'|') FROM public_capabilities";
        // The sentence is matched without a trailing CR, so the line ending was stripped from the
        // description.
        Assert.Contains("Turns PDF tables into CSV, free plan included.", summary.ExecuteScalar() as string);
    }

    [Fact]
    public async Task Batch_task_template_verifies_and_a_changed_time_limit_is_refused()
    {
        var (exit, stdout, stderr) = await wine.Run("--programmatic-batch-template");
        Assert.True(exit == 0, stderr);
        var template = JsonNode.Parse(stdout.Trim().Split('\n')[^1])!;
        // The template comes out disabled and unapproved; the job only prints it.
        Assert.False((bool)template["authority"]!["enabled"]!); Assert.False((bool)template["budget"]!["approved"]!);
        var xml = (string)template["task_definition"]!;
        Assert.Contains("<ExecutionTimeLimit>PT900S</ExecutionTimeLimit>", xml);
        (exit, stdout, stderr) = await wine.Run("--programmatic-batch-verify-task", "--xml-base64", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(xml)));
        Assert.True(exit == 0, stderr);
        // The verify state says it checked the definition without performing any native operation.
        Assert.Equal("task_definition_verified_no_native_operation", (string?)JsonNode.Parse(stdout.Trim().Split('\n')[^1])!["state"]);
        // A one-second-longer limit, with nothing else changed, is enough to be refused.
        var longer = xml.Replace("PT900S", "PT901S");
        (_, _, stderr) = await wine.Run("--programmatic-batch-verify-task", "--xml-base64", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(longer)));
        Assert.Contains("batch_task_limit_or_arguments", stderr);
    }

    [Fact]
    public async Task Normal_capture_sources_hash_ignores_file_order_and_unlisted_urls_are_refused()
    {
        // The sources file sits at a fixed path in the offline worktree. Each call to Listed below
        // overwrites it.
        var file = wine.Host(@"D:\Projects\CalbeNixYellowPages\.local\worktrees\pelnoro-deep-v1\ops\pelnoro_capture_once\normal-capture-sources.json");
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        string[] sources = ["""{"url":"https://github.com/jsvine/pdfplumber","profile_id":"pdfplumber-python-extract-tables"}""", """{"url":"https://example.com/b","profile_id":"example-b"}"""];
        // Writes the two sources in the given order, runs the listing and returns its JSON.
        async Task<JsonNode> Listed(params string[] order)
        {
            File.WriteAllText(file, "{\"schema_version\":\"pelnoro.normal-capture-sources.v1\",\"sources\":[" + string.Join(",", order) + "]}");
            var (exit, stdout, stderr) = await wine.Run("--normal-capture-sources");
            Assert.True(exit == 0, stderr);
            return JsonNode.Parse(stdout.Trim().Split('\n')[^1])!;
        }
        var first = await Listed(sources[0], sources[1]); var second = await Listed(sources[1], sources[0]);
        // Listing the same two sources in reverse order gives the same configuration digest, so
        // the digest does not depend on file order.
        Assert.Equal((string?)first["source_configuration_sha256"], (string?)second["source_configuration_sha256"]);
        // Listing the sources dispatches nothing.
        Assert.Equal(0, (int)first["dispatched"]!);
        // This run still reads the file left by the last call, which lists the sources in reverse
        // order. The given URL is in neither entry.
        var (_, stdout, stderr) = await wine.Run("--normal-capture-sources", "--url", "https://example.com/not-listed");
        // The refusal surfaces as an unhandled ApiFault on standard error with the "Normal capture
        // scope is not verified" message.
        Assert.Contains("Unhandled exception. DaldeLio.ApiFault: Normal capture scope is not verified", stderr);
        // The refused run prints no selected_sources output.
        Assert.DoesNotContain("selected_sources", stdout);
    }
}
