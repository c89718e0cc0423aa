using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace DaldeLio;

/// <summary>
/// One token group: its SID and the SE_GROUP_* attribute bits the token carries for it.
/// </summary>
public sealed record ServerTrialTokenGroup(string Sid, uint Attributes);

/// <summary>
/// The effective rights of one token: its groups and privileges, and the maximum access it is
/// granted by a security descriptor, as the kernel's AccessCheck computes it.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ServerTrialWindowsAccess : IDisposable
{
    private const uint MAXIMUM_ALLOWED = 0x02000000;
    private const uint ReadMask = 0x120089, WriteMask = 0xD0156, AllMask = 0x1F01FF;
    [StructLayout(LayoutKind.Sequential)] private struct GENERIC_MAPPING { public uint Read, Write, Execute, All; }
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool DuplicateTokenEx(SafeAccessTokenHandle token, uint access, IntPtr attributes, int level, int type, out SafeAccessTokenHandle duplicate);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool AccessCheck(byte[] descriptor, SafeAccessTokenHandle token, uint desired, ref GENERIC_MAPPING mapping, byte[] privileges, ref int privilegesLength, out uint granted, out bool status);
    private readonly SafeAccessTokenHandle identification;
    internal ServerTrialTokenGroup[] Groups { get; }
    internal string[] Privileges { get; }

    /// <summary>
    /// The token is duplicated at identification level, so the copy can be checked against
    /// descriptors but never used to act.
    /// </summary>
    public ServerTrialWindowsAccess(SafeAccessTokenHandle token)
    {
        if (!DuplicateTokenEx(token, CaptureWorkerNative.TOKEN_QUERY | CaptureWorkerNative.TOKEN_DUPLICATE, IntPtr.Zero, 1, 2, out identification)) throw CaptureWorkerNative.Fail("server_trial_token_duplicate");
        Groups = CaptureWorkerNative.Groups(token);
        Privileges = [.. CaptureWorkerNative.Privileges(token).Select(p => p.Name).Order(StringComparer.Ordinal)];
    }

    internal uint MaximumAllowed(byte[] descriptor)
    {
        var mapping = new GENERIC_MAPPING { Read = ReadMask, Write = 0x120116, Execute = 0x1200A0, All = AllMask };
        var privileges = new byte[256]; var length = privileges.Length;
        if (!AccessCheck(descriptor, identification, MAXIMUM_ALLOWED, ref mapping, privileges, ref length, out var granted, out var status)) throw CaptureWorkerNative.Fail("server_trial_access_check");
        return status ? granted : 0;
    }

    /// <summary>
    /// Code and read-only paths must be readable and not writable, work paths readable and
    /// writable without owner or DACL rights, and production, ancestor and credential paths give no
    /// write rights; credential paths give no rights at all.
    /// </summary>
    private static (uint Required, uint Forbidden) Role(string role) => role switch
    {
        "code" or "readonly" => (ReadMask, WriteMask),
        "work" => (ReadMask | 0x6, 0xC0000),
        "production" or "ancestor" => (0, WriteMask),
        "credential" => (0, AllMask),
        _ => throw new ApiFault(403, "server_trial_access_role", "Unknown fixed access role.")
    };

    internal static void CheckPath(Func<uint> proof, string path, string role, string code, string source)
    {
        var (required, forbidden) = Role(role); var granted = proof();
        if ((granted & required) != required || (granted & forbidden) != 0)
            throw CaptureAccessDiagnostic.Attach(new ApiFault(403, code, "A fixed path grants rights outside its role."), path, role, required, forbidden, granted, "effective_rights_outside_role", source);
    }

    /// <summary>
    /// Artifact files and folders are all code: readable by the trial account and never writable.
    /// </summary>
    internal static string ArtifactRole(string path, bool directory) => "code";

    /// <summary>
    /// A token holding any privilege that can bypass file security, act as another account or
    /// load code into the kernel is refused.
    /// </summary>
    internal static void CheckPrivileges(string[] privileges) => ServerLandingTrialContract.Need(!privileges.Any(p => p is "SeDebugPrivilege" or "SeTcbPrivilege" or "SeBackupPrivilege"
        or "SeRestorePrivilege" or "SeTakeOwnershipPrivilege" or "SeLoadDriverPrivilege" or "SeImpersonatePrivilege" or "SeAssignPrimaryTokenPrivilege"
        or "SeCreateTokenPrivilege" or "SeSecurityPrivilege" or "SeManageVolumePrivilege" or "SeRelabelPrivilege" or "SeSystemEnvironmentPrivilege"), "server_trial_privileged_or_service_identity");

    public void Dispose() => identification.Dispose();
}
