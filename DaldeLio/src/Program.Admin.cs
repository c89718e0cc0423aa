/*
 * Recognizes three fixed-shape command lines (legacy export, import and recovery import), runs the
 * matching ProgrammaticLegacy call, prints its result as JSON to standard output and returns true.
 * Any other input returns false so the caller can go on handling it. Matching is positional: each
 * flag sits at an odd index and its value at the next index.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Encodings.Web;

namespace DaldeLio;

public static class ProgrammaticLegacyCommands
{
    public static bool TryRun(string[] args)
    {
        // A null args makes the comparison false, so null falls through to return false; the value
        // slots themselves are never checked here.
        if (args?.Length == 5 &&
            args[0] == "--programmatic-legacy-export" &&
            args[1] == "--database" &&
            args[3] == "--output")
        {
            var result = ProgrammaticLegacy.Export(args[2], args[4]);
            // The certifiable count is written as a literal zero, not taken from the export
            // result.
            Console.WriteLine(Json.String(new
            {
                certification = "baseline_exported_offline",
                baseline_sha256 = result.BaselineSha256,
                total = result.Identities.Length,
                certifiable = 0
            }));
            return true;
        }
        if (args?.Length == 11 &&
            args[0] == "--programmatic-legacy-import" &&
            args[1] == "--target-root" &&
            args[3] == "--collected" &&
            args[5] == "--baseline-map" &&
            args[7] == "--delivery-sha256" &&
            args[9] == "--baseline-map-sha256")
        {
            Console.WriteLine(Json.String(ProgrammaticLegacy.Import(
                args[2], args[4], args[6], args[8], args[10], null)));
            return true;
        }
        if (args?.Length == 11 &&
            args[0] == "--programmatic-legacy-import-recovery" &&
            args[1] == "--target-root" &&
            args[3] == "--recovered" &&
            args[5] == "--baseline-map" &&
            args[7] == "--proof" &&
            args[9] == "--proof-sha256")
        {
            Console.WriteLine(Json.String(ProgrammaticLegacy.ImportRecovery(
                args[2], args[4], args[6], args[8], args[10], null)));
            return true;
        }
        // Unmatched or wrong-length arguments reach here.
        return false;
    }
}
