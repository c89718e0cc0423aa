/*
 * Prints one fixed retired-status result as camel-case JSON to standard output and returns 1; the
 * arguments are never read, so every call gives identical output.
 */
using System.Text.Json;
using CalbeNix.Node;

namespace PelnoRo.Local;

internal static class ProviderInstallationEntry
{
    internal static int Run(string[] args)
    {
        Console.WriteLine(JsonSerializer.Serialize(new ProviderInstallationResult(
            "retired",
            false,
            "isolation_route_retired_r3",
            "旧大目录隔离安装路线已停用，等待定向恢复处置。不会创建账户、扫描私人目录或改权限。",
            false,
            false,
            null,
            null),
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }));
        // The nonzero exit code tells the caller that no installation was performed.
        return 1;
    }
}
