/*
 * Declares result records for proposal cleanup, export and artifact steps, and runs a loop that
 * drives the catalog's proposal work every two seconds. Each pass pumps proposals up to eight
 * times, pumps the public facts reply, then runs cleanup.
 */
namespace DaldeLio;

using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System.Buffers.Text;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

public sealed record ProposalCleanupStep(int ExpiredTargets, int PurgedTargets, int PurgedMessages);
public sealed record ProposalExportReceipt(string ExportId, string ArtifactSha256, long RowCount,
    string CreatedAt, string ExpiresAt, string[] Formats, bool TestOnly);
public sealed record ProposalArtifactManifest(
    string SchemaVersion, long RowCount,
    string JsonlGzipSha256, long JsonlGzipBytes,
    string SqliteSha256, long SqliteBytes);
public sealed record ProposalArtifactResult(
    string ArtifactKey, string ArtifactSha256,
    ProposalArtifactManifest Manifest);

public static class ProposalWorker {
    public static async Task Run(CatalogStore catalog, IntentAccountStore accounts,
        ILogger logger, CancellationToken stop)
    {
        using PeriodicTimer timer = new(TimeSpan.FromSeconds(2));
        // Cancellation is swallowed only when the stop token fired, so shutdown returns normally.
        try {
            do {
                try {
                    // At most eight pump calls per pass, ending early once stop is requested.
                    for (int i = 0; i < 8 && !stop.IsCancellationRequested; i++)
                        catalog.PumpProposals(accounts, 256);
                    if (!stop.IsCancellationRequested)
                        catalog.PumpPublicFactsReply(accounts);
                    // Unlike the steps above, cleanup is not checked against the stop token.
                    catalog.CleanupProposals(null, 256);
                } catch (Exception error) when (error is not OperationCanceledException) {
                    // Only the exception type name is logged, and the next tick retries the same
                    // steps.
                    logger.LogWarning("Structured proposal step deferred: {Type}", error.GetType().Name);
                }
            } while (await timer.WaitForNextTickAsync(stop));
        } catch (OperationCanceledException) when (stop.IsCancellationRequested) {
        }
    }
}
