using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalbeNix.Shared;

namespace CalbeNix.Node;

/// <summary>
/// Secrets of the root, each protected by DPAPI for the current Windows user with its own purpose
/// as entropy, and every signature made with the node's identity key.
/// </summary>
public sealed partial class PrivateNodeRoot
{
    /// <summary>DPAPI (current user) for one purpose of this node; a blob made for another purpose or node does not open.</summary>
    public sealed class Protector
    {
        readonly byte[] entropy;
        internal Protector(byte[] entropy) => this.entropy = entropy;
        public byte[] Protect(byte[] plain) => ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser);
        public byte[] Unprotect(byte[] protectedBytes) => ProtectedData.Unprotect(protectedBytes, entropy, DataProtectionScope.CurrentUser);
    }

    Protector For(string purpose) => new(Entropy(purpose, Identity.NodeId));

    // ---- execution credentials ----

    public string ExecutionCredentialPath(string credentialRef) => PathOf("credentials/" + Id(credentialRef) + ".bin");

    /// <summary>Stores one credential under a new reference; a reference is never rewritten.</summary>
    public void StoreExecutionCredential(string credentialRef, ReadOnlySpan<char> secret)
    {
        if (secret.Length is < 1 or > 4096) throw new NodeFault(422, "execution_credential_invalid", "执行凭据为空或过长。");
        var path = ExecutionCredentialPath(credentialRef);
        var plain = Encoding.UTF8.GetBytes(secret.ToArray());
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            WriteNew(path, For("execution-credential:" + credentialRef).Protect(plain));
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>The stored credential as characters; the caller clears the array.</summary>
    public char[] ReadExecutionCredential(string credentialRef)
    {
        var path = ExecutionCredentialPath(credentialRef);
        if (!File.Exists(path)) throw new NodeFault(409, "execution_credential_unavailable", "已批准的执行凭据不存在。");
        var plain = For("execution-credential:" + credentialRef).Unprotect(ReadLimited(path, 64 * 1024));
        try { return Encoding.UTF8.GetChars(plain); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    // ---- values kept inside the node database ----

    public byte[] ProtectBrowserCredential(string credential)
    {
        var plain = Encoding.ASCII.GetBytes(credential);
        try { return For("browser-credential").Protect(plain); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    public string UnprotectBrowserCredential(byte[] protectedBytes)
    {
        var plain = For("browser-credential").Unprotect(protectedBytes);
        try { return Encoding.ASCII.GetString(plain); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    public byte[] ProtectClientInvitation(byte[] plain) => For("client-invitation").Protect(plain);

    public byte[] UnprotectClientInvitation(byte[] protectedBytes) => For("client-invitation").Unprotect(protectedBytes);

    /// <summary>The 32-byte HMAC key of local simulation events, made on first use; the caller zeroes it.</summary>
    public byte[] ReadSimulationEventKey()
    {
        var path = PathOf("simulation-event.key");
        var protector = For("simulation-event-key");
        if (!File.Exists(path))
        {
            var key = RandomNumberGenerator.GetBytes(32);
            try { WriteNew(path, protector.Protect(key)); }
            catch (IOException) when (File.Exists(path)) { }
            finally { CryptographicOperations.ZeroMemory(key); }
        }
        var value = protector.Unprotect(ReadLimited(path, 4096));
        if (value.Length != 32) throw Unavailable();
        return value;
    }

    // ---- local capability gate and local account vault ----

    public FileStream TakeLocalCapabilityGateLock() => TakeLock("local-capability-gate.lock", "local_capability_gate_busy");

    public byte[]? ReadLocalCapabilityGate()
    {
        var path = PathOf("local-capability-gate.bin");
        return File.Exists(path) ? For("local-capability-gate").Unprotect(ReadLimited(path, 16 * 1024 * 1024)) : null;
    }

    public void WriteLocalCapabilityGate(byte[] payload) =>
        WriteReplace(PathOf("local-capability-gate.bin"), For("local-capability-gate").Protect(payload));

    public FileStream LockLocalAccountVault() => TakeLock("local-account.lock", "local_account_busy");

    public Protector LocalAccountVaultProtector() => For("local-account-vault");

    public string LocalAccountVaultPath => PathOf("local-account.vault");

    /// <summary>Writes the already protected vault; without replace an existing vault is kept.</summary>
    public void WriteLocalAccountVaultFile(byte[] protectedBytes, bool replace)
    {
        if (replace) WriteReplace(LocalAccountVaultPath, protectedBytes);
        else WriteNew(LocalAccountVaultPath, protectedBytes);
    }

    public void DeleteLocalAccountVaultFile() => File.Delete(LocalAccountVaultPath);

    /// <summary>
    /// An exclusive cross-process lock file. A holder elsewhere is waited for up to five seconds,
    /// then the caller gets a 409.
    /// </summary>
    FileStream TakeLock(string name, string code)
    {
        var until = DateTimeOffset.UtcNow.AddSeconds(5);
        while (true)
        {
            try { return new FileStream(PathOf(name), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (DateTimeOffset.UtcNow < until) { Thread.Sleep(50); }
            catch (IOException) { throw new NodeFault(409, code, "另一个本机操作正在使用此资料。", true, "稍后再试。"); }
        }
    }

    // ---- relay operator ----

    /// <summary>Records the relay operator origin the local owner chose.</summary>
    public object SelectRelayOperatorForLocalOwner(string origin)
    {
        if (!RelayAddress.TryValidateOrigin(origin, out var validated))
            throw new NodeFault(422, "relay_operator_origin_invalid", "中继经营者地址必须是准确的 HTTPS 来源。");
        WriteReplace(PathOf("relay-operator.json"), JsonSerializer.SerializeToUtf8Bytes(new { origin = validated }, NodeJson.Options));
        return new { selected_origin = validated, selected = true };
    }

    public string SelectedRelayOrigin()
    {
        var path = PathOf("relay-operator.json");
        if (!File.Exists(path))
            throw new NodeFault(409, "relay_operator_not_selected", "尚未选择中继经营者。", false, "先运行 relay-operator-select。");
        using var document = JsonDocument.Parse(ReadLimited(path, 4096));
        var origin = document.RootElement.GetProperty("origin").GetString();
        return RelayAddress.TryValidateOrigin(origin, out var validated) ? validated : throw Unavailable();
    }

    // ---- signatures ----

    /// <summary>Signs bytes with the identity key: ES256, raw r||s (64 bytes).</summary>
    byte[] Sign(byte[] data)
    {
        var pkcs8 = RecoveryKey();
        try { return NodeIdentityKey.Sign(pkcs8, data); }
        finally { CryptographicOperations.ZeroMemory(pkcs8); }
    }

    /// <summary>
    /// Compact JWS: header holding exactly alg, kid and typ, the payload bytes as given, and an
    /// ES256 signature, each part unpadded base64url.
    /// </summary>
    string Jws(string type, string keyId, byte[] payload)
    {
        var header = NodeConnectionProof.Encode(JsonSerializer.SerializeToUtf8Bytes(new { alg = "ES256", kid = keyId, typ = type }));
        var input = header + "." + NodeConnectionProof.Encode(payload);
        return input + "." + NodeConnectionProof.Encode(Sign(Encoding.ASCII.GetBytes(input)));
    }

    /// <summary>Signs a connection binding (serialized with an empty BindingJws) as issued by this node.</summary>
    internal string SignEndpointBinding(byte[] unsignedBinding) => Jws("osn-endpoint-binding+jws", Identity.NodeId, unsignedBinding);

    public NodeIdentityProof CreateNodeIdentityProof(string nonce, string baseUrl)
    {
        if (!NodeConnectionProof.IsNonce(nonce)) throw new NodeFault(422, "invalid_identity_challenge", "身份核对需要准确的本次随机数。");
        return new NodeIdentityProof(Identity.NodeId, nonce, baseUrl, Identity.PublicKeyPem,
            NodeConnectionProof.Encode(Sign(NodeConnectionProof.IdentityPayload(Identity.NodeId, nonce, baseUrl))));
    }

    /// <summary>
    /// Bearer token for one directory write as the enrolled publisher (the owner id): bound to the
    /// method, the exact URL and the body's SHA-256, valid for 60 seconds, with a fresh jti.
    /// </summary>
    public string SignDirectoryRequest(string method, string url, byte[] body)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return Jws("JWT", Identity.OwnerId, JsonSerializer.SerializeToUtf8Bytes(new
        {
            iss = Identity.OwnerId, jti = Guid.NewGuid().ToString("N"), aud = url, iat = now, exp = now + 60, method,
            body_sha256 = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant()
        }));
    }

    /// <summary>Proof for a directory publisher enrollment challenge, signed by the owner's key.</summary>
    public string SignEnrollmentProof(string directory, string challengeId) =>
        Jws("osn-publisher-enrollment+jws", Identity.OwnerId, JsonSerializer.SerializeToUtf8Bytes(new
        {
            purpose = "publisher-enrollment", directory, publisher_id = Identity.OwnerId, challenge_id = challengeId
        }, NodeJson.Options));
}
