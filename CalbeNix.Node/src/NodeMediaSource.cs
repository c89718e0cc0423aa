/*
 * Declares the records returned to media readers, plus NodeMediaRead, which checks and serves
 * reads under grants that NodeMediaOwner created. Check authorizes the token for the grant and
 * requires the stored binding to match the grant fingerprint. Guard adds equality with an expected
 * binding and the node pause state, and Transfer hands Guard to the work store's transfer session
 * as its callback. Source opens the media source with the stored credential. CheckSource and
 * Selected reject an index from another source grant revision, or a resource whose version or
 * state no longer matches. The remaining members forward to the access and work stores.
 */
using PelnoRo.Reference;

namespace CalbeNix.Node;

public sealed record NodeMediaIndex(
    string SchemaVersion,
    string GrantId,
    long SourceGrantRevision,
    MediaResourceView[] Items,
    bool PublicPublicationAuthorized = false);

public sealed record NodeMediaUsage(
    string GrantId,
    int RemainingReads,
    long ReservedPayloadBytes,
    string Accounting =
        "Conservative persistent inbound and outbound payload reservations; failures not refunded",
    bool ExecutesActions = false,
    bool PublicPublicationAuthorized = false);

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class NodeMediaRead(
    PrivateNodeRoot root,
    NodeAccessStore access,
    NodeWorkStore work,
    Func<HttpMessageHandler>? testTransport) {
    internal (ManagementGrant Grant, NodeMediaBinding Binding) Check(
        string token,
        string grantId,
        string? resource = null,
        bool requireUses = false) {
        var grant = access.AuthorizeMedia(token,grantId,resource,false,requireUses);
        NodeMediaBinding binding = root.ReadMediaBinding(grantId);
        // A mismatch means the grant differs from the bound one in some field other than remaining
        // uses or sub-millisecond expiry.
        if (binding.GrantFingerprint != NodeMediaOwner.Fingerprint(grant))
            throw new NodeFault(409,"media_binding_changed",
                "原媒体读取范围不能与当前授权核对。",false,"修正请求后再试。");
        return (grant,binding);
    }

    internal void Guard(string token,string grantId,NodeMediaBinding expected,string? resource=null) {
        if (Check(token,grantId,resource).Binding != expected)
            throw new NodeFault(409,"media_binding_changed","媒体读取配置已变化。",false,
                "修正请求后再试。");
        // Pause is checked only after the binding passes, so a changed binding is reported first.
        if (work.GetLifecycleStatus().Paused)
            throw new NodeFault(429,"media_node_paused",
                "机主已暂停本机读取；保留原资料和已用额度。",false,
                "修正请求后再试。");
    }

    /// <summary>
    /// The session receives Guard as its callback, so token, binding and pause checks repeat
    /// whenever the session invokes it.
    /// </summary>
    internal NodeTransferSession Transfer(string token,string grantId,
        NodeMediaBinding binding,string? resource=null) => work.OpenMediaTransfer(
            grantId,() => Guard(token,grantId,binding,resource));

    /// <summary>
    /// The credential is read through a delegate, so it is fetched only when the source calls for
    /// it.
    /// </summary>
    internal NodeMediaSource Source(NodeMediaBinding binding) =>
        new(() => root.ReadExecutionCredential(binding.CredentialRef),testTransport?.Invoke());

    internal static void CheckSource(MediaIndex index,NodeMediaBinding binding) {
        if (index.GrantRevision != binding.SourceGrantRevision)
            throw new NodeFault(409,"media_source_grant_changed",
                "来源已重新授权；旧绑定不会自动接续或扩大。",false,
                "修正请求后再试。");
    }

    /// <summary>
    /// Checks run in order: source revision, presence (404), version, then state. With binding
    /// revision 7 and index revision 8, the revision error comes first and no item is looked up.
    /// </summary>
    internal static MediaResourceView Selected(
        MediaIndex index,NodeMediaBinding binding,string id,long version) {
        CheckSource(index,binding);
        MediaResourceView view = index.Items.SingleOrDefault(x => x.ResourceId == id) ??
            throw new NodeFault(404,"media_resource_unavailable","该获准资源当前不可读取。",false,
                "修正请求后再试。");
        if (view.Version != version)
            throw new NodeFault(409,"media_resource_changed",
                "资源已换版，请重新读取获准清单。",false,
                "修正请求后再试。");
        if (view.State != "byte_snapshot")
            throw new NodeFault(409,"media_resource_unavailable",
                "资源暂不可读，状态未知；未认定违规。",false,
                "修正请求后再试。");
        return view;
    }

    internal NodeMediaUsage Usage(string token,string grantId) {
        // No resource and no use requirement are passed, so a grant with no reads left can still
        // report its usage.
        var grant = access.AuthorizeMedia(token,grantId,null,false,false);
        return new(grantId,grant.RemainingUses,work.MediaReservedBytes(grantId));
    }

    internal NodeMediaGrantPage Discover(string token,string? after) =>
        access.DiscoverMedia(token,after);

    internal IDisposable EnterPayload() => work.EnterPayload();

    /// <summary>
    /// Differs from the Check authorization only in passing true as the fourth flag, with the
    /// resource required.
    /// </summary>
    internal void Consume(string token,string grantId,string resource) =>
        access.AuthorizeMedia(token,grantId,resource,true,false);
}
