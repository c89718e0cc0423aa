/*
 * Runs a Windows-only local bridge. After parsing arguments it either serves MCP over stdio or
 * hosts a loopback-only HTTP control API beside a background loop. That loop keeps one WebSocket
 * link to the site for each active local HTTP capability. Handlers change the capability gate or
 * account vault, then call DisconnectInvalid so links whose slot no longer matches are aborted.
 * MaintainAsync polls the gate every 200 ms to reap finished links, retry pending remote revokes
 * and start missing links. Each link binds under the siteChange semaphore, handshakes, then
 * answers heartbeats and dispatch frames through a gate lease.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;

namespace CalbeNix.Node;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Net.WebSockets;

/// <summary>
/// EntryAsync checks OperatingSystem.IsWindows before any of these members run, so on other systems
/// the process exits with code 2 and the unsupported_os code.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class LocalBridgeDaemon
{
    /// <summary>
    /// Slot kind whose capabilities are served over the site WebSocket. Revoking it needs a site
    /// round trip, and it counts as active policy for account changes; other slot kinds are
    /// confirmed locally.
    /// </summary>
    private const string LocalKind = "local_http_readonly";
    /// <summary>
    /// Name of the file under the node root where non-tray mode writes the loopback URL and
    /// bootstrap fragment. It is deleted after the first successful bootstrap exchange and again on
    /// shutdown.
    /// </summary>
    private const string BootstrapFile = "local-owner-bootstrap.json";
    /// <summary>
    /// No BOM, and throwOnInvalidBytes is true. GetCharCount in Receive therefore throws
    /// DecoderFallbackException on malformed UTF-8, which MaintainLinkAsync treats as a link
    /// failure and reconnects.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Copies the archive options but omits null properties, so a GET proposal sends no http_method
    /// key at all in the bind body, while POST sends "POST".
    /// </summary>
    private static readonly JsonSerializerOptions BindingJson = new(NodeJson.ArchiveOptions)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };
    /// <summary>
    /// Options for parsing incoming WebSocket frames. Nesting deeper than 21 levels or a repeated
    /// property name fails at parse time with JsonException, before ParseDispatch compares the key
    /// set.
    /// </summary>
    private static readonly JsonDocumentOptions FrameJson = new()
    {
        MaxDepth = 21,
        AllowDuplicateProperties = false,
    };
    private readonly PrivateNodeRoot root;
    private readonly LocalAccountVault vault;
    private readonly LocalCapabilityGate gate;
    /// <summary>
    /// Shares its instance with the using variable in RunWindowsAsync, which disposes it once
    /// ServeAsync returns, so nothing here may use it after that.
    /// </summary>
    private readonly LocalSiteTransport transport;
    /// <summary>
    /// Keyed by slot id, so there is at most one Link per slot. MaintainAsync adds and removes
    /// entries while HTTP handlers and the tray read them on other threads.
    /// </summary>
    private readonly ConcurrentDictionary<string, Link> links = new(StringComparer.Ordinal);
    /// <summary>
    /// Single-entry lock around every site-side bind and revoke, so EnsureBindingAsync and
    /// RemoteRevokeAsync never overlap for any slot. It is disposed last in ServeAsync's finally
    /// block.
    /// </summary>
    private readonly SemaphoreSlim siteChange = new(1, 1);
    /// <summary>
    /// Earliest time of the next remote revoke attempt per slot id. Only the MaintainAsync loop
    /// reads or writes it. A missing key yields default(DateTimeOffset), so the first attempt for a
    /// slot runs at once.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> revokeRetry = new(StringComparer.Ordinal);

    public LocalBridgeDaemon(PrivateNodeRoot root, LocalAccountVault vault, LocalCapabilityGate gate, LocalSiteTransport transport)
    {
        this.root = root;
        this.vault = vault;
        this.gate = gate;
        this.transport = transport;
    }

    /// <summary>
    /// Every fault carries the same generic message, so callers and clients tell failures apart
    /// only by the HTTP-style status and the machine code.
    /// </summary>
    internal static NodeFault Fault(int status, string code) => new(status, code, "The bounded local operation could not be completed.", false, "修正请求后再试。", null);

    /// <summary>
    /// Process entry for the local modes. It returns 0 when the chosen mode finishes normally and 2
    /// on any exception. On failure it writes a one-line JSON object to stderr with the fault code,
    /// or local_operation_failed when the exception is not a NodeFault.
    /// </summary>
    internal static async Task<int> EntryAsync(string[] args)
    {
        try
        {
            if (!OperatingSystem.IsWindows()) throw Fault(422, "unsupported_os");
            return await RunWindowsAsync(args);
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(JsonSerializer.Serialize(new { error = exception is NodeFault fault ? fault.Code : "local_operation_failed" }));
            return 2;
        }
    }

    /// <summary>
    /// Parses strict flag/value pairs. For example, "local-tray --self-check --data-root C:\n"
    /// passes, while a repeated flag, an unknown flag or a flag with no value raises
    /// local_arguments_invalid. It then builds the node root, vault, transport and gate shared by
    /// both the MCP and HTTP modes.
    /// </summary>
    private static async Task<int> RunWindowsAsync(string[] args)
    {
        HashSet<string> accepted = new(StringComparer.Ordinal)
        {
            "--data-root", "--site-origin", "--isolated-development", "--test-root-certificate",
        };
        // args[0] selects the mode. Any value other than local-mcp or local-tray runs the plain
        // HTTP daemon, which is also the only mode that accepts --listen-port.
        bool mcp = args[0] == "local-mcp";
        bool tray = args[0] == "local-tray";
        if (!mcp && !tray) accepted.Add("--listen-port");
        bool traySelfCheck = false;
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        for (int index = 1; index < args.Length; index++)
        {
            // --self-check takes no value and is honoured once, in tray mode only. A second
            // occurrence reaches the pair check below and fails, because it is not in the accepted
            // set.
            if (tray && !traySelfCheck && args[index] == "--self-check") { traySelfCheck = true; continue; }
            // Short-circuiting means args[++index] is evaluated only for a known flag that has a
            // following value. That is where the value is consumed; TryAdd then rejects a flag
            // seen before.
            if (index + 1 >= args.Length || !accepted.Contains(args[index]) || !values.TryAdd(args[index], args[++index]))
                throw Fault(422, "local_arguments_invalid");
        }
        // A relative or missing data root is refused, because the same path is later copied
        // verbatim into the MCP client configurations and the lock file location.
        if (!values.TryGetValue("--data-root", out string? dataRoot) || !Path.IsPathFullyQualified(dataRoot))
            throw Fault(422, "local_data_root_required");
        // Only the exact strings "true" and "false" are accepted. For example, "True" or "1" fail
        // with local_arguments_invalid.
        bool isolated = values.GetValueOrDefault("--isolated-development", "false") switch { "true" => true, "false" => false, _ => throw Fault(422, "local_arguments_invalid") };
        string? fixtureCertificate = values.GetValueOrDefault("--test-root-certificate");
        // The test root certificate and isolated development mode must come together. Either one
        // without the other fails, so production runs can never carry a fixture certificate.
        if ((isolated && fixtureCertificate is null) || (!isolated && fixtureCertificate is not null))
            throw Fault(422, "local_test_certificate_scope_invalid");
        PrivateNodeRoot root = Directory.Exists(dataRoot) ? PrivateNodeRoot.Open(dataRoot) : PrivateNodeRoot.Initialize(dataRoot);
        LocalAccountVault vault = new(dataRoot);
        // The origin comes from the explicit flag first, then from the stored account origin, then
        // from a built-in default. SiteOrigin also receives the isolated flag.
        Uri origin = H1ConnectorProtocol.SiteOrigin(values.GetValueOrDefault("--site-origin") ?? vault.Summary()?.Origin ?? "https://portal.example", isolated);
        using LocalSiteTransport channel = new(origin, fixtureCertificate);
        LocalCapabilityGate gate = new(root, null);
        // MCP mode takes stdin/stdout and opens no HTTP listener and no daemon lock file. It
        // returns 0 when the stdio server finishes.
        if (mcp)
        {
            await new LocalStdioMcpServer(vault, gate, channel).RunAsync(Console.OpenStandardInput(), Console.OpenStandardOutput(), CancellationToken.None);
            return 0;
        }
        // NumberStyles.None rejects signs, spaces and separators, so "+80" or " 80" fail. The
        // default 0 lets the system pick a free port, and the bound port is read back after start.
        if (!int.TryParse(values.GetValueOrDefault("--listen-port", "0"), NumberStyles.None, CultureInfo.InvariantCulture, out int port) || port is < 0 or > 65535)
            throw Fault(422, "local_port_invalid");
        await new LocalBridgeDaemon(root, vault, gate, channel).ServeAsync(dataRoot, port, fixtureCertificate, tray, traySelfCheck, isolated);
        return 0;
    }

    /// <summary>
    /// Hosts the loopback control API, starts link maintenance and then blocks in either the tray
    /// shell or WaitForShutdownAsync. The bootstrap file, transport task and semaphore are all
    /// cleaned up in the finally block.
    /// </summary>
    private async Task ServeAsync(string dataRoot, int port, string? fixtureCertificate, bool tray, bool selfCheck, bool isolated)
    {
        using FileStream daemonLock = new(root.PathOf("local-daemon.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Holds bootstrap tokens and session tokens in memory only, so every session ends with
        // this process.
        H1LocalAuthority auth = new();
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [], ContentRootPath = AppContext.BaseDirectory });
        // Clearing configuration sources and log providers means no environment or appsettings
        // value can change the listener. The Kestrel setup below binds IPv4 loopback only and caps
        // bodies at the same 8192 bytes that Body reads.
        builder.Configuration.Sources.Clear();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => { k.AddServerHeader = false; k.Limits.MaxRequestBodySize = 8192; k.Listen(IPAddress.Loopback, port); });
        await using WebApplication app = builder.Build();
        // The middleware closure reads this variable on each request. It is set to the real port
        // once StartAsync has bound, which matters when port 0 was requested.
        int actualPort = port;
        // Middleware order matters. The hardening headers come first so that 401 and 403 replies
        // also carry them. Then come the loopback, host and origin checks, then bearer auth, and
        // finally the mapping of known exception types to JSON error bodies.
        app.Use(async (context, next) =>
        {
            context.Response.Headers.CacheControl = "private, no-store";
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";
            context.Response.Headers["Referrer-Policy"] = "no-referrer";
            // A missing Origin header becomes null and a single value passes through. Several
            // Origin values collapse to the sentinel "invalid" before the host and origin check.
            string? origin = context.Request.Headers.Origin.Count == 0 ? null : context.Request.Headers.Origin.Count == 1 ? context.Request.Headers.Origin[0] : "invalid";
            // A request is refused with 403 if it comes from a non-loopback peer, carries any
            // query string, or fails ExactLocalRequest. The last argument tells that check whether
            // the method is something other than GET.
            if (context.Connection.RemoteIpAddress is not { } remote || !IPAddress.IsLoopback(remote) || context.Request.QueryString.HasValue || !H1LocalAuthority.ExactLocalRequest(context.Request.Host.ToString(), origin, actualPort, context.Request.Method != HttpMethods.Get))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }
            string? bearer = context.Request.Headers.Authorization.Count == 1 ? context.Request.Headers.Authorization[0] : null;
            // Only the page itself (GET /) and the bootstrap exchange skip the bearer check. Every
            // other path, including unmapped ones, needs a session token.
            if (!(HttpMethods.IsGet(context.Request.Method) && context.Request.Path == "/") && context.Request.Path != "/api/local/bootstrap")
            {
                // There must be exactly one Authorization header. "Bearer " is seven characters,
                // so value[7..] is the bare session token handed to Authorize.
                if (bearer is not { } value || !value.StartsWith("Bearer ", StringComparison.Ordinal) || !auth.Authorize(value[7..]))
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
            }
            // A NodeFault keeps its own status and code. HTTP, IO and cancellation failures become
            // 503 local_operation_unavailable, and malformed JSON becomes 422. Any other exception
            // type is not caught here.
            try { await next(context); }
            catch (NodeFault fault)
            {
                context.Response.StatusCode = fault.Status;
                await context.Response.WriteAsJsonAsync(new { error = fault.Code });
            }
            catch (Exception exception) when (exception is HttpRequestException or IOException or OperationCanceledException)
            {
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                await context.Response.WriteAsJsonAsync(new { error = "local_operation_unavailable" });
            }
            catch (JsonException)
            {
                context.Response.StatusCode = StatusCodes.Status422UnprocessableEntity;
                await context.Response.WriteAsJsonAsync(new { error = "local_json_invalid" });
            }
        });
        // Serves the tray page with its own Content-Security-Policy. This route needs no session,
        // because the page performs the bootstrap exchange itself.
        app.MapGet("/", (HttpContext ctx) =>
        {
            ctx.Response.Headers["Content-Security-Policy"] = LocalTrayPage.ContentSecurityPolicy;
            return Results.Content(LocalTrayPage.Html, "text/html; charset=utf-8");
        });
        // Trades a one-time bootstrap token for a session token. The token's shape is checked
        // before Exchange is called. The advertised 1800-second lifetime matches the 29/30-minute
        // bounds that CheckTrayBootstrap asserts.
        app.MapPost("/api/local/bootstrap", async (HttpContext ctx) =>
        {
            Bootstrap request = await Body<Bootstrap>(ctx, "token");
            if (!H1ConnectorProtocol.Token(request.Token)) throw Fault(422, "local_bootstrap_invalid");
            string session = auth.Exchange(request.Token);
            // The startup file is not a reusable password. Tray users receive a fresh one-time value.
            if (!tray) File.Delete(root.PathOf(BootstrapFile));
            return Json(new { session_token = session, ttl_seconds = 1800 });
        });
        // Builds a snapshot from one gate read. A connection reports its link status only while
        // its slot is still Active, and "offline" otherwise. wss_online needs the master switch on
        // and at least one online link whose slot id and digest still match.
        app.MapGet("/api/local/status", () =>
        {
            LocalCapabilityGate.State state = gate.Read();
            return Json(new
            {
                master_enabled = state.MasterEnabled,
                account = vault.Summary(),
                capabilities = state.Slots,
                pending_approval = state.Slots.Where(s => s.ApprovalState == "pending_approval"),
                connections = state.Slots.Where(s => s.Slot == LocalKind).Select(s => new { id = s.Id, state = links.TryGetValue(s.Id, out var link) && Active(state, s) ? link.Status : "offline" }),
                wss_online = state.MasterEnabled && links.Values.Any(x => x.Status == "online" && state.Slots.Any(s => Matches(state, s, x))),
                audit = state.Audit,
            });
        });
        // After the master flag changes, DisconnectInvalid aborts any link whose slot no longer
        // matches. With the master off, that is every link.
        app.MapPost("/api/local/master", async (HttpContext ctx) =>
        {
            var request = await Body<Toggle>(ctx, "enabled");
            LocalCapabilityGate.State state = gate.SetMaster(request.Enabled);
            DisconnectInvalid(state);
            return Json(new { master_enabled = state.MasterEnabled });
        });
        // Passes along the digest the page showed with the proposal. The response re-reads the
        // slot from the returned state, so it reflects the gate's view after approval.
        app.MapPost("/api/local/capabilities/{id}/approve", async (HttpContext ctx, string id) =>
        {
            var request = await Body<Approve>(ctx, "expected_policy_digest");
            LocalCapabilityGate.State state = gate.Approve(id, request.ExpectedPolicyDigest);
            DisconnectInvalid(state);
            return Json(new { item = state.Slots.Single(x => x.Id == id) });
        });
        app.MapPost("/api/local/capabilities/{id}/reject", (string id) =>
        {
            LocalCapabilityGate.State state = gate.Reject(id);
            DisconnectInvalid(state);
            return Json(new { item = state.Slots.Single(x => x.Id == id) });
        });
        app.MapPost("/api/local/capabilities/{id}/toggle", async (HttpContext ctx, string id) =>
        {
            var request = await Body<Toggle>(ctx, "enabled");
            LocalCapabilityGate.State state = gate.SetEnabled(id, request.Enabled);
            DisconnectInvalid(state);
            return Json(new { item = state.Slots.Single(x => x.Id == id) });
        });
        // The gate revokes first and matching links are dropped before any network call. A failure
        // in RemoteRevokeAsync reaches the middleware as an error response; MaintainAsync then
        // retries every 30 seconds for as long as the slot stays revoke-pending.
        app.MapPost("/api/local/capabilities/{id}/revoke", async (HttpContext ctx, string id) =>
        {
            LocalCapabilityGate.State state = gate.Revoke(id);
            DisconnectInvalid(state);
            LocalCapabilityGate.SlotState slot = state.Slots.Single(x => x.Id == id);
            if (slot.Slot == LocalKind)
            {
                // Success requires the site's receipt; there is intentionally no local-only revoked state.
                await RemoteRevokeAsync(slot, ctx.RequestAborted);
            }
            else
            {
                gate.ConfirmRevoke(slot.Id, slot.PolicyDigest);
            }
            return Json(new { id, state = "revoked" });
        });
        // Starts email enrollment. AccountMutation builds the site request while holding the gate
        // lock and the active-policy check. The network send happens after the lock is released,
        // and only the challenge_id of up to 128 characters is returned.
        app.MapPost("/api/local/account/email/begin", async (HttpContext ctx) =>
        {
            Enrollment request = await Body<Enrollment>(ctx, "email");
            HttpRequestMessage message = AccountMutation(() => vault.BeginEnrollment(transport.Origin, request.Email));
            using (message)
            {
                LocalSiteTransport.Reply response = await transport.SendAsync(message, ctx.RequestAborted);
                JsonElement value = Require(response);
                return Json(new { challenge_id = Text(value, "challenge_id", 128) });
            }
        });
        app.MapPost("/api/local/account/email/complete", async (HttpContext ctx) =>
        {
            Completion request = await Body<Completion>(ctx, "email", "challenge_id", "code");
            // Completion calls AccountMutation twice: once to build the request and again below to
            // confirm the site's reply. The active-policy check is therefore repeated after the
            // network round trip.
            HttpRequestMessage message = AccountMutation(() => vault.CompleteEnrollment(transport.Origin, request.Email, request.ChallengeId, request.Code));
            using (message)
            {
                LocalSiteTransport.Reply response = await transport.SendAsync(message, ctx.RequestAborted);
                JsonElement value = Require(response);
                return Json(new { account = AccountMutation(() => vault.ConfirmEnrollment(transport.Origin, value)) });
            }
        });
        app.MapPost("/api/local/account/sign-out", async (HttpContext ctx) =>
        {
            // Even an empty action must arrive as application/json with a parseable body, so a
            // plain form post or a request with no content type gets 415.
            _ = await Body<EmptyRequest>(ctx);
            AccountMutation<bool>(() => { vault.SignOut(); return true; });
            return Json(new { signed_out = true, account = (LocalAccountSummary?)null });
        });
        // In isolated mode the folder is only located and its path returned, with opened set to
        // false. Otherwise Explorer is started on that folder.
        app.MapPost("/api/local/open-skills-folder", async (HttpContext ctx) =>
        {
            _ = await Body<EmptyRequest>(ctx);
            string folder = SkillsFolder();
            if (!isolated)
            {
                // A pinned Windows\explorer.exe path is used instead of PATH resolution,
                // and Explorer is only handed this one verified folder.
                string explorer = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"));
                // Explorer gets the same reparse-point walk as the folder, and it must be a
                // regular file, not a directory.
                RegularLocalPath(explorer, false);
                ProcessStartInfo startInfo = new(explorer) { UseShellExecute = false, CreateNoWindow = true };
                startInfo.ArgumentList.Add(folder);
                using System.Diagnostics.Process started = System.Diagnostics.Process.Start(startInfo) ?? throw Fault(503, "local_skills_folder_open_failed");
            }
            return Json(new { opened = !isolated, path = folder });
        });
        // Returns ready-made MCP client snippets that point at this executable and data root.
        app.MapGet("/api/local/client-configs", () => Json(ClientConfigs(dataRoot, fixtureCertificate)));
        await app.StartAsync();
        // With a single loopback Listen call, Kestrel reports exactly one address, and Single
        // would throw if that ever changed. The port is parsed back out of it.
        string serverAddress = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.Single();
        actualPort = new Uri(serverAddress).Port;
        string loopback = "http://127.0.0.1:" + actualPort.ToString(CultureInfo.InvariantCulture);
        // Self-check runs never start link maintenance. Otherwise MaintainAsync runs until the
        // host begins stopping.
        Task transportTask = selfCheck ? Task.CompletedTask : MaintainAsync(app.Lifetime.ApplicationStopping);
        try
        {
            if (tray)
            {
                // Self-check first exercises the bootstrap and session timing rules with a fixed
                // clock, and faults before the tray shell opens if any rule fails.
                if (selfCheck) CheckTrayBootstrap(auth);
                // The tray receives callbacks rather than state. Each open asks for a fresh
                // bootstrap token, and the icon state and master toggle go through TrayState and
                // ToggleMasterFromTray.
                await LocalTrayShell.RunAsync(loopback, () => auth.IssueBootstrap(), TrayState, ToggleMasterFromTray, selfCheck, isolated, app.Lifetime.ApplicationStopping);
            }
            else
            {
                // Non-tray mode publishes the URL and bootstrap fragment (600-second lifetime) to
                // a file under the node root, announces readiness on stderr, and blocks until the
                // host shuts down.
                root.WriteLocalOwnerBootstrap(BootstrapFile, JsonSerializer.SerializeToUtf8Bytes(new { url = loopback, token_fragment = auth.BootstrapFragment, ttl_seconds = 600 }));
                Console.Error.WriteLine(JsonSerializer.Serialize(new { state = "ready", url = loopback, bootstrap_file = BootstrapFile }));
                await app.WaitForShutdownAsync();
            }
        }
        finally
        {
            // Stopping the host cancels ApplicationStopping, which ends MaintainAsync. Its
            // cancellation is swallowed, the bootstrap file is removed, and the semaphore is
            // disposed last because link and revoke code waits on it.
            if (!app.Lifetime.ApplicationStopped.IsCancellationRequested) await app.StopAsync();
            try { await transportTask; } catch (OperationCanceledException) { }
            if (!tray) File.Delete(root.PathOf(BootstrapFile));
            siteChange.Dispose();
        }
        // This fixed JSON line is written to stdout only after the self-check tray run has
        // returned without throwing.
        if (selfCheck) Console.WriteLine("""{"self_check":"passed","notify_add":true,"states":["paused","online","pending"],"notify_delete":true,"fresh_bootstrap":true}""");
    }

    /// <summary>
    /// Checks the expected bootstrap rules with explicit times. Issuing a second token must
    /// invalidate the first, and a token must be rejected 10 minutes after issue. A fresh token
    /// works once only, and the resulting session must authorize at 29 minutes but not at 30.
    /// </summary>
    private static void CheckTrayBootstrap(H1LocalAuthority auth)
    {
        // Passes only when Exchange throws a NodeFault. A successful exchange fails the
        // self-check, and any other exception type propagates unchanged.
        void AssertRejected(string token, DateTimeOffset at)
        {
            try { auth.Exchange(token, at); }
            catch (NodeFault) { return; }
            throw Fault(500, "local_tray_bootstrap_self_check_failed");
        }
        DateTimeOffset now = DateTimeOffset.UtcNow;
        string expired = auth.IssueBootstrap(now);
        string stale = auth.IssueBootstrap(now);
        AssertRejected(expired, now);
        AssertRejected(stale, now.AddMinutes(10));
        stale = auth.IssueBootstrap(now);
        string issued = auth.Exchange(stale, now);
        AssertRejected(stale, now);
        if (!auth.Authorize(issued, now.AddMinutes(29)) || auth.Authorize(issued, now.AddMinutes(30)))
            throw Fault(500, "local_tray_bootstrap_self_check_failed");
    }

    /// <summary>
    /// Priority order is pending, then paused, then online. Any pending approval shows as pending
    /// even while links are online. Online needs the master on and a live link that still matches
    /// its slot.
    /// </summary>
    private LocalTrayShell.TrayState TrayState()
    {
        LocalCapabilityGate.State state = gate.Read();
        if (state.Slots.Any(slot => slot.ApprovalState == "pending_approval")) return LocalTrayShell.TrayState.Pending;
        if (!state.MasterEnabled || !links.Values.Any(link => link.Status == "online" && state.Slots.Any(slot => Matches(state, slot, link))))
            return LocalTrayShell.TrayState.Paused;
        return LocalTrayShell.TrayState.Online;
    }

    /// <summary>
    /// Flips the master flag from its current stored value and then drops mismatched links,
    /// matching the /api/local/master handler.
    /// </summary>
    private void ToggleMasterFromTray()
    {
        LocalCapabilityGate.State state = gate.SetMaster(!gate.Read().MasterEnabled);
        DisconnectInvalid(state);
    }

    /// <summary>
    /// The state counts as active if the master switch is on, any slot has a revoke pending, or any
    /// local HTTP slot is approved, even when disabled. Any of these yields 409
    /// local_account_change_with_active_policy.
    /// </summary>
    private void AssertEnrollmentSafe(LocalCapabilityGate.State? snapshot = null)
    {
        // The daemon owns one Node and one L1 account. Sign-in, sign-out, or account switching
        // replaces that site authority. Therefore it is allowed only while no local service is
        // active or draining.
        LocalCapabilityGate.State state = snapshot ?? gate.Read();
        bool active = state.MasterEnabled || state.Slots.Any(x => x.RevokePending || (x.Slot == LocalKind && x.ApprovalState == "approved"));
        if (active) throw Fault(409, "local_account_change_with_active_policy");
    }

    /// <summary>
    /// Runs an account change while holding the gate lock. It reads the raw gate file, requires the
    /// expected schema, this root's node id and a slot list, and repeats the active-policy check on
    /// that exact snapshot. Only then does it run the mutation, inside the same lock.
    /// </summary>
    private T AccountMutation<T>(Func<T> mutation)
    {
        _ = gate.Read(); // Existing policy corruption wins over an account lock/id error.
        using var singleHolder = root.TakeLocalCapabilityGateLock();
        // A missing file is reported as 503 rather than as an empty policy, so account changes
        // cannot proceed on a node without a gate file.
        byte[] bytes = root.ReadLocalCapabilityGate() ?? throw Fault(503, "local_account_policy_unavailable");
        try
        {
            LocalCapabilityGate.State exact;
            try { exact = JsonSerializer.Deserialize<LocalCapabilityGate.State>(bytes, NodeJson.Options) ?? throw Fault(503, "local_account_policy_unavailable"); }
            catch (JsonException) { throw Fault(503, "local_account_policy_unavailable"); }
            if (exact.Schema != "pelnoro.node.local-capability-gate.v1" || exact.RootNodeId != root.Identity.NodeId || exact.Slots is null)
                throw Fault(503, "local_account_policy_unavailable");
            AssertEnrollmentSafe(exact);
            return mutation();
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Tries the application base directory, then the executable's directory. Distinct drops the
    /// second one when both are the same folder, ignoring case. Only the "unavailable" code moves
    /// on to the next candidate; a rejected path aborts at once with 403.
    /// </summary>
    private static string SkillsFolder()
    {
        // Look for the bundled Skill folder next to the application directory and the running executable.
        string[] candidates = new[] { AppContext.BaseDirectory, Path.GetDirectoryName(Environment.ProcessPath) }
            .Where(value => !string.IsNullOrEmpty(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        foreach (string location in candidates)
        {
            // Expected layout is <candidate>\skills\ followed by the bundled folder name, and that
            // folder must contain a regular SKILL.md file.
            string folder = Path.GetFullPath(Path.Combine(location!, "skills", "pelnoro-local"));
            try
            {
                // Reject a redirected Skill directory as well as a redirected manifest file.
                RegularLocalPath(folder, true);
                RegularLocalPath(Path.Combine(folder, "SKILL.md"), false);
                return folder;
            }
            catch (NodeFault fault) when (fault.Code == "local_skills_folder_unavailable") { }
        }
        throw Fault(404, "local_skills_folder_unavailable");
    }

    /// <summary>
    /// Rejects paths that are not already normalized absolute drive paths. Examples are a UNC or
    /// device path starting with '\\', a path that GetFullPath would change, and a colon after the
    /// drive prefix. It then walks from the root one component at a time, refusing any reparse
    /// point along the way.
    /// </summary>
    private static void RegularLocalPath(string path, bool directory)
    {
        // Recheck the complete absolute chain immediately before handing a path to Explorer.
        // Packaging is outside the daemon, but opening a container or its file must not follow
        // a replaced final link/junction.
        if (!Path.IsPathFullyQualified(path) || path.StartsWith('\\') || !string.Equals(Path.GetFullPath(path), path, StringComparison.OrdinalIgnoreCase) || path.AsSpan(2).Contains(':'))
            throw Fault(403, "local_skills_path_rejected");
        // For example, C:\App\skills\x gives root "C:\" and parts App, skills and x. Empty
        // segments from doubled separators are dropped.
        var parts = path[(Path.GetPathRoot(path)!.Length)..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        string current = Path.GetPathRoot(path)!;
        // The root's attributes are read first, so the loop below can test each component before
        // descending into it.
        FileAttributes attributes = File.GetAttributes(current);
        foreach (string part in parts)
        {
            // This tests the component reached so far before adding the next, so a junction or
            // symlink at any ancestor fails with 403. A missing component becomes 404.
            if ((attributes & FileAttributes.ReparsePoint) != 0) throw Fault(403, "local_skills_path_rejected");
            current = Path.Combine(current, part);
            try { attributes = File.GetAttributes(current); }
            catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) { throw Fault(404, "local_skills_folder_unavailable"); }
        }
        // The final component gets the same reparse test. Its directory bit must then match what
        // the caller asked for, so a file where a folder was expected yields 404.
        if ((attributes & FileAttributes.ReparsePoint) != 0) throw Fault(403, "local_skills_path_rejected");
        if (((attributes & FileAttributes.Directory) != 0) != directory) throw Fault(404, "local_skills_folder_unavailable");
    }

    /// <summary>
    /// Builds one command and argument list and renders it in several client formats. The
    /// isolated-mode arguments are added only when a test certificate was given, which
    /// RunWindowsAsync ties to isolated mode. The origin is cut to scheme, host and port.
    /// </summary>
    private object ClientConfigs(string dataRoot, string? fixtureCertificate)
    {
        // MCP clients are pointed at the very same executable that runs this daemon.
        string executable = Environment.ProcessPath ?? throw Fault(503, "local_executable_unavailable");
        List<string> mcpArgs = ["local-mcp", "--data-root", Path.GetFullPath(dataRoot)];
        if (fixtureCertificate is not null) mcpArgs.AddRange(["--isolated-development", "true", "--site-origin", transport.Origin.GetLeftPart(UriPartial.Authority), "--test-root-certificate", fixtureCertificate]);
        var mcpServer = new { command = executable, args = mcpArgs };
        var json = new Dictionary<string, object?> { ["mcpServers"] = new Dictionary<string, object?> { ["pelnoro-local"] = mcpServer } };
        // Quoting the path and arguments as JSON strings escapes Windows backslashes and quotes,
        // so the same text can go inside the TOML and YAML snippets below.
        string commandJson = JsonSerializer.Serialize(executable);
        string argsJson = JsonSerializer.Serialize(mcpArgs);
        return new
        {
            doubao = new
            {
                connector = new { name = "pelnoro-local", type = "stdio", command = executable, args = mcpArgs },
                json,
            },
            claude_desktop = json,
            codex_config_toml = $"[mcp_servers.pelnoro-local]\ncommand = {commandJson}\nargs = {argsJson}\n",
            hermes_config_yaml = $"mcp_servers:\n  pelnoro-local:\n    command: {commandJson}\n    args: {argsJson}\n",
            cursor = json,
        };
    }

    private static IResult Json(object value) => Results.Json(value, NodeJson.Options);

    /// <summary>
    /// Reads at most 8192 bytes and deserializes them with NodeJson.Read, which receives the
    /// property names the caller requires.
    /// </summary>
    private static async Task<T> Body<T>(HttpContext ctx, params string[] required)
    {
        // Only the media type before ';' is compared, and the comparison is exact.
        // "application/json; charset=utf-8" passes, while a missing header or "Application/JSON"
        // gets 415.
        if (ctx.Request.ContentType?.Split(';')[0] != "application/json") throw Fault(415, "local_json_required");
        byte[] body = await NodeApi.ReadBody(ctx, 8192);
        return NodeJson.Read<T>(body, required);
    }

    /// <summary>
    /// The value must be an object with a string property whose length is between 1 and max.
    /// Anything else throws 422 local_frame_invalid. This helper checks both site replies and
    /// incoming frames.
    /// </summary>
    private static string Text(JsonElement json, string key, int max)
        => json.ValueKind == JsonValueKind.Object && json.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String && value.GetString() is { Length: >= 1 } text && text.Length <= max ? text : throw Fault(422, "local_frame_invalid");

    /// <summary>
    /// A 2xx reply with an object body passes. A site 4xx or 5xx status is passed through with
    /// local_site_request_rejected. Anything else, such as 204 with no object or a 3xx, becomes
    /// 502.
    /// </summary>
    private static JsonElement Require(LocalSiteTransport.Reply reply)
    {
        if (reply.Status is < 200 or >= 300 || reply.Value.ValueKind != JsonValueKind.Object)
            throw Fault(reply.Status is >= 400 and < 600 ? reply.Status : 502, "local_site_request_rejected");
        return reply.Value;
    }

    /// <summary>
    /// A slot can carry traffic only if every condition holds: the master is on, the slot is the
    /// local HTTP kind, it is approved and enabled, its approved digest equals its current policy
    /// digest, and no revoke is pending.
    /// </summary>
    private static bool Active(LocalCapabilityGate.State state, LocalCapabilityGate.SlotState slot)
        => state.MasterEnabled && slot.Slot == LocalKind && slot.ApprovalState == "approved" && slot.Enabled && slot.ApprovedDigest == slot.PolicyDigest && !slot.RevokePending;

    /// <summary>
    /// Compares the link's slot snapshot taken at creation with the current state. If the policy
    /// digest changes, the link stops matching even when the slot id stays the same.
    /// </summary>
    private static bool Matches(LocalCapabilityGate.State state, LocalCapabilityGate.SlotState slot, Link link)
        => Active(state, slot) && slot.Id == link.Slot.Id && slot.PolicyDigest == link.Slot.PolicyDigest;

    /// <summary>
    /// Only cancels and aborts links; it does not remove them. MaintainAsync reaps the completed
    /// tasks on a later tick and then starts fresh links for slots that are still active.
    /// </summary>
    private void DisconnectInvalid(LocalCapabilityGate.State state)
    {
        foreach (Link link in links.Values)
        {
            if (!state.Slots.Any(s => Matches(state, s, link))) link.Disconnect();
        }
    }

    /// <summary>
    /// Runs every 200 ms until the host stops. On each tick it drops mismatched links, reaps
    /// finished ones, retries pending remote revokes and starts a link for each active slot that
    /// has none. The finally block tears down every link.
    /// </summary>
    private async Task MaintainAsync(CancellationToken stop)
    {
        using PeriodicTimer tick = new(TimeSpan.FromMilliseconds(200));
        try
        {
            while (await tick.WaitForNextTickAsync(stop))
            {
                LocalCapabilityGate.State state = gate.Read();
                DisconnectInvalid(state);
                foreach (KeyValuePair<string, Link> pair in links)
                {
                    // A null Task means the link was just added and MaintainLinkAsync has not been
                    // assigned yet, so it is skipped.
                    if (pair.Value.Task?.IsCompleted != true) continue;
                    // Awaiting the completed task observes its outcome before the entry is removed
                    // and its cancellation source disposed.
                    await pair.Value.Task;
                    if (links.TryRemove(pair.Key, out Link? finished)) finished.Dispose();
                }
                foreach (LocalCapabilityGate.SlotState slot in state.Slots)
                {
                    // Retries are spaced 30 seconds apart per slot. The next time is stored before
                    // the attempt, so a slow or failing site is not hit on every 200 ms tick.
                    // Listed failures are swallowed and the slot stays pending.
                    if (slot.Slot == LocalKind && slot.RevokePending && revokeRetry.GetValueOrDefault(slot.Id) <= DateTimeOffset.UtcNow)
                    {
                        revokeRetry[slot.Id] = DateTimeOffset.UtcNow.AddSeconds(30);
                        try { await RemoteRevokeAsync(slot, stop); }
                        catch (Exception exception) when (exception is NodeFault or HttpRequestException or IOException or OperationCanceledException) { }
                    }
                    // The link's Stop source is linked to host shutdown. Only this loop adds
                    // entries, so a failed TryAdd just disposes the unused Link.
                    if (Active(state, slot) && !links.ContainsKey(slot.Id))
                    {
                        Link link = new(slot, stop);
                        if (links.TryAdd(slot.Id, link)) link.Task = MaintainLinkAsync(link, stop);
                        else link.Dispose();
                    }
                }
            }
        }
        finally
        {
            // All links are cancelled and aborted first, so their tasks finish instead of waiting
            // on open sockets. Only then are the tasks awaited, the sources disposed and the map
            // cleared.
            foreach (Link link in links.Values) link.Disconnect();
            await Task.WhenAll(links.Values.Select(x => x.Task ?? Task.CompletedTask));
            foreach (Link link in links.Values) link.Dispose();
            links.Clear();
        }
    }

    /// <summary>
    /// Works under siteChange and re-reads the slot first. It returns quietly if the slot is gone,
    /// no longer revoke-pending, or has a different digest. A stored binding for another account
    /// gives 409. Without a signed-in account, the revoke is confirmed locally with no site call.
    /// </summary>
    private async Task RemoteRevokeAsync(LocalCapabilityGate.SlotState slot, CancellationToken stop)
    {
        await siteChange.WaitAsync(stop);
        try
        {
            LocalCapabilityGate.SlotState? current = gate.Read().Slots.SingleOrDefault(x => x.Id == slot.Id);
            if (current is null || !current.RevokePending || current.PolicyDigest != slot.PolicyDigest) return;
            Binding? binding = root.ReadLocalBridgeBinding(slot.NodeId);
            LocalAccountSummary? account = vault.Summary();
            if (binding is not null && account?.AccountId != binding.AccountId)
                throw Fault(409, "local_binding_account_changed");
            if (account is not null)
            {
                using HttpRequestMessage request = vault.Revoke(slot.NodeId);
                LocalSiteTransport.Reply reply = await transport.SendAsync(request, stop);
                // A 404 counts as already revoked on the site. Any other non-2xx status throws
                // through Require before the binding is removed or the revoke confirmed.
                if (reply.Status != 404) Require(reply);
                root.RemoveLocalBridgeBinding(slot.NodeId);
            }
            gate.ConfirmRevoke(slot.Id, slot.PolicyDigest);
        }
        finally { siteChange.Release(); }
    }

    /// <summary>
    /// Returns null when the link no longer matches current policy, which ends MaintainLinkAsync. A
    /// stored binding is reused only if it is unexpired, has the same policy digest and belongs to
    /// the signed-in account. Otherwise a new bind is requested, its receipt validated, and the
    /// result stored.
    /// </summary>
    private async Task<Binding?> EnsureBindingAsync(Link link, CancellationToken stop)
    {
        await siteChange.WaitAsync(stop);
        try
        {
            LocalCapabilityGate.State snapshot = gate.Read();
            if (!snapshot.Slots.Any(s => Matches(snapshot, s, link))) return null;
            LocalCapabilityGate.SlotState slot = link.Slot;
            LocalAccountSummary account = vault.Summary() ?? throw Fault(401, "local_account_required");
            Binding? existing = root.ReadLocalBridgeBinding(slot.NodeId);
            if (existing is not null && existing.ExpiresAt > DateTimeOffset.UtcNow && existing.PolicyDigest == slot.PolicyDigest && existing.AccountId == account.AccountId)
                return existing;
            LocalCapabilityGate.CapabilityProposal proposal = slot.Proposal;
            JsonElement body = JsonSerializer.SerializeToElement(new
            {
                node_id = slot.NodeId,
                card_id = slot.CardId,
                buyer_account_id = proposal.BuyerAccountId,
                capability_kind = LocalKind,
                max_calls = proposal.MaxCalls,
                action = new
                {
                    action_name = proposal.ActionName,
                    title = proposal.Title,
                    description = proposal.Description,
                    read_only = proposal.ReadOnly,
                    input_schema = proposal.InputSchema,
                    timeout_seconds = proposal.TimeoutSeconds,
                    task_ttl_seconds = proposal.TaskTtlSeconds,
                    http_method = proposal.HttpMethod == "POST" ? proposal.HttpMethod : null,
                    trial_summary = proposal.TrialSummary,
                    policy_digest = slot.PolicyDigest,
                },
            }, BindingJson);
            using HttpRequestMessage request = vault.Bind(body);
            JsonElement receipt = Require(await transport.SendAsync(request, stop));
            string token = Text(receipt, "binding_token", 43);
            // The receipt must carry a token of up to 43 characters that passes the protocol's
            // format check. It must also echo the exact node_id and card_id and give a parseable
            // expires_at in the future; otherwise the result is 502 local_binding_receipt_invalid.
            if (!H1ConnectorProtocol.Token(token) || Text(receipt, "node_id", 37) != slot.NodeId || Text(receipt, "card_id", 64) != slot.CardId
                || !receipt.TryGetProperty("expires_at", out JsonElement expiresValue) || !expiresValue.TryGetDateTimeOffset(out DateTimeOffset expiresAt) || expiresAt <= DateTimeOffset.UtcNow)
                throw Fault(502, "local_binding_receipt_invalid");
            Binding binding = new(account.AccountId, slot.NodeId, slot.PolicyDigest, token, expiresAt);
            root.WriteLocalBridgeBinding(binding);
            return binding;
        }
        finally { siteChange.Release(); }
    }

    /// <summary>
    /// Reconnect loop for one slot. Binding uses the host lifetime token rather than the link's
    /// Stop token, so a link abort cannot interrupt a bind in progress; Stop is checked right
    /// after. The connect, hello and ready exchange share one 12-second deadline.
    /// </summary>
    private async Task MaintainLinkAsync(Link link, CancellationToken lifetime)
    {
        CancellationToken stop = link.Stop.Token;
        int failures = 0;
        while (!stop.IsCancellationRequested)
        {
            try
            {
                Binding? binding = await EnsureBindingAsync(link, lifetime);
                if (binding is null || stop.IsCancellationRequested) break;
                using ClientWebSocket socket = transport.Socket(binding.Token);
                // The socket is published so Disconnect on another thread can abort it. The using
                // disposes it when the try block ends, before the finally clears the field.
                Volatile.Write(ref link.Socket, socket);
                using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(stop))
                {
                    deadline.CancelAfter(TimeSpan.FromSeconds(12));
                    await socket.ConnectAsync(H1ConnectorProtocol.WebSocketUri(transport.Origin), deadline.Token);
                    await Send(socket, new { type = "hello", node_id = link.Slot.NodeId }, deadline.Token);
                    using JsonDocument ready = await Receive(socket, deadline.Token);
                    if (Text(ready.RootElement, "type", 16) != "ready") throw Fault(502, "local_ws_handshake_invalid");
                }
                link.Status = "online";
                // The failure count restarts only after a completed handshake. Back-off therefore
                // grows across consecutive failed connects and resets once the link has been
                // online.
                failures = 0;
                await HandleLinkAsync(link, socket, stop);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                // Cancellation caused by this link's Stop ends the loop. Other cancellations, such
                // as the 12-second handshake deadline, fall to the next handler and lead to a
                // retry.
                break;
            }
            catch (Exception exception) when (exception is WebSocketException or NodeFault or JsonException or DecoderFallbackException or IOException or HttpRequestException or OperationCanceledException or InvalidOperationException)
            {
                link.Status = "offline";
            }
            finally
            {
                Volatile.Write(ref link.Socket, null);
            }
            if (!stop.IsCancellationRequested)
            {
                // failures++ passes the count before incrementing, so the first retry uses 0.
                // Cancellation during the delay ends the loop rather than reconnecting.
                try { await Task.Delay(H1ConnectorProtocol.ReconnectDelay(failures++, 0), stop); }
                catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
            }
        }
        link.Status = "offline";
    }

    /// <summary>
    /// Waits on both a 20-second heartbeat tick and the next incoming frame, and handles frames one
    /// at a time. A dispatch is awaited in full before the next Receive starts. An unknown frame
    /// type throws, which ends this connection and triggers a reconnect.
    /// </summary>
    private async Task HandleLinkAsync(Link link, ClientWebSocket socket, CancellationToken stop)
    {
        using PeriodicTimer heartbeat = new(TimeSpan.FromSeconds(20));
        Task<bool> ping = heartbeat.WaitForNextTickAsync(stop).AsTask();
        Task<JsonDocument> incoming = Receive(socket, stop);
        while (!stop.IsCancellationRequested && socket.State == WebSocketState.Open)
        {
            await Task.WhenAny(ping, incoming);
            if (incoming.IsCompleted)
            {
                using JsonDocument message = await incoming;
                JsonElement frame = message.RootElement;
                switch (Text(frame, "type", 16))
                {
                    case "stored":
                    case "pong":
                        break;
                    case "dispatch":
                        await DispatchAsync(link, socket, ParseDispatch(frame), stop);
                        break;
                    default:
                        throw Fault(502, "local_frame_invalid");
                }
                incoming = Receive(socket, stop);
            }
            if (ping.IsCompleted)
            {
                // A false result means the timer can no longer tick, so the method returns and
                // MaintainLinkAsync goes round its loop again.
                if (!await ping) return;
                await Send(socket, new { type = "ping" }, stop);
                ping = heartbeat.WaitForNextTickAsync(stop).AsTask();
            }
        }
    }

    /// <summary>
    /// The key set must match exactly: no extra keys, no missing keys, and capability_kind equal to
    /// the local kind. Task ids are "task-" plus 32 lowercase hex characters (37 in total), and
    /// digests are 64 lowercase hex characters. input_json must be an object, timeout_seconds an
    /// integer from 1 to 15, and expires_at a date string.
    /// </summary>
    private static LocalDispatch ParseDispatch(JsonElement value)
    {
        // The list is already in ordinal order, which SequenceEqual needs because the frame's
        // names are sorted before the comparison.
        string[] expected = ["action_name", "capability_kind", "expires_at", "input_json", "input_sha256", "policy_digest", "task_id", "timeout_seconds", "type"];
        if (value.ValueKind != JsonValueKind.Object
            || !value.EnumerateObject().Select(x => x.Name).Order(StringComparer.Ordinal).SequenceEqual(expected)
            || Text(value, "capability_kind", 24) != LocalKind)
            throw Fault(422, "local_frame_invalid");
        string taskId = Text(value, "task_id", 37);
        string policyDigest = Text(value, "policy_digest", 64);
        string inputSha256 = Text(value, "input_sha256", 64);
        JsonElement input = value.GetProperty("input_json");
        JsonElement timeout = value.GetProperty("timeout_seconds");
        JsonElement expires = value.GetProperty("expires_at");
        if (!taskId.StartsWith("task-", StringComparison.Ordinal) || taskId.Length != 37 || !LocalBridgeHex.ContainsOnlyLowerHex(taskId.AsSpan(5))
            || !IsDigest(policyDigest) || !IsDigest(inputSha256) || input.ValueKind != JsonValueKind.Object
            || timeout.ValueKind != JsonValueKind.Number || !timeout.TryGetInt32(out int timeoutSeconds) || timeoutSeconds is < 1 or > 15
            || expires.ValueKind != JsonValueKind.String || !expires.TryGetDateTimeOffset(out DateTimeOffset expiresAt))
            throw Fault(422, "local_frame_invalid");
        return new LocalDispatch(taskId, Text(value, "action_name", 64), policyDigest, input, inputSha256, timeoutSeconds, expiresAt);
    }

    /// <summary>
    /// Checks run in a fixed order: expiry, then size, hash, timeout and TTL against the approved
    /// proposal, then the gate lease. Each rejection is answered with a failed result frame and
    /// leaves the link open. Only an acquired lease leads to the local HTTP call.
    /// </summary>
    private async Task DispatchAsync(Link link, ClientWebSocket socket, LocalDispatch frame, CancellationToken stop)
    {
        // GetRawText returns the input exactly as it appeared in the received frame, so the hash
        // below covers the bytes the site sent and not a re-serialized form.
        byte[] input = Utf8.GetBytes(frame.Input.GetRawText());
        LocalCapabilityGate.CapabilityProposal proposal = link.Slot.Proposal;
        if (frame.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            await Fail(socket, frame.TaskId, "task_expired_before_dispatch", stop);
            return;
        }
        // Inputs above 65536 bytes, a hash mismatch or a timeout that differs from the proposal
        // are all refused. So is any expiry later than the proposal's TTL plus 5 seconds; with a
        // 60-second TTL at 12:00:00, an expiry of 12:01:06 is refused.
        if (input.Length > 65536 || H1ConnectorProtocol.Hash(input) != frame.InputSha256 || frame.TimeoutSeconds != proposal.TimeoutSeconds || frame.ExpiresAt > DateTimeOffset.UtcNow.AddSeconds(proposal.TaskTtlSeconds + 5))
        {
            await Fail(socket, frame.TaskId, "local_dispatch_policy_mismatch", stop);
            return;
        }
        if (!gate.TryAcquire(link.Slot.Id, frame.ActionName, frame.PolicyDigest, frame.TaskId, frame.ExpiresAt, out var lease, out var denial) || lease is null)
        {
            await Fail(socket, frame.TaskId, denial ?? "local_dispatch_denied", stop);
            return;
        }
        using CancellationTokenSource current = CancellationTokenSource.CreateLinkedTokenSource(stop);
        TimeSpan remaining = frame.ExpiresAt - DateTimeOffset.UtcNow;
        current.CancelAfter(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero);
        LocalReadonlyResult? result = null;
        string failure = "local_dispatch_cancelled";
        try
        {
            await Send(socket, new { type = "ack", task_id = frame.TaskId }, current.Token);
            await Send(socket, new { type = "running", task_id = frame.TaskId }, current.Token);
            // The lease is checked again after the ack and running frames, so a policy change made
            // during those sends stops execution before the local request is made.
            if (!gate.IsCurrent(lease)) throw Fault(409, "local_dispatch_policy_changed");
            result = await LocalHttpReadonlySlot.ExecuteAsync(new LocalReadonlyEndpoint(new Uri(proposal.TargetUrl), proposal.HttpMethod, proposal.InputSchema, frame.TimeoutSeconds), frame.Input, current.Token);
        }
        catch (NodeFault fault)
        {
            failure = fault.Code;
        }
        catch (OperationCanceledException) when (current.IsCancellationRequested)
        {
        }
        catch (WebSocketException)
        {
            failure = "local_dispatch_transport_closed";
        }
        finally
        {
            // The lease is settled on every path, including exceptions not caught above. If Settle
            // returns false, a successful result is discarded and reported as a failure with the
            // current code, "local_dispatch_cancelled" unless a fault set another.
            if (!gate.Settle(lease, result is null ? "failed" : "succeeded")) result = null;
        }
        // If the link itself is stopping, no result frame is sent; the exception unwinds to
        // MaintainLinkAsync, which ends the loop.
        stop.ThrowIfCancellationRequested();
        if (result is null)
        {
            await Fail(socket, frame.TaskId, failure, stop);
            return;
        }
        await SendResult(socket, frame.TaskId, result, stop);
    }

    private static bool IsDigest(string value) => value.Length == 64 && LocalBridgeHex.ContainsOnlyLowerHex(value.AsSpan());

    /// <summary>
    /// Failures use the same "result" frame type as successes, with state "failed" and a machine
    /// code in error.
    /// </summary>
    private static Task Fail(ClientWebSocket socket, string task, string error, CancellationToken stop)
        => Send(socket, new { type = "result", task_id = task, state = "failed", error }, stop);

    /// <summary>
    /// Each object goes out as one complete text message, with endOfMessage set on the only send.
    /// </summary>
    private static async Task Send(ClientWebSocket socket, object value, CancellationToken stop)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(value, NodeJson.Options);
        await socket.SendAsync(new ReadOnlyMemory<byte>(bytes), WebSocketMessageType.Text, true, stop);
    }

    /// <summary>
    /// The output bytes are embedded as raw JSON. Validation is left on, so the writer throws if
    /// result.Bytes is not a single valid JSON value. The result digest is sent alongside.
    /// </summary>
    private static async Task SendResult(ClientWebSocket socket, string task, LocalReadonlyResult result, CancellationToken stop)
    {
        using MemoryStream memory = new();
        using (Utf8JsonWriter writer = new(memory))
        {
            writer.WriteStartObject();
            writer.WriteString("type", "result");
            writer.WriteString("task_id", task);
            writer.WriteString("state", "succeeded");
            writer.WritePropertyName("output_json");
            writer.WriteRawValue(result.Bytes, false);
            writer.WriteString("result_sha256", result.Digest);
            writer.WriteEndObject();
        }
        await socket.SendAsync(new ReadOnlyMemory<byte>(memory.ToArray()), WebSocketMessageType.Text, true, stop);
    }

    /// <summary>
    /// Collects fragments into a fixed 98304-byte buffer. A binary or close frame raises
    /// local_ws_closed. A message of exactly 98304 bytes still parses, but one that fills the
    /// buffer without ending raises 413 local_frame_limit.
    /// </summary>
    private static async Task<JsonDocument> Receive(ClientWebSocket socket, CancellationToken stop)
    {
        byte[] bytes = new byte[98304];
        int used = 0;
        while (used < bytes.Length)
        {
            ValueWebSocketReceiveResult received = await socket.ReceiveAsync(bytes.AsMemory(used), stop);
            if (received.MessageType != WebSocketMessageType.Text) throw Fault(502, "local_ws_closed");
            used += received.Count;
            if (received.EndOfMessage)
            {
                Utf8.GetCharCount(bytes, 0, used); // Strict UTF-8 check before parsing.
                return JsonDocument.Parse(bytes.AsMemory(0, used), FrameJson);
            }
        }
        throw Fault(413, "local_frame_limit");
    }

    /// <summary>
    /// Connection state for one slot. It holds the slot snapshot taken when the link was created,
    /// its own cancellation source linked to host shutdown, the running maintenance task, a status
    /// string read by other threads, and the current socket for aborts.
    /// </summary>
    private sealed class Link : IDisposable
    {
        internal readonly LocalCapabilityGate.SlotState Slot;
        internal readonly CancellationTokenSource Stop;
        /// <summary>
        /// Assigned by MaintainAsync just after the entry is added, so readers must cope with null.
        /// </summary>
        internal Task? Task;
        /// <summary>
        /// Written by the link task and read by the status endpoint and tray on other threads. The
        /// values used are "connecting", "online" and "offline".
        /// </summary>
        internal volatile string Status;
        /// <summary>
        /// Accessed through Volatile.Read and Volatile.Write. It is null whenever no connection
        /// attempt is in progress.
        /// </summary>
        internal ClientWebSocket? Socket;

        public Link(LocalCapabilityGate.SlotState slot, CancellationToken stop)
        {
            Slot = slot;
            Stop = CancellationTokenSource.CreateLinkedTokenSource(stop);
            Status = "connecting";
        }

        /// <summary>
        /// Cancelling first stops the reconnect loop. Aborting then unblocks any pending receive or
        /// send. ObjectDisposedException is ignored for the moment when the socket has been
        /// disposed but not yet cleared.
        /// </summary>
        internal void Disconnect()
        {
            Stop.Cancel();
            try { Volatile.Read(in Socket)?.Abort(); } catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Only the cancellation source belongs to the Link. The socket is owned and disposed by
        /// MaintainLinkAsync.
        /// </summary>
        public void Dispose() => Stop.Dispose();
    }

    /// <summary>
    /// Persisted through the node root. EnsureBindingAsync reuses a stored value only while
    /// AccountId, PolicyDigest and ExpiresAt still fit the current account and slot.
    /// </summary>
    internal sealed record Binding(string AccountId, string NodeId, string PolicyDigest, string Token, DateTimeOffset ExpiresAt);
    private sealed record Toggle(bool Enabled);
    /// <summary>
    /// The required name passed to Body is the snake_case form, expected_policy_digest, and the
    /// other request records follow the same mapping.
    /// </summary>
    private sealed record Approve(string ExpectedPolicyDigest);
    private sealed record Bootstrap(string Token);
    private sealed record Enrollment(string Email);
    private sealed record Completion(string Email, string ChallengeId, string Code);
    /// <summary>
    /// Has no fields, so Body still enforces the JSON content type and a parseable body while
    /// requiring nothing.
    /// </summary>
    private sealed record EmptyRequest;

    /// <summary>
    /// Input is a JsonElement that borrows from the received JsonDocument, so it stays valid only
    /// inside HandleLinkAsync's using scope for that message.
    /// </summary>
    private sealed record LocalDispatch(string TaskId, string ActionName, string PolicyDigest, JsonElement Input, string InputSha256, int TimeoutSeconds, DateTimeOffset ExpiresAt);

    private const string LocalStatusPage = """
<!doctype html>
<html lang="zh-CN">
<head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width,initial-scale=1">
<title>PELNORO Local</title>
<style>
  *, *::before, *::after { box-sizing: border-box; }
  :root {
    color-scheme: light dark;
    --bg: #EEF1F6;
    --card: rgba(255, 255, 255, 0.78);
    --card-border: rgba(255, 255, 255, 0.92);
    --card-outer: rgba(15, 23, 42, 0.08);
    --subtle: rgba(17, 20, 24, 0.055);
    --subtle-hover: rgba(17, 20, 24, 0.095);
    --line: rgba(17, 20, 24, 0.09);
    --ink: #141518;
    --ink-2: #4B505C;
    --ink-3: #7A808E;
    --cta-bg: #141518;
    --cta-fg: #FFFFFF;
    --green: #34C759;
    --blue: #0A84FF;
    --amber: #FF9F0A;
    --red: #FF3B30;
    --switch-off: rgba(120, 120, 128, 0.28);
    --shadow: 0 14px 36px rgba(15, 23, 42, 0.12), 0 2px 6px rgba(15, 23, 42, 0.05);
  }
  html[data-theme="dark"] {
    --bg: #111216;
    --card: rgba(34, 37, 45, 0.78);
    --card-border: rgba(255, 255, 255, 0.16);
    --card-outer: rgba(0, 0, 0, 0.55);
    --subtle: rgba(255, 255, 255, 0.075);
    --subtle-hover: rgba(255, 255, 255, 0.13);
    --line: rgba(255, 255, 255, 0.11);
    --ink: #F5F6FA;
    --ink-2: #B8BECB;
    --ink-3: #808796;
    --cta-bg: #F5F6FA;
    --cta-fg: #111216;
    --switch-off: rgba(120, 120, 128, 0.42);
    --shadow: 0 18px 42px rgba(0, 0, 0, 0.55), 0 2px 8px rgba(0, 0, 0, 0.35);
  }
  html, body {
    margin: 0;
    padding: 0;
    min-height: 100%;
    background: radial-gradient(circle at 20% 0%, rgba(10, 132, 255, 0.09), transparent 55%), var(--bg);
    color: var(--ink);
    font-family: -apple-system, BlinkMacSystemFont, "SF Pro Text", "PingFang SC", "Segoe UI", "Microsoft YaHei", sans-serif;
    -webkit-font-smoothing: antialiased;
    font-size: 13px;
    line-height: 1.45;
  }
  [hidden] { display: none !important; }
  .shell {
    width: 100%;
    max-width: 360px;
    margin: 0 auto;
    padding: 12px;
    display: flex;
    flex-direction: column;
    gap: 10px;
  }
  .glass {
    background: var(--card);
    -webkit-backdrop-filter: blur(22px) saturate(180%);
    backdrop-filter: blur(22px) saturate(180%);
    border: 1px solid var(--card-border);
    box-shadow: var(--shadow), 0 0 0 0.5px var(--card-outer);
    border-radius: 20px;
    padding: 13px 14px;
  }
  .top-row {
    display: flex;
    align-items: center;
    justify-content: space-between;
    gap: 10px;
  }
  .brand {
    display: flex;
    align-items: center;
    gap: 9px;
    min-width: 0;
    flex: 1;
  }
  .brand > div { min-width: 0; flex: 1; }
  .brand-mark {
    width: 28px;
    height: 28px;
    border-radius: 9px;
    background: var(--cta-bg);
    color: var(--cta-fg);
    display: inline-flex;
    align-items: center;
    justify-content: center;
    flex-shrink: 0;
  }
  .brand-mark svg { width: 16px; height: 16px; fill: none; stroke: currentColor; stroke-width: 2.2; stroke-linecap: round; stroke-linejoin: round; }
  .brand-title {
    font-size: 14px;
    font-weight: 600;
    letter-spacing: -0.015em;
    line-height: 1.2;
  }
  .brand-sub {
    font-size: 11px;
    color: var(--ink-3);
    overflow: hidden;
    text-overflow: ellipsis;
    white-space: nowrap;
    max-width: 100%;
  }
  .top-controls {
    display: flex;
    align-items: center;
    gap: 8px;
    flex-shrink: 0;
  }
  .mini-icon {
    width: 26px;
    height: 26px;
    border: 0;
    border-radius: 50%;
    background: var(--subtle);
    color: var(--ink-2);
    font: 600 10.5px/1 inherit;
    cursor: pointer;
    display: inline-flex;
    align-items: center;
    justify-content: center;
  }
  .mini-icon:hover { background: var(--subtle-hover); color: var(--ink); }

  /* Apple Switch */
  .switch {
    position: relative;
    width: 46px;
    height: 27px;
    border: 0;
    border-radius: 999px;
    background: var(--switch-off);
    cursor: pointer;
    padding: 0;
    flex-shrink: 0;
    transition: background 0.2s ease;
  }
  .switch::after {
    content: "";
    position: absolute;
    top: 2px;
    left: 2px;
    width: 23px;
    height: 23px;
    border-radius: 50%;
    background: #FFFFFF;
    box-shadow: 0 2px 5px rgba(0, 0, 0, 0.22);
    transition: transform 0.2s cubic-bezier(0.22, 1, 0.36, 1);
  }
  .switch[aria-checked="true"] { background: var(--green); }
  .switch[aria-checked="true"]::after { transform: translateX(19px); }
  .switch:disabled { opacity: 0.45; cursor: default; }
  .switch-sm { width: 38px; height: 22px; }
  .switch-sm::after { width: 18px; height: 18px; }
  .switch-sm[aria-checked="true"]::after { transform: translateX(16px); }

  .status-strip {
    margin-top: 11px;
    padding-top: 10px;
    border-top: 1px solid var(--line);
    display: flex;
    align-items: center;
    justify-content: space-between;
    gap: 8px;
    font-size: 12px;
    color: var(--ink-2);
  }
  .status-left {
    display: flex;
    align-items: center;
    gap: 8px;
    min-width: 0;
  }
  .dot {
    width: 8px;
    height: 8px;
    border-radius: 50%;
    background: var(--ink-3);
    flex-shrink: 0;
  }
  .dot[data-state="online"] { background: var(--green); box-shadow: 0 0 0 3px rgba(52, 199, 89, 0.18); }
  .dot[data-state="pending"] { background: var(--blue); box-shadow: 0 0 0 3px rgba(10, 132, 255, 0.20); }
  .dot[data-state="paused"] { background: var(--ink-3); }

  .section-label {
    margin: 0 0 8px;
    font-size: 11px;
    font-weight: 600;
    color: var(--ink-3);
    letter-spacing: 0.02em;
    display: flex;
    align-items: center;
    justify-content: space-between;
  }

  /* Pending Approval Card — 3 human-readable lines + foldable technical details */
  .approval-card {
    border: 1px solid rgba(10, 132, 255, 0.32);
    background: linear-gradient(160deg, rgba(10, 132, 255, 0.08), transparent 70%), var(--card);
  }
  .approval-item {
    display: flex;
    flex-direction: column;
    gap: 8px;
  }
  .approval-item + .approval-item {
    margin-top: 10px;
    padding-top: 10px;
    border-top: 1px solid var(--line);
  }
  .approval-head {
    display: flex;
    align-items: center;
    justify-content: space-between;
    gap: 8px;
  }
  .approval-title { font-size: 13.5px; font-weight: 600; }
  .chip {
    display: inline-flex;
    align-items: center;
    padding: 2px 8px;
    border-radius: 999px;
    background: var(--subtle);
    color: var(--ink-2);
    font-size: 10.5px;
    font-weight: 500;
    white-space: nowrap;
  }
  .approval-meta {
    margin: 0;
    font-size: 12px;
    color: var(--ink-2);
    overflow-wrap: anywhere;
  }
  .btn-row {
    display: flex;
    align-items: center;
    gap: 8px;
  }
  .btn-primary, .btn-ghost, .btn-danger-text {
    border-radius: 999px;
    font: 500 12px/1 inherit;
    cursor: pointer;
    white-space: nowrap;
    transition: opacity 0.15s ease, background 0.15s ease;
  }
  .btn-primary {
    flex: 1;
    height: 32px;
    padding: 0 14px;
    border: 0;
    background: var(--cta-bg);
    color: var(--cta-fg);
  }
  .btn-primary:hover { opacity: 0.88; }
  .btn-primary:disabled, .btn-ghost:disabled { opacity: 0.45; cursor: default; }
  .btn-ghost {
    height: 32px;
    padding: 0 13px;
    border: 1px solid var(--line);
    background: var(--subtle);
    color: var(--ink);
  }
  .btn-ghost:hover { background: var(--subtle-hover); }
  .btn-danger-text {
    border: 0;
    background: transparent;
    color: var(--ink-3);
    padding: 4px 6px;
    font-size: 11px;
  }
  .btn-danger-text:hover { color: var(--red); }

  details.audit-details {
    font-size: 11.5px;
    color: var(--ink-2);
  }
  details.audit-details summary {
    cursor: pointer;
    color: var(--ink-3);
    user-select: none;
    list-style: none;
  }
  details.audit-details summary::-webkit-details-marker { display: none; }
  .detail-grid {
    margin-top: 7px;
    padding: 8px 10px;
    border-radius: 12px;
    background: var(--subtle);
    font-size: 11px;
    display: flex;
    flex-direction: column;
    gap: 4px;
    overflow-wrap: anywhere;
  }
  .detail-grid code { font-family: ui-monospace, SFMono-Regular, Consolas, monospace; font-size: 10.5px; }

  /* Capability List */
  .cap-list {
    display: flex;
    flex-direction: column;
    gap: 8px;
    max-height: 220px;
    overflow-y: auto;
  }
  .cap-row {
    display: flex;
    align-items: center;
    justify-content: space-between;
    gap: 8px;
    padding: 8px 10px;
    border-radius: 14px;
    background: var(--subtle);
  }
  .cap-main { min-width: 0; flex: 1; }
  .cap-name {
    font-size: 12.5px;
    font-weight: 500;
    display: flex;
    align-items: center;
    gap: 6px;
  }
  .cap-sub {
    margin-top: 2px;
    font-size: 11px;
    color: var(--ink-3);
    overflow: hidden;
    text-overflow: ellipsis;
    white-space: nowrap;
  }
  .cap-actions {
    display: flex;
    align-items: center;
    gap: 4px;
    flex-shrink: 0;
  }
  .empty-hint {
    margin: 0;
    font-size: 12px;
    color: var(--ink-3);
    line-height: 1.5;
  }

  /* Inline Drawers (Connect AI / Account Login) */
  .tabs {
    display: flex;
    flex-wrap: wrap;
    gap: 4px;
    margin-bottom: 8px;
  }
  .tab-btn {
    border: 1px solid var(--line);
    border-radius: 999px;
    background: var(--subtle);
    color: var(--ink-2);
    padding: 4px 9px;
    font: 500 11px/1.2 inherit;
    cursor: pointer;
  }
  .tab-btn[aria-selected="true"] {
    background: var(--cta-bg);
    color: var(--cta-fg);
    border-color: transparent;
  }
  .code-box {
    margin: 0 0 8px;
    padding: 9px 10px;
    border-radius: 12px;
    background: var(--subtle);
    font: 11px/1.45 ui-monospace, SFMono-Regular, Consolas, monospace;
    color: var(--ink);
    max-height: 132px;
    overflow: auto;
    white-space: pre-wrap;
    overflow-wrap: anywhere;
  }
  .field {
    width: 100%;
    height: 34px;
    padding: 0 12px;
    border: 1px solid var(--line);
    border-radius: 12px;
    background: var(--subtle);
    color: var(--ink);
    font: inherit;
    font-size: 12.5px;
    outline: none;
    margin-bottom: 8px;
  }
  .field:focus { border-color: var(--ink); }

  .footer-bar {
    display: flex;
    align-items: center;
    justify-content: space-between;
    gap: 8px;
    padding: 2px 4px;
  }
  .foot-link {
    border: 0;
    background: transparent;
    color: var(--ink-2);
    font: 500 12px/1 inherit;
    padding: 6px 8px;
    border-radius: 999px;
    cursor: pointer;
    text-decoration: none;
  }
  .foot-link:hover { background: var(--subtle); color: var(--ink); }
  .toast {
    position: fixed;
    left: 50%;
    bottom: 12px;
    transform: translateX(-50%);
    padding: 6px 14px;
    border-radius: 999px;
    background: var(--cta-bg);
    color: var(--cta-fg);
    font-size: 11.5px;
    font-weight: 500;
    box-shadow: 0 8px 22px rgba(0, 0, 0, 0.25);
    z-index: 20;
    max-width: calc(100% - 24px);
    text-align: center;
  }
