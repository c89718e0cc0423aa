namespace DaldeLio;

using System.Text;

public sealed record DeepInspectionPlan(
    string AttemptId,
    string SourceUrl,
    string Batch,
    string ProfileId,
    string SourceVersion,
    DeepInspectionSource[] Sources);
public sealed record DeepInspectedSource(
    string Url,
    string Kind,
    string ProfileId,
    string SourceVersion,
    string State,
    string UnknownReason,
    PublicSourceRead Read);
public sealed record DeepInspectionResult(
    string AttemptId,
    string ProfileId,
    string SourceVersion,
    string Status,
    DeepInspectedSource[] Sources,
    DeepInspectionUsage Usage,
    DeepInspectionHttpAttempt[] Requests)
{
    public RuntimeProtectionSummary[] RuntimeProtection { get; init; } = [];
}

public sealed partial class DeepInspectionReader(
    DeepInspectionBudget budget,
    IPublicDetailedSourceReader reader)
{
    private DeepInspectionBudget budget = budget;
    private IPublicDetailedSourceReader reader = reader;
    private readonly RuntimeRequestProtection protection = budget.CreateRequestProtection();

    private static string ProtectionDigest(string value) =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    private static RuntimeRequestScope ProtectionScope(
        string source, string url, DeepInspectionUsage usage) => new(
        ProtectionDigest(source),
        ProtectionDigest(Json.String(usage.ProfileId, usage.SourceVersion)),
        "public_https_read",
        ProtectionDigest(url),
        "website-public-source",
        "anonymous");

    /// <summary>
    /// These are per-kind decoded-byte ceilings. Any other kind throws.
    /// </summary>
    private static int Limit(string kind) => kind switch
    {
        "page" => 512 * 1024,
        "tree" => 1024 * 1024,
        "text" or "source" => 128 * 1024,
        _ => throw new ArgumentException("Unknown source kind")
    };

    internal async Task<PublicSourceRead> ReadBoundAsync(
        DeepInspectionRun run,
        DeepInspectionSource source,
        bool cache,
        Action<Action> persist,
        CancellationToken token,
        Action<string>? acceptRequest = null,
        int? maximumBytes = null,
        bool followRedirects = true,
        string? ifNoneMatch = null,
        DateTimeOffset? ifModifiedSince = null,
        Action<RuntimeRequestScope>? observeProtection = null)
    {
        var maximum = maximumBytes ?? Limit(source.Kind);
        // A caller may ask for a smaller limit than the kind's ceiling but never a larger one. For
        // example, a "page" caps at 524288 bytes, so 600000 throws. Zero and negative values also
        // throw.
        if (maximum < 1 || maximum > Limit(source.Kind))
            throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        PublicContributionValidation.PublicUrl(source.Url);
        if (source.Kind == "source")
            persist(run.ReserveSourceFile);
        var persistenceFailed = false;
        // Holds the guard lease for the request currently in flight. It is set before each request
        // and cleared once that request finishes or fails to be reserved, so each lease is
        // completed at most once.
        RuntimeRequestLease? lease = null;
        var read = await reader.ReadDetailedAsync(
            source.Url,
            new PublicSourceReadOptions
            {
                MaxDecodedBytes = maximum,
                FollowRedirects = followRedirects,
                IfNoneMatch = ifNoneMatch,
                IfModifiedSince = ifModifiedSince,
                BeforeRequest = url =>
                {
                    // Cancellation is checked before the guard and the reservation, so a cancelled
                    // read takes no lease and reserves no request. This runs before every request,
                    // including each redirect hop.
                    token.ThrowIfCancellationRequested();
                    acceptRequest?.Invoke(url);
                    var usage = run.Usage();
                    var scope = ProtectionScope(source.Url, url, usage);
                    observeProtection?.Invoke(scope);
                    lease = protection.Acquire(
                        scope, run.Id + "/" + (usage.HttpAttempts + 1), true);
                    if (!lease.Allowed)
                        throw new ApiFault(429, "inspection_runtime_paused",
                            "This exact public-source action is temporarily protected; " +
                            "no HTTP attempt was reserved or sent.");
                    try
                    {
                        persist(() => run.ReserveRequest(url, maximum, source.Kind));
                    }
                    catch
                    {
                        // If the request reservation fails after the guard allowed the request,
                        // the lease is closed as interrupted so the guard does not keep counting
                        // an attempt that was never sent.
                        protection.Complete(lease, "interrupted");
                        lease = null;
                        throw;
                    }
                },
                RemainingDecodedBytes = () =>
                {
                    var value = 0;
                    // The budget is read through persist, so it reflects the same stored state
                    // that the reservation updated.
                    persist(() => value = run.RemainingDecodedBytes());
                    return value;
                },
                OnDecodedBytes = value => persist(() => run.OnDecodedBytes(value)),
                OnRequestCompleted = result =>
                {
                    var acknowledged = false;
                    try
                    {
                        persist(() => run.CompleteRequest(result, persistenceFailed));
                        acknowledged = true;
                    }
                    finally
                    {
                        if (lease is not null && lease.Allowed)
                        {
                            // A completion that was not persisted is reported to the guard as
                            // interrupted, whatever the HTTP result was. HTTP status is checked
                            // before timeout and outcome, so a 503 counts as server_error even if
                            // it also timed out.
                            var status = persistenceFailed || !acknowledged
                                ? "interrupted"
                                : result.HttpStatus switch
                                {
                                    401 => "unauthorized",
                                    403 => "forbidden",
                                    429 => "rate_limited",
                                    >= 500 => "server_error",
                                    >= 400 => "invalid_input",
                                    _ when result.RemoteTimeout => "timeout",
                                    _ when result.Outcome == "interrupted" => "interrupted",
                                    _ when result.Error == "HttpRequestException" &&
                                        result.FailureDiagnostic?.Category != "source_policy" => "network",
                                    _ when result.Outcome is "completed" or "redirect" or "truncated" => "success",
                                    _ => "invalid_input"
                                };
                            protection.Complete(
                                lease,
                                status,
                                result.RetryAfterSeconds);
                            lease = null;
                        }
                    }
                }
            },
            token);
        // The document is recorded only after the read returns. A read that throws records no
        // document.
        persist(() => run.RecordDocument(read, cache));
        return read;
    }
    /// <summary>
    /// Reads every planned source in order within one budgeted run (a new one, or the admitted run
    /// given). A truncated read keeps the source unknown; a source that fails is recorded with its
    /// reason and the rest are still read, unless the deadline or the caller stops the run. The
    /// run finishes completed only when every source was read whole.
    /// </summary>
    private async Task<DeepInspectionResult> InspectCoreAsync(
        DeepInspectionPlan plan, CancellationToken token, DeepInspectionRun? run, Action<string>? accept)
    {
        run ??= budget.Begin(plan.AttemptId, plan.SourceUrl, plan.Batch, plan.ProfileId, plan.SourceVersion);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        var remaining = run.RemainingTime();
        linked.CancelAfter(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero);
        var persistenceFailed = false;
        void Persist(Action operation)
        {
            try { operation(); }
            catch (Exception) when (!persistenceFailed) { persistenceFailed = true; throw; }
        }
        var sources = new List<DeepInspectedSource>(); string? stop = null;
        foreach (var source in plan.Sources)
        {
            if (stop is not null) { sources.Add(new(source.Url, source.Kind, plan.ProfileId, plan.SourceVersion, "unknown", stop, null!)); continue; }
            try
            {
                var read = await ReadBoundAsync(run, source, false, Persist, linked.Token, accept).ConfigureAwait(false);
                sources.Add(new(source.Url, source.Kind, plan.ProfileId, plan.SourceVersion, read.Truncated ? "unknown" : "read", read.Truncated ? "source_body_limit" : "", read));
            }
            catch (OperationCanceledException)
            {
                stop = token.IsCancellationRequested ? "caller_cancelled" : run.RemainingTime() <= TimeSpan.Zero ? "inspection_deadline" : "source_timeout";
                sources.Add(new(source.Url, source.Kind, plan.ProfileId, plan.SourceVersion, "unknown", stop, null!));
            }
            catch (Exception e) when (!persistenceFailed && e is ApiFault or HttpRequestException or IOException or InvalidOperationException)
            {
                var reason = e is ApiFault fault ? fault.Code : "source_unavailable";
                sources.Add(new(source.Url, source.Kind, plan.ProfileId, plan.SourceVersion, "unknown", reason, null!));
                // A paused or exhausted budget ends the run; other failures leave the next source.
                if (e is ApiFault { Status: 429 or 409 }) stop = reason;
            }
            catch when (persistenceFailed)
            {
                run.Finish("failed", "inspection_persistence_failed");
                throw;
            }
        }
        var status = stop is "inspection_deadline" || run.Usage().Status == "budget_exhausted" ? "budget_exhausted" : stop is "caller_cancelled" or "source_timeout" ? "interrupted"
            : sources.Count > 0 && sources.All(s => s.State == "read") ? "completed" : "partial_unknown";
        run.Finish(status, status == "completed" ? null : stop ?? sources.FirstOrDefault(s => s.State != "read")?.UnknownReason);
        return new(plan.AttemptId, plan.ProfileId, plan.SourceVersion, status, sources.ToArray(), run.Usage(), budget.Attempts(run.Id));
    }

    public Task<DeepInspectionResult> InspectAsync(
        DeepInspectionPlan plan, CancellationToken token) =>
        InspectCoreAsync(plan, token, null, null);

    internal Task<DeepInspectionResult> InspectAdmittedAsync(
        DeepInspectionPlan plan, DeepInspectionRun run,
        Action<string> accept, CancellationToken token) =>
        InspectCoreAsync(plan, token, run, accept);
}
