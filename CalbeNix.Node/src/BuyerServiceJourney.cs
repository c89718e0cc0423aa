/*
 * Runs one buyer's paired-node journey against a local provider: it picks a free, test-only CSV
 * table service that a directory lists and the provider offers under a standing permission, has
 * the owner approve a plan, then uploads the input, obtains a task grant and quote, and places the
 * order. Control must go through Prepare, then ApproveOwnerPlan, then Submit, then Inspect or
 * Receive or Cancel. Prepare hands its state to approval through two in-memory fields. Every later
 * step works only from documents saved under the buyer root. Each provider step writes its
 * response to a file before the next step runs, so a rerun of Submit resumes from what was saved
 * instead of repeating a mutation.
 */
using System.Net.Http.Headers;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using CalbeNix.Fixture;
using CalbeNix.Node;

namespace CalbeNix.Node;

/// <summary>
/// Composes only the specified paired-node protocol for a provider disclosed
/// by an existing directory.  All real work belongs to a separate buyer root
/// and bounded local provider; no service-specific command is invoked.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class BuyerServiceJourney : IDisposable
{
    /// <summary>
    /// Holds the plan, input, accept, order and output documents, the budget ledger and the send
    /// lock, and supplies the owner identity used for the budget.
    /// </summary>
    private readonly PrivateNodeRoot root;
    /// <summary>
    /// Client for the public directory. It has no base address, so callers pass absolute URLs built
    /// from the plan's directory URL.
    /// </summary>
    private readonly HttpClient directory;
    /// <summary>
    /// Client for the provider node at a fixed loopback address. The constructor puts the buyer
    /// credential on it as a bearer header.
    /// </summary>
    private readonly HttpClient provider;
    /// <summary>
    /// Serialized bytes of the plan that Prepare returned. ApproveOwnerPlan compares the caller's
    /// plan against these exact bytes, then clears them once the plan is committed.
    /// </summary>
    private byte[]? drafted;
    /// <summary>
    /// Full path of the input file that Prepare read. Approval reads this file again and compares
    /// its hash, so an edit made between review and approval is rejected.
    /// </summary>
    private string? source;
    /// <summary>
    /// Hook called with a named checkpoint during approval, so a test can stop the sequence between
    /// the budget write and the plan write.
    /// </summary>
    private readonly Action<string>? faultInjection;

    /// <summary>
    /// Loads the credential from a file and opens a journey with no fault hook. The file must be
    /// exactly 43 bytes, which matches the constructor's length check.
    /// </summary>
    public static BuyerServiceJourney Open(PrivateNodeRoot root, string selectedCredential)
    {
        if (!Path.IsPathFullyQualified(selectedCredential))
            throw new IOException("credential_absolute_path_required");
        // The path is normalized before the file is opened and before the pinned-file check, so
        // both see the same path.
        selectedCredential = Path.GetFullPath(selectedCredential);
        using var file = new FileStream(selectedCredential, FileMode.Open, FileAccess.Read, FileShare.Read);
        ExecutionArtifactCollector.ValidatePinnedLocalFile(file, selectedCredential);
        if (file.Length != 43) throw new IOException("invalid_selected_credential");
        var bytes = new byte[43];
        file.ReadExactly(bytes);
        // The credential bytes are zeroed after the constructor returns or throws. The decoded
        // string itself is not cleared.
        try { return new BuyerServiceJourney(root, System.Text.Encoding.ASCII.GetString(bytes)); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    public BuyerServiceJourney(PrivateNodeRoot privateBuyerRoot, string credential,
        Action<string>? faultInjection = null)
    {
        // Neither client uses a proxy or follows redirects, so requests reach only the host named
        // in the URL.
        directory = new HttpClient(new SocketsHttpHandler { UseProxy = false,
            AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(10) };
        provider = new HttpClient(new SocketsHttpHandler { UseProxy = false,
            AllowAutoRedirect = false })
        {
            BaseAddress = new Uri("http://127.0.0.1:18170"),
            Timeout = TimeSpan.FromSeconds(15)
        };
        root = privateBuyerRoot;
        this.faultInjection = faultInjection;
        // The credential must be exactly 43 characters, each an ASCII letter, a digit, '-' or '_'.
        // Anything else gives a 422 before the header is set.
        if (credential.Length != 43 || credential.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_'))
            throw new NodeFault(422, "invalid_buyer_credential",
                "请选择受邀客户的原始接入凭据。", false, "修正请求后再试。");
        // The store instance is thrown away. Only an exception from constructing it matters, and
        // that exception ends the constructor.
        new BuyerBudgetStore(root, null); // Availability/recovery check.
        provider.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", credential);
    }

    /// <summary>
    /// Builds an unsaved plan for the first directory entry that passes every check. The returned
    /// copy is read back from the drafted bytes, so it matches those bytes exactly when approval
    /// serializes it again.
    /// </summary>
    public async Task<BuyerJourneyPlan> Prepare(string directoryUrl, string need, string selectedInput,
        CancellationToken ct = default)
    {
        // Once a plan file exists this root is bound to that plan. A second Prepare fails instead
        // of replacing an order.
        if (File.Exists(root.PathOf("buyer-plan.json")))
            throw Fault("buyer_plan_exists", "这个客户目录已有计划；打开原计划，不覆盖原订单。");
        NodeDirectorySyncStore.ValidateDirectory(directoryUrl);
        // The need text must be 1 to 300 characters and mention CSV (in any case) or the table
        // term. Other requests are refused before any file or network access.
        if (need.Length is < 1 or > 300 || (!need.Contains("CSV", StringComparison.OrdinalIgnoreCase)
            && !need.Contains("表格", StringComparison.Ordinal)))
            throw Fault("unsupported_buyer_need", "当前参考工具只支持表格转 CSV；其他需求尚未实现。");
        var input = ReadSelected(selectedInput);
        // Column names come from the keys of the first row. They are then used to validate the
        // input here, and later for the quote parameters and for result checking.
        var columns = Columns(input);
        FixtureTable.ValidateInput(input, new TableParameters(columns, "reject"));
        // At most 20 directory results are scanned, in the order the directory returns them.
        var search = await DirectoryJson(directoryUrl + "/api/v1/services?query=CSV&limit=20", ct);
        var offered = await Get<NodeServiceOffering[]>("/node/v1/services", ct);
        var permissions = await Get<CallerStandingPermission[]>("/node/v1/permissions", ct);
        foreach (var item in search.GetProperty("items").EnumerateArray())
        {
            if (item.GetProperty("effective_state").GetString() != "accepting") continue;
            var card = item.GetProperty("card");
            var id = card.GetProperty("service_id").GetString()!;
            // Besides being listed in the directory, the service must also appear in the
            // provider's own offerings under the fixture service id. Directory-only entries are
            // skipped.
            var offering = offered.SingleOrDefault(o => o.PublicServiceId == id
                && o.ServiceId == "fixture.table.csv.v1");
            if (offering is null) continue;
            ValidateCard(card, offering);
            // The permission must be unrevoked, unexpired, have calls left, match the service id,
            // version and action, and allow at least the input's size. For example, a 900-byte
            // input needs MaximumInputBytes of at least 900.
            var matching = permissions.FirstOrDefault(p => !p.Revoked && p.ExpiresAt > DateTimeOffset.UtcNow
                && p.AcceptedCalls < p.MaximumCalls && p.ServiceId == offering.ServiceId
                && p.ServiceVersion == offering.ServiceVersion && p.Action == "transform"
                && p.MaximumInputBytes >= input.Length);
            if (matching is null) continue;
            // The plan lives at most four minutes. If the permission expires in two minutes, the
            // plan expires then instead.
            var planExpiry = new[] { DateTimeOffset.UtcNow.AddMinutes(4), matching.ExpiresAt }.Min();
            var plan = new BuyerJourneyPlan("plan-" + Guid.NewGuid().ToString("N"), directoryUrl, id,
                card.GetProperty("record_revision").GetInt64(), offering.NodeId, offering.EndpointRef,
                offering.ServiceId, offering.ServiceVersion, matching.PermissionId, Hash(input),
                input.Length, columns, [offering.NodeId], new NodeMoney("USD", 0), planExpiry,
                offering.InputSummary, offering.OutputSummary, offering.VerificationSummary,
                ["服务版本、接收方或价格改变时重新确认", "权限撤销或到期时停止", "执行结果未知时核对原任务，不重新运行"]);
            // Only the first passing entry is used, and the loop returns here.
            drafted = Bytes(plan);
            source = Path.GetFullPath(selectedInput);
            return JsonSerializer.Deserialize<BuyerJourneyPlan>(drafted, NodeJson.Options)!;
        }
        throw Fault("no_approved_service", "没有可用且已获持续许可的匹配服务；不按给定工具标识偷偷接单。");
    }

    /// <summary>
    /// Commits the reviewed plan. It must equal the drafted one byte for byte and must not have
    /// expired.
    /// </summary>
    public void ApproveOwnerPlan(BuyerJourneyPlan plan)
    {
        if (drafted is null || source is null || !Bytes(plan).AsSpan().SequenceEqual(drafted)
            || plan.ExpiresAt <= DateTimeOffset.UtcNow)
            throw Fault("buyer_plan_changed", "计划已改变或过期，必须重新查看和确认。");
        // The input is read from the original path again, not from memory, so the stored copy is
        // the file as it is at approval time.
        var input = ReadSelected(source);
        if (Hash(input) != plan.InputSha256)
            throw Fault("buyer_input_changed", "选中的资料已改变，必须重新确认。");
        // The input and budget are written before the plan. The plan file is the last write, so
        // its presence is what makes the approval count, and every later method reads the plan
        // from it.
        root.StoreBuyerDocument("buyer-input.json", input);
        EnsureBudget(plan);
        faultInjection?.Invoke("buyer_budget_before_plan");
        root.StoreBuyerDocument("buyer-plan.json", drafted);
        faultInjection?.Invoke("buyer_plan_committed");
        // Clearing the draft means the same plan cannot be approved twice from this instance.
        drafted = null; source = null;
    }

    public BuyerJourneyPlan ApprovedPlan()
    {
        // The read is capped at 16 KiB. A missing or unreadable file surfaces as whatever the
        // root's reader throws.
        var bytes = root.ReadBuyerDocument("buyer-plan.json", 16 * 1024);
        return JsonSerializer.Deserialize<BuyerJourneyPlan>(bytes, NodeJson.Options)
            ?? throw Fault("buyer_plan_unavailable", "没有本人批准的完整计划。");
    }

    /// <summary>
    /// Resumable send. A saved order is returned as it is. A saved accept leads first to a lookup
    /// of an order placed earlier. Otherwise the checks run, the upload, grant and quote follow,
    /// and the accept is saved before the order is posted.
    /// </summary>
    public async Task<OrderAck> Submit(CancellationToken ct = default)
    {
        // Only one supervised process may touch money/provider mutations at a
        // time; a second window cannot corrupt the budget or upload view.
        await using var ownership = new FileStream(root.PathOf("buyer-send.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var plan = ApprovedPlan();
        var input = root.ReadBuyerDocument("buyer-input.json", 1024 * 1024);
        // The stored input must still hash to the approved digest before anything is sent.
        if (Hash(input) != plan.InputSha256) throw Fault("buyer_input_changed", "原资料无法核对，已停止发送。");
        if (ReadSaved<OrderAck>("buyer-order.json") is { } existingOrder) return existingOrder;
        var accept = ReadSaved<AcceptQuoteRequest>("buyer-accept.json");
        if (accept is not null)
        {
            // If the lookup finds no earlier order, control falls through and the saved accept is
            // posted again under the same order key.
            if (await TryLookup(plan, ct) is { } recovered) return Bind(plan, recovered);
        }
        else
        {
            // Expiry is checked only on the first pass. Once an accept is saved, a retry proceeds
            // even after the plan has expired.
            if (plan.ExpiresAt <= DateTimeOffset.UtcNow)
                throw Fault("buyer_plan_expired", "尚未提交的计划已过期，停止发送。");
            var permissions = await Get<CallerStandingPermission[]>("/node/v1/permissions", ct);
            var permission = permissions.SingleOrDefault(p => p.PermissionId == plan.PermissionId);
            // This repeats the Prepare checks against the current permission, and also requires
            // the cap to equal the plan's cap. All of it happens before any private data leaves
            // the machine.
            if (permission is null || permission.Revoked || permission.ExpiresAt <= DateTimeOffset.UtcNow
                || permission.AcceptedCalls >= permission.MaximumCalls || permission.ServiceId != plan.ServiceId
                || permission.ServiceVersion != plan.ServiceVersion || permission.Action != "transform"
                || permission.MaximumInputBytes < plan.InputBytes || permission.MaximumCap != plan.MaximumCap)
                throw new NodeFault(403, "buyer_permission_changed", "原客户或原许可不匹配、过期或撤销；私有资料尚未上传。",
                    false, "修正请求后再试。");
            EnsureBudget(plan);
            // The directory card is fetched again and must keep the same record revision, node and
            // version that the owner approved.
            var live = await DirectoryJson(plan.Directory + "/api/v1/services/" + plan.PublicServiceId, ct);
            var card = live.GetProperty("card");
            var offered = await Get<NodeServiceOffering[]>("/node/v1/services", ct);
            var offering = offered.SingleOrDefault(o => o.PublicServiceId == plan.PublicServiceId)
                ?? throw Fault("buyer_service_changed", "服务已停止开放。");
            ValidateCard(card, offering);
            if (card.GetProperty("record_revision").GetInt64() != plan.RecordRevision
                || offering.NodeId != plan.NodeId || offering.ServiceVersion != plan.ServiceVersion)
                throw Fault("buyer_service_changed", "服务声明改变，必须重新确认。");
            // Each SavedPost call returns a response saved by an earlier run when there is one.
            // Each request also carries an idempotency key derived from the plan id, so the
            // upload, grant and quote each happen at most once per plan on this side.
            var uploaded = await SavedPost<ObjectMetadata>("buyer-upload.json", "/node/v1/objects",
                new InputObjectRequest("1.1", "application/json", Convert.ToBase64String(input),
                plan.InputSha256), plan.PlanId + "-input", ct);
            if (uploaded.Sha256 != plan.InputSha256)
                throw Fault("buyer_input_mismatch", "提供方返回的资料摘要不同。");
            var grant = await SavedPost<TaskPermissionResult>("buyer-grant.json", "/node/v1/task-permissions",
                new TaskPermissionRequest("1.1", plan.PermissionId, uploaded.ObjectId),
                plan.PlanId + "-grant", ct);
            // The grant must cover exactly the uploaded object, the approved permission, service,
            // action and cap, and the same recipient list in the same order.
            if (grant.InputRef != uploaded.ObjectId || grant.PermissionId != plan.PermissionId
                || grant.ServiceId != plan.ServiceId || grant.ServiceVersion != plan.ServiceVersion
                || grant.Action != "transform" || grant.MaximumCap != plan.MaximumCap
                || !grant.DataRecipients.SequenceEqual(plan.DataRecipients))
                throw Fault("buyer_grant_mismatch", "任务许可偏离本人批准范围。");
            var response = await SavedPost<QuoteResponse>("buyer-quote.json", "/node/v1/quotes",
                new QuoteRequest("1.1", plan.ServiceId, plan.ServiceVersion, "transform", uploaded.ObjectId,
                new TransformParameters(plan.Columns, "reject"), plan.MaximumCap, "none_disclosed"),
                plan.PlanId + "-quote", ct);
            // Converts base64url to standard base64 and pads it to a multiple of four. A
            // 10-character value becomes 12 characters ending in "==", and a 12-character value is
            // unchanged.
            var termsBase64 = response.TermsBytesBase64url.Replace('-', '+').Replace('_', '/');
            var archivedBytes = Convert.FromBase64String(termsBase64.PadRight((termsBase64.Length + 3) / 4 * 4, '='));
            var archivedTerms = JsonSerializer.Deserialize<QuoteTerms>(archivedBytes, NodeJson.Options);
            // The archived term bytes must hash to the quoted digest, and once parsed they must
            // serialize the same as the structured terms.
            if (Hash(archivedBytes) != response.TermsDigest
                || !Bytes(archivedTerms).AsSpan().SequenceEqual(Bytes(response.Terms)))
                throw Fault("buyer_quote_archive_mismatch", "报价正文与原条款摘要不一致。");
            var quote = response.Terms;
            // The quote is accepted only if it is the approved free transform of this exact input
            // and columns, with formula rejection, a required table check and a free payment
            // option.
            if (quote.ServiceId != plan.ServiceId || quote.ServiceVersion != plan.ServiceVersion
                || quote.ExecutionProviderId != plan.NodeId || quote.InputRef != uploaded.ObjectId
                || quote.InputDigest != plan.InputSha256 || quote.Action != "transform"
                || quote.QuotedTotal != plan.MaximumCap || quote.TotalCap != plan.MaximumCap
                || !quote.Parameters.Columns.SequenceEqual(plan.Columns)
                || quote.Parameters.FormulaPolicy != "reject"
                || !quote.VerificationPolicy.Checks.Any(c => c.Required && c.ImplementedBy == "table.csv.v1")
                || !quote.PaymentOptions.Any(p => p.OptionId == "free" && p.Mode == "free"))
                throw Fault("buyer_quote_mismatch", "报价、核验或数据范围偏离计划，不接受订单。");
            accept = new AcceptQuoteRequest("1.1", quote.QuoteId, response.TermsDigest, grant.GrantId,
                plan.PlanId, "free");
            // From this point retries take the recovery branch above instead of rebuilding the
            // quote.
            root.StoreBuyerDocument("buyer-accept.json", Bytes(accept));
        }
        var ledger = new BuyerBudgetStore(root, null);
        // A zero-amount reservation keyed by the order key and the digest of the accept is
        // recorded before the order is posted.
        var reservation = ledger.Reserve(plan.PlanId, plan.PlanId + "-order", plan.NodeId, 0,
            Hash(Bytes(accept)));
        try
        {
            return Bind(plan, await Post<OrderAck>("/node/v1/orders", accept, plan.PlanId + "-order", ct));
        }
        catch (HttpRequestException) { ledger.MarkUnknown(reservation.ReservationId); throw; }
        catch (OperationCanceledException) { ledger.MarkUnknown(reservation.ReservationId); throw; }
    }

    /// <summary>
    /// Binds an order to the ledger and saves it. After this, Submit returns the saved order
    /// without sending anything.
    /// </summary>
    private OrderAck Bind(BuyerJourneyPlan plan, OrderAck order)
    {
        var accept = ReadSaved<AcceptQuoteRequest>("buyer-accept.json");
        var ledger = new BuyerBudgetStore(root, null);
        // Reserve is called with the same plan, key, node, amount and accept digest as in Submit,
        // and its reservation id is then bound to the order id.
        var reservation = ledger.Reserve(plan.PlanId, plan.PlanId + "-order", plan.NodeId, 0,
            Hash(Bytes(accept)));
        ledger.BindOrder(reservation.ReservationId, plan.NodeId, order.OrderId);
        root.StoreBuyerDocument("buyer-order.json", Bytes(order));
        return order;
    }

    /// <summary>
    /// Makes sure the plan's budget exists as a zero-limit USD budget owned by this root's owner,
    /// creating it only when the ledger reports 404 budget_not_found.
    /// </summary>
    private void EnsureBudget(BuyerJourneyPlan plan)
    {
        var ledger = new BuyerBudgetStore(root, null);
        try
        {
            var existing = ledger.Inspect(plan.PlanId);
            // An existing budget with another owner, currency or limit stops the step, and nothing
            // is overwritten.
            if (existing.BuyerId != root.Identity.OwnerId || existing.Currency != "USD"
                || existing.LimitMinor != 0)
                throw Fault("buyer_budget_mismatch", "原计划的免费预算无法核对；不能覆盖。");
        }
        catch (NodeFault fault) when (fault.Status == 404 && fault.Code == "budget_not_found")
        {
            ledger.CreateBudget(plan.PlanId, root.Identity.OwnerId, "USD", 0, plan.ExpiresAt);
        }
    }

    /// <summary>
    /// Reports progress from saved documents. Before an order exists it makes no request and
    /// returns only the plan id.
    /// </summary>
    public async Task<BuyerJourneyProgress> Inspect(CancellationToken ct = default)
    {
        var plan = ApprovedPlan();
        var order = ReadSaved<OrderAck>("buyer-order.json");
        if (order is null) return new BuyerJourneyProgress(plan.PlanId, null, null, null);
        var task = await Get<TaskView>("/node/v1/tasks/" + order.TaskId, ct);
        // The provider's task must name the same order and task ids as the saved acknowledgement.
        if (task.OrderId != order.OrderId || task.TaskId != order.TaskId)
            throw Fault("buyer_task_mismatch", "任务身份无法核对。");
        // An output path is reported only after Receive has stored a verified result.
        var output = File.Exists(root.PathOf("buyer-output.csv")) ? root.PathOf("buyer-output.csv") : null;
        return new BuyerJourneyProgress(plan.PlanId, order, task, output);
    }

    public async Task<string> Receive(CancellationToken ct = default)
    {
        var plan = ApprovedPlan();
        var state = await Inspect(ct);
        var task = state.Task;
        // Only a succeeded task with a released result can be collected. Other states fail without
        // downloading anything.
        if (task?.State != "succeeded" || task.ResultRef is null)
            throw Fault("buyer_result_not_ready", "执行未成功或没有获准释放的结果；不能领取为成功结果。");
        // The result is fetched as raw bytes, up to 2 MiB, and is not parsed as JSON.
        var output = await Request(provider, HttpMethod.Get, "/node/v1/objects/" + task.ResultRef, null, null,
            2 * 1024 * 1024, ct);
        // The result is verified independently against the stored input and approved columns
        // before it is written. A failed check leaves no output file.
        if (!FixtureTable.Verify(root.ReadBuyerDocument("buyer-input.json", 1024 * 1024),
            new TableParameters(plan.Columns, "reject"), output).Passed)
            throw Fault("buyer_result_rejected", "原资料独立核验未通过，不能当作正确结果。");
        root.StoreBuyerDocument("buyer-output.csv", output);
        return root.PathOf("buyer-output.csv");
    }

    public async Task<TaskView> Cancel(CancellationToken ct = default)
    {
        var plan = ApprovedPlan();
        var order = ReadSaved<OrderAck>("buyer-order.json") ?? throw Fault("buyer_order_missing", "尚无确定订单；先核对原请求。");
        // Repeated cancels reuse one idempotency key per plan.
        return await Post<TaskView>("/node/v1/tasks/" + order.TaskId + "/cancel",
            new CancelRequest("1.1", "user_request"), plan.PlanId + "-cancel", ct);
    }

    private async Task<OrderAck?> TryLookup(BuyerJourneyPlan plan, CancellationToken ct)
    {
        try
        {
            // Looks up the earlier accept request by its order key. This relies on Request turning
            // a 404 status into a NodeFault with that status.
            return await Get<OrderAck>("/node/v1/requests/" + plan.PlanId + "-order?operation=accept_quote", ct);
        }
        catch (NodeFault fault) when (fault.Status == 404) { return null; }
    }

    /// <summary>
    /// Returns null when the file is absent. Each saved document is read with a 64 KiB cap.
    /// </summary>
    private T? ReadSaved<T>(string file) where T : class =>
        File.Exists(root.PathOf(file)) ? JsonSerializer.Deserialize<T>(root.ReadBuyerDocument(file, 64 * 1024),
        NodeJson.Options) : null;

    private async Task<T> SavedPost<T>(string file, string path, object body, string key,
        CancellationToken ct) where T : class
    {
        if (ReadSaved<T>(file) is { } saved) return saved;
        var response = await Post<T>(path, body, key, ct);
        // The response is saved before it is returned, so the next step, or a later run, can rely
        // on it.
        root.StoreBuyerDocument(file, Bytes(response));
        return response;
    }

    private async Task<T> Get<T>(string path, CancellationToken ct)
    {
        var bytes = await Request(provider, HttpMethod.Get, path, null, null, 64 * 1024, ct);
        return JsonSerializer.Deserialize<T>(bytes, NodeJson.Options) ?? throw Fault("buyer_response_empty", "返回为空。");
    }

    private async Task<T> Post<T>(string path, object body, string key, CancellationToken ct)
    {
        var bytes = await Request(provider, HttpMethod.Post, path, Bytes(body), key, 64 * 1024, ct);
        return JsonSerializer.Deserialize<T>(bytes, NodeJson.Options) ?? throw Fault("buyer_response_empty", "返回为空。");
    }

    private async Task<JsonElement> DirectoryJson(string url, CancellationToken ct)
    {
        // Directory responses may be up to 256 KiB, larger than the 64 KiB allowed for provider
        // JSON.
        var bytes = await Request(directory, HttpMethod.Get, url, null, null, 256 * 1024, ct);
        using var document = JsonDocument.Parse(bytes);
        // The root element is cloned because the document it came from is disposed when this
        // method returns.
        return document.RootElement.Clone();
    }

    private static async Task<byte[]> Request(HttpClient http, HttpMethod method, string path,
        byte[]? body, string? key, int maximum, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body is not null) { request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json"); }
        // Only POST callers pass a key, so GET requests never carry an idempotency key.
        if (key is not null) request.Headers.Add("Idempotency-Key", key);
        // Reading starts once the headers arrive, so the size limit below applies while the body
        // streams in, before it is all held in memory.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var bytes = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(buffer, ct)) > 0)
        {
            // With a 65,536-byte limit, the read that would bring the total to 65,537 bytes
            // throws.
            if (bytes.Length + read > maximum) throw Fault("buyer_response_too_large", "返回超出有限范围。");
            bytes.Write(buffer, 0, read);
        }
        // The status is checked after the body has been read under the same limit. Any non-success
        // status becomes a NodeFault that carries the HTTP status code.
        if (!response.IsSuccessStatusCode)
            throw new NodeFault((int)response.StatusCode, "buyer_remote_rejected",
                "远端拒绝了本次原请求；保留原计划和记录。", false, "修正请求后再试。");
        return bytes.ToArray();
    }

    /// <summary>
    /// Accepts only a card and offering that agree on endpoint, executor, publisher, version,
    /// test-only flag and sole recipient, and that describe a free USD 0 transform at the fixed
    /// loopback address. Any difference throws.
    /// </summary>
    private static void ValidateCard(JsonElement card, NodeServiceOffering offering)
    {
        // The sole local sandbox is a distinct no-charge fixture, not a paid
        // service or a reason to trust loopback by itself.
        if (offering.TestOnly && offering.EndpointRef == "http://127.0.0.1:18170"
            && offering.Price == new NodeMoney("USD", 0) && offering.ServiceVersion == "1"
            && card.GetProperty("endpoint_ref").GetString() == offering.EndpointRef
            && card.GetProperty("execution_provider_id").GetString() == offering.NodeId
            && card.GetProperty("publisher_id").GetString() == offering.PublisherId
            && card.GetProperty("service_version").GetString() == offering.ServiceVersion
            && card.GetProperty("test_only").GetBoolean()
            && card.GetProperty("data_recipients").EnumerateArray()
                .Select(x => x.GetString()!).SequenceEqual([offering.NodeId])
            && card.GetProperty("actions").EnumerateArray().Any(x => x.GetString() == "transform")
            && card.GetProperty("pricing").GetProperty("mode").GetString() == "free"
            && card.GetProperty("pricing").GetProperty("amount").GetProperty("currency").GetString() == "USD"
            && card.GetProperty("pricing").GetProperty("amount").GetProperty("amount_minor").GetInt64() == 0)
            return;
        throw Fault("buyer_service_not_approved", "服务连接、接收方或收费范围无法核对。");
    }

    private static byte[] ReadSelected(string path)
    {
        if (!Path.IsPathFullyQualified(path)) throw Fault("buyer_input_path", "只能选择本人的完整文件路径。");
        path = Path.GetFullPath(path);
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        ExecutionArtifactCollector.ValidatePinnedLocalFile(file, path);
        // The input must be 1 byte to 1 MiB, so the cast to int below cannot overflow.
        if (file.Length is < 1 or > 1024 * 1024) throw Fault("buyer_input_size", "输入必须在 1 MiB 内。");
        var bytes = new byte[(int)file.Length];
        file.ReadExactly(bytes);
        return bytes;
    }

    private static string[] Columns(byte[] input)
    {
        using var document = JsonDocument.Parse(input);
        // Input must be a non-empty JSON array. The column list comes from the first row's
        // property names, in the order they appear.
        if (document.RootElement.ValueKind is not JsonValueKind.Array || document.RootElement.GetArrayLength() == 0)
            throw Fault("buyer_input_format", "请选择 JSON 表格数组。");
        return document.RootElement[0].EnumerateObject().Select(p => p.Name).ToArray();
    }

    private static byte[] Bytes<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, NodeJson.Options);

    /// <summary>
    /// Lowercase hex SHA-256, 64 characters. The digests compared in this class are all produced
    /// this way.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Every local refusal from this helper uses status 422.
    /// </summary>
    private static NodeFault Fault(string code, string message) =>
        new(422, code, message, false, "修正请求后再试。");

    /// <summary>
    /// Disposes both clients and with them their handlers.
    /// </summary>
    public void Dispose() { directory.Dispose(); provider.Dispose(); }
}
