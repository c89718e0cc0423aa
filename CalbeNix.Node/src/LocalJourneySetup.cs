/*
 * Creates, reads and renews a node's local journey: one JSON document recording the reference tool
 * root, paired test clients, their standing permissions, the confirmed exposure and its digest, an
 * expiry and a scope text. Setup creates a shared tool secret, owner-confirms a private manifest
 * bound to the loopback adapter and configures the execution profile. It then either pairs two
 * invited clients with capped permissions, or pauses work with no expiry. Renewal takes the node
 * controller lock and then the tool's ownership file before revoking and reissuing permissions.
 * Reads are serialized per node id through a shared lock object.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using PelnoRo.Reference;
using Microsoft.Win32.SafeHandles;

namespace CalbeNix.Node;

/// <summary>
/// Persisted shape of the journey document. ReadCore lists seven required keys matching these
/// parameters, so adding or renaming a parameter must be matched there or existing documents stop
/// reading.
/// </summary>
public sealed record LocalJourneyConfiguration(
    string ToolRoot,
    CredentialDelivery[] Clients,
    StandingPermission[] Permissions,
    string ExposureId,
    string ExposureDigest,
    DateTimeOffset ExpiresAt,
    string Scope);

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class LocalJourneySetup
{
    public const string FileName = "local-journey.json";
    public const string Confirmation = "允许两个受邀本机客户在一小时内各提交最多六次免费表格转换，仅本次上传资料；可随时暂停和撤销。";
    /// <summary>
    /// One lock object per node id, compared ordinally so ids differing only in case get separate
    /// locks; entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> documentLocks =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Returns the same object for a node id on every call, so any code locking on it is serialized
    /// with Read.
    /// </summary>
    internal static object DocumentSync(PrivateNodeRoot root) =>
        documentLocks.GetOrAdd(root.Identity.NodeId, _ => new object());

    public static LocalJourneyConfiguration EnableReference(PrivateNodeRoot root) =>
        ConfigureReference(root, LocalCapabilities.DefaultSelection, invitedTestClients: true);

    public static LocalJourneyConfiguration PrepareCapability(
        PrivateNodeRoot root, LocalCapabilitySelection selection, string reviewDigest)
    {
        // The caller must present the digest of the selection it reviewed; a fresh digest that
        // differs means the capability or byte range changed, and nothing is created.
        if (LocalCapabilities.ReviewDigest(selection) != reviewDigest)
            throw new NodeFault(409, "local_capability_review_changed",
                "能力或字节范围已变化，请重新查看；未创建许可。",
                false, "修正请求后再试。");
        // No clients are paired here; a later renewal pairs them because the stored client list is
        // empty.
        return ConfigureReference(root, selection, invitedTestClients: false);
    }

    /// <summary>
    /// Builds the private, single-action manifest for the resolved option: its loopback endpoint,
    /// the given secret reference, only this node, the option's input and output byte caps and a
    /// zero USD price.
    /// </summary>
    public static ExposureManifest CapabilityManifest(
        string ownerId, string nodeId, string exposureId, string secretRef,
        LocalCapabilitySelection selection)
    {
        var option = LocalCapabilities.Resolve(selection);
        return new ExposureManifest(
            exposureId,
            ownerId,
            option.ServiceId,
            "reference.http.table",
            option.ServiceVersion,
            [option.Action],
            [],
            [],
            [InstalledServiceCatalog.LoopbackEndpoint(option.ServiceId)],
            [secretRef],
            [nodeId],
            new ExposureLimits(
                2,
                20,
                option.MaximumInputBytes,
                option.MaximumOutputBytes,
                new NodeMoney("USD", 0)),
            ownerId,
            1,
            "private");
    }

    private static LocalJourneyConfiguration ConfigureReference(
        PrivateNodeRoot root, LocalCapabilitySelection selection, bool invitedTestClients)
    {
        var option = LocalCapabilities.Resolve(selection);
        var path = root.PathOf(FileName);
        // Checked before any side effect, so a configured node keeps its identity, permissions and
        // history.
        if (File.Exists(path))
        {
            throw new NodeFault(409, "journey_already_configured",
                "已有本机配置，不能覆盖身份、许可或历史记录。",
                false, "修正请求后再试。");
        }
        // 32 random bytes give a 64-character lowercase hex secret, given both to the tool files
        // and to the node credential store so both sides hold the same value.
        var toolSecret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32))
            .ToLowerInvariant();
        var toolRoot = ReferenceToolFiles.Initialize(root.PathOf(
            "reference-tool"), toolSecret);
        var secretRef = "secret-ref-" + Guid.NewGuid().ToString("N");
        root.StoreExecutionCredential(secretRef, toolSecret.AsSpan());
        var exposureId = "exposure-" + Guid.NewGuid().ToString("N");
        // Invited-client permissions end 55 minutes from now; the prepared path replaces this
        // below.
        var expiresAt = DateTimeOffset.UtcNow.AddMinutes(55);
        var manifest = CapabilityManifest(root.Identity.OwnerId, root.Identity.NodeId,
            exposureId, secretRef, selection);
        // SHA-256 of the assembly file containing FixedHttpAdapter pins the binding to that exact
        // binary.
        var adapterDigest = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(
            typeof(FixedHttpAdapter).Assembly.Location))).ToLowerInvariant();
        var adapterBinding = new PrivateAdapterBinding(
            "loopback_http_fixture", null, null, null, null,
            InstalledServiceCatalog.LoopbackEndpoint(option.ServiceId),
            adapterDigest, []);
        var store = new ExposureManifestStore(root);
        // The draft digest returned here must be passed back to confirm it as owner; the confirmed
        // handle is what permissions reference.
        ExposureDraftSummary summary = store.CreateDraft(
            JsonSerializer.SerializeToUtf8Bytes(manifest, NodeJson.Options),
            JsonSerializer.SerializeToUtf8Bytes(adapterBinding, NodeJson.Options));
        var handle = store.ConfirmOwnerDraft(summary.DraftId, summary.Digest, root.Identity.OwnerId);
        NodeExecutionProfile.Configure(root, new NodeExecutionSettings(
            exposureId, summary.Digest, secretRef, 30, null, null, null, null));
        NodeAccessStore access;
        CredentialDelivery[] deliveries = [];
        StandingPermission[] permissions = [];
        if (invitedTestClients)
        {
            access = new NodeAccessStore(root);
            deliveries = PairInvitedClients(access);
            // Each invited client gets a standing permission of at most 6 jobs and 1048576 bytes
            // (1 MiB) of input, ending at expiresAt.
            permissions = deliveries
                .Select(c => access.ConfigureStandingPermission(
                    c.PrincipalId, handle, expiresAt,
                    maximumJobs: 6, maximumInputBytes: 1048576))
                .ToArray();
        }
        else
        {
            // A prepared capability has no expiry, no clients or permissions, and its work store
            // is left paused.
            expiresAt = DateTimeOffset.MaxValue;
            new NodeWorkStore(root, null, null, false, null, FakePaymentScenario.Authorized)
                .SetPaused(true);
        }
        var scope = invitedTestClients
            ? "loopback reference table only; no models, public execution or charges"
            : "owner-selected " + option.ChoiceId +
                "; private task objects only; paused; no clients or execution permits; no models, public execution, autostart or charges";
        var configuration = new LocalJourneyConfiguration(
            toolRoot, deliveries, permissions, exposureId, summary.Digest,
            expiresAt, scope);
        // Written only after every earlier step returned, so the document exists only for a setup
        // that reached this point.
        root.StoreJourneyConfiguration(
            JsonSerializer.SerializeToUtf8Bytes(configuration, NodeJson.Options));
        return configuration;
    }

    public static LocalJourneyConfiguration Read(PrivateNodeRoot root)
    {
        lock (DocumentSync(root)) return ReadCore(root);
    }

    private static LocalJourneyConfiguration ReadCore(PrivateNodeRoot root)
    {
        var path = root.PathOf(FileName);
        // Opens an existing file only; FileShare.Read lets other readers in but not writers while
        // it is open.
        using var document = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        ExecutionArtifactCollector.ValidatePinnedLocalFile(document, path);
        var length = document.Length;
        // An empty file or one over 64 KiB is refused with 503 rather than rewritten.
        if (length < 1 || length > 65536)
        {
            throw new NodeFault(503, "journey_configuration_unavailable",
                "本机配置无法核对；不自动覆盖。",
                false, "修正请求后再试。");
        }
        // The cast cannot overflow because length is at most 65536; ReadExactly throws if fewer
        // bytes arrive.
        var bytes = new byte[(int)document.Length];
        document.ReadExactly(bytes);
        return NodeJson.Read<LocalJourneyConfiguration>(bytes,
            ["tool_root", "clients", "permissions", "exposure_id", "exposure_digest", "expires_at", "scope"]);
    }

    /// <summary>
    /// Blocks the calling thread until the async renewal finishes.
    /// </summary>
    public static LocalJourneyConfiguration RenewReference(PrivateNodeRoot root) =>
        RenewReferenceAsync(root).GetAwaiter().GetResult();

    public static async Task<LocalJourneyConfiguration> RenewReferenceAsync(
        PrivateNodeRoot root, CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        // Controller lock first, then the document, then tool ownership; both handles are released
        // when the method returns.
        using var nodeOwnership = NodeApi.TakeControllerLock(root);
        var previous = Read(root);
        var toolRoot = ReferenceToolFiles.Open(previous.ToolRoot);
        using var toolOwnership = await TakeReferenceOwnershipAsync(toolRoot, cancellation)
            .ConfigureAwait(false);
        cancellation.ThrowIfCancellationRequested();
        var work = new NodeWorkStore(root, null, null, false, null, FakePaymentScenario.Authorized);
        var status = work.GetLifecycleStatus();
        // Renewal is refused while any task is unfinished, running, possibly executing or holding
        // a reservation, so it cannot restart limits over live work.
        if (status.UnfinishedTasks != 0 ||
            status.ActiveSlots != 0 ||
            status.PossibleExecutionTasks != 0 ||
            status.HeldReservations != 0)
        {
            throw new NodeFault(409, "journey_original_work_unresolved",
                "原任务仍未结束或结果未知；保留原记录，先核对原任务，不能用续开绕过。",
                false, "修正请求后再试。");
        }
        var handle = new ExposureManifestStore(root).LoadApproved(
            previous.ExposureId, previous.ExposureDigest);
        // A missing profile is an error rather than being rebuilt.
        var profile = NodeExecutionProfile.Load(root) ?? throw new NodeFault(503,
            "journey_profile_missing", "原工具配置缺失，不重新猜配。",
            false, "修正请求后再试。");
        profile.AssertReady();
        var access = new NodeAccessStore(root);
        var clientIds = previous.Clients.Select(c => c.PrincipalId)
            .ToHashSet(StringComparer.Ordinal);
        cancellation.ThrowIfCancellationRequested();
        // Fail closed before the test key changes. If an earlier authority
        // remains, retain the original pair and permissions rather than issuing
        // a second active standing permission.
        foreach (var permission in access.ListStandingPermissions()
            .Where(p => clientIds.Contains(p.PrincipalId)))
            access.RevokeStandingPermission(permission.PermissionId);
        // A prepared-capability setup has no clients yet: the owner's approval of this limited
        // scope pairs the two invited clients instead of rotating them.
        var deliveries = previous.Clients.Length == 0 ? PairInvitedClients(access) : previous.Clients
            .Select(c => access.RotateTestPrincipal(c.PrincipalId, TimeSpan.FromHours(1)))
            .ToArray();
        var expiresAt = DateTimeOffset.UtcNow.AddMinutes(55);
        // Only configure replacements after the only old produce authorizations
        // allowed to survive a work-idle renewal are gone. The input cap stays within the
        // owner-selected capability's own cap.
        var inputCap = Math.Min(1048576, new ExposureManifestStore(root).AssertCurrent(handle).Manifest.Limits.MaxInputBytes);
        var permissions = deliveries.Select(c => access.ConfigureStandingPermission(
            c.PrincipalId, handle, expiresAt, maximumJobs: 6,
            maximumInputBytes: inputCap)).ToArray();
        // Tool root, exposure id, exposure digest and scope carry over unchanged.
        var renewed = previous with { Clients = deliveries, Permissions = permissions,
            ExpiresAt = expiresAt };
        root.StoreRenewedJourneyConfiguration(
            JsonSerializer.SerializeToUtf8Bytes(renewed, NodeJson.Options));
        return renewed;
    }

    /// <summary>
    /// Always the same two principal ids, each credential lasting one hour.
    /// </summary>
    private static CredentialDelivery[] PairInvitedClients(NodeAccessStore access) =>
        new[] { "local-buyer-a", "local-buyer-b" }
            .Select(id => access.PairTestPrincipal(id, TimeSpan.FromHours(1)))
            .ToArray();

    private static async Task<FileStream> TakeReferenceOwnershipAsync(
        string toolRoot, CancellationToken cancellation)
    {
        // Default wait is five minutes; the variable may set any whole number of milliseconds from
        // 2000 up, with NumberStyles.None rejecting signs, spaces and decimals. Example: "1500"
        // throws, "3000" waits about three seconds.
        const int minimumWaitMilliseconds = 5 * 60 * 1000;
        const int shortenedTestWaitMilliseconds = 2 * 1000;
        var configured = Environment.GetEnvironmentVariable(
            "PELNORO_NODE_TEST_TOOL_OWNERSHIP_TIMEOUT_MS");
        var maximumWaitMilliseconds = minimumWaitMilliseconds;
        if (!string.IsNullOrEmpty(configured))
        {
            if (!int.TryParse(configured, NumberStyles.None,
                CultureInfo.InvariantCulture, out var milliseconds) ||
                milliseconds < shortenedTestWaitMilliseconds)
            {
                throw new NodeFault(503,
                    "reference_tool_control_timeout_invalid",
                    "受限测试中的工具控制等待配置无效；原文件和许可保持不变。",
                    false, "移除配置后重试。");
            }
            maximumWaitMilliseconds = milliseconds;
        }
        var stopwatch = Stopwatch.StartNew();
        IOException? sharing;
        // At least one attempt runs; an IOException is taken as the tool being held elsewhere,
        // followed by a 500 ms pause, while other exceptions end the loop at once.
        do
        {
            cancellation.ThrowIfCancellationRequested();
            try { return ReferenceToolFiles.TakeOwnership(toolRoot); }
            catch (IOException exception)
            {
                sharing = exception;
            }
            try { await Task.Delay(500, cancellation).ConfigureAwait(false); }
            catch (OperationCanceledException) { cancellation.ThrowIfCancellationRequested(); }
        } while (stopwatch.ElapsedMilliseconds < maximumWaitMilliseconds);
        cancellation.ThrowIfCancellationRequested();
        // The last sharing failure is attached as the inner exception.
        throw new NodeFault(409, "reference_tool_control_unavailable",
            "原工具控制锁仍不可取得；原许可和身份保留，不强关其他进程或重做任务。",
            false, "修正请求后再试。", sharing);
    }

}
