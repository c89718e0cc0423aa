/*
 * Collects a fixed set of source files from one public Git repository at a single commit, and
 * proves each byte against Git's own object hashes before recording it as evidence. InspectAsync
 * does a live read through the inspection reader and budget run. RestoreAsync replays the same
 * collection from a stored receipt and its cached documents. Both hand Collect a fetch delegate
 * and a pin callback, so the same chain of checks runs in both modes: resolve HEAD, bind the
 * commit, verify the tree, then verify each selected blob. Any failed check raises ApiFault 409,
 * and the caller clears all gathered evidence.
 */
using System.Text;
using System.Text.Json;

namespace DaldeLio;

/// <summary>Transport-only collector for one frozen exact-version pdfplumber source chain.</summary>
public sealed class PdfplumberInspectionAdapter
{
    /// <summary>
    /// Starts runs, records attempts, binds the resolved commit and later serves receipts and
    /// cached documents for RestoreAsync.
    /// </summary>
    private DeepInspectionBudget budget;
    /// <summary>
    /// Performs the bound network reads for InspectAsync; RestoreAsync never uses it.
    /// </summary>
    private DeepInspectionReader inspector;

    public const string Repository = "https://github.com/jsvine/pdfplumber";
    public const string Api = "https://api.github.com/repos/jsvine/pdfplumber";
    public const string Raw = "https://raw.githubusercontent.com/jsvine/pdfplumber";
    /// <summary>
    /// Resolves the default branch head to one commit; ResolverUrl also accepts this URL's
    /// commit-specific form.
    /// </summary>
    public const string Resolver = "https://api.github.com/repos/jsvine/pdfplumber/commits/HEAD";
    private const string Schema = "pelnoro.pdfplumber-inspection.v1";

    public PdfplumberInspectionAdapter(DeepInspectionBudget budget, DeepInspectionReader inspector)
    {
        this.budget = budget;
        this.inspector = inspector;
    }

    /// <summary>
    /// Accepts only a full 40-character lowercase hex object id, so uppercase digits, short ids and
    /// ref names all fail.
    /// </summary>
    private static bool Sha(string? value) => value is { Length: 40 } &&
        value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Every failed check becomes an HTTP 409 ApiFault carrying the given code, which the callers
    /// turn into a partial_unknown reason.
    /// </summary>
    private static void Require(bool ok, string code)
    {
        if (!ok) throw new ApiFault(409, code, "The frozen repository/version/path cannot be established; no capability conclusion.");
    }

    private static void Plan(PdfplumberInspectionPlan plan)
    {
        // A null ExpectedCommit means whatever HEAD resolves to is accepted; a non-null one must
        // already be a full commit id.
        if (plan is null || !Rules.IdRegex().IsMatch(plan.ProfileId) || (plan.ExpectedCommit is not null && !Sha(plan.ExpectedCommit)))
            throw new ArgumentException("Explicit profile and optional full commit are required; moving refs are not expected versions.");
    }

    /// <summary>
    /// Used as the redirect acceptor for tree and blob reads, so any redirect away from the exact
    /// requested URL aborts the read.
    /// </summary>
    private static void Exact(string actual, string expected) { PublicContributionValidation.PublicUrl(actual); Require(actual == expected, "repository_redirect_version_conflict"); }
    private static void ResolverUrl(string actual)
    {
        PublicContributionValidation.PublicUrl(actual);
        const string p = "https://api.github.com/repos/jsvine/pdfplumber/commits/";
        // The suffix after the commits prefix must be exactly a full id, so a redirect to a branch
        // or tag name fails.
        Require(actual == Resolver || (actual.StartsWith(p, StringComparison.Ordinal) && Sha(actual[p.Length..])), "repository_redirect_scope_conflict");
    }

