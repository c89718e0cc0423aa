/*
 * Immutable record shapes for an imported service catalog: a CatalogImport pairs a batch key with
 * its items, and each CatalogItem nests stock, price, availability and provenance source records.
 */
using System.Text.Json;

namespace DaldeLio;

public sealed record CatalogStock
{
    /// <summary>
    /// Every stock field is nullable, so an unknown quantity, unit or date stays null instead of
    /// reading as zero or a default.
    /// </summary>
    public long? Quantity { get; init; }
    public string? Unit { get; init; }
    public string? SourceId { get; init; }
    public DateTimeOffset? ObservedAt { get; init; }
    public DateTimeOffset? ValidUntil { get; init; }
}

public sealed record CatalogSource(
    string SourceId,
    string Url,
    DateTimeOffset ObservedAt,
    string[] FieldPaths,
    string LastCheckResult);

public sealed record CatalogItem
{
    /// <summary>
    /// ServiceId gets no real default, unlike the other members; null! only silences the nullable
    /// warning, so it stays null unless set at initialization.
    /// </summary>
    public string ServiceId { get; init; } = null!;
    public int ExpectedVersion { get; init; }
    public string SourceItemKey { get; init; } = "";
    public string SourceUrl { get; init; } = "";
    public DateTimeOffset ObservedAt { get; init; }
    public string Title { get; init; } = "";
    public string Description { get; init; } = "";
    public string DisplayName { get; init; } = "公开来源";
    public string[] Categories { get; init; } = [];
    public string[] Regions { get; init; } = [];
    /// <summary>
    /// Ordinal comparison orders constraint keys by code unit, independent of culture.
    /// </summary>
    public SortedDictionary<string, JsonElement> DeclaredConstraints { get; init; } = new(StringComparer.Ordinal);
    public string ContactEntry { get; init; } = "";
    public string AccessMode { get; init; } = "contact_only";
    public CatalogPrice PriceInfo { get; init; } = new();
    public CatalogAvailability Availability { get; init; } = new();
    public CatalogStock StockInfo { get; init; } = new();
    public CatalogSource[] Provenance { get; init; } = [];
    public string DataOrigin { get; init; } = "synthetic_fixture";
}

public sealed record CatalogImport(string BatchKey, CatalogItem[] Items);
