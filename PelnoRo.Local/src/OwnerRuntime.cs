/*
 * Runs the local owner's helper processes: a reference tool on loopback port 18171, the node on
 * 18170 and a directory site on 18219. Each one is launched only after its exe and dll match the
 * hashes in build-files.sha256, and only counts as started once an HTTP health poll succeeds.
 * Start brings up the tool and then the node. Renew, Publish and the stop methods run those same
 * steps, wrapped in owner confirmation dialogs and checks on unfinished work. The fields node,
 * tool and site hold the launched process handles, which are the shared state. Running,
 * StartupHealthVerified and Note report their outcome to Status.
 */
using System.Net.Sockets;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Text.Json;
using CalbeNix.Node;
namespace PelnoRo.Local;

internal sealed class OwnerRuntime
{
    string home;
    string install;
    /// <summary>
    /// Handles of processes this instance launched. Null means none is owned. An exited tool or
    /// site is disposed and cleared before relaunch, while node is cleared only by StopNode.
    /// </summary>
    Process? node, tool, site;
    public OwnerRuntime(string home, string install)
    {
        this.home = home;
        this.install = install;
        Root = CalbeNix.Node.PrivateNodeRoot.Open(home);
        Note = "正在核对原节点。";
        // Starting stays true from construction until the first Start finishes, so Status reports
        // "starting" before any start attempt.
        Starting = true;
    }
    internal CalbeNix.Node.PrivateNodeRoot Root { get; }
    internal string Home => home;
    internal string Install => install;
    internal string Note { get; private set; }
    internal bool Starting { get; private set; }
    /// <summary>
    /// Only the node process counts here; tool and site state do not affect Running.
    /// </summary>
    internal bool Running => node is { HasExited: false };
    internal bool StartupHealthVerified { get; private set; }

    /// <summary>
    /// Never throws: every failure, cancellation included, becomes Note text. Callers must check
    /// Running and StartupHealthVerified afterwards, as Renew does.
    /// </summary>
    internal async Task Start(CancellationToken cancellation = default)
    {
        Starting = true;
        try
        {
            // This early return still passes through finally, so Starting is reset.
            if (Running) return;
            StartupHealthVerified = false;
            cancellation.ThrowIfCancellationRequested();
            LocalJourneyConfiguration planned = LocalJourneySetup.Read(Root);
            if (NodeExecutionProfile.Load(Root) is null) throw new NodeFault(423, "tool_not_configured",
                "固定工具尚未准备，需本人批准接入。", false, "修正请求后再试。");
            // The node port is checked before anything is launched. A busy port makes Bind throw,
            // which ends the start with nothing new running.
            AssertPortFree(NodeApi.BusinessPort);
            // A live tool is reused across starts, and a crashed one is dropped so the block below
            // relaunches it.
            if (tool is { HasExited: true }) { tool.Dispose(); tool = null; }
            if (tool is null)
            {
                AssertPortFree(18171);
                string executable = Path.Combine(AppContext.BaseDirectory, "reference", "PelnoRo.ReferenceTool.exe");
                Verify(executable); Verify(Path.ChangeExtension(executable, ".dll"));
                tool = Launch(executable, planned.ToolRoot, false);
                // Health fails early if the tool exits during startup.
                await Health("http://127.0.0.1:18171/reference/v1/health", tool, cancellation);
            }
            string nodeExecutable = Path.Combine(AppContext.BaseDirectory, "CalbeNix.Node.exe");
            Verify(nodeExecutable); Verify(Path.ChangeExtension(nodeExecutable, ".dll"));
            cancellation.ThrowIfCancellationRequested();
            node = Launch(nodeExecutable, home, true);
            await Health("http://127.0.0.1:18170/node/v1/capabilities", node, cancellation);
            // Set only after the capabilities endpoint answers. Any earlier failure leaves it
            // false, because of the reset above.
            StartupHealthVerified = true;
            Note = "后台运行。许可到期只停止对应新单，名片与原任务保留。";
            // The directory is restarted only while an enabled, unexpired sync target points at
            // the local site, which is what Publish registers for 45 minutes.
            if (new CalbeNix.Node.NodeDirectorySyncStore(Root).Inspect().Targets.Any(
                t => t.Enabled && t.ExpiresAt > DateTimeOffset.UtcNow && t.BaseUrl == "http://127.0.0.1:18219"))
                await EnsureDirectory();
        }
        catch (Exception exception) { Note = Safe(exception); }
        finally { Starting = false; }
    }

