/*
 * Immutable records carry directory data: service views holding JSON cards, cursor-paged search
 * and sync results, individual record changes, and acknowledgements of a submitted record
 * revision.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaldeLio;

/// <summary>
/// Card and Availability stay as JsonElement, so their JSON is held without mapping to typed
/// fields; Availability may be absent.
/// </summary>
public sealed record NativeServiceView(
    JsonElement Card,
    JsonElement? Availability,
    string EffectiveState,
    string RecordSource);

public sealed record NativeSearchResult(
    IReadOnlyList<NativeServiceView> Items,
    string? NextCursor);

public sealed record NativeSyncChange(
    long Cursor,
    string Kind,
    string ServiceId,
    long RecordRevision,
    string RecordJws,
    string ReceivedAt);

public sealed record NativeSyncResponse(
    IReadOnlyList<NativeSyncChange> Changes,
    string? NextCursor);

public sealed record NativeDirectoryAck(
    string ServiceId,
    long RecordRevision,
    bool Accepted,
    bool Replayed);
