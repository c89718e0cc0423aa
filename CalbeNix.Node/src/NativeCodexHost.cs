/*
 * Pins the Codex host identity. PolicyDigest is the lowercase SHA-256 hex of a fixed policy
 * string. ValidateExecutable accepts a codex.exe only at a fully qualified local path whose bytes
 * hash to one expected SHA-256 value.
 */
using CalbeNix.Skills;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace CalbeNix.Node;

/// <summary>The checksum-verified pinned Codex identity.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class NativeCodexHost
{
    public const string Kind = "native_codex_no_environment";
    /// <summary>
    /// Computed once, when the type is initialized, and is 64 lowercase hex characters.
    /// </summary>
    public static string PolicyDigest { get; } = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        "pelnoro-native-codex-v1;host=0.133.0;execution-environments=[];" +
        "no-shell-files-browser-apps-mcp;server-authority-requests=deny;model=host-configured")))
        .ToLowerInvariant();

    public static void ValidateExecutable(string executable)
    {
        // The file is read and hashed only after the path, non-UNC and file-name checks pass;
        // every failure raises the same codex_executable_mismatch fault.
        if (!Path.IsPathFullyQualified(executable) || executable.StartsWith(@"\\", StringComparison.Ordinal) ||
            !File.Exists(executable) || !Path.GetFileName(executable).Equals("codex.exe", StringComparison.OrdinalIgnoreCase) ||
            !Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(executable)))
                .Equals("ac1462d39b8f2ecdb24e37c752b45b1765ae9d3bbd0eb1d0e086ee28d7834b84",
                    StringComparison.OrdinalIgnoreCase))
            throw CodexAppServerTransport.Fault("codex_executable_mismatch");
    }
}
