/*
 * Runs one maintainer review of a public gap from the command line. It checks a fixed
 * fifteen-argument shape, the paths, the version and a loopback HTTP origin, then reserves the
 * receipt file, opens the store and calls the catalog review with a fixed maintainer identity. The
 * response body is serialized once and written to both the receipt and standard output.
 */
namespace DaldeLio;

/// <summary>
/// Maintainer-only exact review for a closed public-gap workflow. It never accepts a caller
/// version and writes only a path-addressed receipt of the stable service response.
/// </summary>
public static class PublicGapCommand
{
    public static bool TryRun(string[] args)
    {
        // False means the flag is absent and another command may handle the arguments; once the
        // flag is present, any shape error throws.
        if (!args.Contains("--gap-review"))
            return false;

        var allowed = new[] { "--database", "--base-url", "--gap-id", "--request-id", "--expected-version", "--action", "--receipt" };
        // The flag comes first, followed by seven name/value pairs; the names sit at indices 1, 3
        // … 13 and must be distinct allowed names.
        if (args.Length != 15 || args[0] != "--gap-review"
            || Enumerable.Range(0, 7).Select(i => args[1 + 2 * i]).Distinct().Count() != 7
            || Enumerable.Range(0, 7).Any(i => !allowed.Contains(args[1 + 2 * i])))
            throw new ArgumentException("Usage: --gap-review --database ABSOLUTE_EXISTING_COPY --base-url LOOPBACK_ORIGIN --gap-id ID --request-id ID --expected-version N --action claim|check|reject|archive|recover|recheck --receipt ABSOLUTE_NEW_FILE");
        string Option(string name) => args[Array.IndexOf(args, name) + 1];
        var databasePath = Option("--database");
        var receiptPath = Option("--receipt");
        var baseUrl = Option("--base-url");
        if (!Path.IsPathFullyQualified(databasePath) || !File.Exists(databasePath)
            || !Path.IsPathFullyQualified(receiptPath) || File.Exists(receiptPath)
            || !int.TryParse(Option("--expected-version"), out var expectedVersion) || expectedVersion < 1
            || !Uri.TryCreate(baseUrl, UriKind.Absolute, out var origin)
            || !origin.IsLoopback || origin.Scheme != Uri.UriSchemeHttp
            || origin.AbsolutePath != "/" || origin.Query.Length > 0 || origin.Fragment.Length > 0 || origin.UserInfo.Length > 0)
            throw new ArgumentException("Use an explicit existing database, new receipt, positive workflow version and loopback origin.");

        // CreateNew fails if the receipt appeared after the check, and the file is created before
        // any store work.
        using var receipt = new FileStream(receiptPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        var store = new Store(databasePath, 10000, true);
        store.Catalog.InitializePublicContributions();
        // The actor is fixed; the action string is passed unchanged and is not checked against the
        // usage list here.
        var result = store.Catalog.ReviewPublicGap(
            "pelnoro-gap-maintainer",
            Option("--request-id"),
            Option("--gap-id"),
            expectedVersion,
            Option("--action"),
            baseUrl);
        var body = Json.String(result.Body);
        using var writer = new StreamWriter(receipt);
        writer.Write(body);
        // Prints the same text that was written to the receipt.
        Console.WriteLine(body);
        return true;
    }
}
