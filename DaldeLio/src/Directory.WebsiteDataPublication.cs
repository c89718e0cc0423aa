/*
 * Recognises one fixed command line for publishing directory data to the website and, when it
 * matches, runs the publication. TryRun checks the argument layout, limits the database to two
 * fixed paths and the origin to one fixed value, and passes the other values to
 * ProgrammaticLegacy.PublishWebsite. It then writes the resulting receipt as JSON to a receipt
 * file and to standard output.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Primitives;

namespace DaldeLio
{
    public static class WebsiteDataPublication
    {
        /// <summary>
        /// Returns false with no side effects unless there are exactly 15 arguments, so a caller
        /// can try other command modes. The flags must sit at slots 0, 1, 3, 5, 7, 9, 11 and 13,
        /// with their values at slots 2, 4, 6, 8, 10, 12 and 14.
        /// </summary>
        public static bool TryRun(string[] args)
        {
            // One argv payload is device-unscoped: only this exact VM path may execute it.
            if (args == null || args.Length != 15
                || args[0] != "--website-data-publish"
                || args[1] != "--database"
                || args[3] != "--source"
                || args[5] != "--source-sha256"
                || args[7] != "--manifest"
                || args[9] != "--manifest-sha256"
                || args[11] != "--origin"
                || args[13] != "--receipt")
            {
                return false;
            }

            // The path is made absolute before the case-insensitive comparison, so a relative or
            // dotted spelling of an allowed database still matches.
            string database = Path.GetFullPath(args[2]);
            ProgrammaticBatchContract.Need(
                database.Equals(@"D:\CalbeNixYellowPages\data\directory.db", StringComparison.OrdinalIgnoreCase)
                || database.Equals(
                    @"D:\CalbeNixYellowPages\ops\deep-cards-v1-20261029-01\candidate\directory.db",
                    StringComparison.OrdinalIgnoreCase),
                "website_database_scope");
            ProgrammaticBatchContract.Need(args[12] == "https://pelnoro.com", "website_origin_scope");
            // The source, manifest and their hashes pass through unchanged from slots 4, 6, 8 and
            // 10, and null fills the last parameter.
            WebsitePublicationReceipt receipt = ProgrammaticLegacy.PublishWebsite(
                database, args[4], args[6], args[8], args[10], args[12], null);
            // The receipt is saved before it is printed, with 1048576 as the size argument to
            // SaveNew.
            ProgrammaticBatchDelivery.SaveNew(args[14], Json.String(receipt), 1048576);
            Console.WriteLine(Json.String(receipt));
            return true;
        }
    }

    public sealed record WebsitePublicationReceipt(
        string Schema, string State, string PublicationId,
        string SourceSha256, string ManifestSha256,
        int Imported, int Updated, int ExistingPreserved, int Excluded,
        int DeepCardsAdded, int CloudconvertRevised,
        int BeforeGoal, int AfterGoal, string[] Conflicts);

    internal enum PublicContributionPolicy { Strict, CapturedPublic }

    public static class IntentMatchContract
    {
        public const string Version = "pelnoro.intent-match.v2";
        public const string Rule = "pelnoro.hard-match.v2";
        public const string JournalPrefix = "intent_match:";
        public const int BodyLimit = 8192;
    }
}
