/*
 * Starts a fresh site for each test with public contributions and the local catalog editor
 * switched on, plus one more flag where a test needs it. The tests then drive it the way outside
 * clients would: JSON posts, MCP JSON-RPC, the server-rendered /contribute form, and a headless
 * browser filling the capability and feedback forms. Tests that need a public card first make one
 * through the editor helpers. Background workers handle submissions after the request returns, so
 * tests poll the status for up to about 20 seconds before asserting the final state.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using DaldeLio;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Enterprise.Tests;

/// <summary>
/// The public contribution surface from the site's start with Directory__PublicContributionsEnabled
/// (and the local catalog editor, which makes the public card the contributions are about).
/// </summary>
public class DirectoryContributionTests
{
    /// <summary>
    /// The extra setting names one more environment variable, which is set to "true" next to the
    /// two fixed flags.
    /// </summary>
    static DirectoryStartTests.Site Site(string? setting = null) => new(info =>
    {
        info.Environment["Directory__PublicContributionsEnabled"] = "true"; info.Environment["Catalog__LocalEditorEnabled"] = "true";
        if (setting is not null) info.Environment[setting] = "true";
    });
    static async Task<JsonElement> Read(HttpClient http, string path) => JsonDocument.Parse(await http.GetStringAsync(path)).RootElement;
    /// <summary>
    /// The body is serialized by the shared JsonContent helper.
    /// </summary>
    static Task<HttpResponseMessage> Post(HttpClient http, string path, object body) => http.PostAsync(path, DirectoryStartTests.JsonContent(body));
    static async Task<JsonElement> Body(HttpResponseMessage response) => JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    [Fact]
    public async Task A_source_in_each_mode_reads_back_and_the_worker_records_the_failed_fetch()
    {
        await using var site = Site();
        await site.Ready();
        // The .invalid host can never resolve; this public source is accepted with 202 and handed
        // to the worker.
        var source = await Post(site.Http, "/api/v1/contributions/sources", new { schema_version = "pelnoro.public-source.v1", request_id = "source-0001", public_intake = true, source_url = "https://tool.example.invalid/" });
        Assert.Equal(HttpStatusCode.Accepted, source.StatusCode);
        // A source lead is answered with 201, and its status_url reads pending_review.
        var lead = await Post(site.Http, "/api/v1/contributions/sources", new { schema_version = "pelnoro.source-lead.v1", request_id = "lead-0001", source_url = "https://lead.example.invalid/" });
        Assert.Equal(HttpStatusCode.Created, lead.StatusCode);
        Assert.Equal("pending_review", (await Read(site.Http, (await Body(lead)).GetProperty("status_url").GetString()!)).GetProperty("status").GetString());
        // There is no internet here: the worker's read fails and the receipt records it.
        string status = "processing";
        // Polls at most 100 times at 200 ms while the status is still processing; if it is still
        // processing after that, the assertion on failed below fails the test.
        for (int i = 0; i < 100 && status == "processing"; i++, await Task.Delay(200))
            status = (await Read(site.Http, "/api/v1/contributions/by-request/source-0001")).GetProperty("status").GetString()!;
        var failed = await Read(site.Http, "/api/v1/contributions/by-request/source-0001");
        Assert.Equal("failed", failed.GetProperty("status").GetString());
        Assert.Equal("source_fetch_failed", failed.GetProperty("error_code").GetString());
    }

    [Fact]
    public async Task Mcp_lists_the_contribution_tools_and_the_gap_it_submits_is_reviewed_by_the_gap_worker()
    {
        await using var site = Site();
        await site.Ready();
        // Makes a public card through the local editor; its id is the subject of the gap.
        string id = await DirectoryStartTests.Listing(await DirectoryStartTests.Editor(site));
        // Sends JSON-RPC with id 1; a tools/list result is returned as it is, while a tools/call
        // result is the JSON parsed from the text of its first content item.
        async Task<JsonElement> Mcp(string method, object? parameters = null)
        {
            var reply = (await Body(await Post(site.Http, "/mcp", new { jsonrpc = "2.0", id = 1, method, @params = parameters }))).GetProperty("result");
            return method == "tools/list" ? reply : JsonDocument.Parse(reply.GetProperty("content")[0].GetProperty("text").GetString()!).RootElement;
        }
        var tools = (await Mcp("tools/list")).GetProperty("tools").EnumerateArray().Select(t => t.GetProperty("name").GetString()!).ToHashSet();
        // The server may list more tools than the discovery names; each discovery name must be
        // among them.
        Assert.Subset(tools, PublicContributionDiscovery.ToolNames.ToHashSet());
        var gap = await Mcp("tools/call", new { name = "submit_public_gap", arguments = new { schema_version = "pelnoro.public-gap.v1", request_id = "gap-0001-mcp", public_intake = true,
            subject = new { card_id = id, card_version = 1, profile = (object?)null }, code = "deep_profile_not_covered", condition_key = (string?)null, evidence_ids = Array.Empty<string>() } });
        Assert.Equal("received", gap.GetProperty("status").GetString());
        // The card has no deep profile and the cache no evidence: the review ends with an unknown result.
        var read = gap;
        // Polls the status tool until it reports checked, at most 100 times.
        for (int i = 0; i < 100 && read.GetProperty("status").GetString() != "checked"; i++, await Task.Delay(200))
            read = await Mcp("tools/call", new { name = "get_contribution_status", arguments = new { request_id = "gap-0001-mcp" } });
        Assert.Equal(gap.GetProperty("contribution_id").GetString(), read.GetProperty("contribution_id").GetString());
        Assert.Equal("cached_evidence_unavailable", read.GetProperty("processing_result").GetProperty("reason_code").GetString());
    }

    [Fact]
    public async Task Contribute_takes_a_url_and_shows_its_status_page()
    {
        await using var site = Site();
        await site.Ready();
        string form = await site.Http.GetStringAsync("/contribute");
        // Reads a hidden field's value from the form HTML by its name; a field that is not there
        // gives an empty value.
        KeyValuePair<string, string> Field(string name) => new(name, Regex.Match(form, $"name='{name}' value='([^']*)'").Groups[1].Value);
        // Without the page's anti-forgery token the form is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await site.Http.PostAsync("/contribute", new FormUrlEncodedContent([Field("request_id"), new("source_url", "https://page.example.invalid/")]))).StatusCode);
        // RequestMessage holds the last request sent, so after HttpClient follows a redirect its
        // path is the status page checked below.
        var response = await site.Http.PostAsync("/contribute", new FormUrlEncodedContent([Field("__RequestVerificationToken"), Field("schema_version"), Field("request_id"),
            Field("public_intake"), new("source_url", "https://page.example.invalid/")]));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        string contribution = Regex.Match(response.RequestMessage!.RequestUri!.AbsolutePath, "^/zh/contributions/(contribution-[0-9a-f]+)$").Groups[1].Value;
        Assert.Contains(contribution, await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Capability_forms_and_the_feedback_form_submit_from_a_browser()
    {
        // Feedback writing is enabled only for this test.
        await using var site = Site("Directory__FeedbackWritingEnabled");
        await site.Ready();
        // The browser can't use HttpClient's base address, so every page is opened by its absolute
        // origin.
        string id = await DirectoryStartTests.Listing(await DirectoryStartTests.Editor(site)), origin = $"http://127.0.0.1:{site.Port}";
        await using var browser = await Chromium.Start();
        await browser.Open($"{origin}/capabilities/{id}");
        // Each form is filled; ticking the consent box enables its submit; the receipt shows with its status link.
        foreach (var (kind, fill) in new[] {
            ("correction", "f.summary.value = 'A sourced summary'; f.source_urls.value = 'https://example.org/source'; f.reason.value = 'The source says so';"),
            ("observation", "f.occurred_at.value = '2026-01-01T10:00'; f.environment.value = 'Debian 12'; f.input_category.value = 'none'; f.checks_performed.value = 'opened it';") })
        {
            string form = $"document.querySelector(\"form[data-public-contribution-form='{kind}']\")";
            // The script returns true only if the submit button was disabled before the consent
            // box was clicked and enabled after it; the submit is clicked in both cases.
            Assert.True((await browser.Eval($"(() => {{ const f = {form}, b = f.querySelector('button'); f.closest('details').open = true; {fill} const before = b.disabled; " +
                "f.public_intake.click(); const after = b.disabled; b.click(); return before && !after; })()")).GetBoolean());
            // The ?? '' keeps the value empty until the receipt link appears, so Until keeps
            // waiting.
            string link = await browser.Until($"{form}.querySelector('[data-contribution-result] a')?.getAttribute('href') ?? ''");
            Assert.Matches("^/(en|zh)/contributions/contribution-[0-9a-f]+$", link);
            // The link is relative and resolves against HttpClient's base address.
            Assert.Equal(HttpStatusCode.OK, (await site.Http.GetAsync(link)).StatusCode);
        }
        await browser.Open($"{origin}/feedback");
        await browser.Eval("(() => { const f = document.getElementById('feedback-form'); f.elements.content.value = 'A kind word'; f.querySelector('button').click(); return true; })()");
        Assert.Equal("已收到，审核后公开。", await browser.Until("document.getElementById('feedback-result').textContent"));
        // Without pooling, disposing the connection really closes the database file.
        using var db = new SqliteConnection($"Data Source={Path.Combine(site.Data, "directory.db")};Pooling=False");
        db.Open();
        using var stored = db.CreateCommand();
        stored.CommandText = "SELECT content FROM site_feedback";
        // ExecuteScalar gives the first column of the first row, so the sent feedback must be the
        // first stored row.
        Assert.Equal("A kind word", stored.ExecuteScalar());
    }
}
