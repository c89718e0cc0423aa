/*
 * Keeps one DPAPI blob per node id for local bridge bindings. Both the file name and the
 * protection purpose carry the node id, so read, write and remove all reach the same file.
 */
using System.Text.Json;

namespace CalbeNix.Node;

/// <summary>The local bridge's site bindings, one DPAPI blob per node id.</summary>
public sealed partial class PrivateNodeRoot
{
    internal LocalBridgeDaemon.Binding? ReadLocalBridgeBinding(string nodeId)
    {
        var path = PathOf("local-bridge/" + Id(nodeId) + ".bin");
        if (!File.Exists(path)) return null;
        // Because the purpose includes the node id, a blob copied under another node's name fails
        // to unprotect here.
        var plain = For("local-bridge:" + nodeId).Unprotect(ReadLimited(path, 64 * 1024));
        try { return JsonSerializer.Deserialize<LocalBridgeDaemon.Binding>(plain, NodeJson.Options) ?? throw Unavailable(); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>
    /// The path and purpose both come from binding.NodeId, so a later read with that id opens this
    /// blob.
    /// </summary>
    internal void WriteLocalBridgeBinding(LocalBridgeDaemon.Binding binding) =>
        WriteReplace(PathOf("local-bridge/" + Id(binding.NodeId) + ".bin"),
            For("local-bridge:" + binding.NodeId).Protect(JsonSerializer.SerializeToUtf8Bytes(binding, NodeJson.Options)));

    internal void RemoveLocalBridgeBinding(string nodeId) => File.Delete(PathOf("local-bridge/" + Id(nodeId) + ".bin"));
}
