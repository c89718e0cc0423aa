/*
 * Immutable records for a catalog save request, a receipt for a stored version, and a receipt
 * paired with its document.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DaldeLio;

public sealed record LightweightCatalogSave(string CardId, int ExpectedCardVersion, int ExpectedCatalogVersion, string IdempotencyKey, bool Publish, JsonElement Document);
/// <summary>
/// PublicVersion is nullable, so a receipt can exist without any public version.
/// </summary>
public sealed record LightweightCatalogReceipt(string CatalogId, string CardId, int Version, int CardRevision, string DocumentHash, int? PublicVersion, string State, string ReasonCode);
public sealed record LightweightCatalogOwned(LightweightCatalogReceipt Receipt, LightweightCatalogDocument Document);
