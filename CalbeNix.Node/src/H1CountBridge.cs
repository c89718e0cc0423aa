/*
 * Bridges a website connector binding to local work on this node. It offers either a fixed
 * table-count capability or, when an upscale runtime is given, an image-upscale capability.
 * Construction takes the node's controller lock and holds it until Dispose, so the bridge drives
 * the local work store and runs its own queued attempts. The binding record persisted under the
 * node root is the shared state: ImportBinding stores it, Activate prepares and unpauses it, and
 * Pause, RequestRevoke, ConfirmRevoked and EndLocalBinding move it toward revocation. Each
 * execution re-reads the binding before working, every binding write happens under stateLock, and
 * the tasks semaphore lets only one dispatch of either kind run at a time.
 */
using System.Buffers;

namespace CalbeNix.Node;

/// <summary>
/// The platform attribute makes the .NET platform analyzer warn about any caller that reaches this
/// type from code not marked for Windows.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class H1CountBridge : IDisposable
{
    /// <summary>
    /// Shared probe client for the local count route: it bypasses any proxy, does not follow
    /// redirects, and gives up after two seconds, so a stalled backend surfaces as a timeout
    /// instead of blocking the probe.
    /// </summary>
    private static readonly HttpClient ReferenceProbe = new(new SocketsHttpHandler
    {
        UseProxy = false,
        AllowAutoRedirect = false
    }) { Timeout = TimeSpan.FromSeconds(2) };
    private readonly PrivateNodeRoot root;
    private readonly object stateLock = new();
    /// <summary>
    /// Single permit shared by ExecuteAsync and ExecuteUpscaleAsync, so a count dispatch and an
    /// upscale dispatch never execute concurrently.
    /// </summary>
    private readonly SemaphoreSlim tasks = new(1, 1);
    /// <summary>
    /// Fresh per instance ("h1-" plus 32 hex digits), so ReconcileControllerRestart and
    /// PrepareNextExecution see each bridge as a new controller.
    /// </summary>
    private readonly string controller = "h1-" + Guid.NewGuid().ToString("N");
    private readonly FileStream ownership;
    private readonly RealEsrganUpscaleAdapter? upscale;
    private readonly NodeAccessStore access;
    private readonly NodeWorkStore work;
    public H1CountBridge(PrivateNodeRoot root, string? upscaleRuntime = null)
    {
        this.root = root;
        upscale = upscaleRuntime is null ? null : new(root, upscaleRuntime);
        // The lock is taken before any binding or store access; if a later step throws, the catch
        // below releases it before rethrowing, so a failed construction never leaves the lock
        // held.
        ownership = NodeApi.TakeControllerLock(root);
        try
        {
            var existing = root.ReadH1Binding();
            // A stored binding with no capability kind counts as table_count, which matches what
            // ImportBinding writes in count mode; a live binding for the other capability stops
            // construction.
            if (existing is { Revoked: false } && (existing.CapabilityKind ?? "table_count") != CapabilityKind)
                throw H1ConnectorProtocol.Fault("connector_capability_mismatch");
            access = new NodeAccessStore(root);
            work = new NodeWorkStore(root, null, null, false, null, FakePaymentScenario.Authorized);
            // Runs with the new controller id before any dispatch, so work claimed by a previous
            // controller is reconciled first.
            work.ReconcileControllerRestart(controller);
            if (upscale is not null) root.SweepUpscaleWork();
        }
        catch
        {
            ownership.Dispose();
            throw;
        }
    }
    public string NodeId => root.Identity.NodeId;
    /// <summary>
    /// Chosen solely by whether an upscale runtime was supplied to the constructor.
    /// </summary>
    internal string CapabilityKind => upscale is null
        ? "table_count"
        : "image_upscale";
    public H1ConnectorBinding? Binding
    {
        get
        {
            lock (stateLock)
                return root.ReadH1Binding();
        }
    }
    /// <summary>
    /// Returns an anonymous snapshot for display. With no binding it reports bound false, paused
    /// true and revoked false. Upscale mode hands off to UpscaleStatus.
    /// </summary>
    public object Status()
    {
        var binding = Binding;
        if (upscale is not null) return UpscaleStatus(binding);
        return new
        {
            nodeId = NodeId,
            bound = binding is { Revoked: false },
            paused = binding?.Paused ?? true,
            revoked = binding?.Revoked ?? false,
            revokeRequested = binding?.RevokeRequested ?? false,
            expiresAt = binding?.ExpiresAt,
            serviceId = "fixture.table.count.v1",
            maxInputBytes = 8192,
            maxOutputBytes = 16384,
            taskLimit = 1,
            catalog = new
            {
                displayName = "Private single-column frequency count",
                serviceId = "fixture.table.count.v1",
                operation = "count",
                currency = "USD",
                minorUnits = 0,
                inputFormat = "single-column UTF8 CSV",
                outputFormat = "private frequency CSV",
                paymentState = "owner website binding required"
            },
            backendEndpoint = "http://127.0.0.1:18171/fixture/v1/count",
            backendLifecycle = "Existing ReferenceTool --data-root <connector-data-root/reference-tool>; never started automatically",
            tasks = work.Inspect().Tasks,
            recent = work.ReadH1RecentCalls().Select(call => new { state = call.State, updatedAt = call.UpdatedAt }).ToArray()
        };
    }
    /// <summary>
    /// The token format is checked before taking the lock. A revoked binding may be replaced, but a
    /// live one must be revoked first (409). Only the site's scheme, host and port are kept, and
    /// the capability kind is stored only in upscale mode.
    /// </summary>
    public void ImportBinding(Uri site, string token)
    {
        if (!H1ConnectorProtocol.Token(token)) throw H1ConnectorProtocol.Fault("connector_binding_invalid");
        lock (stateLock)
        {
            var existing = root.ReadH1Binding();
            if (existing is { Revoked: false }) throw new NodeFault(409, "connector_already_bound",
                "Revoke the existing binding before importing another.");
            root.WriteH1Binding(new H1ConnectorBinding(site.GetLeftPart(UriPartial.Authority), token, true,
                false, false, null, null, null, null, upscale is null ? null : CapabilityKind));
        }
    }
    /// <summary>
    /// Makes the binding usable for dispatches. Upscale mode verifies the engine and sets a
    /// 55-minute expiry if none is stored. Count mode provisions a test buyer, credential and
    /// standing permission the first time, then unpauses the work store.
    /// </summary>
    public void Activate()
    {
        lock (stateLock)
        {
            var binding = root.ReadH1Binding() ?? throw H1ConnectorProtocol.Fault("connector_binding_required");
            if (binding.Revoked || binding.RevokeRequested) throw H1ConnectorProtocol.Fault("connector_binding_revoked");
            if (upscale is not null)
            {
                var backend = upscale.Check();
                // Any result other than engine_verified becomes the fault code itself, so the
                // caller sees the backend's reason.
                if (backend != "engine_verified") throw H1ConnectorProtocol.Fault(backend);
                var expiresAt = binding.ExpiresAt ?? DateTimeOffset.UtcNow.AddMinutes(55);
                if (expiresAt <= DateTimeOffset.UtcNow) throw H1ConnectorProtocol.Fault("connector_permission_expired");
                root.WriteH1Binding(binding with { ExpiresAt = expiresAt, Paused = false });
                return;
            }
            if (binding.PermissionId is null)
            {
                // Prepares the count capability with the same 8192 input and 16384 output byte
                // limits that Status advertises, but only when no local journey exists yet.
                if (!File.Exists(root.PathOf("local-journey.json")))
                {
                    var selected = new LocalCapabilitySelection("table_count", 8192, 16384);
                    LocalJourneySetup.PrepareCapability(root, selected, LocalCapabilities.ReviewDigest(selected));
                }
                var local = LocalJourneySetup.Read(root);
                var profile = NodeExecutionProfile.Load(root);
                if (profile?.ServiceId != "fixture.table.count.v1")
                    throw H1ConnectorProtocol.Fault("connector_fixed_backend_mismatch");
                var expiresAt = DateTimeOffset.UtcNow.AddMinutes(55);
                var principal = "h1-buyer-" + Guid.NewGuid().ToString("N");
                // The credential lasts one hour, while the standing permission below expires after
                // 55 minutes. The binding stores the permission's expiry, so dispatches stop
                // before the credential runs out.
                var credential = access.PairTestPrincipal(principal, TimeSpan.FromHours(1));
                var manifest = new ExposureManifestStore(root).LoadApproved(local.ExposureId, local.ExposureDigest);
                var permission = access.ConfigureStandingPermission(principal, manifest, expiresAt, 1,
                    8192, null);
                binding = binding with { PrincipalId = principal, CredentialFile = credential.RelativeDeliveryFile,
                    PermissionId = permission.PermissionId, ExpiresAt = expiresAt };
            }
            // A binding that already had a permission keeps its stored expiry and fails here once
            // that has passed. A null expiry does not trip this lifted comparison, but
            // ExecuteAsync rejects it later.
            if (binding.ExpiresAt <= DateTimeOffset.UtcNow) throw H1ConnectorProtocol.Fault("connector_permission_expired");
            work.SetPaused(false);
            root.WriteH1Binding(binding with { Paused = false });
        }
    }
    /// <summary>
    /// Pauses the work store even when no binding exists; the binding, if any, is then written as
    /// paused.
    /// </summary>
    public void Pause()
    {
        lock (stateLock)
        {
            work.SetPaused(true);
            var binding = root.ReadH1Binding();
            if (binding is not null) root.WriteH1Binding(binding with { Paused = true });
        }
    }
    /// <summary>
    /// First half of a two-step revocation. It pauses work and revokes the standing permission,
    /// then marks the binding RevokeRequested, which makes Activate refuse it. An already revoked
    /// binding returns without change.
    /// </summary>
    public void RequestRevoke()
    {
        lock (stateLock)
        {
            var binding = root.ReadH1Binding() ?? throw H1ConnectorProtocol.Fault("connector_binding_required");
            if (binding.Revoked) return;
            work.SetPaused(true);
            if (binding.PermissionId is not null) access.RevokeStandingPermission(binding.PermissionId);
            root.WriteH1Binding(binding with { Paused = true, RevokeRequested = true });
        }
    }
    /// <summary>
    /// Second half: it clears the stored token and marks the binding revoked. Unlike
    /// EndLocalBinding, it neither pauses work nor touches the standing permission.
    /// </summary>
    public void ConfirmRevoked()
    {
        lock (stateLock)
        {
            var binding = root.ReadH1Binding();
            if (binding is not null) root.WriteH1Binding(binding with { BindingToken = "", Paused = true,
                RevokeRequested = false, Revoked = true });
        }
    }
    /// <summary>
    /// Performs pause, permission revocation and final revocation in one step. It only does so when
    /// the stored token equals the expected one; a missing, revoked or rebound binding is left
    /// alone silently.
    /// </summary>
    public void EndLocalBinding(string expectedBindingToken)
    {
        lock (stateLock)
        {
            var binding = root.ReadH1Binding();
            if (binding is null || binding.Revoked || binding.BindingToken != expectedBindingToken) return;
            work.SetPaused(true); if (binding.PermissionId is not null) access.RevokeStandingPermission(binding.PermissionId);
            root.WriteH1Binding(binding with { BindingToken = "", Paused = true, RevokeRequested = false, Revoked = true });
        }
    }
    /// <summary>
    /// Maps backend readiness to a state string rather than throwing. The possible results are the
    /// upscale check result, not_configured, configuration_mismatch, or the probe's route_detected,
    /// local_count_backend_incompatible or local_count_backend_unavailable.
    /// </summary>
    public async Task<string> CheckBackendAsync(CancellationToken stopping)
    {
        if (upscale is not null) return upscale.Check();
        NodeExecutionProfile? profile;
        try
        {
            profile = NodeExecutionProfile.Load(root);
        }
        catch (Exception configurationException) when (configurationException is NodeFault or IOException
            or UnauthorizedAccessException or System.Text.Json.JsonException
            or System.Security.Cryptography.CryptographicException)
        {
            return "configuration_mismatch";
        }
        if (profile is null) return "not_configured";
        if (profile.ServiceId != "fixture.table.count.v1") return "configuration_mismatch";
        return await ProbeReferenceToolAsync(stopping);
    }
    /// <summary>
    /// Turns any probe state other than route_detected into a fault carrying that state as its
    /// code.
    /// </summary>
    private static async Task CheckReferenceToolAsync(CancellationToken stopping)
    {
        var state = await ProbeReferenceToolAsync(stopping);
        if (state != "route_detected") throw H1ConnectorProtocol.Fault(state);
    }
    /// <summary>
    /// An unauthenticated GET answered with 401 shows that the protected count route exists. Any
    /// other status means something incompatible is listening. A connection failure or the
    /// two-second client timeout yields unavailable, while cancellation of stopping itself
    /// propagates.
    /// </summary>
    private static async Task<string> ProbeReferenceToolAsync(CancellationToken stopping)
    {
        try
        {
            using var response = await ReferenceProbe.GetAsync(InstalledServiceCatalog.LoopbackEndpoint(
                "fixture.table.count.v1"), HttpCompletionOption.ResponseHeadersRead, stopping);
            return response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                    ? "route_detected"
                    : "local_count_backend_incompatible";
        }
        catch (HttpRequestException) { return "local_count_backend_unavailable"; }
        catch (OperationCanceledException) when (!stopping.IsCancellationRequested) { return "local_count_backend_unavailable"; }
    }
    /// <summary>
    /// Serialises with the node's JSON options; the resulting bytes accompany each idempotent store
    /// call alongside the typed request.
    /// </summary>
    private static byte[] Bytes<T>(T value) => System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value, NodeJson.Options);
    /// <summary>
    /// Pause runs first because it writes the binding while the controller lock is still held; the
    /// semaphore is disposed last.
    /// </summary>
    public void Dispose()
    {
        Pause();
        ownership.Dispose();
        tasks.Dispose();
    }

    /// <summary>
    /// Same binding fields as Status, with the upscale limits: 2097152 bytes (2 MiB) in, 1024
    /// pixels per dimension, 5242880 bytes (5 MiB) out, and scale factors 2 and 4.
    /// </summary>
    private object UpscaleStatus(H1ConnectorBinding? binding)
    {
        var stats = work.ReadUpscaleStats();
        return new
        {
            nodeId = NodeId,
            bound = binding is { Revoked: false },
            paused = binding?.Paused ?? true,
            revoked = binding?.Revoked ?? false,
            revokeRequested = binding?.RevokeRequested ?? false,
            expiresAt = binding?.ExpiresAt,
            serviceId = CapabilityKind,
            maxInputBytes = 2097152,
            maxInputDimension = 1024,
            maxOutputBytes = 5242880,
            taskLimit = 10,
            scaleFactors = new[] { 2, 4 },
            formats = new[] { "png", "jpeg" },
            catalog = new
            {
                displayName = "图像放大 2× / 4×",
                serviceId = CapabilityKind,
                currency = "USD",
                minorUnits = 0,
                refundable = false,
                inputFormat = "PNG/JPEG",
                outputFormat = "PNG/JPEG",
                paymentState = "owner website binding required"
            },
            backendModel = "Real-ESRGAN-ncnn-vulkan / x4plus",
            tasks = stats.Tasks,
            processStarts = stats.ProcessStarts,
            recent = stats.Recent.Select(call => new { state = call.State, updatedAt = call.UpdatedAt }).ToArray()
        };
    }
    /// <summary>
    /// Runs one upscale dispatch: claim, acknowledge, download input, run the engine, upload the
    /// result, and record the outcome with FinishUpscale. A claim that returns an earlier result
    /// replays it without redoing work. Faults raised before the claim return failed without
    /// recording anything.
    /// </summary>
    internal async Task<H1TaskResult> ExecuteUpscaleAsync(H2UpscaleDispatch task, Uri site, string generation,
        HttpClient transport, Func<Task> acknowledged, Func<Task> running, CancellationToken stopping)
    {
        await tasks.WaitAsync(stopping);
        try
        {
            if (upscale is null) throw H1ConnectorProtocol.Fault("connector_capability_mismatch");
            var binding = ActiveUpscaleBinding();
            var replay = work.ClaimUpscale(task, generation);
            if (replay is not null) return replay;
            H1TaskResult result;
            try
            {
                await acknowledged();
                using var download = UpscaleArtifactRequest(HttpMethod.Get, site, task.TaskId, "input", binding, generation);
                var input = await GetUpscaleInput(transport, download, task, stopping);
                await running();
                // Rechecks before and after the engine run that the binding is still active and
                // still carries the same token. A pause, revocation or rebinding during download
                // or processing therefore fails the task.
                ActiveUpscaleBinding(binding.BindingToken);
                var output = await upscale.RunAsync(task, input,
                    () => work.MarkUpscaleStarted(task.TaskId, generation), stopping);
                ActiveUpscaleBinding(binding.BindingToken);
                using var upload = UpscaleArtifactRequest(HttpMethod.Put, site, task.TaskId, "result", binding, generation);
                // Sends the output's SHA-256 as a header so the site can check the uploaded bytes.
                upload.Headers.Add("X-Content-SHA256", output.Sha256);
                upload.Content = new ByteArrayContent(output.Content);
                upload.Content.Headers.ContentType = new(output.MediaType);
                using var response = await transport.SendAsync(upload, HttpCompletionOption.ResponseHeadersRead, stopping);
                if (!response.IsSuccessStatusCode) throw H1ConnectorProtocol.Fault("local_image_result_upload_rejected");
                result = new H1TaskResult("result", task.TaskId, "succeeded", null, output.Sha256, null,
                    output.MediaType, output.Content.Length, output.Width, output.Height);
            }
            catch (NodeFault fault)
            {
                // Node faults, including the rechecks and rejected transfers, end as failed with
                // the fault's code.
                result = new H1TaskResult("result", task.TaskId, "failed", null, null, fault.Code, null, null, null, null);
            }
            catch (Exception transient) when (transient is IOException or HttpRequestException
                or OperationCanceledException or UnauthorizedAccessException)
            {
                // I/O, HTTP, access and cancellation errors give unknown, since the outcome cannot
                // be confirmed. This includes cancellation of stopping and the 15-second download
                // budget.
                result = new H1TaskResult("result", task.TaskId, "unknown", null, null,
                    "local_execution_unavailable", null, null, null, null);
            }
            work.FinishUpscale(result, generation);
            return result;
        }
        catch (NodeFault fault)
        {
            return new H1TaskResult("result", task.TaskId, "failed", null, null, fault.Code, null, null, null, null);
        }
        finally { tasks.Release(); }
    }

    /// <summary>
    /// Runs one website count dispatch as the binding's own test buyer on this node: the rows are
    /// uploaded as a sealed input, granted under the binding's standing permission, quoted free,
    /// accepted, executed once through the configured count profile against the reference tool,
    /// and the private frequency CSV is returned. Request keys derive from the dispatch task id, so
    /// a repeated dispatch replays the same input, grant, quote and order instead of adding work.
    /// </summary>
    internal async Task<H1TaskResult> ExecuteAsync(H1Dispatch dispatch, Func<Task> acknowledged, Func<Task> running,
        CancellationToken stopping)
    {
        await tasks.WaitAsync(stopping);
        try
        {
            var binding = Binding;
            // Every binding condition must hold: active and not revoking, a future expiry, and a
            // principal, credential file and permission set by Activate. The capability kind must
            // also be table_count or absent.
            if (binding is not { Paused: false, Revoked: false, RevokeRequested: false } || binding.ExpiresAt is null
                || binding.ExpiresAt <= DateTimeOffset.UtcNow || binding.PrincipalId is null || binding.CredentialFile is null
                || binding.PermissionId is null || (binding.CapabilityKind ?? "table_count") != "table_count")
                throw H1ConnectorProtocol.Fault("connector_not_authorized");
            var input = H1ConnectorProtocol.Input(dispatch);
            var profile = NodeExecutionProfile.Load(root);
            if (profile?.ServiceId != "fixture.table.count.v1") throw H1ConnectorProtocol.Fault("connector_fixed_backend_mismatch");
            // The backend probe runs before acknowledged, so a missing reference tool fails the
            // dispatch without acknowledging it.
            await CheckReferenceToolAsync(stopping);
            await acknowledged();
            var token = ReadCredential(binding.CredentialFile);
            // For example, task "t7" uses keys h1-t7-input, h1-t7-grant, h1-t7-quote and
            // h1-t7-order, and the accept request carries h1-t7 itself.
            var key = "h1-" + dispatch.TaskId;
            var upload = new InputObjectRequest("1.1", "application/json", Convert.ToBase64String(input), H1ConnectorProtocol.Hash(input));
            var uploaded = work.UploadInputIdempotent(token, key + "-input", Bytes(upload), upload).Object;
            var permission = new TaskPermissionRequest("1.1", binding.PermissionId, uploaded.ObjectId);
            var grant = work.CreateTaskPermission(token, key + "-grant", Bytes(permission), permission);
            var quoteRequest = new QuoteRequest("1.1", "fixture.table.count.v1", "1", AggregateServiceDefinition.Action,
                uploaded.ObjectId, new TransformParameters([dispatch.Header], "reject"), new NodeMoney("USD", 0), "none_disclosed");
            var quote = work.CreateQuoteIdempotent(token, key + "-quote", Bytes(quoteRequest), quoteRequest).Quote;
            // The quote must reference the uploaded object, total zero, and offer a payment option
            // whose id and mode are both free.
            if (quote.Terms.InputRef != uploaded.ObjectId || quote.Terms.QuotedTotal.AmountMinor != 0
                || !quote.Terms.PaymentOptions.Any(p => p.OptionId == "free" && p.Mode == "free"))
                throw H1ConnectorProtocol.Fault("connector_quote_mismatch");
            var accept = new AcceptQuoteRequest("1.1", quote.Terms.QuoteId, quote.TermsDigest, grant.GrantId, key, "free");
            var order = work.AcceptQuote(token, key + "-order", Bytes(accept), accept);
            await running();
            // This bridge owns the controller lock, so it runs the one queued attempt itself.
            var claim = work.PrepareNextExecution(controller, profile.Profile, allowedPrincipal: profile.Principal,
                allowedService: profile.ServiceId);
            // A null claim means no attempt was queued, for example on a replayed order; the task
            // state is then read as it stands.
            if (claim is not null) await profile.RunAsync(work, claim, stopping);
            var task = work.GetTask(token, order.TaskId);
            // A failed, canceled or rejected task maps to failed, and any other unfinished state
            // maps to unknown; the code is local_execution_ followed by the state.
            if (task.State != "succeeded" || task.ResultRef is null)
                return new H1TaskResult("result", dispatch.TaskId, task.State is "failed" or "canceled" or "rejected" ? "failed" : "unknown",
                    null, null, "local_execution_" + task.State);
            var csv = work.ReadObject(token, task.ResultRef);
            // The result must hold 1 to 16384 bytes, the advertised output limit.
            if (csv.Length is < 1 or > 16384) throw H1ConnectorProtocol.Fault("connector_output_limit");
            return new H1TaskResult("result", dispatch.TaskId, "succeeded", Convert.ToBase64String(csv), H1ConnectorProtocol.Hash(csv));
        }
        catch (NodeFault fault)
        {
            return new H1TaskResult("result", dispatch.TaskId, "failed", null, null, fault.Code);
        }
        catch (Exception transient) when (transient is IOException or HttpRequestException or UnauthorizedAccessException
            or OperationCanceledException && !stopping.IsCancellationRequested)
        {
            return new H1TaskResult("result", dispatch.TaskId, "unknown", null, null, "local_execution_unavailable");
        }
        finally { tasks.Release(); }
    }

    /// <summary>The binding's test buyer credential, as delivered into credential-delivery/.</summary>
    private string ReadCredential(string relativeFile)
    {
        // An ordinal prefix check limits the credential file to the credential-delivery area of
        // the node root.
        if (!relativeFile.StartsWith("credential-delivery/", StringComparison.Ordinal))
            throw H1ConnectorProtocol.Fault("connector_binding_invalid");
        var path = root.PathOf(relativeFile);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        ExecutionArtifactCollector.ValidatePinnedLocalFile(stream, path);
        // Lengths of 1 to 256 bytes are accepted, which also keeps the int cast below in range.
        // The content is decoded as ASCII and trimmed of surrounding whitespace.
        if (stream.Length is < 1 or > 256) throw H1ConnectorProtocol.Fault("connector_binding_invalid");
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        return System.Text.Encoding.ASCII.GetString(bytes).Trim();
    }

    /// <summary>
    /// With no token given, any active image_upscale binding passes; with a token, the stored one
    /// must still equal it. A binding with no capability kind never passes.
    /// </summary>
    private H1ConnectorBinding ActiveUpscaleBinding(string? sameToken = null)
    {
        var binding = Binding;
        if (binding is not { Paused: false, Revoked: false, RevokeRequested: false,
            CapabilityKind: "image_upscale" } || binding.ExpiresAt is null || binding.ExpiresAt <= DateTimeOffset.UtcNow
            || sameToken != null && sameToken != binding.BindingToken)
            throw H1ConnectorProtocol.Fault("connector_not_authorized");
        return binding;
    }

    private static HttpRequestMessage UpscaleArtifactRequest(HttpMethod method, Uri site, string task,
        string operation, H1ConnectorBinding binding, string generation)
    {
        // The leading slash makes the path absolute, so only the site's authority is kept. For
        // example, task t1 and operation input give /api/v1/node-connector/node/tasks/t1/input.
        var request = new HttpRequestMessage(method, new Uri(site,
            "/api/v1/node-connector/node/tasks/" + task + "/" + operation));
        request.Headers.Authorization = new("Bearer", binding.BindingToken);
        request.Headers.Add("X-PelnoRo-Generation", generation);
        return request;
    }

    /// <summary>
    /// Downloads the input under a 15-second budget linked to stopping. The status, media type and
    /// any declared length must match the dispatch.
    /// </summary>
    private static async Task<byte[]> GetUpscaleInput(HttpClient transport, HttpRequestMessage request,
        H2UpscaleDispatch task, CancellationToken stopping)
    {
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(stopping);
        budget.CancelAfter(TimeSpan.FromSeconds(15));
        using var response = await transport.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, budget.Token);
        if (!response.IsSuccessStatusCode || response.Content.Headers.ContentType?.MediaType != task.InputMediaType
            || response.Content.Headers.ContentLength is { } length && length != task.InputBytes)
            throw H1ConnectorProtocol.Fault("local_image_input_download_rejected");
        await using var stream = await response.Content.ReadAsStreamAsync(budget.Token);
        var input = new byte[task.InputBytes];
        // A body shorter than InputBytes throws EndOfStreamException, an IOException, so the
        // caller reports unknown instead of failed.
        await stream.ReadExactlyAsync(input, budget.Token);
        // One more read detects a body longer than declared; with the hash check, any mismatch is
        // a fault.
        var extra = await stream.ReadAsync(new byte[1], budget.Token);
        if (extra != 0 || H1ConnectorProtocol.Hash(input) != task.InputSha256)
            throw H1ConnectorProtocol.Fault("local_image_input_integrity_failed");
        return input;
    }
}

/// <summary>
/// Positional record pairing a task id and attempt id with a state and whether the result was
/// released.
/// </summary>
public sealed record FixedHttpReconcileResult(string TaskId, string AttemptId, string State, bool ResultReleased);
