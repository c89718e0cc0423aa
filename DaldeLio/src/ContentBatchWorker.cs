namespace DaldeLio;

/// <summary>
/// Background loop that runs one of the catalog's bounded content batches (backfill jobs, the
/// once-only publication policy audit, independent content rechecks) until the stop token is
/// cancelled.
/// </summary>
public static class ContentBatchWorker
{
    public static async Task Run(string name, Func<bool> batch, ILogger logger, CancellationToken stop)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
        try
        {
            do
            {
                // Up to eight batches per tick while one reports more; a failed step is logged by
                // type and retried on the next tick.
                try { for (var i = 0; i < 8 && !stop.IsCancellationRequested && batch(); i++) { } }
                catch (Exception ex) when (ex is not OperationCanceledException) { logger.LogWarning("{Name} step deferred: {Type}", name, ex.GetType().Name); }
            }
            while (await timer.WaitForNextTickAsync(stop));
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }
}
