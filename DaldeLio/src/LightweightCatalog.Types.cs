/*
 * Holds one page of catalog rows plus its source, validity, coverage and paging metadata as a
 * positional record.
 */
using System;

namespace DaldeLio;

/// <summary>
/// Generated equality compares CoveredFields and Items by array reference, not contents; the
/// trailing three parameters may be omitted.
/// </summary>
public sealed record LightweightCatalogPage(
    string SchemaVersion,
    string CatalogId,
    string CardId,
    string SupplierRef,
    int CardRevision,
    int AttachedCardRevision,
    int CatalogVersion,
    string SourceVersion,
    DateTimeOffset SourceUpdatedAt,
    DateTimeOffset? ValidUntil,
    string ValidityState,
    string CoverageState,
    string[] CoveredFields,
    string ContinueUrl,
    int IndexedItems,
    int IndexedVariants,
    int IndexedOffers,
    int Total,
    int Limit,
    string Next,
    LightweightCatalogRow[] Items,
    string EvidenceState,
    bool ExecutesActions = false,
    long StateVersion = 0,
    string? StateSnapshot = null);
