namespace DaldeLio;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

/// <summary>
/// One reported source URL with its redirect target, structured failure
/// diagnostics, and the terminal HTTP and decoded-byte measurements.
/// </summary>
public sealed record PublicSourceAttemptResult(
    string Url,
    int? HttpStatus,
    int DecodedBytes,
    string Outcome,
    string? Error,
    string? RedirectUrl)
{
    /// <summary>
    /// Null means no retry interval was recorded; otherwise a count of seconds.
    /// </summary>
    public int? RetryAfterSeconds { get; init; }

    /// <summary>
    /// Defaults to false unless set at construction.
    /// </summary>
    public bool RemoteTimeout { get; init; }

    /// <summary>
    /// Omitted from the serialized JSON when null, so attempts without a diagnostic carry no
    /// failureDiagnostic key at all.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PublicSourceFailureDiagnostic? FailureDiagnostic { get; init; }
}

/// <summary>
/// Successful attempts retain the returned document, decoded text, and measured
/// binary artifact.
/// </summary>
public sealed record PublicSourceRead(
    PublicSourceDocument Document,
    string Text,
    string Sha256,
    int DecodedBytes,
    bool Truncated,
    string ContentType)
{
    /// <summary>
    /// Null when no ETag was recorded for the read.
    /// </summary>
    public string? ETag { get; init; }

    public DateTimeOffset? LastModified { get; init; }
}
