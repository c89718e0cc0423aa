namespace PelnoRo.Reference;

/// <summary>
/// The reference tool's private data root: a "credential" file holding the ASCII lowercase hex
/// secret that callers present as a Bearer token, a "controller.lock" held by the running tool,
/// and the tool's own top-level records, each written once and never replaced.
/// </summary>
public static class ReferenceToolFiles
{
    public const string CredentialName = "credential";
    public const string ControllerName = "controller.lock";
    private const int CredentialLength = 64;

    /// <summary>
    /// Creates the root when missing and writes the credential; an existing credential is never
    /// replaced.
    /// </summary>
    public static string Initialize(string path, string secretHex)
    {
        if (!Secret(secretHex)) throw new IOException("reference_credential_invalid");
        if (!Path.IsPathFullyQualified(path)) throw new IOException("reference_root_invalid");
        Directory.CreateDirectory(path);
        string root = Open(path);
        WriteNew(root, CredentialName, System.Text.Encoding.ASCII.GetBytes(secretHex));
        return root;
    }

    /// <summary>
    /// Returns the full path of an existing root that is neither a link nor a reparse point.
    /// </summary>
    public static string Open(string root)
    {
        if (string.IsNullOrEmpty(root) || !Path.IsPathFullyQualified(root)) throw new IOException("reference_root_invalid");
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var directory = new DirectoryInfo(full);
        if (!directory.Exists || (directory.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("reference_root_invalid");
        return full;
    }

    public static byte[] ReadCredential(string root)
    {
        byte[] bytes = ReadPinned(root, CredentialName, CredentialLength) ?? throw new IOException("reference_credential_missing");
        if (bytes.Length != CredentialLength || !bytes.All(b => char.IsAsciiHexDigitLower((char)b)))
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
            throw new IOException("reference_credential_invalid");
        }
        return bytes;
    }

    /// <summary>
    /// Held by the running tool for its whole life; a second tool on the same root fails here.
    /// </summary>
    public static IDisposable AcquireController(string root)
    {
        try { return TakeOwnership(root); }
        catch (IOException error) { throw new IOException("reference_tool_already_running", error); }
    }

    /// <summary>
    /// Opens the controller lock exclusively; it throws IOException while a tool still holds it,
    /// which is what the node polls on.
    /// </summary>
    public static FileStream TakeOwnership(string root) =>
        new(Path.Combine(Open(root), ControllerName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

    /// <summary>
    /// Reads a whole top-level file while no writer may hold it; null when it does not exist.
    /// </summary>
    public static byte[]? ReadPinned(string root, string name, int max)
    {
        string path = PathOf(root, name);
        FileStream file;
        try { file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); }
        catch (FileNotFoundException) { return null; }
        using (file)
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("reference_file_link_denied");
            if (file.Length > max) throw new IOException("reference_file_too_large");
            var bytes = new byte[file.Length];
            file.ReadExactly(bytes);
            return bytes;
        }
    }

    /// <summary>
    /// Writes a new top-level file: the bytes go to a temporary name first and are then moved in
    /// without overwrite, so a record is either absent or complete, and an existing one fails.
    /// </summary>
    public static void WriteNew(string root, string name, byte[] bytes)
    {
        string path = PathOf(root, name);
        if (File.Exists(path)) throw new IOException("reference_file_exists");
        string temp = PathOf(root, name + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(bytes);
                stream.Flush(true);
            }
            File.Move(temp, path, false);
        }
        finally { File.Delete(temp); }
    }

    private static string PathOf(string root, string name)
    {
        // Only plain top-level names: letters, digits, '-', '_' and '.', not starting with '.'.
        if (string.IsNullOrEmpty(name) || name.Length > 255 || name[0] == '.' ||
            !name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.'))
            throw new IOException("reference_file_name_invalid");
        return Path.Combine(Open(root), name);
    }

    private static bool Secret(string value) =>
        value is { Length: CredentialLength } && value.All(char.IsAsciiHexDigitLower);
}
