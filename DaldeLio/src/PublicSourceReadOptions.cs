/*
 * Per-read settings: a decoded-size cap defaulting to 524,288 bytes, optional hooks around each
 * request and decoded byte count, redirect following on by default, and conditional-request
 * validators.
 */
using System.Net.Http;
namespace DaldeLio;

public sealed record PublicSourceReadOptions
{
    public int MaxDecodedBytes { get; init; } = 524_288;
    public Action<string>? BeforeRequest { get; init; }
    public Func<int>? RemainingDecodedBytes { get; init; }
    public Action<int>? OnDecodedBytes { get; init; }
    public Action<PublicSourceAttemptResult>? OnRequestCompleted { get; init; }
    public bool FollowRedirects { get; init; } = true;
    public string? IfNoneMatch { get; init; }
    public DateTimeOffset? IfModifiedSince { get; init; }
    internal bool DistinguishPreconnectBlock { get; init; }
}
