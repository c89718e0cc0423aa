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
    /// A campaign run over a seed ledger: the run's own catalog is opened under its run directory
    /// and the ledger's seeds (at most MaxSeeds) are enqueued. Without a batch lease only an
    /// offline transport is accepted.
    /// </summary>
    public ProgrammaticRunner(ProgrammaticRunConfig config, ProgrammaticCatalog ledger, IProgrammaticTransport transport) : this(new ProgrammaticCatalog(config), config, transport)
    {
        if (!transport.IsOffline && config.BatchLease is null) throw new ProgrammaticPolicyException("offline_transport_required");
        foreach (var seed in (ledger.Seeds?.Seeds ?? []).Take(config.MaxSeeds ?? int.MaxValue)) frontier.Enqueue(seed);
    }

    /// <summary>
    /// Only for a client over the fixture handler, which never reaches the network.
    /// </summary>
    internal ProgrammaticRunner(ProgrammaticRunConfig config, ProgrammaticCatalog ledger, HttpClient client) : this(config, ledger, new ClientTransport(client)) { }

    private sealed class ClientTransport(HttpClient client) : IProgrammaticTransport
    {
        public bool IsOffline => true;
        public async Task<ProgrammaticResponse> SendAsync(ProgrammaticRequest request, CancellationToken token)
        {
            using var message = new HttpRequestMessage(new HttpMethod(request.Method), request.Url) { Content = request.Body is null ? null : new ByteArrayContent(request.Body) };
            foreach (var header in request.Headers ?? new Dictionary<string, string>()) message.Headers.TryAddWithoutValidation(header.Key, header.Value);
            using var response = await client.SendAsync(message, token);
            var headers = response.Headers.Concat(response.Content.Headers).ToDictionary(h => h.Key, h => string.Join(",", h.Value), StringComparer.OrdinalIgnoreCase);
            return new ProgrammaticResponse((int)response.StatusCode, await response.Content.ReadAsByteArrayAsync(token), response.Content.Headers.ContentType?.ToString() ?? "text/plain", headers);
        }
    }

    /// <summary>
    /// Runs the campaign within its wall limit and keeps the report as run-report.json in the run
    /// directory.
    /// </summary>
    public void Run()
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(config.MaxWallSeconds));
        RunCampaignAsync(deadline.Token).GetAwaiter().GetResult();
    }

    internal async Task<ProgrammaticRunReport> RunCampaignAsync(CancellationToken token)
    {
        var report = await RunAsync(false, token);
        ProgrammaticBatchDelivery.SaveNew(config.Path("run-report.json"), Json.String(report), 1048576);
        return report;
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
