/*
 * Wraps one NodeWorkStore in a facade for client access: it prepares and issues access, claims
 * pairing payloads, runs browser handshakes through request, owner review, approval and
 * completion, and prepares and checks client scope. Each method passes its arguments to the store
 * unchanged and returns the store's result, so all state lives in that store.
 */
using System.Security.Cryptography;

namespace CalbeNix.Node;

/// <summary>
/// Returned by PrepareForLocalOwner; its ReviewDigest field is the same kind of string that
/// IssueForLocalOwner takes as reviewDigest.
/// </summary>
public sealed record ClientAccessReview(string NodeId,string ClientId,long CredentialEpoch,string PermissionId,string ServiceId,string ServiceVersion,string Action,string ExposureId,string ExposureDigest,string BindingId,long EndpointRevision,string PairingEntry,DateTimeOffset ExpiresAt,int MaximumCalls,int RemainingCalls,long MaximumInputBytes,string ReviewDigest);
public sealed record ClientAccessDelivery(string RequestId,string DeliveryReference,string ClientId,string BindingId,DateTimeOffset ExpiresAt,string State,bool Replayed,bool DeliveryChannelConnected,bool SessionEstablished);
/// <summary>
/// Marks the class as Windows-only, so the platform analyzer warns when it is called from code that
/// does not guard for Windows.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class NodeAiClientAccess
{
    readonly NodeWorkStore work;
    public NodeAiClientAccess(PrivateNodeRoot root)
    {
        new NodeConnectionStore(root);
        // The store is built with FakePaymentScenario.Authorized and null or false for its other
        // options; every method below uses this single instance.
        work=new NodeWorkStore(root,null,null,false,null,FakePaymentScenario.Authorized);
    }
    public ClientAccessReview PrepareForLocalOwner(string clientId)=>work.PrepareClientAccess(clientId);
    public ClientAccessDelivery IssueForLocalOwner(string clientId,string reviewDigest,string requestId)=>work.IssueClientAccess(clientId,reviewDigest,requestId);
    /// <summary>
    /// This is internal, like CompleteBrowserHandshake, so only code in this assembly can claim a
    /// delivery or complete a handshake.
    /// </summary>
    internal ClientPairingPayload ClaimForApprovedLocalDelivery(string reference,string clientId,string bindingId)=>work.ClaimClientAccess(reference,clientId,bindingId);
    public BrowserHandshakeStatus RequestBrowserHandshake(string pendingCookie)=>work.RequestBrowserHandshake(pendingCookie);
    public BrowserHandshakeStatus ReadBrowserHandshake(string pendingCookie)=>work.ReadBrowserHandshake(pendingCookie);
    public IReadOnlyList<BrowserHandshakeStatus> ListPendingBrowserHandshakesForLocalOwner()=>work.ListPendingBrowserHandshakes();
    public BrowserHandshakeReview PrepareBrowserHandshakeForLocalOwner(string clientId,string requestRef)=>work.PrepareBrowserHandshake(clientId,requestRef);
    public BrowserHandshakeStatus ApproveBrowserHandshakeForLocalOwner(string clientId,string requestRef,string reviewDigest)=>work.ApproveBrowserHandshake(clientId,requestRef,reviewDigest);
    internal BrowserSession CompleteBrowserHandshake(string pendingCookie)=>work.CompleteBrowserHandshake(pendingCookie);
    public ClientScopeReview PrepareScopeForLocalOwner(string clientId,string? serviceId=null)=>work.PrepareClientScope(clientId,serviceId);
    public void AssertScopeForLocalOwner(ClientScopeReview scope)=>work.AssertRelayServiceScope(scope);
    public BrowserHandshakeStatus CompleteApprovedIntentForLocalOwner(ClientScopeReview originalScope,RelayConnectionIntent exactIntent)=>work.CompleteApprovedIntent(originalScope,exactIntent);
}
/// <summary>
/// Code is left out of JSON serialization and ToString returns fixed text, so neither path writes
/// out the code; the other three properties are still serialized.
/// </summary>
internal sealed class ClientPairingPayload(string entry,string code,string clientId,DateTimeOffset expiresAt){public string PairingEntry{get;}=entry;[System.Text.Json.Serialization.JsonIgnore]public string Code{get;}=code;public string ClientId{get;}=clientId;public DateTimeOffset ExpiresAt{get;}=expiresAt;public override string ToString()=>"Protected client pairing payload; not for logs or ordinary output.";}
