/*
 * Builds the public service offerings that this node publishes from its local execution profiles.
 * Each profile is checked for readiness, projected to its public exposure, matched to an installed
 * service at version "1", and merged with approved card metadata into a NodeServiceOffering. The
 * summaries and the public service id suffix depend on which of three known service ids the
 * profile exposes; any other id gets CSV-style texts. Every offering is priced at zero USD and
 * marked test-only.
 */
using System.Runtime.Versioning;
namespace CalbeNix.Node;

/// <summary>
/// 系统级服务提供方的公开信息；绝不包含私有本地路径。
/// </summary>
public sealed record NodeServiceOffering(
    string ContractVersion,
    string NodeId,
    string PublisherId,
    string PublicKeyPem,
    string PublicServiceId,
    string ServiceId,
    string ServiceVersion,
    string[] Actions,
    long RecordRevision,
    string EndpointRef,
    string InputSummary,
    string OutputSummary,
    string VerificationSummary,
    NodeMoney Price,
    bool TestOnly,
    string? Title = null,
    string? Description = null);

/// <summary>
/// 只返回本机用户已经在授权面板中显式导出的执行配置。
/// </summary>
[SupportedOSPlatform("windows")]
public static class NodeServiceOfferings
{
    public static IReadOnlyList<NodeServiceOffering> Read(PrivateNodeRoot root)
    {
        // The public read skips profiles that fail readiness; the local-owner variant below keeps
        // them.
        return Read(root, NodeExecutionProfiles.Read(root), includeUnavailable: false);
    }
    public static IReadOnlyList<NodeServiceOffering> ReadConfiguredForLocalOwner(PrivateNodeRoot root)
    {
        return Read(root, NodeExecutionProfiles.Read(root), includeUnavailable: true);
    }

    internal static IReadOnlyList<NodeServiceOffering> Read(PrivateNodeRoot root, IReadOnlyList<INodeExecutionProfile> profiles,
        bool includeUnavailable = false)
    {
        List<NodeServiceOffering> output = [];
        // When there is no current binding, or it has no BaseUrl, the loopback address on port
        // 18170 is used.
        string? endpointRef = new NodeConnectionStore(root).CurrentBinding()?.BaseUrl;
        endpointRef ??= "http://127.0.0.1:18170";
        foreach (INodeExecutionProfile profile in profiles)
        {
            try
            {
                // Only a NodeFault counts as "not ready"; any other exception escapes and ends the
                // whole read.
                profile.AssertReady();
            }
            catch (NodeFault)
            {
                // 市场性能力必须基于真实、未过期的执行状态发布。
                if (!includeUnavailable) continue;
            }
            ExposurePublicProjection exposure = profile.PublicProjection();
            // If none of the three ids match, the profile falls through to the "-csv" suffix and
            // the string-column texts below.
            bool countDelivery = exposure.ServiceId == "fixture.table.count.v1";
            bool textDelivery = exposure.ServiceId == "text.organize.v1";
            bool imageDelivery = exposure.ServiceId == "image.delivery.v1";
            // A missing installed service throws a 422 fault for the whole call instead of
            // skipping just this profile.
            InstalledServiceDescriptor installed = InstalledServiceCatalog.Find(
                exposure.ServiceId, "1") ?? throw new NodeFault(422,
                    "unsupported_installed_service", "未安装此工具。", false,
                    "修正请求后再试。");
            // A second profile for the same service throws a 409 fault and discards every offering
            // built so far.
            if (output.Any(o => o.ServiceId == installed.ServiceId))
                throw new NodeFault(409, "duplicate_service_profile",
                    "同一服务存在重复执行配置，先核对原配置。", false, "修正请求后再试。");
            // With no approved metadata, Title and Description stay null.
            var metadata = ProviderCardDraftService.Approved(root, installed.ServiceId);
            output.Add(new NodeServiceOffering(
            "1.1",
            root.Identity.NodeId,
            root.Identity.OwnerId,
            root.Identity.PublicKeyPem,
            root.Identity.NodeId + (imageDelivery ? "-image" : textDelivery ? "-text" : countDelivery ? "-count" : "-csv"),
            installed.ServiceId,
            installed.ServiceVersion,
            exposure.AllowedActions,
            exposure.GrantRevision,
            endpointRef,
            imageDelivery ? "Private PNG/JPEG task object and explicit image export specification."
                : textDelivery ? "An explicit short text and a request marker; sent to the provider and OpenAI."
                : countDelivery ? "One explicit string column in a JSON table." : "Explicit string columns in a JSON table.",
            imageDelivery ? "Synchronous PNG/JPEG private result, media type, size and SHA." : textDelivery
                ? "JSON outline: title, summary, three steps and the original marker."
                : countDelivery ? "CSV frequencies grouped by the original string value."
                : "UTF-8 CSV preserving the selected original strings.",
            imageDelivery ? "image_structure_only: actual decode/dimensions/media/digests; crop, color, alpha and buyer acceptance remain unknown. Node availability is not application health."
                : textDelivery ? "format_only: structure, size and marker checks; content truth and buyer acceptance remain separate."
                : "Independent comparison with original input; provider report only, buyer acceptance remains separate.",
            new NodeMoney("USD", 0), true, metadata?.Title, metadata?.Summary));
        }
        // Offerings come back in the same order as the profiles.
        return output;
    }
}
