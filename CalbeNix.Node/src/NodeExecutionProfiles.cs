/*
 * Gathers the execution profiles available under a node root into one list, trying the approved
 * profile first and the legacy service profile second, so the approved profile comes first
 * whenever both load.
 */
using System.Collections.Generic;
using System.Runtime.Versioning;

namespace CalbeNix.Node;

[SupportedOSPlatform("windows")]
public static class NodeExecutionProfiles
{
    public static IReadOnlyList<INodeExecutionProfile> Read(
        PrivateNodeRoot root)
    {
        var profiles = new List<INodeExecutionProfile>();
        // A NodeFault from a loader is discarded, so a failing source is skipped without stopping
        // the other; the result may be empty.
        try
        {
            var approved = NodeExecutionProfile.Load(root);
            if (approved is not null)
            {
                profiles.Add(approved);
            }
        }
        catch (NodeFault)
        {
        }
        try
        {
            var legacy = CodexServiceProfile.Load(root);
            if (legacy is not null)
            {
                profiles.Add(legacy);
            }
        }
        catch (NodeFault)
        {
        }
        return profiles;
    }
}
