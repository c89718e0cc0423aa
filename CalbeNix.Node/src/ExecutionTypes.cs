namespace CalbeNix.Node;

/// <summary>
/// Stored execution settings (execution-settings.json). The CLI fields are set only for a fixed
/// CLI binding; HTTP bindings leave them null.
/// </summary>
public sealed record NodeExecutionSettings(string ExposureId, string Digest, string? CredentialRef, int TimeoutSeconds,
    string? CliPrincipalId, string? CliUserName, string? CliDomain, string? CliCustomerRoot);

/// <summary>An existing HTTPS adapter serving one separately owned remote node.</summary>
public sealed record ApprovedExistingHttpsConfig(string EndpointText, string? SecretRef, string RemoteRecipientId, string AdapterSha256);

/// <summary>One approved project file read for discovery, by its path relative to the project root.</summary>
public sealed record PrivateExposureFile(string RelativePath, byte[] Content);
public sealed record PrivateExposureReadResult(string ProjectRoot, PrivateExposureFile[] Files);

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class ExposureDraftReader
{
    public const int MaximumFileBytes = 64 * 1024;

    /// <summary>
    /// Reads each already-approved file through a pinned handle; a file that is empty or larger
    /// than 64 KiB is refused rather than cut.
    /// </summary>
    public static PrivateExposureReadResult Read(string projectRoot, IReadOnlyList<string> relativeFiles)
    {
        var files = new List<PrivateExposureFile>();
        foreach (var relative in relativeFiles)
        {
            var path = Path.GetFullPath(Path.Combine(projectRoot, relative));
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            ExecutionArtifactCollector.ValidatePinnedLocalFile(stream, path);
            if (stream.Length is < 1 or > MaximumFileBytes)
                throw new NodeFault(413, "exposure_discovery_file_limit", "项目说明文件为空或超出限定体积。", false, "修正请求后再试。");
            var content = new byte[(int)stream.Length];
            stream.ReadExactly(content);
            files.Add(new PrivateExposureFile(relative, content));
        }
        return new PrivateExposureReadResult(projectRoot, files.ToArray());
    }
}

/// <summary>
/// An approved existing HTTPS endpoint is an absolute https URL on the default port, with a DNS
/// host that is not loopback or an IP literal, and no user info, query or fragment.
/// </summary>
public static class ApprovedHttpsEndpointPolicy
{
    public static bool TryEndpoint(string? value, out Uri endpoint)
    {
        endpoint = null!;
        if (value is null || value.Length is < 9 or > 512 || value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || c is '\\')
            || !value.StartsWith("https://", StringComparison.Ordinal)
            || !Uri.TryCreate(value, UriKind.Absolute, out var uri))
            return false;
        if (uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort || uri.UserInfo.Length != 0 || uri.Query.Length != 0
            || uri.Fragment.Length != 0 || uri.HostNameType != UriHostNameType.Dns || uri.IsLoopback
            || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || !uri.Host.Contains('.')
            || uri.OriginalString != uri.AbsoluteUri)
            return false;
        endpoint = uri;
        return true;
    }
}
