/*
 * Runs four console recovery commands and seals recovery data with a passphrase. TryRun recognizes
 * the command and Parse checks its exact flag set. Export and import then require a real
 * interactive console and compare the supplied review digest with a freshly computed one. They
 * also make the owner retype the node ID before calling NodeRecovery. Passphrases are read key by
 * key into char arrays that are wiped in finally blocks. A separate envelope type writes a 68-byte
 * header, the AES-GCM ciphertext and a 16-byte tag, with the key derived by PBKDF2-SHA256 from the
 * passphrase and a random salt.
 */
#pragma warning disable CA1416
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CalbeNix.Node;

[SupportedOSPlatform("windows")]
internal static class NodeRecoveryCommand
{
    /// <summary>
    /// Returns false, with exit left at 0, for any other first argument. For a recovery command it
    /// always returns true and sets exit to 2 on failure.
    /// </summary>
    internal static bool TryRun(string[] args, out int exit)
    {
        exit = 0;
        if (args is null || args.Length == 0 || args[0] is not ("recovery-review" or "recovery-export" or "recovery-review-import" or "recovery-import"))
        {
            return false;
        }
        try
        {
            var flags = Parse(args);
            switch (args[0])
            {
                case "recovery-review":
                    Write(NodeRecovery.ReviewExport(flags["--data-root"]));
                    break;
                case "recovery-export":
                    Export(flags);
                    break;
                case "recovery-review-import":
                    ReviewImport(flags);
                    break;
                // Only "recovery-import" reaches this branch, because the guard above admits just
                // four command names.
                default:
                    Import(flags);
                    break;
            }
        }
        catch (NodeFault fault)
        {
            // A NodeFault keeps its own code, while any other exception is reported under one
            // fixed code; the exception's message is not printed in either case.
            Write(new NodeError(fault.Code, "换机恢复操作未完成，原资料已保留。",
                false, "保留原目录与恢复包，核对本次命令、审阅摘要及本机确认后再试。", Guid.NewGuid().ToString("N")));
            exit = 2;
        }
        catch (Exception)
        {
            Write(new NodeError("recovery_operation_failed", "换机恢复操作未完成，原资料已保留。",
                false, "保留原目录与恢复包，检查本机结果；不要覆盖、删除或自动重复迁移。", Guid.NewGuid().ToString("N")));
            exit = 2;
        }
        return true;
    }