</style>
</head>
<body>
<main class="shell" data-tray-app>
  <section class="glass">
    <div class="top-row">
      <div class="brand">
        <span class="brand-mark" aria-hidden="true">
          <svg viewBox="0 0 24 24"><path d="M5 18V6l6.5 12V6M15 6l4 12 4-12"/></svg>
        </span>
        <div>
          <div class="brand-title">PELNORO Local</div>
          <div class="brand-sub" data-account-line>正在连接本机状态…</div>
        </div>
      </div>
      <div class="top-controls">
        <button type="button" class="mini-icon" data-lang-btn title="中文 / EN">EN</button>
        <button type="button" class="mini-icon" data-theme-btn title="浅色 / 深色">◐</button>
        <button type="button" class="switch" role="switch" aria-checked="false" data-master-switch aria-label="对外开放总开关"></button>
      </div>
    </div>
    <div class="status-strip">
      <div class="status-left">
        <span class="dot" data-status-dot data-state="paused"></span>
        <span data-status-text>已暂停 · 不接收外部请求</span>
      </div>
      <button type="button" class="btn-danger-text" data-auth-toggle>登录</button>
    </div>
  </section>

  <section class="glass approval-card" data-approval-section hidden>
    <p class="section-label">
      <span data-i18n-approval-head>待你确认的能力挂载</span>
      <span class="chip" data-approval-count>0</span>
    </p>
    <div data-approval-list></div>
  </section>

  <section class="glass" data-login-drawer hidden>
    <p class="section-label"><span data-i18n-login-head>绑定本机 L1 账号</span></p>
    <form data-email-begin-form>
      <input class="field" type="email" required placeholder="输入你的常用邮箱" data-email-input>
      <div class="btn-row">
        <button type="submit" class="btn-primary" data-email-send-btn>发送验证码</button>
        <button type="button" class="btn-ghost" data-login-cancel>取消</button>
      </div>
    </form>
    <form data-email-complete-form hidden>
      <input class="field" type="text" inputmode="numeric" maxlength="6" required placeholder="输入 6 位邮箱验证码" data-code-input>
      <div class="btn-row">
        <button type="submit" class="btn-primary" data-email-verify-btn>完成绑定</button>
        <button type="button" class="btn-ghost" data-login-back>重填邮箱</button>
      </div>
    </form>
  </section>

  <section class="glass" data-caps-section>
    <p class="section-label">
      <span data-i18n-caps-head>已挂载能力</span>
      <span class="chip" data-caps-count>0</span>
    </p>
    <div class="cap-list" data-caps-list></div>
  </section>

  <section class="glass" data-connect-drawer hidden>
    <p class="section-label">
      <span data-i18n-connect-head>连接我的桌面 AI</span>
      <button type="button" class="btn-danger-text" data-connect-close>收起</button>
    </p>
    <div class="tabs" role="tablist" data-client-tabs>
      <button type="button" class="tab-btn" role="tab" data-client="doubao" aria-selected="true">豆包电脑版</button>
      <button type="button" class="tab-btn" role="tab" data-client="claude" aria-selected="false">Claude</button>
      <button type="button" class="tab-btn" role="tab" data-client="codex" aria-selected="false">ChatGPT·Codex</button>
      <button type="button" class="tab-btn" role="tab" data-client="hermes" aria-selected="false">Hermes</button>
      <button type="button" class="tab-btn" role="tab" data-client="cursor" aria-selected="false">Cursor</button>
    </div>
    <p class="empty-hint" data-client-hint style="margin-bottom:6px;"></p>
    <pre class="code-box" data-client-snippet></pre>
    <div class="btn-row">
      <button type="button" class="btn-primary" data-copy-snippet>复制配置</button>
      <button type="button" class="btn-ghost" data-open-skills>Skill 文件夹</button>
    </div>
  </section>

  <footer class="footer-bar">
    <button type="button" class="foot-link" data-connect-toggle>连接我的 AI</button>
    <a class="foot-link" href="https://portal.example/zh/space?tab=needs#focus-messages" target="_blank" rel="noopener" data-inbox-link>信箱 ↗</a>
    <a class="foot-link" href="https://portal.example" target="_blank" rel="noopener" data-web-link>网页 ↗</a>
  </footer>
