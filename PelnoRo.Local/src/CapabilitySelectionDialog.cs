/*
 * Shows a modal dialog in which the owner picks one available local capability and its per-run
 * input and output byte limits, next to a read-only summary of the scope, the program and data
 * paths, and the capabilities not yet available. Changing the choice re-clamps both limit boxes to
 * that option's maxima. OK returns the chosen id and limits; any other result returns null.
 */
using CalbeNix.Node;

namespace PelnoRo.Local;

internal static class CapabilitySelectionDialog {
    internal static LocalCapabilitySelection? Show(string packageState, string home, string install) {
        using Form dialog = new() {
            Name = "capability-selection-dialog",
            Text = "PelnoRo · 选择本机开放能力",
            Width = 640, Height = 590, StartPosition = FormStartPosition.CenterScreen,
            MinimizeBox = false, MaximizeBox = false, FormBorderStyle = FormBorderStyle.FixedDialog
        };
        ComboBox choices = new() { Name = "capability-choice", Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
        // Combo items are added in this array's order, which is what lets SelectedIndex index it
        // in Sync and at the return.
        LocalCapabilityOption[] available = LocalCapabilities.Options.Where(x => x.Available).ToArray();
        foreach (LocalCapabilityOption option in available) {
            // The two known ids get descriptive labels; any other id is shown unchanged.
            choices.Items.Add(option.ChoiceId switch {
                "table_to_csv" => "表格转CSV（固定内置程序）",
                "table_count" => "按列分组计数（固定内置程序）",
                _ => option.ChoiceId
            });
        }
        // Both limits start at the global maxima; Sync then lowers them to the selected option's
        // own maxima.
        NumericUpDown input = new() { Name = "capability-input-limit", Minimum = 1, Maximum = LocalCapabilities.MaximumInputBytes, Value = LocalCapabilities.MaximumInputBytes, Dock = DockStyle.Top };
        NumericUpDown output = new() { Name = "capability-output-limit", Minimum = 1, Maximum = LocalCapabilities.MaximumOutputBytes, Value = LocalCapabilities.MaximumOutputBytes, Dock = DockStyle.Top };
        Label explanation = new() { Name = "capability-description", AutoSize = true, MaximumSize = new Size(580, 0), Dock = DockStyle.Top };
        void Sync(object? sender, EventArgs e) {
            LocalCapabilityOption option = available[choices.SelectedIndex];
            input.Maximum = option.MaximumInputBytes;
            // Values only shrink here: switching from an option capped at 1000 to one capped at
            // 5000 keeps 1000 rather than raising it to 5000.
            input.Value = Math.Min(input.Value, input.Maximum);
            output.Maximum = option.MaximumOutputBytes;
            output.Value = Math.Min(output.Value, output.Maximum);
            explanation.Text = option.ChoiceId == "table_count"
                ? "统计你指定的一列：相同的原字符串分为一组，结果为原列与 count 两列CSV。不会执行公式、宏或任意表达式，不调用AI。"
                : "把本次上传表格整理为CSV，保留选定列及输入行数；不执行公式、宏或任意表达式，不调用AI。";
        }
        // The handler is attached before SelectedIndex is set, so the initial selection also runs
        // Sync and applies its limits and description.
        choices.SelectedIndexChanged += Sync;
        int defaultIndex = Array.FindIndex(available, option => option.ChoiceId == "table_to_csv");
        // Defaults to table_to_csv when it is available, otherwise to the first available option.
        choices.SelectedIndex = defaultIndex >= 0 ? defaultIndex : 0;
        // RowCount 9 matches the nine controls added below, one per row.
        TableLayoutPanel panel = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9, Padding = new Padding(16), AutoScroll = true };
        panel.Controls.Add(new Label {
            Text = "只选择确实可用的能力；其它能力不会一并开放。", AutoSize = true
        });
        panel.Controls.Add(choices);
        panel.Controls.Add(explanation);
        panel.Controls.Add(new Label { Text = "每次输入上限（字节）", AutoSize = true });
        panel.Controls.Add(input);
        panel.Controls.Add(new Label { Text = "每次输出上限（字节）", AutoSize = true });
        panel.Controls.Add(output);
        // After the paths passed in, the text lists each unavailable option with its reason, one
        // per line.
        panel.Controls.Add(new TextBox {
            Name = "capability-scope", Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, Height = 220,
            ScrollBars = ScrollBars.Vertical, Text = "仅接收本次任务上传的私有对象，结果保持私有；不开放整个电脑或任意目录。\r\n安装后暂停，不创建测试客户、不授予接单许可、不设自启、不连接公网、不启用AI。\r\n安装会在新数据目录建立当前用户的保护性权限；不修改既有目录或系统权限。\r\n" +
                packageState + "\r\n程序：" + install + "\r\n数据：" + home + "\r\n\r\n尚不可用：" +
                string.Join("\r\n", LocalCapabilities.Options.Where(x => !x.Available).Select(x => x.ChoiceId + "：" + x.UnavailableReason))
        });
        // Right-to-left flow puts the first-added confirm button at the right edge.
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        Button confirm = new() { Name = "capability-confirm", Text = "批准所选范围并安装", AutoSize = true, DialogResult = DialogResult.OK };
        Button cancel = new() { Name = "capability-cancel", Text = "取消", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(confirm); buttons.Controls.Add(cancel);
        panel.Controls.Add(buttons);
        dialog.Controls.Add(panel);
        // Enter confirms and Escape cancels.
        dialog.AcceptButton = confirm; dialog.CancelButton = cancel;
        // The values are read before the using block disposes the dialog; closing by the title bar
        // is not OK and gives null.
        return dialog.ShowDialog() != DialogResult.OK
            ? null
            : new LocalCapabilitySelection(available[choices.SelectedIndex].ChoiceId,
                (long)input.Value, (long)output.Value);
    }
}