    /// <summary>
    /// Reads every store fresh on each call. backgroundHealthy needs both a live node and a
    /// verified startup, and nodeProcessId is null when the node is not running.
    /// </summary>
    internal OwnerReply Status()
    {
        return new(true, Starting ? "starting" : "status", new
        {
            ownerRunning = true,
            nodeId = Root.Identity.NodeId,
            ownerProcessId = Environment.ProcessId,
            nodeProcessId = Running ? node!.Id : (int?)null,
            running = Running,
            backgroundHealthy = Running && StartupHealthVerified,
            busy = false,
            note = Note,
            node = new CalbeNix.Node.NodeWorkStore(Root).GetLifecycleStatus(),
            connection = new CalbeNix.Node.NodeConnectionStore(Root).Health(),
            directory = new CalbeNix.Node.NodeDirectorySyncStore(Root).Inspect(),
            services = CalbeNix.Node.NodeServiceOfferings.Read(Root),
            startupEnabled = OwnerStartup.IsEnabled(Root),
            acceptance = "真实本人登录和模型任务尚待验证；未配好只关闭该项。",
            paymentsUsed = "收款未启用",
            invoicePdf = "未知"
        });
    }

    /// <summary>
    /// Only toggles admission in the work store; running processes and existing tasks are
    /// untouched.
    /// </summary>
    internal OwnerReply Pause(bool value)
    {
        var result = new CalbeNix.Node.NodeWorkStore(Root).SetPaused(value);
        Note = value ? "已暂停新单，原任务与结果保留。" : "只恢复原有效许可内的新单，不续期。";
        return new(true, "admission_changed", result);
    }

    /// <summary>
    /// Steps run in order: confirm, stop the idle node, stop the tool, renew the reference
    /// permission, unpause, then restart. phase names the last step entered, so a failure reply
    /// says where it stopped. For example, unfinished tasks make StopIdle throw while phase is
    /// still "stop_original_node".
    /// </summary>
    internal async Task<OwnerReply> Renew(Form parent, CancellationToken cancellation)
    {
        // Runs outside the try, so a configuration fault here propagates before the owner is asked
        // anything.
        LocalJourneySetup.Read(Root);
        if (OwnerScopeConfirmation.Show(
            "允许两个受邀本机客户在一小时内各提交最多六次免费表格转换，仅本次上传资料；可随时暂停和撤销。\n" +
            "重新批准原有限范围，保留身份历史；未决任务会拒绝续开。", "本人确认有限范围", cancellation,
            height: 330) != DialogResult.OK)
            return new(false, "owner_approval_required", null, "续用未获有效批准；原许可和任务保留。");
        string phase = "stop_original_node";
        try
        {
            cancellation.ThrowIfCancellationRequested();
            await StopIdle();
            phase = "stop_original_tool";
            await StopTool();
            cancellation.ThrowIfCancellationRequested();
            phase = "renew_original_permission";
            await LocalJourneySetup.RenewReferenceAsync(Root, cancellation);
            cancellation.ThrowIfCancellationRequested();
            phase = "restart_original_backend";
            // Admission is reopened before Start so the restarted node accepts new orders under
            // the renewed permission.
            new CalbeNix.Node.NodeWorkStore(Root).SetPaused(false);
            await Start(cancellation);
            // Start swallows its own failures, so readiness has to be checked explicitly here.
            if (!Running || !StartupHealthVerified)
                throw new NodeFault(503, "renewed_backend_not_ready", "原范围已处理，但后台启动尚未核实，不能开始测试。", false, "修正请求后再试。");
            return Status();
        }
        catch (Exception exception)
        {
            Note = "续用未完成：" + phase + "。" + Safe(exception);
            // The code comes from the NodeFault when there is one. Details add the raw HResult,
            // any Win32 error code and up to 16 stack method names.
            return new(false, exception is NodeFault f ? f.Code : "renewal_operation_failed",
                new { phase, exceptionType = exception.GetType().Name, nativeHResult = exception.HResult, nativeOsError = NativeOsError(exception),
                    methods = FailureMethods(exception), running = Running, startupReady = Running && StartupHealthVerified },
                Note + "不自动重试、续期或更换身份。");
        }
    }

    /// <summary>
    /// Refuses to stop while any task is unfinished or any slot or reservation is held, so
    /// configuration changes cannot strand work.
    /// </summary>
    internal async Task StopIdle()
    {
        var status = new CalbeNix.Node.NodeWorkStore(Root).GetLifecycleStatus();
        if (status.UnfinishedTasks != 0 || status.ActiveSlots != 0 || status.HeldReservations != 0)
            throw new NodeFault(409, "original_work_unresolved", "原任务或占用未决，只能核对原单，不能换配置。", false, "修正请求后再试。");
        await StopNode();
    }

