/*
 * Declares immutable records for media resource views, reviews, indexes, grant receipts and read
 * snapshots; they carry data only.
 */
namespace PelnoRo.Reference;

/// <summary>
/// Callers that omit ContentReview and PublicPublicationAuthorized get "unknown" and false.
/// </summary>
public sealed record MediaResourceView(string ResourceId, long Version, string Label, string MediaType, int ByteLength, string Sha256, int? Width, int? Height, string State, string ContentReview = "unknown", bool PublicPublicationAuthorized = false);
public sealed record MediaReview(string PreviewHash, long ExpectedRevision, bool AutoRefresh, bool PublicIntent, MediaResourceView[] Items);
public sealed record MediaIndex(string SchemaVersion, long GrantRevision, long CatalogRevision, bool PublicIntent, bool PublicPublicationAuthorized, bool AutoRefresh, MediaResourceView[] Items);
public sealed record MediaGrantReceipt(long GrantRevision, long CatalogRevision, bool ReadEnabled, int ResourceCount, long ReservedBytes, bool PublicPublicationAuthorized = false);
/// <summary>
/// Record equality compares Bytes, like the Items arrays above, by array reference rather than by
/// content.
/// </summary>
public sealed record MediaReadSnapshot(MediaResourceView Resource, long GrantRevision, byte[] Bytes);