    private static JsonElement Object(PublicSourceRead read)
    {
        // Re-derives the byte count and SHA-256 from the text and requires both to match what the
        // read reported, so a mis-decoded or altered body is rejected before it is parsed.
        Require(!read.Truncated, "repository_document_truncated");
        Require(Encoding.UTF8.GetByteCount(read.Text) == read.DecodedBytes &&
            Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(read.Text))) == read.Sha256,
            "repository_encoding_or_digest_conflict");
        // Clone is needed because the JsonDocument is disposed on leaving the block; returning
        // RootElement directly would leave it unusable.
        try { using var document = JsonDocument.Parse(read.Text, new JsonDocumentOptions { MaxDepth = 32 }); Require(document.RootElement.ValueKind == JsonValueKind.Object, "repository_json_invalid"); return document.RootElement.Clone(); }
        catch (JsonException) { throw new ApiFault(409, "repository_json_invalid", "Repository metadata is not complete JSON."); }
    }

    private static string String(JsonElement o, string key)
    {
        // Any missing key, non-object container or non-string value gives
        // repository_metadata_missing; there is no default.
        if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.String)
            throw new ApiFault(409, "repository_metadata_missing", "Required repository metadata is missing.");
        return v.GetString()!;
    }

    internal static string GitObject(string kind, byte[] bytes)
    {
        // Builds Git's loose-object header "kind length NUL"; for example a 5-byte blob hashes
        // "blob 5\0" followed by the bytes with SHA-1, which must equal the id the tree reports.
        var header = Encoding.ASCII.GetBytes(kind + " " + bytes.Length + "\0");
        var all = new byte[header.Length + bytes.Length];
        header.CopyTo(all, 0); bytes.CopyTo(all, header.Length);
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA1.HashData(all));
    }

    private static string TreeDigest(IEnumerable<Entry> entries)
    {
        // Sorts by raw UTF-8 bytes of the last path segment, with "/" appended for subtrees as Git
        // does; for example file "a.py" sorts before tree "a", because '.' (0x2E) is lower than
        // '/' (0x2F).
        var named = entries.OrderBy(e => Encoding.UTF8.GetBytes(e.Path[(e.Path.LastIndexOf('/') + 1)..] + (e.Type == "tree" ? "/" : "")), Comparer<byte[]>.Create((a,b)=>a.AsSpan().SequenceCompareTo(b)));
        using var body = new MemoryStream();
        foreach (var entry in named)
        {
            var name = entry.Path[(entry.Path.LastIndexOf('/') + 1)..];
            // Git stores tree modes without leading zeros, so "040000" is written as "40000"; each
            // name is followed by the 20 raw bytes of the entry id.
            var header = Encoding.UTF8.GetBytes(entry.Mode.TrimStart('0') + " " + name + "\0");
            body.Write(header); body.Write(Convert.FromHexString(entry.Sha));
        }
        return GitObject("tree", body.ToArray());
    }

    private static Entry[] Entries(JsonElement json, string tree)
    {
        // The listing must describe the very tree the commit named, and "truncated" must be
        // present and false, so a partial recursive listing cannot pass.
        Require(String(json, "sha") == tree && String(json, "url") == $"{Api}/git/trees/{tree}", "repository_tree_version_conflict");
        Require(json.TryGetProperty("truncated", out var truncated) && truncated.ValueKind == JsonValueKind.False, "repository_tree_truncated");
        Require(json.TryGetProperty("tree", out var array) && array.ValueKind == JsonValueKind.Array && array.GetArrayLength() <= 10000, "repository_tree_invalid");
        var result = new List<Entry>();
        foreach (var item in array.EnumerateArray())
        {
            var path = String(item, "path"); var mode = String(item, "mode"); var type = String(item, "type"); var sha = String(item, "sha");
            // Rejects empty, over-long, control-character, empty-segment, "." and ".." paths, so
            // every path maps to one clean relative location.
            Require(path.Length is > 0 and <= 512 && !path.Any(char.IsControl) && path.Split('/').All(p=>p.Length>0 && p is not "." and not ".."), "repository_tree_path_invalid");
            Require(Sha(sha), "repository_tree_path_invalid");
            // Only regular, executable and symlink blobs, directories and submodule commits are
            // allowed, each with its one matching mode.
            Require(type is "blob" ? mode is "100644" or "100755" or "120000" : type is "tree" ? mode == "040000" : type == "commit" && mode == "160000", "repository_tree_entry_invalid");
            // Size is kept only when it is a non-negative int32; entries without one, such as
            // trees, get null.
            int? size = item.TryGetProperty("size", out var s) && s.ValueKind == JsonValueKind.Number && s.TryGetInt32(out var v) && v >= 0 ? v : null;
            result.Add(new(path, mode, type, sha, size));
        }
        // Paths must be unique under ordinal comparison before they can serve as dictionary keys
        // below.
        Require(result.Select(e=>e.Path).Distinct(StringComparer.Ordinal).Count() == result.Count, "repository_path_ambiguous");
        var lookup = result.ToDictionary(e=>e.Path,StringComparer.Ordinal);
        // Groups entries by parent directory, with root entries under the empty key, so each
        // tree's direct children can be rehashed.
        var children = result.ToLookup(e=>e.Path.Contains('/') ? e.Path[..e.Path.LastIndexOf('/')] : "",StringComparer.Ordinal);
        foreach(var child in result.Where(e=>e.Path.Contains('/')))
        {
            var parent=child.Path[..child.Path.LastIndexOf('/')];
            // Every nested entry needs its parent directory listed as a tree, so the listing
            // cannot skip levels.
            Require(lookup.TryGetValue(parent,out var p)&&p.Type=="tree","repository_tree_parent_missing");
        }
        // Recomputing each directory's digest from its children, and then the root's from
        // top-level entries, proves the listing is complete and unaltered against the commit's
        // tree id.
        foreach(var dir in result.Where(e=>e.Type=="tree"))
            Require(TreeDigest(children[dir.Path]) == dir.Sha, "repository_tree_content_conflict");
        Require(TreeDigest(result.Where(e=>!e.Path.Contains('/'))) == tree, "repository_tree_content_conflict");
        return result.ToArray();
    }

    private static (string Role, Entry Entry)[] Select(Entry[] entries)
    {
        // Matching is case-insensitive, so two paths differing only in case count as ambiguous; a
        // selected file must be a regular blob with a known size below 128 KiB.
        Entry file(string path) { var a = entries.Where(e=>e.Path.Equals(path,StringComparison.OrdinalIgnoreCase)).ToArray(); Require(a.Length==1, a.Length==0?"repository_file_missing":"repository_path_ambiguous"); var e=a[0]; Require(e.Type=="blob" && e.Mode is "100644" or "100755", "repository_selected_not_file"); Require(e.Size is >= 0 and < 131072, "repository_file_size_unknown_or_exceeded"); return e; }
        // Exactly one README variant may exist at the top level; zero or several stops the read.
        var readme = entries.Where(e => new[] { "README.md", "README.rst", "README.txt", "README" }.Contains(e.Path, StringComparer.OrdinalIgnoreCase)).ToArray();
        Require(readme.Length == 1, readme.Length == 0 ? "repository_file_missing" : "repository_path_ambiguous");
        // The first manifest name present in this priority order wins, even when several exist.
        var manifest = new[] { "pyproject.toml", "setup.cfg", "setup.py" }.FirstOrDefault(p=>entries.Any(e=>e.Path.Equals(p,StringComparison.OrdinalIgnoreCase)));
        Require(manifest is not null, "repository_manifest_missing");
        return [("readme", file(readme[0].Path)), ("manifest", file(manifest!)), ("table_implementation", file("pdfplumber/table.py")), ("page_entry", file("pdfplumber/page.py"))];
    }

    private async Task<(string Commit, string Tree, PublicSourceRead? Landing)> Collect(
        PdfplumberInspectionPlan plan,
        Func<string, string, Action<string>, Task<PublicSourceRead>> fetch,
        Action<string, PublicSourceRead> pin,
        List<PdfplumberSourceEvidence> evidence)
    {
        PublicSourceRead? landing = null;
        if (plan.IncludeLandingPage)
        {
            // The landing page may redirect only to itself, with or without a trailing slash, and
            // its recorded URL and check time must be set.
            landing = await fetch(Repository, "page", actual => { PublicContributionValidation.PublicUrl(actual); Require(actual == Repository || actual == Repository + "/", "repository_landing_scope_conflict"); });
            Require(landing.Document.Url == Repository && landing.Document.CheckedAt != default, "repository_landing_scope_conflict");
            var landingBytes = Encoding.UTF8.GetBytes(landing.Text);
            Require(!landing.Truncated && landingBytes.Length == landing.DecodedBytes && Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(landingBytes)) == landing.Sha256, "repository_landing_digest_conflict");
        }
        var read = await fetch(Resolver, "text", ResolverUrl);
        var json = Object(read);
        var commit = String(json, "sha");
        // The commit id, its API URL and its HTML URL must all agree before the commit is trusted.
        Require(Sha(commit) && String(json, "url") == $"{Api}/commits/{commit}" && String(json, "html_url") == $"{Repository}/commit/{commit}", "repository_commit_scope_conflict");
        // The resolver may end at its own URL or at the commit-specific URL for this same commit,
        // and nowhere else.
        Require(read.Document.FinalUrl == Resolver || read.Document.FinalUrl == $"{Api}/commits/{commit}", "repository_resolver_commit_conflict");
        Require(plan.ExpectedCommit is null || plan.ExpectedCommit == commit, "repository_expected_commit_conflict");
        Require(json.TryGetProperty("commit", out var commitObj) && commitObj.ValueKind == JsonValueKind.Object, "repository_commit_tree_missing");
        Require(commitObj.TryGetProperty("tree", out var treeObj), "repository_commit_tree_missing");
        var tree = String(treeObj, "sha");
        Require(Sha(tree) && String(treeObj, "url") == $"{Api}/git/trees/{tree}", "repository_commit_tree_conflict");
        // Pins the commit before any tree or blob is fetched, so later reads belong to a fixed
        // version.
        pin(commit, read);
        var treeUrl = $"{Api}/git/trees/{tree}?recursive=1";
        var treeRead = await fetch(treeUrl, "tree", actual => Exact(actual, treeUrl));
        foreach (var (role, entry) in Select(Entries(Object(treeRead), tree)))
        {
            // Each path segment is escaped separately so the slashes stay as separators; the
            // commit id in the URL keeps the read on the pinned version.
            var url = $"{Raw}/{commit}/" + string.Join('/', entry.Path.Split('/').Select(Uri.EscapeDataString));
            var kind = entry.Path.EndsWith(".py", StringComparison.OrdinalIgnoreCase) ? "source" : "text";
            var r = await fetch(url, kind, actual => Exact(actual, url));
            Require(!r.Truncated, "repository_document_truncated");
            var bytes = Encoding.UTF8.GetBytes(r.Text);
            // A blob passes only if its SHA-256, its decoded size, the tree's recorded size and
            // its Git blob hash all agree.
            Require(bytes.Length == r.DecodedBytes && Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes)) == r.Sha256 &&
                r.DecodedBytes == entry.Size && GitObject("blob", bytes) == entry.Sha, "repository_blob_version_conflict");
            Require(r.Document.CheckedAt != default, "repository_source_time_unknown");
            // The locator spans the whole file, so "a\nb\n" has two newlines and becomes L1-L3;
            // only the README is classed as documentation.
            evidence.Add(new(role, entry.Path, plan.ProfileId, commit, role=="readme" ? "documentation" : "static_code", url, entry.Path + "@" + commit + ":L1-L" + (r.Text.Count(c => c == '\n') + 1), r.Sha256, entry.Sha, r.DecodedBytes, r.Document.CheckedAt));
        }
        return (commit, tree, landing);
    }

    /// <summary>
    /// The live read: one calibration run fetches the landing page (when asked), the HEAD commit,
    /// its tree and the selected files, every document cached in the run. The commit is bound to
    /// the run once from the confirmed resolver document. A scope or digest fault leaves the
    /// result partial_unknown with no evidence; nothing is executed.
    /// </summary>
    public async Task<PdfplumberInspectionResult> InspectAsync(PdfplumberInspectionPlan plan, CancellationToken token)
    {
        Plan(plan);
        // The run starts with its version unresolved; the pin callback binds the commit once the
        // resolver document is confirmed.
        var run = budget.Begin(plan.AttemptId, Repository, "calibration", plan.ProfileId, "unresolved");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        var remaining = run.RemainingTime();
        // The linked token cancels at the run's remaining time, or at once if that is already zero
        // or below.
        linked.CancelAfter(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero);
        var evidence = new List<PdfplumberSourceEvidence>(); var reasons = new List<string>();
        string? commit = null, tree = null; PublicSourceRead? landing = null;
        var persistenceFailed = false;
        // Marks the first persistence exception and rethrows it, so the catch filters below tell a
        // storage failure from an ordinary fault.
        void Persist(Action operation)
        {
            try { operation(); }
            catch (Exception) when (!persistenceFailed) { persistenceFailed = true; throw; }
        }
        try
        {
            (commit, tree, landing) = await Collect(plan,
                (url, kind, accept) => inspector.ReadBoundAsync(run, new DeepInspectionSource(url, kind), true, Persist, linked.Token, accept),
                (sha, read) =>
                {
                    // Binds the version to the latest completed attempt whose content digest
                    // matches the resolver read, so the commit is tied to that specific document.
                    var resolver = budget.Attempts(run.Id).Last(a => a.Outcome == "completed" && a.ContentSha256 == read.Sha256);
                    budget.BindResolvedVersion(run.Id, resolver.Ordinal, read.Sha256, sha);
                    commit = sha;
                }, evidence).ConfigureAwait(false);
            run.Finish("completed");
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation takes precedence; if not, an exhausted budget counts as the
            // deadline; any other cancellation is treated as a source timeout.
            var reason = token.IsCancellationRequested ? "caller_cancelled" : run.RemainingTime() <= TimeSpan.Zero ? "inspection_deadline" : "source_timeout";
            reasons.Add(reason); evidence.Clear();
            run.Finish(reason == "inspection_deadline" ? "budget_exhausted" : "interrupted", reason);
        }
        catch (ApiFault e) when (!persistenceFailed)
        {
            reasons.Add(e.Code); evidence.Clear();
            // Evidence is cleared so a faulted run never returns part of a chain; the run keeps
            // budget_exhausted if the budget caused it.
            run.Finish(run.Usage().Status == "budget_exhausted" ? "budget_exhausted" : "partial_unknown", e.Code);
        }
        catch when (persistenceFailed)
        {
            // Persistence failures are rethrown rather than reported as a result, after the run is
            // marked failed.
            run.Finish("failed", "inspection_persistence_failed");
            throw;
        }
        var receipt = budget.Receipt(run.Id);
        // With no reasons the status is read_not_tested; the HTTP attempt count comes from the
        // receipt, and the result is marked not restored.
        return new PdfplumberInspectionResult(Schema, plan.AttemptId, Repository, commit, tree,
            reasons.Count == 0 ? "read_not_tested" : "partial_unknown", reasons.ToArray(), evidence.ToArray(),
            receipt, receipt.Usage.HttpAttempts, false, "not_tested")
        {
            IdentitySource = landing
        };
    }

    public async Task<PdfplumberInspectionResult> RestoreAsync(PdfplumberInspectionPlan plan)
    {
        Plan(plan);
        var receipt = budget.Receipt(plan.AttemptId);
        var evidence = new List<PdfplumberSourceEvidence>();
        string? commit = null, tree = null;
        PublicSourceRead? identitySource = null;
        var reasons = new List<string>();
        try
        {
            Require(receipt.SourceUrl == Repository && receipt.Usage.ProfileId == plan.ProfileId, "repository_cache_scope_conflict");
            Require(receipt.Usage.Status == "completed" && receipt.Usage.UnconfirmedRequests == 0, "repository_cache_not_complete");
            // The stored receipt must fit the run budget: at most 12 attempts, all of them listed,
            // no more than 2 MiB decoded bytes matching the per-request sum, and at most 3 source
            // files.
            Require(receipt.Usage.HttpAttempts <= 12 && receipt.Requests.Length == receipt.Usage.HttpAttempts &&
                receipt.Usage.DecodedBytes <= 2097152 && receipt.Usage.DecodedBytes == receipt.Requests.Sum(r => r.DecodedBytes) &&
                receipt.Usage.SourceFiles <= 3, "repository_cache_budget_conflict");
            var selected = await Collect(plan, (url, kind, accept) =>
            {
                // Serves each fetch from the cache: exactly one completed, byte-confirmed request
                // must have stored a document for this URL.
                var candidates = receipt.Requests
                    .Where(r => r is not null && r.Outcome == "completed" && r.BytesConfirmed)
                    .Select(r => (Attempt: r!, Document: budget.CachedDocument(plan.AttemptId, r!.Ordinal)))
                    .Where(x => x.Document.Document.Url == url).ToArray();
                Require(candidates.Length == 1, "repository_cache_missing_or_ambiguous");
                var cached = candidates[0];
                Require(cached.Document.Sha256 == cached.Attempt.ContentSha256 && cached.Document.DecodedBytes == cached.Attempt.DecodedBytes && cached.Document.ContentType == cached.Attempt.ContentType, "repository_cache_receipt_changed");
                // Size limits depend on the read kind: below 1 MiB for a tree, 512 KiB for a page
                // and 128 KiB otherwise, with the recorded allowance inside the same limit.
                Require(cached.Document.DecodedBytes < (kind=="tree" ? 1048576 : kind=="page" ? 524288 : 131072) && cached.Attempt.ByteAllowance >= cached.Document.DecodedBytes &&
                    cached.Attempt.ByteAllowance <= (kind=="tree" ? 1048576 : kind=="page" ? 524288 : 131072), "repository_cache_budget_conflict");
                var attempts = receipt.Requests.Where(r => r.Ordinal <= cached.Attempt.Ordinal).ToArray();
                // Replays the redirect chain from the last attempt that requested this URL up to
                // the cached one; for example attempts 4 and 5 must be a redirect from 4 to 5's
                // URL, each URL passing the same acceptor a live read would use.
                int start = Array.FindLastIndex(attempts, r => r.Url == url); Require(start >= 0, "repository_cache_chain_invalid");
                for (int i = start; i < attempts.Length; i++)
                {
                    var attempt = attempts[i]; accept(attempt.Url);
                    Require(attempt.SourceKind == kind && attempt.BytesConfirmed && attempt.CompletedAt is not null, "repository_cache_chain_invalid");
                    if (i < attempts.Length - 1) Require(attempt.Outcome == "redirect" && attempt.RedirectUrl == attempts[i+1].Url, "repository_cache_chain_invalid");
                }
                accept(cached.Document.Document.FinalUrl);
                return Task.FromResult(cached.Document);
            }, (sha,_) =>
            {
                // During restore the commit is not bound again; it must equal the version already
                // stored in the receipt.
                Require(receipt.Usage.SourceVersion == sha, "repository_cache_version_conflict");
                commit = sha;
            }, evidence);
            (commit, tree, identitySource) = selected;
            // The receipt's source-file count must equal the number of .py files actually
            // restored.
            Require(receipt.Usage.SourceFiles == evidence.Count(e => e.Path.EndsWith(".py", StringComparison.OrdinalIgnoreCase)), "repository_cache_budget_conflict");
            // Rereads the receipt at the end, so a receipt changed during the restore invalidates
            // the result.
            Require(budget.Receipt(plan.AttemptId).Sha256 == receipt.Sha256, "repository_cache_receipt_changed");
        }
        catch (ApiFault e) { reasons.Add(e.Code); evidence.Clear(); }
        // A restore reports zero HTTP attempts and counts as restored only when every check
        // passed.
        return new PdfplumberInspectionResult(Schema, plan.AttemptId, Repository, commit, tree,
            reasons.Count == 0 ? "read_not_tested" : "partial_unknown", reasons.ToArray(), evidence.ToArray(),
            receipt, 0, reasons.Count == 0, "not_tested")
        {
            IdentitySource = identitySource
        };
    }

    /// <summary>
    /// Size is null when the listing gave none; the file selector rejects such entries.
    /// </summary>
    private sealed record Entry(string Path, string Mode, string Type, string Sha, int? Size);

}
