/*
 * Immutable records for catalog change previews: each item carries an action, expected versions,
 * changed fields, warnings and errors; previews add a digest and expiry; apply requests select
 * indices; results report counts.
 */
namespace DaldeLio;

/// <summary>
/// Before is the only optional parameter and defaults to null when omitted.
/// </summary>
public sealed record CatalogPreviewItem(int Index, string Action, string ServiceId, int ExpectedVersion, int ExpectedCatalogRevision, string[] ChangedFields, string[] Warnings, string Error, CatalogItem Item, CatalogItem? Before = null);
public sealed record CatalogPreview(string PreviewId, string Digest, DateTimeOffset ExpiresAt, CatalogPreviewItem[] Items);
public sealed record CatalogApply(int[] SelectedIndices);
public sealed record CatalogApplied(string PreviewId, string[] ServiceIds, int Created, int Updated, int Unchanged);
