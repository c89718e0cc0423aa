/*
 * Runs one leased batch to a sealed receipt, and records a diagnostic when a batch fails before it
 * starts. ExecuteAsync checks the lease against the transport, the config and seed hashes and the
 * allowed requests. It then seeds the catalog from a verified baseline, runs the runner until the
 * worker deadline, and writes a catalog snapshot, delivery metadata, an optional archive and the
 * receipt. Failures other than fixture faults and cancellation go to SealFailure, which writes a
 * failed receipt and reuses the prepared delivery only if it still verifies. TrySave writes a
 * one-time startup record after checking identity and authority bindings, and swallows every
 * error.
 */
using System.Data.Common;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace DaldeLio;

internal static class ProgrammaticBatchWorker
{
    internal static async Task<ProgrammaticBatchReceipt> ExecuteAsync(ProgrammaticBatchLease lease, ProgrammaticRunConfig supplied, ProgrammaticCandidate[] seeds, IProgrammaticTransport transport, CancellationToken token)
    {
        // A synthetic lease must use an offline transport and a live lease a non-offline one; a
        // mismatch throws before any directory is created.
        ProgrammaticBatchContract.Need(lease.Trust.Synthetic ? transport.IsOffline : !transport.IsOffline, "batch_synthetic_transport");
        var run = lease.StorageRoot; ServerLandingTrialEnvironment.SafeAncestors(run); Directory.CreateDirectory(run);
        // A receipt already bound to this lease is returned unchanged, so a rerun does no work; a
        // mismatched receipt throws here, outside the try, so it is not sealed as a failure.
        if (ReadPrevious(lease) is { } previous) return previous;
        var receiptPath = Path.Combine(run, "receipt.json");
        // stage records where a failure happened, and runner and prepared let SealFailure salvage
        // the usage report and delivery.
        ProgrammaticRunner? runner = null; ProgrammaticDelivery? prepared = null; var stage = "initialize"; var clock = Stopwatch.StartNew();
        try
        {
            // Storage root and lease override the supplied values, but the hashes below use
            // supplied, matching what the policy pinned.
            var config = supplied with { StorageRoot = lease.StorageRoot, BatchLease = lease }; config.Validate();
            ProgrammaticBatchContract.Need(ProgrammaticBatchContract.Hash(supplied) == lease.Policy.ConfigSha256 && ProgrammaticBatchContract.Hash(seeds) == lease.Policy.SeedsSha256, "batch_input_config_hash");
            // Every seed must pass the lease's request check as a GET document request before
            // anything is enqueued.
            foreach (var seed in seeds) lease.RequireRequest(new ProgrammaticRequest("GET", seed.Url, default, default, "document"));
            if (lease.Live) ProgrammaticBatchContract.Need(lease.Policy.IdentityBaselineReady && lease.Policy.Inputs.Any(f => f.Path == "baseline.sqlite") && lease.Policy.Inputs.Any(f => f.Path == "baseline-map.json"), "batch_identity_baseline_missing");
            // Whether the consumed marker existed before it is written here decides resume, which
            // later drives legacy binding and the runner's mode.
            var consumed = Path.Combine(run, "consumed.json"); var resume = File.Exists(consumed);
            ProgrammaticBatchDelivery.SaveNew(consumed, Json.String(new { lease.Trust.RequestSha, lease.Trust.PolicySha, config.RunId, lease.WorkerDeadline, resumeNotAfter = lease.Request.NotBeforeUtc.AddSeconds(ProgrammaticBatchContract.TaskSeconds) }), 4096);
            // The baseline is copied only when no catalog exists yet, so a resumed run keeps its
            // working catalog; overwrite false makes the copy throw instead of clobbering a file.
            if (lease.Policy.IdentityBaselineReady && !File.Exists(Path.Combine(run, "catalog.sqlite")))
            {
                var source = Path.Combine(run, "inputs", "baseline.sqlite"); var expected = lease.Policy.Inputs.Single(f => f.Path == "baseline.sqlite");
                ProgrammaticBatchContract.Need(File.Exists(source) && new FileInfo(source).Length == expected.Bytes && ProgrammaticBatchDelivery.FileHash(source) == expected.Sha256, "batch_baseline_hash");
                File.Copy(source, Path.Combine(run, "catalog.sqlite"), false);
            }
            ProgrammaticLegacyMap? legacy = null;
            if (lease.Policy.IdentityBaselineReady) legacy = ProgrammaticLegacy.Load(Path.Combine(run, "inputs", "baseline-map.json"), Path.Combine(run, "inputs", "baseline.sqlite"));
            // Bind receives !resume, so a fresh run and a resumed run bind the legacy map
            // differently.
            var catalog = new ProgrammaticCatalog(config); if (legacy is not null) ProgrammaticLegacy.Bind(catalog, legacy, !resume);
            if (config.MetadataPlan is { Length: > 0 }) ProgrammaticEndpointPlan.Enqueue(catalog, config, config.MetadataPlan);
            var frontier = new ProgrammaticFrontier(catalog, config);
            foreach (var seed in seeds) frontier.Enqueue(seed);
            // The linked source cancels on either the caller's token or the worker deadline, e.g.
            // a deadline 90 seconds away gives CancelAfter of 90 seconds.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            var remaining = lease.WorkerDeadline - DateTimeOffset.UtcNow;
            // A deadline already passed fails with batch_worker_deadline rather than starting a
            // run with no time.
            ProgrammaticBatchContract.Need(remaining > TimeSpan.Zero, "batch_worker_deadline");
            deadline.CancelAfter(remaining);
            // Cancellation escapes the method unsealed, since the catch filter excludes
            // OperationCanceledException.
            runner = new ProgrammaticRunner(catalog, config, transport); stage = "run"; var report = await runner.RunAsync(resume, deadline.Token);
            stage = "snapshot";
            // BackupDatabase copies the live catalog into catalog-final.sqlite; Pooling=False
            // releases the target file once the connection is disposed.
            using (var source = catalog.Store.Open())
            using (var target = new SqliteConnection($"Data Source={Path.Combine(run, "catalog-final.sqlite")};Pooling=False"))
            {
                target.Open(); source.BackupDatabase(target);
            }
            // prepared is set before delivery.json is written so a later failure can try to keep
            // this delivery.
            var delivery = ProgrammaticBatchDelivery.Build(run, config.RunId); prepared = delivery; stage = "delivery";
            ProgrammaticBatchDelivery.SaveNew(Path.Combine(run, "delivery.json"), Json.String(delivery), 1048576);
            stage = "archive";
            var archive = config.DeliveryFormat == "archive_v1" ? ProgrammaticArchive.Create(run, delivery) : null;
            stage = "receipt";
            // A caveat for live or synthetic runs is appended to the delivery's own missing list.
            var missing = delivery.Missing.Concat(lease.Live ? ["legacy_roundtrip_adapter_implemented; real_target_import_not_live_verified"] : ["synthetic_fixture_only; no production authority"]).ToArray();
            // Any uncertain reserved bytes override the report's status with
            // completed_with_unknown_spend; the archive hash is null when no archive was made.
            var receipt = new ProgrammaticBatchReceipt("pelnoro.programmatic-batch-receipt.v1", config.RunId, lease.Trust.RequestSha, lease.Trust.PolicySha, report.UncertainReservedBytes > 0 ? "completed_with_unknown_spend" : report.Status, report, missing, ProgrammaticBatchContract.Hash(delivery), clock.ElapsedMilliseconds, false, false, archive is null ? null : ProgrammaticBatchContract.Hash(archive));
            ProgrammaticBatchDelivery.SaveNew(receiptPath, Json.String(receipt), ProgrammaticBatchContract.ReceiptBytes); return receipt;
        }
        catch (Exception error) when (error is not ProgrammaticFixtureFaultException and not OperationCanceledException) { return SealFailure(lease, stage, error, clock.ElapsedMilliseconds, runner, prepared); }
    }
    /// <summary>
    /// Reads at most ReceiptBytes and throws batch_receipt_binding when schema, run id, request
    /// hash or policy hash differ from the lease.
    /// </summary>
    internal static ProgrammaticBatchReceipt? ReadPrevious(ProgrammaticBatchLease lease)
    {
        var path = Path.Combine(lease.StorageRoot, "receipt.json"); if (!File.Exists(path)) return null;
        var receipt = JsonSerializer.Deserialize<ProgrammaticBatchReceipt>(ProgrammaticBatchDelivery.ReadText(path, ProgrammaticBatchContract.ReceiptBytes), Json.Options)!;
        ProgrammaticBatchContract.Need(receipt.SchemaVersion == "pelnoro.programmatic-batch-receipt.v1" && receipt.RunId == lease.Request.RunId && receipt.RequestSha256 == lease.Trust.RequestSha && receipt.PolicySha256 == lease.Trust.PolicySha, "batch_receipt_binding");
        return receipt;
    }
    /// <summary>
    /// Builds and saves a failed receipt from whatever state survived; the stage, runner and
    /// prepared arguments only add detail.
    /// </summary>
    internal static ProgrammaticBatchReceipt SealFailure(ProgrammaticBatchLease lease, string stage, Exception error, long elapsedMilliseconds, ProgrammaticRunner? runner = null, ProgrammaticDelivery? prepared = null)
    {
        var run = lease.StorageRoot; ServerLandingTrialEnvironment.SafeAncestors(run); Directory.CreateDirectory(run);
        var receiptPath = Path.Combine(run, "receipt.json");
        // Only access and IO errors count as environment_blocked; every other error is
        // fatal_integrity.
        var classification = error is UnauthorizedAccessException or IOException ? "environment_blocked" : "fatal_integrity";
        ProgrammaticRunReport? report = null;
        // For settlement, accounting, budget-binding or reservation-less-receipt policy codes the
        // runner's report is not read, so the receipt says usage_unknown.
        var strictLedger = error is ProgrammaticPolicyException exact && (exact.Code.Contains("settlement", StringComparison.Ordinal) || exact.Code.Contains("accounting", StringComparison.Ordinal) || exact.Code.Contains("budget_binding", StringComparison.Ordinal) || exact.Code == "receipt_without_reservation");
        // Any error while reading the report also leaves it null.
        if (!strictLedger && runner is not null) try { report = runner.ReadFailedReport(classification); } catch { }
        var delivery = ProgrammaticBatchDelivery.FailedDelivery(lease.Request.RunId); var retained = false;
        var deliveryPath = Path.Combine(run, "delivery.json");
        if (prepared is not null && File.Exists(deliveryPath)) try
        {
            var text = ProgrammaticBatchDelivery.ReadText(deliveryPath, 1048576);
            // The prepared delivery is kept only if delivery.json hashes to it and each listed
            // file exists with matching size and SHA-256; any exception keeps the empty delivery.
            if (ServerLandingTrialContract.BytesHash([.. Encoding.UTF8.GetBytes(text)]) == ProgrammaticBatchContract.Hash(prepared) && prepared.Files.All(f => { var p = Path.Combine(run, f.RelativePath); ServerLandingTrialEnvironment.SafeAncestors(p); return File.Exists(p) && new FileInfo(p).Length == f.Bytes && ProgrammaticBatchDelivery.FileHash(p) == f.Sha256; }))
            {
                delivery = prepared; retained = true;
            }
        }
        catch { }
        // An existing delivery.json is never replaced, even when it failed verification, while the
        // receipt hashes the delivery actually chosen.
        if (!File.Exists(deliveryPath)) ProgrammaticBatchDelivery.SaveNew(deliveryPath, Json.String(delivery), 1048576);
        // The missing list records classification, failing stage, sanitized error code, usage
        // source and whether the delivery was kept.
        string[] missing = ["run_failed_not_importable", classification, "failure_stage_" + stage, "error_code:" + ProgrammaticBatchStartupFailure.SafeErrorCode(error), report is null ? "usage_unknown" : "usage_from_existing_ledger", retained ? "delivery_retained_verified" : "delivery_empty_metadata"];
        var receipt = new ProgrammaticBatchReceipt("pelnoro.programmatic-batch-receipt.v1", lease.Request.RunId, lease.Trust.RequestSha, lease.Trust.PolicySha, "failed", report, missing, ProgrammaticBatchContract.Hash(delivery), elapsedMilliseconds, false, false, null);
        ProgrammaticBatchDelivery.SaveNew(receiptPath, Json.String(receipt), ProgrammaticBatchContract.ReceiptBytes); return receipt;
    }
}
internal static class ProgrammaticBatchStartupFailure
{
    internal const string FileName = "startup-failure.json";
    internal const string Schema = "pelnoro.programmatic-startup-failure.v1";
    internal const int MaximumBytes = 4096;
    /// <summary>
    /// TrySave rejects any stage not in this list.
    /// </summary>
    internal static readonly string[] Stages = ["run_path", "read_policy", "read_request", "bind", "read_config", "read_seeds", "input_pins", "worker_execute"];