    /// <summary>
    /// Asks the node to stop through Root instead of killing it, then waits up to 95 seconds.
    /// </summary>
    internal async Task StopNode()
    {
        if (node is not { } owned) return;
        Root.RequestNodeStop();
        try { await owned.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(95)); }
        catch (TimeoutException)
        {
            // On timeout the handle is kept, so the node remains tracked and Running stays
            // accurate.
            throw new NodeFault(409, "node_stop_unknown", "后台停止未证实，保留原任务与占用，不强杀或伪报退出。", false, "修正请求后再试。");
        }
        owned.Dispose(); node = null; StartupHealthVerified = false;
    }

    /// <summary>
    /// Admission is paused first so no new work arrives. Sessions, the node and provider onboarding
    /// are then stopped before the tool is killed. If any slot or possible execution remains, it
    /// throws with the tool and site still running.
    /// </summary>
    internal async Task StopOwned()
    {
        new CalbeNix.Node.NodeWorkStore(Root).SetPaused(true);
        await OwnerCompleteSessions.StopOwned(Root);
        await StopNode();
        await ProviderConnectionOnboarding.StopOwned(Root);
        var status = new CalbeNix.Node.NodeWorkStore(Root).GetLifecycleStatus();
        if (status.ActiveSlots != 0 || status.PossibleExecutionTasks != 0)
            throw new NodeFault(409, "execution_stop_unknown", "原执行仍未知，保留工具与占用，不能伪报停止。请核对原单。", false, "修正请求后再试。");
        await StopTool();
        if (site is not null)
        {
            if (!site.HasExited) { site.Kill(); await site.WaitForExitAsync(); }
            site.Dispose(); site = null;
        }
    }

    /// <summary>
    /// Unlike the node, the tool is killed outright and awaited.
    /// </summary>
    async Task StopTool()
    {
        if (tool is null) return;
        if (!tool.HasExited) { tool.Kill(); await tool.WaitForExitAsync(); }
        tool.Dispose(); tool = null;
    }

    /// <summary>
    /// Throws if nothing is offered. The dialog lists each offering's title, or its service id when
    /// there is no title, with its input summary.
    /// </summary>
    internal async Task<OwnerReply> Publish(Form parent, CancellationToken cancellation = default)
    {
        var offerings = CalbeNix.Node.NodeServiceOfferings.Read(Root);
        if (offerings.Count == 0) throw new NodeFault(423, "offering_unavailable", "没有已批准的可用服务。", false, "修正请求后再试。");
        if (OwnerScopeConfirmation.Show(string.Join("\n", offerings.Select(o => (o.Title ?? o.ServiceId) + "：" + o.InputSummary)) +
            "\n仅发布到本机预览黄页；公开能力、报价、节点身份、状态，不公开客户资料。修改/同步委托45分钟，名片长期保留，不接正式主站。", "本人确认发布名片", cancellation) != DialogResult.OK)
            return new(false, "owner_approval_required", null);
        cancellation.ThrowIfCancellationRequested();
        await EnsureDirectory();
        cancellation.ThrowIfCancellationRequested();
        // This 45-minute registration is the target that a later Start looks for when deciding to
        // restart the directory.
        new CalbeNix.Node.NodeDirectorySyncStore(Root).ConfigureForLocalOwner("http://127.0.0.1:18219", TimeSpan.FromMinutes(45));
        Note = "本机预览已登记，原后台正在同步。正式主站未写入。";
        return Status();
    }

    internal async Task EnsureDirectory()
    {
        string invitation = Root.PathOf("directory/enrollment.invite");
        string receipt = Root.PathOf("directory/enrollment.receipt");
        // A running directory is kept; one whose first start outlasted the health wait still
        // gets its health check and enrollment here.
        if (site is { HasExited: false } && File.Exists(receipt)) return;
        // An exited site is discarded so it is relaunched below.
        if (site is { HasExited: true }) { site.Dispose(); site = null; }
        string executable = Path.Combine(AppContext.BaseDirectory, "site", "CalbeNix.Directory.exe");
        if (site is null)
        {
            AssertPortFree(18219);
            Verify(executable); Verify(Path.ChangeExtension(executable, ".dll"));
            Directory.CreateDirectory(Root.PathOf("directory"));
            // The invitation is created once by running the site exe with the owner id. An
            // existing invitation is reused, and after a receipt exists none is needed.
            if (!File.Exists(receipt) && !File.Exists(invitation))
            {
                var setup = StartInfo(executable);
                setup.ArgumentList.Add("--create-enrollment-invitation");
                setup.ArgumentList.Add(Root.Identity.OwnerId);
                setup.ArgumentList.Add(invitation);
                using var process = Process.Start(setup) ?? throw new IOException("directory_setup_failed");
                await process.WaitForExitAsync();
                // A nonzero exit from the setup run aborts before the server is launched.
                if (process.ExitCode != 0) throw new IOException("directory_setup_failed");
            }
            site = Process.Start(StartInfo(executable)) ??
                throw new IOException("directory_start_failed");
        }
        // No cancellation token is passed, so this poll runs its full attempts even if the calling
        // action is cancelled.
        await Health("http://127.0.0.1:18219/api/v1/services", site);
        // Enrollment happens once. The stored receipt makes later calls skip it and, with a live
        // site, return early above.
        if (!File.Exists(receipt))
        {
            await LocalDirectoryEnrollment.Enroll(Root, "http://127.0.0.1:18219",
                invitation);
            Root.StoreLocalEnrollmentReceipt();
        }
    }

    /// <summary>
    /// Each claim gets its own 15-second limit with no overall cap. An adapter exception propagates
    /// and drops the facts gathered so far.
    /// </summary>
    internal async Task<OwnerReply> Reconcile()
    {
        var work = new CalbeNix.Node.NodeWorkStore(Root);
        var claims = work.ReadCodexReconciliationClaims();
        if (claims.Count == 0) return new(true, "no_original_ai_task");
        var profile = CalbeNix.Node.CodexServiceProfile.Load(Root) ??
            throw new NodeFault(503, "ai_unavailable", "原AI配置不可用，不导入私人线程。", false, "修正请求后再试。");
        var adapter = profile.CreateReconciliationAdapter(work);
        var facts = new List<object>();
        foreach (var claim in claims)
        {
            using var limit = new CancellationTokenSource(15_000);
            var result = await adapter.ReconcileAsync(claim, limit.Token);
            facts.Add(new { taskId = claim.TaskId, state = result.State });
        }
        return new(true, "original_tasks_checked", facts);
    }

    internal async Task<OwnerReply> ReconcileFixed(CancellationToken cancellation = default)
    {
        // One 15-second budget covers all claims, linked to the caller's token.
        using var overall = CancellationTokenSource.CreateLinkedTokenSource(cancellation); overall.CancelAfter(TimeSpan.FromSeconds(15));
        var work = new NodeWorkStore(Root);
        var claims = work.ReadHttpReconciliationClaims();
        if (claims.Count == 0) return new(true, "no_original_fixed_task");
        var profile = NodeExecutionProfile.Load(Root) ?? throw new NodeFault(503, "tool_unavailable",
            "原固定工具配置不可用；原任务和占用保留，不重新提交。", false, "修正请求后再试。");
        var facts = new List<FixedHttpReconcileResult>();
        foreach (var claim in claims)
        {
            // This default result is what is returned for any claim that is not reached or whose
            // check is cancelled.
            FixedHttpReconcileResult result = new(claim.TaskId, claim.AttemptId, "reconciliation_required", false);
            if (!overall.IsCancellationRequested)
            {
                // Each claim gets at most 10 seconds and never more than the overall budget
                // leaves. For example, with three claims where the first uses its full 10 seconds,
                // the second gets about 5, and the third keeps the default.
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(overall.Token); limit.CancelAfter(TimeSpan.FromSeconds(10));
                // WaitAsync returns on cancellation even if ReconcileAsync ignores the token. The
                // catch turns caller cancellation into default results instead of an exception.
                try { result = await profile.ReconcileAsync(work, claim, limit.Token).WaitAsync(limit.Token); }
                catch (OperationCanceledException) { }
            }
            facts.Add(result);
        }
        return new(true, "original_fixed_tasks_checked", facts);
    }

    /// <summary>
    /// Starts a hidden process in its own directory. Only the node gets "serve" before
    /// "--data-root".
    /// </summary>
    static Process Launch(string executable, string dataRoot, bool isNode)
    {
        var info = new ProcessStartInfo(executable)
        {
            UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Path.GetDirectoryName(executable)!
        };
        if (isNode) info.ArgumentList.Add("serve");
        info.ArgumentList.Add("--data-root"); info.ArgumentList.Add(dataRoot);
        return Process.Start(info) ?? throw new IOException("owned_process_start_failed");
    }
    /// <summary>
    /// Makes up to 60 attempts, each with a 2-second request timeout followed by a 100 ms pause.
    /// The worst case is about 126 seconds, ending early if the process exits.
    /// </summary>
    static async Task Health(string url, Process process, CancellationToken cancellation = default)
    {
        using var http = new HttpClient(new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(2) };
        for (int i = 0; i < 60; i++)
        {
            cancellation.ThrowIfCancellationRequested();
            if (process.HasExited) throw new IOException("owned_process_exited");
            try
            {
                using var response = await http.GetAsync(url, cancellation);
                if (response.IsSuccessStatusCode) return;
            }
            // The owned loopback process is still starting. A request-local timeout may retry,
            // but cancellation of the whole owner action remains a terminal caller boundary.
            catch (HttpRequestException) { } catch (TaskCanceledException) when (!cancellation.IsCancellationRequested) { }
            await Task.Delay(100, cancellation);
        }
        throw new IOException("owned_start_timeout");
    }
    /// <summary>
    /// Binding to loopback throws SocketException if the port is already taken. Disposal releases
    /// the port at once, so the check holds only for that moment.
    /// </summary>
    static void AssertPortFree(int port)
    {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        socket.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, port));
    }
    /// <summary>
    /// Finds the manifest line ending in two spaces plus the forward-slash relative path, and takes
    /// its first 64 characters as the hex SHA-256. Single throws if there is no matching line or
    /// more than one.
    /// </summary>
    internal static void Verify(string path)
    {
        string relative = Path.GetRelativePath(AppContext.BaseDirectory, path).Replace('\\', '/');
        string expected = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "build-files.sha256"))
            .Single(x => x.EndsWith("  " + relative, StringComparison.Ordinal))[..64];
        using var stream = File.OpenRead(path);
        if (Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant() != expected)
            throw new IOException("build_file_changed");
    }
    /// <summary>
    /// Outside NodeFault, only the exception type name is shown, never its message.
    /// </summary>
    internal static string Safe(Exception error) => error is NodeFault f ? f.SafeMessage : "本应用操作未完成：" + error.GetType().Name + "。保留数据，不覆盖原任务。";
    /// <summary>
    /// An HResult of the form 0x8007xxxx wraps a Win32 error, and the low 16 bits are that code.
    /// For example, 0x80070020 gives 32. Other exceptions give null.
    /// </summary>
    internal static int? NativeOsError(Exception error) => error is IOException && (error.HResult & unchecked((int)0xffff0000)) == unchecked((int)0x80070000) ?
        error.HResult & 0xffff : null;
    /// <summary>
    /// Takes at most 16 frames, without file information. A method with no declaring type is shown
    /// as "unknown".
    /// </summary>
    internal static string[] FailureMethods(Exception error) => new System.Diagnostics.StackTrace(error, false).GetFrames().Take(16)
        .Select(frame => frame.GetMethod()).Where(method => method is not null)
        .Select(method => (method!.DeclaringType?.FullName ?? "unknown") + "." + method.Name).ToArray();
    ProcessStartInfo StartInfo(string executable)
    {
        var info = new ProcessStartInfo(executable)
        {
            UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Path.GetDirectoryName(executable)!
        };
        // Inherited ASPNETCORE_, Kestrel__ and Directory__ variables are stripped
        // case-insensitively so the parent environment cannot override the settings below. ToArray
        // copies the keys before removal.
        foreach (string key in info.Environment.Keys.Where(k => k.StartsWith("ASPNETCORE_", StringComparison.OrdinalIgnoreCase) ||
            k.StartsWith("Kestrel__", StringComparison.OrdinalIgnoreCase) || k.StartsWith("Directory__", StringComparison.OrdinalIgnoreCase)).ToArray())
            info.Environment.Remove(key);
        info.Environment["Directory__DatabasePath"] = Root.PathOf("directory/directory.db");
        info.Environment["Directory__BaseUrl"] = "http://127.0.0.1:18219";
        info.Environment["Directory__PreviewReadBridgeEnabled"] = "true";
        // Called on every StartInfo, including the invitation setup run.
        info.Environment["Directory__PreviewReadBridgeCredentialPath"] = Root.PrepareDirectoryPreviewBridge();
        info.Environment["Directory__LocalEnrollmentEnabled"] = "true";
        info.Environment["Directory__WriteApiEnabled"] = "true";
        info.Environment["Directory__IndexingEnabled"] = "false";
        info.Environment["Directory__AllowRemotePublishing"] = "false";
        info.ArgumentList.Add("--urls"); info.ArgumentList.Add("http://127.0.0.1:18219");
        return info;
    }
}
