using Microsoft.Extensions.Logging;

namespace DaldeLio;

/// <summary>Stateless worker entry point for the isolated public-navigation candidate span.</summary>
public static class SemanticNavigationWorker
{
    /// <summary>
    /// Runs one step at once, then again on each two-second tick until stop is cancelled, saving up
    /// to 256 layouts and pumping up to 64 embeddings per step.
    /// </summary>
    public static async Task Run(Store store, IEmbeddingProvider provider, Microsoft.Extensions.Logging.ILogger logger, CancellationToken stop)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
        // Cancellation during shutdown, in a step or in the wait for the next tick, ends the loop
        // quietly; any other failure is logged by type name only and the next tick retries.
        try
        {
            do
                try { store.PersistPublicLayouts(256); await store.PumpPublicEmbeddings(provider, 64, stop); }
                catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
                catch (Exception ex) { logger.LogWarning("Public semantic navigation step failed: {Type}", ex.GetType().Name); }
            while (await timer.WaitForNextTickAsync(stop));
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }
}

/// <summary>Public-safe candidate envelope: no browser/actor/detector/failure/event trace fields exist.</summary>
public sealed record PublicLayoutCandidate(string CardId,int CardRevision,PublicLayout Published,EmbeddingPosition Candidate,string RollbackLayoutVersion,string State="prototype_unverified_not_activated");
