/*
 * Immutable request records carry catalog source data: preparing pairs a table definition, a JSON
 * document and extracted states with expected versions; confirming references a preview by hash;
 * syncing pushes a document and states through a mapping revision.
 */
using System.Text.Json;

namespace DaldeLio;

public sealed record CatalogSourceStateInput
{
    /// <summary>
    /// Defaults to an empty string, so an omitted target is never null.
    /// </summary>
    public string TargetType { get; init; } = "";
    public string TargetId { get; init; } = "";
    public string Channel { get; init; } = "catalog";
    /// <summary>
    /// Date bounds are plain strings, null when absent, with no format enforced here.
    /// </summary>
    public string? DateFrom { get; init; }
    public string? DateTo { get; init; }
    /// <summary>
    /// An omitted availability becomes "unknown" rather than null.
    /// </summary>
    public string Availability { get; init; } = "unknown";
    /// <summary>
    /// Nullable, so a missing quantity stays distinct from zero.
    /// </summary>
    public long? Quantity { get; init; }
    public string? Unit { get; init; }
    public CatalogPrice? PriceInfo { get; init; }
    /// <summary>
    /// If not initialized, this is default(DateTimeOffset), the minimum value.
    /// </summary>
    public DateTimeOffset ObservedAt { get; init; }
    public DateTimeOffset ValidUntil { get; init; }
}

/// <summary>Preview request with extracted records.</summary>
public sealed record CatalogSourcePrepare(
    string CardId,
    int ExpectedCardVersion,
    int ExpectedCatalogVersion,
    CatalogTableDefinition Definition,
    JsonElement Document,
    CatalogSourceStateInput[] States);

/// <summary>Confirm a previously reviewed preview.</summary>
public sealed record CatalogSourceConfirm(
    string CardId,
    string PreviewHash,
    int ExpectedMappingRevision,
    string IdempotencyKey,
    bool ConfirmScope);

/// <summary>Sync extracted records to the catalog through a confirmed mapping.</summary>
public sealed record CatalogSourceSync(
    string CardId,
    string MappingId,
    int MappingRevision,
    long ExpectedVersion,
    long Sequence,
    string IdempotencyKey,
    JsonElement Document,
    CatalogSourceStateInput[] States);
