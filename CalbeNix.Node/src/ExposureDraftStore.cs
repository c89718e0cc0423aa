/*
 * Defines the data shapes for a private exposure: resource limits, an adapter binding with
 * executable and hash fields, a draft summary, the draft holding the parsed manifest and binding
 * alongside their raw bytes, and the approved handle and pair. The draft copies its byte arrays on
 * the way in and out, so callers never share its stored arrays.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace CalbeNix.Node;

public sealed record ExposureLimits(
    int MaxConcurrency,
    int QueueLimit,
    long MaxInputBytes,
    long MaxOutputBytes,
    NodeMoney ExtraSpendBudget);
public sealed record PrivateAdapterBinding(
    string Kind,
    string ExecutablePath,
    string ExecutableSha256,
    string WorkerDllSha256,
    string WorkerIdentitySid,
    string HttpEndpoint,
    string AdapterSha256,
    string[] DiscoveryFiles)
{
    /// <summary>
    /// When LocalHttpProxy is null, JSON output omits the property entirely.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public LocalHttpProxyContract? LocalHttpProxy { get; init; }
}
public sealed record ExposureDraftSummary(string DraftId, string ExposureId, string Digest, string Status,
    long GrantRevision);
public sealed class PrivateExposureDraft
{
    private readonly byte[] manifestBytes;
    private readonly byte[] bindingBytes;
    public ExposureDraftSummary Summary { get; }
    public ExposureManifest Manifest { get; }
    public PrivateAdapterBinding Binding { get; }
    /// <summary>
    /// Each read returns a fresh copy, so editing the result leaves the stored bytes unchanged.
    /// </summary>
    public byte[] ManifestBytes => (byte[])manifestBytes.Clone();
    public byte[] BindingBytes => (byte[])bindingBytes.Clone();

    internal PrivateExposureDraft(
        ExposureDraftSummary summary,
        ExposureManifest manifest,
        PrivateAdapterBinding binding,
        byte[] manifestBytes,
        byte[] bindingBytes)
    {
        Summary = summary;
        Manifest = manifest;
        Binding = binding;
        // Copying here stops later changes to the caller's array from reaching the draft; a null
        // array throws here.
        this.manifestBytes = (byte[])manifestBytes.Clone();
        this.bindingBytes = (byte[])bindingBytes.Clone();
    }
}
public sealed class ApprovedExposureHandle
{
    public string ExposureId { get; }
    public string Digest { get; }
    public long GrantRevision { get; }
    public string OwnerId { get; }
    public string NodeId { get; }
    /// <summary>
    /// The internal constructor means only this assembly can create handles.
    /// </summary>
    internal ApprovedExposureHandle(string exposureId, string digest, long revision, string ownerId,
        string nodeId)
    {
        ExposureId = exposureId;
        Digest = digest;
        GrantRevision = revision;
        OwnerId = ownerId;
        NodeId = nodeId;
    }
}
public sealed record ApprovedExposure(ExposureManifest Manifest, PrivateAdapterBinding Binding);
