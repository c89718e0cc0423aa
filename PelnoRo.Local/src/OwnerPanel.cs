/*
 * Shows a hideable owner window with a summary, a text view for the chosen section, and a row of
 * command buttons, all rebuilt from the node's on-disk stores under runtime.Root. Navigation
 * buttons set the section and call RefreshFacts, which reads the stores, fills the summary and
 * facts, and rebuilds the action buttons only when their inputs change. Each action button sends
 * an OwnerRequest through the tray context and then refreshes the window again. Closing the window
 * hides it, and RefreshFacts does nothing while it is hidden. The connection section has no
 * navigation button and is reached only through ShowConnectionFacts.
 */
using System; using System.Linq; using System.Threading.Tasks; using System.Windows.Forms; using CalbeNix.Node; namespace PelnoRo.Local; internal sealed class OwnerPanel:Form{readonly TrayContext context;readonly OwnerRuntime runtime;readonly Label summary=new(){Dock=DockStyle.Top,Height=110};readonly TextBox facts=new(){Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill};readonly FlowLayoutPanel actions=new(){Dock=DockStyle.Bottom,Height=70};string section="首页";string? selectedService;internal OwnerPanel(TrayContext context,OwnerRuntime runtime){this.context=context;this.runtime=runtime;Text="PelnoRo";Width=680;Height=470;MinimumSize=new(600,420);Padding=new(16);StartPosition=FormStartPosition.CenterScreen;var nav=new FlowLayoutPanel{Dock=DockStyle.Top,Height=40};foreach(var item in new[]{"首页","我的服务","任务记录","收支","设置"}){var b=new Button{Text=item,AutoSize=true};b.Click+=(_,_)=>{section=item;RefreshFacts();};nav.Controls.Add(b);}Controls.Add(facts);Controls.Add(actions);Controls.Add(summary);Controls.Add(nav);FormClosing+=(_,e)=>{if(e.CloseReason==CloseReason.UserClosing){e.Cancel=true;Hide();}};}internal void RefreshFacts(){if(!Visible)return;try{var store=new NodeWorkStore(runtime.Root);var life=store.GetLifecycleStatus();var serviceRows=NodeServiceOfferings.ReadConfiguredForLocalOwner(runtime.Root);var directory=new NodeDirectorySyncStore(runtime.Root).Inspect();var incomeProjection=store.ReadOwnerIncome();
// Directory sync is reported as active only when at least one target is both enabled and has an
// expiry later than the current UTC time. A disabled target, or one whose expiry has passed, does
// not count.
summary.Text=(life.Paused?"暂停接新单":"接单意愿开启")+" · "+(runtime.Running?"后台运行":"后台未运行")+"\n对外连接："+new NodeConnectionStore(runtime.Root).Health().State+" · 目录同步："+(directory.Targets.Any(t=>t.Enabled&&t.ExpiresAt>DateTimeOffset.UtcNow)?"在原委托内":"未开启或已到期")+"\n已配置服务 "+serviceRows.Count+" · 处理中 "+life.PossibleExecutionTasks+" · 排队 "+life.QueuedTasks+" · 今日完成 "+incomeProjection.CompletedToday+"\n收款未启用 · 成本未知";
// The default arm covers the home section and any other unmatched section name, and it lists
// context.Pending(). The services view shows the configured offerings first and then each stored
// intent, where withdrawal takes priority over pause.
facts.Text= section switch{
"我的服务"=>string.Join("\r\n\r\n",serviceRows.Select(o=>(o.Title??o.ServiceId)+"\r\n"+(o.Description??o.InputSummary)+"\r\n"+o.OutputSummary+"\r\n模式："+(o.ServiceId=="text.organize.v1"?"有界AI":"固定工具自动执行")+" · 免费试用\r\n"+o.EndpointRef))+"\r\n\r\n"+string.Join("\r\n",store.ReadServiceIntents().Select(i=>i.Service+"："+(i.Withdrawn?"已明确撤下":i.Paused?"单项暂停":"按原许可接单"))),
"任务记录"=>string.Join("\r\n\r\n",store.ReadOwnerTasks().Select(t=>t.OrderId+"\r\n"+t.Service+" · "+t.State+"\r\n"+t.Verification+" · "+t.Delivery+(t.Mode=="simulation"?"（模拟）":""))),
"收支"=>"收款未启用\r\n真实收入："+(incomeProjection.RealIncome?.ToString()??"未知")+"\r\n成本："+(incomeProjection.Cost?.ToString()??"未知")+"\r\n模拟订单："+incomeProjection.SimulationOrders+"（不计真实收入）\r\n"+incomeProjection.Note,
"连接"=>ConnectionFacts(),
"设置"=>"仅本应用文件夹与获准固定动作。工作文件夹不是系统沙盒。\r\n登录后自启："+(OwnerStartup.IsEnabled(runtime.Root)?"开启":"关闭")+"\r\nAI：独立服务会话，不导入私人配置或线程；真实任务验收仍待完成。\r\n旧Windows权限恢复残留独立记录，本应用卸载不代替恢复。",
_=>"需要我处理\r\n"+string.Join("\r\n",context.Pending())};
// The signature holds every input that decides which buttons appear, so repeated refreshes leave
// the buttons in place unless one of these inputs changes. For example, pausing changes the Paused
// part from False to True, which forces a rebuild that swaps the pause button for resume. The
// selected service is not in the signature, so the combo box clears Tag to force a rebuild. A kept
// selection must still be configured; otherwise the first row, or null, is used. The variable
// chosen fixes the service that this set of buttons acts on.
var fixedClaims=section=="任务记录"&&store.ReadHttpReconciliationClaims().Count>0;var aiClaims=section=="任务记录"&&store.ReadCodexReconciliationClaims().Count>0;var signature=section+"|"+life.Paused+"|"+OwnerStartup.IsEnabled(runtime.Root)+"|"+string.Join(",",serviceRows.Select(s=>s.ServiceId))+"|"+fixedClaims+"|"+aiClaims;if((string?)actions.Tag==signature)return;actions.Tag=signature;foreach(var c in actions.Controls.Cast<Control>().ToArray())c.Dispose();actions.Controls.Clear();if(section=="首页")Action(life.Paused?"恢复接新单":"暂停接新单",life.Paused?"resume":"pause");if(section=="我的服务"){var select=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=180};select.Items.AddRange(serviceRows.Select(s=>s.ServiceId).Cast<object>().ToArray());selectedService=serviceRows.Any(s=>s.ServiceId==selectedService)?selectedService:serviceRows.FirstOrDefault()?.ServiceId;if(selectedService!=null)select.SelectedItem=selectedService;select.SelectedIndexChanged+=(_,_)=>{selectedService=select.SelectedItem as string;actions.Tag=null;RefreshFacts();};actions.Controls.Add(select);string? chosen=selectedService;if(chosen!=null){var edit=new Button{Text="编辑名片",AutoSize=true};edit.Click+=async(_,_)=>await Edit(chosen);actions.Controls.Add(edit);Action("单项暂停","pause-service",chosen);Action("单项恢复","resume-service",chosen);Action("明确撤下","withdraw",chosen);}Action("批准并发布到本机预览","publish");}
if(section=="任务记录"){
// The reconcile buttons appear only when the store holds at least one claim of the matching kind.
if(fixedClaims)Action("核对原工具任务","reconcile-fixed");
if(aiClaims)Action("核对原AI任务","reconcile-ai");
}
// The connection section is reached only through ShowConnectionFacts, which also clears Tag so
// these buttons are built.
if(section=="连接"){
Action("自动接入范围","automatic-admission");
Action("结束本轮连接","end-session");
}
if(section=="设置"){
Action("批准原范围续用","renew-service");Action("准备AI接头","prepare-ai");Action("连接状态","connection");
// The startup button's label and command follow the current autostart state. That state is part of
// the signature, so the button flips after a toggle.
Action(OwnerStartup.IsEnabled(runtime.Root)?"关闭自启":"启用登录后自启",OwnerStartup.IsEnabled(runtime.Root)?"startup-off":"startup-on");Action("查看卸载范围","uninstall-review");Action("卸载（保留数据）","uninstall");
}
}catch(Exception ex){facts.Text=OwnerRuntime.Safe(ex);}}internal void ShowConnectionFacts(){section="连接";actions.Tag=null;RefreshFacts();}private string ConnectionFacts(){var status=OwnerCompleteSessions.Status(runtime.Root);return "完整授权与连接\r\n"+(status.NextAction??status.Code)+"\r\n\r\n一次核对准确客户、服务、期限、次数、费用和资料范围后，在该范围内自动握手和执行。\r\n尚无可信 AI 对话确认接头时，使用一张本机授权卡；不会把聊天文字伪造成本人确认。\r\n关闭本面板只隐藏窗口；结束本轮连接不会删除原订单、历史或私有结果。";}
/// <summary>
/// Single expects exactly one configured offering with this id. Approval is sent only after the
/// draft succeeds. A failed draft shows a message and keeps the dialog open, and the dialog closes
/// only when approve-card succeeds. The finally block disposes the dialog whichever way it ends.
/// </summary>
private async Task Edit(string service){var current=NodeServiceOfferings.ReadConfiguredForLocalOwner(runtime.Root).Single(o=>o.ServiceId==service);var dialog=new Form{Text="公开名片 · "+service,Width=490,Height=280};try{var title=new TextBox{Dock=DockStyle.Top,Text=current.Title??(service=="fixture.table.csv.v1"?"表格转CSV":service=="fixture.table.count.v1"?"按列分组计数":"有界短文整理")};var description=new TextBox{Multiline=true,Dock=DockStyle.Fill,Text=current.Description??current.InputSummary};var ok=new Button{Text="准备后由本人批准",Dock=DockStyle.Bottom};ok.Click+=async(_,_)=>{var reply=await context.Handle(new OwnerRequest("draft-card",service,title.Text,description.Text));if(!reply.Ok){MessageBox.Show(dialog,reply.NextAction??reply.Code);return;}if((await context.Handle(new OwnerRequest("approve-card"))).Ok)dialog.Close();};dialog.Controls.Add(description);dialog.Controls.Add(title);dialog.Controls.Add(ok);dialog.ShowDialog(this);}finally{dialog.Dispose();}}
/// <summary>
/// The button stays disabled while its request runs, which stops repeat clicks. If a refresh
/// disposed it in the meantime, it is not re-enabled. The closing RefreshFacts shows the state that
/// results from the command.
/// </summary>
private void Action(string label,string command,string? service=null){var button=new Button{Text=label,AutoSize=true};button.Click+=async(_,_)=>{button.Enabled=false;try{var reply=await context.Handle(new OwnerRequest(command,service));if(!reply.Ok)MessageBox.Show(this,reply.NextAction??reply.Code,"PelnoRo");}finally{if(!button.IsDisposed)button.Enabled=true;RefreshFacts();}};actions.Controls.Add(button);}
}
