namespace DaldeLio;

/// <summary>
/// One exact relay/provenance anchor selected from an imported programmatic endpoint.
/// </summary>
public sealed record ProgrammaticEndpointTarget(
    string ResourceId,
    string ProfileId,
    string Endpoint,
    string Transport,
    string StrongIdentityKey,
    string OwnerEvidenceRef,
    string SourceId,
    string SourceVersion,
    string RecordKey,
    string MaterialId,
    string MaterialTextSha256,
    string SourceUrl,
    string Selector,
    string SourceBodySha256);

/// <summary>
/// One distinct endpoint derived from imported resources, with its disposition,
/// scope differences and the bindings that support it.
/// </summary>
public sealed record ProgrammaticEndpointCandidate(
    string Endpoint,
    string Transport,
    string Disposition,
    bool OldPolicyAllowed,
    string[] ScopeDifferences,
    ProgrammaticEndpointTarget[] Bindings);

/// <summary>
/// The complete result of an endpoint evidence run.
/// </summary>
public sealed record ProgrammaticEndpointExport(
    string SchemaVersion,
    string DatabaseSha256,
    string BaselineMapSha256,
    string OldPolicySha256,
    int QualifiedResources,
    int DistinctEndpoints,
    string[] ResourcesWithoutBoundEndpoint,
    ProgrammaticEndpointCandidate[] Endpoints,
    string[] Notes);
