/*
 * Reads identity and process facts through Win32, LSA and ntdll calls and turns them into managed
 * records. Query is the shared step: it copies one token information class into an unmanaged
 * buffer that Token, Privileges and Groups parse and then free. Observe opens a process, reads its
 * parent pid, image path, image hash and start time, then passes its token to Token.
 * RequireImpersonateEnabled reads the current token through Privileges. Any failed call throws the
 * ApiFault that Fail builds.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace DaldeLio;

/// <summary>
/// Native token and process observation for the capture manager and worker. Every failed call is a
/// 403 carrying its Win32 error, so no partial observation is ever returned.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class CaptureWorkerNative
{
    /// <summary>
    /// Token information class numbers passed as cls to GetTokenInformation through Query.
    /// </summary>
    internal const int TokenUser = 1, TokenGroups = 2, TokenPrivileges = 3, TokenType = 8, TokenStatistics = 10;
    internal const uint TOKEN_QUERY = 0x0008, TOKEN_DUPLICATE = 0x0002, PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    /// <summary>
    /// Attribute bit that RequireImpersonateEnabled tests on each privilege entry.
    /// </summary>
    internal const uint SE_PRIVILEGE_ENABLED = 0x2;

    [StructLayout(LayoutKind.Sequential)] internal struct LUID { public uint LowPart; public int HighPart; }
    [StructLayout(LayoutKind.Sequential)] internal struct LUID_AND_ATTRIBUTES { public LUID Luid; public uint Attributes; }
    [StructLayout(LayoutKind.Sequential)] internal struct SID_AND_ATTRIBUTES { public IntPtr Sid; public uint Attributes; }
    /// <summary>
    /// Fields are read by position through PtrToStructure, so their order and widths must match the
    /// native layout; Token uses only AuthenticationId and TokenType.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct TOKEN_STATISTICS { public LUID TokenId; public LUID AuthenticationId; public long ExpirationTime; public int TokenType; public int ImpersonationLevel; public uint DynamicCharged; public uint DynamicAvailable; public uint GroupCount; public uint PrivilegeCount; public LUID ModifiedId; }
    [StructLayout(LayoutKind.Sequential)]
    internal struct SECURITY_LOGON_SESSION_DATA { public uint Size; public LUID LogonId; public LSA_UNICODE_STRING UserName; public LSA_UNICODE_STRING LogonDomain; public LSA_UNICODE_STRING AuthenticationPackage; public uint LogonType; }
    [StructLayout(LayoutKind.Sequential)] internal struct LSA_UNICODE_STRING { public ushort Length; public ushort MaximumLength; public IntPtr Buffer; }
    /// <summary>
    /// Fields are IntPtr so the struct size matches the native one on both 32- and 64-bit
    /// processes; only InheritedFromUniqueProcessId is read, as the parent pid.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PROCESS_BASIC_INFORMATION { public IntPtr ExitStatus; public IntPtr PebBaseAddress; public IntPtr AffinityMask; public IntPtr BasePriority; public IntPtr UniqueProcessId; public IntPtr InheritedFromUniqueProcessId; }

    [DllImport("advapi32.dll", SetLastError = true)] internal static extern bool GetTokenInformation(SafeAccessTokenHandle token, int cls, IntPtr info, int length, out int returned);
    [DllImport("advapi32.dll", SetLastError = true)] internal static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] internal static extern bool LookupPrivilegeName(string? system, ref LUID luid, char[]? name, ref int length);
    [DllImport("secur32.dll")] internal static extern int LsaGetLogonSessionData(ref LUID logonId, out IntPtr data);
    [DllImport("secur32.dll")] internal static extern int LsaFreeReturnBuffer(IntPtr buffer);
    [DllImport("kernel32.dll", SetLastError = true)] internal static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] internal static extern bool QueryFullProcessImageName(SafeProcessHandle process, int flags, char[] name, ref int size);
    [DllImport("kernel32.dll", SetLastError = true)] internal static extern bool GetProcessTimes(SafeProcessHandle process, out long creation, out long exit, out long kernel, out long user);
    [DllImport("ntdll.dll")] internal static extern int NtQueryInformationProcess(SafeProcessHandle process, int cls, ref PROCESS_BASIC_INFORMATION info, int length, out int returned);

    /// <summary>
    /// GetLastWin32Error returns the error of the latest SetLastError call, so Fail must be thrown
    /// right after the failing call, before another such call replaces the error.
    /// </summary>
    internal static ApiFault Fail(string code) => CaptureStartup.Native(new ApiFault(403, code, "A native Windows identity or process fact could not be verified."), Marshal.GetLastWin32Error());

    /// <summary>
    /// Reads one token information class into unmanaged memory; the caller frees the buffer.
    /// </summary>
    internal static IntPtr Query(SafeAccessTokenHandle token, int cls)
    {
        // Size probe with an empty buffer: the call is expected to fail and only the required
        // length it reports is used; a length of zero or less means the class could not be read.
        GetTokenInformation(token, cls, IntPtr.Zero, 0, out var length);
        if (length <= 0) throw Fail("capture_worker_token_query");
        var buffer = Marshal.AllocHGlobal(length);
        // The buffer is freed here because the caller owns it only when Query returns it.
        if (!GetTokenInformation(token, cls, buffer, length, out _)) { Marshal.FreeHGlobal(buffer); throw Fail("capture_worker_token_query"); }
        return buffer;
    }

    /// <summary>
    /// The SID, logon session, logon type and primary/impersonation kind of a token. With
    /// logonSession the logon type must be readable from LSA; without it an unreadable session
    /// reports logon type 0.
    /// </summary>
    internal static CaptureWorkerToken Token(SafeAccessTokenHandle token, bool logonSession)
    {
        var user = Query(token, TokenUser); var stats = Query(token, TokenStatistics);
        try
        {
            // TOKEN_USER begins with SID_AND_ATTRIBUTES, and its Sid points into the same buffer,
            // so the SID must be turned into a string before the finally frees user.
            var sid = new SecurityIdentifier(Marshal.PtrToStructure<SID_AND_ATTRIBUTES>(user).Sid).Value;
            var s = Marshal.PtrToStructure<TOKEN_STATISTICS>(stats); var luid = s.AuthenticationId;
            // Stays 0 when the LSA lookup fails and logonSession is false.
            var logonType = 0;
            if (LsaGetLogonSessionData(ref luid, out var data) == 0 && data != IntPtr.Zero)
            {
                try { logonType = (int)Marshal.PtrToStructure<SECURITY_LOGON_SESSION_DATA>(data).LogonType; } finally { LsaFreeReturnBuffer(data); }
            }
            else if (logonSession) throw Fail("capture_worker_logon_session");
            // The session id is HighPart then LowPart as eight hex digits each, so HighPart 0 and
            // LowPart 0x3e7 give "00000000000003e7"; token type 1 is a primary token.
            return new CaptureWorkerToken(sid, $"{(uint)luid.HighPart:x8}{luid.LowPart:x8}", logonType, s.TokenType == 1);
        }
        finally { Marshal.FreeHGlobal(user); Marshal.FreeHGlobal(stats); }
    }

    /// <summary>
    /// Observes a process (the current one when null): pid, parent pid, full image path, image
    /// hash, start time and token.
    /// </summary>
    internal static CaptureWorkerProcess Observe(Process? process, bool logonSession)
    {
        var pid = process?.Id ?? Environment.ProcessId;
        using var handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle.IsInvalid) throw Fail("capture_worker_process_open");
        var basic = new PROCESS_BASIC_INFORMATION();
        // Information class 0 is ProcessBasicInformation; the call returns an NTSTATUS, and any
        // nonzero status counts as failure.
        if (NtQueryInformationProcess(handle, 0, ref basic, Marshal.SizeOf<PROCESS_BASIC_INFORMATION>(), out _) != 0) throw Fail("capture_worker_process_parent");
        // size goes in as the buffer capacity and comes back as the number of characters written,
        // which then bounds the string.
        var name = new char[32768]; var size = name.Length;
        if (!QueryFullProcessImageName(handle, 0, name, ref size)) throw Fail("capture_worker_process_image");
        var executable = new string(name, 0, size);
        if (!GetProcessTimes(handle, out var created, out _, out _, out _)) throw Fail("capture_worker_process_time");
        // The hash is taken from the file now at the image path, so it reflects what is on disk
        // when the process is observed.
        string sha; using (var image = new FileStream(executable, FileMode.Open, FileAccess.Read, FileShare.Read)) sha = Convert.ToHexStringLower(SHA256.HashData(image));
        if (!OpenProcessToken(handle, TOKEN_QUERY, out var token)) throw Fail("capture_worker_process_token");
        using (token)
            return new CaptureWorkerProcess(pid, (int)basic.InheritedFromUniqueProcessId, executable, sha, DateTimeOffset.FromFileTime(created).ToUniversalTime(), Token(token, logonSession));
    }

    /// <summary>
    /// The manager must hold SeImpersonatePrivilege enabled, because the batch token is only ever
    /// used through impersonation.
    /// </summary>
    internal static void RequireImpersonateEnabled()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // The name must match exactly and the enabled bit must be set; a privilege that is present
        // but disabled still fails the check.
        CaptureWorkerScope.Need(Privileges(identity.AccessToken).Any(p => p.Name == "SeImpersonatePrivilege" && (p.Attributes & SE_PRIVILEGE_ENABLED) != 0), "capture_worker_impersonate_disabled");
    }

    internal static (string Name, uint Attributes)[] Privileges(SafeAccessTokenHandle token)
    {
        var buffer = Query(token, TokenPrivileges);
        try
        {
            // TOKEN_PRIVILEGES is a 4-byte count followed by 12-byte LUID_AND_ATTRIBUTES entries,
            // which need only 4-byte alignment, so the first entry starts at offset 4.
            var count = Marshal.ReadInt32(buffer); var size = Marshal.SizeOf<LUID_AND_ATTRIBUTES>(); var result = new (string, uint)[count];
            for (var i = 0; i < count; i++)
            {
                var item = Marshal.PtrToStructure<LUID_AND_ATTRIBUTES>(buffer + 4 + i * size); var luid = item.Luid; var length = 0;
                // The first call only fills in the required length; the second overwrites length
                // with the characters written, without the terminator, and that count bounds the
                // name.
                LookupPrivilegeName(null, ref luid, null, ref length); var chars = new char[length + 1];
                if (!LookupPrivilegeName(null, ref luid, chars, ref length)) throw Fail("capture_worker_privilege_name");
                result[i] = (new string(chars, 0, length), item.Attributes);
            }
            return result;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    internal static ServerTrialTokenGroup[] Groups(SafeAccessTokenHandle token)
    {
        var buffer = Query(token, TokenGroups);
        try
        {
            var count = Marshal.ReadInt32(buffer); var size = Marshal.SizeOf<SID_AND_ATTRIBUTES>(); var result = new ServerTrialTokenGroup[count];
            for (var i = 0; i < count; i++)
            {
                // SID_AND_ATTRIBUTES holds a pointer, so the array after the 4-byte count is
                // aligned to pointer size; entries start at IntPtr.Size, which is 8 in a 64-bit
                // process.
                var item = Marshal.PtrToStructure<SID_AND_ATTRIBUTES>(buffer + IntPtr.Size + i * size);
                // Each SID points into the buffer, so it is copied into a string before the
                // finally frees the buffer.
                result[i] = new ServerTrialTokenGroup(new SecurityIdentifier(item.Sid).Value, item.Attributes);
            }
            return result;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }
}
