using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace CalbeNix.Node;

/// <summary>
/// BouncyCastle (NodeIdentityKey's P-256, since Wine's CNG has no elliptic curves) rides inside
/// CalbeNix.Node.dll as an embedded resource, because the owner's tray package names no separate
/// BouncyCastle file; the runtime loads it from there when it first asks for the assembly.
/// </summary>
static class BouncyCastleResource
{
    [ModuleInitializer]
    internal static void Register() => AssemblyLoadContext.Default.Resolving += (context, name) =>
    {
        if (name.Name != "BouncyCastle.Cryptography") return null;
        using var stream = typeof(BouncyCastleResource).Assembly.GetManifestResourceStream("BouncyCastle.Cryptography.dll");
        return stream is null ? null : context.LoadFromStream(stream);
    };
}