    private static Dictionary<string, string> Parse(string[] args)
    {
        // Each command takes a fixed flag set, and all of them are required. For example,
        // recovery-review-import needs exactly 1 + 2 × 2 = 5 arguments.
        string[] allowed = args[0] switch
        {
            "recovery-review" => ["--data-root"],
            "recovery-review-import" => ["--file", "--data-root"],
            _ => ["--data-root", "--file", "--review-digest"]
        };
        if (args.Length != 1 + allowed.Length * 2)
        {
            throw InvalidCommand();
        }
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int i = 1; i < args.Length; i += 2)
        {
            string name = args[i];
            string value = args[i + 1];
            // Rejects unknown names, blank values, values that start with "--" (a flag where a
            // value should be), control characters, and repeated flags through TryAdd.
            if (!allowed.Contains(name, StringComparer.Ordinal) || string.IsNullOrWhiteSpace(value)
                || value.StartsWith("--", StringComparison.Ordinal)
                || value.Any(char.IsControl) || !result.TryAdd(name, value))
            {
                throw InvalidCommand();
            }
        }
        // The digest must be 64 ASCII hex digits. RequireDigest later compares it ordinally, so
        // letter case must match the computed digest.
        if (allowed.Any(name => !result.ContainsKey(name)) || (result.TryGetValue("--review-digest", out string? digest)
            && (digest.Length != 64 || !digest.All(char.IsAsciiHexDigit))))
        {
            throw InvalidCommand();
        }
        return result;
    }

    private static void Export(IReadOnlyDictionary<string, string> flags)
    {
        // The digest is checked before any passphrase is typed, so a source that changed since
        // review aborts before a secret is entered.
        RequireInteractive();
        var review = NodeRecovery.ReviewExport(flags["--data-root"]);
        RequireDigest(review.ReviewDigest, flags["--review-digest"]);
        Write(review);
        Console.WriteLine("本次生成包含原节点身份与业务资料的口令加密恢复包，并按已确认的迁移规则停用源目录。目标恢复后默认暂停、断开，不自动接单。");
        Console.WriteLine("恢复口令只在此本机窗口输入，不放入聊天、命令参数或环境变量。请自行保管恢复包和口令。");
        char[] passphrase = ReadConfirmedPassphrase();
        try
        {
            // The node ID is confirmed after the passphrase is read and before the export runs.
            ConfirmNodeId(review.NodeId);
            Write(NodeRecovery.Export(flags["--data-root"], flags["--file"], passphrase, flags["--review-digest"]));
        }
        finally
        {
            Array.Clear(passphrase);
        }
    }

    private static void ReviewImport(IReadOnlyDictionary<string, string> flags)
    {
        RequireInteractive();
        Console.WriteLine("仅审阅此恢复包与指定新目录；不会因此恢复或启用节点。请输入恢复口令，输入不回显。");
        // Takes a single unconfirmed entry, since this command only reviews and restores nothing.
        char[] passphrase = ReadPassphrase();
        try
        {
            Write(NodeRecovery.ReviewImport(flags["--file"], flags["--data-root"], passphrase));
        }
        finally
        {
            Array.Clear(passphrase);
        }
    }

    private static void Import(IReadOnlyDictionary<string, string> flags)
    {
        RequireInteractive();
        Console.WriteLine("本次仅向全新保护目录恢复原节点身份与资料，不覆盖已有目录。恢复后默认暂停、断开；旧会话、临时连接和外部执行凭据不会自动启用。");
        Console.WriteLine("恢复口令只在此本机窗口输入，两次输入须完全相同；不要在聊天中提供。");
        char[] passphrase = ReadConfirmedPassphrase();
        try
        {
            // The package must be decrypted to build the review, so here the digest check comes
            // after the passphrase is entered, unlike in Export.
            var review = NodeRecovery.ReviewImport(flags["--file"], flags["--data-root"], passphrase);
            RequireDigest(review.ReviewDigest, flags["--review-digest"]);
            Write(review);
            ConfirmNodeId(review.NodeId);
            Write(NodeRecovery.Import(flags["--file"], flags["--data-root"], passphrase, flags["--review-digest"]));
        }
        finally
        {
            Array.Clear(passphrase);
        }
    }

    private static void RequireInteractive()
    {
        // Fails with 423 when either stream is redirected or the process is not interactive.
        if (Console.IsInputRedirected || Console.IsOutputRedirected || !Environment.UserInteractive)
        {
            throw new NodeFault(423, "recovery_owner_interactive_required", "恢复口令与迁移确认必须由机主在真实本机交互窗口输入。", false, "修正请求后再试。", null);
        }
    }

    private static void RequireDigest(string actual, string supplied)
    {
        if (!string.Equals(actual, supplied, StringComparison.Ordinal))
        {
            throw new NodeFault(409, "recovery_review_changed", "恢复审阅摘要已变化，请重新审阅后确认。", false, "修正请求后再试。", null);
        }
    }

    private static void ConfirmNodeId(string nodeId)
    {
        RequireInteractive();
        Console.WriteLine("核对上面的原节点编号。仅输入以下完整 Node ID 以确认本次操作；其他输入或空行取消（不要在这里输入口令）：");
        Console.WriteLine(nodeId);
        // ReadLine returns null at end of input, which never equals the node ID, so that case
        // cancels too.
        if (!string.Equals(Console.ReadLine(), nodeId, StringComparison.Ordinal))
        {
            throw Canceled();
        }
    }

    private static char[] ReadConfirmedPassphrase()
    {
        char[]? first = null; char[]? second = null;
        bool transferred = false;
        try
        {
            Console.WriteLine("输入恢复口令（12至1024个字符，不回显；Esc取消）：");
            first = ReadPassphrase();
            Console.WriteLine("再次输入同一恢复口令（不回显）：");
            second = ReadPassphrase();
            // Compares the two entries as raw UTF-16 bytes. FixedTimeEquals returns false when the
            // lengths differ.
            if (!CryptographicOperations.FixedTimeEquals(MemoryMarshal.AsBytes(first.AsSpan()), MemoryMarshal.AsBytes(second.AsSpan())))
            {
                throw new NodeFault(409, "recovery_passphrase_mismatch", "两次恢复口令不一致，未执行迁移。", false, "修正请求后再试。", null);
            }
            // Ownership of the first array passes to the caller only here. On a mismatch or a
            // cancel, the finally block wipes both arrays.
            transferred = true;
            return first;
        }
        finally
        {
            if (second is not null) { Array.Clear(second); }
            if (!transferred && first is not null) { Array.Clear(first); }
        }
    }

    private static char[] ReadPassphrase()
    {
        RequireInteractive();
        // The buffer holds the 1024-character maximum. On Enter, a copy trimmed to the typed
        // length is returned and the finally block wipes the buffer.
        char[] buffer = new char[1024];
        int length = 0;
        try
        {
            while (true)
            {
                var key = Console.ReadKey(true);
                if (key.Key == ConsoleKey.Escape) { throw Canceled(); }
                if (key.Key == ConsoleKey.Enter)
                {
                    if (length < 12) { throw InvalidPassphrase(); }
                    return buffer.AsSpan(0, length).ToArray();
                }
                // Backspace zeroes the removed character. For example, 13 characters followed by
                // one Backspace leaves 12, which Enter accepts.
                if (key.Key == ConsoleKey.Backspace) { if (length > 0) { buffer[--length] = '\0'; } continue; }
                // Keys with no character, such as arrows, are ignored. Control characters such as
                // Tab are rejected, and so is a 1025th character, rather than being truncated.
                if (key.KeyChar != '\0')
                {
                    if (char.IsControl(key.KeyChar) || length == buffer.Length) { throw InvalidPassphrase(); }
                    buffer[length++] = key.KeyChar;
                }
            }
        }
        finally { Array.Clear(buffer); Console.WriteLine(); }
    }

    private static void Write<T>(T metadata)
        => Console.WriteLine(JsonSerializer.Serialize(metadata, NodeJson.Options));

    private static NodeFault Canceled()
        => new(409, "recovery_operation_canceled", "本次换机恢复操作已取消。", false, "修正请求后再试。", null);
    private static NodeFault InvalidPassphrase()
        => new(422, "recovery_passphrase_invalid", "恢复口令须为12至1024个字符；不截断或改写输入。", false, "修正请求后再试。", null);
    private static NodeFault InvalidCommand()
        => new(400, "recovery_command_invalid",
            "恢复命令仅接受完整且不重复的 --data-root、--file、--review-digest 参数组合；口令不得放入参数。", false, "修正请求后再试。", null);
}

