/*
 * Lets the interactive Windows owner approve a relay connection and then launch a time-limited
 * relay worker process. ReviewForLocalOwner pins the node executable and its sibling assembly by
 * SHA-256, computes an expiry of at most ten minutes and a scope text, and remembers the resulting
 * review with its digest. StartForLocalOwnerAsync accepts only that remembered review with a
 * matching confirmed digest, consumes it, and runs the executable with relay-serve until it exits
 * or the deadline passes. The worker's standard output is read as one bounded protocol message
 * that becomes Failure. NodeRemoteRoutes separately admits HTTP method and path pairs by exact
 * literals and a restricted path-segment rule.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using CalbeNix.Shared;

namespace CalbeNix.Node;

/// <summary>
/// Holds per-instance state, so the review and the start must go through the same provider object.
/// Reading the owner SID relies on WindowsIdentity, which is why the type is marked Windows-only.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class NodeRelayTransportProvider
{
    private readonly PrivateNodeRoot _root;
    /// <summary>
    /// Holds the last review handed out by ReviewForLocalOwner. StartForLocalOwnerAsync accepts
    /// only a review equal to this one and then clears it, so each review can start at most one
    /// attempt, even if that attempt later fails.
    /// </summary>
    private RelayOwnerConnectionReview _reviewed;

    public NodeRelayTransportProvider(PrivateNodeRoot root) => _root = root;

    public const string Version = "self-relay-v1";
    /// <summary>
    /// This is the default scope text used when neither a service scope nor an automatic scope is
    /// given. It is hashed into the review digest, so editing the wording changes every digest
    /// computed afterwards.
    /// </summary>
    public const string Scope = "One existing pelnoro.com HTTPS relay; maximum ten minutes; invited customers and synthetic non-sensitive free fixed-tool inputs only. Relay operator can see transported request/response plaintext. Existing finite permissions, queue and private result checks remain on A. No model, fees, public publication, network/certificate/Windows/private-folder changes or automatic renewal.";
    /// <summary>
    /// Stays null when the worker wrote nothing to standard output.
    /// </summary>
    public RelayWorkerFailure? Failure { get; private set; }

    public RelayOwnerConnectionReview ReviewForLocalOwner(
        string nodeExecutable,
        DateTimeOffset? maximumUntil = null,
        ClientScopeReview serviceScope = null,
        string operatorOrigin = null,
        AutomaticAdmissionReview automaticScope = null
    )
    {
        // The two scope kinds are exclusive. DescribeScope and ReviewDigest each have one shape
        // per kind, and a shape for none.
        if (serviceScope != null && automaticScope != null) throw Approval();
        if (!Environment.UserInteractive) throw Approval();
        var path = Path.GetFullPath(nodeExecutable);
        // Only the file name is compared. The directory may be anywhere, and the full path is what
        // gets hashed and pinned.
        if (Path.GetFileName(path) != "CalbeNix.Node.exe") throw Approval();
        using var opened = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        ExecutionArtifactCollector.ValidatePinnedLocalFile(opened, path);
        var hash = Convert.ToHexString(SHA256.HashData(opened)).ToLowerInvariant();
        // The assembly is located by swapping the extension of the executable path, for example
        // C:\n\CalbeNix.Node.exe becomes C:\n\CalbeNix.Node.dll, and it must exist because it is
        // opened and hashed as well.
        var assemblyPath = Path.ChangeExtension(path, ".dll");
        using var openedAssembly = new FileStream(assemblyPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        ExecutionArtifactCollector.ValidatePinnedLocalFile(openedAssembly, assemblyPath);
        var assemblyHash = Convert.ToHexString(SHA256.HashData(openedAssembly))
            .ToLowerInvariant();
        var sid = WindowsIdentity.GetCurrent().User?.Value ?? throw Approval();
        var now = DateTimeOffset.UtcNow;
        if (serviceScope != null)
            new NodeWorkStore(_root).AssertRelayServiceScope(serviceScope);
        if (automaticScope != null)
            new NodeAccessStore(_root).AssertAutomaticReviewForRelay(automaticScope);
        // The deadline is the earliest of all limits. For example, with now at 12:00, maximumUntil
        // at 12:05 and a service scope expiring at 12:30, until is 12:05. Absent limits count as
        // MaxValue, so ten minutes is the ceiling.
        var until = new[]
        {
            now.AddMinutes(10),
            maximumUntil ?? DateTimeOffset.MaxValue,
            serviceScope?.ExpiresAt ?? DateTimeOffset.MaxValue,
            automaticScope?.ExpiresAt ?? DateTimeOffset.MaxValue,
        }.Min();
        // This check catches a maximumUntil or scope expiry that is already in the past.
        if (until <= now) throw Approval();
        var relayOrigin = operatorOrigin ?? _root.SelectedRelayOrigin();
        var review = new RelayOwnerConnectionReview(
            _root.Identity.NodeId,
            sid,
            path,
            hash,
            assemblyHash,
            Version,
            DescribeScope(serviceScope, relayOrigin, automaticScope),
            until,
            ""
        )
        {
            ServiceScope = serviceScope,
            AutomaticScope = automaticScope,
            RelayOrigin = relayOrigin == "https://pelnoro.com" ? null : relayOrigin,
        };
        // The digest is computed while Digest is still the empty string. ReviewDigest never
        // includes the Digest field, so recomputing it later on the finished review gives the same
        // value.
        return _reviewed = review with { Digest = ReviewDigest(review) };
    }

    public async Task StartForLocalOwnerAsync(
        RelayOwnerConnectionReview review,
        string confirmedDigest,
        CancellationToken token = default
    )
    {
        // Every approval fact is rechecked at start time: the same process user, the same node, an
        // unexpired deadline, exclusive scopes, an unchanged digest, and scope text that still
        // matches what DescribeScope produces. Any single mismatch raises the 423 approval fault.
        if (
            !Environment.UserInteractive
            || _reviewed != review
            || confirmedDigest != review.Digest
            || review.NodeId != _root.Identity.NodeId
            || review.OwnerSid
                != WindowsIdentity.GetCurrent().User?.Value
            || review.ExpiresAt <= DateTimeOffset.UtcNow
            || review.ServiceScope != null
                && review.AutomaticScope != null
            || (
                review.Digest != ReviewDigest(review)
                || review.Scope
                    != DescribeScope(review.ServiceScope, review.OperatorOrigin, review.AutomaticScope)
            )
        )
            throw Approval();
        if (review.ServiceScope != null)
            new NodeWorkStore(_root).AssertRelayServiceScope(review.ServiceScope);
        if (review.AutomaticScope != null)
            new NodeAccessStore(_root).AssertAutomaticReviewForRelay(review.AutomaticScope, true);
        // The review is consumed before any file or process work, so a failure anywhere below
        // still requires a fresh review.
        _reviewed = null;
        token.ThrowIfCancellationRequested();
        // FileShare.None makes this lock exclusive. A second start while this stream is open fails
        // when opening the file, and the lock is held until the method returns.
        using var lockStream = new FileStream(
            _root.PathOf("connection.lock"),
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None
        );
        // Both pins are scoped to the method through using, so they last for the whole run of the
        // worker and are released afterwards.
        using var _executablePin = OwnedConnectionProcess.PinExecutable(
            review.Executable,
            review.Sha256
        );
        using var _assemblyPin = PrivateNodeRoot.PinAssembly(
            review.Executable,
            review.AssemblySha256
        );
        var store = new NodeConnectionStore(_root);
        // BeginOwnedProcess is paired with EndOwnedProcess in the finally block below, which runs
        // on every path once this call succeeds.
        store.BeginOwnedProcess();
        Process process = null;
        var knownStopped = false;
        try
        {
            _root.StoreRelayApproval(review);
            var start = new ProcessStartInfo
            {
                FileName = review.Executable,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // The data root passed to the worker is the directory containing identity.json,
            // derived through PathOf.
            start.ArgumentList.Add("relay-serve");
            start.ArgumentList.Add("--data-root");
            start.ArgumentList.Add(Path.GetDirectoryName(_root.PathOf("identity.json"))!);
            // These variables are removed from the inherited environment, so the worker does not
            // pick up proxy settings or hosting environment overrides from the owner's session.
            foreach (
                var name in new[]
                {
                    "HTTP_PROXY",
                    "HTTPS_PROXY",
                    "ALL_PROXY",
                    "DOTNET_ENVIRONMENT",
                    "ASPNETCORE_ENVIRONMENT",
                }
            )
                start.Environment.Remove(name);
            process = Process.Start(start) ?? throw Approval();
            // The start time is recorded as Unix milliseconds in UTC alongside the process id and
            // executable path.
            store.RecordOwnedProcess(
                process.Id,
                review.Executable,
                new DateTimeOffset(process.StartTime.ToUniversalTime()).ToUnixTimeMilliseconds());
            // Both redirected streams are read concurrently before waiting for exit. Without this,
            // the worker could block once a pipe buffer filled, and the wait would never finish.
            var output = ReadSafeOutcome(process.StandardOutput);
            var errors = Drain(process.StandardError);
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The linked source fires at the review deadline or when the caller's token is
            // cancelled, whichever comes first.
            limit.CancelAfter(review.ExpiresAt - DateTimeOffset.UtcNow);
            try
            {
                await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // After a timeout or cancellation, a stop is requested through the connection
                // store and the worker gets eight more seconds. If it is still running then, the
                // second wait throws and the finally block records that it may not have stopped.
                store.RequestStop();
                using var finish = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                await process.WaitForExitAsync(finish.Token).ConfigureAwait(false);
            }
            knownStopped = process.HasExited;
            // Both readers finish only when the worker's pipes close, so Failure reflects the
            // complete output.
            await Task.WhenAll([output, errors]).ConfigureAwait(false);
            // Failure is set before the exit code check, so a caller catching the 503 fault can
            // still read the worker's reported failure.
            Failure = await output.ConfigureAwait(false);
            if (process.ExitCode != 0)
                throw new NodeFault(
                    503,
                    "relay_worker_failed",
                    "原中继工作进程未成功完成，状态保留供核对。",
                    false,
                    "修正请求后再试。"
                );
        }
        finally
        {
            // HasExited is read again here because an exception may have skipped the earlier
            // assignment.
            if (process != null)
                knownStopped = process.HasExited;
            // A process that never started counts as stopped.
            store.EndOwnedProcess(knownStopped || process == null);
            process?.Dispose();
        }
    }

    /// <summary>
    /// Reads and discards standard error, keeping its pipe empty without retaining any of the
    /// content.
    /// </summary>
    private static async Task Drain(StreamReader reader)
    {
        var buffer = new char[1024];
        while (await reader.ReadAsync(buffer).ConfigureAwait(false) > 0) { }
    }

    // Reading is bounded to the fixed protocol size and never parsed as a log,
    // command or service response.
    private static async Task<RelayWorkerFailure?> ReadSafeOutcome(StreamReader reader)
    {
        // The limit is 32 KiB of UTF-8 bytes. For example, with 32,000 bytes buffered, a
        // 1,024-byte chunk makes 33,024, which exceeds 32,768 and sets overflow. Reading then
        // continues so the pipe drains, but nothing more is kept, even smaller later chunks.
        using var buffer = new MemoryStream();
        var chars = new char[1024];
        var overflow = false;
        int count;
        while ((count = await reader.ReadAsync(chars).ConfigureAwait(false)) > 0)
        {
            var bytes = Encoding.UTF8.GetBytes(chars, 0, count);
            if (buffer.Length + bytes.Length > 32 * 1024)
                overflow = true;
            else if (!overflow)
                buffer.Write(bytes);
        }
        if (overflow)
            return new RelayWorkerFailure(
                "worker_output",
                "relay_worker_output_limit",
                Array.Empty<ConnectionExceptionCause>()
            );
        var content = buffer.ToArray();
        // Empty output means the worker reported no failure, and Failure becomes null.
        if (content.Length == 0)
            return null;
        try
        {
            return NodeRelayTransportProtocol.Read<RelayWorkerFailure>(content);
        }
        catch (NodeFault)
        {
            return new RelayWorkerFailure(
                "worker_output",
                "relay_worker_output_invalid",
                Array.Empty<ConnectionExceptionCause>()
            );
        }
    }

    /// <summary>
    /// Produces one of three texts: the default Scope, a service-scope description, or an
    /// automatic-scope description. Passing both scopes throws the approval fault. Any non-default
    /// origin is passed through RelayAddress.ValidateOrigin before it is embedded.
    /// </summary>
    internal static string DescribeScope(
        ClientScopeReview serviceScope,
        string origin = "https://pelnoro.com",
        AutomaticAdmissionReview automaticScope = null
    )
        => automaticScope == null
            ? serviceScope != null
                ? (
                    origin == "https://pelnoro.com"
                        ? "One existing pelnoro.com"
                        : "One owner-selected " + RelayAddress.ValidateOrigin(origin)
                )
                + " HTTPS relay; maximum ten minutes; owner-selected configured service "
                    + serviceScope.ServiceId
                    + " / "
                    + serviceScope.ServiceVersion
                    + " action "
                    + serviceScope.Action
                    + "; original client "
                    + serviceScope.ClientId
                    + " and finite permission "
                    + serviceScope.PermissionId
                    + "; confirmed exposure "
                    + serviceScope.ExposureId
                    + " / "
                    + serviceScope.ExposureDigest
                    + ". Synthetic non-sensitive task objects only. Relay operator can see request/response plaintext. No new client, model, fee, automatic renewal or system permission is granted."
                : origin == "https://pelnoro.com"
                    ? Scope
                    : Scope.Replace(
                        "pelnoro.com",
                        RelayAddress.ValidateOrigin(origin),
                        StringComparison.Ordinal
                    )
            : serviceScope == null
                ? (
                    origin == "https://pelnoro.com"
                        ? "One existing pelnoro.com"
                        : "One owner-selected " + RelayAddress.ValidateOrigin(origin)
                )
                + " HTTPS relay; maximum ten minutes; owner-approved automatic service "
                    + automaticScope.ServiceId
                    + " / "
                    + automaticScope.ServiceVersion
                    + " action "
                    + automaticScope.Action
                    + "; shared admission "
                    + automaticScope.PolicyId
                    + " / "
                    + automaticScope.ReviewDigest
                    + "; maximum calls "
                    + automaticScope.MaximumCalls.ToString()
                    + " and maximum clients "
                    + automaticScope.MaximumClients.ToString()
                    + "; input bytes "
                    + automaticScope.MaximumInputBytes.ToString()
                    + "; configured output bytes "
                    + automaticScope.MaximumOutputBytes.ToString()
                    + "; admission deadline "
                    + automaticScope.ExpiresAt.ToString("O", CultureInfo.InvariantCulture)
                    + ". Exact new browser requests may receive only this finite allowance. Relay operator can see request/response plaintext. No model, fee, automatic renewal or system permission is granted."
                : throw Approval();

    /// <summary>
    /// Hashes the review's identifying fields in one of three JSON shapes, chosen by which scope is
    /// present. The scope object is included under the name service or automatic. The no-scope
    /// shape uses default serializer options, while the other two use NodeJson.Options. RelayOrigin
    /// enters the hash only through the Scope text.
    /// </summary>
    internal static string ReviewDigest(RelayOwnerConnectionReview review)
        => review.AutomaticScope == null
            ? review.ServiceScope == null
                ? NodeRelayTransportProtocol.Hash(
                    JsonSerializer.SerializeToUtf8Bytes(
                        new
                        {
                            review.NodeId,
                            review.OwnerSid,
                            review.Executable,
                            review.Sha256,
                            review.AssemblySha256,
                            review.Version,
                            review.Scope,
                            review.ExpiresAt,
                        }
                    )
                )
                : NodeRelayTransportProtocol.Hash(
                    JsonSerializer.SerializeToUtf8Bytes(
                        new
                        {
                            review.NodeId,
                            review.OwnerSid,
                            review.Executable,
                            review.Sha256,
                            review.AssemblySha256,
                            review.Version,
                            review.Scope,
                            review.ExpiresAt,
                            service = review.ServiceScope,
                        },
                        NodeJson.Options
                    )
                )
            : NodeRelayTransportProtocol.Hash(
                JsonSerializer.SerializeToUtf8Bytes(
                    new
                    {
                        review.NodeId,
                        review.OwnerSid,
                        review.Executable,
                        review.Sha256,
                        review.AssemblySha256,
                        review.Version,
                        review.Scope,
                        review.ExpiresAt,
                        automatic = review.AutomaticScope,
                    },
                    NodeJson.Options
                )
            );

    /// <summary>
    /// Sends the same stop request through the connection store that the timeout path uses.
    /// </summary>
    public void Stop() => new NodeConnectionStore(_root).RequestStop();

    /// <summary>
    /// A new fault instance is built on each call, and the non-retryable 423 is shared by every
    /// approval check.
    /// </summary>
    private static NodeFault Approval() =>
        new(
            423,
            "relay_owner_approval_required",
            "需要本轮固定程序、原身份和准确范围的本人确认。",
            false,
            "修正请求后再试。"
        );
}

/// <summary>
/// Fixed vocabulary of remote routes that this node accepts.
/// </summary>
public static class NodeRemoteRoutes
{
    /// <summary>
    /// Accepts 1 to 200 characters made of ASCII letters, digits, hyphen, dot or underscore,
    /// excluding the dot and dot-dot path segments. For example, plan-7a is accepted, while an
    /// empty string from a trailing slash is rejected.
    /// </summary>
    private static bool Segment(string value)
        => value.Length is >= 1 and <= 200
            && value != "."
            && value != ".."
            && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    public static bool BrowserAllowed(string path, string method)
    {
        if (method == "GET" && path is "/use" or "/use/pair" or "/use/connect")
            return true;
        if (
            method == "POST"
            && path
                is "/use/pair" or "/use/plan" or "/use/approve" or "/use/logout" or "/use/connect"
                    or "/use/connect/complete"
        )
            return true;
        // A dynamic browser path splits into exactly four parts. For example, /use/order/plan-7
        // gives "", use, order and plan-7, which passes with GET. The same path with POST passes
        // only when the middle part is cancel.
        var parts = path.Split('/');
        return parts.Length == 4
            && parts[0] == ""
            && parts[1] == "use"
            && parts[3].StartsWith("plan-", StringComparison.Ordinal)
            && Segment(parts[3])
            && (
                (method == "GET" && parts[2] is "order" or "result")
                || (method == "POST" && parts[2] == "cancel")
            );
    }

    /// <summary>
    /// The slice keeps the leading slash, so /directory/x is handed to PublicDirectoryRoutes as /x.
    /// </summary>
    public static bool DirectoryAllowed(string path, string method)
        => method == "GET"
            && path.StartsWith("/directory/", StringComparison.Ordinal)
            && PublicDirectoryRoutes.Allowed(
                path["/directory".Length..],
                method
            );

    public static bool Allowed(string path, string method)
    {
        if (BrowserAllowed(path, method) || DirectoryAllowed(path, method))
            return true;
        if (
            method == "GET"
            && path
                is "/node/v1/capabilities"
                    or "/node/v1/services"
                    or "/node/v1/notifications"
                    or "/node/v1/permissions"
        )
            return true;
        if (
            method == "POST"
            && path is "/node/v1/objects" or "/node/v1/quotes" or "/node/v1/orders"
                or "/node/v1/task-permissions"
        )
            return true;
        // For example, /node/v1/orders/abc/receipt splits into six parts. Only the identifier at
        // index 4 goes through Segment, while indexes 3 and 5 must match literals exactly.
        var parts = path.Split('/');
        if (parts.Length < 5 || parts[0] != "" || parts[1] != "node" || parts[2] != "v1")
            return false;
        if (!Segment(parts[4]))
            return false;
        if (method == "GET" && parts.Length == 5)
            return parts[3] is "objects" or "tasks" or "orders" or "requests";
        return (method == "GET" && parts.Length == 6 && parts[3] == "orders" && parts[5] == "receipt")
            || (
                method == "POST"
                && parts.Length == 6
                && (
                    (parts[3] == "tasks" && parts[5] == "cancel")
                    || (parts[3] == "notifications" && parts[5] == "ack")
                )
            );
    }
}
