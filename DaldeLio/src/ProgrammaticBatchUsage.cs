/*
 * Reports a run's programmatic budget usage read-only from two SQLite catalogs: the current run's
 * and one in an archived backup. Each catalog is read only after the authority record that binds
 * it passes checks. Command requires Windows, a fixed machine, the built-in administrator account
 * (SID ending in -500) without impersonation and in the Administrators role, and then calls
 * ReadBound with fixed trial and control roots. ReadBound decides which catalogs are bound and
 * passes each one to Read, which returns counts from one transaction or a state object. Where a
 * binding is not confirmed, the side reports a fail-closed unknown state instead of counts.
 */
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace DaldeLio;

internal static class ProgrammaticBatchUsage
{
    /// <summary>
    /// The archive id must be exactly 16 lowercase hex characters, which Matches compares with the
    /// start of the artifact manifest hash.
    /// </summary>
    internal static bool IsScopeFormat(string runId, string archiveId)
        => ProgrammaticBatchContract.IsRunId(runId) && Regex.IsMatch(archiveId, "\\A[a-f0-9]{16}\\z");

    internal static object ReadBound(string root, string control, string runId, string archiveId)
    {
        // Returned for a side whose binding cannot be confirmed; failClosed marks that no counts
        // were produced.
        object Unknown() => new
        {
            state = "budget_binding_unknown",
            readOnly = false,
            runId,
            failClosed = true
        };
        // The authority must be v1, non-synthetic, for this run and point at the fixed control
        // record. It must also carry 8 to 1000 characters of approval evidence and three hashes
        // that pass Sha. Its artifact manifest hash must begin with archiveId, so the 16-character
        // archive id equals the first 16 characters of that hash.
        bool Matches(string? raw)
        {
            ProgrammaticBatchAuthority authority = ProgrammaticBatchContract.ParseAuthority(raw);
            return authority.SchemaVersion == "pelnoro.programmatic-authority.v1" && !authority.SyntheticOnly &&
                authority.RunId == runId && authority.ControlRecordPath == Path.Combine("D:\\PelnoRoResearch\\PELNORO-DEEP-20261021-01\\server-landing-control-01\\restricted-access-01", "programmatic-authority.json") &&
                authority.ApprovalEvidenceRef is { Length: >= 8 and <= 1000 } && ServerLandingTrialContract.Sha(authority.RequestSha256 ?? "") &&
                ServerLandingTrialContract.Sha(authority.PolicySha256 ?? "") && ServerLandingTrialContract.Sha(authority.ArtifactManifestSha256 ?? "") &&
                authority.ArtifactManifestSha256!.StartsWith(archiveId, StringComparison.Ordinal);
        }
        // The control copy must pass Matches, the root copy must be textually identical to it, and
        // the policy file's hash must equal the owner's PolicySha256. Read and parse failures
        // return false instead of propagating.
        bool Current()
        {
            try
            {
                string ownerText = ProgrammaticBatchDelivery.ReadText(Path.Combine(control, "programmatic-authority.json"), 65536);
                if (!Matches(ownerText)) return false;
                string currentText = ProgrammaticBatchDelivery.ReadText(Path.Combine(root, "programmatic-authority.json"), 65536);
                ProgrammaticBatchAuthority owner = ProgrammaticBatchContract.ParseAuthority(ownerText);
                string policy = Path.Combine(control, "programmatic-policy.json");
                // The policy text is discarded, so this read serves only for its size and UTF-8
                // checks. The hash comes from a separate open.
                ProgrammaticBatchDelivery.ReadText(policy, 65536);
                return ownerText == currentText && ProgrammaticBatchDelivery.FileHash(policy) == owner.PolicySha256;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or ProgrammaticPolicyException) { return false; }
        }
        // The format is checked before runId and archiveId are used as directory names.
        ProgrammaticBatchContract.Need(IsScopeFormat(runId, archiveId), "batch_usage_fixed_scope");
        string history = Path.Combine(control, "programmatic-backup-" + archiveId);
        var candidates = new[] { Path.Combine(history, "history"), Path.Combine(history, "runs", runId, "history") };
        var matched = new List<string>();
        foreach (string candidate in candidates)
        {
            // Unreadable or invalid candidates are skipped and count as unmatched.
            try { if (Matches(ProgrammaticBatchDelivery.ReadText(Path.Combine(candidate, "programmatic-authority.json"), 65536))) matched.Add(candidate); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or ProgrammaticPolicyException) { }
        }
        object current = Current() ? Read(Path.Combine(ProgrammaticBatchContract.RunPath(root, runId), "catalog.sqlite"), runId) : Unknown();
        // The archived catalog is read only when exactly one candidate matched. Zero or two
        // matches yield Unknown, so an ambiguous backup gives no counts.
        object archived = matched.Count == 1 ? Read(Path.Combine(matched[0], "programmatic-runs", runId, "catalog.sqlite"), runId) : Unknown();
        return new { schemaVersion = "pelnoro.programmatic-usage-readonly.v1", runId, current, archived, writesPerformed = false, usageConsumed = false };
    }

