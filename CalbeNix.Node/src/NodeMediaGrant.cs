namespace CalbeNix.Node;
/// <summary>
/// A bounded, non-executable handoff for media references already authorised by the node GC session.
/// It never contains a DEK, token hash, storage coordinate, thumbnail/transcode graph, or client protocol.
/// </summary>
public sealed record NodeMediaGrantPage(string ServiceId, string ServiceVersion, string Action, NodeMediaGrantInfo[] Items, string? Next);
/// <summary>Establish a bounded, read-only principal grant from one active node-admin encrypted token.</summary>
public sealed record NodeMediaEnableRequest(string PrincipalId, string ReferenceRoot, int MaximumReads, DateTimeOffset ExpiresAt, string[]? ResourceIds = null);
/// <summary>Opaque retry/source binding for one supplied ID; never names stored media state.</summary>
public sealed record NodeMediaBinding(string SchemaVersion, string GrantId, string CredentialRef, long SourceGrantRevision, string GrantFingerprint);
/// <summary>Permission basis for a readable ID, not a global media catalogue.</summary>
public sealed record NodeMediaReview(string GrantId, string PrincipalId, int MaximumReads, DateTimeOffset ExpiresAt, long SourceGrantRevision, PelnoRo.Reference.MediaResourceView[] Items, string Authority = "Read these stable IDs and their later versions within the same source grant; not public or executable");
