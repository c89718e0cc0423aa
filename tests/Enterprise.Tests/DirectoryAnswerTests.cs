/*
 * Builds one seeded directory site and asks it for task answers. The fixture runs the program's
 * maintenance job twice into a temporary database: first to create a card from a public source
 * with a deep profile, then to attach recipe contracts to that card. Only after both runs exit
 * does it start the site and wait until it is ready. All three tests share that site through the
 * class fixture, so they only read from it. Each test sends a query, sometimes with a task policy,
 * and checks how the one recipe is judged: full, partial or conflict, or refused for a stale
 * snapshot.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Enterprise.Tests;

/// <summary>
/// Task answers of the built CalbeNix.Directory: the program's own --deep-maintain job publishes one
/// card with a deep profile and a structured recipe into a temporary database, then the site starts
/// on it (child process, free loopback port) and answers /ai/resolve and /api/v1/resolve.
/// </summary>
public sealed class DirectoryAnswerSite : IAsyncLifetime
{
    /// <summary>
    /// Holds the plan files, directory.db and the report folder of both runs; DisposeAsync deletes
    /// it.
    /// </summary>
    public readonly string Data = Directory.CreateTempSubdirectory("directory-answer-").FullName;
    /// <summary>
    /// Chosen before any child starts, because Origin built from it is passed both as --base-url to
    /// the publish runs and as --urls to the site.
    /// </summary>
    public readonly int Port = DirectoryStartTests.FreePort();
    /// <summary>
    /// Stays null until InitializeAsync assigns it near its end, which is why DisposeAsync disposes
    /// it with ?.
    /// </summary>
    public HttpClient Http = null!;
    Process? site;
    string Origin => $"http://127.0.0.1:{Port}";

    /// <summary>
    /// Every child process is made by the shared helper from the same Data folder and Port; only
    /// the arguments differ.
    /// </summary>
    ProcessStartInfo Start(params string[] args) => DirectoryStartTests.Start(Data, Port, args);

    /// <summary>Runs one --deep-maintain plan and returns its JSON summary.</summary>
    async Task<JsonNode> Publish(string name, object item)
    {
        // The plan file is named after the run, so the "source" and "recipe" plans stay separate
        // files in Data.
        string plan = Path.Combine(Data, name + ".json");
        await File.WriteAllTextAsync(plan, JsonSerializer.Serialize(new { schema_version = "pelnoro.deep-publication.v1", items = new[] { item } }));
        using var p = Process.Start(Start("--deep-maintain", plan, "--database", Path.Combine(Data, "directory.db"), "--base-url", Origin, "--report-dir", Path.Combine(Data, "report"), "--limit", "1", "--apply"))!;
        // Both pipes are read while the child runs, so a child that fills one of them can't stall
        // while the test waits for it to exit.
        var output = p.StandardOutput.ReadToEndAsync(); var error = p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        // A nonzero exit fails the test and shows the child's stderr as the message.
        Assert.True(p.ExitCode == 0, await error);
        // The summary is JSON on stdout; InitializeAsync reads receipts[0].service_id from it.
        return JsonNode.Parse(await output)!;
    }

    /// <summary>
    /// Order matters here: the second plan needs the card id from the first, and the site starts
    /// only after both runs have finished.
    /// </summary>
    public async Task InitializeAsync()
    {
        // The evidence ev-1 is named by the claim below and by the step's evidenceRefs, and it
        // lists profile ocr-cli as covered.
        var evidence = new { evidence_id = "ev-1", evidence_type = "documentation", source_url = "https://example.org/ocr", locator = "#usage", excerpt = "Adds an OCR text layer to PDF files.", source_version = "1.0",
            content_sha256 = new string('a', 64), collected_at = "2026-12-01T00:00:00Z", profile_ids = new[] { "ocr-cli" }, covers = new[] { new { key = "operation", value = "ocr" } } };
        // The profile, recipe and revision ids here (ocr-cli, 1.0, ocr-pdf, 1) are the same ones
        // the anchor below points at.
        var profile = new { profile_id = "ocr-cli", component_version = "1.0", summary = "Command line OCR for PDF files.",
            claims = new[] { new { key = "operation", value = "ocr", conclusion = "supported", evidence_refs = new[] { "ev-1" } } },
            connection = new { entry = "ocrtool", protocol = "cli", authentication = "none", environment = new[] { "linux" }, pricing_status = "unknown", quota_status = "unknown" },
            recipe = new { recipe_id = "ocr-pdf", revision = 1, required_capabilities = Array.Empty<string>(), preconditions = Array.Empty<string>(), steps = new[] { "ocrtool in.pdf out.pdf" },
                input_contract = "pdf", output_contract = "pdf", validation = "exit code 0", failure_fallback = "none" } };
        // The same card object goes into both publications.
        var card = new { schema_version = "pelnoro.deep-card.v1", dictionary_version = "pelnoro.conditions.v1", card_version = 1, updated_at = "2026-12-01T00:00:00Z", review_state = "current", profiles = new[] { profile }, evidence = new[] { evidence } };
        // With service_id null and expected_version 0, this plan asks for a new card built from
        // the public source request.
        var created = await Publish("source", new { request_id = "answer-seed-depth", service_id = (string?)null, expected_version = 0,
            source_request = new { schema_version = "pelnoro.public-source.v1", request_id = "answer-seed-source", public_intake = true, source_url = "https://example.org/ocr" },
            source = new { url = "https://example.org/ocr", final_url = "https://example.org/ocr", status_code = 200, title = "OCR tool", description = "Adds an OCR text layer to PDF files.", checked_at = "2026-12-01T00:00:00Z", warnings = Array.Empty<string>() },
            deep_card = card });
        // The new card's id becomes both the anchor's card_id and the second plan's service_id.
        string id = created["receipts"]![0]!["service_id"]!.GetValue<string>();
        // The recipe binds version 3, the version this second publication gives the card.
        var anchor = new { card_id = id, card_version = 3, profile_id = "ocr-cli", component_version = "1.0", recipe_id = "ocr-pdf", recipe_revision = 1 };
        // Both sides of the step are pdf with fields_complete true; the input lists no fields, and
        // the output lists one required string field, text.
        object Io(object[] fields) => new { format = "pdf", schema_id = (string?)null, semantics = (string?)null, version = (string?)null, encoding = (string?)null, maximum_bytes = (long?)null, fields_complete = true, allow_additional_fields = (bool?)null, fields };
        // The step's invocation is what the tests' policies are matched against: caller tool
        // local_process, installation required, local execution for recipient self, no upload or
        // retention, and a cost of 0 EUR per task.
        var step = new Dictionary<string, object?>
        {
            ["stepId"] = "ocr", ["reference"] = anchor,
            ["invocation"] = new { mode = "cli", entry = "ocrtool", method = (string?)null, caller_tools = new[] { "local_process" }, installation_required = true, authentication = "none", regions = (string[]?)null,
                execution_location = "local", recipient = "self", upload_required = false, retains_data = false, accepts_private_data = true, cost = new { maximum_minor = 0, currency = "EUR", basis = "per_task" } },
            ["input"] = Io([]), ["output"] = Io([new { name = "text", type = "string", unit = (string?)null, required = true }]),
            ["retrieval"] = new { mode = "file", locator = "client_owned_output" }, ["successChecks"] = new[] { new { kind = "exit_code", expected = "0" } },
            ["alternatives"] = new[] { new { mode = "human_handoff", reasonCode = "ocr-failed" } }, ["evidenceRefs"] = new[] { "ev-1" }
        };
        // The recipe is stored with a policy that allows exactly what the step asks for.
        var policy = new { dataClass = "private", localOnly = true, allowUpload = false, allowRetention = false, allowedRecipients = new[] { "self" }, region = (string?)null, availableTools = new[] { "local_process" },
            authorizationKinds = (string[]?)null, allowInstallation = true, maximumCostMinor = 0, currency = "EUR" };
        // The plan states the card version it expects to find (2), and its recipe_contracts name
        // card_version 3, the same version the anchor names.
        await Publish("recipe", new { request_id = "answer-seed-recipe", service_id = id, expected_version = 2, source_request = (object?)null, source = (object?)null, deep_card = card,
            recipe_contracts = new { schema_version = "pelnoro.recipe-contracts.v1", card_version = 3, recipes = new[] { new { anchor, steps = new[] { step }, links = Array.Empty<object>(), policy } } } });
        site = Process.Start(Start("--urls", Origin))!;
        // The handlers do nothing, but reading both streams keeps the site's output pipes drained.
        site.OutputDataReceived += (_, _) => { }; site.ErrorDataReceived += (_, _) => { };
        site.BeginOutputReadLine(); site.BeginErrorReadLine();
        Http = new HttpClient { BaseAddress = new Uri(Origin) };
        await DirectoryStartTests.Ready(site, Http);
    }

    public async Task DisposeAsync()
    {
        // Kill(true) ends the whole process tree; the site is awaited before it is disposed.
        if (site is not null) { site.Kill(true); await site.WaitForExitAsync(); site.Dispose(); }
        Http?.Dispose();
        // A locked file only leaves the folder behind; any error other than IOException still
        // fails teardown.
        try { Directory.Delete(Data, true); } catch (IOException) { }
    }
}

/// <summary>
/// One DirectoryAnswerSite instance serves every test in this class.
/// </summary>
public class DirectoryAnswerTests(DirectoryAnswerSite site) : IClassFixture<DirectoryAnswerSite>
{
    /// <summary>
    /// Gives the &amp;task= parameter with its JSON escaped, so it is appended after q=.
    /// </summary>
    static string Task(string json) => "&task=" + Uri.EscapeDataString(json);
    async Task<JsonNode> Resolve(string query)
    {
        // Every caller expects 200 here; the refused case in
        // A_continuation_against_another_snapshot_is_refused calls the endpoint directly instead.
        var response = await site.Http.GetAsync("/api/v1/resolve?" + query);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }

    [Fact]
    public async Task Resolve_page_renders_the_task_answer_and_context_answers()
    {
        // No tools named: the step's caller tool stays unknown, so the card is partial and the
        // page explains the gap; a query nothing fits still renders the answer page.
        var page = await site.Http.GetAsync("/ai/resolve?q=ocr");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        string html = await page.Content.ReadAsStringAsync();
        Assert.Contains("部分可行，仍缺条件 · 1", html);
        Assert.Contains("缺少所需操作能力：运行本机程序", html);
        string none = await site.Http.GetStringAsync("/ai/resolve?q=" + Uri.EscapeDataString("汇率"));
        Assert.Contains("目前没有可推荐为满足全部约束的答案", none);
        // Even with an empty policy, the context endpoint lists the seeded profile first.
        var context = await site.Http.GetAsync("/api/v1/resolve/context?q=ocr" + Task("{\"policy\":{}}"));
        Assert.Equal(HttpStatusCode.OK, context.StatusCode);
        var body = JsonNode.Parse(await context.Content.ReadAsStringAsync())!;
        Assert.Equal("pelnoro.task-context.v1", body["schema"]!.GetValue<string>());
        Assert.Equal("ocr-cli", body["candidates"]![0]!["profile_id"]!.GetValue<string>());
    }

    [Fact]
    public async Task Task_policy_sorts_the_recipe_into_full_or_conflict()
    {
        // This policy allows each thing the step requires (tool, installation, zero cost in EUR,
        // recipient self, private local data), so the recipe is full with no gaps.
        var full = await Resolve("q=ocr" + Task("{\"policy\":{\"dataClass\":\"private\",\"localOnly\":true,\"allowUpload\":false,\"allowRetention\":false,\"allowedRecipients\":[\"self\"],\"availableTools\":[\"local_process\"],\"allowInstallation\":true,\"maximumCostMinor\":0,\"currency\":\"EUR\"}}"));
        Assert.Equal("full", full["state"]!.GetValue<string>());
        Assert.Empty(full["full"]!["items"]![0]!["gaps"]!.AsArray());
        // Installation is forbidden and the currency is USD against the step's EUR; the cost limit
        // of 5 is above the step's 0. The assertion below expects only the two codes, in this
        // order.
        var conflict = await Resolve("q=ocr" + Task("{\"policy\":{\"allowInstallation\":false,\"availableTools\":[\"local_process\"],\"maximumCostMinor\":5,\"currency\":\"USD\"}}"));
        Assert.Equal("conflict", conflict["state"]!.GetValue<string>());
        var codes = conflict["conflicts"]!["items"]![0]!["gaps"]!.AsArray().Select(g => g!["code"]!.GetValue<string>()).ToArray();
        Assert.Equal(["installation_forbidden", "currency_incompatible"], codes);
    }

    [Fact]
    public async Task A_continuation_against_another_snapshot_is_refused()
    {
        // A snapshot that differs from the site's current one is answered with 409 Conflict
        // instead of an answer.
        var response = await site.Http.GetAsync("/api/v1/resolve?q=ocr" + Task("{\"policy\":{}}") + "&snapshot=" + new string('b', 64));
        Assert.Equal(HttpStatusCode.Conflict, response.StatusCode);
        Assert.Contains("task_snapshot_changed", await response.Content.ReadAsStringAsync());
    }
}
