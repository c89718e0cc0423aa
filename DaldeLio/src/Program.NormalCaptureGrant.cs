/*
 * Holds a capture grant's values as an immutable positional record, plus an optional budget
 * snapshot that JSON output leaves out when it is null.
 */
using System;
using System.Text.Json.Serialization;

namespace DaldeLio;

/// <summary>
/// Record equality is value-based, so two grants are equal only when every positional value and
/// Budget are equal.
/// </summary>
public sealed record NormalCaptureGrant(
    string SchemaVersion,
    string BatchId,
    string RequestId,
    string Url,
    string ProfileId,
    string SourceVersion,
    string AllowlistSha256,
    string ArtifactManifestSha256,
    string ExpectedSid,
    string ExpectedMachine,
    string RemoteRoot,
    int MaximumBytes,
    int MaximumRequests,
    int BatchMaximumRequests,
    long BatchMaximumBytes,
    bool FollowRedirects,
    string Transport,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset StartDeadlineUtc,
    DateTimeOffset ReceiptDeadlineUtc,
    NormalCaptureClock Clock)
{
    /// <summary>
    /// Set only through an initializer or with-expression. When the property is absent from JSON
    /// being read, it stays null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public NormalCaptureBudgetSnapshot? Budget { get; init; }
}
