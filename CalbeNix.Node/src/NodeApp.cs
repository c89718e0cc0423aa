/*
 * Builds and opens node recovery packages: an uncompressed ZIP holding a signed JSON manifest, its
 * signature, the node's PKCS#8 identity key and the node.db and objects/ files the manifest lists.
 * Create checks the key against the identity, sorts and limits the files, signs a prefixed copy of
 * the serialized manifest and writes the entries. Read reverses those steps and returns a
 * RecoveryContent. Each rejection becomes the same 422 fault from Invalid. Key and file buffers
 * are zeroed when Read fails, and RecoveryContent zeroes them on Dispose, so its owner must
 * dispose it.
 */
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Data.Sqlite;
using Microsoft.Win32.SafeHandles;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Threading.RateLimiting;
namespace CalbeNix.Node;
sealed record RecoveryFile(string Name, long Bytes, string Sha256, bool ReadOnly);
sealed record RecoveryManifest(int Schema, string Policy, string RecoveryId, NodeIdentity Identity, string BudgetDigest, RecoveryFile[] Files);
/// <summary>
/// Owns the key and file buffers it is given; Dispose overwrites them in place, so they must not be
/// used afterwards.
/// </summary>
sealed class RecoveryContent : IDisposable
{
    public RecoveryContent(RecoveryManifest manifest, byte[] key, Dictionary<string, byte[]> files) { Manifest = manifest; Key = key; Files = files; }
    internal RecoveryManifest Manifest { get; }
    internal byte[] Key { get; }
    internal Dictionary<string, byte[]> Files { get; }
    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(Key);
        foreach (var bytes in Files.Values) CryptographicOperations.ZeroMemory(bytes);
    }
}
static class NodeRecoveryArchive
{
    internal const string Policy = "node-owner-controlled-move-v1";
    /// <summary>
    /// 192 MiB (192 × 1024 × 1024) is the limit on the summed lengths of the listed files; the
    /// three fixed entries are not counted.
    /// </summary>
    internal const long MaximumDataBytes = 201326592;
    internal const int MaximumFiles = 2048;
    static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, PropertyNameCaseInsensitive = false, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 10 };
    internal static string Hash(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    /// <summary>
    /// Every check in this class throws this one fault, so callers get the same code and message
    /// whichever check failed.
    /// </summary>
    internal static NodeFault Invalid() => new(422, "recovery_package_invalid", "恢复包、口令或身份绑定无效；没有覆盖原资料。", false, "修正请求后再试。", null);
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, "node.db" passes on its own. Any other name needs
    /// "objects/" plus 1 to 172 characters drawn from ASCII letters, digits, '-', '.' and '_'. For
    /// example "objects/ab.c" passes, while "objects/a/b" (a slash) and "objects/x." (a trailing
    /// dot) fail.
    /// </summary>
    internal static bool Allowed(string name) => name == "node.db" || name.StartsWith("objects/", StringComparison.Ordinal) && name.Length <= 180 && name[8..].Length > 0 && name[8..].All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_') && !name.EndsWith('.') && !name.Contains("..", StringComparison.Ordinal);
    /// <summary>
    /// The signature covers this fixed ASCII prefix, including its NUL terminator, followed by the
    /// exact manifest bytes. Create and Read must build it the same way, or verification fails.
    /// </summary>
    static byte[] SignaturePayload(byte[] bytes) => Encoding.ASCII.GetBytes("PELNORO recovery manifest v1\0").Concat(bytes).ToArray();
    internal static void CheckKey(NodeIdentity identity, byte[] key)
    {
        // The key is read in managed code (NodeIdentityKey), as the node made it, so the check also
        // runs where CNG has no elliptic curves (Wine).
        string publicKeyPem;
        try { publicKeyPem = NodeIdentityKey.PublicKeyPemOf(key); }
        catch (Exception ex) when (ex is CryptographicException or IOException or ArgumentException or InvalidCastException) { throw Invalid(); }
        // The key must produce the identity's public key PEM. Both ids must also be freshly
        // generated, and storage protection must be exactly this value.
        if (publicKeyPem != identity.PublicKeyPem || !Generated(identity.NodeId, "node-") || !Generated(identity.OwnerId, "owner-") || identity.StorageProtection != "windows-dpapi-current-user") throw Invalid();
    }
    /// <summary>
    /// Accepts the prefix followed by exactly 32 lowercase hex digits. For "node-" that means 37
    /// characters, and uppercase digits fail.
    /// </summary>
    static bool Generated(string text, string prefix) => text.StartsWith(prefix, StringComparison.Ordinal) && text.Length == prefix.Length + 32 && text[prefix.Length..].All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    internal static byte[] Create(string recoveryId, NodeIdentity identity, string budget, byte[] key, Dictionary<string, (byte[] Bytes, bool ReadOnly)> files)
    {
        CheckKey(identity, key);
        // Ordinal sorting fixes the manifest order, so the same file set always serializes to the
        // same signed bytes.
        var entries = files.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => new RecoveryFile(p.Key, p.Value.Bytes.Length, Hash(p.Value.Bytes), p.Value.ReadOnly)).ToArray();
        if (!entries.Any(f => f.Name == "node.db") || entries.Length > MaximumFiles || entries.Any(f => !Allowed(f.Name)) || entries.Sum(f => f.Bytes) > MaximumDataBytes) throw Invalid();
        var manifest = new RecoveryManifest(1, Policy, recoveryId, identity, budget, entries); var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest, Options);
        var signaturePayload = SignaturePayload(manifestBytes); byte[] signature;
        try { signature = NodeIdentityKey.Sign(key, signaturePayload); }
        finally { CryptographicOperations.ZeroMemory(signaturePayload); }
        using var raw = new MemoryStream(); try
        {
            // leaveOpen is true so that raw stays readable after the archive's central directory
            // is written when the using block ends.
            using (var zip = new ZipArchive(raw, ZipArchiveMode.Create, true))
            {
                void Add(string name, byte[] bytes) { using var stream = zip.CreateEntry(name, CompressionLevel.NoCompression).Open(); stream.Write(bytes); }
                // The three fixed entries go first; Read locates entries by name, not by position.
                Add("manifest.json", manifestBytes); Add("manifest.signature", signature); Add("identity.pkcs8", key);
                foreach (var f in entries) Add(f.Name, files[f.Name].Bytes);
            }
            return raw.ToArray();
        }
        finally { if (raw.TryGetBuffer(out var buffer)) CryptographicOperations.ZeroMemory(buffer.AsSpan()); }
    }
    /// <summary>
    /// Opens a decrypted package: the entry set must be exactly the signed manifest's files plus
    /// manifest.json, manifest.signature and identity.pkcs8; the key must match the manifest's
    /// identity, the signature must verify with it, and every file must have its listed length and
    /// SHA-256.
    /// </summary>
    internal static RecoveryContent Read(byte[] package)
    {
        using var zip = new ZipArchive(new MemoryStream(package, false), ZipArchiveMode.Read);
        var archive = new ArchiveEntries { entries = new(StringComparer.Ordinal) };
        foreach (var entry in zip.Entries)
            if (entry.Length < 0 || !archive.entries.TryAdd(entry.FullName, entry)) throw Invalid();
        var manifestBytes = Read("manifest.json", 1024 * 1024, ref archive);
        RecoveryManifest manifest;
        try { manifest = JsonSerializer.Deserialize<RecoveryManifest>(manifestBytes, Options) ?? throw Invalid(); }
        catch (JsonException) { throw Invalid(); }
        // Names are distinct, every listed file is read later, and the count equals files plus the
        // three fixed entries. Together these leave no room for an unlisted extra entry.
        if (manifest.Schema != 1 || manifest.Policy != Policy || manifest.Identity is null || manifest.Files is null ||
            manifest.Files.Length > MaximumFiles || !manifest.Files.Any(f => f.Name == "node.db") ||
            manifest.Files.Any(f => f is null || !Allowed(f.Name) || f.Bytes < 0) || manifest.Files.Sum(f => f.Bytes) > MaximumDataBytes ||
            manifest.Files.Select(f => f.Name).Distinct(StringComparer.Ordinal).Count() != manifest.Files.Length ||
            archive.entries.Count != manifest.Files.Length + 3) throw Invalid();
        // The 64-byte read limit only caps allocation; the exact length is required when the
        // signature is verified.
        var signature = Read("manifest.signature", 64, ref archive);
        var key = Read("identity.pkcs8", 4096, ref archive);
        var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        var ok = false;
        try
        {
            CheckKey(manifest.Identity, key);
            {
                var payload = SignaturePayload(manifestBytes);
                if (signature.Length != 64 || !NodeIdentityKey.Verify(manifest.Identity.PublicKeyPem, payload, signature))
                    throw Invalid();
            }
            foreach (var file in manifest.Files)
            {
                // The manifest's declared length also caps the read, so an entry larger than
                // listed is rejected before anything is allocated.
                var bytes = Read(file.Name, file.Bytes, ref archive);
                files.Add(file.Name, bytes);
                if (bytes.Length != file.Bytes || Hash(bytes) != file.Sha256) throw Invalid();
            }
            ok = true;
            return new RecoveryContent(manifest, key, files);
        }
        catch (CryptographicException) { throw Invalid(); }
        finally
        {
            // ok is set only just before the return, so any exception wipes whatever key and file
            // bytes were already read.
            if (!ok)
            {
                CryptographicOperations.ZeroMemory(key);
                foreach (var bytes in files.Values) CryptographicOperations.ZeroMemory(bytes);
            }
        }
    }
    static byte[] Read(string name, long maximum, ref ArchiveEntries archive)
    {
        // The length limit is checked against the entry's recorded size before the buffer is
        // allocated. The checked cast throws rather than wraps for sizes beyond int.
        if (!archive.entries.TryGetValue(name, out var e) || e.Length > maximum) throw Invalid();
        var bytes = new byte[checked((int)e.Length)]; var ok = false;
        // After the declared length is filled, any further byte from the decompressed stream means
        // the content is longer than recorded, and the package is rejected.
        try { using (var stream = e.Open()) { stream.ReadExactly(bytes); if (stream.ReadByte() != -1) throw Invalid(); } ok = true; return bytes; }
        finally { if (!ok) CryptographicOperations.ZeroMemory(bytes); }
    }
    /// <summary>
    /// Holds the name-to-entry map that Read(package) builds and passes by ref to each entry read.
    /// </summary>
    struct ArchiveEntries
    {
        public Dictionary<string, ZipArchiveEntry> entries;
    }
}
