using System.Diagnostics;
using System.Net.WebSockets;
using System.Text.Json;
using Xunit;

namespace Enterprise.Tests;

/// <summary>
/// Debian's headless chromium driven over the DevTools protocol: open a page of a site the test
/// started and run script in it, as a visitor's browser would.
/// </summary>
sealed class Chromium : IAsyncDisposable
{
    readonly string profile = Directory.CreateTempSubdirectory("chromium-").FullName;
    readonly Process process;
    readonly ClientWebSocket socket = new();
    int next;

    Chromium() => process = Process.Start(new ProcessStartInfo("chromium", ["--headless", "--no-sandbox", "--disable-gpu", "--disable-background-networking",
        "--no-first-run", "--user-data-dir=" + profile, "--remote-debugging-port=0", "about:blank"]) { RedirectStandardError = true, RedirectStandardOutput = true })!;

    public static async Task<Chromium> Start()
    {
        var browser = new Chromium();
        browser.process.ErrorDataReceived += (_, _) => { }; browser.process.BeginErrorReadLine();
        string active = Path.Combine(browser.profile, "DevToolsActivePort");
        for (int i = 0; i < 150 && !File.Exists(active); i++) await Task.Delay(100);
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{File.ReadAllLines(active)[0]}") };
        using var targets = JsonDocument.Parse(await http.GetStringAsync("/json/list"));
        var page = targets.RootElement.EnumerateArray().First(t => t.GetProperty("type").GetString() == "page");
        await browser.socket.ConnectAsync(new Uri(page.GetProperty("webSocketDebuggerUrl").GetString()!), CancellationToken.None);
        return browser;
    }

    async Task<JsonElement> Send(string method, object parameters)
    {
        int id = ++next;
        await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { id, method, @params = parameters }), WebSocketMessageType.Text, true, CancellationToken.None);
        var buffer = new byte[65536];
        while (true)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult part;
            do { part = await socket.ReceiveAsync(buffer, CancellationToken.None); message.Write(buffer, 0, part.Count); } while (!part.EndOfMessage);
            var reply = JsonDocument.Parse(message.ToArray()).RootElement;
            if (reply.TryGetProperty("id", out var answered) && answered.GetInt32() == id) return reply.GetProperty("result");
        }
    }

    /// <summary>The value of a script expression in the page (a promise is awaited); a thrown error fails the test.</summary>
    public async Task<JsonElement> Eval(string expression)
    {
        var result = await Send("Runtime.evaluate", new { expression, awaitPromise = true, returnByValue = true });
        if (result.TryGetProperty("exceptionDetails", out var error)) throw new InvalidOperationException(error.ToString());
        return result.GetProperty("result").TryGetProperty("value", out var value) ? value.Clone() : default;
    }

    /// <summary>Opens the page and waits until it and its deferred scripts have loaded.</summary>
    public async Task Open(string url)
    {
        await Send("Page.navigate", new { url });
        await Until($"location.href === {JsonSerializer.Serialize(url)} && document.readyState === 'complete'");
    }

    /// <summary>Waits up to 15 seconds for a script expression to give a non-empty string or true; returns it.</summary>
    public async Task<string> Until(string expression)
    {
        for (int i = 0; i < 150; i++)
        {
            var value = (await Send("Runtime.evaluate", new { expression, returnByValue = true })).GetProperty("result");
            if (value.TryGetProperty("value", out var v) && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.String && v.GetString() != "")) return v.ToString();
            await Task.Delay(100);
        }
        Assert.Fail("the page did not reach: " + expression);
        return "";
    }

    public async ValueTask DisposeAsync()
    {
        socket.Dispose();
        if (!process.HasExited) process.Kill(true);
        await process.WaitForExitAsync(); process.Dispose();
        try { Directory.Delete(profile, true); } catch (IOException) { }
    }
}
