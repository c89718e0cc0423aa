/*
 * Drives the /publish page in headless Chromium against a running site and checks each step
 * through the public API. It first creates an enrollment invitation with the program's own command
 * on the site's data directory. The page then makes an identity, registers it with that
 * invitation, publishes, changes availability, republishes with a price, reads the card back into
 * the form and withdraws it. Confirm clears the result, clicks one button, accepts the
 * confirmation dialog and waits for the result text.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;
using static Enterprise.Tests.DirectoryStartTests;

namespace Enterprise.Tests;

/// <summary>
/// The /publish page in headless Chromium against the site's start: publisher.js makes the browser's
/// identity, registers it with an invitation, publishes a card, updates its status, reads it back and
/// withdraws it, and the public API shows each step.
/// </summary>
public class DirectoryPublisherPageTests
{
    /// <summary>
    /// Serializes a string as a JSON literal so it can be embedded in script as data.
    /// </summary>
    static string Js(string value) => JsonSerializer.Serialize(value);
    /// <summary>
    /// Each pair sets the element of that name in #draft-form, and the snippets are joined into one
    /// script.
    /// </summary>
    static string Fill(params (string Name, string Value)[] fields) =>
        string.Concat(fields.Select(f => $"document.getElementById('draft-form').elements[{Js(f.Name)}].value = {Js(f.Value)};"));
    /// <summary>
    /// Unlike the other page tests' Shows, a missing element throws in the page here.
    /// </summary>
    static string Shows(string id, string text) => $"document.getElementById({Js(id)}).textContent.includes({Js(text)})";

    [Fact]
    public async Task Publish_page_registers_publishes_updates_reads_back_and_withdraws()
    {
        await using var site = new Site();
        await site.Ready();
        string invite = Path.Combine(site.Data, "studio.invite");
        // The command uses the same data directory and port as the running site, so it works on
        // the same database. Its file holds the text the page pastes in.
        var (exit, output) = await Run(Start(site.Data, site.Port, "--create-enrollment-invitation", "studio-a", invite));
        Assert.True(exit == 0, output);
        await using var page = await Chromium.Start();
        await page.Open($"http://127.0.0.1:{site.Port}/publish");
        // Before enrollment, the identity status shows the page's no-identity text.
        await page.Until(Shows("publisher-identity-status", "尚无发布身份"));
        await page.Eval(Fill(("provider_id", "studio-a")) + "document.getElementById('publisher-enroll').click()");
        await page.Until(Shows("publisher-identity-status", "studio-a"));
        await page.Eval($"document.getElementById('publisher-invitation').value = {Js(File.ReadAllText(invite))}; document.getElementById('publisher-register').click()");
        await page.Until(Shows("publisher-identity-status", "已登记"));
        await page.Eval(Fill(("service_id", "csv-count")) + "document.getElementById('publisher-read').click()");
        // Reading a service id that does not exist yet reports it as a new id.
        await page.Until(Shows("publisher-record-status", "新的服务标识"));

        async Task Confirm(string button, string done)
        {
            // Clearing the result first keeps an earlier result from satisfying the wait for this
            // action.
            await page.Eval($"document.getElementById('publisher-result').textContent = ''; document.getElementById({Js(button)}).click()");
            await page.Until("document.getElementById('publisher-confirmation').open");
            await page.Eval("document.getElementById('publisher-confirmation-accept').click()");
            await page.Until(Shows("publisher-result", done));
        }
        // Reads the card back from the public v1 API.
        async Task<JsonElement> Public() => await site.Http.GetFromJsonAsync<JsonElement>("/api/v1/services/csv-count");
        await page.Eval(Fill(("provider_name", "Studio A"), ("title", "CSV row count"), ("summary", "Counts the rows of a CSV table."), ("execution_provider", "Studio A"),
            ("inputs", "A CSV table"), ("outputs", "The row count"), ("limitations", "Up to 1 MB"), ("price_mode", "free"), ("data_policy", "Studio A only"), ("availability", "accepting")));
        await Confirm("publisher-submit", "已发布第 1 版");
        var published = await Public();
        Assert.Equal("CSV row count", published.GetProperty("card").GetProperty("title").GetString());
        Assert.Equal("accepting", published.GetProperty("effective_state").GetString());
        await page.Eval("document.getElementById('publisher-list-mine').click()");
        // The my-cards list shows the title followed by the id in full-width parentheses.
        await page.Until(Shows("publisher-my-cards", "CSV row count（csv-count）"));

        await page.Eval(Fill(("availability", "busy")));
        await Confirm("publisher-status-update", "接单状态已更新");
        // The status update alone is enough to turn the public effective_state to busy.
        Assert.Equal("busy", (await Public()).GetProperty("effective_state").GetString());
        // Changed terms go out as the card's next revision with the next pricing revision.
        await page.Eval(Fill(("price_mode", "fixed"), ("currency", "USD"), ("amount", "12.50")));
        await Confirm("publisher-submit", "已发布第 2 版");
        var pricing = (await Public()).GetProperty("card").GetProperty("pricing");
        // "12.50" USD becomes amount_minor 1250, and the pricing revision is 2 after the second
        // publish.
        Assert.Equal((2, 1250), (pricing.GetProperty("revision").GetInt32(), pricing.GetProperty("amount").GetProperty("amount_minor").GetInt32()));
        // The title is emptied and availability set to offline in the form only. The read must
        // bring back the stored title and busy, which proves the form is refilled from the server.
        await page.Eval(Fill(("title", ""), ("availability", "offline")) + "document.getElementById('publisher-read').click()");
        await page.Until("document.getElementById('draft-form').elements.title.value === 'CSV row count' && document.getElementById('draft-form').elements.availability.value === 'busy'");

        await Confirm("publisher-withdraw", "公告已撤回");
        // After withdrawal, the public read answers 410 Gone.
        Assert.Equal(HttpStatusCode.Gone, (await site.Http.GetAsync("/api/v1/services/csv-count")).StatusCode);
    }
}
