/*
 * Gives the owner process and its background node a one-request, one-reply channel over a Windows
 * named pipe. The pipe name is derived from the current user and the data root. Call is the
 * client: it connects, writes one length-prefixed JSON request and reads one reply. Serve is the
 * server: it hands each decoded request to a supplied handler, with up to eight connections at
 * once. Write and Read define the framing that both sides share, and Flags and Print serve a
 * command-line front end.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using CalbeNix.Node;

namespace PelnoRo.Local;

/// <summary>Fixed host control DTO; no arbitrary command, SQL, OS-purpose or projection fields.</summary>
internal sealed record OwnerRequest(
    string Action,
    string? Service = null,
    string? Title = null,
    string? Summary = null,
    string? ConnectionProgram = null,
    string? ReviewDigest = null,
    [property: System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    string? Client = null,
    [property: System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    string? RequestId = null);

/// <summary>
/// Ok decides Print's exit code, and callers such as status polling compare against Code.
/// </summary>
internal sealed record OwnerReply(bool Ok, string Code, object? State = null, string? NextAction = null);

internal static class OwnerControl
{
    internal static string DefaultData => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "PelnoRo", "LocalJourney");
    internal static string DefaultInstall => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "PelnoRo", "Program");
    /// <summary>
    /// Makes spellings of one root compare equal: a relative path becomes absolute and a trailing
    /// separator is dropped, so "C:\Data\" and "C:\Data" give the same string, while a drive root
    /// such as "C:\" keeps its separator.
    /// </summary>
    internal static string Normalize(string root) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
    internal static string PipeName(string root)
    {
        // The SID scopes the pipe to the Windows account, and uppercasing the path maps roots that
        // differ only in case to one pipe. Client and server derive the same 32-hex-character name
        // without any shared lookup.
        string sid = WindowsIdentity.GetCurrent().User!.Value, path = Normalize(root).ToUpperInvariant();
        return "PelnoRo.R4." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sid + "|" + path))).Substring(0, 32);
    }

    internal static async Task<OwnerReply> Call(string root, OwnerRequest request, int milliseconds = 6000)
    {
        using var cancellation = new CancellationTokenSource(milliseconds);
        await using var pipe = new NamedPipeClientStream(".", PipeName(root), PipeDirection.InOut,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        try
        {
            using var connect = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
            // Connecting is capped at four seconds inside the overall budget. With the default
            // 6000 ms, connect may use 4000 ms, which leaves at least 2000 ms for the write and
            // read.
            connect.CancelAfter(Math.Min(milliseconds, 4000));
            // A connect timeout becomes NodeFault 503 "owner_background_unavailable", the code
            // that the installer's status polling catches.
            await pipe.ConnectAsync(connect.Token);
        }
        catch (OperationCanceledException) { throw new NodeFault(503, "owner_background_unavailable",
            "本节点后台未运行或本机通道不可用；从同一安装入口启动，不创建新身份。", false, "修正请求后再试。"); }
        await Write(pipe, request, cancellation.Token);
        // Once the request has been written, the server may still act on it. A read timeout
        // therefore returns a pending reply with Confirmed false instead of throwing.
        try { return await Read<OwnerReply>(pipe, cancellation.Token); }
        catch (OperationCanceledException) { return new OwnerReply(false, "owner_action_outcome_pending",
            new { request.Action, Confirmed = false },
            "请求已发送，但等待结果超时；不代表操作已完成或已取消。读取同一后台status/pending，勿重复提交或建立新身份。"); }
    }

    /// <summary>
    /// Each frame is a 4-byte length in machine byte order followed by the UTF-8 JSON body; Read
    /// expects exactly this layout.
    /// </summary>
    internal static async Task Write<T>(Stream stream, T value, CancellationToken ct)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(value, NodeJson.Options);
        if (bytes.Length > 64 * 1024) throw new IOException("owner_message_limit");
        await stream.WriteAsync(BitConverter.GetBytes(bytes.Length), ct);
        await stream.WriteAsync(bytes, ct);
        await stream.FlushAsync(ct);
    }

    internal static async Task<T> Read<T>(Stream stream, CancellationToken ct)
    {
        byte[] header = new byte[4];
        await stream.ReadExactlyAsync(header, ct);
        int length = BitConverter.ToInt32(header);
        // Zero, negative and over-64 KiB lengths are rejected before the buffer is allocated:
        // 65536 passes, 65537 fails. A stream that ends early makes ReadExactlyAsync throw an
        // IOException.
        if (length is < 1 or > 64 * 1024) throw new IOException("owner_message_limit");
        byte[] bytes = new byte[length];
        await stream.ReadExactlyAsync(bytes, ct);
        return JsonSerializer.Deserialize<T>(bytes, NodeJson.Options) ?? throw new IOException("owner_message_invalid");
    }

    internal static async Task Serve(string root, Func<OwnerRequest, Task<OwnerReply>> handle, CancellationToken ct)
    {
        // Eight slots match the pipe's maximum instance count. A slot is taken before each new
        // instance and returned when that connection's handler finishes.
        using var slots = new SemaphoreSlim(8);
        while (!ct.IsCancellationRequested)
        {
            await slots.WaitAsync(ct);
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = new NamedPipeServerStream(PipeName(root), PipeDirection.InOut, 8,
                    PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(ct);
                // The connection is handed off without awaiting, so listening resumes at once.
                // Clearing pipe keeps the catch blocks from disposing a stream that Handle now
                // owns.
                _ = Handle(pipe);
                pipe = null;
            }
            catch (IOException)
            {
                if (pipe is not null) await pipe.DisposeAsync();
                // An IO error frees the slot and retries after 100 ms. Any other exception,
                // including cancellation, frees the slot and ends Serve.
                slots.Release(); await Task.Delay(100, ct);
            }
            catch
            {
                if (pipe is not null) await pipe.DisposeAsync();
                slots.Release(); throw;
            }
        }

        async Task Handle(NamedPipeServerStream connection)
        {
            await using var owned = connection;
            // Transport, timeout and malformed-JSON errors drop the connection without a reply.
            // The 90-second limit covers reading and writing only; the handler gets no token.
            // Releasing the slot ignores ObjectDisposedException, because Serve may already have
            // disposed the semaphore.
            try
            {
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
                limit.CancelAfter(TimeSpan.FromSeconds(90));
                OwnerRequest request = await Read<OwnerRequest>(connection, limit.Token);
                OwnerReply reply = await handle(request);
                await Write(connection, reply, limit.Token);
            }
            catch (IOException) { }
            catch (OperationCanceledException) { }
            catch (JsonException) { }
            finally { try { slots.Release(); } catch (ObjectDisposedException) { } }
        }
    }

    internal static int Print(OwnerReply reply)
    {
        using var output = Console.OpenStandardOutput();
        output.Write(JsonSerializer.SerializeToUtf8Bytes(reply, NodeJson.Options));
        output.WriteByte((byte)'\n'); output.Flush();
        return reply.Ok ? 0 : 2;
    }

    /// <summary>
    /// Reads the arguments after the command word as name/value pairs. For example,
    /// ["install","--data-root","D:\Node"] gives one entry. A missing value, a name not in allowed
    /// (compared ordinally) or a repeated name throws.
    /// </summary>
    internal static Dictionary<string, string> Flags(string[] args, params string[] allowed)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int index = 1; index < args.Length; index += 2)
        {
            if (index + 1 >= args.Length || !allowed.Contains(args[index]) || !result.TryAdd(args[index], args[index + 1]))
                throw new IOException("invalid_fixed_command");
        }
        return result;
    }
}
