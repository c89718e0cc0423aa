/*
 * Checks a fixed, single-use trial grant and its receipt against hard-coded scope constants, and
 * turns a remote timestamp into bounds on local time for admission timing. Parse rejects
 * legacy-schema JSON carrying v2-only fields, then hands the element to UnknownDiscoveryContract.
 * Validate(ServerLandingGrant) runs the preparation checks, then scope, deadline and staleness
 * checks, with tolerances chosen by schema version. ValidateReceipt, RemoteRemaining and
 * AdmissionDelay each call it first. Every failed check throws through Need as a 409 Conflict
 * fault with a specific code.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DaldeLio;
public static class ServerLandingTrialContract
{
    public const string LegacySchema = "pelnoro.server-landing-grant.v1";
    public const string LegacyReceiptSchema = "pelnoro.server-landing-receipt.v1";
    public const string Schema = "pelnoro.server-landing-grant.v2";
    public const string ReceiptSchema = "pelnoro.server-landing-receipt.v2";
    public const string Url = "https://github.com/jsvine/pdfplumber";
    /// <summary>
    /// v2 grants derive their deadlines from these three spans; e.g. issued at 12:00:00 gives a
    /// start deadline of 12:05:00 and a receipt deadline of 12:05:00 + 45 s + 2 min = 12:07:45.
    /// </summary>
    public static readonly TimeSpan StartWindow = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan ExecutionLimit = TimeSpan.FromSeconds(45);
    public static readonly TimeSpan ReceiptGrace = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Added to half the measured round trip in LocalClockBounds for v2 grants; legacy grants use
    /// 100 ms instead.
    /// </summary>
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromSeconds(1);
    public const string RunId = "server-landing-pdfplumber-20261021-01";
    public const string GrantId = "server-landing-grant-20261021-01";
    public const string RemoteRoot = @"D:\PelnoRoResearch\PELNORO-DEEP-20261021-01\server-landing-trial-01";
    public const string HostPin = "SHA256:xw3wjgDdXKI+OPufWEXgcRqeUBrprME9Gvj8hbr83lU";
    public const int MaximumBytes = 524_288;
    public const string RunDirectoryName = "run-01";
    public const string IsolationPolicy = "windows-maximum-allowed-and-new-run.v1";
    public const string ArchiveRetentionPath = $@"{RemoteRoot}\payload.zip";
    public const string ProductionRoot = @"D:\CalbeNixYellowPages";
    public const string ProductionData = $@"{ProductionRoot}\data";
    public const string ProductionRelease = $@"{ProductionRoot}\releases\0.1.8-public.1-7eb841a";
    public const string ProductionDatabase = $@"{ProductionData}\directory.db";
    public const string ProductionExecutable = $@"{ProductionRelease}\CalbeNix.Directory.exe";
    public const string LocalRoot = @"D:\Projects\CalbeNixYellowPages\.local\worktrees\pelnoro-deep-v1";
    public const string Machine = "WIN-9QFKHJ39QE9";
    /// <summary>
    /// Recomputed on each access from these five values, and a grant's DirectorySha256 must equal
    /// it, so changing any of them invalidates existing grants.
    /// </summary>
    public static string DirectorySha => Hash(new { RemoteRoot, RootPath = Path.Combine(RemoteRoot, "work", RunDirectoryName), ArchiveRetentionPath, HostPin, IsolationPolicy });
    /// <summary>
    /// SHA-256 over the UTF-8 bytes of Json.String's output, returned as 64 lowercase hex
    /// characters, the form Sha accepts.
    /// </summary>
    public static string Hash<T>(T value) => BytesHash(Encoding.UTF8.GetBytes(Json.String(value)));
    public static string BytesHash(byte[] value) => Convert.ToHexStringLower(SHA256.HashData(value));
    /// <summary>
    /// Accepts exactly 64 lowercase hex characters; null, uppercase or a wrong length fail.
    /// </summary>
    internal static bool Sha(string? s) => s is { Length: 64 } && s.All(c => c is >= 'a' and <= 'f' or >= '0' and <= '9');
    /// <summary>
    /// Throws instead of returning, so a caller stops at the first unmet condition.
    /// </summary>
    internal static void Need(bool condition, string code) { if (!condition) throw new ApiFault((int)HttpStatusCode.Conflict, code, "Fixed one-off trial scope or evidence is not verified; no implicit retry or allowance reset."); }
    public static T Parse<T>(string json)
    {
        var root = JsonSerializer.Deserialize<JsonElement>(json);
        // Only objects whose schema_version names a legacy grant or receipt schema are screened. A
        // listed property is rejected even when its value is null, because TryGetProperty only
        // tests presence.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("schema_version", out var s) && s.ValueKind == JsonValueKind.String && s.GetString() is LegacySchema or LegacyReceiptSchema)
            foreach (var name in new[] { "start_deadline_utc", "receipt_deadline_utc", "execution_elapsed_milliseconds", "clock_changed" })
                Need(!root.TryGetProperty(name, out _), "server_trial_legacy_field");
        return UnknownDiscoveryContract.Parse<T>(root);
    }
    /// <summary>
    /// The public preparation check allows up to three minutes between sending and receiving the
    /// clock probe.
    /// </summary>
    public static void Validate(ServerTrialPreparation r) => ValidatePreparation(r, TimeSpan.FromMinutes(3));
    private static void ValidatePreparation(ServerTrialPreparation r, TimeSpan maximumRoundTrip)
    {
        UnknownDiscoveryContract.Id(r.RequestId);
        Need(Sha(r.ParentReceiptSha256) && Sha(r.DiagnosticReceiptSha256) && Sha(r.ArtifactManifestSha256) && Sha(r.EnvironmentSha256) && r.Clock is not null, "server_trial_preparation");
        // The SID must have the S-1-5-21 form with four numeric sub-authorities and must not end
        // in the well-known built-in Administrator RID -500. The machine name is 1 to 64 ASCII
        // letters, digits or hyphens.
        Need(System.Text.RegularExpressions.Regex.IsMatch(r.ExpectedSid ?? "", "^S-1-5-21-[0-9]+-[0-9]+-[0-9]+-[0-9]+$") && !r.ExpectedSid.EndsWith("-500", StringComparison.Ordinal) && r.ExpectedMachine is { Length: >= 1 and <= 64 } && r.ExpectedMachine.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'), "server_trial_identity_unverified");
        Need(r.Clock.EnvironmentSha256 == r.EnvironmentSha256 && Sha(r.Clock.ManagementReceiptSha256), "server_trial_clock_unverified");
        // e.g. sent 10:00:00.000 and received 10:00:00.800 passes the three-minute v2 limit and
        // the one-second legacy limit; a receive before the send fails.
        Need(r.Clock.LocalReceivedUtc >= r.Clock.LocalSentUtc && r.Clock.LocalReceivedUtc - r.Clock.LocalSentUtc <= maximumRoundTrip, "server_trial_clock_uncertain");
    }
    public static void Validate(ServerLandingGrant g)
    {
        var legacy = g.SchemaVersion == LegacySchema;
        Need(legacy || g.SchemaVersion == Schema, "server_trial_schema");
        // Reuses the preparation checks under a fixed request id; legacy grants tolerate one
        // second of round trip, v2 grants three minutes.
        ValidatePreparation(new(
            "fixed-grant-validation",
            g.ParentReceiptSha256,
            g.DiagnosticReceiptSha256,
            g.ArtifactManifestSha256,
            g.EnvironmentSha256,
            g.ExpectedSid,
            g.ExpectedMachine,
            g.Clock),
            legacy ? TimeSpan.FromSeconds(1) : TimeSpan.FromMinutes(3));
        // Pins the grant to one request, no redirects, one of two transports, and exactly
        // ExecutionLimit between issue and expiry.
        Need(g.RunId == RunId && g.GrantId == GrantId && g.RequestOrdinal == 1 && g.Url == Url && g.ProfileId == "pdfplumber-python-extract-tables" && g.SourceVersion == "unresolved" && g.RemoteRoot == RemoteRoot && g.DirectorySha256 == DirectorySha && g.FrozenPlanSha256 == "6f86e3df22576c912354b4e9663144a9cb463a2111d9b2bee3303f824a44c2b7" && g.Generation == 1 && g.MaximumBytes == MaximumBytes && g.MaximumRequests == 1 && !g.FollowRedirects && g.Transport is "production_once" or "socket_free_fixture" && g.ExpiresAtUtc - g.IssuedAtUtc == ExecutionLimit, "server_trial_grant_scope");
        // v2 grants must carry both deadlines at their derived values; legacy grants must carry
        // neither.
        Need(!legacy ? g.StartDeadlineUtc == g.IssuedAtUtc + StartWindow && g.ReceiptDeadlineUtc == g.StartDeadlineUtc + ExecutionLimit + ReceiptGrace : g.StartDeadlineUtc is null && g.ReceiptDeadlineUtc is null, "server_trial_deadline_scope");
        // The clock sample must precede issue and be no older than 30 s for legacy or StartWindow
        // for v2.
        Need(g.Clock.LocalReceivedUtc <= g.IssuedAtUtc && g.IssuedAtUtc - g.Clock.LocalReceivedUtc <= (legacy ? TimeSpan.FromSeconds(30) : StartWindow), "server_trial_clock_stale");
    }
    /// <summary>
    /// A receipt must answer exactly this grant: same hash, run, request, generation, environment,
    /// artifact, directory and transport, within the grant's request and byte limits, without
    /// execution or publication. v2 receipts carry their elapsed time and clock flag; legacy
    /// receipts carry neither.
    /// </summary>
    public static void ValidateReceipt(ServerLandingGrant g, ServerLandingReceipt r)
    {
        Validate(g);
        var legacy = g.SchemaVersion == LegacySchema;
        // Hash(g) is recomputed here, so any grant field changed after the receipt was written
        // breaks the binding.
        Need(r.SchemaVersion == (legacy ? LegacyReceiptSchema : ReceiptSchema) && r.GrantSha256 == Hash(g) && r.RunId == g.RunId && r.RequestOrdinal == g.RequestOrdinal
            && r.Generation == g.Generation && r.EnvironmentSha256 == g.EnvironmentSha256 && r.ArtifactManifestSha256 == g.ArtifactManifestSha256
            && r.DirectorySha256 == g.DirectorySha256 && r.Transport == g.Transport, "server_trial_receipt_binding");
        Need(r.StartedAtUtc <= r.FinishedAtUtc && r.Requests is >= 0 && r.Requests <= g.MaximumRequests && !r.CapabilityExecuted && !r.Published
            && (r.Read is null || r.Read.DecodedBytes <= g.MaximumBytes), "server_trial_receipt_scope");
        Need(legacy ? r.ExecutionElapsedMilliseconds is null && r.ClockChanged is null
            : r.ExecutionElapsedMilliseconds is >= 0 && r.ClockChanged is not null, "server_trial_receipt_clock");
    }
    internal static TimeSpan RemoteRemaining(ServerLandingGrant g, DateTimeOffset remoteNow)
    {
        Validate(g);
        var (low, high) = LocalClockBounds(g, remoteNow);
        // v2 grants count down to the start deadline; legacy grants fall back to expiry.
        var deadline = g.StartDeadlineUtc ?? g.ExpiresAtUtc;
        Need(low >= g.IssuedAtUtc && high < deadline, "server_trial_expired_or_clock_changed");
        // Measured from the latest possible local time, so the result errs short; e.g. deadline
        // 12:05:00 and high 12:01:30 give 3 min 30 s.
        return deadline - high;
    }
    internal static TimeSpan AdmissionDelay(ServerLandingGrant g, DateTimeOffset remoteNow)
    {
        Validate(g);
        var (low, high) = LocalClockBounds(g, remoteNow);
        // If the earliest possible local time may precede issue, the gap plus a 100 ms margin is
        // waited out; e.g. issued 12:00:00 and low 11:59:59.600 give 0.5 s.
        var delay = low < g.IssuedAtUtc ? g.IssuedAtUtc - low + TimeSpan.FromMilliseconds(100) : TimeSpan.Zero;
        // After waiting, the latest possible local time must still fall before the deadline, and
        // the wait may not exceed StartWindow.
        Need(delay <= StartWindow && high + delay < (g.StartDeadlineUtc ?? g.ExpiresAtUtc), "server_trial_expired_or_clock_changed");
        return delay;
    }
    internal static (DateTimeOffset EarliestUtc, DateTimeOffset LatestUtc) LocalClockBounds(ServerLandingGrant g, DateTimeOffset remote)
    {
        // e.g. sent 10:00:00.0, received 10:00:00.4 and remote 10:00:05.2 give a midpoint of
        // 10:00:00.2, an offset of 5 s and a v2 error of 0.2 + 1 = 1.2 s, so remote 10:05:05 maps
        // to 10:04:58.8 through 10:05:01.2.
        var localMid = g.Clock.LocalSentUtc + (g.Clock.LocalReceivedUtc - g.Clock.LocalSentUtc) / 2;
        var offset = g.Clock.RemoteUtc - localMid;
        var localError = (g.Clock.LocalReceivedUtc - g.Clock.LocalSentUtc) / 2 + (g.SchemaVersion == LegacySchema ? TimeSpan.FromMilliseconds(100) : ClockTolerance);
        return (remote - offset - localError, remote - offset + localError);
    }
}
public sealed record ServerTrialArtifactFile(string Path, long Bytes, string Sha256);
public sealed record ServerTrialArtifact(string SchemaVersion, string SourceCommit, ServerTrialArtifactFile[] Files);
public sealed record ServerTrialIsolation(string Sid, string Machine, string EnvironmentSha256, string Scope = "base_permissions_only", string? ArtifactManifestSha256 = null, string? ArchiveSha256 = null);
