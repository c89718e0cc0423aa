/*
 * Runs intent matching in the background: every two seconds it calls the catalog's match pump
 * against the account store, until the stop token is cancelled.
 */
namespace DaldeLio;

public static class IntentMatchWorker
{
    public static async Task Run(CatalogStore catalog, IntentAccountStore accounts, ILogger logger, CancellationToken stop)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
        try
        {
            do
            {
                // Each tick runs up to eight pumps of 32 and stops early on cancellation. A
                // failure is logged only by its type name, and the loop keeps going on the next
                // tick.
                try { for (var i=0;i<8 && !stop.IsCancellationRequested;i++) catalog.PumpIntentMatches(accounts, 32); }
                catch (Exception ex) when (ex is not OperationCanceledException) { logger.LogWarning("Structured matching step deferred: {Type}", ex.GetType().Name); }
            }
            while (await timer.WaitForNextTickAsync(stop));
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }
}