</main>
<div class="toast" data-toast hidden role="status" aria-live="polite"></div>

<script>
(() => {
  const qs = s => document.querySelector(s);
  const el = (tag, cls, text) => {
    const n = document.createElement(tag);
    if (cls) n.className = cls;
    if (text !== undefined) n.textContent = text;
    return n;
  };
  let lang = (navigator.language || '').toLowerCase().startsWith('en') ? 'en' : 'zh';
  const say = (zh, en) => lang === 'en' ? en : zh;
  let sessionToken = null;
  let state = null;
  let configs = null;
  let activeClient = 'doubao';
  let loginEmail = '';
  let loginChallenge = '';
  let toastTimer = 0;

  const masterSwitch = qs('[data-master-switch]');
  const accountLine = qs('[data-account-line]');
  const statusDot = qs('[data-status-dot]');
  const statusText = qs('[data-status-text]');
  const authToggle = qs('[data-auth-toggle]');
  const approvalSection = qs('[data-approval-section]');
  const approvalCount = qs('[data-approval-count]');
  const approvalList = qs('[data-approval-list]');
  const capsCount = qs('[data-caps-count]');
  const capsList = qs('[data-caps-list]');
  const loginDrawer = qs('[data-login-drawer]');
  const emailBeginForm = qs('[data-email-begin-form]');
  const emailCompleteForm = qs('[data-email-complete-form]');
  const emailInput = qs('[data-email-input]');
  const codeInput = qs('[data-code-input]');
  const connectDrawer = qs('[data-connect-drawer]');
  const clientHint = qs('[data-client-hint]');
  const clientSnippet = qs('[data-client-snippet]');
  const toastEl = qs('[data-toast]');

  function toast(msg) {
    toastEl.textContent = msg;
    toastEl.hidden = false;
    clearTimeout(toastTimer);
    toastTimer = setTimeout(() => { toastEl.hidden = true; }, 2400);
  }

  function applyTheme(dark) {
    document.documentElement.dataset.theme = dark ? 'dark' : 'light';
  }
  applyTheme(window.matchMedia && window.matchMedia('(prefers-color-scheme: dark)').matches);
  qs('[data-theme-btn]').addEventListener('click', () => {
    applyTheme(document.documentElement.dataset.theme !== 'dark');
  });

  function syncStaticLabels() {
    qs('[data-lang-btn]').textContent = lang === 'en' ? '中' : 'EN';
    qs('[data-i18n-approval-head]').textContent = say('待你确认的能力挂载', 'Pending Approval');
    qs('[data-i18n-login-head]').textContent = say('绑定本机 L1 账号', 'Sign in to PELNORO');
    qs('[data-i18n-caps-head]').textContent = say('已挂载能力', 'Capabilities');
    qs('[data-i18n-connect-head]').textContent = say('连接我的桌面 AI', 'Connect Desktop AI');
    qs('[data-connect-toggle]').textContent = say('连接我的 AI', 'Connect AI');
    qs('[data-connect-close]').textContent = say('收起', 'Hide');
    qs('[data-copy-snippet]').textContent = say('复制配置', 'Copy Config');
    qs('[data-open-skills]').textContent = say('Skill 文件夹', 'Skills Folder');
    qs('[data-inbox-link]').textContent = say('信箱 ↗', 'Inbox ↗');
    qs('[data-web-link]').textContent = say('网页 ↗', 'Web ↗');
    const siteBase = (state?.account?.origin || 'https://portal.example').replace(/\/$/, '');
    qs('[data-inbox-link]').href = siteBase + (lang === 'en' ? '/en/space?tab=needs#focus-messages' : '/zh/space?tab=needs#focus-messages');
    qs('[data-web-link]').href = siteBase;
    emailInput.placeholder = say('输入你的常用邮箱', 'Enter your email address');
    codeInput.placeholder = say('输入 6 位邮箱验证码', '6-digit email code');
    qs('[data-email-send-btn]').textContent = say('发送验证码', 'Send Code');
    qs('[data-email-verify-btn]').textContent = say('完成绑定', 'Verify & Bind');
    qs('[data-login-cancel]').textContent = say('取消', 'Cancel');
    qs('[data-login-back]').textContent = say('重填邮箱', 'Back');
    render();
    renderClientSnippet();
  }
  qs('[data-lang-btn]').addEventListener('click', () => { lang = lang === 'en' ? 'zh' : 'en'; syncStaticLabels(); });

  async function api(path, method = 'GET', body = null) {
    const headers = {};
    if (sessionToken) headers['Authorization'] = 'Bearer ' + sessionToken;
    if (body !== null) headers['Content-Type'] = 'application/json';
    const res = await fetch(path, {
      method,
      headers,
      body: body !== null ? JSON.stringify(body) : undefined,
      credentials: 'omit',
      cache: 'no-store'
    });
    const data = await res.json().catch(() => ({}));
    if (!res.ok) throw new Error(data.error || ('http_' + res.status));
    return data;
  }

  async function refresh() {
    if (!sessionToken) return;
    try {
      state = await api('/api/local/status');
      render();
    } catch (err) {
      statusDot.dataset.state = 'paused';
      statusText.textContent = say('会话已过期，请重新从托盘打开', 'Session expired — reopen from tray');
    }
  }

  function render() {
    if (!state) return;
    const acct = state.account;
    const pending = Array.isArray(state.pending_approval) ? state.pending_approval : [];
    const caps = (Array.isArray(state.capabilities) ? state.capabilities : []).filter(c => c.approval_state !== 'pending_approval');
    const connMap = new Map((state.connections || []).map(c => [c.id, c.state]));
    const activeCount = caps.filter(c => c.approval_state === 'approved' && c.enabled).length;

    masterSwitch.setAttribute('aria-checked', String(Boolean(state.master_enabled)));
    accountLine.textContent = acct ? `${acct.account_id} · L1` : say('未绑定账号 · 仅本地模式', 'Not signed in · local only');
    const hasActiveRemote = caps.some(c => c.slot === 'local_http_readonly' && (c.approval_state === 'approved' || c.revoke_pending));
    const canSignOut = Boolean(acct) && !state.master_enabled && !hasActiveRemote;
    authToggle.textContent = acct ? (canSignOut ? say('退出账号', 'Sign out') : say('已绑定', 'Signed in')) : say('登录', 'Sign in');
    authToggle.disabled = Boolean(acct) && !canSignOut;
    authToggle.title = Boolean(acct) && !canSignOut ? say('请先关闭总开关并撤销活跃本地能力后再退出账号', 'Pause master switch and revoke active local capabilities before signing out') : '';
    const siteBase = (acct?.origin || 'https://portal.example').replace(/\/$/, '');
    qs('[data-inbox-link]').href = siteBase + (lang === 'en' ? '/en/space?tab=needs#focus-messages' : '/zh/space?tab=needs#focus-messages');
    qs('[data-web-link]').href = siteBase;

    if (pending.length > 0) {
      statusDot.dataset.state = 'pending';
      statusText.textContent = say(`有 ${pending.length} 项能力申请待你确认`, `${pending.length} capability awaiting approval`);
    } else if (state.master_enabled && state.wss_online) {
      statusDot.dataset.state = 'online';
      statusText.textContent = say(`已在线 · ${activeCount} 项能力开放中`, `Online · ${activeCount} active`);
    } else if (state.master_enabled) {
      statusDot.dataset.state = 'online';
      statusText.textContent = say(`总开关已开 · ${activeCount} 项能力就绪`, `Ready · ${activeCount} enabled`);
    } else {
      statusDot.dataset.state = 'paused';
      statusText.textContent = say('已暂停 · 不接收外部请求', 'Paused · no external traffic');
    }

    // Pending approvals
    approvalSection.hidden = pending.length === 0;
    approvalCount.textContent = String(pending.length);
    const openIds = new Set(Array.from(approvalList.querySelectorAll('details[open]'), d => d.closest('[data-pending-id]')?.dataset.pendingId));
    approvalList.replaceChildren();
    for (const item of pending) {
      const p = item.proposal || {};
      const box = el('div', 'approval-item');
      box.dataset.pendingId = item.id;
      const head = el('div', 'approval-head');
      const httpMethod = String(p.http_method || 'GET').toUpperCase() === 'POST' ? 'POST' : 'GET';
      const slotChip = item.slot === 'inbox_negotiation'
        ? say('站内接洽', 'Inbox')
        : (httpMethod === 'POST' ? say('只读试用 · POST', 'Read-only POST') : say('只读查询 · GET', 'Read-only GET'));
      head.append(
        el('span', 'approval-title', p.title || p.action_name || item.id),
        el('span', 'chip', slotChip)
      );
      const scopeText = item.slot === 'inbox_negotiation'
        ? say('仅接收站内接洽，回复须由你确认', 'Exploratory inbox only — you confirm replies')
        : say(`仅访问本机 ${httpMethod} ${p.target_url || '127.0.0.1'}（只读 ≤64 KiB）· 上限 ${p.max_calls || 1} 次`, `Local ${httpMethod} ${p.target_url || '127.0.0.1'} (read-only <=64 KiB) · limit ${p.max_calls || 1}`);
      const meta = el('p', 'approval-meta', scopeText);

      const det = el('details', 'audit-details');
      det.open = openIds.has(String(item.id));
      det.append(el('summary', '', say('查看详情 ▾', 'Details ▾')));
      const grid = el('div', 'detail-grid');
      grid.append(
        el('div', '', `${say('动作', 'Action')}: ${p.action_name || '-'}`),
        el('div', '', `${say('方法 / 目标', 'Target')}: ${httpMethod} ${p.target_url || 'N/A'}`),
        el('div', '', `${say('允许调用方', 'Caller')}: ${p.buyer_account_id === '*' ? say('任意已登录 L1 账号', 'Any L1 account') : (p.buyer_account_id || '-')}`),
        el('div', '', `${say('超时 / 有效期', 'Timeout / TTL')}: ${p.timeout_seconds || 10}s / ${p.task_ttl_seconds || 60}s`),
        el('div', '', `${say('策略摘要', 'Policy SHA')}: ${(item.policy_digest || '').slice(0, 16)}…`)
      );
      if (p.trial_summary) {
        grid.append(el('div', '', `${say('试用说明', 'Trial scope')}: ${p.trial_summary}`));
      }
      det.append(grid);

      const btns = el('div', 'btn-row');
      const okBtn = el('button', 'btn-primary', say('允许挂载', 'Approve'));
      okBtn.type = 'button';
      okBtn.dataset.approveBtn = item.id;
      okBtn.addEventListener('click', async () => {
        okBtn.disabled = true;
        try {
          await api(`/api/local/capabilities/${encodeURIComponent(item.id)}/approve`, 'POST', { expected_policy_digest: item.policy_digest });
          toast(say('已允许挂载', 'Capability approved'));
          await refresh();
        } catch (err) {
          toast(say('批准未完成：', 'Approval failed: ') + err.message);
        } finally { okBtn.disabled = false; }
      });
      const noBtn = el('button', 'btn-ghost', say('拒绝', 'Reject'));
      noBtn.type = 'button';
      noBtn.dataset.rejectBtn = item.id;
      noBtn.addEventListener('click', async () => {
        noBtn.disabled = true;
        try {
          await api(`/api/local/capabilities/${encodeURIComponent(item.id)}/reject`, 'POST', {});
          toast(say('已拒绝该申请', 'Proposal rejected'));
          await refresh();
        } catch (err) {
          toast(err.message);
        } finally { noBtn.disabled = false; }
      });
      btns.append(okBtn, noBtn);
      box.append(head, meta, det, btns);
      approvalList.append(box);
    }

    // Approved / existing capabilities
    capsCount.textContent = String(caps.length);
    capsList.replaceChildren();
    if (!caps.length) {
      capsList.append(el('p', 'empty-hint', say(
        '还没有挂载能力。点下方「连接我的 AI」，让豆包、ChatGPT、Hermes 或 Claude 帮你把业务接进来。',
        'No capabilities yet. Click "Connect AI" below and let your desktop agent propose a read-only capability.'
      )));
    } else {
      for (const item of caps) {
        const p = item.proposal || {};
        const row = el('div', 'cap-row');
        row.dataset.capId = item.id;
        const main = el('div', 'cap-main');
        const name = el('div', 'cap-name');
        const d = el('span', 'dot');
        const linkState = connMap.get(item.id);
        d.dataset.state = (state.master_enabled && item.approval_state === 'approved' && item.enabled && (item.slot === 'inbox_negotiation' || linkState === 'online')) ? 'online' : 'paused';
        name.append(d, el('span', '', p.title || p.action_name || item.id));
        const capMethod = String(p.http_method || 'GET').toUpperCase() === 'POST' ? 'POST' : 'GET';
        const stateText = item.approval_state === 'revoked' ? say('已撤销', 'Revoked')
          : item.approval_state === 'rejected' ? say('已拒绝', 'Rejected')
          : item.slot === 'inbox_negotiation' ? say('站内接洽', 'Inbox')
          : `${capMethod} · ${item.calls_used || 0}/${p.max_calls || 1} · ${linkState || 'offline'}`;
        main.append(name, el('div', 'cap-sub', stateText));

        const acts = el('div', 'cap-actions');
        if (item.approval_state === 'approved') {
          const sw = el('button', 'switch switch-sm');
          sw.type = 'button';
          sw.setAttribute('role', 'switch');
          sw.setAttribute('aria-checked', String(Boolean(item.enabled)));
          sw.dataset.capToggle = item.id;
          sw.addEventListener('click', async () => {
            sw.disabled = true;
            try {
              await api(`/api/local/capabilities/${encodeURIComponent(item.id)}/toggle`, 'POST', { enabled: !item.enabled });
              await refresh();
            } catch (err) { toast(err.message); } finally { sw.disabled = false; }
          });
          const rev = el('button', 'btn-danger-text', say('撤销', 'Revoke'));
          rev.type = 'button';
          rev.dataset.capRevoke = item.id;
          rev.addEventListener('click', async () => {
            rev.disabled = true;
            try {
              await api(`/api/local/capabilities/${encodeURIComponent(item.id)}/revoke`, 'POST', {});
              toast(say('已撤销授权并断开连接', 'Revoked and disconnected'));
              await refresh();
            } catch (err) { toast(err.message); } finally { rev.disabled = false; }
          });
          acts.append(sw, rev);
        }
        row.append(main, acts);
        capsList.append(row);
      }
    }
  }

  function renderClientSnippet() {
    if (!configs) return;
    for (const b of document.querySelectorAll('[data-client]')) {
      b.setAttribute('aria-selected', String(b.dataset.client === activeClient));
    }
    if (activeClient === 'doubao') {
      clientHint.textContent = say(
        '在豆包电脑版「技能·连接器·伙伴 → 添加自定义连接器（本地命令 Stdio）」粘贴配置，并把安装包里的 skills/pelnoro-local 文件夹拖入「我的技能」。',
        'Add a custom Stdio connector in Doubao Desktop and drop skills/pelnoro-local into My Skills.'
      );
      clientSnippet.textContent = JSON.stringify(configs.doubao?.json || configs.doubao, null, 2);
    } else if (activeClient === 'claude') {
      clientHint.textContent = say('粘贴到 Claude Desktop 的 claude_desktop_config.json。', 'Paste into Claude Desktop claude_desktop_config.json.');
      clientSnippet.textContent = JSON.stringify(configs.claude_desktop, null, 2);
    } else if (activeClient === 'codex') {
      clientHint.textContent = say('粘贴到 ChatGPT / Codex 的 config.toml。', 'Paste into ChatGPT / Codex config.toml.');
      clientSnippet.textContent = configs.codex_config_toml || '';
    } else if (activeClient === 'hermes') {
      clientHint.textContent = say('粘贴到 ~/.hermes/config.yaml。', 'Paste into ~/.hermes/config.yaml.');
      clientSnippet.textContent = configs.hermes_config_yaml || '';
    } else {
      clientHint.textContent = say('粘贴到 Cursor MCP 配置（.cursor/mcp.json）。', 'Paste into Cursor .cursor/mcp.json.');
      clientSnippet.textContent = JSON.stringify(configs.cursor, null, 2);
    }
  }

  masterSwitch.addEventListener('click', async () => {
    if (!state) return;
    masterSwitch.disabled = true;
    try {
      const next = !state.master_enabled;
      await api('/api/local/master', 'POST', { enabled: next });
      toast(next ? say('对外开放已开启', 'Bridge enabled') : say('已暂停并断开外部连接', 'Paused & disconnected'));
      await refresh();
    } catch (err) { toast(err.message); } finally { masterSwitch.disabled = false; }
  });

  authToggle.addEventListener('click', async () => {
    if (state?.account) {
      authToggle.disabled = true;
      try {
        await api('/api/local/account/sign-out', 'POST', {});
        toast(say('已退出本机账号绑定', 'Signed out locally'));
        await refresh();
      } catch (err) {
        toast(say('无法退出：', 'Cannot sign out: ') + err.message);
      } finally { authToggle.disabled = false; }
      return;
    }
    loginDrawer.hidden = !loginDrawer.hidden;
    if (!loginDrawer.hidden) {
      emailBeginForm.hidden = false;
      emailCompleteForm.hidden = true;
      emailInput.focus();
    }
  });
  qs('[data-login-cancel]').addEventListener('click', () => { loginDrawer.hidden = true; });
  qs('[data-login-back]').addEventListener('click', () => { emailBeginForm.hidden = false; emailCompleteForm.hidden = true; });

  emailBeginForm.addEventListener('submit', async e => {
    e.preventDefault();
    const email = emailInput.value.trim();
    if (!email) return;
    const btn = qs('[data-email-send-btn]');
    btn.disabled = true;
    try {
      const res = await api('/api/local/account/email/begin', 'POST', { email });
      loginEmail = email;
      loginChallenge = res.challenge_id;
      emailBeginForm.hidden = true;
      emailCompleteForm.hidden = false;
      codeInput.value = '';
      codeInput.focus();
      toast(say('验证码已发送至邮箱', 'Code sent to email'));
    } catch (err) {
      toast(say('发送失败：', 'Send failed: ') + err.message);
    } finally { btn.disabled = false; }
  });

  emailCompleteForm.addEventListener('submit', async e => {
    e.preventDefault();
    const code = codeInput.value.trim();
    if (!code) return;
    const btn = qs('[data-email-verify-btn]');
    btn.disabled = true;
    try {
      await api('/api/local/account/email/complete', 'POST', { email: loginEmail, challenge_id: loginChallenge, code });
      loginDrawer.hidden = true;
      toast(say('本机 L1 账号绑定成功', 'L1 account bound'));
      await refresh();
    } catch (err) {
      toast(say('验证失败：', 'Verification failed: ') + err.message);
    } finally { btn.disabled = false; }
  });

  qs('[data-connect-toggle]').addEventListener('click', async () => {
    connectDrawer.hidden = !connectDrawer.hidden;
    if (!connectDrawer.hidden && !configs) {
      try {
        configs = await api('/api/local/client-configs');
        renderClientSnippet();
      } catch (err) { toast(err.message); }
    }
  });
  qs('[data-connect-close]').addEventListener('click', () => { connectDrawer.hidden = true; });
  for (const b of document.querySelectorAll('[data-client]')) {
    b.addEventListener('click', () => { activeClient = b.dataset.client; renderClientSnippet(); });
  }
  qs('[data-copy-snippet]').addEventListener('click', async () => {
    try {
      await navigator.clipboard.writeText(clientSnippet.textContent || '');
      toast(say('配置已复制', 'Config copied'));
    } catch {
      toast(say('请手动选中复制上方配置', 'Select and copy the snippet above'));
    }
  });
  qs('[data-open-skills]').addEventListener('click', async () => {
    try {
      const res = await api('/api/local/open-skills-folder', 'POST', {});
      toast(res.opened ? say('已打开 skills/pelnoro-local 文件夹', 'Opened skills/pelnoro-local folder') : (res.path || say('请在安装包目录查看 skills/pelnoro-local', 'See skills/pelnoro-local in package folder')));
    } catch (err) {
      toast(say('打开文件夹失败：', 'Could not open folder: ') + err.message);
    }
  });

  async function boot() {
    const rawHash = (location.hash || '').replace(/^#/, '');
    if (rawHash) history.replaceState(null, '', '/');
    const bootToken = rawHash || sessionStorage.getItem('pelnoro_local_boot') || '';
    if (!bootToken) {
      statusText.textContent = say('请从右下角托盘图标打开状态器', 'Open from the system tray icon');
      return;
    }
    try {
      const res = await fetch('/api/local/bootstrap', {
        method: 'POST',
        headers: { 'Content-Type': 'application/json' },
        body: JSON.stringify({ token: bootToken }),
        credentials: 'omit',
        cache: 'no-store'
      });
      const data = await res.json().catch(() => ({}));
      if (!res.ok || !data.session_token) throw new Error(data.error || 'bootstrap_failed');
      sessionToken = data.session_token;
      syncStaticLabels();
      await refresh();
      setInterval(() => { if (!document.hidden) void refresh(); }, 4000);
    } catch {
      statusText.textContent = say('令牌已失效，请重新点击右下角托盘打开', 'Token expired — click the tray icon again');
    }
  }
  boot();
})();
</script>
</body>
</html>
""";
}
