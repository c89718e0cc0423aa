/*
 * Declares three immutable positional records holding connection data, each keyed by a node id;
 * they carry values only, without validation.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalbeNix.Node;

public sealed record ConnectionCandidate(
    string NodeId,
    string BaseUrl,
    string Nonce,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt,
    string State);

/// <summary>
/// The property-targeted attribute makes System.Text.Json use the converter on both timestamps;
/// ContentsVisibleTo is an array, so record equality compares it by reference.
/// </summary>
public sealed record EndpointBinding(
    string BindingId,
    string NodeId,
    long EndpointRevision,
    string BaseUrl,
    string Mode,
    bool Ephemeral,
    bool TestOnly,
    string[] ContentsVisibleTo,
    [property: JsonConverter(typeof(ConnectionUtcDateTimeConverter))] DateTimeOffset IssuedAt,
    [property: JsonConverter(typeof(ConnectionUtcDateTimeConverter))] DateTimeOffset ExpiresAt,
    string Issuer,
    string BindingJws);

/// <summary>
/// Nothing here keeps RemainingCalls at or below MaximumCalls.
/// </summary>
public sealed record ClientScopeReview(
    string NodeId,
    string ClientId,
    long CredentialEpoch,
    string PermissionId,
    string ServiceId,
    string ServiceVersion,
    string Action,
    string ExposureId,
    string ExposureDigest,
    DateTimeOffset ExpiresAt,
    int MaximumCalls,
    int RemainingCalls,
    long MaximumInputBytes,
    string ReviewDigest);
