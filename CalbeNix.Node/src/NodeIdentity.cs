/*
 * Holds a node's owner, public key PEM and storage protection label.
 */
namespace CalbeNix.Node;

public sealed record NodeIdentity(string NodeId, string OwnerId, string PublicKeyPem, string StorageProtection);