/// <summary>
/// Header layout: bytes 0–7 magic, 8–11 schema version, 12–15 iteration count, 16–23 payload
/// length, 24–55 salt, 56–67 nonce. The whole header is the GCM associated data, so changing any
/// header byte fails authentication.
/// </summary>
internal static class NodeRecoveryEnvelope
{
    /// <summary>
    /// 256 MiB is 268,435,456 bytes, which fits in int and so allows the cast in PayloadLength.
    /// </summary>
    internal const int MaximumPayloadBytes = 256 * 1024 * 1024;
    /// <summary>
    /// 8 + 4 + 4 + 8 + 32 + 12 = 68.
    /// </summary>
    internal const int HeaderLength = 68;
    internal const int TagLength = 16, Pbkdf2Iterations = 600_000;
    private const int SchemaVersion = 1;
    private const int KeyLength = 32;
    private const int SaltOffset = 24;
    private const int SaltLength = 32;
    private const int NonceOffset = 56;
    private const int NonceLength = 12;
    private static ReadOnlySpan<byte> Magic => "NNRECOV1"u8;
    /// <summary>
    /// Writes no byte-order mark, and throws on invalid UTF-16 such as a lone surrogate instead of
    /// substituting a character.
    /// </summary>
    private static readonly UTF8Encoding PasswordEncoding = new(false, true);