    /// <summary>
    /// Maps known exception kinds to codes and accepts only a lowercase letter followed by up to
    /// 119 lowercase letters, digits or underscores; e.g. a policy code "Bad-Code" becomes
    /// batch_startup_unknown.
    /// </summary>
    internal static string SafeErrorCode(Exception error)
    {
        string value = error switch
        {
            ProgrammaticPolicyException exact => exact.Code,
            ApiFault exact => exact.Code,
            JsonException => "batch_startup_json_invalid",
            UnauthorizedAccessException => "batch_startup_access_denied",
            IOException => "batch_startup_io_failed",
            _ => "batch_startup_unknown"
        };
        return Regex.IsMatch(value, "\\A[a-z][a-z0-9_]{0,119}\\z", RegexOptions.CultureInvariant)
            ? value : "batch_startup_unknown";
    }

    /// <summary>
    /// Writes startup-failure.json once for an existing run, after all checks pass; every failure,
    /// including a failed check, is swallowed.
    /// </summary>
    internal static void TrySave(string root, string runId, string requestSha, string policySha, string authoritySha,
        string stage, Exception error, ProgrammaticBatchTrust? fixtureTrust = null)
    {
        try
        {
            if (fixtureTrust is not null)
            {
                // Fixture trust must be synthetic, for this exact full root path and these request
                // and policy hashes.
                ProgrammaticBatchContract.Need(fixtureTrust.Synthetic
                    && Path.GetFullPath(root) == fixtureTrust.Root
                    && fixtureTrust.RequestSha == requestSha && fixtureTrust.PolicySha == policySha,
                    "batch_diagnostic_fixture");
                ProgrammaticRunConfig.IsolatedPath(root);
            }
            else
            {
                // Without fixture trust, non-Windows hosts write nothing, and Windows hosts must
                // match a fixed root, machine name and account.
                if (!OperatingSystem.IsWindows()) return;
                ProgrammaticBatchContract.Need(root == "D:\\PelnoRoResearch\\PELNORO-DEEP-20261021-01\\server-landing-trial-01"
                    && Environment.MachineName == "WORKER-HOST-01",
                    "batch_diagnostic_identity");
                using var identity = WindowsIdentity.GetCurrent();
                var token = CaptureWorkerNative.Token(identity.AccessToken, true);
                // The token must also be primary, not impersonating, and of logon type 4.
                ProgrammaticBatchContract.Need(identity.User?.Value == "S-1-5-21-1000000000-2000000000-3000000000-1000"
                    && identity.ImpersonationLevel == TokenImpersonationLevel.None
                    && token.Primary && token.LogonType == 4,
                    "batch_diagnostic_identity");
            }
            // All three hashes must pass the Sha format check.
            ProgrammaticBatchContract.Need(Stages.Contains(stage, StringComparer.Ordinal)
                && (new[] { requestSha, policySha, authoritySha }).All(ServerLandingTrialContract.Sha),
                "batch_diagnostic_binding");
            var run = ProgrammaticBatchContract.RunPath(root, runId);
            ServerLandingTrialEnvironment.SafeAncestors(run);
            // The run directory must already exist; this method never creates it.
            ProgrammaticBatchContract.Need(Directory.Exists(run), "batch_diagnostic_existing_run");
            var authorityPath = Path.Combine(root, "programmatic-authority.json");
            // The authority text is capped at 64 KiB, and its UTF-8 hash must equal authoritySha
            // before ReadAuthority parses it.
            var authorityText = ProgrammaticBatchDelivery.ReadText(authorityPath, 64 * 1024);
            ProgrammaticBatchContract.Need(ServerLandingTrialContract.BytesHash([.. Encoding.UTF8.GetBytes(authorityText)]) == authoritySha,
                "batch_diagnostic_authority");
            ProgrammaticBatchContract.ReadAuthority(authorityText, runId, requestSha, policySha, null, fixtureTrust is not null);
            var path = Path.Combine(run, FileName);
            ServerLandingTrialEnvironment.SafeAncestors(path);
            // An existing diagnostic or receipt, as file or directory, ends the call, so the first
            // failure wins and a sealed run gets no diagnostic.
            if (File.Exists(path) || Directory.Exists(path)
                || File.Exists(Path.Combine(run, "receipt.json")) || Directory.Exists(Path.Combine(run, "receipt.json")))
                return;
            var errorCode = SafeErrorCode(error);
            var errorType = error.GetType().FullName ?? "System.Exception";
            // Type names with other characters or over 160 characters fall back to
            // System.Exception.
            if (!Regex.IsMatch(errorType, "\\A[A-Za-z0-9_.+`]{1,160}\\z", RegexOptions.CultureInvariant)) errorType = "System.Exception";
            var bytes = Encoding.UTF8.GetBytes(Json.String(new
            {
                Schema, runId, requestSha, policySha, authoritySha,
                capturedAtUtc = DateTimeOffset.UtcNow, stage, errorCode, errorType,
                hResult = error.HResult, outcome = "unknown"
            }));
            // A record over 4096 bytes is refused instead of truncated.
            ProgrammaticBatchContract.Need(bytes.Length <= MaximumBytes, "batch_diagnostic_bound");
            // CreateNew throws if the file appeared since the check above; Flush(true) pushes the
            // bytes to disk before returning.
            using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            stream.Write(bytes); stream.Flush(true);
        }
        catch (Exception)
        {
        }
    }
}
