/*
 * Describes and checks the native Codex host: a kind label, a policy digest hashed from a fixed
 * policy string, and a check that an executable path is a fully qualified, non-UNC codex.exe whose
 * SHA-256 matches a pinned hash.
 */
using System.Security.Cryptography;
using System.Text;

namespace CalbeNix.Node;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class NativeCodexHost
{
    public const string Kind = "native_codex_no_environment";
    /// <summary>
    /// Computed once; any change to the policy text changes the digest.
    /// </summary>
    public static string PolicyDigest { get; } = Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(
            "pelnoro-native-codex-v1;host=0.133.0;execution-environments=[];" +
            "no-shell-files-browser-apps-mcp;server-authority-requests=deny;" +
            "model=host-configured"))).ToLowerInvariant();

    public static void ValidateExecutable(string executable)
    {
        const string expected =
            "ac1462d39b8f2ecdb24e37c752b45b1765ae9d3bbd0eb1d0e086ee28d7834b84";
        // Any failed condition throws the same mismatch fault.
        if (!Path.IsPathFullyQualified(executable) ||
            executable.StartsWith(@"\\", StringComparison.Ordinal) ||
            !File.Exists(executable) ||
            !Path.GetFileName(executable).Equals(
                "codex.exe", StringComparison.OrdinalIgnoreCase) ||
            !Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(executable)))
                .Equals(expected, StringComparison.OrdinalIgnoreCase))
        {
            throw CodexAppServerTransport.Fault("codex_executable_mismatch");
        }
    }
}
