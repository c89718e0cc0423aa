namespace DaldeLio;

/// <summary>
/// Runs one bounded document crawl over the frontier: take a candidate, fetch it through the
/// gateway (or recover its stored receipt after a restart), publish and parse what it read, and
/// complete or fail the candidate. It stops at the first budget, time or frontier boundary and
/// reports the ledger as it stands.
/// </summary>
public sealed class ProgrammaticRunner : IDisposable
{
    private readonly ProgrammaticCatalog catalog;
    private readonly ProgrammaticRunConfig config;
    private readonly IProgrammaticTransport transport;
    private readonly ProgrammaticBudget budget;
    private readonly ProgrammaticFrontier frontier;
    private readonly ProgrammaticGateway gateway;
    private readonly ProgrammaticParser parser = new();
    private int processed, localScopeBlocked, budgetSkipped, timeSkipped;

    public ProgrammaticRunner(ProgrammaticCatalog catalog, ProgrammaticRunConfig config, IProgrammaticTransport transport)
    {
        config.Validate(); this.catalog = catalog; this.config = config; this.transport = transport;
        budget = new ProgrammaticBudget(catalog, config); frontier = new ProgrammaticFrontier(catalog, config); gateway = new ProgrammaticGateway(catalog, config, transport, budget);
    }

    /// <summary>
    /// A resumed run first recovers documents whose receipts were stored before the restart, so
    /// nothing already paid for is fetched twice.
    /// </summary>
    public async Task<ProgrammaticRunReport> RunAsync(bool resume, CancellationToken token)
    {
        string stop; var emptyRounds = 0;
        while (true)
        {
            if (token.IsCancellationRequested || gateway.RemainingWall <= TimeSpan.Zero) { stop = "time_budget"; break; }
            if (!budget.CanStartDocument()) { stop = "budget_exhausted"; break; }
            var candidate = frontier.Take(DateTimeOffset.UtcNow);
            if (candidate is null)
            {
                frontier.ExpandDeferred();
                if (frontier.Pending == 0) { stop = "frontier_exhausted"; break; }
                var next = frontier.NextEligibleAt(); var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                if (next is { } at && at > now)
                {
                    var wait = TimeSpan.FromMilliseconds(at - now);
                    if (wait >= gateway.RemainingWall) { timeSkipped++; stop = "time_budget"; break; }
                    try { await Task.Delay(wait, token); } catch (OperationCanceledException) { stop = "time_budget"; break; }
                    continue;
                }
                // Only round-deferred candidates are left: a new round frees them, but two rounds
                // in a row without a take end the run.
                if (++emptyRounds > 2) { stop = "round_limit"; break; }
                frontier.NextRound(); continue;
            }
            emptyRounds = 0;
            var requestId = config.RunId + "-" + candidate.Id + "-" + candidate.AttemptGeneration;
            try
            {
                var receipt = (resume ? gateway.RecoverDocument(requestId, candidate.Url) : null)
                    ?? await gateway.FetchAsync(requestId, new ProgrammaticRequest("GET", candidate.Url), token);
                if (receipt.Status is < 200 or >= 300) { frontier.Fail(candidate, "http_" + receipt.Status); processed++; continue; }
                var read = receipt.AsRead();
                var source = candidate.SourceHint ?? new ProgrammaticSourceInput(candidate.Id, receipt.Sha256, candidate.Url) { Family = candidate.Family, ParentSourceId = candidate.ParentSourceId, EvidenceSpan = candidate.EvidenceSpan };
                var links = new List<ProgrammaticLinkCandidate>();
                foreach (var record in parser.ParseRecords(read, source))
                {
                    links.AddRange(record.Result.Links);
                    if (!record.Result.Data.Organizable) continue;
                    var publication = catalog.Submit(record.Source, read);
                    if (publication.Duplicate) continue;
                    var lease = catalog.Claim(publication.ResourceId, requestId + "-" + publication.MaterialId);
                    catalog.Complete(lease, record.Source, record.Result.Data);
                }
                frontier.Complete(candidate, receipt.Sha256, [.. links]);
                processed++;
            }
            catch (ProgrammaticPolicyException error) when (ProgrammaticPolicyException.SourceScoped(error.Code))
            {
                if (error.Code is "batch_document_scope" or "source_private_address") localScopeBlocked++;
                frontier.Fail(candidate, error.Code); processed++;
            }
            catch (ProgrammaticPolicyException error) when (ProgrammaticPolicyException.BudgetBoundary(error.Code))
            {
                budgetSkipped++; frontier.Fail(candidate, "pending", DateTimeOffset.UtcNow); stop = error.Code; break;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                timeSkipped++; frontier.Fail(candidate, "pending", DateTimeOffset.UtcNow); stop = "time_budget"; break;
            }
        }
        return Report(stop == "frontier_exhausted" ? "completed" : "stopped_at_boundary", stop);
    }

    private ProgrammaticRunReport Report(string status, string stop)
    {
        var snapshot = budget.Snapshot();
        var dispatch = new ProgrammaticDispatchSummary(localScopeBlocked, budgetSkipped, timeSkipped,
            (transport as ProgrammaticHttpTransport)?.DocumentExternalDispatchAttempts ?? 0, (transport as ProgrammaticHttpTransport)?.ProtocolExternalDispatchAttempts ?? 0,
            (transport as ProgrammaticFixtureTransport)?.FixtureDispatches ?? 0);
        return new ProgrammaticRunReport(config.RunId, status, stop, processed, frontier.Pending, snapshot.Requests, snapshot.ActualBytes, snapshot.ReservedBytes, snapshot.UncertainReservedBytes,
            0, (transport as ProgrammaticHttpTransport)?.ExternalDispatchAttempts ?? 0, config.Mode, dispatch);
    }

    /// <summary>
    /// The ledger of a failed run as it stands, classified by the caller.
    /// </summary>
    internal ProgrammaticRunReport ReadFailedReport(string classification) => Report(classification, "failed_" + classification);

    public void Dispose() { }
}
