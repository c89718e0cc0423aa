/*
 * Builds and runs the node's single configured execution profile, then drives claimed work through
 * it from a hosted background loop. NodeExecutionProfile reads a size-bounded settings file, loads
 * the approved exposure named by its id and digest, and rejects any combination of settings and
 * binding kind it does not accept. The result is one of three paths: local HTTP proxy, loopback
 * HTTP fixture, or fixed CLI worker. NodeExecutionDispatcher owns the loop: it recovers pending
 * HTTP reconciliations at startup, then fills up to two concurrent executions round-robin across
 * the readable profiles. On stop it cancels them and waits under fixed time bounds.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Extensions.Hosting;

namespace CalbeNix.Node;

/// <summary>
/// Every instance has passed the constructor checks, so the approved exposure, settings and binding
/// kind below are known to agree with each other.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class NodeExecutionProfile : INodeExecutionProfile
{
    /// <summary>
    /// Name of the settings document under the private node root, resolved through root.PathOf by
    /// both readers below.
    /// </summary>
    public const string SettingsFile = "execution-settings.json";
    private readonly PrivateNodeRoot root;
    private readonly ExposureManifestStore exposures;
    private readonly ApprovedExposureHandle handle;
    private readonly NodeExecutionSettings settings;
    private readonly ApprovedExposure approved;
    /// <summary>
    /// Optional HttpMessageHandler factory; the constructor accepts it only for the two HTTP
    /// binding kinds, and it is invoked once per adapter built.
    /// </summary>
    private readonly Func<HttpMessageHandler>? fixtureTransport;
    /// <summary>
    /// Both HTTP kinds map to the approved-http name, so code that branches on Profile must test
    /// local_http_proxy first, as AssertReady and RunAsync do.
    /// </summary>
    public string Profile => approved.Binding.Kind == "fixed_cli" ? "e2-03-fixed-cli" : "e2-03-approved-http";
    public string Principal => settings.CliPrincipalId;
    public string ServiceId => approved.Manifest.ServiceId;
    // Public display data comes from the exposure gate, not from this
    // execution profile's startup snapshot.
    public ExposurePublicProjection PublicProjection() =>
        new ExposureExecutionGate(exposures).Projection(handle);
    internal string ConfiguredExposureId => settings.ExposureId;
    internal string ConfiguredExposureDigest => settings.Digest;
    /// <summary>
    /// All five conditions must hold; the action test is ordinal and case-sensitive, so an action
    /// differing only in case is refused.
    /// </summary>
    internal bool MatchesRelayServiceScope(ClientScopeReview scope) => settings.ExposureId == scope.ExposureId &&
        settings.Digest == scope.ExposureDigest && approved.Manifest.ServiceId == scope.ServiceId &&
        InstalledServiceCatalog.Find(scope.ServiceId, scope.ServiceVersion) is not null &&
        approved.Manifest.AllowedActions.Contains(scope.Action, StringComparer.Ordinal);
    // Static preflight only. No handle/signature/endpoint check.
    internal static bool StoredRelayServiceScopeMatches(PrivateNodeRoot root, ClientScopeReview scope) {
        // Reads the stored file directly instead of building a profile, so a missing exposure or
        // binding does not affect this answer, while a missing file makes FileStream throw.
        using var settings = new FileStream(root.PathOf(SettingsFile), FileMode.Open, FileAccess.Read,
            FileShare.Read);
        ExecutionArtifactCollector.ValidatePinnedLocalFile(settings, root.PathOf(SettingsFile));
        const long MaxSettings = 16 * 1024;
        var length = settings.Length;
        // Here an out-of-range size yields false, whereas Load throws Invalid for the same size;
        // the 16 KiB cap also keeps the int cast below in range.
        if (length is < 1 or > MaxSettings) return false;
        var document = new byte[(int)length];
        settings.ReadExactly(document);
        var configured = Parse(document);
        return configured.ExposureId == scope.ExposureId && configured.Digest == scope.ExposureDigest;
    }
    /// <summary>
    /// Construction is validation: it loads the approved exposure, asserts it is current, then
    /// throws Invalid for any mismatch, so no instance exists with inconsistent settings.
    /// </summary>
    private NodeExecutionProfile(PrivateNodeRoot root, NodeExecutionSettings settings,
        Func<HttpMessageHandler>? fixtureTransport = null) {
        this.root = root;
        this.settings = settings;
        this.fixtureTransport = fixtureTransport;
        exposures = new ExposureManifestStore(root);
        handle = exposures.LoadApproved(settings.ExposureId, settings.Digest);
        approved = exposures.AssertCurrent(handle);
        // Common checks for all kinds: timeout of 1 to 60 seconds, manifest secret refs equal to
        // exactly the one configured credential ref (or empty when it is null), concurrency of
        // exactly 2, a queue limit of at least 20, version 1 of the service installed, and this
        // node as the only data recipient.
        if (settings.TimeoutSeconds is < 1 or > 60 ||
            !approved.Manifest.SecretRefs.SequenceEqual(
                settings.CredentialRef is null ? [] : [settings.CredentialRef], StringComparer.Ordinal) ||
            approved.Manifest.Limits.MaxConcurrency != 2 ||
            approved.Manifest.Limits.QueueLimit < 20 ||
            InstalledServiceCatalog.Find(approved.Manifest.ServiceId, "1") is null ||
            !approved.Manifest.DataRecipients.SequenceEqual([root.Identity.NodeId], StringComparer.Ordinal))
            throw Invalid();
        // HTTP kinds must leave every CLI field null, since those fields only drive the Windows
        // worker identity and customer directory.
        if (approved.Binding.Kind == "local_http_proxy") {
            if (settings.CliPrincipalId is not null || settings.CliUserName is not null || settings.CliDomain is not null ||
                settings.CliCustomerRoot is not null )
                throw Invalid();
            if (approved.Manifest.ServiceId != "image.delivery.v1" || !ApprovedLocalHttpProxyConfig.IsEndpoint(approved.Binding.HttpEndpoint) ||
                !ApprovedLocalHttpProxyConfig.IsContract(approved.Binding.LocalHttpProxy))
                throw Invalid();
        } else if (approved.Binding.Kind == "loopback_http_fixture") {
            if (settings.CliPrincipalId is not null || settings.CliUserName is not null || settings.CliDomain is not null ||
                settings.CliCustomerRoot is not null ||
                approved.Binding.HttpEndpoint != InstalledServiceCatalog.LoopbackEndpoint(
                    approved.Manifest.ServiceId))
                throw Invalid();
        } else if (approved.Binding.Kind == "fixed_cli") {
            // Fixed CLI needs a principal and user name, a local domain ("." or this machine's
            // name, case-insensitive), and a customer root listed in both the input and output
            // roots.
            if (approved.Manifest.ServiceId != "fixture.table.csv.v1" ||
                string.IsNullOrWhiteSpace(settings.CliPrincipalId) ||
                string.IsNullOrWhiteSpace(settings.CliUserName) ||
                (settings.CliDomain is not "." && !string.Equals(settings.CliDomain,
                    Environment.MachineName, StringComparison.OrdinalIgnoreCase)) ||
                settings.CliCustomerRoot is null ||
                !approved.Manifest.InputRoots.Contains(settings.CliCustomerRoot, StringComparer.OrdinalIgnoreCase) ||
                !approved.Manifest.OutputRoots.Contains(settings.CliCustomerRoot, StringComparer.OrdinalIgnoreCase))
                throw Invalid();
        } else {
            throw Invalid();
        }
        // Only the local proxy may run without a credential; for example, a loopback fixture whose
        // manifest lists no secret refs and whose settings hold a null credential ref passes the
        // check above but fails here.
        if (approved.Binding.Kind != "local_http_proxy" && settings.CredentialRef is null)
            throw Invalid();
        // A test transport cannot be attached to the CLI path.
        if (fixtureTransport is not null && approved.Binding.Kind is not ("loopback_http_fixture" or "local_http_proxy"))
            throw Invalid();
    }
    /// <summary>
    /// Accepts only these eight property names, passed as the allowed set to NodeJson.Read.
    /// </summary>
    public static NodeExecutionSettings Parse(byte[] document) => NodeJson.Read<NodeExecutionSettings>(document,
        ["exposure_id", "digest", "credential_ref", "timeout_seconds", "cli_principal_id", "cli_user_name",
         "cli_domain", "cli_customer_root"]);
    /// <summary>
    /// Returns null when no settings file exists; any other problem throws instead.
    /// </summary>
    public static NodeExecutionProfile? Load(PrivateNodeRoot root) => Load(root, null);
    internal static LocalHttpProxyContract CurrentLocalHttpProxyContract(
        PrivateNodeRoot root) {
        var configured = Load(root);
        // Null-conditional access makes a missing settings file fail the kind test, so both "not
        // configured" and "another kind" throw Invalid.
        if (configured?.approved.Binding.Kind != "local_http_proxy" ||
            configured.approved.Binding.LocalHttpProxy is not { } contract)
            throw Invalid();
        return contract;
    }
    /// <summary>
    /// Throws on a null transport and, through the final coalesce, when no settings file exists, so
    /// callers always receive a profile.
    /// </summary>
    internal static NodeExecutionProfile LoadForRelayTests(PrivateNodeRoot root,
        Func<HttpMessageHandler> fixtureTransport) =>
        Load(root, fixtureTransport ?? throw new ArgumentNullException(nameof(fixtureTransport))) ??
        throw Invalid();
    private static NodeExecutionProfile? Load(PrivateNodeRoot root,
        Func<HttpMessageHandler>? fixtureTransport) {
        var path = root.PathOf(SettingsFile);
        // Absence means "not configured" and is not an error; the open below can still fail if the
        // file vanishes in between.
        if (!File.Exists(path)) return null;
        using var settings = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        ExecutionArtifactCollector.ValidatePinnedLocalFile(settings, path);
        const long MaxSettings = 16 * 1024;
        var length = settings.Length;
        // Unlike StoredRelayServiceScopeMatches, a wrong size here throws, because a present but
        // unusable file is a configuration failure.
        if (length is < 1 or > MaxSettings) throw Invalid();
        var document = new byte[(int)length];
        settings.ReadExactly(document);
        return new NodeExecutionProfile(root, Parse(document), fixtureTransport);
    }
    /// <summary>
    /// Validation and the readiness probe both run before StoreExecutionSettings, so settings that
    /// fail either are never persisted.
    /// </summary>
    public static void Configure(PrivateNodeRoot root, NodeExecutionSettings settings) {
        var profile = new NodeExecutionProfile(root, settings);
        profile.AssertReady();
        root.StoreExecutionSettings(settings);
    }
    /// <summary>
    /// Builds each path's configuration object and disposes it at once; the checks done by those
    /// constructors form the readiness probe.
    /// </summary>
    public void AssertReady() {
        // Re-check, at the service boundary itself, that the approved exposure
        // is still current.
        exposures.AssertCurrent(handle);
        // The secret is read fresh on every call and wiped in the finally block, whichever branch
        // returns or throws.
        var protectedSecret = settings.CredentialRef is null ? Array.Empty<char>() :
            root.ReadExecutionCredential(settings.CredentialRef);
        try {
            if (approved.Binding.Kind == "local_http_proxy") {
                using var config = new ApprovedLocalHttpProxyConfig(approved.Binding.HttpEndpoint,
                    approved.Binding.LocalHttpProxy!, TimeSpan.FromSeconds(settings.TimeoutSeconds),
                    protectedSecret, approved.Binding.AdapterSha256);
                return;
            }
            // Reached only for loopback_http_fixture, because local_http_proxy already returned
            // above.
            if (Profile == "e2-03-approved-http") {
                using var config = new ApprovedHttpFixtureConfig(TimeSpan.FromSeconds(settings.TimeoutSeconds),
                    protectedSecret, approved.Binding.AdapterSha256, ServiceId);
                return;
            }
            // From here on only fixed_cli remains, the kind that validated the user name and
            // domain that Identity needs.
            var identity = Identity();
            using var current = WindowsIdentity.GetCurrent();
            var sid = (SecurityIdentifier)new NTAccount(identity.Domain, identity.UserName)
                .Translate(typeof(SecurityIdentifier));
            // The account must resolve to its approved SID, differ from the user running this
            // process, and carry the S-1-5-21- prefix of machine or domain accounts rather than a
            // built-in one.
            if (sid.Value != identity.ExpectedSid || sid == current.User || !sid.Value.StartsWith("S-1-5-21-", StringComparison.Ordinal))
                throw Invalid();
            ExecutionArtifactCollector.NormalizeDirectory(settings.CliCustomerRoot!);
            // The launcher and the worker DLL next to it are both hashed against their approved
            // digests on every readiness check.
            AssertBinary(approved.Binding.ExecutablePath, approved.Binding.ExecutableSha256);
            AssertBinary(Path.Combine(Path.GetDirectoryName(approved.Binding.ExecutablePath)!,
                "CalbeNix.Fixture.Worker.dll"), approved.Binding.WorkerDllSha256);
        } finally { Array.Clear(protectedSecret); }
    }
    public async Task RunAsync(NodeWorkStore work, ExecutionClaim claim, CancellationToken cancellationToken) {
        // The credential is read for each run and cleared in the outer finally, after the adapter
        // and worker are done with it.
        var secret = settings.CredentialRef is null ? Array.Empty<char>() :
            root.ReadExecutionCredential(settings.CredentialRef);
        try {
            if (approved.Binding.Kind == "local_http_proxy") {
                using var local = new ApprovedLocalHttpProxyConfig(approved.Binding.HttpEndpoint,
                    approved.Binding.LocalHttpProxy!, TimeSpan.FromSeconds(settings.TimeoutSeconds), secret,
                    approved.Binding.AdapterSha256);
                using var adapter = new FixedHttpAdapter(work, local, exposures, handle);
                await adapter.RunAsync(claim, cancellationToken);
                return;
            }
            if (Profile == "e2-03-approved-http") {
                using var config = new ApprovedHttpFixtureConfig(TimeSpan.FromSeconds(settings.TimeoutSeconds),
                    secret, approved.Binding.AdapterSha256, ServiceId);
                using var adapter = new FixedHttpAdapter(work, config, exposures, handle, fixtureTransport?.Invoke());
                await adapter.RunAsync(claim, cancellationToken);
                return;
            }
            // CLI path: prepare, start, release input, then collect, failing the claim with a
            // different reason depending on which step threw.
            var adapterCli = new FixedCliAdapter(work, new WindowsExecutionBoundary(), exposures, handle);
            PreparedFixture prepared;
            // The worker environment holds only SystemRoot and WINDIR, both set to the Windows
            // folder; the list names the command-line options that are permitted.
            try { prepared = adapterCli.Prepare(claim, settings.CliCustomerRoot!, Identity(),
                    new ApprovedAdapterConfig(approved.Binding.ExecutablePath, approved.Binding.ExecutableSha256,
                        approved.Binding.WorkerDllSha256,
                        new Dictionary<string, string> { ["SystemRoot"] = Environment.GetFolderPath(Environment.SpecialFolder.Windows), ["WINDIR"] = Environment.GetFolderPath(Environment.SpecialFolder.Windows) },
                        ["--input", "--parameters", "--output", "--task-id", "--attempt-id", "--fencing-token"])); }
            catch { work.FailExecution(claim, "input_unsupported", true); throw; }
            // From this point a worker process exists, so every failure must stop it before the
            // claim is marked failed.
            await using var execution = await adapterCli.StartAsync(prepared, secret, cancellationToken);
            try {
                // Cancellation and claim validity are checked before ReleaseInput, so input is
                // never released to a worker whose claim has been lost.
                cancellationToken.ThrowIfCancellationRequested();
                work.AssertExecutionCanContinue(claim);
                execution.ReleaseInput();
                await adapterCli.CollectAsync(prepared, execution, cancellationToken);
            } catch {
                // Waits on Completion after cancelling, so the stored failure reflects whether the
                // owned job was actually stopped; a 409 means a terminal result was already
                // recorded, and the original error still propagates.
                await execution.CancelAsync();
                BoundaryResult result = await execution.Completion;
                try { work.FailExecution(claim, "worker_stopped", result.OwnedJobStopped); }
                catch (NodeFault fault) when (fault.Status == 409) { }
                throw;
            }
        } finally { Array.Clear(secret); }
    }
    // Bounded, read-only reconciliation of a claim the node itself persisted as
    // an original HTTP request whose terminal outcome is not yet known.
    public async Task<FixedHttpReconcileResult> ReconcileAsync(NodeWorkStore work, ExecutionClaim claim,
        CancellationToken cancellationToken = default) {
        // Only loopback fixtures whose service supports original-receipt queries can be
        // reconciled; everything else, a local proxy included, is refused without resending.
        if (approved.Binding.Kind != "loopback_http_fixture" ||
            !InstalledServiceCatalog.SupportsOriginalHttpReceipt(ServiceId))
            throw new NodeFault(422, "http_reconciliation_unsupported",
                "该接头尚无原任务查询能力；保留未知，不重发。", false,
                "修正请求后再试。");
        // Reconciliation always needs the credential, so a null ref throws Invalid before any
        // request is built.
        var secret = root.ReadExecutionCredential(settings.CredentialRef ?? throw Invalid());
        try {
            using var config = new ApprovedHttpFixtureConfig(TimeSpan.FromSeconds(settings.TimeoutSeconds),
                secret, approved.Binding.AdapterSha256, ServiceId);
            using var adapter = new FixedHttpAdapter(work, config, exposures, handle,
                fixtureTransport?.Invoke());
            return await adapter.ReconcileAsync(claim, cancellationToken);
        } finally { Array.Clear(secret); }
    }
    /// <summary>
    /// The null-forgiving operators rely on callers being on the fixed_cli path, where the
    /// constructor enforced these fields.
    /// </summary>
    private ExecutionIdentity Identity() => new(settings.CliUserName!, settings.CliDomain!,
        approved.Binding.WorkerIdentitySid!);
    private static void AssertBinary(string path, string digest) {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        ExecutionArtifactCollector.ValidatePinnedLocalFile(stream, path);
        // The digest is compared as lowercase hex, so an approved digest stored in uppercase never
        // matches.
        if (Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant() != digest) throw Invalid();
    }
    /// <summary>
    /// A new fault is built on each call, so every throw site gets its own stack trace.
    /// </summary>
    private static NodeFault Invalid() => new(422, "execution_configuration_unavailable",
        "自动执行需要当前持有者已确认的固定配置、凭据、身份和目录；没有管理员兜底。", false,
        "修正请求后再试。");
}

/// <summary>
/// Hosted loop that claims and supervises executions; Status, FailureCode and LastAttemptError
/// expose its state, holding only codes and exception type names.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class NodeExecutionDispatcher : BackgroundService
{
    private readonly NodeWorkStore work;
    private readonly PrivateNodeRoot root;
    private readonly IHostApplicationLifetime lifetime;
    private readonly Func<IReadOnlyList<INodeExecutionProfile>> readProfiles;
    public NodeExecutionDispatcher(NodeWorkStore work, PrivateNodeRoot root,
        IHostApplicationLifetime lifetime) :
            this(work, root, lifetime, () => NodeExecutionProfiles.Read(root)) { }
    /// <summary>
    /// Unique per dispatcher instance ("host-" plus 32 hex digits), so claims taken by an earlier
    /// process can be told apart and reconciled at startup.
    /// </summary>
    private readonly string controller = "host-" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Running executions keyed by AttemptId; entries stay here until their completion has been
    /// awaited, including during shutdown.
    /// </summary>
    private readonly Dictionary<string, Owned> owned = new();
    /// <summary>
    /// One of starting, not_configured, ready, unavailable or stopped.
    /// </summary>
    public string Status { get; private set; } = "starting";
    internal NodeExecutionDispatcher(NodeWorkStore work, PrivateNodeRoot root,
        IHostApplicationLifetime lifetime,
        Func<IReadOnlyList<INodeExecutionProfile>> readProfiles) {
        this.work = work; this.root = root; this.lifetime = lifetime;
        this.readProfiles = readProfiles;
    }
    public string? FailureCode { get; private set; }
    public string? LastAttemptError { get; private set; }
    protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
        IReadOnlyList<INodeExecutionProfile> profiles = Array.Empty<INodeExecutionProfile>();
        var nextProfile = 0;
        List<Task> startupReconciliations = [];
        try {
            // Baseline for detecting a later stop request; only a change from this value stops the
            // host.
            var initialStopRequest = root.ReadStopRequest();
            work.ReconcileControllerRestart(controller);
            try {
                profiles = readProfiles();
                Status = profiles.Count == 0 ? "not_configured" : "ready";
            } catch (Exception error) {
                profiles = Array.Empty<INodeExecutionProfile>();
                Status = "unavailable";
                // SafeFailure yields a NodeFault's code, with "/" and the inner exception's type
                // name added when one exists, and otherwise the exception's type name.
                FailureCode = SafeFailure(error);
                work.SetPaused(true);
            }
            // A configured but unavailable profile blocks normal dispatch.
            // Unconfigured execution is not unavailable merely because the node
            // executes none of its services.
            // Recover original HTTP requests persisted before a restart, also
            // during not_configured or unavailable. Each reconciliation is
            // bounded to 10s and detached, so stop cannot be held open.
            if (!stoppingToken.IsCancellationRequested) {
                foreach (var claim in work.ReadHttpReconciliationClaims())
                {
                    // Match original-query support by enabled service id, not a
                    // hard exposure digest.
                    var match = profiles.OfType<NodeExecutionProfile>()
                        .FirstOrDefault(p => p.Profile == "e2-03-approved-http" &&
                            p.ServiceId == claim.Terms.ServiceId);
                    // A local_http_proxy profile also carries the approved-http name and can match
                    // here; its ReconcileAsync then throws 422, which ReconcileStartupOriginal
                    // records in LastAttemptError.
                    if (match is not null)
                        startupReconciliations.Add(ReconcileStartupOriginal(match, claim, stoppingToken));
                }
            }
            while (!stoppingToken.IsCancellationRequested) {
                work.DeliverLocalNotifications();
                // A changed stop request pauses work and stops the host.
                if (root.ReadStopRequest() != initialStopRequest) {
                    // Pauses before stopping so no new claim is taken during host shutdown; the
                    // finally block still supervises owned work.
                    work.SetPaused(true);
                    lifetime.StopApplication();
                    return;
                }
                // Finished executions are awaited and their token sources disposed; running ones
                // whose claim can no longer continue have their token cancelled.
                foreach (var item in owned.Values.ToArray()) if (item.Completion.IsCompleted) {
                        await item.Completion; item.Cancellation.Dispose(); owned.Remove(item.Claim.AttemptId);
                    } else {
                        try { work.AssertExecutionCanContinue(item.Claim); }
                        catch (NodeFault) { item.Cancellation.Cancel(); }
                    }
                // The cap of 2 matches the MaxConcurrency the profile constructor requires; each
                // pass starts at most one claim and repeats only if it succeeded.
                while (profiles.Count != 0 && owned.Count < 2 && !stoppingToken.IsCancellationRequested) {
                    var started = false;
                    var readable = false;
                    for (var i = 0; i < profiles.Count; i++) {
                        // nextProfile persists across passes, so claims rotate among profiles:
                        // with 2 profiles and nextProfile at 3, index 1 is tried, then index 0.
                        var profile = profiles[nextProfile++ % profiles.Count];
                        try { profile.AssertReady(); readable = true; }
                        catch (Exception error) { FailureCode = SafeFailure(error); continue; }
                    var claim = work.PrepareNextExecution(controller, profile.Profile,
                        allowedPrincipal: profile.Principal, allowedService: profile.ServiceId);
                    if (claim is not null) {
                        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                        owned.Add(claim.AttemptId, new Owned(claim, cancellation, ExecuteOwned(profile, claim, cancellation.Token)));
                        started = true;
                        break;
                    }
                    }
                    // Ready if any profile passed AssertReady on this pass, even if it had no work
                    // to claim.
                    Status = readable ? "ready" : "unavailable";
                    if (!started) break;
                }
                // When stopping, the delay throws OperationCanceledException, which the filtered
                // catch below turns into a normal return.
                await Task.Delay(250, stoppingToken);
            }
        } catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) {
            // A normal stop; the finally block still cancels and supervises owned executions.
            return;
        } catch (Exception error) {
            // Any other loop failure is logged by code only, pauses work and stops the host, and
            // the pause failing does not prevent the stop.
            Status = "unavailable"; FailureCode = SafeFailure(error);
            Console.Error.WriteLine("dispatch_failure:" + FailureCode);
            try { work.SetPaused(true); }
            finally { lifetime.StopApplication(); }
        } finally {
            // Cancels every execution, waits up to 75 seconds, marks those still running as
            // worker_unknown, and then disposes only the token sources of completed entries.
            foreach (var item in owned.Values) item.Cancellation.Cancel();
            var all = Task.WhenAll(owned.Values.Select(item => item.Completion));
            try { await all.WaitAsync(TimeSpan.FromSeconds(75)); }
            catch (TimeoutException) {
                // Stop supervision boundary expired without a proven release.
                foreach (var item in owned.Values.Where(item => !item.Completion.IsCompleted)) {
                    try { work.FailExecution(item.Claim, "worker_unknown", false); }
                    catch (NodeFault) { /* exact terminal result already won the race */ }
                }
            }
            // Completions are retained until here so stop supervision can prove
            // containment instead of looking complete merely because the
            // cancellation fan-out ran.
            foreach (var item in owned.Values.Where(item => item.Completion.IsCompleted))
                item.Cancellation.Dispose();
            // Each startup reconciliation is limited to 10 seconds, so 12 seconds covers them; a
            // timeout here is ignored.
            try { await Task.WhenAll(startupReconciliations).WaitAsync(TimeSpan.FromSeconds(12)); }
            catch (TimeoutException) { }
            // Keeps not_configured or unavailable visible after shutdown instead of overwriting
            // it.
            if (Status is not ("not_configured" or "unavailable")) Status = "stopped";
        }
    }
    private async Task ReconcileStartupOriginal(NodeExecutionProfile profile, ExecutionClaim claim,
        CancellationToken stoppingToken) {
        // Returns to the caller at once, so the startup foreach keeps queueing reconciliations
        // instead of running each one inline.
        await Task.Yield();
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        // The linked source ends the query at 10 seconds or at host stop, whichever comes first;
        // errors are recorded and never rethrown, so the task always completes successfully.
        limit.CancelAfter(TimeSpan.FromSeconds(10));
        try { await profile.ReconcileAsync(work, claim, limit.Token); }
        catch (Exception error) { LastAttemptError = SafeFailure(error); }
    }
    private async Task ExecuteOwned(INodeExecutionProfile profile, ExecutionClaim claim, CancellationToken cancellationToken) {
        // Yielding lets ExecuteOwned return its task before RunAsync runs, so owned.Add completes
        // and the dispatch loop is not held by synchronous work.
        await Task.Yield();
        try {
            await profile.RunAsync(work, claim, cancellationToken);
        } catch (Exception error) {
            LastAttemptError = SafeFailure(error);
            // Marks the claim failed after any run error; a 409 means the real terminal result was
            // already stored, so nothing else is done.
            try { work.FailExecution(claim, "worker_unknown", false); }
            catch (NodeFault fault) when (fault.Status == 409) { return; /* exact terminal result already won the race */ }
            catch (Exception stopping) {
                // Cannot persist the terminal result and also cannot safely
                // leave the controller looking ready. Pause, or stop the host.
                Status = "unavailable"; FailureCode = SafeFailure(stopping);
                // If pausing also fails, the host is stopped.
                try { work.SetPaused(true); }
                catch { lifetime.StopApplication(); }
            }
        }
    }
    // Deliberately bounded sentence form: exception type names only.
    private static string SafeFailure(Exception error) => error is NodeFault fault
        ? fault.Code + (fault.InnerException is null ? "" : "/" + fault.InnerException.GetType().Name)
        : error.GetType().Name;
    /// <summary>
    /// Keeps the claim, its cancellation source and its running task together, so the loop and the
    /// shutdown path can cancel, await and fail each attempt.
    /// </summary>
    private sealed record Owned(ExecutionClaim Claim, CancellationTokenSource Cancellation, Task Completion);
}
