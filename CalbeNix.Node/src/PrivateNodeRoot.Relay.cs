using System.Security.Principal;
using System.Text.Json;

namespace CalbeNix.Node;

/// <summary>Relay proofs signed with the node key, and the owner's one-use approval handed to the relay worker.</summary>
public sealed partial class PrivateNodeRoot
{
    public string CreateRelayHandshakeProof(RelayHandshakeClaims claims)
    {
        if (claims.NodeId != Identity.NodeId) throw new NodeFault(422, "relay_handshake_mismatch", "握手声明不属于本节点。");
        return Jws(RelayHandshakeProtocol.Type, Identity.NodeId, JsonSerializer.SerializeToUtf8Bytes(claims, NodeJson.Options));
    }

    public string CreateRelayIntentReservationProof(RelayIntentReservation reservation)
    {
        if (reservation.NodeId != Identity.NodeId || !RelayConnectionIntentProtocol.ValidReservation(reservation))
            throw new NodeFault(422, "relay_intent_invalid", "连接预约不属于本节点或已过期。");
        return Jws(RelayConnectionIntentProtocol.ReservationProofType, Identity.NodeId, JsonSerializer.SerializeToUtf8Bytes(reservation, NodeJson.Options));
    }

    public string CreateRelayIntentReadyProof(RelayConnectionIntent intent)
    {
        if (intent.NodeId != Identity.NodeId || !RelayConnectionIntentProtocol.Valid(intent))
            throw new NodeFault(422, "relay_intent_invalid", "连接意向不属于本节点或已过期。");
        return Jws(RelayConnectionIntentProtocol.ProofType, Identity.NodeId,
            JsonSerializer.SerializeToUtf8Bytes(RelayConnectionIntentProtocol.ReadyClaims(intent), NodeJson.Options));
    }

    /// <summary>Stores the owner's reviewed relay start for the worker it launches; a later approval replaces it.</summary>
    public void StoreRelayApproval(RelayOwnerConnectionReview review)
    {
        if (review.NodeId != Identity.NodeId) throw new NodeFault(423, "owner_connection_review_changed", "批准不属于本节点。");
        WriteReplace(PathOf("relay-approval.bin"), For("relay-approval").Protect(JsonSerializer.SerializeToUtf8Bytes(review, NodeJson.Options)));
    }

    /// <summary>
    /// The relay worker takes the approval once: it is deleted on read, and it must be for this
    /// node, this Windows user and this executable, and unexpired.
    /// </summary>
    public RelayOwnerConnectionReview ConsumeRelayApprovalForWorker()
    {
        var path = PathOf("relay-approval.bin");
        if (!File.Exists(path)) throw Denied();
        byte[] plain;
        try { plain = For("relay-approval").Unprotect(ReadLimited(path, 256 * 1024)); }
        finally { File.Delete(path); }
        var review = JsonSerializer.Deserialize<RelayOwnerConnectionReview>(plain, NodeJson.Options) ?? throw Denied();
        if (review.NodeId != Identity.NodeId || review.OwnerSid != WindowsIdentity.GetCurrent().User?.Value ||
            review.ExpiresAt <= DateTimeOffset.UtcNow || Environment.ProcessPath is not { } self ||
            !string.Equals(Path.GetFullPath(self), review.Executable, StringComparison.OrdinalIgnoreCase))
            throw Denied();
        return review;

        static NodeFault Denied() => new(423, "relay_owner_approval_required", "没有本人为此连接进程的有效批准。");
    }
}
