/*
 * Defines the inputs for changing or withdrawing a catalog item, each carrying an idempotency key.
 */
using System.Security.Cryptography;
using System.Text.Json;
namespace DaldeLio;
public sealed record CatalogMaintenance(string IdempotencyKey, int ExpectedRevision, CatalogItem Item, string[] ConfirmedFieldPaths);
public sealed record CatalogWithdrawal(string IdempotencyKey, int ExpectedVersion, int ExpectedRevision);
