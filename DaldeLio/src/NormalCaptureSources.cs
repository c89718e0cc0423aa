namespace DaldeLio;

/// <summary>
/// One configured public source: its exact URL and the extraction profile it is captured for.
/// </summary>
public sealed record NormalCaptureSource(string Url, string ProfileId);

/// <summary>
/// The configured allowlist of normal-capture sources. A URL is admitted only when it is listed
/// exactly; the canonical form is sorted, so its hash does not depend on file order.
/// </summary>
public sealed record NormalCaptureSources(string SchemaVersion, NormalCaptureSource[] Sources)
{
    public const string Schema = "pelnoro.normal-capture-sources.v1";

    internal static string DefaultPath => Path.Combine(
        "D:\\Projects\\CalbeNixYellowPages\\.local\\worktrees\\pelnoro-deep-v1",
        "ops",
        "pelnoro_capture_once",
        "normal-capture-sources.json");

    /// <summary>
    /// Profile and batch ids are 1 to 64 lowercase letters, digits and hyphens, starting with a
    /// letter or digit.
    /// </summary>
    internal static bool Profile(string? id) => id is { Length: >= 1 and <= 64 } && char.IsAsciiLetterOrDigit(id[0]) && id.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');

    /// <summary>
    /// The canonical public form of a source URL; a URL with credentials, a private address or a
    /// non-standard port is refused.
    /// </summary>
    internal static string SourceUrl(string url)
    {
        try { return ProgrammaticSafety.RequireUrl(url); }
        catch (ProgrammaticPolicyException) { throw new ApiFault(409, "normal_capture_source_url", "Normal capture scope is not verified; no implicit resend or refund."); }
    }

    private NormalCaptureSources Canonical()
    {
        NormalCaptureContract.Need(SchemaVersion == Schema && Sources is { Length: > 0 and <= 64 }, "normal_capture_source_configuration");
        foreach (var source in Sources)
            NormalCaptureContract.Need(source is not null && SourceUrl(source.Url) == source.Url && Profile(source.ProfileId), "normal_capture_source_configuration");
        NormalCaptureContract.Need(Sources.Select(s => s.Url).Distinct(StringComparer.Ordinal).Count() == Sources.Length, "normal_capture_source_duplicate");
        return this with { Sources = Sources.OrderBy(s => s.Url, StringComparer.Ordinal).ToArray() };
    }

    internal NormalCaptureSource Select(string url)
    {
        var canonical = Canonical();
        var source = canonical.Sources.SingleOrDefault(s => s.Url == url);
        NormalCaptureContract.Need(source is not null, "normal_capture_source_not_configured");
        return source!;
    }

    internal string Sha() => ServerLandingTrialContract.Hash(Canonical());

    internal byte[] Snapshot() => System.Text.Encoding.UTF8.GetBytes(Json.String(Canonical()));

    internal static NormalCaptureSources Load(string path)
    {
        ServerLandingTrialEnvironment.SafeAncestors(path);
        using var stream = File.OpenRead(path);
        NormalCaptureContract.Need(stream.Length is > 0 and <= 1024 * 1024, "normal_capture_source_configuration_size");
        using var reader = new StreamReader(stream, new System.Text.UTF8Encoding(false, true), false);
        return ServerLandingTrialContract.Parse<NormalCaptureSources>(reader.ReadToEnd()).Canonical();
    }
}
