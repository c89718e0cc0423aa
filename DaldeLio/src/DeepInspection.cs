/*
 * Reads each source in a plan under a per-run budget and a runtime request protection, and reports
 * every source as read or unknown together with the run's usage and recorded HTTP attempts.
 * InspectAsync begins a fresh run, while InspectAdmittedAsync reuses an already admitted run and
 * adds a request-acceptance callback; both delegate to InspectCoreAsync, which calls
 * ReadBoundAsync once per source. ReadBoundAsync gives the reader hooks that take a protection
 * lease and reserve the request before each request it announces, then record the outcome and
 * release the lease afterwards. All run mutations go through a persist callback, which
 * InspectCoreAsync makes a plain immediate invoke.
 */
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
    /// <summary>
    /// Stays empty unless InspectCoreAsync fills it from the scopes observed during the run.
    /// </summary>
    public RuntimeProtectionSummary[] RuntimeProtection { get; init; } = [];
}

public sealed partial class DeepInspectionReader(
    DeepInspectionBudget budget,
    IPublicDetailedSourceReader reader)
{
    private DeepInspectionBudget budget = budget;
    private IPublicDetailedSourceReader reader = reader;
    /// <summary>
    /// Created once per reader, so every run inspected by this instance uses the same protection
    /// object.
    /// </summary>
    private readonly RuntimeRequestProtection protection = budget.CreateRequestProtection();

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text, so scopes carry digests rather than raw URLs or
    /// profile data.
    /// </summary>
    private static string ProtectionDigest(string value) =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// The scope combines the planned source URL, the profile and version pair, and the URL
    /// actually requested, which may differ from the planned one; the other three parts are fixed.
    /// </summary>
    private static RuntimeRequestScope ProtectionScope(
        string source, string url, DeepInspectionUsage usage) => new(
        ProtectionDigest(source),
        ProtectionDigest(Json.String(usage.ProfileId, usage.SourceVersion)),
        "public_https_read",
        ProtectionDigest(url),
        "website-public-source",
        "anonymous");

    /// <summary>
    /// Ceiling on decoded bytes per kind: 524288 for page, 1048576 for tree, 131072 for text or
    /// source; any other kind throws before a request is made.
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
        // A caller may only lower the kind's ceiling: a page read with maximumBytes 600000 or 0
        // throws here.
        if (maximum < 1 || maximum > Limit(source.Kind))
            throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        PublicContributionValidation.PublicUrl(source.Url);
        // A source-kind read reserves its file slot in the run before any request goes out.
        if (source.Kind == "source")
            persist(run.ReserveSourceFile);
        var persistenceFailed = false;
        // Shared by the hooks below: set when a request is admitted and cleared once the lease is
        // completed.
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
                    // Cancellation is checked before a lease is taken, so a cancelled read
                    // acquires nothing.
                    token.ThrowIfCancellationRequested();
                    acceptRequest?.Invoke(url);
                    var usage = run.Usage();
                    var scope = ProtectionScope(source.Url, url, usage);
                    observeProtection?.Invoke(scope);
                    // The lease key is the run id plus the next attempt number, so a run with 3
                    // attempts so far asks for "id/4".
                    lease = protection.Acquire(
                        scope, run.Id + "/" + (usage.HttpAttempts + 1), true);
                    // A refused lease becomes a 429 fault, which InspectCoreAsync turns into
                    // budget_exhausted.
                    if (!lease.Allowed)
                        throw new ApiFault(429, "inspection_runtime_paused",
                            "This exact public-source action is temporarily protected; " +
                            "no HTTP attempt was reserved or sent.");
                    // If reserving the request fails, the lease is closed as interrupted and
                    // cleared, so OnRequestCompleted cannot close it a second time.
                    try
                    {
                        persist(() => run.ReserveRequest(url, maximum, source.Kind));
                    }
                    catch
                    {
                        protection.Complete(lease, "interrupted");
                        lease = null;
                        throw;
                    }
                },
                RemainingDecodedBytes = () =>
                {
                    // The closure fills this value only if persist runs the action;
                    // InspectCoreAsync's persist always does.
                    var value = 0;
                    persist(() => value = run.RemainingDecodedBytes());
                    return value;
                },
                OnDecodedBytes = value => persist(() => run.OnDecodedBytes(value)),
                OnRequestCompleted = result =>
                {
                    // The finally block closes the lease even when CompleteRequest throws;
                    // acknowledged then stays false and the lease ends as interrupted.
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
                            // Arm order matters: HTTP status wins over other signals, so 404 gives
                            // invalid_input and 503 server_error, and a timeout counts only below
                            // 400; a 200 with outcome completed gives success.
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
        // The document is recorded only after the reader returns, using the caller's cache flag;
        // InspectCoreAsync passes false.
        persist(() => run.RecordDocument(read, cache));
        return read;
    }
    /// <summary>
    /// Reads each planned source once within the run's budget, in plan order. A source that cannot
    /// be read, answers a non-success status or is truncated stays unknown with its reason; a
    /// budget or runtime-protection refusal (429) stops the run as budget_exhausted and caller
    /// cancellation as interrupted. The run is finished with the resulting state; a completed
    /// state the ledger cannot confirm is recorded as partial_unknown instead.
    /// </summary>
    private async Task<DeepInspectionResult> InspectCoreAsync(
        DeepInspectionPlan plan, CancellationToken token, DeepInspectionRun? admitted, Action<string>? accept)
    {
        // An admitted run is reused as is; otherwise a new run is begun from the plan's fields.
        var run = admitted ?? budget.Begin(plan.AttemptId, plan.SourceUrl, plan.Batch, plan.ProfileId, plan.SourceVersion);
        var sources = new List<DeepInspectedSource>();
        var scopes = new List<RuntimeRequestScope>();
        string status = "completed"; string? reason = null;
        foreach (var source in plan.Sources)
        {
            try
            {
                // scopes.Add collects each protection scope used, for the RuntimeProtection
                // summary.
                var read = await ReadBoundAsync(run, source, false, write => write(), token, accept, observeProtection: scopes.Add);
                // Truncation takes precedence over status: a truncated 200 is
                // decoded_body_truncated, an untruncated 404 is source_http_error, and an
                // untruncated 200 is read.
                var unknown = read.Truncated ? "decoded_body_truncated" : read.Document.StatusCode is >= 200 and < 300 ? null : "source_http_error";
                sources.Add(new(source.Url, source.Kind, plan.ProfileId, plan.SourceVersion, unknown is null ? "read" : "unknown", unknown!, read));
                if (unknown is not null) { status = "partial_unknown"; reason ??= unknown; }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { status = "interrupted"; reason = "interrupted"; break; }
            catch (ApiFault fault) when (fault.Status == 429) { status = "budget_exhausted"; reason = fault.Code; break; }
            catch (Exception e) when (e is ApiFault or HttpRequestException or IOException or OperationCanceledException)
            {
                // The source keeps the fault code as its own reason, but the run-level reason is
                // always source_unavailable.
                var unknown = e is ApiFault fault ? fault.Code : "source_unavailable";
                // A null Read marks the source as never read, which the failed check below depends
                // on.
                sources.Add(new(source.Url, source.Kind, plan.ProfileId, plan.SourceVersion, "unknown", unknown, null!));
                status = "partial_unknown"; reason ??= "source_unavailable";
            }
        }
        // Nothing read at all is a failure, not a partial result.
        if (status == "partial_unknown" && sources.All(x => x.Read is null)) status = "failed";
        try { run.Finish(status, reason); }
        catch (InvalidOperationException) { status = "partial_unknown"; run.Finish(status, "inspection_unconfirmed"); }
        // Usage and attempts are taken after Finish, so they reflect the finished run.
        return new(plan.AttemptId, plan.ProfileId, plan.SourceVersion, status, sources.ToArray(), run.Usage(), budget.Attempts(run.Id))
        {
            RuntimeProtection = scopes.Distinct().Select(protection.Read).ToArray()
        };
    }
    /// <summary>
    /// Public entry: always begins a new run and accepts every request URL without a callback.
    /// </summary>
    public Task<DeepInspectionResult> InspectAsync(
        DeepInspectionPlan plan, CancellationToken token) =>
        InspectCoreAsync(plan, token, null, null);

    /// <summary>
    /// Entry for a run admitted elsewhere; accept is invoked with each request URL before its lease
    /// is taken.
    /// </summary>
    internal Task<DeepInspectionResult> InspectAdmittedAsync(
        DeepInspectionPlan plan, DeepInspectionRun run,
        Action<string> accept, CancellationToken token) =>
        InspectCoreAsync(plan, token, run, accept);
}
