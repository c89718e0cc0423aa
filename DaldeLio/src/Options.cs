/*
 * Parses the command-line flags into a run config, loads the frozen seeds into a catalog, and
 * writes a source ledger with its SHA-256 digest. It then runs the campaign in one of two ways:
 * through the parallel gate, which answers requests from a fixture manifest, or through a runner
 * that uses a fixture or live transport. Afterwards it derives static document and E2 partitions
 * from the config and validates that they fit the configured totals. A Ctrl+C handler is
 * registered only on the parallel path and is always removed in the finally block.
 */
namespace DaldeLio;

/// <summary>
/// A null MatchRpcMethod or MatchCursor only matches a request that has no JSON-RPC method or
/// cursor, because matching compares with ==.
/// </summary>
public sealed record ProgrammaticFixtureResponse(string Method, string Url, int Status, string Body, string ContentType = "application/json", string? MatchRpcMethod = null, string? MatchCursor = null, bool EchoRequestId = false, IReadOnlyDictionary<string, string>? Headers = null);
public sealed record ProgrammaticFixtureManifest(string SchemaVersion, ProgrammaticCandidate[] Seeds, ProgrammaticFixtureResponse[] Responses);
public static class ProgrammaticCommand
{
    /// <summary>
    /// Checks run in order: the path must be absolute, sit under the worktree, pass the ancestor
    /// check, and be at most 16 MiB. The strict UTF-8 decoder throws on invalid bytes.
    /// </summary>
    static string ReadInput(string path)
    {
        if (!Path.IsPathFullyQualified(path)) throw new ProgrammaticPolicyException("absolute_fixture_input_required");
        var full = Path.GetFullPath(path);
        // Adding the separator stops a sibling such as "/w/tree2" from passing as inside
        // "/w/tree", and also rejects the worktree root itself.
        if (!full.StartsWith(Path.GetFullPath(ServerLandingTrialEnvironment.Worktree) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new ProgrammaticPolicyException("fixture_input_outside_worktree");
        ServerLandingTrialEnvironment.SafeAncestors(full);
        if (new FileInfo(full).Length > 16 * 1024 * 1024L) throw new ProgrammaticPolicyException("fixture_manifest_limit");
        return File.ReadAllText(full, new System.Text.UTF8Encoding(false, true));
    }
    /// <summary>
    /// Produces 64 lowercase hex characters from the SHA-256 of the value's UTF-8 bytes.
    /// </summary>
    static string Hash(string value) => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));
    public static async Task<bool> TryRunAsync(string[] args)
    {
        // Returns false with no side effects when no argument starts with "--programmatic-", so
        // the caller can handle the arguments another way.
        if (!args.Any(a => a.StartsWith("--programmatic-", StringComparison.Ordinal))) return false;
        ProgrammaticRunConfig cfg = null!;
        string runId = null!;
        ProgrammaticCatalog cat = null!;
        ConsoleCancelEventHandler? handler = null;
        try
        {
            // NumberStyles.None accepts digits only, so a sign, whitespace or separators make the
            // parse throw FormatException.
            cfg = new ProgrammaticRunConfig(ProgrammaticKernel.One(args, "--programmatic-campaign-config"), ProgrammaticKernel.One(args, "--programmatic-run-dir"), ProgrammaticKernel.One(args, "--programmatic-run-id"), int.Parse(ProgrammaticKernel.One(args, "--programmatic-max-requests"), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture), long.Parse(ProgrammaticKernel.One(args, "--programmatic-max-response-bytes"), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture), long.Parse(ProgrammaticKernel.One(args, "--programmatic-max-document-bytes"), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture), int.Parse(ProgrammaticKernel.One(args, "--programmatic-max-wall-seconds"), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture), int.Parse(ProgrammaticKernel.One(args, "--programmatic-max-host-requests"), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture), int.Parse(ProgrammaticKernel.One(args, "--programmatic-max-e2-requests"), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture), long.Parse(ProgrammaticKernel.One(args, "--programmatic-max-e2-bytes"), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture), new[] { int.Parse(ProgrammaticKernel.One(args, "--programmatic-max-seeds"), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture) }[0], ProgrammaticKernel.One(args, "--programmatic-mode"), ProgrammaticKernel.One(args, "--programmatic-lifecycle"));
            runId = cfg.RunId;
            // Takes the argument after the first "--programmatic-transport". If the flag is absent
            // or is the last argument, it throws transport_required.
            var kind = args[Array.IndexOf(args, "--programmatic-transport") is var ti && ti >= 0 && ti + 1 < args.Length ? ti + 1 : throw new ProgrammaticPolicyException("transport_required")];
            var loadedSeeds = ProgrammaticCatalogReader.Load(File.ReadAllText(ProgrammaticKernel.One(args, "--programmatic-frozen-seeds")));
            var discovery = ProgrammaticCatalogReader.DeriveDiscovery(loadedSeeds);
            // The seeds are copied with RunId replaced by the config's run id before the catalog
            // is built.
            cat = new ProgrammaticCatalog(loadedSeeds with { RunId = cfg.RunId }, discovery);
            cat.Write(cfg.Path("source-ledger.json"));
            // The digest is computed from the text re-read from disk, so it matches the written
            // ledger file.
            File.WriteAllText(cfg.Path("source-ledger.sha256"), Hash(File.ReadAllText(cfg.Path("source-ledger.json"))));
            if (cfg.Lifecycle == "parallel" && kind == "fixture") {
                ProgrammaticFixtureManifest manifest = ProgrammaticFixtureCatalog.FromJson(ReadInput(ProgrammaticKernel.One(args, "--programmatic-fixture-manifest")));
                // The key joins method, normalized URL, RPC method and cursor. Rejecting
                // duplicates here matters because SingleOrDefault below would otherwise throw
                // InvalidOperationException during the run.
                if (manifest.Responses.GroupBy(r => r.Method + "\n" + ProgrammaticUrl.Normalize(r.Url) + "\n" + r.MatchRpcMethod + "\n" + r.MatchCursor).Any(g => g.Count() > 1)) throw new ProgrammaticPolicyException("duplicate_fixture_response");
                ProgrammaticFixtureTransport transport = new ProgrammaticFixtureTransport(manifest, cfg.RunDir, cfg.RunId);
                // Cancels automatically once MaxWallSeconds have elapsed.
                var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(cfg.MaxWallSeconds));
                // Setting e.Cancel keeps the process alive so the gate can stop through the token
                // rather than being killed.
                handler = (_, e) => { e.Cancel = true; cancel.Cancel(); }; 
                Console.CancelKeyPress += handler;
                await ProgrammaticFirstParallelGate.RunAsync(cfg, cat, (request, token) => {
                    // A body that is not a JSON object yields a null doc, which leaves both method
                    // and cursor null.
                    var doc = request.Body is null ? null : System.Text.Json.Nodes.JsonNode.Parse(request.Body) as System.Text.Json.Nodes.JsonObject;
                    string? method = doc?["method"]?.GetValue<string>();
                    string? cursor = (doc?["params"] as System.Text.Json.Nodes.JsonObject)?["cursor"]?.GetValue<string>();
                    // The fixture URL is normalized, but request.Url is compared as given. If
                    // nothing matches, ProgrammaticFixtureMissingException is thrown.
                    var response = manifest.Responses.SingleOrDefault(r => r.Method == request.Method && ProgrammaticUrl.Normalize(r.Url) == request.Url && r.MatchRpcMethod == method && r.MatchCursor == cursor) ?? throw new ProgrammaticFixtureMissingException();
                    string body = response.Body;
                    if (response.EchoRequestId) {
                        var bodyNode = System.Text.Json.Nodes.JsonNode.Parse(body) as System.Text.Json.Nodes.JsonObject ?? throw new ProgrammaticPolicyException("fixture_echo_requires_JSON_object");
                        // The id is deep-cloned because a JsonNode can have only one parent. A
                        // request without an id sets "id" to null.
                        bodyNode["id"] = doc?["id"]?.DeepClone();
                        body = bodyNode.ToJsonString(Json.Options);
                    }
                    return Task.FromResult(new ProgrammaticResponse(response.Status, System.Text.Encoding.UTF8.GetBytes(body), response.ContentType, response.Headers));
                }, new ProgrammaticNonForkingLineageStore(cfg), () => transport, cancel);
            }
            else
            {
                using ProgrammaticRunner runner = kind == "fixture" ? new(cfg, cat, new HttpClient(new ProgrammaticFixtureTransport(ProgrammaticFixtureCatalog.FromJson(ReadInput(ProgrammaticKernel.One(args, "--programmatic-fixture-manifest"))), cfg.RunDir, cfg.RunId))) : kind == "live" ? new(cfg, cat, new ProgrammaticLiveTransport(cfg.MaxResponseBytes)) : throw new ProgrammaticPolicyException("unknown_transport");
                await Task.Run(runner.Run);
            }
            // Example: MaxRequests 100 and MaxE2Requests 30 give min(60, 70) = 60 document
            // requests. MaxWallSeconds 300 gives 120 seconds for documents and min(120, 180) = 120
            // for E2.
            var staticDocumentLimit = new ProgrammaticPartitionLimit(Math.Min(60, cfg.MaxRequests - cfg.MaxE2Requests), Math.Min(cfg.MaxResponseBytes, cfg.MaxDocumentBytes), Math.Min(120, cfg.MaxWallSeconds));
            var staticE2Limit = new ProgrammaticPartitionLimit(cfg.MaxE2Requests, cfg.MaxE2Bytes, Math.Min(120, cfg.MaxWallSeconds - staticDocumentLimit.WallSeconds));
            var staticPartitions = new ProgrammaticStaticPartitions(staticDocumentLimit, staticE2Limit) { Document = staticDocumentLimit, E2 = staticE2Limit };
            staticPartitions.Validate(cfg);
        }
        finally
        {
            // Runs even when the run throws, so no handler referencing the token source outlives
            // the call.
            if (handler is not null) Console.CancelKeyPress -= handler;
        }
        return true;
    }

    
}
public sealed record ProgrammaticPartitionLimit(int Requests, long Bytes, int WallSeconds);
public sealed record ProgrammaticStaticPartitions(ProgrammaticPartitionLimit Document, ProgrammaticPartitionLimit E2)
{
    public void Validate(ProgrammaticRunConfig config)
    {
        // The long casts keep the request and wall-time sums from overflowing int. Bytes are
        // checked by subtraction: with MaxResponseBytes 1000 and E2.Bytes 400, a Document.Bytes of
        // 700 exceeds 600 and fails.
        if (Document is null || E2 is null || new[] { Document, E2 }.Any(p => p.Requests < 0 || p.Bytes < 0 || p.WallSeconds < 0) || (long)Document.Requests + E2.Requests > config.MaxRequests || Document.Bytes > config.MaxResponseBytes - E2.Bytes || (long)Document.WallSeconds + E2.WallSeconds > config.MaxWallSeconds || E2.Requests > config.MaxE2Requests || E2.Bytes > config.MaxE2Bytes) throw new ArgumentException("Static partitions must fit within the total and existing protocol limits; borrowing is forbidden.");
    }
}
