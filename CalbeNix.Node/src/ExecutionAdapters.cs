/*
 * Runs a fixed command-line table-conversion worker for one execution claim inside an execution
 * boundary, and defines the configuration and wire records for a local HTTP fixture.
 * FixedCliAdapter is called in order: Prepare validates the claim and input and lays out a fresh
 * attempt directory, StartAsync launches the worker there and records the start, and CollectAsync
 * waits for exit, maps failures to codes and hands the CSV artifact to the work store. Each stage
 * re-checks the approved exposure through ExposureExecutionGate before acting. After launch,
 * failures cancel the process and record the failure in NodeWorkStore. ApprovedHttpFixtureConfig
 * validates a synthetic bearer credential and clears it on disposal.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalbeNix.Fixture;

namespace CalbeNix.Node;

/// <summary>
/// The adapter keeps no per-attempt state, so StartAsync and CollectAsync must be given the
/// PreparedFixture returned by Prepare.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class FixedCliAdapter
{
    private readonly NodeWorkStore work;
    private readonly IExecutionBoundary boundary;
    private readonly ExposureExecutionGate exposure;
    private readonly ApprovedExposureHandle exposureHandle;

    public FixedCliAdapter(
        NodeWorkStore work,
        IExecutionBoundary boundary,
        ExposureManifestStore manifestStore,
        ApprovedExposureHandle approvedExposure)
    {
        this.work = work;
        this.boundary = boundary;
        exposure = new ExposureExecutionGate(manifestStore);
        exposureHandle = approvedExposure;
    }

    public PreparedFixture Prepare(ExecutionClaim claim, string approvedCustomerDirectory, ExecutionIdentity identity, ApprovedAdapterConfig config)
    {
        // The first exposure check runs with the raw directory and zero input length, before any
        // input is read or any directory is created.
        exposure.AssertCli(exposureHandle, config, identity, approvedCustomerDirectory, claim, 0);
        // A claim is rejected with 422 unless both IDs have the generated form, the catalog
        // supports the action, and the quoted total is zero or the terms are simulation terms.
        if (!GeneratedId(claim.TaskId, "task-")
            || !GeneratedId(claim.AttemptId, "attempt-")
            || !InstalledServiceCatalog.SupportsAction(
                    claim.Terms.ServiceId,
                    claim.Terms.ServiceVersion,
                    claim.Terms.Action)
            || (claim.Terms.QuotedTotal.AmountMinor != 0
                && !SimulationPaymentContract.IsSimulationTerms(claim.Terms)))
        {
            throw Unsupported();
        }

        var normalizedCustomer = ExecutionArtifactCollector.NormalizeDirectory(approvedCustomerDirectory);
        // The directory is named TaskId_AttemptId under the normalized root. StartAsync recomputes
        // the same path and refuses a mismatch.
        var attemptDirectory = Path.Combine(normalizedCustomer, claim.TaskId + "_" + claim.AttemptId);
        // An existing file or directory with this name blocks the attempt with 409, so an attempt
        // is never rerun over leftover files.
        if (Directory.Exists(attemptDirectory) || File.Exists(attemptDirectory))
            throw new NodeFault(409, "attempt_directory_exists",
                "已有执行目录已保留，不自动覆盖或重放。",
                false, "修正请求后再试。");
        var input = work.ReadExecutionInput(claim);
        // The exposure is checked again, now with the normalized root and the real input length.
        exposure.AssertCli(exposureHandle, config, identity, normalizedCustomer, claim, input.Length);
        try
        {
            // Only FixtureTableException becomes 422 input_unsupported. Other exceptions propagate
            // unchanged.
            FixtureTable.ValidateInput(input, new TableParameters(
                claim.Terms.Parameters.Columns,
                claim.Terms.Parameters.FormulaPolicy));
        }
        catch (FixtureTableException)
        {
            throw new NodeFault(422, "input_unsupported",
                "输入不符合固定 JSON 转 CSV 服务要求。", false, "修正请求后再试。");
        }
        Directory.CreateDirectory(attemptDirectory);
        ExecutionArtifactCollector.NormalizeDirectory(attemptDirectory);
        // WriteNew uses CreateNew, so writing a second copy of the same file throws instead of
        // overwriting it.
        WriteNew(Path.Combine(attemptDirectory, "input.json"), input);
        WriteNew(Path.Combine(attemptDirectory, "parameters.json"),
            JsonSerializer.SerializeToUtf8Bytes(claim.Terms.Parameters, NodeJson.Options));
        var temp = Path.Combine(attemptDirectory, "temp");
        Directory.CreateDirectory(temp);
        // Config values are copied case-insensitively, and TEMP and TMP are pointed at the
        // attempt's temp folder, replacing any configured values. Only the `with` clone carries
        // this environment, and the caller's config is left unchanged.
        var env = new Dictionary<string, string>(config.Environment, StringComparer.OrdinalIgnoreCase)
        {
            ["TEMP"] = temp,
            ["TMP"] = temp
        };
        return new PreparedFixture(claim, attemptDirectory, identity, config with { Environment = env },
            normalizedCustomer);
    }

    public async Task<BoundaryExecution> StartAsync(
        PreparedFixture prepared,
        ReadOnlyMemory<char> password,
        CancellationToken cancellationToken = default)
    {
        var claim = prepared.Claim;
        // These file names match the files Prepare wrote. The fence is formatted with the
        // invariant culture so the worker always receives plain digits.
        var args = new[]
        {
            "--input", "input.json",
            "--parameters", "parameters.json",
            "--output", "output.csv",
            "--task-id", claim.TaskId,
            "--attempt-id", claim.AttemptId,
            "--fencing-token", claim.Fence.ToString(CultureInfo.InvariantCulture)
        };
        BoundaryExecution execution;
        try
        {
            exposure.AssertCli(exposureHandle, prepared.Config, prepared.Identity,
                prepared.ApprovedCustomerRoot, claim, 0);
            var expected = Path.Combine(prepared.ApprovedCustomerRoot, claim.TaskId + "_" + claim.AttemptId);
            // The comparison ignores case and rejects a PreparedFixture whose directory differs
            // from the one Prepare computes for this claim.
            if (!string.Equals(prepared.Directory, expected, StringComparison.OrdinalIgnoreCase))
                throw new NodeFault(403, "exposure_attempt_directory_mismatch",
                    "执行目录不符合本次已确认范围。", false, "修正请求后再试。");
            // The lease is renewed immediately before launch, so the claim is still held when the
            // worker starts.
            work.RenewExecutionLease(claim);
            execution = await boundary.StartAsync(prepared.Config, prepared.Identity,
                prepared.Directory, args, password, cancellationToken);
        }
        catch
        {
            // Any failure before or during launch is recorded as unsupported_boundary with no
            // owned job stopped, and the exception is then rethrown.
            work.FailExecution(claim, "unsupported_boundary", false);
            throw;
        }
        try
        {
            exposure.AssertCli(exposureHandle, prepared.Config, prepared.Identity,
                prepared.ApprovedCustomerRoot, claim, 0);
            work.RecordExecutionStarted(claim, execution.ProcessId, execution.StartedAt,
                execution.ObservedSid, prepared.Config.WorkerDllSha256);
            return execution;
        }
        catch
        {
            // If the exposure re-check or the start record fails after launch, the process is
            // cancelled and awaited. This lets the failure record whether the owned job actually
            // stopped.
            await execution.CancelAsync();
            var failed = await execution.Completion;
            work.FailExecution(claim, "storage_failure", failed.OwnedJobStopped);
            await execution.DisposeAsync();
            throw;
        }
    }

    public async Task<ObjectMetadata?> CollectAsync(
        PreparedFixture prepared,
        BoundaryExecution execution,
        CancellationToken cancellationToken = default)
    {
        var claim = prepared.Claim;
        try
        {
            exposure.AssertCli(exposureHandle, prepared.Config, prepared.Identity,
                prepared.ApprovedCustomerRoot, claim, 0);
            // The loop wakes at least every 10 seconds. While the worker still runs, each wake
            // re-checks exposure and renews the lease. Cancellation throws on the next pass, and
            // the catch below then cancels the process.
            while (!execution.Completion.IsCompleted)
            {
                await Task.WhenAny(execution.Completion, Task.Delay(TimeSpan.FromSeconds(10), cancellationToken));
                cancellationToken.ThrowIfCancellationRequested();
                if (!execution.Completion.IsCompleted)
                {
                    exposure.AssertCli(exposureHandle, prepared.Config, prepared.Identity,
                        prepared.ApprovedCustomerRoot, claim, 0);
                    work.RenewExecutionLease(claim);
                }
            }
            var result = await execution.Completion;
            // Any of these counts as failure: the job was not stopped, the exit code is nonzero,
            // or a safe error code is set. For example, stdout_limit_exceeded maps to output_limit
            // and unknown codes map to adapter_failed. Failure returns null instead of throwing.
            if (!result.OwnedJobStopped || result.ExitCode != 0 || result.SafeErrorCode is not null)
            {
                var code = result.SafeErrorCode switch
                {
                    "worker_timeout" or "execution_timeout" => "worker_timeout",
                    "output_limit" or "stdout_limit_exceeded" or "stderr_limit_exceeded" => "output_limit",
                    _ => "adapter_failed"
                };
                work.FailExecution(claim, code, result.OwnedJobStopped);
                return null;
            }
            var completion = NodeJson.Read<AdapterCompletion>(result.Stdout,
                "task_id", "attempt_id", "fencing_token", "execution_status",
                "artifact_name", "safe_error_code", "meter");
            // The artifact then passes the output-size limit, the provider check, a final exposure
            // check and a recipient check naming only this node. Only after all of these is it
            // collected.
            var bytes = ExecutionArtifactCollector.ReadCsv(prepared.Directory, result.OwnedJobStopped);
            exposure.AssertOutput(exposureHandle, bytes.Length);
            var providerCheck = work.CheckExecutionArtifact(claim, bytes);
            exposure.AssertCli(exposureHandle, prepared.Config, prepared.Identity,
                prepared.ApprovedCustomerRoot, claim, 0);
            work.AssertExecutionRecipients(claim, [exposureHandle.NodeId]);
            return work.CollectExecution(claim, completion, bytes, providerCheck);
        }
        catch
        {
            await execution.CancelAsync();
            var failed = await execution.Completion;
            // A 409 from FailExecution is swallowed, so the original exception is the one
            // rethrown.
            try { work.FailExecution(claim, "invalid_completion", failed.OwnedJobStopped); }
            catch (NodeFault fault) when (fault.Status == 409) { }
            throw;
        }
    }

    /// <summary>
    /// Flushing to disk makes the write durable before the worker is started against these files.
    /// </summary>
    private static void WriteNew(string path, byte[] bytes)
    {
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(bytes);
        stream.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Accepts the prefix followed by exactly 32 ASCII hex digits in either case. For example,
    /// "task-" plus 32 hex characters gives a length of 37.
    /// </summary>
    private static bool GeneratedId(string value, string prefix)
        => value.StartsWith(prefix, StringComparison.Ordinal)
           && value.Length == prefix.Length + 32
           && value[prefix.Length..].All(char.IsAsciiHexDigit);

    private static NodeFault Unsupported() =>
        new(422, "unsupported_fixed_adapter", "仅允许已配置的固定免费表格转换程序。",
            false, "修正请求后再试。");
}

public sealed class ApprovedHttpFixtureConfig : IDisposable
{
    public const string FixedEndpoint = "http://127.0.0.1:18171/fixture/v1/transform";
    /// <summary>
    /// The credential is held as a char array so Dispose can zero it in place.
    /// </summary>
    private readonly char[] credential;
    private bool disposed;
    public TimeSpan Timeout { get; }
    public string AdapterSha256 { get; }
    internal string ServiceId { get; }
    internal string Endpoint { get; }
    public ApprovedHttpFixtureConfig(TimeSpan timeout, ReadOnlyMemory<char> syntheticCredential, string adapterSha256,
        string serviceId = "fixture.table.csv.v1")
    {
        Endpoint = InstalledServiceCatalog.LoopbackEndpoint(serviceId);
        ServiceId = serviceId;
        // Accepted values are a timeout of 1 to 60 seconds inclusive and a credential of 32 to 128
        // ASCII letters, digits, hyphens or underscores. The adapter digest must be exactly 64
        // lowercase hex characters.
        if (timeout < TimeSpan.FromSeconds(1) || timeout > TimeSpan.FromSeconds(60)
            || syntheticCredential.Length is < 32 or > 128 || !CredentialFormat(syntheticCredential.Span)
            || adapterSha256 is not { Length: 64 } || !adapterSha256.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
            throw new NodeFault(422, "invalid_http_fixture_config",
                "本机 HTTP fixture 需要有限超时、独立测试凭据和固定适配器摘要。", false, "修正请求后再试。");
        credential = syntheticCredential.ToArray();
        Timeout = timeout;
        AdapterSha256 = adapterSha256;
    }
    /// <summary>
    /// Each call builds a new header string from the credential and throws once the object is
    /// disposed.
    /// </summary>
    internal AuthenticationHeaderValue Authorization()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        return new AuthenticationHeaderValue("Bearer", new string(credential));
    }
    /// <summary>
    /// Repeated calls are harmless because only the first call clears the credential.
    /// </summary>
    public void Dispose() { if (!disposed) { disposed = true; Array.Clear(credential); } }
    private static bool CredentialFormat(ReadOnlySpan<char> value)
    {
        foreach (var character in value)
            if (!char.IsAsciiLetterOrDigit(character) && character is not '-' and not '_') return false;
        return true;
    }
}
public sealed record HttpFixtureRequest(string TaskId, string AttemptId, long FencingToken,
    string InputDigest, string InputContentBase64, TransformParameters Parameters);
public sealed record HttpFixtureResponse(AdapterCompletion Completion, string ContentBase64)
{
    /// <summary>
    /// When Output is null it is left out of the written JSON entirely.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LocalHttpProxyOutput? Output { get; init; }
}
public sealed record HttpFixtureResult(ObjectMetadata Object, ProviderCheck ProviderCheck);
