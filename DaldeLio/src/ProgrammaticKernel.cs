using System.Text;
using System.Text.Json;

namespace DaldeLio;

/// <summary>
/// Strict reading of the programmatic command line.
/// </summary>
public static class ProgrammaticKernel
{
    /// <summary>
    /// The value of a flag that must appear exactly once and be followed by a value that is not
    /// itself a flag.
    /// </summary>
    public static string One(string[] args, string flag)
    {
        var at = Enumerable.Range(0, args.Length).Where(i => args[i] == flag).ToArray();
        if (at.Length != 1 || at[0] + 1 >= args.Length || args[at[0] + 1].StartsWith("--", StringComparison.Ordinal)) throw new ProgrammaticPolicyException("exact_argument_required");
        return args[at[0] + 1];
    }

    /// <summary>
    /// Path of a named file inside the run directory, which is created on first use.
    /// </summary>
    public static string Path(this ProgrammaticRunConfig config, string name)
    {
        var path = System.IO.Path.Combine(config.RunDir, name); ServerLandingTrialEnvironment.SafeAncestors(path);
        Directory.CreateDirectory(config.RunDir);
        return path;
    }
}

/// <summary>
/// The frozen seed list of one campaign run.
/// </summary>
public sealed record ProgrammaticSeedLedger(string SchemaVersion, string RunId, ProgrammaticCandidate[] Seeds);

public static class ProgrammaticCatalogReader
{
    public const string Schema = "pelnoro.programmatic-seeds.v1";

    /// <summary>
    /// Seeds are 1 to 128 distinct public URLs of known families; each gets a stable id from its
    /// family and normalised URL.
    /// </summary>
    public static ProgrammaticSeedLedger Load(string text)
    {
        var ledger = JsonSerializer.Deserialize<ProgrammaticSeedLedger>(text, Json.Options) ?? throw new ProgrammaticPolicyException("seed_ledger_required");
        string[] families = ["registry", "package_index", "repository_chain", "directory_chain"];
        if (ledger.SchemaVersion != Schema || ledger.Seeds is not { Length: >= 1 and <= 128 }) throw new ProgrammaticPolicyException("seed_ledger_schema");
        var seeds = ledger.Seeds.Select(s =>
        {
            if (s is null || !families.Contains(s.Family, StringComparer.Ordinal) || string.IsNullOrWhiteSpace(s.RootSeedId)) throw new ProgrammaticPolicyException("seed_ledger_schema");
            var url = ProgrammaticSafety.RequireUrl(s.Url);
            return s with { Url = url, OriginalUrl = s.Url, Id = s.Id.Length > 0 ? s.Id : ServerLandingTrialContract.Hash(new { s.Family, url })[..32] };
        }).ToArray();
        if (seeds.Select(s => s.Url).Distinct(StringComparer.Ordinal).Count() != seeds.Length) throw new ProgrammaticPolicyException("seed_ledger_duplicate");
        return ledger with { Seeds = seeds };
    }

    /// <summary>
    /// The distinct public origins the seeds open, in first-seen order; discovery never leaves them
    /// on its own.
    /// </summary>
    public static string[] DeriveDiscovery(ProgrammaticSeedLedger ledger) => [.. ledger.Seeds.Select(s => new Uri(s.Url).GetLeftPart(UriPartial.Authority)).Distinct(StringComparer.Ordinal)];
}

public static class ProgrammaticFixtureCatalog
{
    public const string Schema = "pelnoro.programmatic-fixture-manifest.v1";

