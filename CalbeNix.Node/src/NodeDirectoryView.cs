/*
 * Immutable records for one directory delivery and for an event that pairs a delivery with an id,
 * status and cursor.
 */
namespace CalbeNix.Node;

/// <summary>
/// QuarantineReason is the only optional parameter and defaults to null.
/// </summary>
internal sealed record DirectoryDelivery(
    string Directory,
    string ServiceId,
    string Purpose,
    string Method,
    string Path,
    string Key,
    string BodyBase64,
    string RecordJws,
    long ExpectedRevision,
    long Sequence,
    string Fingerprint,
    string State,
    long SourceExpiresMs,
    string? QuarantineReason = null);

internal sealed record DirectoryEvent(string EventId, string Status, DirectoryDelivery Delivery, long Cursor);
