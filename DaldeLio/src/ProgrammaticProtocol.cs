/*
 * Runs a bounded handshake against one MCP Streamable HTTP endpoint (initialize, the initialized
 * notification, a first list call and an optional session cleanup) and records each HTTP exchange
 * as a JSON observation. CanObserve checks the shared per-database semaphore, the phase budget and
 * the remaining time before any work starts. ObservationSession.PostAsync builds each request,
 * sets a deadline that keeps cleanup time free, sends it through the gateway and rejects bad
 * statuses or a changed origin. Rpc pulls the matching JSON-RPC result from a plain JSON or
 * event-stream body. Readiness flags and observer callbacks report progress, and a failing
 * observer only adds to a counter.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace DaldeLio;

/// <summary>Bounded no-SDK MCP Streamable HTTP observer with exact methods and identifiers.</summary>
public sealed class ProgrammaticProtocol
{
    /// <summary>
    /// Sent in the MCP-Protocol-Version header once the session has started, and stored as
    /// adapter_version in every observation.
    /// </summary>
    public const string Version = "2025-06-18";
    /// <summary>
    /// Static and keyed case-insensitively by catalog database, so all instances for the same
    /// database share one single-slot semaphore; entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Serial = new(StringComparer.OrdinalIgnoreCase);
    private readonly ProgrammaticCatalog catalog;
    private readonly ProgrammaticRunConfig config;
    private readonly ProgrammaticGateway gateway;
    private readonly ProgrammaticBudget budget;
    private readonly SemaphoreSlim serial;
    private readonly ProgrammaticProtocolTiming timing;
    /// <summary>
    /// When this wait completes successfully, SerialGranted counts the slot as held even though
    /// SerialOwned is false.
    /// </summary>
    private Task? serialAwait;

    public ProgrammaticProtocol(
        ProgrammaticCatalog catalog,
        ProgrammaticRunConfig config,
        ProgrammaticGateway gateway,
        ProgrammaticBudget budget,
        ProgrammaticProtocolTiming? fixtureTiming = null)
    {
        this.catalog = catalog;
        this.config = config;
        this.gateway = gateway;
        this.budget = budget;
        // Default deadlines in milliseconds: initialize 3000, notification 1000, list 3000,
        // cleanup 1000, matching the static MinimumPlan defaults.
        timing = fixtureTiming ?? new(3_000, 1_000, 3_000, 1_000);
        // Each deadline must lie between 1 and 10000 ms inclusive, so 0 or 10001 throws.
        if (new[] { timing.Initialize, timing.Notification, timing.List, timing.Cleanup }.Any(n => n is < 1 or > 10_000))
            throw new ArgumentException("Bounded protocol deadlines required.");
        serial = Serial.GetOrAdd(catalog.Database, _ => new SemaphoreSlim(1));
    }

    internal Action<string, long, long>? ActivityObserver { get; set; }
    internal int ActivityObserverFailures { get; private set; }
    /// <summary>
    /// Exceptions from the observer are counted rather than rethrown, so a faulty observer cannot
    /// abort a request.
    /// </summary>
    private void ObserveActivity(string scope, long start, long end)
    {
        try { ActivityObserver?.Invoke(scope, start, end); }
        catch { ActivityObserverFailures++; }
    }

    /// <summary>
    /// One static event serves all instances; WatchSerial filters it by this instance's database.
    /// </summary>
    private static event Action<string, ProgrammaticProtocol, long>? SerialChanged;
    internal IDisposable WatchSerial(Action<ProgrammaticProtocol, long> observer)
    {
        void OnSerialChanged(string database, ProgrammaticProtocol source, long at)
        {
            if (database == catalog.Database) observer(source, at);
        }
        SerialChanged += OnSerialChanged;
        // Disposing the returned handle removes the handler that was added here.
        return new SerialWatch(OnSerialChanged);
    }
    /// <summary>
    /// Each subscriber is called on its own from a snapshot of the invocation list, so one that
    /// throws does not stop the rest, and its failure is counted.
    /// </summary>
    private void SerialEdge()
    {
        long at = Stopwatch.GetTimestamp();
        foreach (Delegate d in SerialChanged?.GetInvocationList() ?? Array.Empty<Delegate>())
        {
            try { ((Action<string, ProgrammaticProtocol, long>)d)(catalog.Database, this, at); }
            catch { ActivityObserverFailures++; }
        }
    }
    private sealed class SerialWatch : IDisposable
    {
        private Action<string, ProgrammaticProtocol, long>? H;
        public SerialWatch(Action<string, ProgrammaticProtocol, long> h) => H = h;
        public void Dispose() => SerialChanged -= H;
    }
    internal bool ObservationStarted { get; private set; }
    internal bool SerialOwned { get; private set; }
    internal bool SerialGranted => SerialOwned || (serialAwait?.IsCompletedSuccessfully ?? false);
    internal bool LocalResultReady { get; private set; }
    internal bool LocalResponseReady { get; private set; }
    /// <summary>
    /// Set only while the gateway fetch in PostAsync is in flight, and cleared in its finally
    /// block.
    /// </summary>
    internal (string tag, int allowance, string planId, CancellationToken token)? PendingRequest { get; private set; }

    private void ReadyChanged()
    {
        long at = Stopwatch.GetTimestamp();
        ObserveActivity("protocol_ready_changed", at, at);
    }

    internal void AcceptResult()
    {
        LocalResultReady = false;
        LocalResponseReady = false;
        ReadyChanged();
    }

    /// <summary>
    /// Run id, then "-mcp-", then the first 24 lowercase hex characters of a SHA-256 over the three
    /// strings joined without separators.
    /// </summary>
    private string Prefix(string profileId, string endpoint, string key)
        => config.RunId + "-mcp-" + Convert.ToHexStringLower(SHA256.HashData(
            Encoding.UTF8.GetBytes(profileId + endpoint + key))).Substring(0, 24);

    internal bool CanObserve(string profileId, string endpoint, string key, out TimeSpan validFor)
    {
        validFor = TimeSpan.Zero;
        // Refuses only when no slot is granted and none is free; it never takes the slot itself.
        if (!SerialGranted && serial.CurrentCount == 0) return false;
        if (!budget.CanEnterPhase("e2")) return false;
        gateway.RequireProtocolScope(endpoint);
        var minimum = MinimumPlan(true);
        TimeSpan remaining = gateway.RemainingPartitionWall("e2");
        // With the default timings and a possible session the reserve is 3000+1000+3000+1000 =
        // 8000 ms, and less partition time than that refuses.
        long reserved = minimum.Sum(p => p.TimeBudgetMilliseconds);
        if (remaining.TotalMilliseconds < reserved) return false;
        string prefix = Prefix(profileId, endpoint, key);
        if (!budget.CanReserveProtocolPlans(prefix + "-minimum", prefix + "-cleanup", profileId, minimum)) return false;
        // With 20000 ms of wall left, validFor is 12000 ms; if phase e2 is running with 12000 ms
        // left, it is capped at 12000-8000 = 4000 ms.
        validFor = gateway.RemainingWall - TimeSpan.FromMilliseconds(reserved);
        if (budget.PhaseIsRunning("e2"))
            validFor = TimeSpan.FromMilliseconds(Math.Min(
                validFor.TotalMilliseconds, budget.RemainingTime("e2").TotalMilliseconds - reserved));
        return true;
    }

    public ProgrammaticProtocolStep[] MinimumPlan(bool possibleSession = true)
    {
        return MinimumPlan(config, timing, possibleSession);
    }

    /// <summary>
    /// Byte allowances are MaxProtocolBytes for initialize and the list, and at most 1024 for the
    /// notification and cleanup; the cleanup step is added only when possibleSession is true.
    /// </summary>
    public static ProgrammaticProtocolStep[] MinimumPlan(
        ProgrammaticRunConfig config,
        ProgrammaticProtocolTiming? stepTiming = null,
        bool possibleSession = true)
    {
        var t = stepTiming ?? new(3_000, 1_000, 3_000, 1_000);
        return new[]
        {
            new ProgrammaticProtocolStep("initialize", config.MaxProtocolBytes, t.Initialize),
            new ProgrammaticProtocolStep("notifications/initialized", Math.Min(1024, config.MaxProtocolBytes), t.Notification),
            new ProgrammaticProtocolStep("first_supported_list", config.MaxProtocolBytes, t.List),
        }.Concat(possibleSession
            ? new[] { new ProgrammaticProtocolStep("session_cleanup", Math.Min(1024, config.MaxProtocolBytes), t.Cleanup) }
            : Array.Empty<ProgrammaticProtocolStep>()).ToArray();
    }

    /// <summary>
    /// Carries a stop code as its message, plus the JSON-RPC error code when the server supplied an
    /// integer one.
    /// </summary>
    private sealed class Stop : Exception
    {
        public Stop(string code, int? rpcCode = null) : base(code) { RpcCode = rpcCode; }
        public int? RpcCode { get; }
    }

    /// <summary>
    /// Reports a parser-start mark when built and one execution span on the first Dispose; the
    /// guard matters because PostAsync disposes it by hand and again through using.
    /// </summary>
    private sealed class ProcessingScope : IDisposable
    {
        private readonly ProgrammaticProtocol owner;
        private readonly long start = Stopwatch.GetTimestamp();
        private bool disposed;
        internal ProcessingScope(ProgrammaticProtocol owner)
        {
            this.owner = owner;
            owner.ObserveActivity("protocol_parser_started", start, start);
        }
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            owner.ObserveActivity("protocol_parser_execution", start, Stopwatch.GetTimestamp());
        }
    }

    /// <summary>
    /// Mutable state for one observation, shared across its PostAsync calls: session id, request
    /// sequence, overall deadline and the observations array.
    /// </summary>
    private sealed class ObservationSession
    {
        public ProgrammaticProtocol owner = null!;
        public string endpoint = null!;
        public bool started;
        public string? session;
        public string prefix = null!;
        public int sequence;
        public CancellationTokenSource observationDeadline = null!;
        public JsonArray observations = null!;
        public string access = null!;
        public bool complete;

        internal async Task<ProgrammaticArtifactReceipt> PostAsync(string method, string? rpcMethod,
            JsonObject? parameters, string planId, int allowance)
        {
            using ProcessingScope construction = new(owner);
            owner.LocalResponseReady = false;
            owner.ReadyChanged();
            var headers = new Dictionary<string, string> { ["Accept"] = "application/json, text/event-stream",
                ["Content-Type"] = "application/json" };
            if (started) headers["MCP-Protocol-Version"] = Version;
            if (session is not null) headers["Mcp-Session-Id"] = session;
            // Requests with no rpcMethod and the initialized notification get no id. The same
            // sequence value feeds the id and the tag, so sequence 2 yields "-rpc-2" and
            // "-request-2" before it becomes 3.
            var id = rpcMethod is null || rpcMethod == "notifications/initialized" ? null
                : JsonValue.Create(prefix + "-rpc-" + sequence);
            var body = rpcMethod is null ? null : new JsonObject { ["jsonrpc"] = "2.0", ["method"] = rpcMethod, ["params"] = parameters ?? new JsonObject() };
            if (id is not null) body!["id"] = id.DeepClone();
            int timeout = rpcMethod == "initialize" ? owner.timing.Initialize
                : (rpcMethod == "notifications/initialized" ? owner.timing.Notification : owner.timing.List);
            // The cleanup deadline is held back from the partition time; for example, 2500 ms left
            // and 1000 ms cleanup give a list step min(3000, 1500) = 1500 ms, and under 1 ms stops
            // the call.
            double remainingMilliseconds = owner.gateway.RemainingPartitionWall("e2").TotalMilliseconds
                - owner.timing.Cleanup;
            if (remainingMilliseconds < 1) throw new Stop("observation_time_reserved_for_cleanup");
            using var step = CancellationTokenSource.CreateLinkedTokenSource(observationDeadline.Token);
            step.CancelAfter(TimeSpan.FromMilliseconds(Math.Min(timeout, remainingMilliseconds)));
            string tag = prefix + "-request-" + sequence++;
            owner.PendingRequest = (tag, allowance, planId, step.Token);
            owner.ReadyChanged();
            // Closed before the awaited fetch so that the parser span leaves out network time.
            construction.Dispose();
            ProgrammaticArtifactReceipt receipt;
            try
            {
                receipt = await owner.gateway.FetchAsync(tag,
                    new ProgrammaticRequest(method, endpoint,
                        body is null ? null : Encoding.UTF8.GetBytes(body.ToJsonString()),
                        headers, "protocol"), step.Token, planId, allowance);
                // Reached only when the fetch returns; if it throws, LocalResponseReady stays
                // false.
                owner.LocalResponseReady = true;
            }
            finally { owner.PendingRequest = null; owner.ReadyChanged(); }
            using var reading = new ProcessingScope(owner);
            // Recorded before the status checks, so refused and failed responses still appear in
            // the observations.
            observations.Add(new JsonObject { ["request_id"] = tag, ["method"] = rpcMethod ?? method,
                ["status"] = receipt.Status,
                ["authentication_challenge"] = receipt.Headers?.GetValueOrDefault("WWW-Authenticate"),
                ["content_type"] = receipt.ContentType, ["observed_at"] = receipt.FetchedAt.ToString("O"),
                ["complete"] = receipt.Complete, ["source_sha256"] = receipt.Sha256,
                ["adapter_version"] = Version });
            // 401 maps to auth_required, 403 to restricted and 405 to unknown; other non-2xx
            // statuses stop without setting access.
            if (receipt.Status is 401 or 403 or 405)
            { access = receipt.Status == 401 ? "auth_required" : receipt.Status == 403 ? "restricted" : "unknown";
                throw new Stop("http_" + receipt.Status); }
            if (receipt.Status is < 200 or >= 300) throw new Stop("http_" + receipt.Status);
            // Compares scheme, host and port, so a redirect that lands on another origin stops the
            // session.
            if (new Uri(receipt.FinalUrl).GetLeftPart(UriPartial.Authority) != new Uri(endpoint).GetLeftPart(UriPartial.Authority))
                throw new Stop("protocol_origin_changed");
            // A redacted receipt still counts as a response but marks the observation incomplete.
            if (receipt.Redacted) complete = false;
            return receipt;
        }
    }

    /// <summary>
    /// Yields text only for JSON string values; numbers, objects and null give null.
    /// </summary>
    private static string? String(JsonNode? node)
        => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static JsonObject Rpc(ProgrammaticArtifactReceipt receipt, JsonNode? id)
    {
        try
        {
            if (receipt.Status != 200) throw new Stop("rpc_http_status_invalid");
            if (!receipt.Complete) throw new Stop("protocol_response_incomplete");
            string text = receipt.AsRead().Text;
            var messages = new List<JsonNode?>();
            if (receipt.ContentType.StartsWith("text/event-stream", StringComparison.OrdinalIgnoreCase))
            {
                var data = new StringBuilder();
                // Two newlines are appended so that a final event with no trailing blank line is
                // still flushed, and CRLF is changed to LF first; non-empty lines that are not
                // data lines are ignored.
                foreach (string raw in (text + "\n\n").Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
                {
                    if (raw.Length == 0)
                    {
                        if (data.Length > 0)
                        {
                            try
                            {
                                // Event data that is not valid JSON is dropped without error, and
                                // nesting deeper than 48 throws.
                                if (JsonNode.Parse(data.ToString(), documentOptions: new() { MaxDepth = 48 }) is JsonNode n) messages.Add(n);
                            }
                            catch (JsonException) { }
                            data.Clear();
                        }
                        // Checked only at event boundaries, so parsing ends once 257 messages are
                        // collected.
                        if (messages.Count > 256) break;
                    }
                    else if (raw.StartsWith("data:", StringComparison.Ordinal))
                    {
                        // Only the newline depends on the if; the data text, with all its leading
                        // spaces trimmed, is always appended, so several data lines join with
                        // newlines.
                        if (data.Length > 0) data.Append('\n'); data.Append(raw[5..].TrimStart(' '));
                    }
                }
            }
            else if (receipt.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
                messages.Add(JsonNode.Parse(text, documentOptions: new() { MaxDepth = 48 }));
            else throw new Stop("unsupported_response_content_type");
            // Messages with another id, such as server notifications in the stream, are skipped;
            // the first one with jsonrpc "2.0" and a deeply equal id decides the outcome.
            foreach (var m in messages.OfType<JsonObject>())
            {
                if (String(m["jsonrpc"]) != "2.0" || !JsonNode.DeepEquals(m["id"], id)) continue;
                if (m["error"] is JsonObject err) throw new Stop("jsonrpc_error",
                    err["code"] is JsonValue c && c.TryGetValue<int>(out int value) ? value : null);
                if (m["result"] is JsonObject result) return result;
                throw new Stop("invalid_jsonrpc_result");
            }
            throw new Stop("response_id_not_matched");
        }
        catch (JsonException) { throw new Stop("invalid_jsonrpc"); }
    }

    /// <summary>
    /// The root needs type "object"; each nested property schema is checked the same way without
    /// the type rule, required must be an array of non-blank strings, and depth past 16 fails.
    /// </summary>
    private static bool ValidSchema(JsonNode node, int depth = 0)
    {
        if (depth > 16 || node is not JsonObject o) return false;
        if (depth == 0 && String(o["type"]) != "object") return false;
        if (o["properties"] is JsonNode props &&
            (props is not JsonObject obj || obj.Any(p => !ValidSchema(p.Value!, depth + 1)))) return false;
        if (o["required"] is JsonNode req && (req is not JsonArray arr || arr.Any(n => string.IsNullOrWhiteSpace(String(n))))) return false;
        return true;
    }
}
