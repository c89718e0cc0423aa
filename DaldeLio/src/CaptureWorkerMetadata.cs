using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace DaldeLio;

/// <summary>
/// One control path handed to the worker as a duplicated read-control handle, with the hash of the
/// descriptor the manager saw.
/// </summary>
internal sealed record CaptureMetadataTransfer(string Path, bool Directory, long Handle, string DescriptorSha256);

/// <summary>
/// Read-control handles on the fixed control paths. The manager opens them itself; the worker only
/// ever holds the copies the manager duplicated into it, and reads the descriptors through them.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class CaptureWorkerMetadata : IDisposable
{
    private const uint READ_CONTROL = 0x00020000, DUPLICATE_SAME_ACCESS = 0x2, FILE_FLAG_BACKUP_SEMANTICS = 0x02000000, PROCESS_DUP_HANDLE = 0x40;
    private const int SE_FILE_OBJECT = 1; private const uint Sections = 0x1 | 0x2 | 0x4;
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern SafeFileHandle CreateFile(string name, uint access, FileShare share, IntPtr security, FileMode mode, uint flags, IntPtr template);
    [DllImport("advapi32.dll")] private static extern int GetSecurityInfo(SafeHandle handle, int type, uint sections, IntPtr owner, IntPtr group, IntPtr dacl, IntPtr sacl, out IntPtr descriptor);
    [DllImport("advapi32.dll")] private static extern int GetSecurityDescriptorLength(IntPtr descriptor);
    [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr memory);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool DuplicateHandle(IntPtr sourceProcess, SafeHandle source, SafeProcessHandle targetProcess, out IntPtr target, uint access, bool inherit, uint options);
    [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
    private readonly Dictionary<string, (SafeFileHandle Handle, bool Directory, string Sha)> held = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> absent = [];

    /// <summary>
    /// The raw self-relative descriptor (owner, group and DACL) of an open handle.
    /// </summary>
    internal static byte[] Descriptor(SafeHandle handle)
    {
        var status = GetSecurityInfo(handle, SE_FILE_OBJECT, Sections, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out var descriptor);
        if (status != 0) throw CaptureStartup.Native(new ApiFault(403, "capture_worker_metadata_descriptor", "A fixed control descriptor could not be read."), status);
        try { var bytes = new byte[GetSecurityDescriptorLength(descriptor)]; Marshal.Copy(descriptor, bytes, 0, bytes.Length); return bytes; }
        finally { LocalFree(descriptor); }
    }

    /// <summary>
    /// Opens every fixed control path for read-control only. A missing path is recorded as absent,
    /// never created.
    /// </summary>
    internal static CaptureWorkerMetadata ForManager()
    {
        var metadata = new CaptureWorkerMetadata();
        try
        {
            foreach (var path in CaptureWorkerScope.MetadataPaths)
            {
                ServerLandingTrialEnvironment.SafeAncestors(path);
                if (!File.Exists(path) && !Directory.Exists(path)) { metadata.absent.Add(path); continue; }
                var directory = Directory.Exists(path);
                var handle = CreateFile(path, READ_CONTROL, FileShare.ReadWrite | FileShare.Delete, IntPtr.Zero, FileMode.Open, directory ? FILE_FLAG_BACKUP_SEMANTICS : 0, IntPtr.Zero);
                if (handle.IsInvalid) throw CaptureWorkerNative.Fail("capture_worker_metadata_open");
                metadata.held.Add(path, (handle, directory, ServerLandingTrialContract.BytesHash(Descriptor(handle))));
            }
            return metadata;
        }
        catch { metadata.Dispose(); throw; }
    }

    /// <summary>
    /// Adopts the handles the manager duplicated into this worker; each must still show the
    /// descriptor the manager recorded.
    /// </summary>
    internal static CaptureWorkerMetadata ForWorker(CaptureWorkerBootstrap bootstrap)
    {
        var metadata = new CaptureWorkerMetadata();
        try
        {
            foreach (var transfer in bootstrap.Metadata)
            {
                var handle = new SafeFileHandle((IntPtr)transfer.Handle, true);
                metadata.held.Add(transfer.Path, (handle, transfer.Directory, transfer.DescriptorSha256));
                CaptureWorkerScope.Need(ServerLandingTrialContract.BytesHash(Descriptor(handle)) == transfer.DescriptorSha256, "capture_worker_metadata_changed");
            }
            metadata.absent.AddRange(bootstrap.Absent ?? []);
            return metadata;
        }
        catch { metadata.Dispose(); throw; }
    }

    /// <summary>
    /// The current descriptor of one held path; its kind and descriptor must be unchanged.
    /// </summary>
    internal byte[] Observe(string path, bool directory)
    {
        CaptureWorkerScope.Need(held.TryGetValue(Path.GetFullPath(path), out var entry) && entry.Directory == directory, "capture_worker_metadata_path");
        var descriptor = Descriptor(entry.Handle);
        CaptureWorkerScope.Need(ServerLandingTrialContract.BytesHash(descriptor) == entry.Sha, "capture_worker_metadata_changed");
        return descriptor;
    }

    /// <summary>
    /// Duplicates every held handle into the owned, still suspended worker, with the same
    /// read-control access, and returns what the bootstrap records.
    /// </summary>
    internal (CaptureMetadataTransfer[] Transfers, string[] Absent) CopyTo(CaptureOwnedProcess owned)
    {
        var transfers = new List<CaptureMetadataTransfer>();
        foreach (var (path, entry) in held)
        {
            if (!DuplicateHandle(GetCurrentProcess(), entry.Handle, owned.Handle, out var target, 0, false, DUPLICATE_SAME_ACCESS)) throw CaptureWorkerNative.Fail("capture_worker_metadata_copy");
            transfers.Add(new CaptureMetadataTransfer(path, entry.Directory, target, entry.Sha));
        }
        return ([.. transfers], [.. absent]);
    }

    public void Dispose() { foreach (var entry in held.Values) entry.Handle.Dispose(); held.Clear(); }
}
