/*
 * Records one package file entry: its path, byte count and SHA-256 value.
 */
namespace CalbeNix.Node;

public sealed record PortablePackageFile(string Path, long Bytes, string Sha256);
