/*
 * Manages the isolation state of a Windows node, which the node root reads and writes, and turns
 * that state into a readable progress message. The public review, extension and apply entry points
 * all throw the same 409 fault, so none of them returns a plan or state. The private helpers below
 * re-check a saved plan against the node root and the platform, recompute its digest, filter
 * platform diagnostics against the plan's protected directories, and stamp a time on each save.
 * The path helpers accept only absolute paths on a drive letter, and IProviderIsolationPlatform
 * keeps the Windows operations behind one seam.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.AspNetCore.DataProtection;
namespace CalbeNix.Node;
/// <summary>
/// Passed needs all four flags to be true; FailedDirectories is only a report and does not change
/// the result.
/// </summary>
public sealed record ProviderIsolationProbe(bool OrdinaryIdentity,bool RuntimeReadableWritable,bool PinnedExecutableReadable,bool AllProtectedDirectoriesDenied,string[] FailedDirectories){public bool Passed=>OrdinaryIdentity&&RuntimeReadableWritable&&PinnedExecutableReadable&&AllProtectedDirectoriesDenied;}
internal interface IProviderIsolationPlatform
{
    string CurrentOwnerSid { get; }
    string UserProfile { get; }
    string ProgramData { get; }
    void ValidatePath(string path,bool mustExist,bool directory);
    void ValidatePinnedExecutable(string path);
    void RequireElevatedOwner(string ownerSid);
    string EnsureOrdinaryAccount(ProviderIsolationPlan plan,ReadOnlySpan<char> password,string? expectedExistingSid=null);
    void EnsureRuntime(ProviderIsolationPlan plan,string workerSid,CancellationToken cancellationToken,bool existingOnly=false);
    void RepairLegacyRuntimeExecutableOwner(ProviderIsolationPlan plan,string workerSid);
    void DenyProtectedDirectory(string path,string workerSid,CancellationToken cancellationToken,IReadOnlyList<string>? approvedRoots=null,bool allowNullFileConversion=false);
    ProviderIsolationProbe Probe(ProviderIsolationPlan plan,string workerSid,ReadOnlySpan<char> password,CancellationToken cancellationToken);
    /// <summary>
    /// These are default interface members, so an implementation that does not override them
    /// reports no diagnostic and clearing does nothing.
    /// </summary>
    ProviderProtectionDiagnostic? LastProtectionDiagnostic=>null;
    void ClearProtectionDiagnostic(){}
}
[SupportedOSPlatform("windows")]
public sealed class ProviderIsolationSetup
{
    public const string PinnedCodexSha256="ac1462d39b8f2ecdb24e37c752b45b1765ae9d3bbd0eb1d0e086ee28d7834b84";
    public const string ProtectionScope="仅保护列出的供方资料目录；不是任意程序或全机文件沙盒。";
    public const string NullFileConversionNotice="本方案包含将NULL权限普通文件转换为明确权限：保留普通身份访问并拒绝专用身份；部分特殊受限程序的访问可能改变。此许可不适用于NULL目录或重解析对象，须由本人批准方案。";
    private readonly PrivateNodeRoot root;
    private readonly IProviderIsolationPlatform platform;
    public ProviderIsolationSetup(PrivateNodeRoot root):this(root,new WindowsProviderIsolationPlatform()){}
    internal ProviderIsolationSetup(PrivateNodeRoot root,IProviderIsolationPlatform platform){this.root=root;this.platform=platform;}
    // The earlier large-directory deny route is intentionally retired.
    internal static NodeFault Retired()=>new(409,"isolation_route_retired_r3","旧大目录隔离安装路线已停用，等待定向恢复处置；不会创建账户、改权限或启动旧专用AI。",false,"修正请求后再试。",null);
    public ProviderIsolationState? Current()
    {
        return root.ReadIsolationState();
    }
    public ProviderIsolationPlan ValidateReviewedInstallation(string approvedDigest)
    {
        throw Retired();
    }
    public ProviderIsolationPlan ReviewProtectionExtension(string approvedExistingDigest, IEnumerable<string> additionalDirectories, bool allowNullFileConversion = false)
    {
        throw Retired();
    }
    public static string DescribeProgress(ProviderIsolationState? state)
    {
        // Reporting ready needs both the "ready" stage and a passed probe, so a "ready" stage with
        // a null probe still gets the not-verified message.
        if (state?.Stage=="ready" && (state.Probe?.Passed??false)) return"隔离配置及本机权限探针通过。模型尚未登录或启用，真实接单仍待后续验证。";
        var result="隔离尚未验证完成。当前步骤："+(state?.Stage??"未开始")+"。不会启用真实模型。";
        // The numeric branch matches only when the text after the prefix parses as an int, so
        // "isolation_windows_error_5" reports error 5 and a non-numeric suffix falls to the
        // generic cause. A null LastError adds no cause line.
        var cause=state?.LastError switch{"isolation_external_or_unknown_link"=>"资料中存在范围外链接或无法识别的重解析类型，已停止；需要AI定位并核对类型及保护范围。","isolation_scope_scan_timeout"=>"达到本次处理时限，保留进度；未检查部分不算通过。","isolation_null_file_approval_required"=>"文件使用NULL权限表；转换会影响部分受限程序，需本人批准后由原安装入口继续。","isolation_null_directory_unsupported"=>"目录使用NULL权限表，文件转换许可不适用于目录；原进度保留。","isolation_scope_scan_limit"=>"原程序的文件数量上限阻止了完整检查。","isolation_cancelled"=>"配置已停止，进度保留。","isolation_native_operation_failed"=>"Windows配置操作未完成，需核对原错误。","isolation_probe_failed"=>"真实权限探针未通过，不能启用模型。","isolation_account_collision"=>"原账户不符合当前批准的普通身份，未替换或改密码。","isolation_extension_unavailable"=>"当前阶段不允许修改保护范围，原身份和进度保留。",null=>null,var raw when raw.StartsWith("isolation_windows_error_",StringComparison.Ordinal)&&int.TryParse(raw["isolation_windows_error_".Length..],out var code)=>"Windows操作失败，系统错误号："+raw["isolation_windows_error_".Length..]+"；原进度保留。",_=>"配置或权限核对失败，原进度保留；需AI检查原错误。"};
        return cause is null?result:result+"\r\n具体原因："+cause;
    }
    public ProviderIsolationPlan Review(string codexExecutable, IEnumerable<string>? additionalProtectedDirectories = null, bool allowNullFileConversion = false)
    {
        throw Retired();
    }
    public ProviderIsolationState Apply(string expectedDigest,string confirmedOwnerSid,CancellationToken cancellationToken=default)
    {
        throw Retired();
    }
    /// <summary>
    /// The stage and LastError follow the probe result, ProblemPath is cleared, and the platform's
    /// last diagnostic is kept only if it passes SafeDiagnostic.
    /// </summary>
    private ProviderIsolationState CompleteProbe(ProviderIsolationState state,ProviderIsolationProbe probe)
        =>Save(state with{Stage=probe.Passed?"ready":"probe_failed",Probe=probe,LastError=probe.Passed?null:"isolation_probe_failed",ProblemPath=null,ProtectionDiagnostic=SafeDiagnostic(state.Plan,platform.LastProtectionDiagnostic)});
    private static ProviderProtectionDiagnostic? SafeDiagnostic(ProviderIsolationPlan plan,ProviderProtectionDiagnostic? value)
    {
        // A diagnostic is dropped if its phase is unknown, a count is negative, or its elapsed
        // time is NaN, infinite or negative.
        if(value is null||value.Phase is not("preflight"or"apply"or"probe")||value.EntriesChecked<0||value.AclWrites<0||!double.IsFinite(value.ElapsedSeconds)||value.ElapsedSeconds<0)return null;
        try
        {
            var directory=NormalizeProtectedEntry(value.Directory);
            var last=value.LastEntry is null?null:NormalizeProtectedEntry(value.LastEntry);
            // The directory must match one of the plan's protected directories, ignoring case, and
            // the last entry must lie inside it. Otherwise the whole diagnostic is discarded.
            return plan.ProtectedDirectories.Contains(directory,StringComparer.OrdinalIgnoreCase)&&(last is null||Within(last,directory))?value with{Directory=directory,LastEntry=last}:null;
        }catch(NodeFault){return null;}
    }
    private ProviderIsolationState Save(ProviderIsolationState state)
    {
        // UpdatedAt is set before the write, so the returned record equals the one that was saved.
        state=state with{UpdatedAt=DateTimeOffset.UtcNow};root.WriteIsolationState(state);return state;
    }
    private void ValidateState(ProviderIsolationState state,string expectedDigest,string confirmedOwnerSid)
    {
        // One fault covers every mismatch: plan version, node id, the owner SID (checked in the
        // plan, on the platform and in the confirmation), the supplied digest, the recomputed
        // digest, and an identity digest that is not 64 hex characters.
        if(state.Plan.Version!=1||state.Plan.NodeId!=root.Identity.NodeId||state.Plan.WindowsOwnerSid!=root.IsolationOwnerSid||platform.CurrentOwnerSid!=root.IsolationOwnerSid||confirmedOwnerSid!=root.IsolationOwnerSid||expectedDigest!=state.Plan.Digest||Digest(state.Plan)!=state.Plan.Digest||state.Plan.IdentityDigest is{}id&&(id.Length!=64||id.Any(c=>!Uri.IsHexDigit(c))))throw Fault("isolation_confirmation_mismatch","批准摘要、持有者或当前配置不一致；没有实施隔离。");
    }
    /// <summary>
    /// Digest is blanked before hashing so the stored value does not feed into itself. The hash
    /// covers the JSON form, so changing the record's properties or their order changes every
    /// digest.
    /// </summary>
    private static string Digest(ProviderIsolationPlan plan)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(plan with{Digest=""}))).ToLowerInvariant();
    internal static string IdentityClaimDigest(ProviderIsolationPlan plan)=>plan.IdentityDigest??plan.Digest;
    /// <summary>
    /// Plan paths are capped at 240 characters, while entries found inside protected directories
    /// may run up to 32760.
    /// </summary>
    internal static string Normalize(string path)=>NormalizeLocalPath(path,240);
    internal static string NormalizeProtectedEntry(string path)=>NormalizeLocalPath(path,32760);
    private static string NormalizeLocalPath(string path,int maximumLength){
        // The path is rejected if it is blank, too long, relative, starts with the UNC prefix or
        // contains control characters.
        if(string.IsNullOrWhiteSpace(path)||path.Length>maximumLength||!Path.IsPathFullyQualified(path)||path.StartsWith(@"\\",StringComparison.Ordinal)||path.Any(char.IsControl))throw Fault("isolation_unsafe_path","隔离只能使用本机固定磁盘上的绝对目录。");
        var normalized=Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var root=Path.GetPathRoot(normalized);
        // A root length of 3 allows only drive forms such as C:\, and the drive root itself is
        // refused. The segments are checked on the original text, because GetFullPath would
        // silently collapse C:\a\..\b, and a colon catches stream names such as file:s.
        if(root is null||root.Length!=3||normalized.Equals(Path.TrimEndingDirectorySeparator(root),StringComparison.OrdinalIgnoreCase)||path.Replace('/', '\\')[root.Length..].Split('\\', StringSplitOptions.RemoveEmptyEntries).Any(x=>x=="."||x==".."||x.EndsWith(' ')||x.EndsWith('.')||x.Contains(':')))throw Fault("isolation_unsafe_path","不能保护磁盘根、网络目录、路径跳转或设备流。");
        return normalized;
    }
    /// <summary>
    /// The separator is appended so that C:\ab does not count as inside C:\a.
    /// </summary>
    internal static bool Within(string path,string parent)=>path.Equals(parent,StringComparison.OrdinalIgnoreCase)||path.StartsWith(parent+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
    internal static NodeFault Fault(string code,string message)=>new(409,code,message,false,"修正请求后再试。",null);
}
/// <summary>
/// The two optional timestamps are left out of the JSON when they are null.
/// </summary>
public sealed record RelayConnectionIntent(string NodeId,string Generation,string RequestRef,string CookieDigest,long CreatedAtMs,long ExpiresAtMs,string State,[property:System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]long? ServiceExpiresAtMs=null,[property:System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]long? ApprovedAtMs=null)
{
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]public string? Origin{get;init;}
}
