/*
 * Admits one programmatic capture batch and then gates its traffic. The constants set the time,
 * byte and schema limits. Raw request and policy text are size-checked, hashed against
 * caller-supplied digests and deserialized. Validate then checks pins, the admission window,
 * budgets and service scope. For live runs, ProgrammaticBatchTrust.Scheduled also inspects the
 * worker and binds the authority file, then builds a ProgrammaticBatchLease, whose constructor
 * validates again. RequireRequest later checks each outgoing request against the lease.
 * ParseCommand reduces command text to one of five shapes. The task-definition pair rewrites and
 * re-verifies the scheduled task XML around CaptureScheduledTask's definition.
 */
using System.Data;
using System.Data.Common;
using System.IO.Compression;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
#pragma warning disable CA1416

namespace DaldeLio;

/// <summary>Wall-clock and canonical identity for one programmatic capture task.</summary>
public static class ProgrammaticBatchContract
{
    /// <summary>Authored task boundary.</summary>
    public const int TaskSeconds = 900;

    /// <summary>Absolute worker boundary.</summary>
    public const int WorkerSeconds = 880;

    /// <summary>All post-command acknowledgement and cleanup allowance.</summary>
    public const int SettleSeconds = 20;

    /// <summary>Bounded signed receipt envelope.</summary>
    public const int ReceiptBytes = 1_048_576;

    /// <summary>Fixed source byte span served by one distinct read command.</summary>
    public const int ChunkBytes = 1_048_576;

    /// <summary>Maximum UTF-8 JSON wire text carried by one fixed source span.</summary>
    public const int ChunkWireBytes = 2 * 1_048_576;

    /// <summary>Total delivery boundary.</summary>
    public const long DeliveryBytes = 268_435_456L;

    /// <summary>One authored delivery file.</summary>
    public const long DeliveryFileBytes = 256L * 1_048_576L;

    /// <summary>Exact compressed delivery container.</summary>
    public const long ArchiveCompressedBytes = 128L * 1_048_576L;

    /// <summary>All source and wrapper schema boundaries.</summary>
    public const string Schema = "pelnoro.programmatic-batch-request.v1";
    public const string PolicySchema = "pelnoro.programmatic-batch-policy.v1";
    public const string ReceiptSchema = "pelnoro.programmatic-batch-receipt.v1";

    /// <summary>Only supported server root.</summary>
    public const string RemoteRoot = @"D:\PelnoRoResearch\PELNORO-DEEP-20261021-01\server-landing-trial-01";

    /// <summary>Request and authority store.</summary>
    public const string ControlRoot = @"D:\PelnoRoResearch\PELNORO-DEEP-20261021-01\server-landing-control-01\restricted-access-01";

    /// <summary>Fixed task name.</summary>
    public const string TaskName = "PelnoRoCaptureOnce";

    /// <summary>Fixed command shape.</summary>
    public const string TaskArguments = "--programmatic-batch-execute --run-id $(Arg0) --grant-sha256 $(Arg1) --policy-sha256 $(Arg2) --authority-sha256 $(Arg3)";

    /// <summary>
    /// Every check in this file goes through here, so a failure always surfaces as
    /// ProgrammaticPolicyException carrying a stable code string.
    /// </summary>
    internal static void Need(bool value, string code) { if (!value) throw new ProgrammaticPolicyException(code); }

    /// <summary>Validates one run id.</summary>
    public static bool IsRunId(string value) =>
        Regex.IsMatch(value, @"\Apb-[a-z0-9][a-z0-9-]{0,59}\z", RegexOptions.CultureInvariant);

    /// <summary>Canonical work root for one activation.</summary>
    public static string RunPath(string root, string id)
    {
        // The id must start with "pb-" and then have 1 to 60 lowercase letters, digits or hyphens,
        // 63 characters at most. It therefore has no separators or dots, and the combined path
        // stays one level under work\programmatic-runs.
        Need(IsRunId(id), "batch_run_id");
        return Path.Combine(root, "work", "programmatic-runs", id);
    }

