/*
 * Exercises the node's work store, lifecycle, backups and order flow through one-shot commands and
 * through a long-running serve process on loopback port 18170. Unlike the storage tests, Ok and
 * Fails parse the whole of stdout as one JSON document. The serve tests follow a fixed order:
 * init, pair, start serve, wait until capabilities report this node, upload an object, quote,
 * record a grant, then accept. Queue commands run only after serve has been disposed. Every POST
 * carries an Idempotency-Key and asserts the expected status. ServeProcess gathers serve's output
 * for failure messages and kills the process tree when disposed.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Enterprise.Tests;

/// <summary>
/// The node's work, lifecycle, storage and order jobs, run through CalbeNix.Node.exe
/// under Wine on a freshly initialized root.
/// </summary>
[Collection("wine-node")]
public sealed class NodeWorkTests(WineNode wine)
{
    /// <summary>
    /// Each call makes a new root under a "work" path. Init must succeed, and the Windows path is
    /// returned for later commands.
    /// </summary>
    string Init()
    {
        var root = wine.NewWindowsPath("work");
        var init = wine.Node(["init", "--data-root", root]);
        Assert.True(init.ExitCode == 0, init.Stdout + init.Stderr);
        return root;
    }

    /// <summary>
    /// Any extra text on stdout besides the JSON result would make the parse fail.
    /// </summary>
    JsonNode Ok(params string[] args)
    {
        var run = wine.Node(args);
        Assert.True(run.ExitCode == 0, string.Join(' ', args) + ": " + run.Stdout + run.Stderr);
        return JsonNode.Parse(run.Stdout)!;
    }

    /// <summary>
    /// Any nonzero exit is accepted, but stdout must still hold a JSON error body.
    /// </summary>
    JsonNode Fails(params string[] args)
    {
        var run = wine.Node(args);
        Assert.True(run.ExitCode != 0, string.Join(' ', args) + " should fail: " + run.Stdout);
        return JsonNode.Parse(run.Stdout)!;
    }

    [Fact]
    public void WorkInspectCountsAnEmptyStore()
    {
        var summary = Ok("work-inspect", "--data-root", Init());
        Assert.Equal(0, (long)summary["orders"]!);
        Assert.Equal(0, (long)summary["queued"]!);
        Assert.Equal(0, (long)summary["active_slots"]!);
    }

    [Fact]
    public void LifecycleStatusReportsAnOpenNode()
    {
        var status = Ok("lifecycle-status", "--data-root", Init());
        Assert.False((bool)status["paused"]!);
        // A fresh node is open, yet it still lists pausing admission and dispatch among its
        // required actions.
        Assert.Contains("pause_admission_and_dispatch", status["required_actions"]!.AsArray().Select(a => (string)a!));
    }

    [Fact]
    public void PauseAndResumeMoveTheRevision()
    {
        var root = Init();
        var paused = Ok("node-pause", "--data-root", root);
        Assert.True((bool)paused["paused"]!);
        Assert.True((bool)paused["exit_preflight_clear"]!);
        // Pausing twice changes nothing, so the revision stays.
        Assert.Equal((long)paused["revision"]!, (long)Ok("node-pause", "--data-root", root)["revision"]!);
        var resumed = Ok("node-resume", "--data-root", root);
        Assert.False((bool)resumed["paused"]!);
        // For example, if the first pause yields revision r, the repeated pause still reports r
        // and resume reports r + 1.
        Assert.Equal((long)paused["revision"]! + 1, (long)resumed["revision"]!);
    }

    [Fact]
    public void StorageInspectShowsDefaultLimitsAndNoObjects()
    {
        var storage = Ok("storage-inspect", "--data-root", Init());
        Assert.Equal(0, (long)storage["objects"]!);
        Assert.Equal(0, (long)storage["reserved_objects"]!);
        // Only a lower bound is checked: at least one backup must be allowed.
        Assert.True((long)storage["limits"]!["max_backup_count"]! >= 1);
    }

    [Fact]
    public void BackupIsVerifiedAndForeignReferencesAreRefused()
    {
        var root = Init();
        var backup = Ok("node-backup", "--data-root", root);
        var reference = (string)backup["relative_file"]!;
        // A backup is named by 32 hex characters inside the backups folder.
        Assert.Matches("^backups/[0-9a-f]{32}\\.db$", reference);
        var verified = Ok("verify-node-backup", "--data-root", root, "--relative-file", reference);
        Assert.Equal(reference, (string)verified["relative_file"]!);
        // A backup of a fresh store verifies with zero orders.
        Assert.Equal(0, (long)verified["orders"]!);
        // Only random names in the fixed backup folder are read; a path out of it is refused.
        Assert.Equal("invalid_backup_reference",
            (string)Fails("verify-node-backup", "--data-root", root, "--relative-file", "backups/../node.db")["code"]!);
    }

    [Fact]
    public async Task ServeQuotesAndOrdersForAPairedPrincipal()
    {
        var root = Init();
        var (node, token) = Pair(root);
        using var serve = Serve(root);
        // Connect returns only once capabilities report this root's node id, so later requests
        // reach the right node.
        using var http = await Connect(serve, node, token);
        var objectId = await Upload(http);
        var quoteBody = QuoteBody(objectId);
        var quote = await Post(http, "/node/v1/quotes", "quote-0001", quoteBody, HttpStatusCode.Created);
        var terms = quote["terms"]!;
        Assert.Equal(objectId, (string)terms["input_ref"]!);
        // The node names itself as the execution provider in the quote terms.
        Assert.Equal(node, (string)terms["execution_provider_id"]!);
        // The same request key returns the stored quote rather than a second one.
        var again = await Post(http, "/node/v1/quotes", "quote-0001", quoteBody, HttpStatusCode.Created);
        Assert.Equal((string)terms["quote_id"]!, (string)again["terms"]!["quote_id"]!);

        Grant(root, node, objectId);
        // The grant must be recorded before acceptance because Accept names grant-buyer-one.
        var accept = Accept(quote);
        var order = await Post(http, "/node/v1/orders", "order-0001", accept, HttpStatusCode.Accepted);
        Assert.Equal("queued", (string)order["status"]!);
        // A first acceptance answers 202 with replayed false; the replay below answers 200
        // instead.
        Assert.False((bool)order["replayed"]!);
        var orderId = (string)order["order_id"]!;
        // Replaying the request key answers with the original order.
        var replay = await Post(http, "/node/v1/orders", "order-0001", accept, HttpStatusCode.OK);
        Assert.Equal(orderId, (string)replay["order_id"]!);
        // A quote is accepted once; another request key for it is a conflict.
        var second = await Post(http, "/node/v1/orders", "order-0002", accept, HttpStatusCode.Conflict);
        Assert.Equal("quote_already_accepted", (string)second["code"]!);

        var receipt = JsonNode.Parse(await http.GetStringAsync("/node/v1/orders/" + orderId))!;
        Assert.Equal("queued", (string)receipt["execution_state"]!);
        // The quote's zero cap together with the "free" payment option gives free payment mode.
        Assert.Equal("free", (string)receipt["payment"]!["mode"]!);
        // An earlier request can be looked up by its key and operation; an unknown key answers
        // 404.
        var lookup = JsonNode.Parse(await http.GetStringAsync("/node/v1/requests/order-0001?operation=accept_quote"))!;
        Assert.Equal(orderId, (string)lookup["order_id"]!);
        Assert.Equal(HttpStatusCode.NotFound,
            (await http.GetAsync("/node/v1/requests/order-9999?operation=accept_quote")).StatusCode);

        // While paused the node takes no new quotes, but the original order stays readable.
        Ok("node-pause", "--data-root", root);
        // A paused node answers new quotes with 503 and the code node_paused.
        var paused = await Post(http, "/node/v1/quotes", "quote-0002", quoteBody, HttpStatusCode.ServiceUnavailable);
        Assert.Equal("node_paused", (string)paused["code"]!);
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/node/v1/orders/" + orderId)).StatusCode);
    }

    [Fact]
    public async Task QueuedTaskIsPreparedReleasedAndRejectedOnceItsBuyerIsRevoked()
    {
        var root = Init();
        var (node, token) = Pair(root);
        // The task id is captured inside the using block so serve is already killed before the
        // queue commands run.
        string task;
        using (var serve = Serve(root))
        {
            using var http = await Connect(serve, node, token);
            var objectId = await Upload(http);
            var quote = await Post(http, "/node/v1/quotes", "quote-0001", QuoteBody(objectId), HttpStatusCode.Created);
            Grant(root, node, objectId);
            task = (string)(await Post(http, "/node/v1/orders", "order-0001", Accept(quote), HttpStatusCode.Accepted))["task_id"]!;
        }
        // The test queue takes the controller lock, so it runs once serve has stopped.
        var prepared = Ok("queue-prepare", "--data-root", root)["prepared"]!;
        Assert.Equal(task, (string)prepared["task_id"]!);
        // Preparing moves the one task from queued to starting, and recovery releases it back to
        // queued.
        Assert.Equal(1, (long)Ok("work-inspect", "--data-root", root)["starting"]!);
        Assert.Equal(1, (long)Ok("queue-recover", "--data-root", root)["released"]!);
        Assert.Equal(1, (long)Ok("work-inspect", "--data-root", root)["queued"]!);
        // A buyer revoked after ordering can no longer authorize a start: the task is rejected and
        // its hold released instead of being prepared.
        Ok("revoke-principal", "--data-root", root, "--principal", "buyer-one");
        // Once buyer-one is revoked, preparing returns no task and both counts fall to zero.
        Assert.Null(Ok("queue-prepare", "--data-root", root)["prepared"]);
        var work = Ok("work-inspect", "--data-root", root);
        Assert.Equal(0, (long)work["queued"]!);
        Assert.Equal(0, (long)work["starting"]!);
    }

    /// <summary>
    /// Pairs buyer-one before serve starts: a node command started next to a starting serve may
    /// launch the prefix's wineserver, which then keeps that command's output open for as long as
    /// serve runs.
    /// </summary>
    (string Node, string Token) Pair(string root)
    {
        // The node id is read before serve starts so Connect can tell this node apart from any
        // other on the port.
        var node = (string)Ok("inspect", "--data-root", root)["node_id"]!;
        var delivery = Ok("pair", "--data-root", root, "--principal", "buyer-one");
        // The delivery file may be reported with backslashes, so they are turned into slashes
        // before the host path is read.
        return (node, File.ReadAllText(Path.Combine(wine.HostPath(root), ((string)delivery["relative_delivery_file"]!).Replace('\\', '/'))));
    }

    /// <summary>Waits until this root's node (not another program on the fixed port) answers.</summary>
    static async Task<HttpClient> Connect(ServeProcess serve, string node, string token)
    {
        // Each request may take up to 30 seconds, and the bearer token from pairing goes on every
        // request.
        var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:18170"), Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Polls every 500 ms for up to 90 seconds. Connection errors and timeouts are swallowed
        // only before the deadline; after it they propagate. A success from a different node id
        // falls through and polling continues.
        for (var deadline = DateTime.UtcNow.AddSeconds(90); ; await Task.Delay(500))
        {
            try
            {
                using var response = await http.GetAsync("/node/v1/capabilities");
                if (response.IsSuccessStatusCode
                    && (string?)JsonNode.Parse(await response.Content.ReadAsStringAsync())?["node_id"] == node) return http;
            }
            catch (HttpRequestException) when (DateTime.UtcNow < deadline) { }
            catch (TaskCanceledException) when (DateTime.UtcNow < deadline) { }
            // The wait also fails at once if serve has exited, and the message includes everything
            // serve printed.
            Assert.True(DateTime.UtcNow < deadline && !serve.Exited,
                "serve of " + node + " did not answer on 127.0.0.1:18170: " + serve.Output);
        }
    }

    static async Task<string> Upload(HttpClient http)
    {
        // The input is a two-row JSON array. Its digest is the lowercase hex SHA-256 of exactly
        // the bytes sent.
        var input = Encoding.UTF8.GetBytes("[{\"name\":\"a\"},{\"name\":\"b\"}]");
        var uploaded = await Post(http, "/node/v1/objects", "input-0001", new
        {
            contract_version = "1.1", media_type = "application/json",
            content_base64 = Convert.ToBase64String(input), sha256 = Convert.ToHexStringLower(SHA256.HashData(input))
        }, HttpStatusCode.Created);
        return (string)uploaded["object_id"]!;
    }

    /// <summary>
    /// The zero-amount USD cap matches the grant's maximum of 0 minor units.
    /// </summary>
    static object QuoteBody(string objectId) => new
    {
        contract_version = "1.1", service_id = "fixture.table.csv.v1", service_version = "1", action = "transform",
        input_ref = objectId, parameters = new { columns = new[] { "name" }, formula_policy = "reject" },
        requested_cap = new { currency = "USD", amount_minor = 0 }, required_protection = "none_disclosed"
    };

    /// <summary>
    /// Acceptance copies quote_id and terms_digest from the quote response. Its grant id and "free"
    /// option must match what Grant records and what the quote offers.
    /// </summary>
    static object Accept(JsonNode quote) => new
    {
        contract_version = "1.1", quote_id = (string)quote["terms"]!["quote_id"]!, terms_digest = (string)quote["terms_digest"]!,
        grant_id = "grant-buyer-one", budget_reservation_ref = "budget-0001", payment_option_id = "free"
    };

    /// <summary>Records a one-use grant of buyer-one for the object through the grant command.</summary>
    void Grant(string root, string node, string objectId)
    {
        // The grant is limited to one use, a 30-minute expiry, this object only, and this node as
        // the sole data recipient.
        var grantFile = wine.NewWindowsPath("grant") + ".json";
        Directory.CreateDirectory(Path.GetDirectoryName(wine.HostPath(grantFile))!);
        File.WriteAllText(wine.HostPath(grantFile), JsonSerializer.Serialize(new
        {
            grant_id = "grant-buyer-one", principal_id = "buyer-one", service_id = "fixture.table.csv.v1", service_version = "1",
            action = "transform", object_scope = new[] { objectId }, currency = "USD", max_amount_minor = 0, remaining_uses = 1,
            expires_at = DateTimeOffset.UtcNow.AddMinutes(30), data_recipients = new[] { node }
        }));
        Ok("grant", "--data-root", root, "--file", grantFile);
    }

    static async Task<JsonNode> Post(HttpClient http, string path, string key, object body, HttpStatusCode expected)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        // The key is what lets the node return a stored quote or order instead of creating a
        // second one.
        request.Headers.Add("Idempotency-Key", key);
        using var response = await http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // On a status mismatch the message reports the path, the actual code and the body.
        Assert.True(response.StatusCode == expected, path + " " + (int)response.StatusCode + ": " + text);
        return JsonNode.Parse(text)!;
    }

    /// <summary>Starts `serve` under Wine; disposing stops that process by its id.</summary>
    ServeProcess Serve(string root)
    {
        // serve's port is fixed; another node still on it (e.g. one stopping) would answer instead.
        for (var deadline = DateTime.UtcNow.AddSeconds(120); PortTaken() && DateTime.UtcNow < deadline;) Thread.Sleep(500);
        // Wine is found as the first PATH directory holding a "wine" file; First throws if there
        // is none.
        var wineBinary = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':')
            .Select(dir => Path.Combine(dir, "wine")).First(File.Exists);
        var start = new ProcessStartInfo(wineBinary) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        // ArgumentList passes each argument separately, so a root containing spaces or backslashes
        // needs no quoting.
        foreach (var arg in new[] { wine.Executable, "serve", "--data-root", root }) start.ArgumentList.Add(arg);
        start.Environment["WINEPREFIX"] = wine.Prefix;
        // Setting WINEDEBUG to -all keeps Wine's debug channels from flooding the collected
        // output.
        start.Environment["WINEDEBUG"] = "-all";
        // Under Wine 8 the runtime's write-xor-execute double mapping crashes a long-running
        // process when dynamic methods are finalized ("Internal CLR error"); it is switched off
        // for the served node only.
        start.Environment["DOTNET_EnableWriteXorExecute"] = "0";
        var process = Process.Start(start)!;
        var serve = new ServeProcess(process);
        // Both streams feed one buffer. The final event carries null Data, and Add drops it.
        process.OutputDataReceived += (_, line) => serve.Add(line.Data);
        process.ErrorDataReceived += (_, line) => serve.Add(line.Data);
        // Asynchronous reading starts only after both handlers are attached, so no early line is
        // lost.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return serve;
    }

    /// <summary>
    /// Any successful connect counts as taken; a refused connection throws SocketException, which
    /// means the port is free.
    /// </summary>
    static bool PortTaken()
    {
        try
        {
            using var probe = new System.Net.Sockets.TcpClient();
            probe.Connect(IPAddress.Loopback, 18170);
            return true;
        }
        catch (System.Net.Sockets.SocketException) { return false; }
    }

    sealed class ServeProcess(Process process) : IDisposable
    {
        /// <summary>
        /// The buffer is written from the process event threads and read by the test thread, so
        /// every access locks on it.
        /// </summary>
        readonly StringBuilder output = new();
        public bool Exited => process.HasExited;
        public string Output { get { lock (output) return output.ToString(); } }
        public void Add(string? line) { if (line is not null) lock (output) output.AppendLine(line); }

        public void Dispose()
        {
            // Kill(true) ends serve and its child processes, then waits up to 30 seconds. An
            // InvalidOperationException from either call is ignored, and the process object is
            // disposed regardless.
            try { process.Kill(true); process.WaitForExit(30_000); } catch (InvalidOperationException) { }
            process.Dispose();
        }
    }
}
