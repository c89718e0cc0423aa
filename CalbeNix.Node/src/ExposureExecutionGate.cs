/*
 * Rechecks, just before an adapter runs or its output is collected, that a stored approved
 * exposure still matches the execution claim and the adapter configuration in hand, and throws a
 * NodeFault when they differ. Each method first gets the current approval from the store through
 * AssertCurrent. The four adapter checks then pass through Common, which checks claim terms,
 * limits, data recipients and input size. Each check then compares its own binding kind, hashes,
 * endpoint and roots. Mismatches raise 403 denials with a specific code, while unsupported limits
 * or recipients raise 422.
 */
using System.Runtime.Versioning;
namespace CalbeNix.Node;
/// <summary>Public, non-sensitive view of an approved exposure.</summary>
public sealed record ExposurePublicProjection(string ServiceId, string AdapterVersion, string[] AllowedActions, long GrantRevision, bool TestOnly);
/// <summary>Gate adapter-specific execution, networking, and output boundaries.</summary>
[SupportedOSPlatform("windows")]
public sealed class ExposureExecutionGate
{
    private readonly ExposureManifestStore store;
    public ExposureExecutionGate(ExposureManifestStore store) { this.store = store; }
    /// <summary>Revalidates CLI process material and authorized roots before process launch.</summary>
    public void AssertCli(ApprovedExposureHandle handle, ApprovedAdapterConfig config, ExecutionIdentity identity, string customerRoot, ExecutionClaim claim, int inputBytes)
    {
        // Common runs first, so service, limit and recipient mismatches are reported before any
        // CLI-specific mismatch.
        ApprovedExposure approved = Common(handle, claim, inputBytes);
        PrivateAdapterBinding binding = approved.Binding;
        // Paths compare case-insensitively, but the hashes and the worker SID must match exactly,
        // and a CLI exposure must allow no network destinations at all.
        if (binding.Kind != "fixed_cli" || config is null || identity is null || !SamePath(binding.ExecutablePath, config.ExecutablePath) || binding.ExecutableSha256 != config.ExecutableSha256 ||
            binding.WorkerDllSha256 != config.WorkerDllSha256 || binding.WorkerIdentitySid != identity.ExpectedSid || approved.Manifest.AllowedNetwork.Length != 0)
        {
            throw Denied("exposure_adapter_mismatch");
        }
        string actual = ExecutionArtifactCollector.NormalizeDirectory(customerRoot);
        // The normalized customer root must appear in both the input and the output roots, so a
        // root listed only as an input is denied.
        if (!approved.Manifest.InputRoots.Any(root => SamePath(root, actual)) || !approved.Manifest.OutputRoots.Any(root => SamePath(root, actual)))
        {
            throw Denied("exposure_root_mismatch");
        }
    }
    /// <summary>Revalidates a loopback HTTP fixture immediately before connecting.</summary>
    public void AssertHttp(ApprovedExposureHandle handle, ApprovedHttpFixtureConfig? config, ExecutionClaim claim, int inputBytes)
    {
        var approved = Common(handle, claim, inputBytes);
        // AllowedNetwork must hold exactly one entry equal to the endpoint, so an extra or
        // differently cased entry fails.
        if (config is null || approved.Binding.Kind != "loopback_http_fixture" || approved.Manifest.ServiceId != config.ServiceId || approved.Binding.HttpEndpoint != config.Endpoint || approved.Binding.AdapterSha256 != config.AdapterSha256
            || !approved.Manifest.AllowedNetwork.SequenceEqual([config.Endpoint], StringComparer.Ordinal))
            throw Denied("exposure_adapter_mismatch");
    }
    /// <summary>Rechecks a local image proxy and its decoded-pixel limit immediately before use.</summary>
    public void AssertLocalHttpProxy(ApprovedExposureHandle handle, ApprovedLocalHttpProxyConfig config, ExecutionClaim claim, int inputBytes)
    {
        var approved = Common(handle, claim, inputBytes);
        // The pixel limit is checked before the binding, and equality passes: a claim maximum of
        // 4,000,000 against a contract maximum of 4,000,000 is allowed, while 4,000,001 is denied.
        if (claim.Terms.Parameters is not ImageDeliveryParameters image || image.MaximumDecodedPixels > config.Contract.MaximumDecodedPixels)
            throw Denied("exposure_image_pixel_limit");
        if (approved.Binding.Kind != "local_http_proxy" || approved.Manifest.ServiceId != "image.delivery.v1" ||
            approved.Binding.HttpEndpoint != config.Endpoint || approved.Binding.LocalHttpProxy != config.Contract || approved.Binding.AdapterSha256 != config.AdapterSha256 ||
            !approved.Manifest.AllowedNetwork.SequenceEqual([config.Endpoint], StringComparer.Ordinal))
            throw Denied("exposure_adapter_mismatch");
    }
    /// <summary>Revalidates an existing HTTPS adapter targeting one separately owned remote node.</summary>
    public void AssertExistingHttps(ApprovedExposureHandle handle, ApprovedExistingHttpsConfig config, ExecutionClaim claim, int inputBytes)
    {
        // This check runs before Common because the remote recipient forms part of the expected
        // recipient list, and it must differ from the local node.
        if (config is null || config.RemoteRecipientId == handle.NodeId) throw Denied("exposure_adapter_mismatch");
        // Recipients must be exactly the local node followed by the remote one, in that order.
        var approved = Common(handle, claim, inputBytes, [handle.NodeId, config.RemoteRecipientId]);
        // SecretRefs must equal the single configured reference, or be empty when none is set, and
        // no roots or discovery files may be approved.
        if (approved.Binding.Kind != "existing_https" || approved.Binding.HttpEndpoint != config.EndpointText ||
            approved.Binding.AdapterSha256 != config.AdapterSha256 || !approved.Manifest.AllowedNetwork.SequenceEqual([config.EndpointText], StringComparer.Ordinal) ||
            !approved.Manifest.SecretRefs.SequenceEqual(config.SecretRef is null ? [] : [config.SecretRef], StringComparer.Ordinal) ||
            approved.Manifest.InputRoots.Length != 0 || approved.Manifest.OutputRoots.Length != 0 || approved.Binding.DiscoveryFiles.Length != 0)
            throw Denied("exposure_adapter_mismatch");
    }
    /// <summary>
    /// Output is checked only against the current approval, not the claim, and the byte count must
    /// lie from 1 to MaxOutputBytes inclusive, so empty output is denied.
    /// </summary>
    public void AssertOutput(ApprovedExposureHandle handle, int bytes)
    {
        var approved = store.AssertCurrent(handle);
        if (bytes < 1 || bytes > approved.Manifest.Limits.MaxOutputBytes) throw Denied("exposure_output_limit");
    }
    public ExposurePublicProjection Projection(ApprovedExposureHandle handle)
    {
        var approved = store.AssertCurrent(handle);
        // Cloning hands the caller its own copy of the actions array, so edits to it do not reach
        // the manifest, and TestOnly is always reported as true.
        return new(approved.Manifest.ServiceId, approved.Manifest.AdapterVersion, (string[])approved.Manifest.AllowedActions.Clone(),
            approved.Manifest.GrantRevision, true);
    }
    public PrivateExposureReadResult ReadApprovedProject(ApprovedExposureHandle handle, string selectedProjectRoot, IReadOnlyList<string>? selectedRelativeFiles)
    {
        var approved = store.AssertCurrent(handle);
        string projectRoot = ExecutionArtifactCollector.NormalizeDirectory(selectedProjectRoot);
        // Between one and four files are accepted.
        if (selectedRelativeFiles is null || selectedRelativeFiles.Count is < 1 or > 4) throw Denied("exposure_discovery_scope_mismatch");
        var relatives = selectedRelativeFiles.ToArray();
        // The count is checked again on the copied array, which is the one actually iterated and
        // passed to the reader.
        if (relatives.Length is < 1 or > 4) throw Denied("exposure_discovery_scope_mismatch");
        foreach (string relative in relatives)
        {
            if (string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative)) throw Denied("exposure_discovery_scope_mismatch");
            // Resolving the combined path collapses segments such as "..", so a relative path that
            // climbs out of the root fails the prefix test below.
            string full = Path.GetFullPath(Path.Combine(projectRoot, relative));
            // The file must lie strictly under the root with a case-sensitive prefix and appear
            // verbatim in the binding's DiscoveryFiles.
            if (!full.StartsWith(projectRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !approved.Binding.DiscoveryFiles.Contains(full, StringComparer.Ordinal))
                throw Denied("exposure_discovery_scope_mismatch");
        }
        return ExposureDraftReader.Read(projectRoot, relatives);
    }
    private ApprovedExposure Common(ApprovedExposureHandle handle, ExecutionClaim claim, int inputBytes, string[]? expectedRecipients = null)
    {
        var approved = store.AssertCurrent(handle);
        ExposureManifest manifest = approved.Manifest;
        // A zero quoted total passes whatever its currency, while a non-zero total passes only for
        // simulation terms whose currency matches an extra-spend budget of zero.
        if (claim?.Terms is null || manifest.OwnerId != claim.Terms.ProviderId || handle.NodeId != claim.Terms.ExecutionProviderId || manifest.ServiceId != claim.Terms.ServiceId ||
            !manifest.AllowedActions.Contains(claim.Terms.Action, StringComparer.Ordinal) || claim.Terms.ServiceVersion != "1" || claim.Terms.QuotedTotal is null ||
            (claim.Terms.QuotedTotal.AmountMinor != 0 && (!SimulationPaymentContract.IsSimulationTerms(claim.Terms) ||
            manifest.Limits.ExtraSpendBudget.Currency != claim.Terms.QuotedTotal.Currency || manifest.Limits.ExtraSpendBudget.AmountMinor != 0)))
        {
            throw Denied("exposure_service_mismatch");
        }
        // Concurrency must be exactly 2 and the queue limit at least 20.
        if (manifest.Limits.MaxConcurrency != 2 || manifest.Limits.QueueLimit < 20)
            throw new NodeFault(422, "unsupported_exposure_limits", "当前固定样例不能兑现该并发或队列上限，已停止启用。", false, "修正请求后再试。");
        // Without an explicit list, the only allowed recipient is the local node itself.
        if (!manifest.DataRecipients.SequenceEqual(expectedRecipients ?? [handle.NodeId], StringComparer.Ordinal))
            throw new NodeFault(422, "unsupported_exposure_recipients", "本次接头的数据接收方不符合已确认的固定范围，已停止启用。", false, "修正请求后再试。");
        // Zero input bytes are allowed, and the upper bound MaxInputBytes is inclusive.
        if (inputBytes < 0 || inputBytes > manifest.Limits.MaxInputBytes) throw Denied("exposure_input_limit");
        return approved;
    }
    /// <summary>
    /// A null expected path never matches, even when the actual path is also null.
    /// </summary>
    private static bool SamePath(string expected, string actual) => expected is not null && string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Every denial carries the same message and hint, and only the code distinguishes them.
    /// </summary>
    private static NodeFault Denied(string code) => new(403, code, "本次执行不符合节点持有者已确认的开放范围，已停止派发或收集。", false, "保留原任务，由持有者核对相应草案和确认版本；不沿用旧确认扩大范围。");
}
/// <summary>Versioned exposure manifest authorized by the exact owner node.</summary>
public sealed record ExposureManifest(string ExposureId, string OwnerId, string ServiceId, string AdapterId, string AdapterVersion,
    string[] AllowedActions, string[] InputRoots, string[] OutputRoots, string[] AllowedNetwork, string[] SecretRefs,
    string[] DataRecipients, ExposureLimits Limits, string GrantedBy, long GrantRevision,
    string Visibility);
