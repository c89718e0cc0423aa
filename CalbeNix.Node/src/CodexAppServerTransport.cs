/*
 * Runs a child app-server process and talks to it as newline-delimited JSON over its stdin and
 * stdout, matching replies to numbered requests and queuing notifications. Three constructors wire
 * the streams: one starts a pinned executable itself, one adopts a DedicatedCodexProcess, and one
 * takes injected streams with an optional stop hook. Each constructor starts ReadMessages and
 * DrainErrors at once, and InitializeAsync must succeed before any other request. Any protocol
 * breach, size limit or stream error goes through Fail, which keeps the first error, faults every
 * pending request, closes the event queue and ends both read loops, so the transport is then
 * unusable.
 */
using System.Collections.Concurrent;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace CalbeNix.Node;

[SupportedOSPlatform("windows")]
public sealed class CodexAppServerTransport : IAsyncDisposable
{
    /// <summary>
    /// Reported unchanged by ProbeAsync; SupportedSha256 is the lowercase hex digest the path-based
    /// constructor requires of the executable's bytes.
    /// </summary>
    public const string SupportedVersion = "0.133.0";
    public const string SupportedSha256 = "ac1462d39b8f2ecdb24e37c752b45b1765ae9d3bbd0eb1d0e086ee28d7834b84";
    /// <summary>
    /// Each entry becomes a "-c features.&lt;name&gt;=false" argument in the path-based
    /// constructor.
    /// </summary>
    internal static readonly string[] DisabledFeatures = [
        "shell_tool", "unified_exec", "shell_snapshot", "apps", "plugins", "hooks", "plugin_hooks",
        "multi_agent", "multi_agent_v2", "memories", "goals", "image_generation", "computer_use",
        "browser_use", "browser_use_external", "in_app_browser", "code_mode", "code_mode_only",
        "request_permissions_tool", "workspace_dependencies", "tool_suggest", "skill_mcp_dependency_install"];
    /// <summary>
    /// Only the path-based constructor sets process and legacyProcessId; only the adopting
    /// constructor sets providerProcess, and the stream constructor sets neither.
    /// </summary>
    private readonly System.Diagnostics.Process? process;
    private readonly DedicatedCodexProcess? providerProcess;
    private readonly int? legacyProcessId;
    private readonly bool noExecutionEnvironment;
    /// <summary>
    /// Set to 1 by the first DisposeAsync call through Interlocked.Exchange, so later calls return
    /// at once.
    /// </summary>
    private int disposed;
    private readonly System.IO.StreamWriter inputWriter;
    private readonly System.IO.StreamReader outputReader;
    private readonly System.IO.StreamReader errorReader;
    private readonly string dedicatedHome;
    private readonly Task reader, errors;
    private readonly Func<Task<bool>>? testOwnedStop;
    /// <summary>
    /// TryWrite returns false once 128 notifications are waiting, and ReadMessages treats that as
    /// fatal rather than blocking the reader loop.
    /// </summary>
    private readonly Channel<JsonElement> incoming = Channel.CreateBounded<JsonElement>(new BoundedChannelOptions(128)
    { SingleReader = true, SingleWriter = true, FullMode = BoundedChannelFullMode.Wait });
    /// <summary>
    /// writes serialises whole lines onto stdin; eventReader admits one ReceiveUntilAsync at a
    /// time, matching SingleReader on the channel.
    /// </summary>
    private readonly CancellationTokenSource stop = new(); private readonly SemaphoreSlim writes = new(1, 1), eventReader = new(1, 1);
    /// <summary>
    /// Outstanding requests by id; entries are added under requestReservation, so the count check
    /// and the insert happen together, and ReadMessages removes each entry after completing it.
    /// </summary>
    private readonly ConcurrentDictionary<int, Pending> pending = new();
    private readonly object requestReservation = new();
    /// <summary>
    /// Holds the first error passed to Fail; once it is non-null, every ThrowIfFailed throws
    /// codex_channel_failed.
    /// </summary>
    private Exception? terminal;
    private int sequence; private bool initialized;
    private sealed record Pending(TaskCompletionSource<JsonElement> Completion, Func<JsonElement, Task>? OnReply);
    public string WorkingDirectory { get; }
    public int? ProcessId => providerProcess?.ProcessId ?? legacyProcessId;
    /// <summary>
    /// Uses the adopted process's SID when there is one; otherwise the current Windows user's SID
    /// is returned only for the native transport, and null for the others.
    /// </summary>
    public string? PrincipalSid => providerProcess?.PrincipalSid
        ?? (!noExecutionEnvironment ? null : WindowsIdentity.GetCurrent().User?.Value);
    internal CodexAppServerTransport(string executable, string dedicatedHome, string cwd, bool noEnvironment = false)
    {
        noExecutionEnvironment = noEnvironment;
        // The executable must be a fully qualified existing file whose SHA-256, hex-encoded and
        // lowercased, equals SupportedSha256 exactly; otherwise construction throws before any
        // process starts.
        if (!Path.IsPathFullyQualified(executable) || !File.Exists(executable) || !string.Equals(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(executable))).ToLowerInvariant(), SupportedSha256, StringComparison.Ordinal)) throw Fault("codex_executable_mismatch");
        if (!Path.IsPathFullyQualified(dedicatedHome) || !Path.IsPathFullyQualified(cwd) || !Directory.Exists(dedicatedHome) || !Directory.Exists(cwd)) throw Fault("codex_private_home_required");
        WorkingDirectory = Path.GetFullPath(cwd);
        this.dedicatedHome = Path.GetFullPath(dedicatedHome);
        var start = new System.Diagnostics.ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = WorkingDirectory };
        start.Environment["CODEX_HOME"] = Path.GetFullPath(dedicatedHome);
        // Removes these credential and override variables from the inherited environment, so the
        // child sees only the private CODEX_HOME set above.
        foreach (var name in new[] { "OPENAI_API_KEY", "CODEX_API_KEY", "OPENAI_BASE_URL", "OPENAI_ORG_ID", "OPENAI_PROJECT_ID", "CODEX_THREAD_ID", "CODEX_INTERNAL_ORIGINATOR_OVERRIDE" }) start.Environment.Remove(name);
        start.ArgumentList.Add("app-server"); start.ArgumentList.Add("--listen"); start.ArgumentList.Add("stdio://");
        // Appends one "-c key=value" pair; the values are written as literal config text, so
        // string values carry their own double quotes and arrays and booleans do not.
        static void Arg(string key, string value, ref System.Diagnostics.ProcessStartInfo start) { start.ArgumentList.Add("-c"); start.ArgumentList.Add(key + "=" + value); }
        Arg("approval_policy", "\"on-request\"", ref start); Arg("approvals_reviewer", "\"user\"", ref start); Arg("sandbox_mode", "\"read-only\"", ref start); Arg("web_search", "\"disabled\"", ref start);
        Arg("project_doc_max_bytes", "0", ref start); Arg("project_root_markers", "[]", ref start); Arg("project_doc_fallback_filenames", "[]", ref start); Arg("allow_login_shell", "false", ref start); Arg("notify", "[]", ref start); Arg("apps._default.enabled", "false", ref start); Arg("shell_environment_policy.inherit", "\"none\"", ref start);
        foreach (var feature in DisabledFeatures) Arg("features." + feature, "false", ref start);
        // Process.Start can return null, which becomes a fault instead of a null dereference
        // below.
        process = System.Diagnostics.Process.Start(start) ?? throw Fault("codex_process_start_failed");
        legacyProcessId = process.Id;
        inputWriter = process.StandardInput; outputReader = process.StandardOutput; errorReader = process.StandardError;
        // Both loops start here, so output is read even before InitializeAsync sends its first
        // request.
        reader = ReadMessages();
        errors = DrainErrors();
    }

    internal static async Task<CodexAppServerTransport> CreateNativeAsync(PrivateNodeRoot root,
        string executable, CancellationToken token)
    {
        // Builds fixed home and work folders under the root and refuses to continue if config.toml
        // or hooks.json already exists in that home. Initialisation failure disposes the
        // half-built transport before rethrowing.
        NativeCodexHost.ValidateExecutable(executable);
        string home = root.PathOf("native-codex/home"), work = root.PathOf("native-codex/work");
        Directory.CreateDirectory(home); Directory.CreateDirectory(work);
        _ = root.PathOf("native-codex/home");
        _ = root.PathOf("native-codex/work");
        // The native constructor passes noEnvironment true, which turns on experimentalApi during
        // initialisation and the current-user SID in PrincipalSid.
        if (File.Exists(root.PathOf("native-codex/home/config.toml")) || File.Exists(root.PathOf("native-codex/home/hooks.json")))
            throw Fault("codex_native_configuration_changed");
        var transport = new CodexAppServerTransport(executable, home, work, noEnvironment: true);
        try { await transport.InitializeAsync(token); return transport; }
        catch { await transport.DisposeAsync(); throw; }
    }

    /// <summary>
    /// Takes already-open streams; when testOwnedStop is given, StopOwnedAsync returns its result
    /// instead of waiting for a process.
    /// </summary>
    internal CodexAppServerTransport(StreamWriter input, StreamReader output, StreamReader error, string home, string cwd, Func<Task<bool>>? testOwnedStop = null)
    {
        inputWriter = input; outputReader = output; errorReader = error; this.testOwnedStop = testOwnedStop;
        dedicatedHome = home; WorkingDirectory = cwd; reader = ReadMessages();
        errors = DrainErrors();
    }

    private CodexAppServerTransport(DedicatedCodexProcess owned)
    {
        providerProcess = owned;
        inputWriter = owned.Input;
        outputReader = owned.Output;
        errorReader = owned.Error;
        dedicatedHome = owned.Home;
        WorkingDirectory = owned.WorkingDirectory;
        reader = ReadMessages();
        errors = DrainErrors();
    }

    public static async Task<CodexAppServerTransport> CreateProviderAsync(PrivateNodeRoot root,
        string planDigest, CancellationToken token)
    {
        // Process ownership passes to the transport here; if InitializeAsync fails, DisposeAsync
        // stops and disposes the adopted process.
        var owned = await DedicatedCodexProcess.StartAsync(root, planDigest, token).ConfigureAwait(false);
        var transport = new CodexAppServerTransport(owned);
        try { await transport.InitializeAsync(token).ConfigureAwait(false); return transport; }
        catch { await transport.DisposeAsync().ConfigureAwait(false); throw; }
    }

    public static async Task<object> ProbeAsync(PrivateNodeRoot root, string executable, CancellationToken token)
    {
        // The GUID in "N" form is 32 hex digits with no dashes, so each probe gets its own home
        // and work folder under the root.
        var name = "codex-probe-" + Guid.NewGuid().ToString("N");
        var home = root.PathOf(name);
        Directory.CreateDirectory(home);
        var work = root.PathOf(name + "/work");
        Directory.CreateDirectory(work);
        var transport = new CodexAppServerTransport(executable, home, work);
        try
        {
            await transport.InitializeAsync(token);
            // The callback always returns false, so waiting ends only when eventWait is cancelled
            // or the channel fails with an error.
            using var eventWait = CancellationTokenSource.CreateLinkedTokenSource(token);
            // No account is logged in on a fresh private home. A notification that reaches this
            // reviewed probe is therefore undocumented and exits through the structured fault path.
            var waiting = transport.ReceiveUntilAsync(_ => Task.FromResult(false), eventWait.Token);
            // config/read proves the pinned request contract without a login, prompt, or account/tool action.
            var read = await transport.RequestAsync("config/read", new { includeLayers = false }, _ => Task.CompletedTask, token);
            eventWait.Cancel();
            // Only cancellation caused by eventWait is swallowed; a channel failure raised while
            // waiting still propagates to the caller.
            try { await waiting; } catch (OperationCanceledException) when (eventWait.IsCancellationRequested) { /* No undocumented event arrived before the metadata probe completed. */ }
            // Apart from the version, these values are constants; reaching this point only shows
            // that initialize and config/read both succeeded.
            return new
            {
                mode = "codex-app-server-stdio",
                version = SupportedVersion,
                moderniseApi = true,
                dedicatedHome = true,
                trustDecisionRequired = true,
                modelDiscovery = false,
                threadPersistence = false,
                tools = false,
                scope = "tools_scope_and_owner_consent_required"
            };
        }
        finally { if (transport is not null) await transport.DisposeAsync(); }
    }

    /// <summary>
    /// Sends initialize, checks that the reported codexHome is the dedicated home, then sends the
    /// initialized notification. The comparison ignores case and one trailing separator, so
    /// "C:\R\home\" matches "c:\R\home"; a missing, non-string or relative codexHome is also a
    /// mismatch.
    /// </summary>
    public async Task InitializeAsync(CancellationToken token)
    {
        if (initialized) throw Fault("codex_already_initialized");
        var response = await RequestAsync("initialize", new { clientInfo = new { name = "pelnoro_node", title = "PelnoRo dedicated text service", version = "0.1.0-e5.01" }, capabilities = new { experimentalApi = noExecutionEnvironment } }, _ => Task.CompletedTask, token);
        if (!response.TryGetProperty("codexHome", out var home) || home.ValueKind != JsonValueKind.String || !Path.IsPathFullyQualified(home.GetString()!) ||
            !string.Equals(Path.GetFullPath(home.GetString()!).TrimEnd(Path.DirectorySeparatorChar), dedicatedHome.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            throw Fault("codex_private_home_mismatch");
        // initialized is set only after the notification is written, so a failed Send leaves the
        // transport uninitialised.
        await Send(new { method = "initialized", @params = new { } }, token); initialized = true;
    }

    internal async Task<JsonElement> RequestAsync(string method, object parameters, Func<JsonElement, Task> notification, CancellationToken token, Func<JsonElement, Task>? onReply = null)
    {
        // Methods outside this fixed list are refused before any id is taken or any byte is
        // written.
        if (method is not ("initialize" or "model/list" or "thread/start" or "thread/read" or "thread/resume" or "account/read" or "account/login/start" or "account/login/cancel" or "turn/start" or "turn/interrupt" or "config/read")) throw Fault("codex_method_denied");
        if (method != "initialize" && !initialized) throw Fault("codex_not_initialized");
        ThrowIfFailed(); token.ThrowIfCancellationRequested();
        // Ids start at 1, since sequence begins at 0 and is incremented before use.
        var id = Interlocked.Increment(ref sequence);
        var result = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The failure check is repeated under the lock because Fail may have run since the first
        // check; a request that was never added could not be faulted by it.
        lock (requestReservation)
        {
            ThrowIfFailed();
            // With 16 requests already awaiting replies, the 17th throws here and nothing is sent.
            if (pending.Count >= 16) throw Fault("codex_pending_request_limit");
            if (!pending.TryAdd(id, new Pending(result, onReply))) throw Fault("codex_request_id_conflict");
        }
        try { await Send(new { id, method, @params = parameters }, token); }
        catch { pending.TryRemove(id, out _); throw; }
        return await result.Task.WaitAsync(token);
    }

    /// <summary>
    /// Passes queued notifications in arrival order to the callback until it returns true. Once the
    /// channel is completed with an error, ReadAsync throws after the remaining items have been
    /// read.
    /// </summary>
    internal async Task ReceiveUntilAsync(Func<JsonElement, Task<bool>> notification, CancellationToken token)
    {
        await eventReader.WaitAsync(token);
        try { while (true) { var item = await incoming.Reader.ReadAsync(token); if (await notification(item)) break; } }
        finally { eventReader.Release(); }
    }

    private void Fail(Exception error)
    {
        // Only the first caller gets past this compare-exchange, so the recorded error, the
        // channel completion and the cancellation each happen once.
        if (Interlocked.CompareExchange(ref terminal, error, null) is not null) return;
        incoming.Writer.TryComplete(error);
        foreach (var request in pending.Values) request.Completion.TrySetException(error);
        stop.Cancel();
    }

    private void ThrowIfFailed() { if (Volatile.Read(ref terminal) is not null) throw Fault("codex_channel_failed"); }
    private async Task Send(object message, CancellationToken token)
    {
        // The 64 KiB limit is counted in UTF-8 bytes of the serialised JSON, before the newline is
        // added.
        var json = JsonSerializer.Serialize(message); ThrowIfFailed();
        if (Encoding.UTF8.GetByteCount(json) > 64 * 1024) throw Fault("codex_request_limit");
        await writes.WaitAsync(token);
        // A write or flush error fails the whole transport, because a partial line would leave the
        // child's input out of step.
        try { ThrowIfFailed(); token.ThrowIfCancellationRequested(); try { await inputWriter.WriteLineAsync(json.AsMemory(), token); await inputWriter.FlushAsync(token); } catch (Exception ex) { Fail(ex); throw; } }
        finally { writes.Release(); }
    }

    private async Task ReadMessages()
    {
        try
        {
            long total = 0; string? line;
            // Stops on cancellation, on clean end of stream, or on any thrown fault, and every
            // path ends in Fail.
            while (!stop.IsCancellationRequested && (line = await LimitedLine(outputReader, stop.Token)) is not null)
            {
                total += Encoding.UTF8.GetByteCount(line);
                // The 4 MiB budget covers all stdout lines over the transport's life, not each
                // line.
                if (total > 4 * 1024 * 1024) throw Fault("codex_event_total_limit");
                using var document = JsonDocument.Parse(line, new JsonDocumentOptions { MaxDepth = 32 });
                NodeJson.CheckDuplicates(document.RootElement, () => Fault("codex_duplicate_event"));
                var root = document.RootElement;
                // A message with a method is a notification if it has no id; one with both method
                // and id is a request from the child, which is refused with an error reply and
                // then fails the transport.
                if (root.TryGetProperty("method", out _))
                {
                    if (root.TryGetProperty("id", out var serverId))
                    {
                        await Send(new { id = serverId.Clone(), error = new { code = -32601, message = "PelnoRo does not grant additional authority." } }, stop.Token);
                        throw Fault("codex_extra_authority_requested");
                    }
                    if (!incoming.Writer.TryWrite(root.Clone())) throw Fault("codex_event_queue_limit");
                    continue;
                }
                // A reply whose id is missing, not an int32 or not pending is fatal for the whole
                // transport, not just ignored.
                if (!root.TryGetProperty("id", out var responseId) || !responseId.TryGetInt32(out var id) || !pending.TryGetValue(id, out var request)) throw Fault("codex_unexpected_response");
                if (root.TryGetProperty("error", out _)) request.Completion.TrySetException(Fault("codex_request_rejected"));
                else if (root.TryGetProperty("result", out var result))
                {
                    var response = result.Clone();
                    // OnReply is awaited before the caller's task completes and while no further
                    // output is read, so its work is done before RequestAsync returns.
                    if (request.OnReply is not null) await request.OnReply(response);
                    request.Completion.TrySetResult(response);
                }
                else throw Fault("codex_response_invalid");
                pending.TryRemove(id, out _);
            }
            Fail(Fault("codex_connection_closed"));
        }
        catch (Exception ex) { Fail(ex); }
    }

    private async Task DrainErrors()
    {
        // The loop exits on end of stream or when the stderr total passes 1 MiB; line is non-null
        // after the loop only in the second case.
        try { long total = 0; string? line; while ((line = await LimitedLine(errorReader, stop.Token)) is not null && (total += Encoding.UTF8.GetByteCount(line)) <= 1024 * 1024) { } if (line is not null) Fail(Fault("codex_stderr_limit")); }
        catch (Exception ex) { Fail(ex); }
    }
    /// <summary>
    /// Reads one character at a time so a line is never buffered past its limit, which is counted
    /// in characters. Returns the line without its trailing carriage return, null at end of stream
    /// on an empty buffer, and throws if the stream ends mid-line.
    /// </summary>
    private static async Task<string?> LimitedLine(StreamReader stream, CancellationToken token)
    { var builder = new StringBuilder(); var one = new char[1]; while (await stream.ReadAsync(one, token) is var count and > 0) { if (one[0] == '\n') return builder.ToString().TrimEnd('\r'); builder.Append(one[0]); if (builder.Length > 128 * 1024) throw Fault("codex_event_line_limit"); } if (builder.Length == 0) return null; throw Fault("codex_truncated_event"); }

    public async Task<bool> StopOwnedAsync()
    {
        // Fails the transport first, so pending requests and event readers end before the process
        // is stopped.
        Fail(Fault("codex_connection_closed"));
        try { inputWriter.Close(); } catch (System.IO.IOException) { }
        if (providerProcess is not null) return await providerProcess.StopOwnedAsync().ConfigureAwait(false);
        if (testOwnedStop is not null) return await testOwnedStop().ConfigureAwait(false);
        // With injected streams and no stop hook there is nothing to stop, so the result is false.
        if (process is null) return false;
        // Waits up to five seconds for a clean exit after stdin closes, then kills the whole
        // process tree and waits again.
        try { await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5)); }
        catch (TimeoutException) { if (!process.HasExited) process.Kill(true); await process.WaitForExitAsync(); }
        return process.HasExited;
    }
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        var stopped = false;
        try
        {
            stopped = await StopOwnedAsync().ConfigureAwait(false);
            if (providerProcess is not null) await providerProcess.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            // Disposing the readers unblocks reads still in progress, so the read loops can finish
            // within the five-second wait below.
            outputReader.Dispose(); errorReader.Dispose();
            try { await Task.WhenAll(reader, errors).WaitAsync(TimeSpan.FromSeconds(5)); }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or IOException or TimeoutException) { }
            process?.Dispose(); stop.Dispose(); writes.Dispose(); eventReader.Dispose();
        }
        // Thrown only after all cleanup has run, when the adopted process did not confirm it had
        // stopped.
        if (providerProcess is not null && !stopped) throw Fault("codex_owned_stop_unconfirmed");
    }
    /// <summary>
    /// Every fault has status 503 and the given code; the remaining fields are the same for every
    /// code.
    /// </summary>
    internal static NodeFault Fault(string code) => new(503, code, "专用 Codex 接头未完成本次核对；不会扩大权限或重发未知任务。", false, "修正请求后再试。");
}
