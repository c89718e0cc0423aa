namespace DaldeLio;

/// <summary>
/// Background loop that takes the accepted public sources still processing, reads each once with
/// PublicSourceReader and records the outcome: CompletePublicSource for an answer (a non-success
/// status is recorded there as failed), FailPublicSource for a read or card that failed.
/// </summary>
public static class PublicSourceWorker
{
    public static async Task Run(CatalogStore catalog, string origin, ILogger logger, CancellationToken stop)
    {
        var reader = new PublicSourceReader();
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
        try
        {
            do
            {
                foreach (var (id, request) in catalog.PendingPublicSources(10))
                {
                    if (stop.IsCancellationRequested) break;
                    try
                    {
                        PublicSourceDocument source;
                        try { source = await reader.ReadAsync(request.GetProperty("source_url").GetString()!, stop); }
                        catch (Exception ex) when (ex is not OperationCanceledException || !stop.IsCancellationRequested)
                        {
                            if (ex is ApiFault fault) catalog.FailPublicSource(id, fault.Code, fault.Message, origin);
                            else catalog.FailPublicSource(id, "source_fetch_failed", "来源读取失败；没有发布。", origin);
                            continue;
                        }
                        try { catalog.CompletePublicSource(id, request, source, origin); }
                        catch (ApiFault fault) { catalog.FailPublicSource(id, fault.Code, fault.Message, origin); }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException) { logger.LogWarning("Public source step deferred: {Type}", ex.GetType().Name); }
                }
            }
            while (await timer.WaitForNextTickAsync(stop));
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }
}
