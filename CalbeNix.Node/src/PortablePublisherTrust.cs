/*
 * Pairs a key identifier with its PEM-encoded public key text.
 */
namespace CalbeNix.Node;

/// <summary>
/// Record equality compares both strings, so copies with matching values are equal.
/// </summary>
public sealed record PortablePublisherTrust(string KeyId, string PublicKeyPem);
