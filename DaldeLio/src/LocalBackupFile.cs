/*
 * Record holding a backup file's path, SHA-256 text and byte length.
 */
namespace DaldeLio;

public sealed record LocalBackupFile(string Path, string Sha256, long Bytes);
