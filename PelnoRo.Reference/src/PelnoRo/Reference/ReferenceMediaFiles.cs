namespace PelnoRo.Reference;

/// <summary>
/// One file the owner picked: a path relative to the chosen folder, the label shown to readers
/// and the declared media type.
/// </summary>
public sealed record MediaSelection(string RelativeFile, string Label, string MediaType);

/// <summary>
/// A refused local file operation; Status is the HTTP status and Code the wire error.
/// </summary>
public sealed class ReferenceMediaException(int status, string code) : Exception(code)
{
    public int Status { get; } = status;

    public string Code { get; } = code;
}

public static class ReferenceMediaFiles
{
    /// <summary>
    /// Accepts only a fully qualified local path; network and device paths are refused.
    /// </summary>
    public static string ValidateLocalRoot(string? root)
    {
        if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root)
            || root.StartsWith(@"\\", StringComparison.Ordinal) || root.StartsWith("//", StringComparison.Ordinal))
        {
            throw new ReferenceMediaException(400, "media_root_invalid");
        }

        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
    }

    /// <summary>
    /// Reads one whole file below the root. Every step from the root down must be a plain
    /// directory or file, so a link can't lead the read outside the chosen folder.
    /// </summary>
    public static byte[] Read(string root, string relative, int max)
    {
        var path = ValidateLocalRoot(root);
        var parts = string.IsNullOrEmpty(relative) || relative.Length > 1024 || Path.IsPathRooted(relative)
            ? null
            : relative.Split('/', '\\');
        if (parts is null || parts.Any(part => part is "" or "." or ".." || part.Contains(':') || part.Any(char.IsControl)))
        {
            throw new ReferenceMediaException(400, "media_file_invalid");
        }

        Plain(new DirectoryInfo(path));
        for (var index = 0; index < parts.Length; index++)
        {
            path = Path.Combine(path, parts[index]);
            Plain(index == parts.Length - 1 ? new FileInfo(path) : new DirectoryInfo(path));
        }

        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (file.Length > max)
        {
            throw new ReferenceMediaException(413, "media_file_too_large");
        }

        var bytes = new byte[file.Length];
        file.ReadExactly(bytes);
        return bytes;
    }

    private static void Plain(FileSystemInfo item)
    {
        if (!item.Exists)
        {
            throw new ReferenceMediaException(404, "media_file_missing");
        }

        if ((item.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new ReferenceMediaException(403, "media_file_link_denied");
        }
    }
}
