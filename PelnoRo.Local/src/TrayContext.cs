/*
 * Runs a tray-icon application context that owns one local background node runtime per home
 * directory, using an exclusive lock file plus a named mutex so a second copy returns null instead
 * of starting. Requests arrive from the tray menu and from a control pipe served by OwnerControl;
 * OnUi marshals pipe requests onto the UI thread through a hidden Control, and Handle routes each
 * action. Queries and connection commands run freely, while management actions are serialized
 * through the mutation flag claimed with Interlocked.Exchange. A one-second timer finishes
 * shutdown: it ends the context once a requested stop finds no mutation running, or once a drain
 * empties before its 90-second deadline.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using CalbeNix.Node;

namespace PelnoRo.Local;

internal sealed class TrayContext : ApplicationContext
{
    /// <summary>
    /// Held for the whole lifetime of the context and released only in Dispose.
    /// </summary>
    private readonly Mutex instance;
    /// <summary>
    /// Opened with FileShare.None, so while this handle is open any other process opening the same
    /// lock file fails.
    /// </summary>
    private readonly FileStream lease;
    private readonly OwnerRuntime runtime;
    /// <summary>
    /// Hidden control used only as a BeginInvoke target, so pipe callbacks and startup work run on
    /// the UI thread.
    /// </summary>
    private readonly Control dispatch = new();
    private readonly NotifyIcon icon;
    private readonly ContextMenuStrip menu = new();
    private readonly CancellationTokenSource stop = new();
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 1000 };
    private readonly TraySignalWindow signal;
    private OwnerPanel? panel;
    /// <summary>
    /// 1 while a management operation, the initial runtime start or End is running, 0 otherwise; a
    /// claimant checks the previous value returned by Interlocked.Exchange.
    /// </summary>
    private int mutation;
    private bool exitPending;
    private bool ending;
    private bool stopRequested;
    private bool disposed;
    private DateTimeOffset exitDeadline;
    /// <summary>
    /// Replaced before each management operation because a cancelled source cannot be reset;
    /// cancelled by the stop action.
    /// </summary>
    private CancellationTokenSource maintenance = new();
    /// <summary>
    /// Token for session commands; stop and End cancel it, and only keep-running replaces a
    /// cancelled one.
    /// </summary>
    private CancellationTokenSource connectionLifetime = new();

    /// <summary>
    /// Returns null when another instance already holds the lock file or the mutex, and throws when
    /// this process is not the executable the package manager resolves as current.
    /// </summary>
    internal static TrayContext? Create(string home, string install)
    {
        var root = PrivateNodeRoot.Open(home);
        var executable = new PortableNodePackageManager(root, install).ResolveCurrentOwnerExecutableForLocalOwner();
        if (!StringComparer.OrdinalIgnoreCase.Equals(executable, Environment.ProcessPath))
            throw new NodeFault(409, "owner_version_not_current", "此程序不是原节点已安装的当前版本，不启动第二套后台。");
        FileStream lease;
        // An IOException here, such as a sharing violation, is treated as another instance owning
        // the lease.
        try { lease = new(root.PathOf("tray.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { return null; }
        // The name is derived from the home path, so instances for different homes do not collide;
        // the Local\ prefix scopes it to the current session.
        var instance = new Mutex(false, @"Local\" + OwnerControl.PipeName(home));
        var owns = false;
        try { owns = instance.WaitOne(0); }
        catch (AbandonedMutexException) { owns = true; }
        if (!owns)
        {
            instance.Dispose();
            lease.Dispose();
            return null;
        }
        try
        {
            return new TrayContext(instance, lease, new(home, install));
        }
        catch
        {
            instance.ReleaseMutex();
            instance.Dispose();
            lease.Dispose();
            throw;
        }
    }

    private TrayContext(Mutex instance, FileStream lease, OwnerRuntime runtime)
    {
        this.instance = instance;
        this.lease = lease;
        this.runtime = runtime;
        // Reading Handle forces window creation on this thread, which BeginInvoke needs before any
        // form exists.
        _ = dispatch.Handle;
        icon = new() { Icon = SystemIcons.Application, Text = "PelnoRo", ContextMenuStrip = menu, Visible = true };
        menu.Items.Add("打开控制台", null, (_, _) => ShowPanel());
        // Chooses pause or resume from the persisted status at click time.
        menu.Items.Add("暂停/恢复接新单", null, async (_, _) => await Handle(new(new NodeWorkStore(runtime.Root).GetLifecycleStatus().Paused ? "resume" : "pause")));
        menu.Items.Add("停止并退出", null, (_, _) => ChooseExit());
        icon.Click += (_, e) => { if (e is MouseEventArgs m && m.Button == MouseButtons.Left) ShowPanel(); };
        // The taskbar broadcast arrives after the shell restarts; hiding and reshowing the icon
        // re-adds it to the new tray.
        signal = new TraySignalWindow(() => { icon.Visible = false; icon.Visible = true; });
        OwnerControl.Serve(runtime.Home, OnUi, stop.Token).ContinueWith(t =>
        {
            // A pipe server fault that is not caused by shutdown opens the panel, so the failure
            // is not silent.
            if (t.IsFaulted && !stop.IsCancellationRequested) OnUi(new("open"));
        }, TaskScheduler.Default);
        timer.Tick += async (_, _) => await Tick();
        timer.Start();
        // Set before the deferred start so management actions report management_busy until
        // runtime.Start finishes and the finally clears it.
        Interlocked.Exchange(ref mutation, 1);
        dispatch.BeginInvoke(async () =>
        {
            try { await runtime.Start(maintenance.Token); }
            finally { Interlocked.Exchange(ref mutation, 0); }
        });
    }

    private Task<OwnerReply> OnUi(OwnerRequest request)
    {
        // RunContinuationsAsynchronously keeps the pipe caller's continuation from running inline
        // on the UI thread.
        var completion = new TaskCompletionSource<OwnerReply>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Dispose cancels stop before disposing dispatch, so this check keeps late requests off a
        // disposed control.
        if (stop.IsCancellationRequested)
        {
            completion.SetResult(new(false, "background_stopping", null, null));
            return completion.Task;
        }
        dispatch.BeginInvoke(async () =>
        {
            try { completion.TrySetResult(await Handle(request)); }
            catch (Exception ex) { completion.TrySetResult(new(false, ex is NodeFault f ? f.Code : "owner_operation_failed", null, OwnerRuntime.Safe(ex))); }
        });
        return completion.Task;
    }

    /// <summary>
    /// Never throws: every exception becomes a failed reply, with NodeFault supplying its own code
    /// and other errors passing through OwnerRuntime.Safe.
    /// </summary>
    internal async Task<OwnerReply> Handle(OwnerRequest request)
    {
        try { return await HandleCore(request); }
        catch (CompleteSessionMetadataException partial)
        { return new(false, "complete_session_metadata_failed", partial.Facts, "本次连接准备未完成，具体请求阶段和安全错误已保留；查询原状态，不自动重新申请。"); }
        catch (Exception ex) { return new(false, ex is NodeFault f ? f.Code : "owner_operation_failed", null, OwnerRuntime.Safe(ex)); }
    }

    private async Task<OwnerReply> HandleCore(OwnerRequest request)
    {
        var store = new NodeWorkStore(runtime.Root);
        // Once End has begun, only queries, pause, panel visibility, stop and session ending pass;
        // everything else is refused.
        if (ending && request.Action is not "status" and not "income" and not "services" and not "tasks" and not "pause" and not "pending" and not "open" and not "hide" and not "stop" and not "session-status" and not "end-connection" and not "end-session" and not "connection-status" and not "relay-status" and not "end-relay")
            return new(false, "stop_already_in_progress", null, "实际收束已经开始，不能冒称已撤销或重新开放新单；原单查询和取消仍独立。");
        switch (request.Action)
        {
            case "status":
                return new(true, runtime.Starting ? "starting" : "status", new { runtime.Status().State, PanelVisible = panel?.Visible == true, PendingExit = exitPending, TrayVisible = icon.Visible, OwnerScopeConfirmation.PendingTitle }, null);
            case "open": ShowPanel(); return new(true, "panel_opened", null, null);
            case "hide": panel?.Close(); return new(true, "panel_hidden", new { runtime.Running }, null);
            case "services": return new(true, "services", new { service = NodeServiceOfferings.ReadConfiguredForLocalOwner(runtime.Root), compatibility = NodeServiceOfferings.Read(runtime.Root).Select(s => s.ServiceId), intent = store.ReadServiceIntents(), directory = new NodeDirectorySyncStore(runtime.Root).Inspect().Targets }, null);
            case "tasks": return new(true, "tasks", store.ReadOwnerTasks(), null);
            case "income": return new(true, "income", store.ReadOwnerIncome(), null);
            case "pending": return new(true, "pending", Pending(), null);
            case "automatic-admission-status":
                return OwnerAutomaticAdmission.Status(runtime.Root);
            case "session-status":
            case "end-connection":
            case "connection-status":
            case "relay-status":
            case "pending-client-handshakes":
            case "end-session":
            case "end-relay":
                // Session queries and endings stay open during a stop; they run under
                // connectionLifetime, so stop and End cancel them.
                return await OwnerCompleteSessions.HandleCommand(runtime.Root, request, connectionLifetime.Token);
            case "session-entry":
            case "start-session":
            case "prepare-session":
                if (stopRequested)
                    throw new NodeFault(409, "background_stopping", "后台正在收束，不开放新连接。");
                return await OwnerCompleteSessions.HandleCommand(runtime.Root, request, connectionLifetime.Token);
            case "start-relay":
            case "prepare-relay":
            case "prepare-connection":
            case "start-connection":
            case "prepare-client-access":
            case "issue-client-access":
            case "prepare-client-handshake":
            case "approve-client-handshake":
            case "invitation":
                // These legacy actions are always refused, regardless of state.
                return new(false, "single_complete_approval_required", null, "旧分步连接和邀请码入口已停用。AI使用 session-entry 取得申请入口，按准确客户和申请 prepare-session，再由一张完整授权卡 start-session；已批准范围内自动握手，查询和结束独立。");
            case "connection":
                ShowPanel();
                Panel().ShowConnectionFacts();
                return new(true, "connection_panel_opened", null, "仅查看完整授权和连接状态；面板关闭不影响后台，结束本轮请用 end-session。");
            // Pausing or resuming also abandons a pending drain-and-exit wait.
            case "pause": exitPending = false; return runtime.Pause(true);
            case "resume": exitPending = false; return runtime.Pause(false);
            // Cancels a pending exit and stop, rebuilds a cancelled connection token, but leaves
            // new work paused.
            case "keep-running":
                exitPending = false;
                stopRequested = false;
                if (connectionLifetime.IsCancellationRequested)
                {
                    connectionLifetime.Dispose();
                    connectionLifetime = new();
                }
                store.SetPaused(true); return new(true, "exit_canceled", null, "已撤销退出请求，仍暂停新单；恢复不会续期原许可。");
            case "stop-after-work":
                store.BeginDrainForLocalOwner();
                // Tick ends the context when the drain empties, or after 90 seconds pauses and
                // warns instead of exiting.
                exitPending = true; exitDeadline = DateTimeOffset.UtcNow.AddSeconds(90);
                return new(true, "draining", store.GetLifecycleStatus(), null);
            case "stop":
                // The actual End happens on a later Tick, once no mutation holds the flag.
                store.SetPaused(true); stopRequested = true; maintenance.Cancel(); connectionLifetime.Cancel();
                return new(true, "stop_requested", null, "原任务按正常取消/收束，未知不冒充终止。");
        }
        // Everything below modifies state, so it is refused after a stop request and runs one at a
        // time.
        if (stopRequested) return new(false, "background_stopping", null, "已请求停止，不重新打开范围窗或修改原许可；查询仍可用。");
        // Example: while a publish runs the flag is 1, Exchange returns 1 and this reply is sent;
        // the flag stays 1 because 1 was written back.
        if (Interlocked.Exchange(ref mutation, 1) != 0) return new(false, "management_busy", null, "已有本人管理操作正在处理；查询、暂停和原订单取消仍可用。");
        maintenance.Dispose(); maintenance = new();
        try
        {
            // Handled before Panel() so reconciling does not create the panel form.
            if (request.Action == "reconcile-fixed") return await runtime.ReconcileFixed(maintenance.Token);
            // Creates, without showing, the form that parents approval dialogs; this local shadows
            // the field, which the finally refreshes.
            var panel = Panel();
            switch (request.Action)
            {
                case "enable-service": await runtime.Start(maintenance.Token); return runtime.Status();
                case "renew-service": return await runtime.Renew(panel, maintenance.Token);
                case "automatic-admission":
                    return await OwnerAutomaticAdmission.Configure(runtime, maintenance.Token, connectionLifetime.Token);
                case "publish": return await runtime.Publish(panel, maintenance.Token);
                case "draft-card":
                {
                    using var draft = new ProviderCardDraftService(runtime.Root);
                    return new(true, "card_proposal", draft.PrepareMetadata(Required(request.Service), Required(request.Title), Required(request.Summary)), "本人查看并批准实际字段后才更新；准备本身没有发布。");
                }
                case "approve-card":
                {
                    using var draft = new ProviderCardDraftService(runtime.Root);
                    var proposal = draft.MetadataProposal() ?? throw new NodeFault(423, "card_proposal_missing", "先准备名片。");
                    // Cancelling the dialog returns owner_approval_required and leaves the draft
                    // untouched.
                    if (MessageBox.Show(panel, proposal.ServiceId + "\n" + proposal.Title + "\n\n" + proposal.Summary + "\n仅修改该服务公开文字，不扩大能力或许可。", "本人批准名片", MessageBoxButtons.OKCancel) != DialogResult.OK)
                        return new(false, "owner_approval_required", null);
                    // Approval is bound to the digest of the proposal just shown.
                    return new(true, "card_approved", draft.ApproveMetadata(proposal.Digest));
                }
                case "pause-service": return new(true, "service_paused", store.SetServiceIntent(Required(request.Service), true));
                case "resume-service": return new(true, "service_resumed", store.SetServiceIntent(Required(request.Service), false));
                case "withdraw":
                    if (MessageBox.Show(panel, "明确撤下 " + Required(request.Service) + " 的名片？保留原订单和历史，恢复按钮不会复活它。", "本人确认撤下", MessageBoxButtons.OKCancel) != DialogResult.OK) return new(false, "owner_approval_required", null);
                    return new(true, "withdrawal_requested", store.SetServiceIntent(Required(request.Service), true, true));
                case "prepare-ai":
                    var prepared = await ProviderCodexOnboarding.Open(panel, runtime.Root, runtime.StopIdle, maintenance.Token);
                    // The runtime is restarted after onboarding unless a stop was requested
                    // meanwhile.
                    if (!stopRequested) await runtime.Start(maintenance.Token);
                    return new(prepared, prepared ? "native_ready" : "native_preparation_pending", null, prepared ? "未发模型任务；真实使用仍待验证。" : "登录或本人批准未完成，只影响AI服务。");
                case "reconcile-ai": return await runtime.Reconcile();
                case "startup-on":
                case "startup-off":
                    var on = request.Action == "startup-on";
                    // Only enabling asks for approval; disabling is applied directly.
                    if (on && MessageBox.Show(panel, "只添加 PelnoRo 的当前用户登录启动快捷方式；不提权、不建服务、不改其他启动项，不续期许可或重开临时连接。是否同意？", "本人批准登录后自启", MessageBoxButtons.OKCancel) != DialogResult.OK)
                        return new(false, "owner_approval_required", null);
                    OwnerStartup.ApplyApproved(runtime.Root, Environment.ProcessPath!, runtime.Home, runtime.Install, on);
                    return new(true, "startup_changed", new { enabled = on });
                case "uninstall-review":
                    return new(true, "uninstall_review", new { runtime.Install, RetainIdentity = true, RetainHistory = true, RetainPrivateResults = true, RetainPublicCard = true, ChangeRuntimePolicy = false, DeleteProgram = false, Lifecycle = store.GetLifecycleStatus() });
                case "uninstall":
                    if (MessageBox.Show(panel, "停止并停用本应用程序，移除自己的登录启动项。身份、历史、私有结果和名片默认保留。此操作不恢复旧Windows权限、不删原工具或网站。是否继续？", "本人确认卸载范围", MessageBoxButtons.OKCancel) != DialogResult.OK)
                        return new(false, "owner_approval_required", null);
                    await runtime.StopOwned();
                    OwnerStartup.ApplyApproved(runtime.Root, Environment.ProcessPath!, runtime.Home, runtime.Install, false);
                    var eligibility = new PortableNodePackageManager(runtime.Root, runtime.Install).PrepareUninstallForLocalOwner();
                    // Set after deactivation, so the next Tick ends the context.
                    stopRequested = true;
                    return new(true, "program_deactivated", eligibility, "程序文件因正在使用而保留；可从交付包的卸载清理入口在停止后移除。身份和数据保留。");
                default:
                    return new(false, "unsupported_owner_action", null);
            }
        }
        finally { Interlocked.Exchange(ref mutation, 0); panel?.RefreshFacts(); }
    }

    /// <summary>
    /// Builds human-readable notices from several stores, dropping duplicates before returning.
    /// </summary>
    internal string[] Pending()
    {
        var store = new NodeWorkStore(runtime.Root); var status = store.GetLifecycleStatus(); var list = new List<string>();
        var pendingScope = OwnerScopeConfirmation.PendingTitle;
        if (pendingScope != null)
            list.Add($"等待本人决定：{pendingScope}。范围窗独立显示，不用打开面板；停止会取消本次等待。");
        if (!runtime.Running) list.Add("后台未运行：" + runtime.Note);
        if (status.PossibleExecutionTasks > 0 && status.ActiveSlots > 0) list.Add("原执行尚在进行或待核对；未知占用保留。");
        if (LocalJourneySetup.Read(runtime.Root).ExpiresAt <= DateTimeOffset.UtcNow)
            list.Add("固定工具许可已到期；若继续使用需本人批准原有限范围。");
        if (CodexServiceProfile.Load(runtime.Root) is null)
            list.Add("AI 未启用：本人独立登录及有限范围批准尚未完成；固定工具独立运行。");
        // A NodeFault from the session status only omits that notice instead of failing the whole
        // list.
        try
        {
            var session = OwnerCompleteSessions.Status(runtime.Root).NextAction;
            if (!string.IsNullOrEmpty(session)) list.Add(session!);
        }
        catch (NodeFault)
        {
        }
        var directorySync = new NodeDirectorySyncStore(runtime.Root).Inspect();
        if (directorySync.Quarantined > 0) list.Add("本机目录同步有原请求待核对；任务链独立运行。");
        return [.. list.Distinct()];
    }

    /// <summary>
    /// A closed form is disposed, so a new panel is created whenever the cached one is gone.
    /// </summary>
    private OwnerPanel Panel() => panel is { IsDisposed: false } current ? current : panel = new(this, runtime);
    private void ShowPanel() { var current = Panel(); current.Show(); current.Activate(); current.RefreshFacts(); }

    /// <summary>
    /// Modal chooser whose buttons route through Handle with stop-after-work, stop or keep-running
    /// and then close the dialog.
    /// </summary>
    private void ChooseExit()
    {
        using var dialog = new Form { Text = "PelnoRo · 停止并退出", Width = 480, Height = 190, StartPosition = FormStartPosition.CenterParent };
        var choices = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new(15) };
        choices.Controls.Add(new Label { Text = "新单停止。排队和未知记录保留，查询仍可用。", AutoSize = true });
        foreach (var choice in new[] { ("完成已接任务后退出", "stop-after-work"), ("按原流程取消并退出", "stop"), ("继续运行", "keep-running") })
        {
            var button = new Button { Text = choice.Item1, AutoSize = true };
            button.Click += async (_, _) => { await Handle(new(choice.Item2)); dialog.Close(); };
            choices.Controls.Add(button);
        }
        dialog.Controls.Add(choices);
        // Parenting on Panel() creates the panel form if none exists yet.
        dialog.ShowDialog(Panel());
    }

    private async Task Tick()
    {
        if (ending) return;
        // A stop waits until no mutation is running; the flag is cleared first and End sets it
        // again if it still finds the flag taken.
        if (stopRequested && Volatile.Read(in mutation) == 0)
        {
            stopRequested = false;
            await End();
            return;
        }
        if (panel?.Visible == true) panel.RefreshFacts();
        if (!exitPending) return;
        var status = new NodeWorkStore(runtime.Root).GetLifecycleStatus();
        // Exit only when no unfinished task, active slot or held reservation remains.
        if (status.UnfinishedTasks == 0 && status.ActiveSlots == 0 && status.HeldReservations == 0)
        {
            exitPending = false;
            await End();
        }
        else if (DateTimeOffset.UtcNow >= exitDeadline)
        {
            exitPending = false;
            new NodeWorkStore(runtime.Root).SetPaused(true);
            icon.ShowBalloonTip(6000, "PelnoRo", "退出等待到期；原任务或未知占用保留。请核对原单，可撤销退出。", ToolTipIcon.Warning);
        }
    }

    private async Task End()
    {
        if (ending) return;
        ending = true;
        // Losing this race resets ending and re-arms stopRequested, so Tick retries a second
        // later.
        if (Interlocked.Exchange(ref mutation, 1) != 0) { ending = false; stopRequested = true; return; }
        try
        {
            connectionLifetime.Cancel();
            await runtime.StopOwned();
            // The pipe server keeps running until the runtime has stopped, then is cancelled.
            stop.Cancel();
            timer.Stop();
            icon.Visible = false;
            // Ends the message loop, after which the context is disposed.
            ExitThread();
        }
        catch (Exception ex) { ending = false; icon.ShowBalloonTip(6000, "PelnoRo", OwnerRuntime.Safe(ex), ToolTipIcon.Warning); }
        finally { Interlocked.Exchange(ref mutation, 0); }
    }

    /// <summary>
    /// Rejects null, blank, over 2000 characters, or any control character; for example, "a\nb"
    /// fails because of the newline.
    /// </summary>
    private static string Required(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 2000 || value.Any(char.IsControl))
            throw new NodeFault(400, "fixed_field_required", "需提供已支持的服务及公开文字字段，不能传任意命令或路径。");
        return value;
    }

    protected override void Dispose(bool disposing)
    {
        // Windows Forms disposes the context when its message loop ends and Main's using disposes
        // it again; only the first call releases.
        if (disposing && !disposed)
        {
            disposed = true;
            // Cancellations come before disposals so pending work sees cancellation rather than
            // disposed sources.
            stop.Cancel();
            connectionLifetime.Cancel();
            timer.Dispose();
            icon.Visible = false;
            icon.Dispose();
            menu.Dispose();
            signal.Dispose();
            panel?.Dispose();
            dispatch.Dispose();
            maintenance.Dispose();
            connectionLifetime.Dispose();
            stop.Dispose();
            // Single-instance ownership is given up last, after all resources are torn down.
            instance.ReleaseMutex();
            instance.Dispose();
            lease.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Hidden native window that exists only to receive the registered TaskbarCreated broadcast.
    /// </summary>
    private sealed class TraySignalWindow : NativeWindow, IDisposable
    {
        private readonly Action rebuilt;
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int RegisterWindowMessage(string message);
        /// <summary>
        /// RegisterWindowMessage returns the same message id for the same string across processes,
        /// which is how the broadcast is matched.
        /// </summary>
        private readonly int taskbar = RegisterWindowMessage("TaskbarCreated");
        internal TraySignalWindow(Action rebuilt)
        {
            this.rebuilt = rebuilt;
            CreateHandle(new CreateParams { Caption = "PelnoRo Tray", Style = 0 });
        }
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == taskbar) rebuilt();
            base.WndProc(ref m);
        }
        /// <summary>
        /// Destroying the handle stops message delivery to this window.
        /// </summary>
        public void Dispose() => DestroyHandle();
    }
}
