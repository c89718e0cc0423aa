/*
 * Builds access diagnostics for a fixed set of Windows paths and stores them in an exception's
 * Data dictionary under a private key. Attach and AttachReadFailure write a record only when
 * FixedPath accepts the path. From reads the record back and checks the path again. When
 * serialized to JSON, the optional identity and error fields are left out if they are null.
 */
using System.Text.Json.Serialization;
namespace DaldeLio;
internal sealed record CaptureAccessDiagnostic(string Path, string Role, uint RequiredMask, uint ForbiddenMask,
uint? ActualMask, string Reason, string Source,
[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ActualIdentity = null,
[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ExceptionType = null,
[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? HResult = null,
[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Win32Error = null)
{
    /// <summary>
    /// The private key means no code outside this record can overwrite or read the stored
    /// diagnostic through Data.
    /// </summary>
    private static readonly object Key = new();
    internal static bool FixedPath(string path) => OperatingSystem.IsWindows() &&
        (CaptureOnceMetadata.ProductionPaths.Concat([@"D:\PelnoRoResearch",
        @"D:\PelnoRoResearch\PELNORO-DEEP-20261021-01",
        @"D:\PelnoRoResearch\PELNORO-DEEP-20261021-01\server-landing-control-01",
        @"D:\PelnoRoResearch\PELNORO-DEEP-20261021-01\server-landing-control-01\account-preparation-01",
        @"D:\PelnoRoResearch\PELNORO-DEEP-20261021-01\server-landing-control-01\secrets",
        @"D:\PelnoRoResearch\PELNORO-DEEP-20261021-01\server-landing-control-01\secrets\ZalvetiaCaptureOnce.dpapi",
        @"D:\PelnoRoResearch\PELNORO-DEEP-20261021-01\server-landing-trial-01",
        @"D:\PelnoRoResearch\PELNORO-DEEP-20261021-01\server-landing-trial-01\payload.zip",
        System.IO.Path.Combine(@"D:\PelnoRoResearch\PELNORO-DEEP-20261021-01\server-landing-trial-01", "code"),
        System.IO.Path.Combine(@"D:\PelnoRoResearch\PELNORO-DEEP-20261021-01\server-landing-trial-01", "work"),
        ]).Contains(path, StringComparer.OrdinalIgnoreCase) || ArtifactPath(path));
    /// <summary>
    /// The path must already be in normalized full form, so a relative path or one containing ".."
    /// is rejected. The separator is appended to each prefix so that a sibling folder whose name
    /// merely starts with the same text does not match.
    /// </summary>
    private static bool ArtifactPath(string path) => System.IO.Path.IsPathFullyQualified(path) && System.IO.Path.GetFullPath(path) == path &&
        ((path.StartsWith(@"D:\PelnoRoResearch\PELNORO-DEEP-20261021-01\server-landing-control-01" +
            System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) ||
            path.StartsWith(System.IO.Path.Combine(@"D:\PelnoRoResearch\PELNORO-DEEP-20261021-01\server-landing-trial-01", "code") +
                System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    internal static T Attach<T>(T error, string path, string role, uint required, uint forbidden, uint? actual,
        string reason, string source) where T : Exception
    {
        // For any other path the exception is returned unchanged, which lets callers write throw
        // Attach(...) in every case.
        if (FixedPath(path)) error.Data[Key] = new CaptureAccessDiagnostic(path, role, required, forbidden, actual, reason, source);
        return error;
    }
    internal static CaptureAccessDiagnostic? From(Exception error) => error.Data[Key] is CaptureAccessDiagnostic d && FixedPath(d.Path) ? d : null;
    internal static void AttachReadFailure(Exception error, string path, string role, string identity)
    {
        if (!OperatingSystem.IsWindows() || !FixedPath(path)) return;
        // An HRESULT whose high word is 0x8007 wraps a Win32 code in its low 16 bits. For example,
        // 0x80070005 gives 5, and any other HRESULT gives null.
        uint hr = unchecked((uint)error.HResult);
        int? win32 = (hr & 0xFFFF_0000) == 0x8007_0000 ? (int)(hr & 0xffff) : null;
        error.Data[Key] = new CaptureAccessDiagnostic(path, role, 0, 0xD0156u,
            null, "actual_read_or_parse_failed", "actual_file_read", identity,
            error.GetType().Name, error.HResult, win32);
    }
}
