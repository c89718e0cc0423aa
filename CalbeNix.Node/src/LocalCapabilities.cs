/*
 * Offers a fixed list of local capability choices and turns a caller's selection into a resolved
 * option with narrowed byte limits. Resolve checks the choice exists, is available and stays
 * within that option's limits. ReviewDigest hashes the resolved option, plus the fixed policy
 * flags, into a stable hex digest. Since ReviewDigest calls Resolve first, any selection that
 * fails those checks throws before hashing.
 */
namespace CalbeNix.Node;

public sealed record LocalCapabilityOption(
    string ChoiceId,
    string ServiceId,
    string ServiceVersion,
    string Action,
    string InputScope,
    string OutputScope,
    long MaximumInputBytes,
    long MaximumOutputBytes,
    bool Available,
    string? UnavailableReason)
{
    /// <summary>
    /// These flags are fixed computed properties, not constructor values. A `with` copy therefore
    /// keeps them, and ReviewDigest writes them as literal text.
    /// </summary>
    public bool Paused => true;
    public bool PublicExecutionEnabled => false;
    public bool AiEnabled => false;
    public bool AutostartEnabled => false;
    public bool RequiresExplicitAuthorization => true;
}

public sealed record LocalCapabilitySelection(
    string ChoiceId,
    long MaximumInputBytes,
    long MaximumOutputBytes);

public static class LocalCapabilities
{
    public const string DefaultChoiceId = "table_to_csv";
    public const string InputScope = "task-upload-private";
    public const string OutputScope = "task-result-private";
    /// <summary>
    /// 1 MiB input and 2 MiB output: the caps for every option except short_text.
    /// </summary>
    public const long MaximumInputBytes = 1_048_576;
    public const long MaximumOutputBytes = 2_097_152;
    public const string ReviewVersion = "pelnoro.local-capability-review.v1";

    /// <summary>
    /// Two of the four options are available. Short_text has 8192-byte caps, and the two
    /// unavailable entries carry the reason that Resolve reports.
    /// </summary>
    public static IReadOnlyList<LocalCapabilityOption> Options { get; } = Array.AsReadOnly([
        new LocalCapabilityOption(
            DefaultChoiceId,
            "fixture.table.csv.v1",
            "1",
            "transform",
            InputScope,
            OutputScope,
            MaximumInputBytes,
            MaximumOutputBytes,
            Available: true,
            UnavailableReason: null),
        new LocalCapabilityOption(
            "table_count",
            "fixture.table.count.v1",
            "1",
            "count",
            InputScope,
            OutputScope,
            MaximumInputBytes,
            MaximumOutputBytes,
            Available: true,
            UnavailableReason: null),
        new LocalCapabilityOption(
            "short_text",
            "text.organize.v1",
            "1",
            "organize",
            InputScope,
            OutputScope,
            8192,
            8192,
            Available: false,
            UnavailableReason: "需要独立 AI 配置；本次准备不开启 AI。"),
        new LocalCapabilityOption(
            "image_export",
            "image.delivery.v1",
            "1",
            "export",
            InputScope,
            OutputScope,
            MaximumInputBytes,
            MaximumOutputBytes,
            Available: false,
            UnavailableReason: "需要本人另行配置并授权本机图像应用。")
    ]);

    /// <summary>
    /// Builds a new selection on each access, using the default choice at its full caps.
    /// </summary>
    public static LocalCapabilitySelection DefaultSelection =>
        new(DefaultChoiceId, MaximumInputBytes, MaximumOutputBytes);

    public static LocalCapabilityOption Resolve(LocalCapabilitySelection selection)
    {
        ArgumentNullException.ThrowIfNull(selection);
        // Matching is ordinal, so a choice id in the wrong case is invalid.
        LocalCapabilityOption option = Options.FirstOrDefault(value =>
            string.Equals(value.ChoiceId, selection.ChoiceId, StringComparison.Ordinal))
            ?? throw Invalid();
        if (!option.Available)
        {
            throw new NodeFault(
                422,
                "local_capability_unavailable",
                option.UnavailableReason,
                false,
                "修正请求后再试。");
        }
        // Each limit must be between 1 and the option's cap, inclusive. For example, table_count
        // with 4096 input and 2_097_152 output passes, while an output of 2_097_153 or 0 throws.
        if (selection.MaximumInputBytes < 1 ||
            selection.MaximumInputBytes > option.MaximumInputBytes ||
            selection.MaximumOutputBytes < 1 ||
            selection.MaximumOutputBytes > option.MaximumOutputBytes)
        {
            throw Invalid();
        }
        // Returns a copy carrying the caller's narrower limits; the shared Options entry is left
        // unchanged.
        return option with
        {
            MaximumInputBytes = selection.MaximumInputBytes,
            MaximumOutputBytes = selection.MaximumOutputBytes
        };
    }

    public static string ReviewDigest(LocalCapabilitySelection selection)
    {
        LocalCapabilityOption option = Resolve(selection);
        // Fields are joined by newlines in a fixed order, with numbers in invariant culture and a
        // trailing newline. Changing any text, order or separator changes every digest.
        string canonical = string.Join(
            '\n',
            ReviewVersion,
            option.ChoiceId,
            option.ServiceId,
            option.ServiceVersion,
            option.Action,
            option.InputScope,
            option.OutputScope,
            option.MaximumInputBytes.ToString(System.Globalization.CultureInfo.InvariantCulture),
            option.MaximumOutputBytes.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "paused=true",
            "public_execution=false",
            "ai=false",
            "autostart=false",
            "explicit_authorization=required") + '\n';
        // Hashes the UTF-8 bytes with SHA-256 and returns 64 lowercase hex characters.
        return Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(canonical)));
    }

    private static NodeFault Invalid() =>
        new(
            422,
            "local_capability_selection_invalid",
            "请选择已有可用的固定能力，并在原上限内明确选择正数输入和输出字节范围。",
            false,
            "修正请求后再试。");
}