    /// <summary>
    /// A missing file or directory gives budget_database_absent, and a zero-length file gives
    /// budget_database_bound without opening it. SQLite, IO and access errors become
    /// budget_read_unknown, carrying the exception type, HResult and SQLite error code.
    /// </summary>
    internal static object Read(string path, string runId)
    {
        try
        {
            ServerLandingTrialEnvironment.SafeAncestors(path);
            try { File.GetAttributes(path); } catch (FileNotFoundException) { return new { state = "budget_database_absent", readOnly = false, runId, failClosed = true }; } catch (DirectoryNotFoundException) { return new { state = "budget_database_absent", readOnly = false, runId, failClosed = true }; }
            if (new FileInfo(path).Length == 0) return new { state = "budget_database_bound", readOnly = false, runId };
            // Opens read-only with no pooling and a one-second default command timeout.
            var builder = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false, DefaultTimeout = 1 };
            using var db = new SqliteConnection(builder.ToString()); db.Open();
            // All eight counts run inside one deferred transaction, so they come from a single
            // SQLite read snapshot.
            using var tx = db.BeginTransaction(deferred: true);
            // Binds $run for every query and converts the scalar to long. The coalesce calls in
            // the queries make empty sums 0 rather than NULL.
            long N(string sql)
            {
                using var command = db.CreateCommand(); command.Transaction = tx; command.CommandText = sql; command.Parameters.AddWithValue("$run", runId); return Convert.ToInt64(command.ExecuteScalar());
            }
            // All three tables must exist, or no counts are attempted.
            if (N("SELECT count(*) FROM sqlite_master WHERE type='table' AND name IN ('normal_capture_requests','programmatic_budget_plans','programmatic_budget_events')") != 3) return new { state = "budget_tables_incomplete", readOnly = false, runId };
            // Rows with receipt_sha are completed and committed. Rows without it split their
            // allowance by whether state is 'unknown', and reservations come only from plans in
            // the reserved state.
            long requests = N("SELECT count(*) FROM normal_capture_requests WHERE batch_id=$run"),
                completed = N("SELECT count(*) FROM normal_capture_requests WHERE batch_id=$run AND receipt_sha IS NOT NULL"),
                committedBytes = N("SELECT coalesce(sum(decoded_bytes),0) FROM normal_capture_requests WHERE batch_id=$run AND receipt_sha IS NOT NULL"),
                uncommittedBytes = N("SELECT coalesce(sum(decoded_bytes),0) FROM normal_capture_requests WHERE batch_id=$run AND receipt_sha IS NULL"),
                usedAllowance = N("SELECT coalesce(sum(allowance),0) FROM normal_capture_requests WHERE batch_id=$run AND receipt_sha IS NULL AND state<>'unknown'"),
                unknownAllowance = N("SELECT coalesce(sum(allowance),0) FROM normal_capture_requests WHERE batch_id=$run AND receipt_sha IS NULL AND state='unknown'"),
                reservedRequests = N("SELECT coalesce(sum(remaining_requests),0) FROM programmatic_budget_plans WHERE run_id=$run AND state='reserved'"),
                reservedBytes = N("SELECT coalesce(sum(remaining_bytes),0) FROM programmatic_budget_plans WHERE run_id=$run AND state='reserved'");
            // InvalidDataException is not among the caught types, so inconsistent counts propagate
            // to the caller instead of becoming a state object.
            if (new[] { requests, completed, committedBytes, uncommittedBytes, usedAllowance, unknownAllowance, reservedRequests, reservedBytes }.Any(n => n < 0) || completed > requests) throw new InvalidDataException("Invalid budget counts");
            return new { state = "budget_snapshot_readonly", readOnly = true, runId, programmaticRequests = requests, completedProgrammaticRequests = completed, committedDecodedBytes = committedBytes, uncommittedDecodedBytes = uncommittedBytes, unkeyedUsedRequests = usedAllowance, unkeyedUnknown = unknownAllowance, reservedRemainingRequests = reservedRequests, reservedRemainingBytes = reservedBytes, usageConsumed = false };
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException) { return new { state = "budget_read_unknown", readOnly = false, runId, exception = ex.GetType().FullName, hr = ex.HResult, sqlite = (ex as SqliteException)?.SqliteErrorCode }; }
    }

    internal static object Command(string runId, string archiveId)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        ProgrammaticBatchContract.Need(Environment.MachineName == "landing-host.example" && IsScopeFormat(runId, archiveId), "batch_usage_fixed_scope");
        using var id = WindowsIdentity.GetCurrent();
        // The SID suffix -500 identifies the built-in Administrator account, and the impersonation
        // level must be None.
        ProgrammaticBatchContract.Need(id.User?.Value.EndsWith("-500", StringComparison.Ordinal) == true && id.ImpersonationLevel == TokenImpersonationLevel.None &&
            new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator), "batch_usage_original_admin");
        return ReadBound("D:\\PelnoRoResearch\\PELNORO-DEEP-20261021-01\\server-landing-trial-01", "D:\\PelnoRoResearch\\PELNORO-DEEP-20261021-01\\server-landing-control-01\\restricted-access-01", runId, archiveId);
    }
}
