namespace DaldeLio;

/// <summary>
/// Background loop of the public gap review, verified cache first: claims each received gap that
/// is due and completes it with the documented recipe that stored, hash-matched public evidence
/// supports, or leaves its result unknown when no such evidence or rule exists. It reads no source:
/// gaps are claimed cache-only (see README).
/// </summary>
public static class PublicGapWorker
{
    public static async Task Run(Store store, string origin, ILogger logger, CancellationToken stop)
    {
        var catalog = store.Catalog!;
        DeepInspectionBudget? budget = null;
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        try
        {
            do
            {
                try
                {
                    // The budget keeps the review runs; a store it refuses is retried on the next tick.
                    budget ??= new DeepInspectionBudget(store);
                    while (!stop.IsCancellationRequested && catalog.HasPendingPublicGap() && catalog.ClaimCachedPublicGap(origin) is { } work)
                    {
                        // Depth and profile are null for a gap on a card without a deep profile.
                        var recipe = work.Depth?.Evidence.Where(e => e.EvidenceType == "documentation" && e.ProfileIds.Contains(work.Profile?.ProfileId ?? "")).Take(8)
                            .Select(budget.CachedGapEvidence).OfType<CachedPublicEvidence>().Select(cached => CatalogStore.CachedDocumentationRecipe(work, cached))
                            .FirstOrDefault(found => found is not null);
                        catalog.CompleteCachedPublicGap(work, origin, recipe?.Deep, recipe?.Contracts!, recipe is null ? "cached_evidence_unavailable" : "cached_documentation_recipe");
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException) { logger.LogWarning("Public gap review deferred: {Type}", ex.GetType().Name); }
            }
            while (await timer.WaitForNextTickAsync(stop));
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }
}
