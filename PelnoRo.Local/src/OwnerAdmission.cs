/*
 * Lets the local owner turn on or revoke time-limited automatic admission, approve one browser
 * handshake, or issue client access, gating each change on an owner dialog and a matching review
 * digest. Configure checks the current approved manifest, asks for limits through Choose, prepares
 * a policy and relay connection, and shows their summary. Only after owner approval does it record
 * the policy, unpause work, start the runtime and start the connection. OwnerClientAccess.Handle
 * routes owner requests by action name. ICompleteSessionTransport lists the relay steps a session
 * transport provides.
 */
using CalbeNix.Node;
using System.Net.Sockets;
using System.Text.Json;

namespace PelnoRo.Local;

internal static class OwnerAutomaticAdmission
{
    /// <summary>
    /// Reads policies, lifecycle status and connection health from separate stores at call time;
    /// Configure also returns this after a revocation so the caller sees the new state.
    /// </summary>
    internal static OwnerReply Status(PrivateNodeRoot root) => new(true,"automatic_admission_status",new{Policies=new NodeAccessStore(root).ListAutomaticAdmissions(),Backend=new NodeWorkStore(root).GetLifecycleStatus(),Connection=new NodeConnectionStore(root).Health()});
    internal static async Task<OwnerReply> Configure(OwnerRuntime runtime, CancellationToken cancel, CancellationToken connectionLifetime)
    {
        // The manifest is loaded by the setup's exposure id and digest, then AssertCurrent
        // confirms it is still the current approved one before any limits are read from it.
        var root=runtime.Root;var access=new NodeAccessStore(root);var setup=LocalJourneySetup.Read(root);var handle=new ExposureManifestStore(root).LoadApproved(setup.ExposureId,setup.ExposureDigest);var approved=new ExposureManifestStore(root).AssertCurrent(handle);
        if(approved.Manifest.ServiceId is not ("fixture.table.csv.v1" or "fixture.table.count.v1"))return new(false,"automatic_capability_unavailable",null,"本轮仅支持已配置的固定表格转换或按列分组计数，不改其它工具或权限。");
        // Choose is given the manifest's byte limits, so the owner can lower the input limit but
        // never raise it above what was approved.
        var choice=Choose(approved.Manifest.ServiceId,approved.Manifest.Limits.MaxInputBytes,approved.Manifest.Limits.MaxOutputBytes,cancel);
        if(choice is null)return new(false,"owner_approval_required",null,"未创建新客户或更改许可。");
        // The "revoke" request id marks the revoke choice. After a second confirmation, every
        // policy not yet revoked is revoked, not just the latest one.
        if(choice.RequestId=="revoke"){if(OwnerScopeConfirmation.Show("停止本轮自动接入与新单；已接受任务、结果、历史和已用次数保留，不退还额度。","撤回自动接入",cancel,"确定","取消",330)!=DialogResult.OK)return new(false,"owner_approval_required",null,null);foreach(var item in access.ListAutomaticAdmissions().Where(p=>!p.Revoked))access.RevokeAutomaticAdmission(item.PolicyId);return Status(root);}
        // The policy and connection are only prepared here; the policy's ReviewDigest is what
        // ApproveAutomaticAdmission later binds to.
        var policy=access.PrepareAutomaticAdmission(choice);var connection=ProviderRelayOnboarding.PrepareAutomatic(root,choice,policy);
        var approval=@$"能力：{CapabilityLabel(approved.Manifest.ServiceId)}
本轮所有客户共享总调用数：{policy.MaximumCalls}
最多新客户请求：{policy.MaximumClients}（握手不扣调用次数）
输入上限：{policy.MaximumInputBytes}字节；输出沿已选能力：{policy.MaximumOutputBytes}字节
截止：{connection.ExpiresAt.ToLocalTime()}

范围内自动接入，不逐人审核或逐单审批。恢复新单接收；相同请求不重复授权，已接受的失败或未知不退调用次数，到期不自动续。
旧轮停止新客户与新单，历史和已用量不重置。只使用本次上传的私有任务对象，不开放电脑目录或其它程序。

{ProviderRelayOnboarding.Describe(connection)}";
        // On refusal the prepared policy is returned for display, but no approval is recorded and
        // nothing is started.
        if(OwnerScopeConfirmation.Show(approval,"本轮有限自动接入",cancel,"批准本轮范围","取消",620)!=DialogResult.OK)return new(false,"owner_approval_required",policy,"未批准，不创建许可或启动连接。");
        // Checking cancellation before recording approval keeps a request cancelled during the
        // dialog from still approving the policy.
        cancel.ThrowIfCancellationRequested();access.ApproveAutomaticAdmission(choice,policy.ReviewDigest);
        try
        {
            // Order matters: unpause, start the runtime, require running and verified health, then
            // start the prepared connection by its digest under connectionLifetime rather than the
            // request token. If any step throws, the catch pauses work again and revokes this
            // policy before rethrowing, so a failed start leaves no open admission.
            new NodeWorkStore(root).SetPaused(false,null);await runtime.Start(cancel);if(!runtime.Running||!runtime.StartupHealthVerified)throw new NodeFault(503,"automatic_backend_not_ready","范围已获准，但本机后台未核实，暂停新单。",false,"修正请求后再试。");var started=ProviderRelayOnboarding.StartPreparedAfterOwnerApproval(root,connection.Digest,connectionLifetime);return new(started.Ok,"automatic_admission_connection_starting",new{Policy=policy,Connection=started.State},"读取原connection/status确认实际连接；启动请求不代表公网已核实，失败不自动续期。");
        }catch{new NodeWorkStore(root).SetPaused(true,null);access.RevokeAutomaticAdmission(policy.PolicyId);throw;}
    }
    /// <summary>
    /// Any id other than the count service gets the CSV label.
    /// </summary>
    private static string CapabilityLabel(string serviceId)=>serviceId=="fixture.table.count.v1"?"按列分组计数（固定内置程序）":"表格转CSV（固定内置程序）";
    /// <summary>
    /// Shows a modal dialog and returns null on cancellation or dismissal, a revoke marker on
    /// Abort, or the chosen limits on OK.
    /// </summary>
    private static AutomaticAdmissionChoice? Choose(string serviceId,long inputLimit,long outputLimit,CancellationToken cancellation)
    {
#pragma warning disable CA2000
        if(cancellation.IsCancellationRequested||serviceId is not ("fixture.table.csv.v1" or "fixture.table.count.v1"))return null;
        using var dialog=new Form{Text="PelnoRo · 本轮自动接入范围",Width=570,Height=490,StartPosition=FormStartPosition.CenterScreen,ShowInTaskbar=true,TopMost=true,MinimizeBox=false,MaximizeBox=false,FormBorderStyle=FormBorderStyle.FixedDialog};
        // Client count ranges 1–12 (default 6), input bytes 1–inputLimit (default inputLimit),
        // minutes 1–10 (default 5).
        var clients=new NumericUpDown{Minimum=1,Maximum=12,Value=6,Dock=DockStyle.Top};var inputBytes=new NumericUpDown{Minimum=1,Maximum=inputLimit,Value=inputLimit,Dock=DockStyle.Top};var minutes=new NumericUpDown{Minimum=1,Maximum=10,Value=5,Dock=DockStyle.Top};
        var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=9,Padding=new Padding(18)};
        layout.Controls.Add(new Label{Text="本次能力："+CapabilityLabel(serviceId),AutoSize=true});layout.Controls.Add(new Label{Text="所有新客户共享总次数（不是每人一份）",AutoSize=true});layout.Controls.Add(clients);
        layout.Controls.Add(new Label{Text=$"每次输入字节上限；输出保持已选上限 {outputLimit}字节",AutoSize=true});layout.Controls.Add(inputBytes);layout.Controls.Add(new Label{Text="本轮最长分钟数（原连接上限10分钟）",AutoSize=true});layout.Controls.Add(minutes);
        layout.Controls.Add(new Label{Text="下一页审阅实际程序、经营者和权限后一次批准。默认关闭，不自动续期。",AutoSize=true});
        // OK and the revoke button close the dialog with OK and Abort; Choose maps these results
        // to its return value.
        var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,FlowDirection=FlowDirection.RightToLeft};var ok=ModernTheme.AdmissionButton("审阅本轮范围",true);var revoke=ModernTheme.AdmissionButton("撤回自动接入");ok.DialogResult=DialogResult.OK;revoke.DialogResult=DialogResult.Abort;
        buttons.Controls.Add(ok);buttons.Controls.Add(revoke);buttons.Controls.Add(ModernTheme.AdmissionButton("取消"));layout.Controls.Add(buttons);dialog.Controls.Add(layout);dialog.AcceptButton=ok;
        // Forces the window handle to exist so BeginInvoke from the cancellation callback can work
        // before ShowDialog runs.
        _=dialog.Handle;
        // Cancellation closes the dialog on its UI thread and ignores a dialog already disposed;
        // FormClosing turns any close after cancellation into Cancel.
        using var registration=cancellation.Register(()=>{try{dialog.BeginInvoke(()=>{if(!dialog.IsDisposed){dialog.DialogResult=DialogResult.Cancel;dialog.Close();}});}catch(ObjectDisposedException){}catch(InvalidOperationException){}});dialog.FormClosing+=(_,_)=>{if(cancellation.IsCancellationRequested)dialog.DialogResult=DialogResult.Cancel;};
        var result=dialog.ShowDialog();
        // A cancellation that arrives while the dialog is open discards whatever was chosen.
        if(cancellation.IsCancellationRequested)return null;
        // Revoke carries filler limits of 1 and the current time. OK builds an id "auto-owner-"
        // plus a GUID in N format and an expiry of now plus the chosen minutes, e.g. the default 5
        // gives UtcNow+5 minutes.
        return result==DialogResult.Abort?new AutomaticAdmissionChoice("revoke",serviceId,1,1,DateTimeOffset.UtcNow):result==DialogResult.OK?new($"auto-owner-{Guid.NewGuid():N}",serviceId,(int)clients.Value,(long)inputBytes.Value,DateTimeOffset.UtcNow.AddMinutes((int)minutes.Value)):null;
    }
}
internal static class OwnerClientAccess
{
    /// <summary>
    /// Relay readiness is checked before any action and again just before a handshake is approved.
    /// </summary>
    internal static OwnerReply Handle(PrivateNodeRoot root,OwnerRequest request,CancellationToken cancellation=default){ProviderRelayOnboarding.AssertReady(root);var access=new NodeAiClientAccess(root);
        if(request.Action=="pending-client-handshakes")return new(true,"client_handshakes_pending",access.ListPendingBrowserHandshakesForLocalOwner(),"申请编号不含权限。只对B当前准确申请准备批准，不按队首、最新请求或自报名称自动选择。");
        // Every action except listing needs an existing client.
        if(request.Client is null)throw new NodeFault(400,"client_access_client_required","AI需指定原已获准客户；不让本人选择测试客户代码。",false,"修正请求后再试。");
        // Both actions rebuild the review for the exact client and request id. Approve needs the
        // submitted digest to equal the fresh one (else 409), skips the dialog if already
        // approved, and succeeds only when the resulting state is approved or session_established.
        if(request.Action is "prepare-client-handshake" or "approve-client-handshake"){if(request.RequestId is null)throw new NodeFault(400,"browser_handshake_request_required","需指定B当前准确申请编号，不自动选择陌生请求。",false,"修正请求后再试。");var review=access.PrepareBrowserHandshakeForLocalOwner(request.Client,request.RequestId);if(request.Action=="prepare-client-handshake")return new(true,"client_handshake_prepared",review,"用同一客户、申请编号和review_digest请求一次本人批准；申请不证明身份，核对准确B浏览器后才批准。");if(request.ReviewDigest!=review.ReviewDigest)throw new NodeFault(409,"browser_handshake_review_changed","原申请或范围已变化，不批准其他浏览器。",false,"修正请求后再试。");cancellation.ThrowIfCancellationRequested();if(!review.AlreadyApproved&&OwnerScopeConfirmation.Show(Describe(review),"本人批准此客户连接",cancellation,"确定","取消",330)!=DialogResult.OK)return new(false,"owner_approval_required",null,"未批准此浏览器，不签发会话或增加范围。");cancellation.ThrowIfCancellationRequested();ProviderRelayOnboarding.AssertReady(root);var status=access.ApproveBrowserHandshakeForLocalOwner(request.Client,request.RequestId,request.ReviewDigest);return status.State is "approved" or "session_established"?new(true,"client_handshake_approved",status,"此准确申请已按原范围批准；B在原实际浏览器继续后取得原服务会话。无需传邀请码；重复查询保留原批准，不新建客户、会话或订单。"):new(false,"client_handshake_unavailable",status,"原申请或会话已失效；保留原历史，不自动重发、复活或扩大权限。");}
        if(request.Action=="prepare-client-access")return new(true,"client_access_prepared",access.PrepareForLocalOwner(request.Client),"AI使用此review_digest与同一固定request_id调用issue-client-access。只准备原客户的一份有限邀请，不打开人工代码窗口、不新建客户或增加额度。");
        // Any unknown action, or issue without a digest or request id, fails with 400.
        if(request.Action!="issue-client-access"||request.ReviewDigest is null||request.RequestId is null)throw new NodeFault(400,"client_access_original_request_required","AI需提交原客户、review_digest及固定request_id；超时查询同一请求，不盲目新发。",false,"修正请求后再试。");
        // Reusing the same request id is how a retry asks for the same delivery.
        var delivery=access.IssueForLocalOwner(request.Client,request.ReviewDigest,request.RequestId);return new(true,"client_access_protected_delivery",delivery,"本机受保护交付已准备，普通输出没有邀请码或主凭据。浏览器主线使用准确申请的prepare-client-handshake/approve-client-handshake；本结果不代表豆包已配对。重复查询沿用同一request_id。");
    }

