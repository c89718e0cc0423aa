/*
 * Pairs text with its source URL, SHA-256 string and optional cache validators.
 */
using System.Security.Cryptography;

namespace DaldeLio;

internal sealed record CachedPublicEvidence(string SourceUrl, string Sha256, string Text, string? ETag = null, DateTimeOffset? LastModified = null);
