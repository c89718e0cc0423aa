/*
 * Stores the H1 connector binding as one DPAPI blob under the root. Writing serializes it to JSON
 * and protects it with the "h1-binding" purpose. Reading reverses this and zeroes the plain bytes
 * afterwards.
 */
using System.Runtime.Versioning;
using System.Text.Json;

namespace CalbeNix.Node;

/// <summary>Bindings that carry site tokens, kept under DPAPI like the other secrets of the root.</summary>
public sealed partial class PrivateNodeRoot
{
    public H1ConnectorBinding? ReadH1Binding()
    {
        var path = PathOf("h1-binding.bin");
        if (!File.Exists(path)) return null;
        var plain = For("h1-binding").Unprotect(ReadLimited(path, 64 * 1024));
        // A blob holding JSON null throws Unavailable, so null from this method only ever means
        // the file is absent.
        try { return JsonSerializer.Deserialize<H1ConnectorBinding>(plain, NodeJson.Options) ?? throw Unavailable(); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain); }
    }

    public void WriteH1Binding(H1ConnectorBinding binding) =>
        WriteReplace(PathOf("h1-binding.bin"), For("h1-binding").Protect(JsonSerializer.SerializeToUtf8Bytes(binding, NodeJson.Options)));
}
