/*
 * Decides whether an inbound remote request reaches the node by checking its port, host, path and
 * method against the store's current candidate, origin and binding.
 */
using System.Runtime.Versioning;

namespace CalbeNix.Node;

[SupportedOSPlatform("windows")]
public static class NodeConnectionIngress
{
    public static bool Allow(NodeConnectionStore store, string host, int? port, string path, string method, DateTimeOffset? now = null)
    {
        // Only an omitted port or 443 passes.
        if (port is not (null or 443))
        {
            return false;
        }

        var candidate = store.CurrentCandidate(now);
        // && binds tighter than ||, so this rejects when there is no candidate, or when the host
        // matches neither the candidate URL host nor the origin host.
        if (candidate is null ||
            new Uri(candidate.BaseUrl).Host != host &&
            store.CurrentOriginHost(now) != host)
        {
            return false;
        }

        // Quick-tunnel candidates may answer the two GET probe paths even without a binding.
        var quick = method == "GET" && path is "/node/v1/capabilities" or "/node/v1/identity-proof" &&
                    NodeConnectionProof.IsQuickTunnelUrl(candidate.BaseUrl);
        if (quick)
        {
            return true;
        }

        // All other requests need a current binding, and runtime and test paths stay closed.
        return store.CurrentBinding(now) is not null &&
            path != "/node/v1/runtime" &&
            !path.StartsWith("/node/v1/test/", StringComparison.Ordinal) &&
            NodeRemoteRoutes.Allowed(path, method);
    }
}
