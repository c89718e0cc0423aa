using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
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
    static string Js(string value) => JsonSerializer.Serialize(value);
    static string Fill(params (string Name, string Value)[] fields) =>
        string.Concat(fields.Select(f => $"document.getElementById('draft-form').elements[{Js(f.Name)}].value = {Js(f.Value)};"));
    static string Shows(string id, string text) => $"document.getElementById({Js(id)}).textContent.includes({Js(text)})";

    [Fact]
    public async Task Publish_page_registers_publishes_updates_reads_back_and_withdraws()
    {
        await using var site = new Site();
        await site.Ready();
        string invite = Path.Combine(site.Data, "studio.invite");
        var (exit, output) = await Run(Start(site.Data, site.Port, "--create-enrollment-invitation", "studio-a", invite));
        Assert.True(exit == 0, output);
        await using var page = await Chromium.Open($"http://127.0.0.1:{site.Port}/publish");
        await page.Until(Shows("publisher-identity-status", "尚无发布身份"));
        await page.Eval(Fill(("provider_id", "studio-a")) + "document.getElementById('publisher-enroll').click()");
        await page.Until(Shows("publisher-identity-status", "studio-a"));
        await page.Eval($"document.getElementById('publisher-invitation').value = {Js(File.ReadAllText(invite))}; document.getElementById('publisher-register').click()");
        await page.Until(Shows("publisher-identity-status", "已登记"));
        await page.Eval(Fill(("service_id", "csv-count")) + "document.getElementById('publisher-read').click()");
        await page.Until(Shows("publisher-record-status", "新的服务标识"));

        async Task Confirm(string button, string done)
        {
            await page.Eval($"document.getElementById('publisher-result').textContent = ''; document.getElementById({Js(button)}).click()");
            await page.Until("document.getElementById('publisher-confirmation').open");
            await page.Eval("document.getElementById('publisher-confirmation-accept').click()");
            await page.Until(Shows("publisher-result", done));
        }
        async Task<JsonElement> Public() => await site.Http.GetFromJsonAsync<JsonElement>("/api/v1/services/csv-count");
        await page.Eval(Fill(("provider_name", "Studio A"), ("title", "CSV row count"), ("summary", "Counts the rows of a CSV table."), ("execution_provider", "Studio A"),
            ("inputs", "A CSV table"), ("outputs", "The row count"), ("limitations", "Up to 1 MB"), ("price_mode", "free"), ("data_policy", "Studio A only"), ("availability", "accepting")));
        await Confirm("publisher-submit", "已发布第 1 版");
        var published = await Public();
        Assert.Equal("CSV row count", published.GetProperty("card").GetProperty("title").GetString());
        Assert.Equal("accepting", published.GetProperty("effective_state").GetString());
        await page.Eval("document.getElementById('publisher-list-mine').click()");
        await page.Until(Shows("publisher-my-cards", "CSV row count（csv-count）"));

        await page.Eval(Fill(("availability", "busy")));
        await Confirm("publisher-status-update", "接单状态已更新");
        Assert.Equal("busy", (await Public()).GetProperty("effective_state").GetString());
        // Changed terms go out as the card's next revision with the next pricing revision.
        await page.Eval(Fill(("price_mode", "fixed"), ("currency", "USD"), ("amount", "12.50")));
        await Confirm("publisher-submit", "已发布第 2 版");
        var pricing = (await Public()).GetProperty("card").GetProperty("pricing");
        Assert.Equal((2, 1250), (pricing.GetProperty("revision").GetInt32(), pricing.GetProperty("amount").GetProperty("amount_minor").GetInt32()));
        await page.Eval(Fill(("title", ""), ("availability", "offline")) + "document.getElementById('publisher-read').click()");
        await page.Until("document.getElementById('draft-form').elements.title.value === 'CSV row count' && document.getElementById('draft-form').elements.availability.value === 'busy'");

        await Confirm("publisher-withdraw", "公告已撤回");
        Assert.Equal(HttpStatusCode.Gone, (await site.Http.GetAsync("/api/v1/services/csv-count")).StatusCode);
    }

    /// <summary>Headless Chromium on one page, driven over the DevTools protocol (Runtime.evaluate).</summary>
    internal sealed class Chromium : IAsyncDisposable
    {
        readonly Process process;
        readonly ClientWebSocket socket = new();
        readonly string profile = Directory.CreateTempSubdirectory("chromium-").FullName;
        int next;

        Chromium(string url, TaskCompletionSource<string> devtools)
        {
            var info = new ProcessStartInfo(WineNode.Which("chromium") ?? throw new InvalidOperationException("chromium is not installed (apt-get install -y chromium)"))
                { RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var a in new[] { "--headless", "--no-sandbox", "--disable-gpu", "--disable-background-networking", "--no-first-run", "--user-data-dir=" + profile, "--remote-debugging-port=0", url })
                info.ArgumentList.Add(a);
            process = Process.Start(info)!;
            process.OutputDataReceived += (_, _) => { };
            process.ErrorDataReceived += (_, e) => { if (e.Data?.StartsWith("DevTools listening on ", StringComparison.Ordinal) == true) devtools.TrySetResult(new Uri(e.Data[22..]).Authority); };
            process.BeginOutputReadLine(); process.BeginErrorReadLine();
        }

        public static async Task<Chromium> Open(string url)
        {
            var devtools = new TaskCompletionSource<string>();
            var browser = new Chromium(url, devtools);
            string authority = await devtools.Task.WaitAsync(TimeSpan.FromSeconds(30));
            using var http = new HttpClient();
            var targets = await http.GetFromJsonAsync<JsonElement>($"http://{authority}/json/list");
            await browser.socket.ConnectAsync(new Uri(targets.EnumerateArray().First(t => t.GetProperty("type").GetString() == "page").GetProperty("webSocketDebuggerUrl").GetString()!), default);
            await browser.Until("document.readyState === 'complete' && location.protocol === 'http:'");
            return browser;
        }

        /// <summary>The value of an expression (a promise is awaited); a thrown error fails the test.</summary>
        public async Task<JsonElement> Eval(string expression)
        {
            int id = ++next;
            await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { id, method = "Runtime.evaluate", @params = new { expression, awaitPromise = true, returnByValue = true } }),
                WebSocketMessageType.Text, true, default);
            var buffer = new byte[65536];
            while (true)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult part;
                do { part = await socket.ReceiveAsync(buffer, default); message.Write(buffer, 0, part.Count); } while (!part.EndOfMessage);
                using var answer = JsonDocument.Parse(message.ToArray());
                if (!answer.RootElement.TryGetProperty("id", out var got) || got.GetInt32() != id) continue;
                var result = answer.RootElement.GetProperty("result");
                if (result.TryGetProperty("exceptionDetails", out var error)) throw new InvalidOperationException(error.ToString());
                return result.GetProperty("result").TryGetProperty("value", out var value) ? value.Clone() : default;
            }
        }

        public async Task Until(string condition)
        {
            for (int i = 0; i < 150; i++)
            {
                if ((await Eval(condition)).ValueKind == JsonValueKind.True) return;
                await Task.Delay(100);
            }
            Assert.Fail("the page never showed: " + condition + "\n" + await Eval("document.getElementById('publisher-workspace')?.innerText"));
        }

        public async ValueTask DisposeAsync()
        {
            socket.Dispose();
            if (!process.HasExited) process.Kill(true);
            await process.WaitForExitAsync(); process.Dispose();
            try { Directory.Delete(profile, true); } catch (IOException) { }
        }
    }
}
