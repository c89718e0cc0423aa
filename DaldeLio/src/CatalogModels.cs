/*
 * Immutable records describe a catalog price and an availability status, each with an optional
 * source id and observation and validity times. Type and Status default to "unknown" when not set.
 */
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace DaldeLio;

public sealed record CatalogPrice
{
    public string Type { get; init; } = "unknown";
    /// <summary>
    /// Amount, Minimum and Maximum are held as text, not numbers.
    /// </summary>
    public string? Amount { get; init; }
    public string? Minimum { get; init; }
    public string? Maximum { get; init; }
    public string? Currency { get; init; }
    public string? Unit { get; init; }
    public string? Conditions { get; init; }
    public string? SourceId { get; init; }
    public DateTimeOffset? ObservedAt { get; init; }
    public DateTimeOffset? ValidUntil { get; init; }
}

public sealed record CatalogAvailability
{
    public string Status { get; init; } = "unknown";
    public string? SourceId { get; init; }
    public DateTimeOffset? ObservedAt { get; init; }
    public DateTimeOffset? ValidUntil { get; init; }
}
