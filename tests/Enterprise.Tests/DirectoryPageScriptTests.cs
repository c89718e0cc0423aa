/*
 * Drives the site's own page scripts in headless Chromium while the site runs as a child process
 * with intent writing on and e-mail sign-in sent to a local mail stub. InitializeAsync starts the
 * stub, reads its port and starts the site with those settings before each test, and DisposeAsync
 * stops both afterwards. Each test opens a page and signs in through SignIn when it needs an
 * owner. It then alternates Eval, which runs script in the page, with Until, which waits for a
 * script condition to hold. Save returns the new card's id, which later steps look for in the page
 * and in the public API.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;
using static Enterprise.Tests.DirectoryStartTests;

namespace Enterprise.Tests;

/// <summary>
/// The pages' own scripts in headless Chromium against the site's start, with intent writing on and the e-mail
/// sign-in pointed at the Resend stand-in: the browser signs in through the account panel, then drives the
/// card editor, my space, the intent panel, the focus page and the image task form.
/// </summary>
public class DirectoryPageScriptTests : IAsyncLifetime
{
    /// <summary>
    /// The mail stub process. Its stdout gives its port on the first line, then one JSON line for
    /// each message the site sends, and SignIn reads those lines in order.
    /// </summary>
    Process mail = null!;
    Site site = null!;
    /// <summary>
    /// The site's own origin, built from the port the site was started on.
    /// </summary>
    string Origin => $"http://127.0.0.1:{site.Port}";
    /// <summary>
    /// Serializes a string as a JSON string literal, which is also a valid JavaScript string
    /// literal, so selectors and values that hold quotes are embedded as data and not as script.
    /// </summary>
    static string Js(string value) => JsonSerializer.Serialize(value);
    /// <summary>
    /// Optional chaining makes a missing element read as empty text. The condition is then false
    /// while the page is still building instead of throwing.
    /// </summary>
    static string Shows(string selector, string text) => $"(document.querySelector({Js(selector)})?.textContent ?? '').includes({Js(text)})";
    /// <summary>
    /// Unlike Shows, this throws in the page when the selector finds nothing.
    /// </summary>
    static string Click(string selector) => $"document.querySelector({Js(selector)}).click()";
    /// <summary>
    /// Assigns the value property only, which fires no input or change event, so callers dispatch
    /// those events where the page listens for them.
    /// </summary>
    static string Set(string selector, string value) => $"document.querySelector({Js(selector)}).value = {Js(value)}";
    // Every folded section open, so the controls a user reaches are in the page as shown.
    const string Unfold = "document.querySelectorAll('details').forEach(d => d.open = true)";

    public async Task InitializeAsync()
    {
        // The stub writes its port as its first line, so reading that line here also waits until
        // the stub is listening.
        mail = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { Path.Combine(Root, "stubs", "resend_email_stub.py") }, RedirectStandardOutput = true, UseShellExecute = false })!;
        string endpoint = $"http://127.0.0.1:{await mail.StandardOutput.ReadLineAsync()}/emails";
        // The settings callback edits the start info before the process starts, so these values
        // are in the site's environment from its first request.
        site = new Site(info =>
        {
            info.Environment["Intent__WritingEnabled"] = "true";
            info.Environment["IntentEmail__Endpoint"] = endpoint; info.Environment["IntentEmail__ApiKey"] = "re_stand_in";
            // A fresh 32-byte random key, written as hex, for each test run.
            info.Environment["IntentEmail__From"] = "signin@example.org"; info.Environment["IntentEmail__MacKey"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        });
        await site.Ready();
    }

    public async Task DisposeAsync()
    {
        // The site is stopped before the stub is killed.
        await site.DisposeAsync();
        mail.Kill(); mail.Dispose();
    }

    /// <summary>Signs this browser in with the account panel's e-mail code; exactly one message is sent.</summary>
    async Task SignIn(Chromium page)
    {
        // requestSubmit runs the form's validation and submit handlers, which a plain submit()
        // would skip.
        await page.Eval($"{Set("[data-account-email] [name=email]", "owner@example.org")}; document.querySelector('[data-account-email]').requestSubmit()");
        // Reads exactly one line, the message the begin request produced. A second sent message
        // would stay unread and be taken by the next read.
        using var sent = JsonDocument.Parse((await mail.StandardOutput.ReadLineAsync())!);
        // Takes the six digits after "code: " in the message text. With no match, the code is an
        // empty string.
        string code = Regex.Match(sent.RootElement.GetProperty("text").GetString()!, "code: ([0-9]{6})").Groups[1].Value;
        // The code form stays hidden until the page has the begin reply, so the code is not filled
        // in too early.
        await page.Until("!document.querySelector('[data-account-code]').hidden");
        await page.Eval($"{Set("[data-account-code] [name=code]", code)}; document.querySelector('[data-account-code]').requestSubmit()");
        // Sign-in is complete once the current-account area shows an id beginning with "acct-".
        await page.Until(Shows("[data-account-current]", "acct-"));
        // The workspace scripts share the account client the page loaded, so its sign-in form sends one request.
        Assert.Equal(1, (await page.Eval("performance.getEntriesByType('resource').filter(e => e.name.endsWith('/api/v1/account/email/begin')).length")).GetInt32());
    }

    async Task<string> Save(Chromium page, string type, string title)
    {
        // Waits for the principal select to be enabled before the draft is filled.
        await page.Until("!document.getElementById('intent-principal').disabled");
        // Setting values from script fires no input event, so one is dispatched on the form by
        // hand. This lets the page see the new fields before save is clicked.
        await page.Eval($"{Set("#intent-type", type)}; {Set("#intent-title", title)}; {Set("#intent-description", title + ", declared by its owner.")};" +
            "document.getElementById('intent-draft-form').dispatchEvent(new Event('input')); document.getElementById('intent-save').click()");
        // Accepts the version-1 save text in any of the three page languages.
        await page.Until(Shows("#intent-save-state", "v1") + " || " + Shows("#intent-save-state", "version 1") + " || " + Shows("#intent-save-state", "第 1 版"));
        // The card id is the first "intent-" followed by 32 hex digits in the save state text.
        return (await page.Eval("/intent-[0-9a-f]{32}/.exec(document.getElementById('intent-save-state').textContent)[0]")).GetString()!;
    }

    [Fact]
    public async Task Card_editor_checks_saves_publishes_pauses_and_deletes_an_owned_card()
    {
        await using var page = await Chromium.Start();
        await page.Open($"{Origin}/intent-cards");
        await SignIn(page);
        string id = await Save(page, "capability", "CSV row counting");
        await page.Eval(Click("#intent-check"));
        // "OK" in the result, together with a visible readable preview, means the check passed.
        await page.Until(Shows("#intent-result", "OK") + " && !document.getElementById('intent-readable-preview').hidden");
        await page.Eval(Click("#intent-prepare-public"));
        await page.Until("!document.getElementById('intent-public-review').hidden");
        // The confirmation is clicked first in the same script, so publish runs with it already
        // set.
        await page.Eval($"document.getElementById('intent-public-confirm').click(); {Click("#intent-publish")}");
        await page.Until(Shows("#intent-save-state", "public · published"));
        // Once published, the public services API returns the card with its title.
        var listed = await site.Http.GetFromJsonAsync<JsonElement>($"/api/services/{id}");
        Assert.Equal("CSV row counting", listed.GetProperty("card").GetProperty("title").GetString());
        await page.Eval(Click("#intent-pause"));
        await page.Until(Shows("#intent-save-state", "public · paused"));
        // Pausing takes the card out of the public API, so the same read answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await site.Http.GetAsync($"/api/services/{id}")).StatusCode);
        await page.Eval($"{Click("#intent-delete")}; {Click("#intent-delete-confirm")}");
        await page.Until(Shows("#intent-delete-result", id));
        await page.Eval(Click("#intent-delete-list"));
        // The deletion list must show the id and a state containing "1".
        await page.Until(Shows("#intent-delete-list-results", id) + " && " + Shows("#intent-delete-list-state", "1"));
    }

    [Fact]
    public async Task Space_lists_and_opens_owned_cards_and_drives_data_requests_research_matches_and_proposals()
    {
        await using var page = await Chromium.Start();
        await page.Open($"{Origin}/space");
        await SignIn(page);
        await page.Eval(Unfold);
        string id = await Save(page, "need", "Count my CSV rows");
        // The title is emptied first, so the wait below proves that opening the listed need filled
        // the editor again.
        await page.Eval($"{Set("#intent-title", "")}; {Click("#intent-needs-load")}");
        await page.Until(Shows("#intent-needs-items", "Count my CSV rows"));
        await page.Eval(Click("#intent-needs-items button"));
        await page.Until("document.getElementById('intent-title').value === 'Count my CSV rows'");

        await page.Eval($"{Set("[data-data-card-kind]", "need")}; {Click("[data-data-load]")}");
        // Loading gives two options, and index 1 below picks the second.
        await page.Until("document.querySelector('[data-data-target]').options.length === 2");
        // Setting selectedIndex fires no change event, so one is dispatched for the page's
        // listener before review and confirm are clicked.
        await page.Eval($"document.querySelector('[data-data-target]').selectedIndex = 1; document.querySelector('[data-data-target]').dispatchEvent(new Event('change')); {Click("[data-data-review]")}; {Click("[data-data-confirm]")}");
        await page.Until(Shows("[data-data-receipt]", $"delete card {id}"));
        await page.Eval(Click("[data-data-list]"));
        await page.Until(Shows("[data-data-list-results]", "pending"));

        await page.Eval($"{Set("[data-research-goal]", "Find an offline CSV row counter")}; {Click("[data-research-create]")}");
        await page.Until("!document.querySelector('[data-research-detail]').hidden && document.querySelector('[data-research-packet]').value.includes('Find an offline CSV row counter')");
        // One returned item with a client key, an action type and a source URL. The trace list
        // must then show that URL.
        await page.Eval($"{Set("[data-research-return]", JsonSerializer.Serialize(new { items = new[] { new { client_key = "a1", action_type = "source_discovered", source_url = "https://example.org/tools" } } }))}; {Click("[data-research-append]")}");
        await page.Until(Shows("[data-research-traces]", "https://example.org/tools"));
        await page.Eval($"{Set("[data-research-recipe]", "Search tool lists")}; {Click("[data-research-recipe-save]")}");
        await page.Until(Shows("[data-research-recipes]", "Search tool lists"));

        await page.Eval(Click("[data-feed-create]"));
        // A token longer than 20 characters means the feed was created.
        await page.Until("document.querySelector('[data-feed-token]').value.length > 20");
        await page.Eval($"{Click("[data-feed-close]")}; {Click("[data-match-refresh]")}");
        // Closing the feed clears the token field, and the match refresh must list match_events.
        await page.Until("document.querySelector('[data-feed-token]').value === '' && " + Shows("[data-match-results]", "match_events"));
        await page.Eval(Click("[data-proposal-refresh]"));
        // With no proposals, the status reads "0 / 0".
        await page.Until(Shows("[data-proposal-status]", "0 / 0"));
    }

    [Fact]
    public async Task Intent_panel_prepares_a_draft_reviews_an_ai_reply_and_searches_the_public_directory()
    {
        await using var page = await Chromium.Start();
        // This test runs without sign-in, on /about.
        await page.Open($"{Origin}/about");
        await page.Eval($"{Set("#intent-entry-text", "I count rows of CSV files")}; document.getElementById('intent-entry-bar').requestSubmit()");
        await page.Eval($"{Click("[data-intent-direction=provide]")}; {Click("#intent-guide-prepare")}");
        // Prepare copies the entry text into the draft's title.
        await page.Until("!document.getElementById('intent-entry-draft').hidden && document.getElementById('intent-title').value === 'I count rows of CSV files'");
        // A reply that is ready to discover, with one all-condition (input_format csv) and no
        // any-conditions.
        string reply = JsonSerializer.Serialize(new { status = "ready", action = "discover", summary = "CSV counters", parameters = new { query = "csv", all = new[] { new { key = "input_format", value = "csv" } }, any = Array.Empty<object>() } });
        await page.Eval($"{Unfold}; {Set("#intent-entry-ai-return", reply)}; {Click("#intent-entry-ai-review")}");
        // Review enables the prepare button once it accepts the reply.
        await page.Until("!document.getElementById('intent-entry-ai-prepare').disabled");
        await page.Eval(Click("#intent-entry-ai-prepare"));
        await page.Until(Shows("#intent-entry-condition-items", "input_format: csv"));
        // Ticks the first listed condition, then runs the first task action.
        await page.Eval("document.querySelector('#intent-entry-condition-items input').click(); document.querySelector('#intent-entry-task-actions button').click()");
        // The search status must name keyword_fallback, and the export button must be enabled.
        await page.Until(Shows("#intent-entry-status", "keyword_fallback") + " && !document.getElementById('intent-entry-export').disabled");
    }

    [Fact]
    public async Task Focus_page_rail_makes_an_owned_node_current_and_shows_its_details()
    {
        await using var page = await Chromium.Start();
        await page.Open($"{Origin}/intent-cards");
        await SignIn(page);
        await Save(page, "need", "Count my CSV rows");
        // Navigates through location.href, so the root page loads in the same browser session that
        // signed in.
        await page.Eval($"location.href = {Js(Origin + "/")}");
        // The rail has a button once the owned node is listed on the root page.
        await page.Until("location.pathname === '/' && document.querySelector('[data-focus-rail-items] button') !== null");
        await page.Eval(Click("[data-focus-rail-items] button"));
        await page.Until(Shows("[data-focus-status]", "Count my CSV rows"));
        await page.Eval(Click("[data-focus-open]"));
        // Opening must show the details with type, state, visibility and version, hide the welcome
        // and show publication "r1".
        await page.Until("document.querySelector('[data-focus-details]').open && " + Shows("[data-focus-detail-state]", "need · draft · private · v1") +
            " && document.querySelector('[data-focus-welcome]').hidden && " + Shows("[data-focus-detail-publication]", "r1"));
    }

    [Fact]
    public async Task Image_task_form_checks_the_image_and_searches_existing_records()
    {
        await using var page = await Chromium.Start();
        await page.Open($"{Origin}/tasks/image-delivery");
        // A 1x1 PNG handed to the file input as a user's choice would be.
        string png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC";
        // input.files takes only a FileList, so a DataTransfer builds one from a File made of the
        // decoded bytes. The doubled braces are literal braces in the interpolated string. The
        // change event makes the page read the file.
        await page.Eval($"const bytes = Uint8Array.from(atob({Js(png)}), c => c.charCodeAt(0)); const chosen = new DataTransfer(); chosen.items.add(new File([bytes], 'one.png', {{ type: 'image/png' }}));" +
            "const input = document.getElementById('image-task-file'); input.files = chosen.files; input.dispatchEvent(new Event('change'))");
        // The review button is enabled and the metadata shows the image's size.
        await page.Until("!document.querySelector('[data-image-review]').disabled && " + Shows("#image-task-file-metadata", "1 × 1"));
        await page.Eval("document.querySelector('#image-task-form form').requestSubmit()");
        // The request preview carries the PNG media type, and the query button is enabled.
        await page.Until(Shows("[data-image-request]", "\"media_type\": \"image/png\"") + " && !document.querySelector('[data-image-query]').disabled");
        await page.Eval(Click("[data-image-query]"));
        // The results are shown, and the status names not_covered.
        await page.Until("!document.querySelector('[data-image-results]').hidden && " + Shows("#image-task-status", "not_covered"));
    }
}