    internal static byte[] Encrypt(ReadOnlySpan<byte> cleartext, ReadOnlySpan<char> passphrase)
    {
        // Output size is the header, the cleartext and the tag. For example, 1000 bytes become 68
        // + 1000 + 16 = 1084.
        if (cleartext.Length > MaximumPayloadBytes) { throw Invalid(); }
        ValidatePassphrase(passphrase);
        Span<byte> key = stackalloc byte[KeyLength];
        byte[]? password = null; byte[]? result = null; bool complete = false;
        try
        {
            password = EncodePassword(passphrase);
            // Uninitialized memory is acceptable here because every byte is overwritten: the
            // header fields, salt, nonce, ciphertext and tag.
            result = GC.AllocateUninitializedArray<byte>(HeaderLength + cleartext.Length + TagLength);
            Span<byte> output = result; Span<byte> header = output[..HeaderLength];
            Magic.CopyTo(header);
            BinaryPrimitives.WriteUInt32LittleEndian(header[8..12], SchemaVersion);
            BinaryPrimitives.WriteUInt32LittleEndian(header[12..16], Pbkdf2Iterations);
            BinaryPrimitives.WriteUInt64LittleEndian(header[16..24], (ulong)cleartext.Length);
            RandomNumberGenerator.Fill(header.Slice(SaltOffset, SaltLength)); RandomNumberGenerator.Fill(header.Slice(NonceOffset, NonceLength));
            Rfc2898DeriveBytes.Pbkdf2(password, header.Slice(SaltOffset, SaltLength), key, Pbkdf2Iterations, HashAlgorithmName.SHA256);
            using var aes = new AesGcm(key, TagLength);
            // The header is complete before this call, so the authenticated associated data
            // matches exactly what is stored.
            aes.Encrypt(header.Slice(NonceOffset, NonceLength), cleartext, output.Slice(HeaderLength, cleartext.Length), output.Slice(HeaderLength + cleartext.Length, TagLength), header);
            complete = true;
            return result;
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException) { throw Invalid(); }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            if (password is not null) { CryptographicOperations.ZeroMemory(password); }
            // If anything fails, the partially written output is wiped before the fault
            // propagates.
            if (!complete && result is not null) { CryptographicOperations.ZeroMemory(result); }
        }
    }

    internal static byte[] Decrypt(ReadOnlySpan<byte> envelope, ReadOnlySpan<char> passphrase)
    {
        // The envelope structure is validated before the passphrase is checked or the costly key
        // derivation runs.
        int length = PayloadLength(envelope);
        ValidatePassphrase(passphrase);
        Span<byte> key = stackalloc byte[KeyLength];
        byte[]? password = null; byte[]? result = null; bool complete = false;
        try
        {
            password = EncodePassword(passphrase);
            var header = envelope[..HeaderLength];
            Rfc2898DeriveBytes.Pbkdf2(password, header.Slice(SaltOffset, SaltLength), key, Pbkdf2Iterations, HashAlgorithmName.SHA256);
            result = GC.AllocateUninitializedArray<byte>(length);
            using var aes = new AesGcm(key, TagLength);
            // A wrong passphrase and a tampered package both fail the tag check with a
            // CryptographicException. Both therefore surface as the same invalid-package fault.
            aes.Decrypt(header.Slice(NonceOffset, NonceLength), envelope.Slice(HeaderLength, length), envelope.Slice(HeaderLength + length, TagLength), result, header);
            complete = true;
            return result;
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException) { throw Invalid(); }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            if (password is not null) { CryptographicOperations.ZeroMemory(password); }
            if (!complete && result is not null) { CryptographicOperations.ZeroMemory(result); }
        }
    }

    private static int PayloadLength(ReadOnlySpan<byte> envelope)
    {
        // The iteration count must equal the constant, so envelopes written with any other count
        // are rejected.
        if (envelope.Length < HeaderLength + TagLength || !envelope[..8].SequenceEqual(Magic)
            || BinaryPrimitives.ReadUInt32LittleEndian(envelope[8..12]) != SchemaVersion
            || BinaryPrimitives.ReadUInt32LittleEndian(envelope[12..16]) != Pbkdf2Iterations) { throw Invalid(); }
        ulong payload = BinaryPrimitives.ReadUInt64LittleEndian(envelope[16..24]);
        // The arithmetic is done in ulong, so a huge declared length cannot overflow. The total
        // must match exactly, which leaves no trailing or missing bytes.
        if (payload > MaximumPayloadBytes || (ulong)envelope.Length != HeaderLength + payload + TagLength) { throw Invalid(); }
        return (int)payload;
    }
    internal static void ValidatePassphrase(ReadOnlySpan<char> passphrase)
    {
        int length = passphrase.Length;
        // Length counts UTF-16 code units, not characters as displayed, so a surrogate pair counts
        // as two.
        if (length < 12 || length > 1024) { throw Invalid(); }
        // The count is discarded; the call only forces the strict encoder to reject invalid
        // UTF-16.
        try { PasswordEncoding.GetByteCount(passphrase); }
        catch (EncoderFallbackException) { throw Invalid(); }
    }
    private static byte[] EncodePassword(ReadOnlySpan<char> passphrase)
    {
        // The array is sized exactly, so zeroing it wipes every encoded byte.
        var result = new byte[PasswordEncoding.GetByteCount(passphrase)];
        try { PasswordEncoding.GetBytes(passphrase, result); return result; }
        catch { CryptographicOperations.ZeroMemory(result); throw; }
    }
    /// <summary>
    /// Every envelope error maps to this single fault, so callers cannot tell a bad format from a
    /// wrong passphrase.
    /// </summary>
    private static NodeFault Invalid() => new(422, "recovery_package_invalid", "恢复包或恢复口令无效，未返回解密资料。",
        false, "核对原恢复包与恢复口令后再试。", null);
}
