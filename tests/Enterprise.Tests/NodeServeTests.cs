/*
 * Drives the node program under Wine through its command line and its loopback HTTP service. Most
 * tests share one configured data root that ConfiguredRoot builds once, under a semaphore, by
 * running init, exposure-draft, exposure-confirm, execution-configure, directory-sync-configure
 * and pair in that order, since each step needs ids, digests or credentials from the earlier ones.
 * Plain commands go through Node with stdin closed, and owner-confirmed commands go through
 * Interactive, which types answers into a `script` pseudo terminal. Json takes the last JSON line
 * of either kind of output. The serve test starts `serve` with Start and polls it through Until,
 * which fails at once if serve exits. NodeExecutionRuleTests call the node assembly's parsing and
 * endpoint rules directly, without Wine.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CalbeNix.Node;
using Enterprise.Stubs;
using Xunit;

namespace Enterprise.Tests;

/// <summary>
/// Node jobs through the node's own start under Wine: `serve` (dispatcher and directory
/// sync service), `exposure-draft`, `execution-configure`, `directory-sync-configure` and
/// `relay-transport-check`. The owner-confirmed commands refuse redirected consoles, so they run
/// in a pseudo terminal (`script`) and get their "yes" typed in.
/// </summary>
[Collection("wine-node")]
public sealed class NodeServeTests(WineNode wine)
{
    /// <summary>One root taken through draft, owner confirmation, execution and directory sync setup.</summary>
    private sealed record Configured(string Root, string NodeId, JsonElement Draft, JsonElement Execution,
        JsonElement DirectorySync, string BuyerToken, string Documents, string ToolCredential);

    /// <summary>
    /// Static, so every test instance of the class reuses one root. It stays null until Configure
    /// succeeds, so if Configure throws, the next caller tries again.
    /// </summary>
    private static Configured? configured;
    /// <summary>
    /// A count of one lets only one caller run Configure while the others wait and then reuse its
    /// result.
    /// </summary>
    private static readonly SemaphoreSlim setup = new(1, 1);

    /// <summary>
    /// The ??= runs Configure only while nothing is cached, and the finally releases the semaphore
    /// even when Configure throws.
    /// </summary>
    private async Task<Configured> ConfiguredRoot()
    {
        await setup.WaitAsync();
        try { return configured ??= Configure(); }
        finally { setup.Release(); }
    }

    /// <summary>
    /// The node_id and owner_id from init go into the manifest. The draft's id and digest are
    /// needed by exposure-confirm and by the execution settings. The pair step comes last and
    /// yields the buyer's bearer token.
    /// </summary>
    private Configured Configure()
    {
        var root = wine.NewWindowsPath("node");
        var init = Json(Node(["init", "--data-root", root]));
        var nodeId = init.GetProperty("node_id").GetString()!;
        var ownerId = init.GetProperty("owner_id").GetString()!;
        var documents = wine.NewWindowsPath("documents");
        Directory.CreateDirectory(wine.HostPath(documents));
        // The same reference is listed in the manifest's secret_refs and given as the execution
        // settings' credential_ref, so the two documents name one secret.
        var secretRef = "secret-ref-" + Guid.NewGuid().ToString("N");
        var exposureId = "exposure-" + Guid.NewGuid().ToString("N");
        Write(documents, "manifest.json", Manifest(exposureId, ownerId, nodeId, secretRef));
        Write(documents, "binding.json", Binding());
        // Both file arguments are Windows paths inside the prefix, written beforehand through
        // HostPath.
        var draft = Json(Node(["exposure-draft", "--data-root", root, "--manifest", documents + @"\manifest.json",
            "--binding", documents + @"\binding.json"]));
        var draftId = draft.GetProperty("draft_id").GetString()!;
        var digest = draft.GetProperty("digest").GetString()!;
        // Confirmation needs the typed "yes". The reply is discarded, but Json still throws when
        // the run printed no JSON object.
        Json(Interactive(["exposure-confirm", "--data-root", root, "--id", draftId, "--digest", digest], ["yes"]));
        Write(documents, "execution.json", JsonSerializer.Serialize(new
        {
            exposure_id = exposureId, digest, credential_ref = secretRef, timeout_seconds = 30,
            cli_principal_id = (string?)null, cli_user_name = (string?)null, cli_domain = (string?)null,
            cli_customer_root = (string?)null
        }));
        // The adapter credential is the reference tool's own: 64 lowercase hex characters.
        var toolCredential = Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        // The second answer is the adapter credential. The serve test writes the same value into
        // the reference tool's credential file, so the node and the tool share it.
        var execution = Json(Interactive(["execution-configure", "--data-root", root, "--file", documents + @"\execution.json"],
            ["yes", toolCredential]));
        // A TTL of 1800 seconds is within the one-hour loopback limit; the directory sync test
        // shows that 7200 is refused.
        var sync = Json(Interactive(["directory-sync-configure", "--data-root", root, "--origin", "http://127.0.0.1:18219",
            "--ttl-seconds", "1800"], ["yes"]));
        // Pairing writes the token to a file and replies with its path relative to the root, using
        // forward slashes. The path is turned into a Windows path under the root, read from the
        // host side and trimmed.
        var pair = Json(Node(["pair", "--data-root", root, "--principal", "buyer-a", "--ttl-seconds", "1800"]));
        var token = File.ReadAllText(wine.HostPath(root + @"\" +
            pair.GetProperty("relative_delivery_file").GetString()!.Replace('/', '\\'))).Trim();
        return new Configured(root, nodeId, draft, execution, sync, token, documents, toolCredential);
    }

    [Fact]
    public async Task Exposure_draft_stores_a_draft_and_refuses_a_repeated_field()
    {
        // Reuses the shared root; only the second, refused draft is made here.
        var node = await ConfiguredRoot();
        Assert.StartsWith("exposure-draft-", node.Draft.GetProperty("draft_id").GetString());
        Assert.Matches("^[0-9a-f]{64}$", node.Draft.GetProperty("digest").GetString());
        // The same name twice in the manifest is refused before anything is stored.
        var manifest = File.ReadAllText(wine.HostPath(node.Documents + @"\manifest.json"));
        // The manifest is compact JSON from JsonSerializer, so the key text is exactly
        // "visibility":. The Replace puts a second "visibility" member right before the original,
        // giving the same name twice in one object.
        Write(node.Documents, "repeated.json", manifest.Replace("\"visibility\":", "\"visibility\":\"private\",\"visibility\":"));
        var refused = Node(["exposure-draft", "--data-root", node.Root, "--manifest", node.Documents + @"\repeated.json",
            "--binding", node.Documents + @"\binding.json"]);
        Assert.NotEqual(0, refused.ExitCode);
        Assert.Equal("duplicate_exposure_field", Json(refused).GetProperty("code").GetString());
    }

    [Fact]
    public async Task Execution_configure_enables_the_confirmed_exposure()
    {
        // The shared root's execution-configure reply is what this test checks.
        var node = await ConfiguredRoot();
        Assert.True(node.Execution.GetProperty("configured").GetBoolean());
        // The settings file, named by NodeExecutionProfile.SettingsFile, is looked up from the
        // host side under the data root.
        Assert.True(File.Exists(wine.HostPath(node.Root + @"\" + NodeExecutionProfile.SettingsFile)));
    }

    [Fact]
    public async Task Directory_sync_configure_enables_the_local_directory_target()
    {
        var node = await ConfiguredRoot();
        // Assert.Single also proves that configuring added exactly one target.
        var target = Assert.Single(node.DirectorySync.GetProperty("targets").EnumerateArray());
        Assert.Equal("http://127.0.0.1:18219", target.GetProperty("base_url").GetString());
        Assert.True(target.GetProperty("enabled").GetBoolean());
        // A loopback directory is limited to one hour of publication.
        var tooLong = Interactive(["directory-sync-configure", "--data-root", node.Root, "--origin", "http://127.0.0.1:18219",
            "--ttl-seconds", "7200"], ["yes"]);
        Assert.Equal("invalid_directory_permission", Json(tooLong).GetProperty("code").GetString());
    }

    [Fact]
    public async Task Serve_answers_on_18170_dispatches_orders_under_the_transfer_limits_and_its_directory_sync_publishes_the_card_to_the_site()
    {
        var node = await ConfiguredRoot();
        // Before serve runs, the outbox has no rows in any state, so the later card and usage
        // deliveries come from this serve run.
        Assert.Equal(0, Outbox(node.Root));
        // 18170, 18171 and 18219 are fixed; another node, tool or directory on this machine may hold them for a while.
        for (var wait = 0; wait < 180 && (PortInUse(18170) || PortInUse(18171) || PortInUse(18219)); wait++) await Task.Delay(1000);
        // The owner's local directory site, with the node's key registered as its publisher.
        await using var site = new DirectoryStartTests.Site(port: 18219);
        // Ready is awaited before the store is written so that the site has made its data folder
        // and database.
        await site.Ready();
        // The owner id and public key are read from the node's identity.json and registered in the
        // site's store, so the site knows the node's key as a publisher.
        using (var identity = JsonDocument.Parse(File.ReadAllText(wine.HostPath(node.Root + @"\identity.json"))))
            new DaldeLio.Store(Path.Combine(site.Data, "directory.db"), 3000).Register(identity.RootElement.GetProperty("owner_id").GetString()!,
                identity.RootElement.GetProperty("public_key_pem").GetString()!);
        // The tool's data root is a fresh folder under the fixture folder, and its credential file
        // holds the hex credential given to execution-configure.
        var toolRoot = Path.Combine(wine.Folder, "reference-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(toolRoot);
        File.WriteAllText(Path.Combine(toolRoot, "credential"), node.ToolCredential);
        // The reference tool runs natively through the dotnet host (DOTNET_HOST_PATH when set),
        // not under Wine; the node reaches it over loopback.
        using var tool = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "PelnoRo.ReferenceTool.dll"), "--data-root", toolRoot },
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
        })!;
        // serve keeps running after Start returns; the finally below kills it if node-stop did not
        // end it.
        using var serve = Start(["serve", "--data-root", node.Root]);
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:18170"), Timeout = TimeSpan.FromSeconds(10) };
            // A non-success status returns null and polling continues. Refused connections and
            // client timeouts are swallowed inside Until while serve starts.
            var capabilities = await Until(async () =>
            {
                using var response = await http.GetAsync("/node/v1/capabilities");
                return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : null;
            }, serve);
            using (var document = JsonDocument.Parse(capabilities))
                Assert.Equal(node.NodeId, document.RootElement.GetProperty("node_id").GetString());
            // Checks the /use pages before any business call.
            await UsePages(http);
            // The dispatcher reports its state to a paired caller.
            var runtime = await Business(http, HttpMethod.Get, "/node/v1/runtime", node.BuyerToken);
            Assert.Equal("ready", runtime.GetProperty("status").GetString());
            // A free order for the approved fixture is run by the dispatcher through the reference tool.
            var input = "[{\"name\":\"x\",\"qty\":\"3\"},{\"name\":\"y\",\"qty\":\"4\"}]"u8.ToArray();
            var stored = await Business(http, HttpMethod.Post, "/node/v1/objects", node.BuyerToken, new
            {
                contract_version = "1.1", media_type = "application/json", content_base64 = Convert.ToBase64String(input),
                sha256 = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(input))
            });
            // The stored object's id becomes the grant's only object scope and the quote's
            // input_ref.
            var objectId = stored.GetProperty("object_id").GetString()!;
            // The grant allows two uses at a maximum of zero, and Order is called twice below. It
            // expires 20 minutes ahead, in UTC.
            var grantId = "grant-" + Guid.NewGuid().ToString("N")[..12];
            Write(node.Documents, grantId + ".json", JsonSerializer.Serialize(new
            {
                grant_id = grantId, principal_id = "buyer-a", service_id = "fixture.table.csv.v1", service_version = "1",
                action = "transform", object_scope = new[] { objectId }, currency = "USD", max_amount_minor = 0, remaining_uses = 2,
                expires_at = DateTimeOffset.UtcNow.AddMinutes(20).ToString("yyyy-MM-ddTHH:mm:ssZ"), data_recipients = new[] { node.NodeId }
            }));
            // The grant file is written on the host side and handed to the node by its Windows
            // path.
            Json(Node(["grant", "--data-root", node.Root, "--file", node.Documents + @"\" + grantId + ".json"]));
            // Each order is made from a new quote. The quote's quote_id and terms_digest are
            // copied into the order, and the task path is built from the returned task_id.
            async Task<string> Order()
            {
                var quote = await Business(http, HttpMethod.Post, "/node/v1/quotes", node.BuyerToken, new
                {
                    contract_version = "1.1", service_id = "fixture.table.csv.v1", service_version = "1", action = "transform",
                    input_ref = objectId, parameters = new { columns = new[] { "name", "qty" }, formula_policy = "reject" },
                    requested_cap = new { currency = "USD", amount_minor = 0 }, required_protection = "none_disclosed"
                });
                var order = await Business(http, HttpMethod.Post, "/node/v1/orders", node.BuyerToken, new
                {
                    contract_version = "1.1", quote_id = quote.GetProperty("terms").GetProperty("quote_id").GetString(),
                    terms_digest = quote.GetProperty("terms_digest").GetString(), grant_id = grantId,
                    budget_reservation_ref = "budget-" + grantId + "-" + Guid.NewGuid().ToString("N")[..6], payment_option_id = "free"
                });
                return "/node/v1/tasks/" + order.GetProperty("task_id").GetString();
            }
            // With the owner's transfer rate at 0 the task's body is not sent to the tool: the attempt ends transfer_paused.
            JsonElement Transfers(long rate)
            {
                // Only bytes_per_second changes between calls. The other limits stay fixed at 6
                // MiB per transfer, 16 MiB per task and 256 MiB in total.
                Write(node.Documents, "transfer.json", JsonSerializer.Serialize(new { bytes_per_second = rate,
                    max_transfer_bytes = 6291456, max_task_bytes = 16777216, max_total_bytes = 268435456 }));
                return Json(Node(["transfer-configure", "--data-root", node.Root, "--file", node.Documents + @"\transfer.json"]));
            }
            // Rate 0 is set before the first order.
            Transfers(0);
            var pausedPath = await Order();
            // Any state other than queued, starting or running is returned as final. Those three
            // give null, which keeps Until polling.
            var pausedState = await Until(async () => (await Business(http, HttpMethod.Get, pausedPath, node.BuyerToken))
                .GetProperty("state").GetString() is var state && state is not ("queued" or "starting" or "running") ? state : null, serve);
            Assert.Equal("failed", pausedState);
            Assert.Equal("transfer_paused", (await Business(http, HttpMethod.Get, "/node/v1/runtime", node.BuyerToken))
                .GetProperty("last_attempt_at").GetString());
            // At a normal rate the task's outbound body is counted under its own transfer scope.
            var before = Transfers(1048576);
            // This order runs after the rate goes back to 1 MiB per second.
            var taskPath = await Order();
            // An asserted failure state throws a non-HTTP exception, which escapes Until at once
            // instead of waiting out its 90 seconds.
            var result = await Until(async () =>
            {
                var task = await Business(http, HttpMethod.Get, taskPath, node.BuyerToken);
                Assert.DoesNotContain(task.GetProperty("state").GetString(), new[] { "failed", "reconciliation_required", "canceled" });
                return task.GetProperty("state").GetString() == "succeeded" ? task.GetProperty("result_ref").GetString() : null;
            }, serve);
            // Compared with the reply from before this order: exactly one more tracked scope and
            // more reserved bytes.
            var after = Json(Node(["transfer-inspect", "--data-root", node.Root]));
            Assert.Equal(before.GetProperty("tracked_scopes").GetInt64() + 1, after.GetProperty("tracked_scopes").GetInt64());
            Assert.True(after.GetProperty("reserved_bytes").GetInt64() > before.GetProperty("reserved_bytes").GetInt64());
            // The result object is fetched with the buyer's token. CRLF is turned into LF and
            // trailing newlines are dropped before the quoted CSV is compared.
            using (var csv = new HttpRequestMessage(HttpMethod.Get, "/node/v1/objects/" + result))
            {
                csv.Headers.Authorization = new AuthenticationHeaderValue("Bearer", node.BuyerToken);
                using var answer = await http.SendAsync(csv);
                Assert.Equal("\"name\",\"qty\"\n\"x\",\"3\"\n\"y\",\"4\"", (await answer.Content.ReadAsStringAsync()).Replace("\r\n", "\n").TrimEnd('\n'));
            }
            // The directory sync service signs the approved card and its availability for 127.0.0.1:18219
            // and delivers them: the site lists the node's card, accepting.
            var card = await Until(async () =>
            {
                // Returns the raw card of the first accepting item, or null while the site lists
                // none.
                using var services = JsonDocument.Parse(await site.Http.GetStringAsync("/api/v1/services"));
                return services.RootElement.GetProperty("items").EnumerateArray()
                    .Where(item => item.GetProperty("effective_state").GetString() == "accepting").Select(item => item.GetProperty("card").GetRawText()).FirstOrDefault();
            }, serve);
            // The listed card is marked test_only, and the node is its execution provider.
            using (var listed = JsonDocument.Parse(card))
            {
                Assert.Equal(node.NodeId + "-csv", listed.RootElement.GetProperty("service_id").GetString());
                Assert.Equal(node.NodeId, listed.RootElement.GetProperty("execution_provider_id").GetString());
                Assert.True(listed.RootElement.GetProperty("test_only").GetBoolean());
            }
            // It then reports the completed use: the service's usage counts it, and no outbox row was refused.
            await Until(async () =>
            {
                // An empty string stands for success because Until needs a non-null class value.
                // Null keeps polling until completed_calls is the number 1.
                using var service = JsonDocument.Parse(await site.Http.GetStringAsync($"/api/services/{node.NodeId}-csv"));
                return service.RootElement.GetProperty("usage").GetProperty("completed_calls") is { ValueKind: JsonValueKind.Number } calls && calls.GetInt64() == 1 ? "" : null;
            }, serve);
            // Zero quarantined rows means the site refused none of the deliveries.
            Assert.Equal(0, Json(Node(["directory-sync-status", "--data-root", node.Root])).GetProperty("quarantined").GetInt64());
            // The owner's stop request ends serve by itself, which frees 18170 for the next node.
            Json(Node(["node-stop", "--data-root", node.Root]));
            // 90 seconds are allowed for serve to end after the stop request.
            Assert.True(serve.WaitForExit(TimeSpan.FromSeconds(90)), "serve did not stop on node-stop");
        }
        finally
        {
            // Kills each process tree still running, whether the test passed or failed.
            if (!serve.HasExited) serve.Kill(true);
            if (!tool.HasExited) tool.Kill(true);
        }
    }

    /// <summary>One business call as the paired buyer; writes carry a fresh request key.</summary>
    private static async Task<JsonElement> Business(HttpClient http, HttpMethod method, string path, string token, object? body = null)
    {
        // Every call carries the bearer token.
        using var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null)
        {
            // A new key for each write, so no two writes share one.
            request.Headers.Add("Idempotency-Key", "key-" + Guid.NewGuid().ToString("N"));
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        }
        using var response = await http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // The failure message carries the path and the response body.
        Assert.True(response.IsSuccessStatusCode, path + ": " + text);
        using var document = JsonDocument.Parse(text);
        // Cloned because the document is disposed when the method returns.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// The /use pages carry the browser headers; a POST from a foreign origin is refused, and a
    /// same-origin connect request meets the connection table and finds no verified relay binding.
    /// </summary>
    private static async Task UsePages(HttpClient http)
    {
        // The GET response gives the security headers to check and the form token to send back.
        using var page = await http.GetAsync("/use/connect");
        Assert.StartsWith("default-src 'none'", page.Headers.GetValues("Content-Security-Policy").Single());
        Assert.Equal("strict-origin", page.Headers.GetValues("Referrer-Policy").Single());
        Assert.Equal("noindex, nofollow", page.Headers.GetValues("X-Robots-Tag").Single());
        // The anti-forgery token is taken from the hidden input's value attribute and
        // HTML-decoded.
        var token = System.Net.WebUtility.HtmlDecode(Regex.Match(await page.Content.ReadAsStringAsync(),
            "name='__RequestVerificationToken' value='([^']+)'").Groups[1].Value);
        // The foreign origin is refused with 403. The node's own origin gets past that check and
        // is refused with 409, because no relay binding is verified.
        foreach (var (path, origin, status, code) in new[] { ("/use/pair", "https://foreign.example", 403, "browser_origin_denied"),
            ("/use/connect", "http://127.0.0.1:18170", 409, "client_access_binding_unavailable") })
        {
            using var post = new HttpRequestMessage(HttpMethod.Post, path)
            { Content = new FormUrlEncodedContent([new("__RequestVerificationToken", token)]) };
            post.Headers.Add("Origin", origin);
            using var answer = await http.SendAsync(post);
            var text = await answer.Content.ReadAsStringAsync();
            Assert.True((int)answer.StatusCode == status, path + ": " + text);
            using var error = JsonDocument.Parse(text);
            Assert.Equal(code, error.RootElement.GetProperty("code").GetString());
        }
    }

    /// <summary>All directory outbox rows, whatever their delivery state.</summary>
    private long Outbox(string root)
    {
        // The sum of the four delivery-state counters from directory-sync-status.
        var status = Json(Node(["directory-sync-status", "--data-root", root]));
        return new[] { "pending", "delivering", "delivered", "quarantined" }.Sum(name => status.GetProperty(name).GetInt64());
    }

    [Fact]
    public void Relay_transport_check_verifies_the_directory_health()
    {
        // The stub stands in for the site. The environment variable sends the check to its port,
        // and exactly one GET /health request must arrive.
        using var site = new LoopbackJsonStub();
        var run = Node(["relay-transport-check"], new() { ["PELNORO_NODE_RELAY_CHECK_ORIGIN"] = "http://127.0.0.1:" + site.Port });
        var facts = Json(run);
        Assert.Equal(0, run.ExitCode);
        Assert.Equal("strict_https_existing_site_verified", facts.GetProperty("stage").GetString());
        Assert.Equal("GET /health HTTP/1.1", Assert.Single(site.RequestLines));
    }

    /// <summary>
    /// allowed_network holds the same URL as Binding's http_endpoint, the reference tool's loopback
    /// transform route on 18171.
    /// </summary>
    private static string Manifest(string exposureId, string ownerId, string nodeId, string secretRef) => JsonSerializer.Serialize(new
    {
        exposure_id = exposureId, owner_id = ownerId, service_id = "fixture.table.csv.v1", adapter_id = "reference.http.table",
        adapter_version = "1", allowed_actions = new[] { "transform" }, input_roots = Array.Empty<string>(),
        output_roots = Array.Empty<string>(), allowed_network = new[] { "http://127.0.0.1:18171/fixture/v1/transform" },
        secret_refs = new[] { secretRef }, data_recipients = new[] { nodeId },
        limits = new { max_concurrency = 2, queue_limit = 20, max_input_bytes = 1048576, max_output_bytes = 2097152,
            extra_spend_budget = new { currency = "USD", amount_minor = 0 } },
        granted_by = ownerId, grant_revision = 1, visibility = "private"
    });

    /// <summary>
    /// A loopback HTTP fixture binding, so the executable and worker fields are null.
    /// </summary>
    private static string Binding() => JsonSerializer.Serialize(new
    {
        kind = "loopback_http_fixture", executable_path = (string?)null, executable_sha256 = (string?)null,
        worker_dll_sha256 = (string?)null, worker_identity_sid = (string?)null,
        http_endpoint = "http://127.0.0.1:18171/fixture/v1/transform", adapter_sha256 = new string('a', 64),
        discovery_files = Array.Empty<string>()
    });

    /// <summary>
    /// Takes a Windows folder, maps it to its host path and writes the text there.
    /// </summary>
    private void Write(string windowsFolder, string name, string text) =>
        File.WriteAllText(Path.Combine(wine.HostPath(windowsFolder), name), text);

    /// <summary>
    /// A completed loopback connect means something is listening. A SocketException means nothing
    /// accepted the connection.
    /// </summary>
    private static bool PortInUse(int port)
    {
        using var client = new System.Net.Sockets.TcpClient();
        try { client.Connect(System.Net.IPAddress.Loopback, port); return true; }
        catch (System.Net.Sockets.SocketException) { return false; }
    }

    /// <summary>
    /// Polls every 500 ms for up to 90 seconds. A serve that has exited fails the test with its
    /// exit code and output. HTTP errors and client timeouts count as not ready yet; other
    /// exceptions propagate.
    /// </summary>
    private static async Task<T> Until<T>(Func<Task<T?>> probe, Process watched) where T : class
    {
        var deadline = DateTime.UtcNow.AddSeconds(90);
        while (DateTime.UtcNow < deadline)
        {
            if (watched.HasExited)
                throw new Xunit.Sdk.XunitException($"serve exited early ({watched.ExitCode}): " +
                    watched.StandardOutput.ReadToEnd() + watched.StandardError.ReadToEnd());
            try { if (await probe() is { } value) return value; }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) { }
            await Task.Delay(500);
        }
        throw new TimeoutException("serve did not answer in time");
    }

    /// <summary>The last JSON object the node printed (stdout of a plain run, or the terminal of a pty run).</summary>
    private static JsonElement Json((int ExitCode, string Stdout, string Stderr) run)
    {
        // Strips the terminal escape sequences that a `script` run adds. For example, a prompt
        // line followed by "{...}" yields the last trimmed line that starts with '{'.
        var text = Regex.Replace(run.Stdout, @"\x1b\[[0-9;?]*[A-Za-z]", "");
        var line = text.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.StartsWith('{'))
            ?? throw new Xunit.Sdk.XunitException($"no JSON (exit {run.ExitCode}):\n{text}\n{run.Stderr}");
        using var document = JsonDocument.Parse(line);
        // Cloned so the element outlives the disposed document.
        return document.RootElement.Clone();
    }

    private ProcessStartInfo WineStart(string file, IEnumerable<string> args, Dictionary<string, string>? environment)
    {
        // Output is decoded as UTF-8 to match LANG=C.UTF-8 below.
        var start = new ProcessStartInfo(file)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            StandardOutputEncoding = Encoding.UTF8
        };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["WINEPREFIX"] = wine.Prefix;
        start.Environment["WINEDEBUG"] = "-all";
        // Sets a UTF-8 locale for the child process.
        start.Environment["LANG"] = "C.UTF-8";
        // Under Wine 8 a long-running node otherwise dies within seconds (README, Node).
        start.Environment["DOTNET_EnableWriteXorExecute"] = "0";
        // Extra variables are applied after the defaults, so they can override them.
        foreach (var (name, value) in environment ?? []) start.Environment[name] = value;
        return start;
    }

    private (int ExitCode, string Stdout, string Stderr) Node(string[] args, Dictionary<string, string>? environment = null)
    {
        // stdin is closed so a prompt gets end of input instead of waiting. Both streams are read
        // asynchronously so a full pipe cannot block the process.
        using var process = Process.Start(WineStart("wine", [wine.Executable, .. args], environment))!;
        process.StandardInput.Close();
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        // After two minutes the whole tree is killed. The parameterless wait that follows lets the
        // exit complete before ExitCode is read.
        if (!process.WaitForExit(TimeSpan.FromMinutes(2))) { process.Kill(true); throw new TimeoutException(string.Join(' ', args)); }
        process.WaitForExit();
        return (process.ExitCode, stdout.Result, stderr.Result);
    }

    /// <summary>Runs the node in a pseudo terminal and types each answer once the previous one settled.</summary>
    private (int ExitCode, string Stdout, string Stderr) Interactive(string[] args, string[] answers)
    {
        // A wide terminal keeps the console from wrapping the printed JSON.
        var command = "stty cols 4000; " + string.Join(' ', new[] { "wine", wine.Executable }.Concat(args).Select(a => "'" + a.Replace("'", "'\\''") + "'"));
        // With -q, -e, -c and /dev/null, `script` runs the command quietly, keeps no typescript
        // and returns the child's exit status. Each argument is single-quoted, with an inner '
        // written as '\'', so it's becomes 'it'\''s'.
        using var process = Process.Start(WineStart("script", ["-qec", command, "/dev/null"], null))!;
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        foreach (var answer in answers)
        {
            // Waits a fixed 6 seconds before each answer rather than reading the prompt. "\r" is
            // the Enter key in the terminal.
            Thread.Sleep(TimeSpan.FromSeconds(6));
            process.StandardInput.Write(answer + "\r");
            process.StandardInput.Flush();
        }
        if (!process.WaitForExit(TimeSpan.FromMinutes(2))) { process.Kill(true); throw new TimeoutException(string.Join(' ', args)); }
        process.WaitForExit();
        // stdin stays open until the process has exited.
        process.StandardInput.Close();
        return (process.ExitCode, stdout.Result, stderr.Result);
    }

    /// <summary>
    /// The caller owns the returned process and must stop and dispose it.
    /// </summary>
    private Process Start(string[] args)
    {
        var process = Process.Start(WineStart("wine", [wine.Executable, .. args], null))!;
        process.StandardInput.Close();
        return process;
    }
}

/// <summary>Rules the exposure and execution jobs rest on, read directly from the node assembly.</summary>
public sealed class NodeExecutionRuleTests
{
    /// <summary>
    /// Only the https case with a public DNS name, the default port, no user info and no query is
    /// accepted. Plain http, loopback addresses, localhost, single-label hosts and explicit ports
    /// are all refused.
    /// </summary>
    [Theory]
    [InlineData("https://relay.example.com/api/v1/node", true)]
    [InlineData("http://relay.example.com/api/v1/node", false)]
    [InlineData("https://127.0.0.1/api", false)]
    [InlineData("https://localhost/api", false)]
    [InlineData("https://relay.example.com:8443/api", false)]
    [InlineData("https://user@relay.example.com/api", false)]
    [InlineData("https://relay.example.com/api?x=1", false)]
    [InlineData("https://intranet/api", false)]
    public void Existing_https_endpoints_must_be_public_dns_origins_without_extras(string endpoint, bool accepted) =>
        Assert.Equal(accepted, ApprovedHttpsEndpointPolicy.TryEndpoint(endpoint, out _));

    [Fact]
    public void Execution_settings_need_every_field_once()
    {
        // All eight fields, each once. credential_ref and the four cli fields may be null.
        var complete = "{\"exposure_id\":\"e\",\"digest\":\"d\",\"credential_ref\":null,\"timeout_seconds\":30," +
            "\"cli_principal_id\":null,\"cli_user_name\":null,\"cli_domain\":null,\"cli_customer_root\":null}";
        Assert.Equal(30, NodeExecutionProfile.Parse(Encoding.UTF8.GetBytes(complete)).TimeoutSeconds);
        // Dropping timeout_seconds gives missing_field.
        var missing = Assert.Throws<NodeFault>(() => NodeExecutionProfile.Parse(Encoding.UTF8.GetBytes(
            complete.Replace("\"timeout_seconds\":30,", ""))));
        Assert.Equal("missing_field", missing.Code);
        // Repeating digest inside the same object gives duplicate_json_key.
        var repeated = Assert.Throws<NodeFault>(() => NodeExecutionProfile.Parse(Encoding.UTF8.GetBytes(
            complete.Replace("\"digest\":\"d\",", "\"digest\":\"d\",\"digest\":\"e\","))));
        Assert.Equal("duplicate_json_key", repeated.Code);
    }
}
