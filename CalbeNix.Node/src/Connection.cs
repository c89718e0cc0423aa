/*
 * Starts and supervises one temporary public tunnel process, pinned to a single approved
 * executable hash, and only after the local owner confirms it interactively. There are two ways
 * in. ReviewForLocalOwner builds a digest-bound review that StartForLocalOwnerAsync must receive
 * unchanged before it expires. StartAsync instead asks for a typed "yes" on the console. Both
 * paths lead to StartOwnedAsync, which holds an exclusive lock file, launches the process in a
 * fresh workspace and watches its output for exactly one tunnel address. Health, binding and stop
 * calls each open a new NodeConnectionStore over the same root, so shared state lives in that
 * store.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;

namespace CalbeNix.Node;

public sealed record OwnerConnectionReview(string NodeId, string OwnerSid, string Executable, string Sha256, string Version, string Scope, DateTimeOffset ExpiresAt, string Digest);

[SupportedOSPlatform("windows")]
public sealed class CloudflaredConnectionProvider(PrivateNodeRoot root) : IConnectionProvider
{
    readonly PrivateNodeRoot root=root;
    public const string ApprovedVersion="2026.10.0";
    public const string ApprovedSha256="86aee4017b26625cee8484c113558f48effa4cd47f7aa05fcf425604e5d2b23c";
    /// <summary>
    /// Holds the last review handed out. Only an equal review can start a connection, and it is
    /// cleared on use, so one review starts at most one attempt.
    /// </summary>
    OwnerConnectionReview? reviewed;
    const string OwnerScope="One free Cloudflare Quick Tunnel; maximum 10 minutes; synthetic non-sensitive inputs only; invited /use browser and explicitly allowed native API routes; /directory public GET-only pages, queries and CSS/JS assets from the actual owner-local preview website. No directory writes, MCP bridge, management routes, formal indexing, purchase, DNS or network configuration changes. Cloudflare terminates TLS and can see plaintext.";

    public ConnectionHealth Health()=>new NodeConnectionStore(root).Health();
    public EndpointBinding? CurrentBinding()=>new NodeConnectionStore(root).CurrentBinding();
    public void Stop()=>new NodeConnectionStore(root).RequestStop();

    public static string? ParseCandidateLine(string? line)
    {
        // Lines longer than 4096 characters are rejected before the regex runs, which bounds the
        // matching cost.
        if(line is null or { Length: >4096 }) return null;
        var values=System.Text.RegularExpressions.Regex.Matches(line,@"https://[^\s|""<>]+",System.Text.RegularExpressions.RegexOptions.CultureInvariant).Select(static match=>match.Value).Where(NodeConnectionProof.IsQuickTunnelUrl).Distinct(StringComparer.Ordinal).ToArray();
        // A URL is returned only when exactly one distinct quick-tunnel URL is found. The same URL
        // printed twice counts once, while two different URLs on one line yield null.
        return values.Length==1?values[0]:null;
    }

    public static void ValidateExecutable(string path)
    {
        try
        {
            // The executable is pinned only to verify its hash, and the handle is released
            // straight away.
            using var pinned=OwnedConnectionProcess.PinExecutable(path,ApprovedSha256);
        }
        catch(NodeFault)
        {
            throw;
        }
        catch(Exception exception) when(exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            throw new NodeFault(422,"connection_executable_unavailable","已批准的固定连接程序未安装或不可读取；不会下载替代版本。",false);
        }
    }

    public OwnerConnectionReview ReviewForLocalOwner(string executable)
    {
        if(!Environment.UserInteractive) throw new NodeFault(423,"owner_interactive_confirmation_required","仅由本人在实际本机窗口查看和确认临时连接。",false);
        var path=Path.GetFullPath(executable);ValidateExecutable(path);
        var sid=WindowsIdentity.GetCurrent().User?.Value??throw new NodeFault(423,"connection_owner_identity_unavailable","无法核对本次 Windows 身份。",false);
        var expires=DateTimeOffset.UtcNow.AddMinutes(10);
        // The digest is the lowercase hex SHA-256 of JSON built from the same fields as the
        // review. The caller must echo it back as confirmedDigest.
        var digest=Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new{NodeId=root.Identity.NodeId,OwnerSid=sid,Executable=path,Sha256=ApprovedSha256,Version=ApprovedVersion,Scope=OwnerScope,ExpiresAt=expires}))).ToLowerInvariant();
        return reviewed=new OwnerConnectionReview(root.Identity.NodeId,sid,path,ApprovedSha256,ApprovedVersion,OwnerScope,expires,digest);
    }

    public async Task StartForLocalOwnerAsync(OwnerConnectionReview review,string confirmedDigest,CancellationToken cancellationToken=default)
    {
        // Record equality compares every field, so any altered value fails the check. The node id,
        // the current Windows user and the expiry are also rechecked at this moment.
        if(!Environment.UserInteractive || reviewed is null || reviewed!=review || confirmedDigest!=review.Digest || review.NodeId!=root.Identity.NodeId || review.OwnerSid!=WindowsIdentity.GetCurrent().User?.Value || review.ExpiresAt<=DateTimeOffset.UtcNow)
            throw new NodeFault(423,"owner_connection_review_changed","实际范围或身份已改变，请重新查看并由本人确认。",false);
        // The review is cleared before the executable check, so a start that fails later still
        // uses up the review.
        reviewed=null;
        ValidateExecutable(review.Executable);
        using var finite=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var remaining=review.ExpiresAt-DateTimeOffset.UtcNow;
        if(remaining<=TimeSpan.Zero) throw new NodeFault(423,"owner_connection_review_changed","本次连接确认已过期，请重新查看。",false);
        // The connection cannot outlive the review. For example, a start confirmed with 7 minutes
        // left cancels after 7 minutes, which ends the watch loop.
        finite.CancelAfter(remaining);
        await StartOwnedAsync(review.Executable,finite.Token);
    }

    public async Task StartAsync(string executable,CancellationToken cancellationToken=default)
    {
        // A redirected console is refused, so the "yes" below must come from a real local window.
        if(Console.IsInputRedirected || Console.IsOutputRedirected || !Environment.UserInteractive) throw new NodeFault(423,"owner_interactive_confirmation_required","临时跨网连接必须由机主在真实本机窗口确认本次获准测试。",false);
        ValidateExecutable(executable);
        Console.WriteLine("本次临时桥由 Cloudflare 终止公网 TLS，可见业务明文。仅允许无敏感样本；不收费、不发布索引、不暴露管理入口。");
        Console.WriteLine("确认已获得此次跨网试验授权后输入 yes；其他输入取消。关闭只停止本次连接，不重做业务。");
        if(Console.ReadLine()!="yes") throw new NodeFault(409,"connection_start_canceled","本次连接启动已取消。",false);
        await StartOwnedAsync(executable,cancellationToken);
    }

    async Task StartOwnedAsync(string executable,CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // FileShare.None makes a second concurrent start fail here, and the lock is held until the
        // method exits.
        using var ownerLock=new FileStream(root.PathOf("connection.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        // The value from BeginOwnedProcess is passed as the Host header, and stopped carries the
        // outcome reported to EndOwnedProcess.
        var store=new NodeConnectionStore(root);var expected=store.BeginOwnedProcess();OwnedConnectionProcess? process=null;var stopped=false;
        try
        {
            Directory.CreateDirectory(root.PathOf("connection-workspaces"));
            // At most nine existing workspaces are counted, and eight or more blocks the start.
            if(Directory.EnumerateDirectories(root.PathOf("connection-workspaces")).Take(9).Count()>=8) throw new NodeFault(413,"connection_workspace_limit","连接工作目录达到本地上限，须由机主核对旧目录后继续。",false);
            var workspace=root.PathOf($"connection-workspaces/{Guid.NewGuid():N}");
            Directory.CreateDirectory(workspace);var empty=Path.Combine(workspace,"empty.yml");
            // CreateNew refuses an existing file, and the minimal config is flushed to disk before
            // the process reads it.
            using(var stream=new FileStream(empty,FileMode.CreateNew,FileAccess.Write,FileShare.Read)){stream.Write("{}\n"u8);stream.Flush(flushToDisk:true);}
            process=OwnedConnectionProcess.Start(
                executable,
                ApprovedSha256,
                new[]{"--config",empty,"--no-autoupdate","tunnel","--url","http://127.0.0.1:"+NodeApi.BusinessPort,"--protocol","http2","--http-host-header",expected},
                workspace);
            // The process id and start time are recorded so the store can identify this exact
            // process.
            store.RecordOwnedProcess(process.ProcessId,executable,process.StartedAt.ToUnixTimeMilliseconds());
            process.CloseInput();
            // The process has 45 seconds to report an address.
            var deadline=DateTimeOffset.UtcNow.AddSeconds(45);string? discovered=null;
            // The loop ends on process exit, on cancellation (including review expiry), or on a
            // stop request written to the store.
            while(!process.HasExited&&!cancellationToken.IsCancellationRequested&&!store.Health().StopRequested)
            {
                if(process.OutputLimitExceeded)throw new NodeFault(413,"connection_output_limit","连接诊断超过固定上限，本次连接将停止。",false);
                // Repeats of the same address are registered again, but a different second address
                // aborts the connection.
                foreach(var line in process.ReadLines()){var candidate=ParseCandidateLine(line);if(candidate!=null){if(discovered!=null&&discovered!=candidate)throw new NodeFault(409,"connection_address_changed","连接报告了不同地址；须重新核对，不能复用凭据。",false);discovered=candidate;store.RegisterCandidate(discovered);}}
                if(discovered is null&&DateTimeOffset.UtcNow>deadline)throw new NodeFault(504,"connection_address_timeout","未取得本次准确临时地址。",false);
                // CancellationToken.None keeps cancellation from throwing here, so the loop
                // condition notices it and exits normally.
                await Task.Delay(250,CancellationToken.None);
            }
            // An exit that was not requested counts as a failure, never as a finished connection.
            if(process.HasExited&&!cancellationToken.IsCancellationRequested&&!store.Health().StopRequested)throw new NodeFault(503,"connection_process_exited","本次连接程序已退出，旧地址已撤回；不会把启动失败当作成功。",false);
        }
        finally
        {
            // If no process was started, stopped is true. EndOwnedProcess runs on every path.
            if(process is null){stopped=true;}
            else{stopped=await process.StopAsync();await process.DisposeAsync();}
            store.EndOwnedProcess(stopped);
        }
    }
}