    /// <summary>Exact canonical JSON SHA-256.</summary>
    public static string Hash<T>(T value) => ServerLandingTrialContract.Hash(value);

    internal static ProgrammaticBatchAuthority ParseAuthority(string raw)
    {
        // Deserialize yields null for a JSON literal null, which is reported as a missing
        // authority.
        var record = JsonSerializer.Deserialize<ProgrammaticBatchAuthority>(raw, Json.Options)
            ?? throw new ProgrammaticPolicyException("batch_control_authority_required");
        // There are two accepted shapes: with no install_mode, legacy_entry_before must also be
        // absent; with install_mode set, it must be "batch900_refresh" and the legacy pin is
        // required.
        if (record.InstallMode is null) Need(record.LegacyEntryBefore is null, "batch_authority_refresh_fields");
        else
        {
            Need(record.InstallMode == "batch900_refresh", "batch_authority_install_mode");
            // The pin must name the fixed file, report 1 to 131072 bytes and carry a digest that
            // passes ServerLandingTrialContract.Sha.
            Need(record.LegacyEntryBefore is { Path: "Entry.before-programmatic.ps1", Bytes: > 0 and <= 131072 }
                && ServerLandingTrialContract.Sha(record.LegacyEntryBefore.Sha256), "batch_authority_legacy_entry_pin");
            // Re-reads the raw text to require that the bytes field is a JSON number token, which
            // the typed record alone cannot show.
            using var document = JsonDocument.Parse(raw);
            Need(document.RootElement.GetProperty("legacy_entry_before").GetProperty("bytes").ValueKind == JsonValueKind.Number,
                "batch_authority_legacy_entry_pin");
        }
        return record;
    }

    internal static ProgrammaticBatchAuthority ReadAuthority(
        string raw,
        string runId,
        string requestSha,
        string policySha,
        string? artifactSha,
        bool synthetic = false)
    {
        // Field checks follow the shape checks, so a malformed pin fails with its own code before
        // any binding mismatch.
        var record = ParseAuthority(raw);
        // Binds the authority to this exact run, request digest and policy digest. A null
        // artifactSha skips only the artifact check. A null ApprovalEvidenceRef fails, because a
        // lifted comparison with null is false.
        Need(
            record is { SchemaVersion: "pelnoro.programmatic-authority.v1", Enabled: true }
            && record.SyntheticOnly == synthetic
            && record.RunId == runId
            && record.RequestSha256 == requestSha
            && record.PolicySha256 == policySha
            && (artifactSha is null || record.ArtifactManifestSha256 == artifactSha)
            && record.ControlRecordPath == Path.Combine(ControlRoot, "programmatic-authority.json")
            && record.ApprovalEvidenceRef?.Length >= 8,
            "batch_control_authority_required");
        return record;
    }

    internal static (ProgrammaticBatchRequest Request, ProgrammaticBatchPolicy Policy) ReadProtectedRecords(
        string requestRaw,
        string policyRaw,
        string requestSha,
        string policySha)
    {
        // Sizes are measured in UTF-8 bytes, not characters, and each record must be 1 to 65536
        // bytes.
        var requestBytes = Encoding.UTF8.GetBytes(requestRaw);
        var policyBytes = Encoding.UTF8.GetBytes(policyRaw);
        Need(requestBytes.Length is > 0 and <= 65_536 && policyBytes.Length is > 0 and <= 65_536, "batch_input_size");
        // Digests cover the exact bytes before parsing, so any whitespace or key-order change in
        // the text changes the digest.
        Need(
            ServerLandingTrialContract.BytesHash(requestBytes) == requestSha
            && ServerLandingTrialContract.BytesHash(policyBytes) == policySha,
            "batch_binding_digest");
        var request = JsonSerializer.Deserialize<ProgrammaticBatchRequest>(requestRaw, Json.Options);
        var policy = JsonSerializer.Deserialize<ProgrammaticBatchPolicy>(policyRaw, Json.Options);
        // A JSON null in either record is rejected here rather than left to later property access.
        Need(request is not null && policy is not null, "batch_schema_or_run");
        return (request!, policy!);
    }

