/*
 * Immutable records for relay challenge, open and ping messages, each bound to a node, generation
 * and millisecond expiry.
 */
namespace CalbeNix.Node;
public sealed record RelayChallenge(string NodeId,string Generation,string Nonce,long ExpiresAtMs);
public sealed record RelayOpenReply(string NodeId,string Generation,string SessionId,string SessionToken,long ExpiresAtMs);
public sealed record RelayPing(string NodeId,string Generation,string SessionId,string PingId,string Message,long ExpiresAtMs);
