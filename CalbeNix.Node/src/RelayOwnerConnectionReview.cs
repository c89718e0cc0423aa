/*
 * Record holding an owner connection review for a node, with optional service and automatic scopes
 * and an optional relay origin that is omitted from JSON when null.
 */
using System.Text.Json.Serialization;

namespace CalbeNix.Node;

public sealed record RelayOwnerConnectionReview(
    string NodeId,
    string OwnerSid,
    string Executable,
    string Sha256,
    string AssemblySha256,
    string Version,
    string Scope,
    DateTimeOffset ExpiresAt,
    string Digest)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ClientScopeReview? ServiceScope { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public AutomaticAdmissionReview? AutomaticScope { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? RelayOrigin { get; init; }
    /// <summary>
    /// Computed and not serialized; uses the fixed transport origin when no relay origin is set.
    /// </summary>
    [JsonIgnore] public string OperatorOrigin => RelayOrigin ?? NodeRelayTransportProtocol.Origin;
}