    /// <summary>Fail-closed workload validation before a lease owns traffic.</summary>
    public static void Validate(ProgrammaticBatchRequest request, ProgrammaticBatchPolicy policy, string requestSha, string policySha, DateTimeOffset now)
    {
        Need(request.SchemaVersion == Schema && policy.SchemaVersion == PolicySchema && IsRunId(request.RunId), "batch_schema_or_run");
        // The request must name the same policy digest that the caller supplied.
        Need(request.PolicySha256 == policySha, "batch_binding_digest");
        // Approval evidence must be 8 to 1000 characters; a null reference fails.
        Need(
            policy.Enabled
            && policy.ApprovedRunId == request.RunId
            && policy.ApprovalEvidenceRef?.Length is >= 8 and <= 1000,
            "batch_activation_disabled");
        // A null ApprovedRequestSha256 lets the policy approve any request for the approved run
        // id.
        Need(policy.ApprovedRequestSha256 is null || policy.ApprovedRequestSha256 == requestSha, "batch_control_request_binding");
        // The request and policy must agree on the three file pins, and all five digests must pass
        // the Sha format check.
        Need(request.ConfigSha256 == policy.ConfigSha256 && request.SeedsSha256 == policy.SeedsSha256 && request.ArtifactManifestSha256 == policy.ArtifactManifestSha256
            && new[] { request.ConfigSha256, request.SeedsSha256, request.ArtifactManifestSha256, requestSha, policySha }.All(ServerLandingTrialContract.Sha),
            "batch_file_pins");
        // Start is allowed only inside [NotBeforeUtc, StartDeadlineUtc), and that window may be at
        // most five minutes long. For example, 10:00 to 10:05 is accepted, while a deadline of
        // 10:06 is rejected.
        Need(request.NotBeforeUtc <= now && now < request.StartDeadlineUtc && request.StartDeadlineUtc - request.NotBeforeUtc <= TimeSpan.FromMinutes(5), "batch_admission_window");
        // The task and worker seconds must equal the constants exactly. E2 requests are capped by
        // SettleSeconds, so at most 20.
        Need(policy.TaskSeconds == TaskSeconds && policy.WorkerSeconds == WorkerSeconds
            && policy.MaximumRequests is > 0 and <= 120
            && policy.MaximumResponseBytes is > 0 and <= 40L * 1_048_576
            && policy.E2Requests is >= 0 and <= SettleSeconds
            && policy.E2Bytes is >= 0 and <= 4L * 1_048_576
            && policy.E2Profiles is >= 0 and <= 3,
            "batch_budget_or_deadline");
        Need(policy.Services?.Length is >= 1 and <= 32
            && policy.Inputs?.Length is >= 2 and <= 6,
            "batch_scope");
        foreach (var service in policy.Services!)
        {
            // The origin must equal the scheme-and-authority part of its own URL, so a path or a
            // trailing slash fails. The path prefix must be rooted and free of "..".
            Need(service.ServiceId.Length is > 0 and <= 64 && new Uri(ProgrammaticSafety.RequireUrl(service.DocumentOrigin)).GetLeftPart(UriPartial.Authority) == service.DocumentOrigin
                && service.DocumentPathPrefix.StartsWith('/') && !service.DocumentPathPrefix.Contains("..", StringComparison.Ordinal)
                && service.MetadataEndpoints.Length <= 8, "batch_service_scope");
            // Each endpoint must already be in exactly the form RequireUrl returns.
            foreach (var endpoint in service.MetadataEndpoints) Need(ProgrammaticSafety.RequireUrl(endpoint) == endpoint, "batch_endpoint");
        }
        // The sum is discarded, so this call matters only through any exception it raises on the
        // input sizes.
        _ = ProgrammaticTransferCapacity.Sum(policy.Inputs!.Select(f => f.Bytes));
        // Paths are compared ordinally, so entries that differ only in letter case count as
        // distinct.
        Need(policy.Inputs.Select(f => f.Path).Distinct(StringComparer.Ordinal).Count() == policy.Inputs!.Length, "batch_duplicate_input");
        foreach (var input in policy.Inputs)
        {
            Need(ProgrammaticTransferCapacity.InputFile(input), "batch_input_pin");
        }
    }