    /// <summary>
    /// A manifest of canned responses: each URL must be a public URL, and a response that echoes
    /// the request id must carry a JSON body.
    /// </summary>
    public static ProgrammaticFixtureManifest FromJson(string text)
    {
        var manifest = JsonSerializer.Deserialize<ProgrammaticFixtureManifest>(text, Json.Options) ?? throw new ProgrammaticPolicyException("fixture_manifest_required");
        if (manifest.SchemaVersion != Schema || manifest.Responses is null || manifest.Seeds is null) throw new ProgrammaticPolicyException("fixture_manifest_schema");
        foreach (var response in manifest.Responses)
            if (response is null || response.Method is not ("GET" or "POST" or "DELETE") || response.Status is < 100 or > 599 || response.Body is null) throw new ProgrammaticPolicyException("fixture_manifest_schema");
            else ProgrammaticSafety.RequireUrl(response.Url);
        return manifest;
    }
}

/// <summary>
/// Record of which ledger a run committed to; a run id is never bound to a second ledger.
/// </summary>
public interface ICommittedLineageStore
{
    void Commit(string runId, string ledgerSha256);
    string? Committed(string runId);
}

/// <summary>
/// Keeps the lineage in lineage.json of the run directory, written once: committing the same
/// ledger again is accepted, committing another one is a fork and is refused.
/// </summary>
public sealed class ProgrammaticNonForkingLineageStore(ProgrammaticRunConfig config) : ICommittedLineageStore
{
    private string File => config.Path("lineage.json");

    public string? Committed(string runId)
    {
        if (!System.IO.File.Exists(File)) return null;
        var lineage = JsonSerializer.Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(File, new UTF8Encoding(false, true)), Json.Options);
        return lineage is not null && lineage.TryGetValue("run_id", out var run) && run == runId ? lineage.GetValueOrDefault("ledger_sha256") : null;
    }

    public void Commit(string runId, string ledgerSha256)
    {
        if (!ServerLandingTrialContract.Sha(ledgerSha256)) throw new ProgrammaticPolicyException("lineage_ledger_hash");
        if (Committed(runId) is { } existing) { if (existing != ledgerSha256) throw new ProgrammaticPolicyException("lineage_fork_refused"); return; }
        if (System.IO.File.Exists(File)) throw new ProgrammaticPolicyException("lineage_fork_refused");
        using var stream = new FileStream(File, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        stream.Write(Encoding.UTF8.GetBytes(Json.String(new Dictionary<string, string> { ["run_id"] = runId, ["ledger_sha256"] = ledgerSha256 }))); stream.Flush(true);
    }
}

/// <summary>
/// The parallel lifecycle of a fixture run: the ledger is committed to its lineage first, then the
/// document crawl runs with every request answered by the fixture handler.
/// </summary>
public static class ProgrammaticFirstParallelGate
{
    public static async Task RunAsync(ProgrammaticRunConfig config, ProgrammaticCatalog ledger, Func<ProgrammaticRequest, CancellationToken, Task<ProgrammaticResponse>> handler,
        ICommittedLineageStore lineage, Func<ProgrammaticFixtureTransport> transport, CancellationTokenSource cancel)
    {
        if (!transport().IsOffline) throw new ProgrammaticPolicyException("offline_transport_required");
        lineage.Commit(config.RunId, ProgrammaticBatchContract.Hash(ledger.Seeds));
        using var runner = new ProgrammaticRunner(config, ledger, new ProgrammaticFixtureTransport(config, handler));
        await runner.RunCampaignAsync(cancel.Token);
    }
}

/// <summary>
/// Live transport of a campaign run: the guarded HTTP transport with every response bounded by
/// the run's response byte limit.
/// </summary>
public sealed class ProgrammaticLiveTransport(long maxResponseBytes) : IProgrammaticBoundedTransport
{
    private readonly ProgrammaticHttpTransport http = new();
    public bool IsOffline => http.IsOffline;
    public Task<ProgrammaticResponse> SendAsync(ProgrammaticRequest request, CancellationToken token) => http.SendAsync(request, token);
    public Task<ProgrammaticResponse> SendBoundedAsync(ProgrammaticRequest request, int wireLimit, int decodedLimit, Action<long> onObserved, CancellationToken token)
        => http.SendBoundedAsync(request, (int)Math.Min(wireLimit, maxResponseBytes), decodedLimit, onObserved, token);
}
