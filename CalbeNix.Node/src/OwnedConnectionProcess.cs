/*
 * Launches a hash-pinned local executable with a reduced environment and collects its stdout and
 * stderr as capped line batches. Start pins and verifies the executable through PinExecutable,
 * builds the child's start info, and hands the process and pin to the constructor, which starts
 * one reader task per stream. Both readers share one byte counter, one line queue under a lock,
 * and one overflow flag. ReadLines drains the queue. StopAsync and DisposeAsync end the process
 * tree and wait for the readers. The pin stays open until disposal.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace CalbeNix.Node;

/// <summary>
/// Owns an approved local process and reads its bounded output.
/// The executable, workspace and arguments are fixed by the caller.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class OwnedConnectionProcess : IAsyncDisposable
{
    /// <summary>
    /// Byte total summed across both output streams, updated with Interlocked.
    /// </summary>
    private readonly Process process;
    private readonly FileStream executablePin;
    private readonly string executable;
    private readonly Task[] readers;
    private readonly Queue<string> lines = new();
    private readonly object gate = new();
    private int bytes;
    /// <summary>
    /// Set to 1, and never reset, once any cap is hit or a read fails.
    /// </summary>
    private int overflow;
    public int ProcessId => process.Id;
    public DateTimeOffset StartedAt { get; }
    public bool HasExited => process.HasExited;
    public bool OutputLimitExceeded => Volatile.Read(in overflow) != 0;

    public void CloseInput() => process.StandardInput.Close();

    public string[] ReadLines()
    {
        lock (gate)
        {
            var values = lines.ToArray();
            lines.Clear();
            return values;
        }
    }

    /// <summary>Starts a process with an explicit empty child environment.</summary>
    public static OwnedConnectionProcess Start(string executable, string expectedSha256, IReadOnlyList<string> arguments,
        string workspace)
    {
        // Pinning comes first so that every later failure can release the open file in the outer
        // catch.
        var pin = PinExecutable(executable, expectedSha256);
        try
        {
            var directory = ExecutionArtifactCollector.NormalizeDirectory(workspace);
            // At most 32 arguments, each no longer than 1024 characters, and none may contain a
            // control character.
            if (arguments.Count > 32 || arguments.Any(a => a.Length > 1024 || a.Any(char.IsControl)))
                throw Invalid();
            var startInfo = new ProcessStartInfo(executable)
            {
                WorkingDirectory = directory, UseShellExecute = false, CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true,
                RedirectStandardError = true, RedirectStandardInput = true
            };
            // The child sees only the variables set below, not the parent's environment.
            startInfo.Environment.Clear();
            // The parent of the system directory, for example C:\Windows\System32 giving
            // C:\Windows.
            startInfo.Environment["SystemRoot"] = Directory.GetParent(Environment.SystemDirectory)!.FullName;
            // Profile, app-data and temp locations all point at the workspace.
            foreach (var name in new[] { "HOME", "USERPROFILE", "APPDATA", "LOCALAPPDATA", "TEMP", "TMP" })
                startInfo.Environment[name] = directory;
            foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
            var started = Process.Start(startInfo) ?? throw Invalid();
            try
            {
                return new OwnedConnectionProcess(started, pin, executable);
            }
            catch
            {
                // If the constructor throws, the process tree is killed so no unowned child is
                // left running.
                started.Kill(true);
                started.Dispose();
                throw;
            }
        }
        catch
        {
            pin.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The path must be fully qualified, not a UNC path, have no colon after the drive prefix,
    /// already be in normalized form and end in .exe. The expected hash must be exactly 64 hex
    /// characters.
    /// </summary>
    public static FileStream PinExecutable(string path, string sha256)
    {
        if (!Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal) ||
            path.Skip(2).Contains(':') || !string.Equals(path, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase) ||
            !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || sha256.Length != 64 || sha256.Any(c => !char.IsAsciiHexDigit(c)))
            throw Invalid();
        ExecutionArtifactCollector.NormalizeDirectory(Path.GetDirectoryName(path));
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw Invalid();
        // FileShare.Read lets others read the file but not open it for writing while the returned
        // stream stays open.
        var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            ExecutionArtifactCollector.ValidatePinnedLocalFile(file, path);
            if (!Convert.ToHexString(SHA256.HashData(file)).Equals(sha256, StringComparison.OrdinalIgnoreCase))
                throw new NodeFault(403, "connection_executable_hash_mismatch", "连接程序与已批准的固定摘要不符。",
                    false, "修正请求后再试。");
            // Hashing reads to the end, so the position is rewound before the stream is returned.
            file.Position = 0;
            return file;
        }
        catch
        {
            file.Dispose();
            throw;
        }
    }

    private OwnedConnectionProcess(Process process, FileStream pin, string executable)
    {
        this.process = process;
        executablePin = pin;
        this.executable = Path.GetFullPath(executable);
        StartedAt = new DateTimeOffset(process.StartTime.ToUniversalTime());
        // Reading starts right away so the child does not block on a full pipe.
        readers = [ReadBounded(process.StandardOutput), ReadBounded(process.StandardError)];
    }

    private async Task ReadBounded(StreamReader reader)
    {
        var buffer = new char[256];
        var line = new StringBuilder();
        try
        {
            // When the shared 65,536-byte budget is exceeded, reading goes on but each chunk is
            // discarded. For example, with 65,400 bytes counted, a 300-byte chunk brings the total
            // to 65,700, so it is dropped, and every later chunk is dropped too because the total
            // only grows.
            while (await reader.ReadAsync(buffer) is > 0 and var count)
            {
                if (Interlocked.Add(ref bytes, Encoding.UTF8.GetByteCount(buffer, 0, count)) > 65_536)
                {
                    Interlocked.Exchange(ref overflow, 1);
                    line.Clear();
                    continue;
                }
                foreach (var ch in buffer.AsSpan(0, count))
                {
                    if (ch == '\n')
                    {
                        lock (gate)
                        {
                            // The queue holds at most 128 lines. Past that, completed lines are
                            // dropped until ReadLines empties it.
                            if (lines.Count >= 128)
                                Interlocked.Exchange(ref overflow, 1);
                            else lines.Enqueue(line.ToString().TrimEnd('\r'));
                        }
                        line.Clear();
                    }
                    else if (line.Length >= 4096)
                    {
                        Interlocked.Exchange(ref overflow, 1);
                        line.Clear();
                    }
                    else line.Append(ch);
                }
            }
        }
        catch (IOException) { Interlocked.Exchange(ref overflow, 1); }
    }

    public async Task<bool> StopAsync()
    {
        try
        {
            if (!process.HasExited)
            {
                // The process is killed only if its image path and start time still match those
                // recorded at start. Otherwise the method returns false and leaves it running.
                if (process.MainModule?.FileName is not { } fileName ||
                    !Path.GetFullPath(fileName).Equals(executable, StringComparison.OrdinalIgnoreCase) ||
                    new DateTimeOffset(process.StartTime.ToUniversalTime()) != StartedAt)
                    return false;
                process.Kill(true);
            }
            // A single five-second budget covers both the exit wait and the reader wait.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await process.WaitForExitAsync(timeout.Token);
            await Task.WhenAll(readers).WaitAsync(timeout.Token);
            return process.HasExited;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception
            or OperationCanceledException or IOException) { return false; }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        // The pin is released only after the stop attempt, so the file stays write-locked while
        // the process may still run.
        executablePin.Dispose();
        process.Dispose();
    }

    private static NodeFault Invalid() => new(422, "invalid_connection_executable",
        "连接程序或工作区不符合已批准本机范围。", false, "修正请求后再试。");
}