    /// <summary>Accepts only the five fixed custom-task actions.</summary>
    public static ProgrammaticBatchCommand ParseCommand(string text)
    {
        // Both literals share the 11-character "navo-batch-" prefix, so the action becomes "clock"
        // or "status".
        if (text is "navo-batch-clock" or "navo-batch-status")
            return new(text[11..], null, null, null, null, 0, null);
        const string id = @"(pb-[a-z0-9][a-z0-9-]{0,59})", sha = @"([a-f0-9]{64})";
        var match = Regex.Match(text, @"\Anavo-batch-run " + id + " " + sha + " " + sha + " " + sha + @"\z", RegexOptions.CultureInvariant);
        // The three digests appear in order: request, policy, then authority. The authority digest
        // goes in the last slot.
        if (match.Success) return new("run", match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value, null, 0, match.Groups[4].Value);
        match = Regex.Match(text, @"\Anavo-batch-receipt " + id + @"\z", RegexOptions.CultureInvariant);
        if (match.Success) return new("receipt", match.Groups[1].Value, null, null, null, 0, null);
        // The offset allows up to 19 digits with no leading zeros, and TryParse rejects values
        // above long.MaxValue. The offset must also sit on a chunk boundary: 2097152 passes, 1000
        // is rejected.
        match = Regex.Match(text, @"\Anavo-batch-file " + id + " " + sha + @" (0|[1-9][0-9]{0,18})\z", RegexOptions.CultureInvariant);
        if (match.Success && long.TryParse(match.Groups[3].Value, out var offset) && offset % ChunkBytes == 0)
            return new("file", match.Groups[1].Value, null, null, match.Groups[2].Value, offset, null);
        throw new ProgrammaticPolicyException("batch_fixed_command_required");
    }

    /// <summary>Definition for first install or in-place timing refresh.</summary>
    public static string TaskDefinition()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // Builds on the base capture task. Single throws unless each element occurs exactly once.
        var document = XDocument.Parse(CaptureScheduledTask.Definition());
        var task = (XNamespace)"http://schemas.microsoft.com/windows/2004/02/mit/task";
        // The literal PT900S matches TaskSeconds, which VerifyTaskDefinition checks back.
        document.Descendants(task + "ExecutionTimeLimit").Single().Value = "PT900S";
        document.Descendants(task + "Arguments").Single().Value = TaskArguments;
        return document.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>Verifies the same semantic owner as the 45-second manifest without changing its public digest scope.</summary>
    public static void VerifyTaskDefinition(string xml)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var document = XDocument.Parse(xml);
        var task = (XNamespace)"http://schemas.microsoft.com/windows/2004/02/mit/task";
        // The limit is compared as a parsed duration, so "PT15M" passes just as "PT900S" does. The
        // arguments must match exactly.
        Need(XmlConvert.ToTimeSpan(document.Descendants(task + "ExecutionTimeLimit").Single().Value) == TimeSpan.FromSeconds(TaskSeconds)
            && document.Descendants(task + "Arguments").Single().Value == TaskArguments, "batch_task_limit_or_arguments");
        // Restores the base limit and arguments, so the rest of the XML must pass
        // CaptureScheduledTask's own verification unchanged.
        document.Descendants(task + "ExecutionTimeLimit").Single().Value = "PT45S";
        document.Descendants(task + "Arguments").Single().Value = CaptureScheduledTask.Arguments;
        CaptureScheduledTask.VerifyDefinition(document.ToString(SaveOptions.DisableFormatting));
    }
}

