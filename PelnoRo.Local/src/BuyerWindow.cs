/*
 * Gives the buyer one window that drives a single BuyerServiceJourney from plan to result. The
 * user picks a JSON table and a .token credential. They then either prepare a new plan in a fresh
 * private folder and approve it, or reopen an earlier buyer-plan.json; either way the journey is
 * kept in a field and the choice buttons are locked. Submit, progress, receive and cancel all act
 * on that same journey through Run.
 */
using CalbeNix.Node;

namespace PelnoRo.Local;

internal sealed class BuyerWindow : Form {
    /// <summary>
    /// Chosen table path; null until picked, and Prepare refuses to start without it.
    /// </summary>
    private string? inputFile;
    /// <summary>
    /// Chosen credential path; both Prepare and reopening require it.
    /// </summary>
    private string? tokenFile;
    /// <summary>
    /// The one journey this window works on; set while a plan is prepared or after a reopen, and
    /// reset to null if preparation is declined or fails, which is why the later buttons can
    /// dereference it once enabled.
    /// </summary>
    private BuyerServiceJourney? journey;
    /// <summary>
    /// True while Run awaits an action; it blocks overlapping actions and closing the window.
    /// </summary>
    private bool busy;
    private readonly TextBox need = new() { Text = "把表格转换成 CSV", Dock = DockStyle.Top };
    private readonly Label state = new() { Dock = DockStyle.Fill, Text = "选择本人 JSON 表格和受邀客户的 .token 文件。计划确认前不会上传资料。", AutoSize = false };
    private readonly Button input = new() { Text = "选择表格", AutoSize = true };
    private readonly Button credential = new() { Text = "选择接入凭据", AutoSize = true };
    private readonly Button prepare = new() { Text = "查找并查看计划", AutoSize = true };
    private readonly Button resume = new() { Text = "打开原任务", AutoSize = true };
    /// <summary>
    /// Submit, progress, receive and cancel start disabled because their handlers assume journey is
    /// already set.
    /// </summary>
    private readonly Button submit = new() { Text = "提交／核对原单", AutoSize = true, Enabled = false };
    private readonly Button inspect = new() { Text = "进度", AutoSize = true, Enabled = false };
    private readonly Button receive = new() { Text = "领取", AutoSize = true, Enabled = false };
    private readonly Button cancel = new() { Text = "取消", AutoSize = true, Enabled = false };
    public BuyerWindow() {
        Text = "PelnoRo · 需求方"; Width = 620; Height = 385; StartPosition = FormStartPosition.CenterScreen; Padding = new Padding(15);
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Bottom, Height = 85 };
        buttons.Controls.AddRange([input, credential, prepare, resume, submit, inspect, receive, cancel]);
        Controls.Add(state); Controls.Add(need); Controls.Add(buttons);
        input.Click += (_, _) => {
            using OpenFileDialog d = new() { Filter = "JSON 表格|*.json", CheckFileExists = true };
            if (d.ShowDialog() == DialogResult.OK) {
                inputFile = d.FileName; state.Text = "已选择表格；尚未上传。";
            }
        };
        credential.Click += (_, _) => {
            using OpenFileDialog d = new() { Filter = "受邀凭据|*.token", CheckFileExists = true };
            if (d.ShowDialog() == DialogResult.OK) {
                tokenFile = d.FileName;
                state.Text = "已选择凭据；不会显示或打印令牌。";
            }
        };
        prepare.Click += async (_, _) => await Run(Prepare);
        resume.Click += async (_, _) => await Run(async () => {
            // Reopening needs the credential and must not replace a journey this window already
            // holds.
            if (journey != null || tokenFile == null) {
                state.Text = "先选择原客户凭据；本窗口已有计划时不要替换。";
                return;
            }
            using OpenFileDialog chooser = new() { Filter = "原计划|buyer-plan.json", CheckFileExists = true };
            if (chooser.ShowDialog() != DialogResult.OK) {
                return;
            }
            // The filter only guides the dialog and a typed name could pick another file, so the
            // name is checked again; a mismatch ends as an IOException that Run reports with its
            // generic message.
            if (Path.GetFileName(chooser.FileName) != "buyer-plan.json") {
                throw new IOException("original_plan_required");
            }
            BuyerServiceJourney reopened = BuyerServiceJourney.Open(
                PrivateNodeRoot.Open(Path.GetDirectoryName(chooser.FileName)!), tokenFile);
            try {
                // The approved plan is read before the field is assigned, so a folder without one
                // is disposed and leaves the window unchanged.
                BuyerJourneyPlan original = reopened.ApprovedPlan();
                journey = reopened;
                state.Text = "已打开本人原计划：" + original.PlanId + "\n提交按钮会核对原订单，不创建替代任务。";
                submit.Enabled = inspect.Enabled = receive.Enabled = cancel.Enabled = true;
                prepare.Enabled = resume.Enabled = input.Enabled = credential.Enabled = false;
                need.ReadOnly = true;
                await Task.CompletedTask;
            }
            catch {
                reopened.Dispose();
                throw;
            }
        });
        submit.Click += async (_, _) => await Run(async () => {
            OrderAck ack = await journey!.Submit();
            state.Text = "订单已受理：" + ack.OrderId + "\n点击进度查看原任务。";
            // Follow-up buttons are enabled only after an acknowledgement arrives; a failed submit
            // leaves them as they were.
            inspect.Enabled = receive.Enabled = cancel.Enabled = true;
        });
        inspect.Click += async (_, _) => await Run(async () => {
            BuyerJourneyProgress progress = await journey!.Inspect();
            // Until an order exists progress.Task is null, and both lines fall back to placeholder
            // text.
            state.Text = "任务状态：" + (progress.Task?.State ?? "尚未有确定订单") +
                "\n原订单买方验收状态：" + (progress.Task?.Verification.Status ?? "未完成") +
                "\n领取时会独立核验；本地检查不会自动生成交易验收或收益。";
        });
        receive.Click += async (_, _) => await Run(async () => {
            string output = await journey!.Receive();
            state.Text = "领取并按原表格独立核验通过。\n私有结果：" + output;
            // Explorer gets "/select," joined to the output path, so it opens the folder with the
            // result file highlighted.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe") {
                UseShellExecute = true, ArgumentList = { "/select," + output }
            });
        });
        cancel.Click += async (_, _) => await Run(async () => {
            if (MessageBox.Show("取消原任务？结果未知的任务仍保留核对记录，不重新执行。", "本人取消", MessageBoxButtons.OKCancel) != DialogResult.OK) {
                return;
            }
            state.Text = "原任务：" + (await journey!.Cancel()).State;
        });
        FormClosing += (_, e) => {
            // Closing during a pending request is refused instead of abandoning the awaited call.
            if (busy) {
                e.Cancel = true;
                state.Text = "请求正在核对，请稍后关闭；不会因关窗口重发订单。";
                return;
            }
            journey?.Dispose();
        };
    }
    private async Task Prepare() {
        if (inputFile == null || tokenFile == null) {
            state.Text = "先选择表格和接入凭据。";
            return;
        }
        if (journey != null) {
            state.Text = "本窗口已有计划，请核对或领取原订单；新任务打开另一个需求方窗口。";
            return;
        }
        // Each new plan gets its own folder under LocalApplicationData\PelnoRo\Buyers, named by a
        // GUID in N format (32 hex digits, no dashes), so separate plans do not share a folder.
        string home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelnoRo", "Buyers", Guid.NewGuid().ToString("N"));
        PrivateNodeRoot root = PrivateNodeRoot.Initialize(home);
        // The journey is stored before Prepare runs, so the catch below can dispose it on any
        // failure.
        journey = BuyerServiceJourney.Open(root, tokenFile);
        try {
            BuyerJourneyPlan plan = await journey.Prepare("http://127.0.0.1:18219",
                need.Text, inputFile);
            // Any answer other than OK disposes and clears the journey, so the user can prepare
            // again.
            if (MessageBox.Show(
                "黄页找到：" + plan.PublicServiceId + "\n服务版本：" + plan.ServiceVersion + "\n数据接收方：" + string.Join(",", plan.DataRecipients) +
                "\n仅选定表格，" + plan.InputBytes + " 字节。\n输出：CSV；会与原始字符串独立核对。\n费用上限：0 USD；有效到 " + plan.ExpiresAt.ToLocalTime().ToString("HH:mm:ss") +
                "\n权限撤销、到期或声明改变时停止；结果未知先查原任务。\n\n批准后才上传、申请任务权限和下单。是否批准？",
                "本人确认调用计划", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) {
                journey.Dispose(); journey = null;
                state.Text = "未批准；没有上传或下单。";
                return;
            }
            // Approval is recorded only after the explicit OK; after it submit is the only new
            // action and the input choices are locked.
            journey.ApproveOwnerPlan(plan);
            state.Text = "计划已批准。点击提交。\n原计划、预算和结果保存在本人私有目录：\n" + home;
            submit.Enabled = true;
            prepare.Enabled = resume.Enabled = input.Enabled = credential.Enabled = false;
            need.ReadOnly = true;
        }
        catch {
            journey?.Dispose();
            journey = null;
            throw;
        }
    }
    /// <summary>
    /// Runs one action at a time: a click while busy is ignored, a NodeFault shows its SafeMessage,
    /// any other exception shows a fixed message, and the busy flag and wait cursor are cleared in
    /// every case.
    /// </summary>
    private async Task Run(Func<Task> action) {
        if (busy) {
            return;
        }
        busy = true;
        UseWaitCursor = true;
        try {
            await action();
        }
        catch (NodeFault fault) {
            state.Text = fault.SafeMessage;
        }
        catch (Exception) {
            state.Text = "本次未完成。原记录已保留，不能将断连接当作失败后另起任务；可核对原计划和订单。";
        }
        finally {
            busy = false;
            UseWaitCursor = false;
        }
    }
}
