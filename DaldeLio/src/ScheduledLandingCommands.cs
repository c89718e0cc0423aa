/*
 * Runs the command-line verbs that start with "--scheduled-capture-", reading and writing files in
 * one fixed control directory. The prepare verb checks a digest-bound clock file and builds a
 * trial request. It writes request.json, restores a reservation in the budget ledger, and writes
 * grant.json. The other verbs read that grant.json back. Check-receipt validates receipt.json
 * against the grant without opening the budget. Import also feeds the receipt to the budget, and
 * seal cancels the reservation once the caller supplies the grant's digest. Every outcome, success
 * or failure, is printed as one JSON line.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace DaldeLio;

/// <summary>Exact control-file prelude. Every value is checked before use.</summary>
internal sealed record ScheduledLandingClock(string Schema, DateTimeOffset ObservedUtc,
    string Machine, string TaskPath, string ProbeSha256, string ArtifactManifestSha256,
    string EnvironmentSha256, string ArchiveSha256, string OldGrantSha256,
    bool RunDirectoryAbsent);

internal static class ScheduledLandingCommands
{
    /// <summary>
    /// Pinned digests: the clock and grant checks reject any file whose matching field differs from
    /// these.
    /// </summary>
    internal const string ArtifactSha =
        "a39eb9886d228133a091d9bea958289cbf85c02493825e2c409e55461fc11321";
    internal const string EnvironmentSha =
        "3636649d25d9ba21b8e441061a901e2f8a36ef395d361e4d18f523e5f38f87b1";
    internal const string ArchiveSha =
        "18c1e142369ccdcc6ea4191742b8ce05d4c9f930a7ae6262e30b032ac272eabd";
    internal const string ProbeSha =
        "a28dffb9f3ffd7de1623e31a4f4edf5d3f69a88064d1ae3ac8c096f216f56a3e";

    /// <summary>
    /// Root for both the control directory and the budget ledger that every budget-touching verb
    /// opens.
    /// </summary>
    private const string Worktree =
        @"D:\Projects\CalbeNixYellowPages\.local\worktrees\pelnoro-deep-v1";
    private const string OldGrantSha =
        "ac612b5deac15249d4f48b3fc8f3e63ca2adda54a4d868208ebd60f308e7fad8";
    /// <summary>
    /// Passed to the approval step, and also required literally as the import verb's second
    /// argument.
    /// </summary>
    private const string ApprovalArgument = "--authorize-one-server-trial";

    internal static string Control =>
        Path.Combine(Worktree, ".local",
            "scheduled-real-capture-20261024-01", "control");

    /// <summary>
    /// Checks in order: the size and digest of the raw text, then the fixed scope fields, then the
    /// timing. Only after all three does it build and validate the request. Example: sent 10:00:00Z
    /// and received 10:02:30Z is 2.5 minutes, inside the 3-minute limit. A +01:00 offset fails even
    /// for the same instant.
    /// </summary>
    internal static ServerTrialPreparation RequestFromClock(string text, string sha,
        DateTimeOffset sent, DateTimeOffset received, string parentSha, string diagnosticSha,
        DateTimeOffset now)
    {
        // Size is counted in UTF-8 bytes, so empty text or text over 32768 bytes is rejected
        // before hashing. The digest covers those same UTF-8 bytes.
        var bytes = Encoding.UTF8.GetByteCount(text);
        ServerLandingTrialContract.Need(
            bytes > 0 && bytes <= 32768 &&
            ServerLandingTrialContract.BytesHash(Encoding.UTF8.GetBytes(text)) == sha,
            "scheduled_landing_clock_digest");
        // Parsing happens only after the digest matched, so only the hashed content is
        // interpreted.
        var c = ServerLandingTrialContract.Parse<ScheduledLandingClock>(text);
        ServerLandingTrialContract.Need(
            c.Schema == "pelnoro.scheduled-capture-clock.v1" &&
            c.Machine == "WIN-9QFKHJ39QE9" &&
            c.TaskPath == "\\PelnoRoCaptureOnce" &&
            c.ProbeSha256 == ProbeSha && c.ArtifactManifestSha256 == ArtifactSha &&
            c.EnvironmentSha256 == EnvironmentSha && c.ArchiveSha256 == ArchiveSha &&
            c.OldGrantSha256 == OldGrantSha &&
            c.RunDirectoryAbsent,
            "scheduled_landing_clock_scope");
        // Every timestamp must carry a zero offset. The round trip must be at most three minutes,
        // and now must fall after received and within the contract's start window.
        ServerLandingTrialContract.Need(
            sent.Offset == TimeSpan.Zero && received.Offset == TimeSpan.Zero &&
            c.ObservedUtc.Offset == TimeSpan.Zero && received >= sent &&
            received - sent <= TimeSpan.FromMinutes(3) &&
            now >= received && now - received <= ServerLandingTrialContract.StartWindow,
            "scheduled_landing_clock_stale_or_uncertain");
        // The clock's identity hash binds the digest and both timestamps, so changing either
        // timestamp yields a different clock.
        var clock = new ServerTrialClock(sent, c.ObservedUtc, received, c.EnvironmentSha256,
            ServerLandingTrialContract.Hash(new { sha, sent, received }));
        var request = new ServerTrialPreparation("scheduled-landing-rebind-20261024-01",
            parentSha, diagnosticSha, c.ArtifactManifestSha256, c.EnvironmentSha256,
            "S-1-5-21-3707582730-3609732066-1769523795-1000", c.Machine, clock);
        ServerLandingTrialContract.Validate(request);
        return request;
    }

    /// <summary>
    /// The path's ancestors are checked before opening. The length must be between 1 and limit,
    /// which keeps the int cast in range. ReadExactly throws on a short read, and the final
    /// ReadByte catches a file that grew after Length was taken.
    /// </summary>
    private static byte[] Read(string name, int limit)
    {
        var path = Path.Combine(Control, name);
        ServerLandingTrialEnvironment.SafeAncestors(path);
        using var f = File.OpenRead(path);
        ServerLandingTrialContract.Need(f.Length > 0 && f.Length <= limit,
            "scheduled_landing_input_size");
        var bytes = new byte[(int)f.Length];
        f.ReadExactly(bytes);
        ServerLandingTrialContract.Need(f.ReadByte() == -1,
            "scheduled_landing_input_changed");
        return bytes;
    }

    /// <summary>
    /// CreateNew throws if the file already exists, so each output can be written only once.
    /// Write-through plus a disk flush makes the data durable before returning.
    /// </summary>
    private static void WriteNew(string name, byte[] bytes)
    {
        using var f = new FileStream(Path.Combine(Control, name), FileMode.CreateNew,
            FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough);
        f.Write(bytes);
        f.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Decoding is strict UTF-8 and throws on invalid bytes. The generic grant validation runs
    /// first, then this verb's transport and pinned-digest scope.
    /// </summary>
    private static ServerLandingGrant Grant()
    {
        var grant = ServerLandingTrialContract.Parse<ServerLandingGrant>(
            new UTF8Encoding(false, true).GetString(Read("grant.json", 32768)));
        ServerLandingTrialContract.Validate(grant);
        ServerLandingTrialContract.Need(
            grant.Transport == "production_once" &&
            grant.ArtifactManifestSha256 == ArtifactSha &&
            grant.EnvironmentSha256 == EnvironmentSha,
            "scheduled_landing_grant_scope");
        return grant;
    }

    /// <summary>
    /// The receipt may be up to 4 MiB. It is parsed from an in-memory copy, waited on
    /// synchronously, then checked against the grant.
    /// </summary>
    private static ServerLandingReceipt Receipt(ServerLandingGrant grant)
    {
        var observed = Read("receipt.json", 4194304);
        var receipt = ServerTrialReceiptWire.ReadAsync(new MemoryStream(observed, false),
            CancellationToken.None).GetAwaiter().GetResult();
        ServerLandingTrialContract.ValidateReceipt(grant, receipt);
        return receipt;
    }

    /// <summary>
    /// Returns false only when the first argument is not a scheduled-capture verb. Otherwise it
    /// returns true, with exit 0 on success, 2 on any exception, and 64 left when the arguments
    /// match no form.
    /// </summary>
    internal static bool TryRun(string[] args, out int exit)
    {
        exit = 64;
        if (args.Length == 0 ||
            !args[0].StartsWith("--scheduled-capture-", StringComparison.Ordinal))
            return false;
        try
        {
            // List patterns demand exact argument positions and literals; any extra, missing or
            // reordered argument falls through to the refusal.
            if (args is
                [
                    "--scheduled-capture-prepare-local", "--clock", var c,
                    "--sha256", var sha,
                    "--sent", var sent, "--received", var received,
                    "--authorize-rebind-undispatched"
                ])
            {
                // The clock path must be fully qualified and resolve exactly to
                // control/clock.json, though the bytes are then read from Control directly.
                ServerLandingTrialContract.Need(Path.IsPathFullyQualified(c) &&
                    Path.GetFullPath(c) == Path.Combine(Control, "clock.json"),
                    "scheduled_landing_fixed_control");
                var undispatched =
                    ServerTrialUndispatchedEvidence.ReadReviewedFixedFailure();
                var old = undispatched.OldGrant;
                // DateTimeOffset.Parse keeps any offset in the input, so a non-UTC time fails
                // later in RequestFromClock.
                var request = RequestFromClock(
                    new UTF8Encoding(false, true).GetString(Read("clock.json", 32768)),
                    sha, DateTimeOffset.Parse(sent), DateTimeOffset.Parse(received),
                    old.ParentReceiptSha256, old.DiagnosticReceiptSha256,
                    DateTimeOffset.UtcNow);
                WriteNew("request.json", Encoding.UTF8.GetBytes(Json.String(request)));
                var proof = ServerTrialApproval.FromExplicitLocalCommand(request,
                    ApprovalArgument,
                    ServerLandingTrialContract.Hash(request));
                // grant.json is created before the ledger is touched. If it already exists, the
                // command fails with no reservation restored.
                using var stream = new FileStream(Control + Path.DirectorySeparatorChar + "grant.json",
                    FileMode.CreateNew, FileAccess.Write, FileShare.Read, 4096,
                    FileOptions.WriteThrough);
                var budget = new DeepInspectionBudget(
                    PdfplumberResearchCapture.OpenVerifiedExistingLedger(Worktree));
                var grant = budget.RestoreFixedServerLandingReservation(proof, request,
                    OldGrantSha, 2, undispatched, null);
                // If persisting the grant fails after the reservation exists, the reservation is
                // cancelled by the grant's hash. A failed cancel is attached to the original
                // exception's Data, and the original is rethrown.
                try
                {
                    stream.Write(Encoding.UTF8.GetBytes(Json.String(grant)));
                    stream.Flush(flushToDisk: true);
                }
                catch (Exception inner)
                {
                    try { budget.CancelServerLandingTrial(
                        ServerLandingTrialContract.Hash(grant)); }
                    catch (Exception e) { inner.Data["scheduled_landing_seal_failure"] =
                        new { e.GetType().FullName, e.HResult }; }
                    throw;
                }
                // Reports that the reservation was rebound, with nothing dispatched or completed.
                Console.WriteLine(Json.String(new
                {
                    result = "same_reservation_rebound_not_dispatched",
                    commonGrant = ServerLandingTrialContract.Hash(grant),
                    generation = grant.Generation, completed = 0, failed = 0,
                    readinessPassed = false, requestBytes = 0
                }));
                exit = 0;
                return true;
            }
            // Reads and validates only; the budget ledger is never opened.
            if (args is ["--scheduled-capture-check-receipt"])
            {
                var grant = Grant();
                var receipt = Receipt(grant);
                Console.WriteLine(Json.String(new
                {
                    result = "receipt_validated_no_budget_access",
                    receiptSha256 = ServerLandingTrialContract.Hash(receipt)
                }));
                exit = 0;
                return true;
            }
            if (args is ["--scheduled-capture-import-local", ApprovalArgument])
            {
                var grant = Grant();
                var receipt = Receipt(grant);
                var budget = new DeepInspectionBudget(
                    PdfplumberResearchCapture.OpenVerifiedExistingLedger(Worktree));
                Console.WriteLine(Json.String(budget.ImportServerLandingReceipt(receipt)));
                exit = 0;
                return true;
            }
            // The supplied digest must equal the hash of the current grant.json before the
            // reservation is cancelled.
            if (args is ["--scheduled-capture-seal-local", "--grant-sha256", var seal])
            {
                var grant = Grant();
                ServerLandingTrialContract.Need(seal == ServerLandingTrialContract.Hash(grant),
                    "scheduled_landing_grant_digest");
                var budget = new DeepInspectionBudget(
                    PdfplumberResearchCapture.OpenVerifiedExistingLedger(Worktree));
                budget.CancelServerLandingTrial(seal);
                Console.WriteLine(Json.String(new { result = "same_reservation_sealed_unknown",
                    receiptAccepted = false, completed = false }));
                exit = 0;
                return true;
            }
            // Unrecognised argument shapes are reported but leave exit at 64.
            Console.WriteLine(Json.String(new { result = "refused",
                code = "scheduled_landing_exact_arguments" }));
            return true;
        }
        catch (Exception e)
        {
            // The code comes from an ApiFault when present. sealFailure is null unless the
            // grant-write rollback recorded a cancel failure.
            var generation = "unknown";
            Console.WriteLine(Json.String(new { generation,
                code = e is ApiFault f ? f.Code : "scheduled_landing_local_failed",
                command = args[0], exception = e.GetType().FullName, e.HResult,
                sealFailure = e.Data["scheduled_landing_seal_failure"],
                receiptAccepted = false }));
            exit = 2;
            return true;
        }
    }
}