/// <summary>
/// Holds the run root and the two digests a lease is checked against. The constructor is private,
/// so instances come only from the synthetic fixture or, inside Scheduled, the live path.
/// </summary>
internal sealed class ProgrammaticBatchTrust
{
    internal bool Synthetic { get; }
    internal string Root { get; }
    internal string RequestSha { get; }
    internal string PolicySha { get; }
    internal DateTimeOffset Started { get; }

    ProgrammaticBatchTrust(bool synthetic, string root, string requestSha, string policySha)
    {
        Synthetic = synthetic;
        Root = root;
        RequestSha = requestSha;
        PolicySha = policySha;
        // Started records construction time in UTC. Leases use their own clock reads for
        // deadlines.
        Started = DateTimeOffset.UtcNow;
    }
    internal static ProgrammaticBatchTrust SyntheticFixture(string root, string requestSha, string policySha)
    {
        // Called only for its check on the root.
        ProgrammaticRunConfig.IsolatedPath(root);
        return new(true, root, requestSha, policySha);
    }
    internal static ProgrammaticBatchLease Scheduled(string requestRaw, string policyRaw, string requestSha, string policySha, string authoritySha)
    {
        // Checks run in order: record digests and parsing, policy activation, platform, worker
        // inspection, machine name, authority digest, then authority content.
        var (request, policy) = ProgrammaticBatchContract.ReadProtectedRecords(requestRaw, policyRaw, requestSha, policySha);
        ProgrammaticBatchContract.Need(policy.Enabled && !policy.SyntheticOnly, "batch_activation_disabled");
        var runId = request.RunId;
        var artifactSha = policy.ArtifactManifestSha256;
        if (!OperatingSystem.IsWindows()) throw new ProgrammaticPolicyException("batch_windows_required");
        var isolation = ServerLandingTrialEnvironment.InspectScheduledWorker("S-1-5-21-0000000000-0000000000-0000000000-1000", artifactSha, true, true);
        ProgrammaticBatchContract.Need(isolation.Machine == "worker-01.example", "batch_machine");
        var authorityPath = Path.Combine(ProgrammaticBatchContract.RemoteRoot, "programmatic-authority.json");
        // The authority file's digest is compared before its text is parsed and bound to the run.
        ProgrammaticBatchContract.Need(ProgrammaticBatchDelivery.FileHash(authorityPath) == authoritySha, "batch_authority_digest");
        _ = ProgrammaticBatchContract.ReadAuthority(ProgrammaticBatchDelivery.ReadText(authorityPath, 65_536), runId, requestSha, policySha, artifactSha);
        // The lease constructor repeats full validation with the current time.
        return new(request, policy, new(false, ProgrammaticBatchContract.RemoteRoot, requestSha, policySha));
    }
}

internal sealed class ProgrammaticBatchLease
{
    internal ProgrammaticBatchPolicy Policy { get; }
    internal ProgrammaticBatchRequest Request { get; }
    internal ProgrammaticBatchTrust Trust { get; }
    internal string StorageRoot { get; }
    internal bool Live => !Trust.Synthetic;

