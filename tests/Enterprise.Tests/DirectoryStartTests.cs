/*
 * Runs the built directory program as a child process and tests what it serves and which commands
 * it runs. Start builds the process settings: the program DLL under the solution root, a database
 * in a given data directory, a base URL on a given port and fixed Directory__ switches. Site
 * starts the web process on a loopback port with an HttpClient aimed at it; Ready polls until it
 * answers, and Stop or DisposeAsync end it. Run instead runs one command to its exit and returns
 * the exit code with the output. Signed, Editor, Listing and JsonContent build requests for these
 * tests and for the page tests.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace Enterprise.Tests;

/// <summary>
/// Runs the built CalbeNix.Directory as a child process, the way PelnoRo.Local starts it: a free
/// loopback port through --urls, a temporary database and the Directory__ settings.
/// </summary>
public class DirectoryStartTests
{
    /// <summary>
    /// The solution root, found once by walking up from the test binaries to the directory that
    /// holds Enterprise.slnx. The stubs and the program path are resolved from it.
    /// </summary>
    internal static readonly string Root = FindRoot();
    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Enterprise.slnx"))) dir = dir.Parent!;
        return dir.FullName;
    }
    /// <summary>
    /// Picks the Release build when the test binaries sit under a path containing "Release", and
    /// Debug otherwise, so the tests run against the program built in the same configuration.
    /// </summary>
    static string Program => Path.Combine(Root, "DaldeLio", "bin", AppContext.BaseDirectory.Contains("Release") ? "Release" : "Debug", "net10.0", "CalbeNix.Directory.dll");
    /// <summary>
    /// Binding port 0 lets the system pick a free loopback port. The listener is stopped at once so
    /// the child process can bind that port.
    /// </summary>
    internal static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }

    internal static ProcessStartInfo Start(string data, int port, params string[] args)
    {
        // Both streams are redirected so that Run can capture them and Site can drain them.
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        info.ArgumentList.Add(Program);
        foreach (var a in args) info.ArgumentList.Add(a);
        // Environment variables with a double underscore map to the Directory configuration
        // section, so each variable sets one Directory setting.
        info.Environment["Directory__DatabasePath"] = Path.Combine(data, "directory.db");
        info.Environment["Directory__BaseUrl"] = $"http://127.0.0.1:{port}";
        // Every start gets these same switches. Callers change them afterwards through the
        // returned info, as Site's callback and the dispatch test do.
        info.Environment["Directory__PreviewReadBridgeEnabled"] = "false";
        info.Environment["Directory__LocalEnrollmentEnabled"] = "true";
        info.Environment["Directory__WriteApiEnabled"] = "true";
        info.Environment["Directory__IndexingEnabled"] = "false";
        info.Environment["Directory__AllowRemotePublishing"] = "false";
        return info;
    }

    internal static async Task<(int Exit, string Output)> Run(ProcessStartInfo info)
    {
        using var p = Process.Start(info)!;
        // Both streams are read from the start, side by side. Reading one only after exit could
        // stall if the child filled the other's pipe first.
        var output = p.StandardOutput.ReadToEndAsync(); var error = p.StandardError.ReadToEndAsync();
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // After 60 seconds the whole process tree is killed and the cancellation is rethrown,
        // which fails the test.
        try { await p.WaitForExitAsync(limit.Token); } catch (OperationCanceledException) { p.Kill(true); throw; }
        // Returns stdout followed by stderr, so a marker written to either stream is found.
        return (p.ExitCode, await output + await error);
    }

    /// <summary>Waits for GET /api/v1/services, as OwnerRuntime.EnsureDirectory does.</summary>
    internal static async Task Ready(Process process, HttpClient http)
    {
        // Up to 300 tries 200 ms apart, which is about a minute plus the time the requests take.
        for (int i = 0; i < 300; i++)
        {
            // A process that has already exited fails the test at once instead of being polled for
            // the full minute.
            Assert.False(process.HasExited, "the directory exited during start");
            // Connection failures while the site starts are swallowed and retried, and a
            // non-success status is retried as well.
            try { if ((await http.GetAsync("/api/v1/services")).IsSuccessStatusCode) return; } catch (HttpRequestException) { }
            await Task.Delay(200);
        }
        Assert.Fail("the directory did not answer /api/v1/services");
    }

    /// <summary>Starts the site; Ready waits for it.</summary>
    internal sealed class Site : IAsyncDisposable
    {
        /// <summary>
        /// Each site gets its own temporary directory for its database, which is deleted on
        /// dispose.
        /// </summary>
        public readonly string Data = Directory.CreateTempSubdirectory("directory-start-").FullName;
        public readonly int Port;
        public readonly HttpClient Http;
        readonly Process process;
        public Site(Action<ProcessStartInfo>? settings = null, int port = 0)
        {
            // Port 0 means pick a free port; any other given port is used as it is.
            Port = port == 0 ? FreePort() : port;
            var info = Start(Data, Port, "--urls", $"http://127.0.0.1:{Port}");
            // The callback runs before Process.Start, so the environment changes it makes take
            // effect.
            settings?.Invoke(info);
            process = Process.Start(info)!;
            // Empty handlers with asynchronous line reading drain both redirected streams, so the
            // child never stalls on a full pipe.
            process.OutputDataReceived += (_, _) => { }; process.ErrorDataReceived += (_, _) => { };
            process.BeginOutputReadLine(); process.BeginErrorReadLine();
            // The base address lets tests pass relative paths. The client's default handler keeps
            // cookies across requests, and Editor's sign-in relies on that.
            Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}") };
        }
        public Task Ready() => DirectoryStartTests.Ready(process, Http);
        /// <summary>A normal stop (SIGTERM, as Ctrl+C or a service stop asks for it); returns the exit code.</summary>
        public async Task<int> Stop()
        {
            // Sends SIGTERM through the kill command and waits only for that command to finish.
            // The site's own exit is awaited next.
            using (var kill = Process.Start("kill", ["-TERM", process.Id.ToString()])) await kill.WaitForExitAsync();
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            // If the site has not exited within 60 seconds, this wait throws
            // OperationCanceledException.
            await process.WaitForExitAsync(limit.Token);
            return process.ExitCode;
        }
        public async ValueTask DisposeAsync()
        {
            // Kills the whole process tree only when the process is still running. After Stop,
            // disposal just waits and releases.
            if (!process.HasExited) process.Kill(true);
            await process.WaitForExitAsync(); process.Dispose(); Http.Dispose();
            // A failed directory delete is ignored, so disposal does not fail the test.
            try { Directory.Delete(Data, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// A body signed the way the site's account pages sign it: ES256 over the exact bytes, bound to origin, path and method;
    /// without a body, a GET over empty bytes; with a device key id (e-mail sign-in), its kid.
    /// </summary>
    internal static HttpRequestMessage Signed(Site site, string path, ECDsa key, Func<string, object>? body, string? account = null, string? kid = null)
    {
        // The public key is exported first because the body callback embeds the PEM and the
        // default issuer is derived from it.
        string pem = key.ExportSubjectPublicKeyInfoPem();
        // A null body means a GET signed over empty bytes.
        byte[] bytes = body is null ? [] : JsonSerializer.SerializeToUtf8Bytes(body(pem));
        // Without an account, the issuer is "reg-" plus the first 24 lowercase hex digits of the
        // PEM's SHA-256.
        string issuer = account ?? "reg-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(pem)))[..24];
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Base64url without padding, as compact JWS segments use.
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The header carries a kid only when one is given.
        string head = B64(JsonSerializer.SerializeToUtf8Bytes(kid is null ? new { alg = "ES256" } : (object)new { alg = "ES256", kid }));
        // aud binds origin and path, and method and body_sha256 bind the verb and the exact bytes.
        // The token is valid for 120 seconds from iat, and jti is a fresh GUID written as 32 hex
        // digits.
        string claims = B64(JsonSerializer.SerializeToUtf8Bytes(new { iss = issuer, jti = Guid.NewGuid().ToString("N"), aud = $"http://127.0.0.1:{site.Port}{path}",
            iat = now, exp = now + 120, method = body is null ? "GET" : "POST", body_sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)) }));
        // Signs the ASCII of "header.claims" with SHA-256. IEEE P1363 gives the fixed r-then-s
        // form that ES256 in JWS uses, not DER.
        string signature = B64(key.SignData(Encoding.ASCII.GetBytes(head + "." + claims), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, path);
        // TryAddWithoutValidation keeps the Bearer value exactly as written.
        if (body is null) { request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {head}.{claims}.{signature}"); return request; }
        // The signed bytes are sent unchanged as the body, so the server's hash of the body
        // matches body_sha256.
        request.Content = new ByteArrayContent(bytes);
        request.Content.Headers.ContentType = new("application/json");
        request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {head}.{claims}.{signature}");
        return request;
    }

    [Fact]
    public async Task Site_serves_services_home_and_about()
    {
        await using var site = new Site();
        await site.Ready();
        // The services list must parse as a JSON object.
        using var services = JsonDocument.Parse(await site.Http.GetStringAsync("/api/v1/services"));
        Assert.Equal(JsonValueKind.Object, services.RootElement.ValueKind);
        foreach (var page in new[] { "/", "/about" })
        {
            var response = await site.Http.GetAsync(page);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("<html", await response.Content.ReadAsStringAsync());
        }
        // The public contribution writes stay behind Directory:PublicContributionsEnabled.
        Assert.Equal(HttpStatusCode.Forbidden, (await site.Http.PostAsync("/api/v1/public-gaps", JsonContent(new { }))).StatusCode);
        // The MCP tool call for the same contribution must report the disabled switch in its
        // reply.
        string mcp = await (await site.Http.PostAsync("/mcp", JsonContent(new { jsonrpc = "2.0", id = 1, method = "tools/call", @params = new { name = "submit_public_gap", arguments = new { } } }))).Content.ReadAsStringAsync();
        Assert.Contains("public_contributions_disabled", mcp);
        // A normal stop ends the background loops quietly.
        Assert.Equal(0, await site.Stop());
    }

    /// <summary>
    /// A listing applied through the catalog import (preview, then apply) is public at once; with
    /// public contributions on, a gap about it is taken by the POST the discovery documents name;
    /// once the editor withdraws it, the native read answers 410.
    /// </summary>
    [Fact]
    public async Task Catalog_import_publishes_takes_a_gap_and_its_withdrawal_answers_410()
    {
        // Two switches are set: the local editor for the catalog writes and public contributions
        // for the gap POST.
        await using var site = new Site(info => { info.Environment["Catalog__LocalEditorEnabled"] = "true"; info.Environment["Directory__PublicContributionsEnabled"] = "true"; });
        await site.Ready();
        // Signs in as the local editor and gets back the writer that the import and the withdrawal
        // use.
        var write = await Editor(site);
        string id = await Listing(write);
        // The imported listing must be readable on its public page right after apply.
        Assert.Equal(HttpStatusCode.OK, (await site.Http.GetAsync($"/services/{id}")).StatusCode);
        // A gap about version 1 of the card, with no profile, no condition key and no evidence.
        var gap = await site.Http.PostAsync("/api/v1/public-gaps", JsonContent(new { schema_version = "pelnoro.public-gap.v1", request_id = "gap-0001-start", public_intake = true,
            subject = new { card_id = id, card_version = 1, profile = (object?)null }, code = "deep_profile_not_covered", condition_key = (string?)null, evidence_ids = Array.Empty<string>() }));
        string receipt = await gap.Content.ReadAsStringAsync();
        // The receipt body is the failure message, so a refusal shows why.
        Assert.True(gap.StatusCode == HttpStatusCode.Created, receipt);
        // The receipt's read_url must answer with success.
        Assert.True((await site.Http.GetAsync(JsonDocument.Parse(receipt).RootElement.GetProperty("read_url").GetString())).IsSuccessStatusCode);
        // The withdrawal states the version and revision it expects, both 1 for a fresh import.
        await write($"/api/catalog/v1/services/{id}/withdraw", new { idempotency_key = "withdraw-0001", expected_version = 1, expected_revision = 1 });
        Assert.Equal(HttpStatusCode.Gone, (await site.Http.GetAsync($"/api/v1/services/{id}")).StatusCode);
    }

    /// <summary>Signs in as the local catalog editor (Catalog:LocalEditorEnabled); returns its JSON writer with the exact Origin and anti-forgery header.</summary>
    internal static async Task<Func<string, object, Task<JsonElement>>> Editor(Site site)
    {
        string origin = $"http://127.0.0.1:{site.Port}";
        // Pulls the anti-forgery token from the page's HTML. The pattern expects single-quoted
        // attributes, and with no match the token is empty.
        async Task<string> Token(string page) => Regex.Match(await site.Http.GetStringAsync(page), "__RequestVerificationToken' value='([^']+)'").Groups[1].Value;
        // The sign-in posts the /catalog page's token as a form field.
        var signIn = new HttpRequestMessage(HttpMethod.Post, "/catalog/local-editor") { Content = new FormUrlEncodedContent([new("__RequestVerificationToken", await Token("/catalog"))]) };
        // The Origin header is set to the site's own origin.
        signIn.Headers.Add("Origin", origin);
        // The client's handler keeps the sign-in cookie for every later request through site.Http.
        Assert.True((await site.Http.SendAsync(signIn)).IsSuccessStatusCode);
        // A second token, taken from the editor page, goes in the X-Catalog-CSRF header of each
        // write.
        string token = await Token("/catalog/editor");
        return async (path, body) =>
        {
            var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent(body) };
            request.Headers.Add("Origin", origin); request.Headers.Add("X-Catalog-CSRF", token);
            var response = await site.Http.SendAsync(request);
            string text = await response.Content.ReadAsStringAsync();
            // A non-success reply fails the test, with the body as the message.
            Assert.True(response.IsSuccessStatusCode, text);
            return JsonDocument.Parse(text).RootElement;
        };
    }

    /// <summary>One listing applied through the catalog import (preview, then apply); returns its public id.</summary>
    internal static async Task<string> Listing(Func<string, object, Task<JsonElement>> write)
    {
        // A preview of one source item, whose reply carries the preview_id that apply consumes.
        var preview = await write("/api/catalog/v1/imports/preview", new { batch_key = "batch-0001", items = new[] { new { source_item_key = "shop-a:stands",
            source_url = "https://market.example.invalid/a", contact_entry = "https://market.example.invalid/shop", observed_at = "2026-01-01T00:00:00Z",
            title = "Acrylic stands", description = "Small batches of stands.", categories = new[] { "making" } } } });
        // Interpolating the preview_id element writes its string value without quotes. Applying
        // index 0, the only item, returns the first service id.
        return (await write($"/api/catalog/v1/imports/{preview.GetProperty("preview_id")}/apply", new { selected_indices = new[] { 0 } })).GetProperty("service_ids")[0].GetString()!;
    }

    /// <summary>
    /// A content backfill job the editor starts over the imported listing is advanced by the site's
    /// background batch to its end; the publication policy audit and independent content batches run
    /// beside it (each records its latest batch in meta).
    /// </summary>
    [Fact]
    public async Task Started_backfill_job_completes_and_the_content_batches_run()
    {
        await using var site = new Site(info => info.Environment["Catalog__LocalEditorEnabled"] = "true");
        await site.Ready();
        var write = await Editor(site);
        await Listing(write);
        // Limits the scope to cards under one policy version, with empty category and language
        // lists.
        var job = await write("/api/catalog/v1/content/backfills", new { job_id = "backfill-0001", scope = new { policy_version = "pelnoro.content-policy.v2.2-text.1",
            kinds = new[] { "card" }, categories = Array.Empty<string>(), languages = Array.Empty<string>() } });
        Assert.Equal("active", job.GetProperty("state").GetString());
        // Polls at most 50 times, 200 ms apart (about 10 seconds), while the job stays active.
        for (int i = 0; i < 50 && job.GetProperty("state").GetString() == "active"; i++)
        {
            await Task.Delay(200);
            job = JsonDocument.Parse(await site.Http.GetStringAsync("/api/catalog/v1/content/backfills/backfill-0001")).RootElement;
        }
        Assert.Equal("completed", job.GetProperty("state").GetString());
        // One card is checked: the single imported listing.
        Assert.Equal(1, job.GetProperty("checked").GetInt32());
        // Opened read-only and unpooled, so no connection keeps the file open when disposal
        // deletes the directory.
        using var db = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={Path.Combine(site.Data, "directory.db")};Mode=ReadOnly;Pooling=False");
        db.Open(); using var meta = db.CreateCommand();
        // AND binds tighter than OR, so this counts a publication_text_policy_batch row with any
        // value plus a content_migration_after row whose value is 'end'. A count of 2 means both
        // rows are present.
        meta.CommandText = "SELECT count(*) FROM meta WHERE k='publication_text_policy_batch' OR k='content_migration_after' AND v='end'";
        Assert.Equal(2L, (long)meta.ExecuteScalar()!);
    }

    [Fact]
    public async Task Intent_card_draft_is_validated_against_the_published_schema()
    {
        await using var site = new Site();
        await site.Ready();
        using var examples = JsonDocument.Parse(await site.Http.GetStringAsync("/api/v1/intent-card/examples"));
        // The first served example is posted as raw JSON.
        var valid = await site.Http.PostAsync("/api/v1/intent-card/validate", new StringContent(examples.RootElement[0].GetRawText(), Encoding.UTF8, "application/json"));
        Assert.True(valid.IsSuccessStatusCode, valid.StatusCode + " " + await valid.Content.ReadAsStringAsync());
        using var accepted = JsonDocument.Parse(await valid.Content.ReadAsStringAsync());
        Assert.True(accepted.RootElement.GetProperty("valid").GetBoolean(), accepted.RootElement.ToString());
        // An empty object must fail validation with at least one error.
        var invalid = await site.Http.PostAsync("/api/v1/intent-card/validate", new StringContent("{}", Encoding.UTF8, "application/json"));
        using var refused = JsonDocument.Parse(await invalid.Content.ReadAsStringAsync());
        Assert.False(refused.RootElement.GetProperty("valid").GetBoolean());
        Assert.NotEqual(0, refused.RootElement.GetProperty("errors").GetArrayLength());
    }

    [Fact]
    public async Task Intent_account_registers_with_a_signed_request()
    {
        // Registration runs with intent writing turned on.
        await using var site = new Site(info => info.Environment["Intent__WritingEnabled"] = "true");
        await site.Ready();
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // No account is given, so the token's issuer is the reg- id derived from the key.
        var response = await site.Http.SendAsync(Signed(site, "/api/v1/account/register", key, pem => new
        {
            public_key_pem = pem, email = "owner@example.org", display_name = "Owner", principal_kind = "individual", idempotency_key = "register-0001-start"
        }));
        string body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, body);
        string account = JsonDocument.Parse(body).RootElement.GetProperty("account_id").GetString()!;
        Assert.StartsWith("acct-", account);
        // The owner's card list, a route whose handler returns its result, answers with a JSON body.
        var mine = await site.Http.SendAsync(Signed(site, "/api/v1/intent-cards/me/list", key, _ => new { card_type = "need" }, account));
        body = await mine.Content.ReadAsStringAsync();
        Assert.True(mine.IsSuccessStatusCode, body);
        Assert.Equal(JsonValueKind.Object, JsonDocument.Parse(body).RootElement.ValueKind);
        // The same request without its proof is refused, through the ApiFault handler's JSON reply.
        var unsigned = Signed(site, "/api/v1/account/register", key, pem => new
        {
            public_key_pem = pem, email = "other@example.org", display_name = "Other", principal_kind = "individual", idempotency_key = "register-0002-start"
        });
        // The request is built and signed first, then its Authorization header is removed, so only
        // the proof is missing.
        unsigned.Headers.Remove("Authorization");
        var refused = await site.Http.SendAsync(unsigned);
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        // The refusal body names invalid_account_proof in its error field.
        Assert.Equal("invalid_account_proof", JsonDocument.Parse(await refused.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetString());
    }

    /// <summary>
    /// The shared body reader refuses more than the route's limit with the ApiFault 413 reply, and the named
    /// intent-registration policy answers 429 after ten requests a minute from one address.
    /// </summary>
    [Fact]
    public async Task Site_bounds_bodies_and_rate_limits_registration()
    {
        await using var site = new Site();
        await site.Ready();
        // Fills display_name with the given number of 'a's. Each call builds a new message, since
        // an HttpRequestMessage can be sent only once.
        HttpRequestMessage Post(string path, int bytes) => new(HttpMethod.Post, path)
        { Content = new StringContent("{\"display_name\":\"" + new string('a', bytes) + "\"}", Encoding.UTF8, "application/json") };
        // With Expect: 100-continue the refusal arrives before the unread body is sent.
        var oversized = Post("/mcp", 70_000); oversized.Headers.ExpectContinue = true;
        // 70,000 characters is more than the /mcp route accepts.
        var large = await site.Http.SendAsync(oversized);
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, large.StatusCode);
        Assert.Equal("payload_too_large", JsonDocument.Parse(await large.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetString());
        var codes = new List<HttpStatusCode>();
        // Ten requests from the same loopback address, each refused or accepted for any reason
        // other than the rate limit.
        for (int i = 0; i < 10; i++) codes.Add((await site.Http.SendAsync(Post("/api/v1/account/register", 10))).StatusCode);
        Assert.DoesNotContain(HttpStatusCode.TooManyRequests, codes);
        // The eleventh request within the minute answers 429.
        Assert.Equal(HttpStatusCode.TooManyRequests, (await site.Http.SendAsync(Post("/api/v1/account/register", 10))).StatusCode);
    }

    [Fact]
    public async Task Email_sign_in_code_goes_to_the_configured_mail_endpoint()
    {
        // The stub writes its port first, then one JSON line per message it receives.
        var stub = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { Path.Combine(Root, "stubs", "resend_email_stub.py") }, RedirectStandardOutput = true, UseShellExecute = false })!;
        try
        {
            // Reading the port also waits until the stub is listening.
            string mail = $"http://127.0.0.1:{await stub.StandardOutput.ReadLineAsync()}/emails";
            await using var site = new Site(info =>
            {
                info.Environment["IntentEmail__Endpoint"] = mail; info.Environment["IntentEmail__ApiKey"] = "re_stand_in";
                info.Environment["IntentEmail__From"] = "signin@example.org"; info.Environment["IntentEmail__MacKey"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            });
            await site.Ready();
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // Starts an e-mail sign-in for the key, with remember_device off.
            var response = await site.Http.SendAsync(Signed(site, "/api/v1/account/email/begin", key, pem => new { email = "owner@example.org", public_key_pem = pem, remember_device = false }));
            Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
            using var sent = JsonDocument.Parse((await stub.StandardOutput.ReadLineAsync())!);
            // The stub's next line is the message it received, addressed to the given e-mail.
            Assert.Equal("owner@example.org", sent.RootElement.GetProperty("to")[0].GetString());
            Assert.Matches("code: [0-9]{6}", sent.RootElement.GetProperty("text").GetString());
        }
        finally { stub.Kill(); stub.Dispose(); }
    }

    [Fact]
    public async Task Assistant_interprets_through_the_configured_model_endpoint()
    {
        var stub = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { Path.Combine(Root, "stubs", "openai_responses_stub.py") }, RedirectStandardOutput = true, UseShellExecute = false })!;
        try
        {
            // The site is pointed at the stub's responses path.
            string endpoint = $"http://127.0.0.1:{await stub.StandardOutput.ReadLineAsync()}/v1/responses";
            await using var site = new Site(info =>
            {
                // Each pair becomes one IntentAssistant setting.
                foreach (var (key, value) in new[] { ("Enabled", "true"), ("BudgetId", "test-budget"), ("MaximumInterpretations", "5"), ("MaximumReservedMicroUsd", "100000"),
                    ("Provider", "openai"), ("ApiKey", "sk-stand-in"), ("Endpoint", endpoint) })
                    info.Environment["IntentAssistant__" + key] = value;
            });
            await site.Ready();
            string origin = $"http://127.0.0.1:{site.Port}";
            // confirm_outbound sits in the body beside the packet.
            var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/intent-assistant/interpret") { Content = JsonContent(new
            {
                packet = new { schema_version = "pelnoro.intent-task.request.v1", request_id = "assist-0001-start", origin, input = "convert scanned tables to csv", answers = Array.Empty<object>(),
                    reply_schema_url = origin + "/assets/intent-task.schema.json", instructions = "Suggest one task." },
                confirm_outbound = true
            }) };
            // The Origin header is set to the site's own origin.
            request.Headers.Add("Origin", origin);
            var response = await site.Http.SendAsync(request);
            string body = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, body);
            // The reply must echo the input text.
            Assert.Contains("convert scanned tables to csv", body);
            using var sent = JsonDocument.Parse((await stub.StandardOutput.ReadLineAsync())!);
            // The stub's line is the request it received, and its model field must be the model
            // name the site sends.
            Assert.Equal("gpt-4.1-mini-2025-04-14", sent.RootElement.GetProperty("model").GetString());
        }
        finally { stub.Kill(); stub.Dispose(); }
    }

    internal static ByteArrayContent JsonContent(object value)
    {
        // The bytes are serialized up front and sent with a JSON content type and no charset
        // parameter.
        var content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(value));
        content.Headers.ContentType = new("application/json");
        return content;
    }

    [Fact]
    public async Task Create_enrollment_invitation_writes_its_file()
    {
        // Uses its own data directory and no running site.
        var data = Directory.CreateTempSubdirectory("directory-invite-").FullName;
        string file = Path.Combine(data, "enrollment.invite");
        // PelnoRo.Local passes --urls first, then the command.
        var (exit, output) = await Run(Start(data, FreePort(), "--urls", "http://127.0.0.1:18219", "--create-enrollment-invitation", "owner-0001", file));
        Assert.True(exit == 0, output);
        string invitation = File.ReadAllText(file);
        // The file must hold 64 lowercase hex digits and nothing else.
        Assert.Matches("^[0-9a-f]{64}$", invitation);
        // Onto an existing file the command refuses with a message, and the invitation stays.
        (exit, output) = await Run(Start(data, FreePort(), "--create-enrollment-invitation", "owner-0001", file));
        // The refusal must end with exit 73 and its message.
        Assert.True(exit == 73, output);
        Assert.Contains("invitation file not written", output);
        // The existing invitation file must be unchanged.
        Assert.Equal(invitation, File.ReadAllText(file));
        Directory.Delete(data, true);
    }

    /// <summary>
    /// The operator commands the served guide names, on the site's database: --public-mirror writes the
    /// public JSONL, its manifest and the viewer; --backup-artifacts then --restore-artifacts into a new
    /// root carries the database over (here the stored invitation digest); a restore checked against
    /// another DLL digest is refused and writes nothing.
    /// </summary>
    [Fact]
    public async Task Mirror_backup_and_restore_commands_write_their_artifacts()
    {
        var data = Directory.CreateTempSubdirectory("directory-artifacts-").FullName;
        string mirror = Path.Combine(data, "mirror"), backup = Path.Combine(data, "backup"), restored = Path.Combine(data, "restored");
        // Creates an invitation first, so the database has a publisher_invitations row for the
        // restore to be compared by.
        Assert.Equal(0, (await Run(Start(data, FreePort(), "--create-enrollment-invitation", "owner-0001", Path.Combine(data, "invite")))).Exit);
        var (exit, output) = await Run(Start(data, FreePort(), "--public-mirror", mirror));
        Assert.True(exit == 0, output);
        // The manifest's jsonl_sha256 must equal the SHA-256 of cards.jsonl as written.
        using (var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(mirror, "manifest.json"))))
            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(mirror, "cards.jsonl")))), manifest.RootElement.GetProperty("jsonl_sha256").GetString());
        Assert.True(File.Exists(Path.Combine(mirror, "index.html")) && File.Exists(Path.Combine(mirror, "mirror.mjs")));
        (exit, output) = await Run(Start(data, FreePort(), "--backup-artifacts", backup));
        Assert.True(exit == 0, output);
        // The program DLL's own SHA-256, which the successful restore is checked against.
        string sha = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Program)));
        (exit, output) = await Run(Start(data, FreePort(), "--restore-artifacts", backup, restored, new string('0', 64)));
        // A 64-character digest that is not the program's must give exit 2 and no restored
        // directory.
        Assert.True(exit == 2 && !Directory.Exists(restored), output);
        (exit, output) = await Run(Start(data, FreePort(), "--restore-artifacts", backup, restored, sha, "--deletion-ledger", Path.Combine(data, "directory.db")));
        Assert.True(exit == 0, output);
        // The restore output must report the deletion ledger reconciled through current.
        Assert.Contains("\"deletion_reconciled_through_current\":true", output);
        string Invitation(string database)
        {
            using var db = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={database};Mode=ReadOnly;Pooling=False");
            // ExecuteScalar returns the first row's digest.
            db.Open(); using var read = db.CreateCommand(); read.CommandText = "SELECT invitation_sha256 FROM publisher_invitations";
            return (string)read.ExecuteScalar()!;
        }
        // In the restored root the database file is named directory.sqlite, not directory.db.
        Assert.Equal(Invitation(Path.Combine(data, "directory.db")), Invitation(Path.Combine(restored, "directory.sqlite")));
        Directory.Delete(data, true);
    }

    /// <summary>
    /// A command's refusal of its arguments ends with its message and a non-zero exit, not an
    /// unhandled exception.
    /// </summary>
    [Theory]
    [InlineData("--growth-summary", "Usage: --growth-summary", 2)]
    [InlineData("--gap-review --database /missing.db", "Usage: --gap-review", 2)]
    [InlineData("--library-material-wait --file ready.json --seconds 1", "Missing --directory", 2)]
    [InlineData("--create-enrollment-invitation owner/0001 DATA/enrollment.invite", "Invalid publisher id", 64)]
    public async Task Command_refusal_ends_with_its_message(string command, string message, int code)
    {
        var data = Directory.CreateTempSubdirectory("directory-refusal-").FullName;
        // DATA becomes the temporary directory, then the command is split on spaces into separate
        // arguments.
        var (exit, output) = await Run(Start(data, FreePort(), command.Replace("DATA", data).Split(' ')));
        Assert.True(exit == code, output);
        Assert.Contains(message, output);
        // A refusal must not surface as an unhandled exception.
        Assert.DoesNotContain("Unhandled exception", output);
        Directory.Delete(data, true);
    }

    /// <summary>
    /// Each command family claims its own arguments before any web start and answers with its own
    /// refusal or usage (marker) and a non-zero exit; the database setting points under a file, so
    /// the web start could not have run.
    /// </summary>
    [Theory]
    [InlineData("--programmatic-legacy-export --database /missing/old.db --output /missing/out.json", "ProgrammaticLegacyCommands")]
    [InlineData("--programmatic-batch-usage", "batch_exact_arguments_required")]
    [InlineData("--programmatic-run", "ProgrammaticCommand")]
    [InlineData("--deep-bootstrap", "DeepCardCommand")]
    [InlineData("--pdfplumber-diagnose-once", "PdfplumberCaptureCommand")]
    [InlineData("--discovery", "--discovery --action enqueue|run-next|status")]
    [InlineData("--check-intent-reader", "pelnoro.intent-reader-check.v1")]
    [InlineData("--website-data-publish --database a --source b --source-sha256 c --manifest d --manifest-sha256 e --origin f --receipt g", "website_database_scope")]
    [InlineData("--intent-account-review", "pelnoro.intent-account-review.v1")]
    [InlineData("--intent-data-request", "pelnoro.intent-data-request-maintenance.v1")]
    [InlineData("--capture-chain-support", "capture_chain_windows_only")]
    [InlineData("--capture-recover-fixed", "pelnoro.exact-sid-recovery.v1")]
    [InlineData("--capture-selected-password", "capture_selected_exact_windows_arguments_required")]
    [InlineData("--normal-capture-prepare", "NormalCaptureCommands")]
    [InlineData("--scheduled-capture-prepare-local", "scheduled_landing_exact_arguments")]
    public async Task Command_dispatch_reaches_the_family(string command, string marker)
    {
        var data = Directory.CreateTempSubdirectory("directory-command-").FullName;
        // A plain file named "file". The database path below places directory.db under it, where
        // it cannot be created, so a web start could not run.
        File.WriteAllText(Path.Combine(data, "file"), "");
        var info = Start(data, FreePort(), command.Split(' '));
        // Overrides the database path that Start set.
        info.Environment["Directory__DatabasePath"] = Path.Combine(data, "file", "directory.db");
        var (exit, output) = await Run(info);
        Assert.Contains(marker, output);
        Assert.NotEqual(0, exit);
        // The web host's listening line must be absent, so no web start happened.
        Assert.DoesNotContain("Now listening", output);
        Directory.Delete(data, true);
    }
}
