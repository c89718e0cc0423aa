/*
 * Contract for a node execution profile: its identifiers, a readiness assertion, a public exposure
 * projection, and running one claim against the work store.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace CalbeNix.Node;

public interface INodeExecutionProfile
{
    string Profile { get; }
    string Principal { get; }
    string ServiceId { get; }
    void AssertReady();
    ExposurePublicProjection PublicProjection();
    Task RunAsync(NodeWorkStore work, ExecutionClaim claim, CancellationToken cancellationToken);
}
