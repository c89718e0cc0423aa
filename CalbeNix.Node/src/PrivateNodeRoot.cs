using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace CalbeNix.Node;

/// <summary>
/// The node's data root: its identity (identity.json, public), the P-256 identity key and every
/// secret kept under Windows data protection for the current user (DPAPI), and the plain state
/// documents beside them. Every file name goes through PathOf, so nothing reaches outside the root
/// or through a link.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed partial class PrivateNodeRoot
{
    public const string StorageProtectionLabel = "windows-dpapi-current-user";
    const string IdentityFile = "identity.json";
    const string KeyFile = "identity.key";
    const string OwnerSidFile = "owner.sid";
    const string RetiredFile = "recovery-retired.json";
    const string StopFile = "stop-request.txt";
    readonly string directory;

    public NodeIdentity Identity { get; }

    /// <summary>The Windows account (SID) that created this root; isolation plans are bound to it.</summary>
    public string IsolationOwnerSid { get; }

    PrivateNodeRoot(string directory, NodeIdentity identity, string ownerSid)
    {
        this.directory = directory;
        Identity = identity;
        IsolationOwnerSid = ownerSid;
    }

    /// <summary>
    /// Creates a new root in a missing or empty folder: fresh node and owner ids, a new P-256 key
    /// protected for the current Windows user. An existing root is never overwritten.
    /// </summary>
    public static PrivateNodeRoot Initialize(string dataRoot)
    {
        var path = RootPath(dataRoot);
        if (File.Exists(path) || Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any())
            throw new NodeFault(409, "data_root_not_empty", "数据目录已存在内容，不能覆盖原节点身份。", false, "选择一个新的空目录。");
        var (pkcs8, publicKeyPem) = NodeIdentityKey.Generate();
        var identity = new NodeIdentity("node-" + Guid.NewGuid().ToString("N"), "owner-" + Guid.NewGuid().ToString("N"),
            publicKeyPem, StorageProtectionLabel);
        try { return Create(path, identity, pkcs8); }
        finally { CryptographicOperations.ZeroMemory(pkcs8); }
    }

    /// <summary>Opens an initialized, active root; a damaged, foreign or retired root is refused.</summary>
    public static PrivateNodeRoot Open(string dataRoot)
    {
        var root = OpenForRecovery(dataRoot);
        root.RequireActiveIdentity();
        return root;
    }

    /// <summary>Opens a root even when it was retired by a recovery export, so the export can resume.</summary>
    public static PrivateNodeRoot OpenForRecovery(string dataRoot)
    {
        var path = RootPath(dataRoot);
        try
        {
            if (!Directory.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw Unavailable();
            var identityBytes = ReadLimited(Path.Combine(path, IdentityFile), 16 * 1024);
            var identity = JsonSerializer.Deserialize<NodeIdentity>(identityBytes, NodeJson.Options) ?? throw Unavailable();
            var sid = Encoding.ASCII.GetString(ReadLimited(Path.Combine(path, OwnerSidFile), 256));
            var root = new PrivateNodeRoot(path, identity, sid);
            // The protected key must open for this Windows user and match the public identity.
            var key = root.RecoveryKey();
            try { CheckKey(identity, key); }
            finally { CryptographicOperations.ZeroMemory(key); }
            return root;
        }
        catch (NodeFault) { throw; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or CryptographicException or ArgumentException or
            InvalidOperationException or InvalidCastException)
        { throw Unavailable(); }
    }

    /// <summary>Creates a staging root for an imported recovery package from its identity and key.</summary>
    internal static PrivateNodeRoot InitializeRecovery(string dataRoot, NodeIdentity identity, byte[] key)
    {
        CheckKey(identity, key);
        var path = RootPath(dataRoot);
        if (File.Exists(path) || Directory.Exists(path))
            throw new NodeFault(409, "recovery_target_exists", "迁移目标已存在。", false, "选择一个新的空目录。");
        return Create(path, identity, key);
    }

    /// <summary>
    /// The key must be a complete P-256 PKCS#8 key whose public key is exactly the identity's PEM,
    /// the ids must be their prefix plus 32 lowercase hex digits, and protection must be DPAPI.
    /// </summary>
    static void CheckKey(NodeIdentity identity, byte[] key)
    {
        if (NodeIdentityKey.PublicKeyPemOf(key) != identity.PublicKeyPem || !Generated(identity.NodeId, "node-") ||
            !Generated(identity.OwnerId, "owner-") || identity.StorageProtection != StorageProtectionLabel)
            throw new CryptographicException("Identity key does not match.");
    }

    static bool Generated(string text, string prefix) => text.StartsWith(prefix, StringComparison.Ordinal) &&
        text.Length == prefix.Length + 32 && text[prefix.Length..].All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    static PrivateNodeRoot Create(string path, NodeIdentity identity, byte[] pkcs8)
    {
        var sid = RecoveryOwnerSid;
        Directory.CreateDirectory(path);
        WriteNew(Path.Combine(path, KeyFile), ProtectedData.Protect(pkcs8, Entropy("identity-key", identity.NodeId), DataProtectionScope.CurrentUser));
        WriteNew(Path.Combine(path, OwnerSidFile), Encoding.ASCII.GetBytes(sid));
        // identity.json is written last: a folder without it is not a root and cannot be opened.
        WriteNew(Path.Combine(path, IdentityFile), JsonSerializer.SerializeToUtf8Bytes(identity, NodeJson.Options));
        return new PrivateNodeRoot(path, identity, sid);
    }

    /// <summary>
    /// Resolves a root-relative name ("a/b.json") to its full path. Only flat ASCII segments are
    /// allowed (letters, digits, '-', '.', '_'; no "." or ".."), and no existing part of the path
    /// may be a link or junction.
    /// </summary>
    public string PathOf(string relative)
    {
        if (string.IsNullOrEmpty(relative) || relative.Length > 240) throw PathDenied();
        var segments = relative.Split('/');
        if (segments.Any(s => s.Length == 0 || s is "." or ".." || s.EndsWith('.') ||
                s.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'))))
            throw PathDenied();
        var current = directory;
        foreach (var segment in segments)
        {
            current = Path.Combine(current, segment);
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw PathDenied();
        }
        return current;
    }

    /// <summary>Stores refuse a root whose identity was retired by a recovery export.</summary>
    public void RequireActiveIdentity()
    {
        if (RecoveryRetirementId is not null)
            throw new NodeFault(409, "node_identity_retired", "此节点身份已为迁移退役，原目录只保留供核对。", false, "在迁移目标上继续。");
        if (!File.Exists(Path.Combine(directory, IdentityFile)))
            throw Unavailable();
    }

    // ---- recovery ----

    public static string RecoveryOwnerSid =>
        WindowsIdentity.GetCurrent().User?.Value ?? throw new NodeFault(423, "owner_identity_unavailable", "无法核对当前 Windows 用户。");

    /// <summary>A fully qualified local path in normalized form; UNC and stream syntax are refused.</summary>
    public static string RecoveryPath(string path)
    {
        if (string.IsNullOrEmpty(path) || !Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal) ||
            path.Skip(2).Contains(':'))
            throw PathDenied();
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }

    /// <summary>Writes a file outside any root (a recovery package); an existing file is never replaced.</summary>
    public static void RecoveryWriteExternal(string path, byte[] bytes) => WriteNew(RecoveryPath(path), bytes);

    internal string RecoveryAbsolutePath => directory;

    /// <summary>The recovery id this root was retired for, or null while it is active.</summary>
    internal string? RecoveryRetirementId
    {
        get
        {
            var path = Path.Combine(directory, RetiredFile);
            if (!File.Exists(path)) return null;
            using var document = JsonDocument.Parse(ReadLimited(path, 4096));
            return document.RootElement.GetProperty("recovery_id").GetString() ?? throw Unavailable();
        }
    }

    /// <summary>Retires this identity for one recovery id; a second, different retirement is refused.</summary>
    internal void RetireForRecovery(string recoveryId)
    {
        var existing = RecoveryRetirementId;
        if (existing == recoveryId) return;
        if (existing is not null) throw new NodeFault(409, "recovery_review_changed", "此节点已为另一次迁移退役。");
        WriteNew(Path.Combine(directory, RetiredFile), JsonSerializer.SerializeToUtf8Bytes(new
        {
            recovery_id = recoveryId,
            retired_at = DateTimeOffset.UtcNow
        }, NodeJson.Options));
    }

    /// <summary>The identity key in PKCS#8 form; the caller zeroes it.</summary>
    internal byte[] RecoveryKey() =>
        ProtectedData.Unprotect(ReadLimited(Path.Combine(directory, KeyFile), 16 * 1024), Entropy("identity-key", Identity.NodeId),
            DataProtectionScope.CurrentUser);

    internal void RecoveryDirectory(string name) => Directory.CreateDirectory(PathOf(name));

    internal void RecoveryWrite(string name, byte[] bytes) => WriteNew(PathOf(name), bytes);

    // ---- plain documents ----

    public void StoreControlDocument(string name, byte[] bytes) => WriteReplace(PathOf(name), bytes);

    public void StoreBuyerDocument(string name, byte[] bytes) => WriteReplace(PathOf(name), bytes);

    public byte[] ReadBuyerDocument(string name, int maximum)
    {
        var path = PathOf(name);
        if (!File.Exists(path)) throw new NodeFault(404, "buyer_document_missing", "没有此本机购买记录。");
        return ReadLimited(path, maximum);
    }

    /// <summary>Card history entries are written once; a step is never rewritten.</summary>
    public void StoreCardHistory(string id, string step, byte[] bytes)
    {
        var path = PathOf("provider-card-history/" + id + "/" + step + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        WriteNew(path, bytes);
    }

    public void WriteLocalOwnerBootstrap(string name, byte[] bytes) => WriteReplace(PathOf(name), bytes);

    public void WriteH1Bootstrap(string address) => WriteReplace(PathOf("h1-bootstrap.txt"), Encoding.UTF8.GetBytes(address));

    public void StoreMediaBinding(NodeMediaBinding binding)
    {
        var path = PathOf("media-bindings/" + Id(binding.GrantId) + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        WriteNew(path, JsonSerializer.SerializeToUtf8Bytes(binding, NodeJson.Options));
    }

    public NodeMediaBinding ReadMediaBinding(string grantId)
    {
        var path = PathOf("media-bindings/" + Id(grantId) + ".json");
        if (!File.Exists(path)) throw new NodeFault(404, "media_binding_missing", "没有此媒体读取的来源绑定。");
        return JsonSerializer.Deserialize<NodeMediaBinding>(ReadLimited(path, 16 * 1024), NodeJson.Options) ?? throw Unavailable();
    }

    /// <summary>A stop request is a fresh random marker; a changed marker tells a running controller to stop.</summary>
    public void RequestNodeStop() => WriteReplace(PathOf(StopFile), Encoding.ASCII.GetBytes(Guid.NewGuid().ToString("N")));

    public string? ReadStopRequest()
    {
        var path = PathOf(StopFile);
        return File.Exists(path) ? Encoding.ASCII.GetString(ReadLimited(path, 64)) : null;
    }

    /// <summary>Writes the 43-character credential for one principal into its own delivery file.</summary>
    public string DeliverCredential(byte[] token)
    {
        var relative = "credential-delivery/" + Guid.NewGuid().ToString("N") + ".token";
        var path = PathOf(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        WriteNew(path, Encoding.ASCII.GetBytes(NodeConnectionProof.Encode(token)));
        return relative;
    }

    /// <summary>Removes files a stopped upscale run left in its work folder.</summary>
    public void SweepUpscaleWork()
    {
        var path = PathOf("upscale-work");
        if (!Directory.Exists(path)) return;
        foreach (var file in Directory.EnumerateFiles(path)) File.Delete(file);
    }

    public void StoreLocalEnrollmentReceipt()
    {
        var path = PathOf("directory/enrollment.receipt");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        WriteNew(path, JsonSerializer.SerializeToUtf8Bytes(new { owner_id = Identity.OwnerId, enrolled_at = DateTimeOffset.UtcNow }, NodeJson.Options));
    }

    /// <summary>
    /// The 64-hex key shared with the local directory's preview read bridge; made once and kept.
    /// Returns the key file's full path for the directory's settings.
    /// </summary>
    public string PrepareDirectoryPreviewBridge()
    {
        var path = PathOf("directory-preview.key");
        if (!File.Exists(path))
            WriteNew(path, Encoding.ASCII.GetBytes(Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant()));
        return path;
    }

    public byte[] ReadDirectoryPreviewSecret()
    {
        var path = PathOf("directory-preview.key");
        if (!File.Exists(path)) throw new NodeFault(409, "directory_preview_unavailable", "本机目录预览桥尚未准备。");
        var bytes = ReadLimited(path, 64);
        if (bytes.Length != 64) throw Unavailable();
        return bytes;
    }

    // ---- statics ----

    /// <summary>Opens the .dll beside an approved executable read-only after checking its hash, so it cannot change while held.</summary>
    public static FileStream PinAssembly(string executable, string sha256)
    {
        var path = Path.ChangeExtension(RecoveryPath(executable), ".dll");
        var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 ||
                !Convert.ToHexString(SHA256.HashData(file)).Equals(sha256, StringComparison.OrdinalIgnoreCase))
                throw new NodeFault(403, "connection_assembly_hash_mismatch", "连接程序组件与已批准的固定摘要不符。");
            file.Position = 0;
            return file;
        }
        catch { file.Dispose(); throw; }
    }

    /// <summary>The reference tool's data folder in full normalized form; it must exist.</summary>
    public static string NormalizeMediaReferenceRoot(string path)
    {
        var full = RecoveryPath(path);
        if (!Directory.Exists(full) || (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
            throw new NodeFault(422, "media_reference_root_invalid", "参考工具资料目录不存在或不是本机普通目录。");
        return full;
    }

    static string RootPath(string dataRoot)
    {
        if (string.IsNullOrEmpty(dataRoot) || !Path.IsPathFullyQualified(dataRoot) || dataRoot.StartsWith(@"\\", StringComparison.Ordinal) ||
            dataRoot.Skip(2).Contains(':'))
            throw new NodeFault(422, "invalid_data_root", "数据目录必须是完整的本机路径。", false, "使用完整的本机数据目录路径。");
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataRoot));
    }

    static string Id(string value) =>
        value is { Length: >= 1 and <= 100 } && char.IsAsciiLetterOrDigit(value[0]) &&
        value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_') ? value : throw PathDenied();

    static byte[] Entropy(string purpose, string nodeId) => Encoding.UTF8.GetBytes("PelnoRo node " + purpose + " v1\n" + nodeId);

    internal static byte[] ReadLimited(string path, int maximum)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > maximum) throw new NodeFault(413, "local_document_too_large", "本机文件超过大小限制。");
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        if (stream.ReadByte() != -1) throw Unavailable();
        return bytes;
    }

    /// <summary>Create-new only: an existing file is never replaced.</summary>
    static void WriteNew(string path, byte[] bytes)
    {
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(bytes);
        stream.Flush(flushToDisk: true);
    }

    /// <summary>Writes a sibling temporary file and moves it over the target, so readers see the old or the new bytes.</summary>
    static void WriteReplace(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            WriteNew(temporary, bytes);
            File.Move(temporary, path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    static NodeFault Unavailable() =>
        new(409, "node_root_unavailable", "节点数据目录不可用、已损坏或不属于当前 Windows 用户。", false, "保留数据目录，检查本次命令和测试结果。");

    static NodeFault PathDenied() => new(422, "local_path_invalid", "本机路径不符合数据目录规则。");
}
