/*
 * Reports the isolation install route as retired through a fixed failed result, whatever input it
 * gets.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace CalbeNix.Node;

/// <summary>
/// The problem path and protection diagnostic are omitted from JSON output when null.
/// </summary>
public sealed record ProviderInstallationResult(string Stage, bool Passed, string ErrorCode, string Message,
    bool ModelEnabled = false, bool ServicePublished = false,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition =
        System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        string? ProblemPath = null,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition =
        System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        ProviderProtectionDiagnostic? ProtectionDiagnostic = null);

/// <summary>
///     The old whole-folder route is retired. This type no longer grants, repairs,
///     starts, or publishes any adapter launch; it only reports the retired status.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class ProviderInstallation
{
    /// <summary>
    /// The setup argument is ignored; each call builds a new failed result whose optional flags
    /// stay false and whose nullable members stay null.
    /// </summary>
    public static ProviderInstallationResult Status(ProviderIsolationSetup setup)
        => new("retired", false, "isolation_route_retired_r3",
            "旧大目录隔离安装路线已停用，等待定向恢复处置。历史ready不是当前可用许可。");

    /// <summary>
    /// Neither the digest nor the elevation callback is used; the callback is never invoked, and
    /// the returned task is already complete.
    /// </summary>
    public static Task<ProviderInstallationResult> InstallApprovedAsync(ProviderIsolationSetup setup,
        string approvedDigest, Func<ProviderIsolationPlan, Task<int>> runElevated)
        => Task.FromResult(Status(setup));

}
