/*
 * Immutable records for an HTTP request and response passed over a polled transport, with headers
 * as name/value pairs and base64 bodies beside a SHA-256 string.
 */
using System.Text.Json.Serialization;

namespace CalbeNix.Node;

/// <summary>
/// Request is nullable, so a poll may carry no request; Retry defaults to false.
/// </summary>
public sealed record RelayTransportPoll(
    RelayHttpRequest? Request,
    bool Retry = false);

public sealed record RelayHttpRequest(
    string TransportId,
    string NodeId,
    string Generation,
    string SessionId,
    string Method,
    string PathAndQuery,
    RelayHeader[] Headers,
    string? BodyBase64,
    string Sha256,
    long ExpiresAtMs);

public sealed record RelayHeader(
    string Name,
    string Value);

/// <summary>
/// Unlike the request, BodyBase64 here is non-nullable.
/// </summary>
public sealed record RelayHttpResponse(
    string TransportId,
    string NodeId,
    string Generation,
    string SessionId,
    int Status,
    RelayHeader[] Headers,
    string BodyBase64,
    string Sha256);