    internal ProgrammaticBatchLease(ProgrammaticBatchRequest request, ProgrammaticBatchPolicy policy, ProgrammaticBatchTrust trust)
    {
        // Synthetic trust has no raw text, so digests are recomputed as canonical JSON of the
        // objects. Live digests were already checked over raw bytes.
        if (trust.Synthetic)
            ProgrammaticBatchContract.Need(
                ProgrammaticBatchContract.Hash(request) == trust.RequestSha
                && ProgrammaticBatchContract.Hash(policy) == trust.PolicySha,
                "batch_binding_digest");
        ProgrammaticBatchContract.Validate(request, policy, trust.RequestSha, trust.PolicySha, DateTimeOffset.UtcNow);
        // A synthetic-only policy cannot pair with live trust, and a live policy cannot pair with
        // synthetic trust.
        ProgrammaticBatchContract.Need(policy.SyntheticOnly == trust.Synthetic, "batch_synthetic_cannot_authorize_production");
        Request = request;
        Policy = policy;
        Trust = trust;
        StorageRoot = ProgrammaticBatchContract.RunPath(trust.Root, request.RunId);
    }
    internal void ValidateConfig(ProgrammaticRunConfig config)
    {
        // The run config must mirror the policy budgets exactly, with wall seconds at most
        // WorkerSeconds. The model must be off, and paths are compared after full-path
        // normalization.
        ProgrammaticBatchContract.Need(config.RunId == Request.RunId && Path.GetFullPath(config.StorageRoot) == Path.GetFullPath(StorageRoot)
            && !config.ModelEnabled && config.MaxRequests == Policy.MaximumRequests && config.MaxResponseBytes == Policy.MaximumResponseBytes
            && config.MaxWallSeconds <= Policy.WorkerSeconds && config.MaxE2Requests == Policy.E2Requests && config.MaxE2Bytes == Policy.E2Bytes
            && config.MaxE2Profiles == Policy.E2Profiles, "batch_config_binding");
        ServerLandingTrialEnvironment.SafeAncestors(config.StorageRoot);
    }
    /// <summary>
    /// Counted from NotBeforeUtc, not from the actual start: a 10:00 start window gives a 10:14:40
    /// deadline.
    /// </summary>
    internal DateTimeOffset WorkerDeadline => Request.NotBeforeUtc.AddSeconds(Policy.WorkerSeconds);
    internal void RequireRequest(ProgrammaticRequest request)
    {
        // Checked per request, so no request leaves after the deadline even mid-run.
        ProgrammaticBatchContract.Need(DateTimeOffset.UtcNow < WorkerDeadline, "batch_worker_deadline");
        var url = ProgrammaticSafety.RequireUrl(request.Url);
        var uri = new Uri(url);
        if (request.Kind == "document")
        {
            // A document request must be a bodiless GET on a listed origin. Its path must equal
            // the prefix, or the prefix must be "/", or the path must start with the trimmed
            // prefix plus "/". For example, prefix "/docs/" admits "/docs/a" but rejects "/docsx".
            ProgrammaticBatchContract.Need(request.Method == "GET" && request.Body is null && Policy.Services.Any(s =>
                uri.GetLeftPart(UriPartial.Authority) == s.DocumentOrigin && (uri.AbsolutePath == s.DocumentPathPrefix
                || s.DocumentPathPrefix == "/" || uri.AbsolutePath.StartsWith(s.DocumentPathPrefix.TrimEnd('/') + "/", StringComparison.Ordinal))), "batch_document_scope");
            return;
        }
        // Anything that is not a document must be a protocol call to an exact listed endpoint
        // string.
        ProgrammaticBatchContract.Need(request.Kind == "protocol" && Policy.Services.Any(s => s.MetadataEndpoints.Contains(url, StringComparer.Ordinal)),
            "batch_metadata_endpoint_scope");
        if (request.Method == "DELETE")
        {
            // DELETE is accepted only without a body and with an Mcp-Session-Id header.
            ProgrammaticBatchContract.Need(request.Body is null && request.Headers?.ContainsKey("Mcp-Session-Id") == true, "batch_cleanup_only");
            return;
        }
        // A malformed body makes JsonNode.Parse throw rather than fail the check.
        var json = request.Body is null ? null : JsonNode.Parse(request.Body);
        // Only a POST whose "method" is one of five fixed names passes. A non-string method value
        // makes GetValue throw.
        ProgrammaticBatchContract.Need(request.Method == "POST" && json?["method"]?.GetValue<string>() is
            "initialize" or "notifications/initialized" or "tools/list" or "resources/list" or "prompts/list", "batch_metadata_only");
    }
}

internal sealed record ProgrammaticSavedTaskSnapshot(string Xml, string Security, int ActiveInstances);

/// <summary>
/// HResult is nullable, so a failure can be recorded without a numeric code.
/// </summary>
internal sealed record ProgrammaticTaskDiagnosticFailure(string Stage, string ExceptionType, int? HResult);
