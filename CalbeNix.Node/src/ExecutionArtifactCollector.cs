using System.Runtime.Versioning;

namespace CalbeNix.Node;

/// <summary>
/// Path and file rules shared by every place the node reads a local file it did not create in
/// this process: directories must be existing local folders, and an opened file must be a plain
/// local file with no reparse point on its path.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ExecutionArtifactCollector
{
    public const string OutputFile = "output.csv";
    public const int MaximumCsvBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Returns the full path without a trailing separator. The folder must exist on a local drive
    /// letter and neither it nor any parent may be a reparse point.
    /// </summary>
    public static string NormalizeDirectory(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || directory.Any(char.IsControl) || !Path.IsPathFullyQualified(directory))
            throw PathFault();
        var full = Path.GetFullPath(directory);
        if (full.StartsWith(@"\\", StringComparison.Ordinal) || full.Length < 3 || !char.IsAsciiLetter(full[0]) || full[1] != ':')
            throw PathFault();
        if (full.Length > 3) full = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var info = new DirectoryInfo(full);
        if (!info.Exists) throw PathFault();
        for (var current = info; current is not null; current = current.Parent)
            if (current.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw PathFault();
        if (new DriveInfo(full[..1]).DriveType is not (DriveType.Fixed or DriveType.Removable)) throw PathFault();
        return full;
    }

    /// <summary>
    /// The open stream must be a regular file at exactly the given full path, inside a normalized
    /// local folder, and not a reparse point.
    /// </summary>
    public static void ValidatePinnedLocalFile(FileStream stream, string path)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)
            || !string.Equals(Path.GetFullPath(path), stream.Name, StringComparison.OrdinalIgnoreCase))
            throw PathFault();
        NormalizeDirectory(Path.GetDirectoryName(stream.Name));
        var attributes = File.GetAttributes(stream.SafeFileHandle);
        if (attributes.HasFlag(FileAttributes.ReparsePoint) || attributes.HasFlag(FileAttributes.Directory)
            || attributes.HasFlag(FileAttributes.Device))
            throw PathFault();
    }

    /// <summary>
    /// Reads the worker's output.csv from the attempt folder. Output is collected only after the
    /// owned job has stopped, so no process of the worker can still change it.
    /// </summary>
    public static byte[] ReadCsv(string attemptDirectory, bool ownedJobStopped)
    {
        if (!ownedJobStopped)
            throw new NodeFault(409, "worker_stop_unconfirmed", "执行进程尚未确认停止，不收集输出。", false, "修正请求后再试。");
        var path = Path.Combine(NormalizeDirectory(attemptDirectory), OutputFile);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
        ValidatePinnedLocalFile(stream, path);
        if (stream.Length is < 1 or > MaximumCsvBytes)
            throw new NodeFault(422, "output_limit", "输出文件为空或超出限定体积。", false, "修正请求后再试。");
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    private static NodeFault PathFault() => new(403, "local_path_unapproved",
        "路径不是本机已批准的普通目录或文件。", false, "修正请求后再试。");
}
