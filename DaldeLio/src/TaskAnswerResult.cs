/*
 * Immutable record holding four answer pages, candidate count, paging data and notices, shaped for
 * System.Text.Json output.
 */
using System.Text.Json.Serialization;

namespace DaldeLio;

/// <summary>
/// Negative JsonPropertyOrder values put Snapshot, State, NextOffset, NextUrl first, in that order,
/// before the other properties, which default to order 0.
/// </summary>
public sealed record TaskAnswerResult(
    string SchemaVersion,
    [property: JsonPropertyOrder(-4)] string Snapshot,
    [property: JsonPropertyOrder(-3)] string State,
    DeepQuery Query,
    int TotalCandidates,
    TaskAnswerPage Full,
    TaskAnswerPage Partial,
    TaskAnswerPage Conflicts,
    TaskAnswerPage NotCovered,
    [property: JsonPropertyOrder(-2)] int? NextOffset,
    [property: JsonPropertyOrder(-1)] string? NextUrl,
    string[] Notices)
{
    /// <summary>
    /// Left out of the JSON entirely when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TaskKnownSource[]? KnownSources { get; init; }
}
