/*
 * Builds Responses API request bytes for one bounded task, checks the reply strictly, and runs
 * those calls inside a session that enforces a call count and an output-token budget.
 * RestrictedAiTaskSession validates its inputs once at construction, then for each new attempt id
 * builds a request with OpenAiResponsesCodec, hands it to an IAiRunner, and parses the reply back
 * through the codec. Receipts are stored per attempt id, so repeating an id replays the first
 * receipt instead of calling again. Any unclear outcome latches the session so that no further
 * calls are made.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace CalbeNix.Node;

public sealed record AiNeedsInput(string Party, string SubjectId, string Reason);
/// <summary>
/// Calls is the session's call count when the receipt was made. UnknownCostItems names the cost
/// facts the receipt cannot settle.
/// </summary>
public sealed record AiRunnerReceipt(string AttemptId, string State, string? ResponseId, string? Result, AiUsage? Usage, AiNeedsInput? NeedsInput, string[] UnknownCostItems, bool Simulated, int Calls);

public static partial class OpenAiResponsesCodec {
    public const string Endpoint = "https://api.openai.com/v1/responses";
    /// <summary>
    /// These instructions fix the reply shape that ReadResponse enforces: the status/result/reason
    /// keys and the four reason codes, which must match Reasons.
    /// </summary>
    public const string Instructions = "Use only this task input. No tools, files or other conversations are available. Return one JSON object with exactly status,result,reason. status is completed or needs_input. For completed, result is the requested bounded text and reason is null. For needs_input, result is null; reason is buyer_authentication, buyer_missing_input, provider_device_fault or provider_confirmation. Do not claim verification, payment, settlement or receipt of funds.";
    private const int MaximumResponseBytes = 64 * 1024;
    public static byte[] CreateRequest(string model, AiTaskContext task, AiRunnerLimits limits) {
        Validate(task, limits);
        if (!Identifier(model, 100)) throw Fault("ai_model_invalid");
        // The task is serialized to a JSON string first and then sent as the string value of
        // input, so the model receives it as one encoded text. The request itself is not nested as
        // an object.
        var encodedTask = JsonSerializer.Serialize(new { task_id = task.TaskId, input = task.Input });
        return JsonSerializer.SerializeToUtf8Bytes(new {
            model,
            input = encodedTask,
            instructions = Instructions,
            max_output_tokens = limits.MaxOutputTokens,
            background = false,
            tools = Array.Empty<object>(),
            store = false
        });
    }
    /// <summary>
    /// State is one of completed, needs_input or outcome_unknown. Reason is set only for
    /// needs_input.
    /// </summary>
    internal sealed record Parsed(string State, string? ResponseId, string? Result, AiUsage? Usage, string? Reason);
    /// <summary>
    /// This list must stay identical to the reason codes named in Instructions, or valid model
    /// replies will be rejected.
    /// </summary>
    private static readonly string[] Reasons = ["buyer_authentication", "buyer_missing_input", "provider_device_fault", "provider_confirmation"];
    /// <summary>
    /// Reads one Responses API reply. A reply that is not completed is an unknown outcome; a
    /// completed one must carry exactly one output_text holding the status/result/reason object
    /// the instructions ask for.
    /// </summary>
    internal static Parsed ReadResponse(byte[] response, AiRunnerLimits limits) {
        // At least 2 bytes are required because the smallest JSON object, {}, is 2 bytes.
        if (response is null || response.Length is < 2 or > MaximumResponseBytes) throw Fault("ai_response_limit");
        using var document = JsonDocument.Parse(response, new JsonDocumentOptions { MaxDepth = 16 });
        var root = document.RootElement;
        NodeJson.CheckDuplicates(root, () => Fault("ai_response_invalid"));
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("id", out var idValue) ||
            idValue.GetString() is not { } id || !Identifier(id, 200) || !root.TryGetProperty("status", out var status))
            throw Fault("ai_response_invalid");
        // Usage is read before the status check, so a malformed usage block faults even when the
        // reply is not completed.
        var usage = ReadUsage(root, limits);
        if (status.GetString() != "completed") return new("outcome_unknown", id, null, usage, null);
        if (!root.TryGetProperty("output", out var output) || output.ValueKind != JsonValueKind.Array) throw Fault("ai_response_invalid");
        var texts = output.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.Object && item.TryGetProperty("type", out var type) && type.GetString() == "message")
            .SelectMany(item => item.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array ? content.EnumerateArray().ToArray() : [])
            .Where(part => part.ValueKind == JsonValueKind.Object && part.TryGetProperty("type", out var type) && type.GetString() == "output_text")
            .Select(part => part.TryGetProperty("text", out var text) ? text.GetString() : null).ToArray();
        // Exactly one non-null output_text must be found across all message items. Zero texts, two
        // texts or a null text all fault.
        if (texts is not [{ } answer]) throw Fault("ai_response_invalid");
        using var inner = JsonDocument.Parse(answer, new JsonDocumentOptions { MaxDepth = 4 });
        var value = inner.RootElement;
        NodeJson.CheckDuplicates(value, () => Fault("ai_response_invalid"));
        // The key names are sorted ordinally and compared, so the object must have exactly these
        // three keys. For example, an object with an extra key or with result missing faults.
        if (value.ValueKind != JsonValueKind.Object ||
            !value.EnumerateObject().Select(p => p.Name).Order(StringComparer.Ordinal).SequenceEqual(["reason", "result", "status"]))
            throw Fault("ai_response_invalid");
        var state = value.GetProperty("status").GetString();
        var result = value.GetProperty("result");
        var reason = value.GetProperty("reason");
        // The limit is counted in UTF-8 bytes rather than characters: "héllo" counts as 6 bytes.
        // Empty text is rejected.
        if (state == "completed" && result.ValueKind == JsonValueKind.String && reason.ValueKind == JsonValueKind.Null &&
            System.Text.Encoding.UTF8.GetByteCount(result.GetString()!) is > 0 and var bytes && bytes <= limits.MaxOutputBytes)
            return new("completed", id, result.GetString(), usage, null);
        if (state == "needs_input" && result.ValueKind == JsonValueKind.Null && reason.ValueKind == JsonValueKind.String &&
            Reasons.Contains(reason.GetString(), StringComparer.Ordinal))
            return new("needs_input", id, null, usage, reason.GetString());
        throw Fault("ai_response_invalid");
    }
    private static AiUsage? ReadUsage(JsonElement response, AiRunnerLimits limits) {
        // A missing or null usage block yields null. The session then treats that attempt's cost
        // as unknown and latches.
        if (!response.TryGetProperty("usage", out var value) || value.ValueKind == JsonValueKind.Null) return null;
        if (value.ValueKind != JsonValueKind.Object || !Number(value, "input_tokens", out var input) ||
            !Number(value, "output_tokens", out var output) || !Number(value, "total_tokens", out var total) ||
            input > 1_000_000 || output > limits.MaxOutputTokens || total != input + output) throw Fault("ai_usage_invalid");
        return new(input, output, total);
    }
    private static bool Number(JsonElement value, string field, out long result) {
        result = -1;
        // The value must be an integer that fits in Int64 and is not negative. On failure the out
        // value is not meaningful.
        return value.TryGetProperty(field, out var item) && item.TryGetInt64(out result) && result >= 0;
    }
    internal static void Validate(AiTaskContext task, AiRunnerLimits limits) {
        // Buyer and provider must be different identifiers. The token cap must be at least one
        // call's MaxOutputTokens, so at least one call always fits.
        if (task is null || limits is null || !Identifier(task.TaskId, 100) || !Identifier(task.BuyerId, 100) ||
            !Identifier(task.ProviderId, 100) || task.BuyerId == task.ProviderId || task.Input is null ||
            limits.MaxInputBytes is < 1 or > 8192 || limits.MaxOutputBytes is < 256 or > 8192 ||
            limits.MaxOutputTokens is < 16 or > 2048 || limits.MaxCalls is < 1 or > 3 ||
            limits.TotalOutputTokenCap < limits.MaxOutputTokens || limits.TotalOutputTokenCap > 6144 ||
            limits.TimeoutSeconds is < 1 or > 30) throw Fault("ai_context_invalid");
        // Input is limited in UTF-8 bytes, from 1 up to MaxInputBytes. An empty string fails with
        // ai_context_limit rather than ai_context_invalid.
        if (System.Text.Encoding.UTF8.GetByteCount(task.Input) is < 1 || System.Text.Encoding.UTF8.GetByteCount(task.Input) > limits.MaxInputBytes)
            throw Fault("ai_context_limit");
    }
    /// <summary>
    /// Accepts 1 to maximum characters, using only ASCII letters, digits, '-', '.' and '_'.
    /// </summary>
    internal static bool Identifier(string? value, int maximum) => value is { Length: > 0 } && value.Length <= maximum && value.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '.' || c == '_');
    internal static NodeFault Fault(string code) => new(422, code, "受限 AI 接头不能核对该任务、返回或用量。", false,
        "保留原尝试；不要换编号再次发送。此分部没有真实账户授权或正常 AI 订单接线。");
}

public sealed class UnconfiguredAiRunner : IAiRunner {
    public bool Simulated => false;
    public bool Available => false;
    /// <summary>
    /// The session checks Available first, so RunAsync is not reached through
    /// RestrictedAiTaskSession.
    /// </summary>
    public Task<byte[]> RunAsync(string attemptId, byte[] request, CancellationToken cancellationToken) => throw new NodeFault(503, "ai_runner_unavailable", "尚无已获准的模型账户、接收方和费用配置。基础确定性流程仍可运行。", false, "修正请求后再试。");
}

public sealed class FakeAiRunner : IAiRunner {
    private Func<string, byte[], CancellationToken, Task<byte[]>> scenario;
    private int calls;
    public FakeAiRunner(Func<string, byte[], CancellationToken, Task<byte[]>> scenario) => this.scenario = scenario;
    public bool Simulated => true;
    public bool Available => true;
    public int Calls => Volatile.Read(ref calls);
    public Task<byte[]> RunAsync(string attemptId, byte[] request, CancellationToken cancellationToken) {
        Interlocked.Increment(ref calls);
        // The scenario receives a copy, so it cannot alter the request array the session built.
        return scenario(attemptId, (byte[])request.Clone(), cancellationToken);
    }
}

/// <summary>
/// Serializes attempts through gate. Attempt ids are single-use, and one unknown outcome blocks
/// every later new attempt.
/// </summary>
public sealed class RestrictedAiTaskSession {
    private readonly IAiRunner runner;
    private readonly string model;
    private readonly AiTaskContext context;
    private readonly AiRunnerLimits limits;
    private int calls;
    /// <summary>
    /// This field holds tokens reserved against TotalOutputTokenCap. Each call reserves
    /// MaxOutputTokens up front, and the unused part is returned once usage is known.
    /// </summary>
    private int reservedOutputTokens;
    private bool unresolved;
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly Dictionary<string, AiRunnerReceipt> attempts = new(StringComparer.Ordinal);

    public RestrictedAiTaskSession(IAiRunner runner, string model, AiTaskContext context, AiRunnerLimits? limits = null) {
        // Only the offline fake and the unconfigured runner are accepted. Any other IAiRunner is
        // refused with 403.
        if (runner is not FakeAiRunner and not UnconfiguredAiRunner) throw new NodeFault(403, "ai_live_runner_not_enabled", "本分部只开放明确离线假模型；实际模型授权和订单接头尚未实现。", false, "修正请求后再试。");
        this.runner = runner;
        this.model = model;
        this.context = context;
        this.limits = limits ?? new(8192, 8192, 1024, 1, 1024, 30);
        // The bytes are discarded. The call only makes an invalid model, context or limits fail
        // here instead of at the first run.
        OpenAiResponsesCodec.CreateRequest(model, context, this.limits);
    }
    public async Task<AiRunnerReceipt> RunAsync(string attemptId, CancellationToken cancellationToken = default) {
        if (!OpenAiResponsesCodec.Identifier(attemptId, 100)) throw OpenAiResponsesCodec.Fault("ai_attempt_invalid");
        await gate.WaitAsync(cancellationToken);
        try {
            // A repeated id returns the stored receipt, including outcome_unknown, without calling
            // the runner again.
            if (attempts.TryGetValue(attemptId, out var existing)) return Snapshot(existing);
            if (!runner.Available) {
                // This receipt is not stored and does not change calls, so the same id can be
                // retried later.
                return new AiRunnerReceipt(attemptId, "needs_input", null, null, null, new AiNeedsInput("provider", context.ProviderId, "provider_runner_configuration"), new[] { "model_pricing_and_usage" }, runner.Simulated, calls);
            }
            if (unresolved) throw OpenAiResponsesCodec.Fault("ai_previous_outcome_unknown");
            // Example with cap 2048 and MaxOutputTokens 1024: a reservation up to 1024 passes.
            // After one call that used 300 tokens, the reservation is 300, so another call may
            // start.
            if (calls >= limits.MaxCalls || reservedOutputTokens > limits.TotalOutputTokenCap - limits.MaxOutputTokens)
                throw OpenAiResponsesCodec.Fault("ai_session_limit");
            cancellationToken.ThrowIfCancellationRequested();
            var request = OpenAiResponsesCodec.CreateRequest(model, context, limits);
            // The counters are raised before awaiting, so a call that throws or times out still
            // counts against both limits.
            calls++;
            reservedOutputTokens += limits.MaxOutputTokens;
            AiRunnerReceipt receipt;
            try {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                deadline.CancelAfter(TimeSpan.FromSeconds(limits.TimeoutSeconds));
                // WaitAsync enforces the deadline even if the runner ignores the token it was
                // given.
                var responseValue = await runner.RunAsync(attemptId, request, deadline.Token).WaitAsync(deadline.Token);
                // A response that arrives just as the deadline fires is still treated as unknown,
                // through the catch below.
                deadline.Token.ThrowIfCancellationRequested();
                var parsed = OpenAiResponsesCodec.ReadResponse(responseValue, limits);
                // A reason starting with buyer_ is routed to the buyer, and any other reason to
                // the provider.
                var needs = parsed.Reason == null ? null : new AiNeedsInput(parsed.Reason.StartsWith("buyer_", StringComparison.Ordinal) ? "buyer" : "provider", parsed.Reason.StartsWith("buyer_", StringComparison.Ordinal) ? context.BuyerId : context.ProviderId, parsed.Reason);
                receipt = new AiRunnerReceipt(attemptId, parsed.State, parsed.ResponseId, parsed.Result, parsed.Usage, needs, parsed.Usage is null ? new[] { "model_usage", "model_pricing" } : new[] { "model_pricing" }, runner.Simulated, calls);
                // Releasing the unused part of the reservation: with MaxOutputTokens 1024 and 300
                // tokens used, the reservation drops by 724. If usage is missing, the full
                // reservation is kept and the session latches.
                if (parsed.State == "outcome_unknown" || parsed.Usage is null) unresolved = true;
                else reservedOutputTokens -= limits.MaxOutputTokens - checked((int)parsed.Usage.OutputTokens);
            } catch (Exception) {
                // Caller cancellation, timeout, runner failure and parse faults all land here. The
                // attempt is stored as unknown and the reservation stays in full.
                unresolved = true;
                receipt = new AiRunnerReceipt(attemptId, "outcome_unknown", null, null, null, null, new[] { "model_usage", "model_pricing" }, runner.Simulated, calls);
            }
            attempts.Add(attemptId, receipt);
            return Snapshot(receipt);
        } finally {
            gate.Release();
        }
    }
    /// <summary>
    /// The array is copied so that callers cannot change the stored receipt's cost items.
    /// </summary>
    private static AiRunnerReceipt Snapshot(AiRunnerReceipt receipt) => receipt with { UnknownCostItems = (string[])receipt.UnknownCostItems.Clone() };
}
