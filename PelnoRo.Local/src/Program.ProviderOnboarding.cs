/*
 * Two WinForms dialogs walk an owner through provider setup on a private node root. The first lets
 * the owner pick an existing service offering and submit an intro for one draft generation through
 * a draft service. It then polls the resulting order until a draft comes back, lets the owner edit
 * it, and approves it by its digest. Its async handlers share a busy flag, a closed flag and one
 * cancellation source, so at most one operation runs at a time and window closing can stop it. The
 * second locates and validates an executable, refuses while the work store reports open work, and
 * opens a session that may need device-code login. After the owner approves, it stops the node and
 * then saves the approval.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PelnoRo.Local;

static class ProviderCardOnboarding
{
    /// <summary>
    /// Returns only after the modal window closes and any generate or resume task still running has
    /// finished, so the using-scoped service, token source and window outlive the work that uses
    /// them.
    /// </summary>
    internal static async Task Open(Form parent, CalbeNix.Node.PrivateNodeRoot root)
    {
        using var service = new CalbeNix.Node.ProviderCardDraftService(root);
        // Set by FormClosing and again after ShowDialog; each helper that touches controls checks
        // it together with IsDisposed, so a late continuation does not write to a closed window.
        bool closed = false;
        using CancellationTokenSource stop = new();
        using var window = new Form
        {
            Text = "AI 整理名片 · 本人批准后公开",
            Width = 680,
            Height = 610,
            StartPosition = FormStartPosition.CenterParent
        };
        // Ten rows in the order controls are added below: heading, service picker, notice, intro,
        // buttons, draft heading, title, summary (gets all remaining height), approve button,
        // status.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 10, Padding = new Padding(12) };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        // The list shows each offering's ServiceId, but SelectedItem is the offering object
        // itself, which the generate handler passes on.
        var cards = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = nameof(CalbeNix.Node.NodeServiceOffering.ServiceId) };
        TextBox intro = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, MaxLength = 4000 };
        TextBox title = new TextBox { Dock = DockStyle.Fill, MaxLength = 80 };
        TextBox summary = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, MaxLength = 3000 };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill };
        var generate = new Button { Text = "确认后生成", AutoSize = true };
        var resume = new Button { Text = "继续原任务", AutoSize = true };
        var abandon = new Button { Text = "放弃未发订单的意图", AutoSize = true };
        buttons.Controls.AddRange(new Control[] { generate, resume, abandon });
        var approve = new Button { Text = "批准这份名片", AutoSize = true, Enabled = false };
        var status = new Label { Dock = DockStyle.Fill, AutoSize = false };
        layout.Controls.Add(new Label { Text = "选原服务（身份、功能、价格、权限不变）", Dock = DockStyle.Fill });
        layout.Controls.Add(cards);
        layout.Controls.Add(new Label { Text = "只填写想公开的简介。生成会用原许可的一次短文调用，发送给本节点和 OpenAI。\n总计原最多 4 次、首个受邀客户原最多 2 单；不会补额度。", Dock = DockStyle.Fill });
        layout.Controls.Add(intro);
        layout.Controls.Add(buttons);
        layout.Controls.Add(new Label { Text = "草稿：核验仅检查格式，请本人核实内容后再公开", Dock = DockStyle.Fill });
        layout.Controls.Add(title);
        layout.Controls.Add(summary);
        layout.Controls.Add(approve);
        layout.Controls.Add(status);
        window.Controls.Add(layout);
        // Cancelling here ends a pending ResumeAsync or Task.Delay; the status texts tell the
        // owner that the started order can still be continued later.
        window.FormClosing += (_, _) => { closed = true; stop.Cancel(); };
        // The draft currently shown for editing; approval needs it, and generate clears it so an
        // older draft cannot be approved during a new run.
        CalbeNix.Node.ProviderCardDraft? current = null;
        // True from a click until that operation's finally block; handlers return early while it
        // is set, so only one operation runs and operation always holds the latest one.
        bool busy = false;
        Task? operation = null;
        // Shows a returned draft and enables approval; the public card is not changed until
        // Approve is called.
        void Bind(CalbeNix.Node.ProviderCardDraft draft)
        {
            if (closed || window.IsDisposed) { return; }
            current = draft;
            title.Text = draft.Title;
            summary.Text = draft.Summary;
            approve.Enabled = true;
            status.Text = "已从原订单私有领取草稿；尚未改变公开名片。修改标题和简介后，点批准。";
        }
        void Fail(Exception e)
        {
            if (closed || window.IsDisposed) { return; }
            // Only a NodeFault's SafeMessage or a fixed text is shown, never raw exception
            // details; cancellation gets its own text saying the request is kept.
            status.Text = e is CalbeNix.Node.NodeFault fault ? fault.SafeMessage :
                e is OperationCanceledException ? "等待已停止；原请求保留，可继续原任务。" :
                "操作未完成，原记录保留。可继续原任务核对；不会重建身份或补调用。";
        }
        // Recomputes enablement from busy, current and the service's CanResume/CanAbandon answers,
        // which change after each operation and after abandoning.
        void Sync()
        {
            if (closed || window.IsDisposed) { return; }
            generate.Enabled = !busy;
            resume.Enabled = !busy && service.CanResume();
            abandon.Enabled = !busy && service.CanAbandon();
            approve.Enabled = !busy && current != null;
            cards.Enabled = !busy;
            intro.Enabled = !busy;
        }
        async Task ResumeLatest()
        {
            // Polls about once a second for roughly 65 seconds. While ResumeAsync keeps returning
            // null, it tries at 0, 1, 2… seconds, and the first check past the deadline returns
            // with the still-queued status showing, so the resume button can pick it up later.
            DateTimeOffset deadline = DateTimeOffset.UtcNow.AddSeconds(65);
            while (true)
            {
                var draft = await service.ResumeAsync(stop.Token);
                if (draft != null) { Bind(draft); return; }
                if (closed || window.IsDisposed) { return; }
                status.Text = "原订单仍在排队或执行；关闭窗口也会保留原任务，之后点“继续原任务”。";
                if (DateTimeOffset.UtcNow >= deadline) { return; }
                // Throws OperationCanceledException when the window closes; the caller routes it
                // to Fail, which then returns because closed is set.
                await Task.Delay(1000, stop.Token);
            }
        }
        // Saves the generation intent with BeginAsync, then polls for the draft; a failure in
        // either step goes to Fail, and the finally block clears busy and re-syncs the buttons.
        async Task Generate(CalbeNix.Node.NodeServiceOffering offering, string text)
        {
            try
            {
                await service.BeginAsync(offering.ServiceId, text, stop.Token);
                if (closed || window.IsDisposed) { return; }
                status.Text = "原生成意图已保存，正在提交正常订单……";
                await ResumeLatest();
            }
            catch (Exception e) { Fail(e); }
            finally { busy = false; Sync(); }
        }
        // Polls an existing task again without calling BeginAsync, so no new model call is
        // requested.
        async Task Resume()
        {
            try { await ResumeLatest(); }
            catch (Exception e) { Fail(e); }
            finally { busy = false; Sync(); }
        }
        // Initial state: load offerings, then show an existing draft, or explain a resumable task
        // or an abandoned intent. On failure, generate and resume are disabled directly, because
        // Sync may not have run.
        try
        {
            foreach (var offering in CalbeNix.Node.NodeServiceOfferings.Read(root)) { cards.Items.Add(offering); }
            if (cards.Items.Count > 0) { cards.SelectedIndex = 0; }
            var draft = service.Draft();
            if (draft != null) { Bind(draft); }
            else if (service.CanResume()) { status.Text = "已有原生成任务。点“继续原任务”查询原订单，不重新消耗调用。"; }
            else if (service.Pending() != null) { status.Text = "原未发订单意图已由本人放弃，历史保留；可重新确认生成。"; }
            Sync();
        }
        catch (Exception e) { Fail(e); generate.Enabled = false; resume.Enabled = false; }
        generate.Click += async (_, _) =>
        {
            // Needs a selected offering; the confirmation describes spending a model call and
            // quota, so nothing starts on Cancel.
            if (busy || cards.SelectedItem is not CalbeNix.Node.NodeServiceOffering offering) { return; }
            if (MessageBox.Show(window, "仅把框内简介用于原短文服务整理名片。\n会消耗一次已批准模型调用及第一个受邀客户的原接单额度，不新增额度。资料接收方为本节点和 OpenAI。\n模型不会改变所选服务的功能、权限、接收方或价格；生成后还需你另行批准才公开。是否提交？",
                "确认一次原许可调用", MessageBoxButtons.OKCancel) != DialogResult.OK) { return; }
            // Clears the previous draft and disables approval before starting, so the old draft
            // cannot be approved while a new one is being generated.
            busy = true; Sync(); approve.Enabled = false; current = null;
            // Kept so the end of Open can await it after the window closes.
            operation = Generate(offering, intro.Text);
            await operation;
        };
        resume.Click += async (_, _) =>
        {
            if (busy) { return; }
            busy = true; Sync();
            operation = Resume();
            await operation;
        };
        abandon.Click += (_, _) =>
        {
            if (busy) { return; }
            if (MessageBox.Show(window, "仅放弃明确未准备、未发送订单的生成意图。原记录保留，不撤销已发订单或未知调用。是否放弃？", "放弃未发订单意图", MessageBoxButtons.OKCancel) != DialogResult.OK) { return; }
            // Runs synchronously on the UI thread; Sync afterwards refreshes the resume and
            // abandon buttons from the service's new state.
            try { service.AbandonBeforeOrder(); status.Text = "未发订单的意图已放弃，历史保留；可重新确认新简介。"; Sync(); }
            catch (Exception e) { Fail(e); }
        };
        approve.Click += (_, _) =>
        {
            if (current == null || busy) { return; }
            if (MessageBox.Show(window, "公开下面这份标题和简介？\n\n" + title.Text + "\n\n" + summary.Text + "\n\n仅更新原名片说明；不启用公网，不增加功能、权限、接收方或收费。",
                "本人批准原名片说明", MessageBoxButtons.OKCancel) != DialogResult.OK) { return; }
            try
            {
                // Sends the draft's digest with the possibly edited title and summary; approve
                // stays disabled after success until a new draft is bound.
                service.Approve(current.Digest, title.Text, summary.Text);
                status.Text = "原名片说明已获本人批准。正常黄页同步会使用它，旧身份及历史保留。";
                approve.Enabled = false;
            }
            catch (Exception e) { Fail(e); }
        };
        // ShowDialog blocks until the window closes; setting closed and cancelling again
        // afterwards ensures the last operation sees cancellation before it is awaited.
        window.ShowDialog(parent);
        closed = true;
        stop.Cancel();
        if (operation != null) { await operation; }
    }
}

static class ProviderCodexOnboarding
{
    /// <summary>
    /// Returns true only when the approval is saved; returns false on decline, no executable
    /// chosen, a NodeFault, cancellation or any other exception.
    /// </summary>
    internal static async Task<bool> Open(Form parent, CalbeNix.Node.PrivateNodeRoot root,
        Func<Task> stopNode, CancellationToken cancellation = default)
    {
        if (MessageBox.Show(parent, "准备已有 Codex 的独立服务会话？\n只管理 PelnoRo 自己的文件夹；不创建 Windows 账户、不改私人目录权限。\n不复制私人登录、开发线程或模型偏好；由宿主采用自己的默认模型。\n本步骤只准备正常登录，不发模型任务。",
            "准备服务接头", MessageBoxButtons.OKCancel) != DialogResult.OK) { return false; }
        // Default location under the roaming ApplicationData npm folder; if the file is absent,
        // the owner picks it in a file dialog.
        string executable = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "npm", "node_modules", "@openai", "codex", "node_modules", "@openai",
            "codex-win32-x64", "vendor", "x86_64-pc-windows-msvc", "bin", "codex.exe");
        if (!File.Exists(executable))
        {
            using var dialog = new OpenFileDialog
            {
                Title = "选择已安装的官方 Codex",
                Filter = "Codex (codex.exe)|codex.exe",
                CheckFileExists = true
            };
            if (dialog.ShowDialog(parent) != DialogResult.OK) { return false; }
            executable = dialog.FileName;
        }
        try
        {
            CalbeNix.Node.NativeCodexHost.ValidateExecutable(executable);
            var work = new CalbeNix.Node.NodeWorkStore(root);
            var life = work.GetLifecycleStatus();
            // Any nonzero count of unfinished tasks, active slots or held reservations throws a
            // 409 NodeFault, shown through its SafeMessage below.
            if (life.UnfinishedTasks != 0 || life.ActiveSlots != 0 || life.HeldReservations != 0)
            {
                throw new CalbeNix.Node.NodeFault(409, "codex_original_work_unresolved",
                    "原任务仍未结束或结果未知；先核对原任务，不换配置绕过。", false,
                    "修正请求后再试。");
            }
            // Cancels on the caller's token or after 10 minutes in total, covering session
            // opening, login and the approval prompt.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            deadline.CancelAfter(TimeSpan.FromMinutes(10));
            await using var session = await CalbeNix.Node.ProviderCodexSession
                .OpenNativeAsync(root, executable, deadline.Token);
            if (!await session.IsLoggedInAsync(deadline.Token))
            {
                var login = await session.BeginLoginAsync(deadline.Token);
                using var loginWindow = new Form
                {
                    Text = "Codex · 本人登录",
                    Width = 530,
                    Height = 250,
                    StartPosition = FormStartPosition.CenterParent
                };
                loginWindow.Controls.Add(new TextBox
                {
                    Multiline = true,
                    ReadOnly = true,
                    Dock = DockStyle.Fill,
                    Text = "请在官方网页完成本人登录。设备码：\r\n" + login.UserCode + "\r\n\r\n" +
                        login.VerificationUrl +
                        "\r\n无需命令，不要把设备码发到对话。登录等待只影响AI，固定工具可以独立运行。"
                });
                // Closing the login window cancels the deadline, so WaitForLoginAsync ends with
                // OperationCanceledException and the timeout-or-cancel message.
                loginWindow.FormClosed += (_, _) => deadline.Cancel();
                loginWindow.Show(parent);
                // Opens the verification URL in the default browser through the shell.
                Process.Start(new ProcessStartInfo(login.VerificationUrl) { UseShellExecute = true });
                await session.WaitForLoginAsync(login.LoginId, deadline.Token);
            }
            if (MessageBox.Show(parent,
                "批准本次短文服务？\n仅两个现有受邀客户，各最多2单，总计最多4次模型调用，期限沿用本次试用许可。\n" +
                "最多8KB上传文字和8KB输出；接收方为本节点及此 Codex 的 OpenAI 服务。\n" +
                "不开放命令、文件、浏览器或其他应用；额外授权请求会被拒绝。\n" +
                "买方免费；模型调用可能消耗本人账号额度，金额未由本站保证。\n" +
                "只能核验输出格式与本次标记，内容仍由需求方验收。",
                "本人批准有限服务", MessageBoxButtons.OKCancel) != DialogResult.OK) { return false; }
            // Checked before and after stopNode, so a timeout during the approval prompt or while
            // the node stops prevents the approval from being saved.
            deadline.Token.ThrowIfCancellationRequested();
            await stopNode();
            deadline.Token.ThrowIfCancellationRequested();
            CalbeNix.Node.ProviderCodexApproval.EnableNative(root, executable);
            MessageBox.Show(parent, "本次有限许可已保存，后台将自动恢复原范围运行。\n当前没有发送模型任务、开启公网连接或发布名片。",
                "服务准备完成");
            return true;
        }
        catch (CalbeNix.Node.NodeFault e)
        {
            MessageBox.Show(parent, e.SafeMessage, "准备未完成");
            return false;
        }
        catch (OperationCanceledException)
        {
            // A message appears only when this method's own deadline or the login window caused
            // the cancellation; cancellation by the caller returns false silently.
            if (!cancellation.IsCancellationRequested)
            {
                MessageBox.Show(parent, "本人登录超时或取消。原记录保留，未启用模型任务。", "准备未完成");
            }
            return false;
        }
        catch
        {
            // Any other exception gets a generic message and false.
            MessageBox.Show(parent, "接头准备未完成。保留原记录，不重置账户或扩大权限。", "准备未完成");
            return false;
        }
    }
}
