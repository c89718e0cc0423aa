/*
 * Four positional records carry catalog-source data: a control request with a mapping revision,
 * expected version, action and optional idempotency key; a receipt reporting version, sequence,
 * state and whether anything changed; a preview with counts and samples; and a receipt paired with
 * its table definition.
 */
using System.Net.Mail;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.FileProviders;

namespace DaldeLio;

public sealed record CatalogSourceControl(
    string CardId,
    string MappingId,
    int MappingRevision,
    long ExpectedVersion,
    string Action,
    string? ErrorCode,
    string? IdempotencyKey);

/// <summary>
/// ReceivedAt and ErrorCode are nullable, so a receipt may carry neither a timestamp nor an error.
/// </summary>
public sealed record CatalogSourceReceipt(
    string CardId,
    string MappingId,
    int MappingRevision,
    long Version,
    long Sequence,
    string State,
    int CatalogVersion,
    string? ErrorCode,
    DateTimeOffset? ReceivedAt,
    bool Changed);

/// <summary>
/// Record equality compares the two array members by reference, not element by element, so
/// equal-looking previews with separate arrays are unequal.
/// </summary>
public sealed record CatalogSourcePreview(
    string CardId,
    string MappingId,
    int MappingRevision,
    string PreviewHash,
    CatalogTableDefinition Definition,
    int ItemCount,
    int VariantCount,
    int OfferCount,
    int StateCount,
    LightweightCatalogItem[] SampleItems,
    CatalogSourceStateInput[] SampleStates);

public sealed record CatalogSourceOwned(
    CatalogSourceReceipt Receipt,
    CatalogTableDefinition Definition);