    /// <summary>
    /// Times are shown in local time, so the owner checks the deadlines on their own clock.
    /// </summary>
    private static string Describe(BrowserHandshakeReview review)=>$"""
请核对这是B当前网页显示的同一申请，再批准。申请编号是核对依据，不是邀请码；自报名称或最先到达不能证明身份。

本次申请：{review.RequestRef}
原客户：{review.Access.ClientId}
服务：{review.Access.ServiceId}
原有限范围：最多{review.Access.MaximumCalls}次，当前剩余{review.Access.RemainingCalls}次；仅本次上传资料，免费。
连接申请须在此前完成：{review.ExpiresAt.ToLocalTime():yyyy-MM-dd HH:mm:ss}
原服务许可最晚：{review.Access.ExpiresAt.ToLocalTime():yyyy-MM-dd HH:mm:ss}

批准只绑定这一个浏览器申请，不增加客户、额度、模型或收费权限。之后由双方AI在原范围内正常下单和私有领取，无需传邀请码。
""";
}
/// <summary>
/// Relay steps a complete session uses: read the intent, prepare and approve the review, start,
/// read the ready binding, mark ready and stop.
/// </summary>
internal interface ICompleteSessionTransport
{
    Task<RelayConnectionIntent> ReadIntent(string requestRef,CancellationToken ct);
    RelayOwnerConnectionReview Prepare(DateTimeOffset until,ClientScopeReview scope);
    Task RecordApproval(RelayConnectionIntent approved,CancellationToken ct);
    void Start(RelayOwnerConnectionReview review,CancellationToken ct);
    EndpointBinding ReadyBinding();
    Task MarkReady(RelayConnectionIntent intent,CancellationToken ct);
    void Stop();
    /// <summary>
    /// These default overloads accept an operator origin but ignore it and call the two-argument
    /// versions.
    /// </summary>
    public Task<RelayConnectionIntent> ReadIntent(string requestRef,CancellationToken ct,string operatorOrigin)=>ReadIntent(requestRef,ct);
    public RelayOwnerConnectionReview Prepare(DateTimeOffset until,ClientScopeReview scope,string operatorOrigin)=>Prepare(until,scope);
}
