/*
 * Declares immutable records that carry relay intent reservations and ready claims, each paired
 * with a proof string, for JSON serialization; optional fields are dropped from the output when
 * unset.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Diagnostics;

namespace CalbeNix.Node;

public sealed record RelayIntentReservation(
    string NodeId,
    string Generation,
    string RequestRef,
    long CreatedAtMs,
    long ExpiresAtMs,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? ServiceExpiresAtMs = null)
{
    /// <summary>
    /// Origin is outside the positional constructor, so it is set with an object initializer, and a
    /// null value is left out of the JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Origin { get; init; }
}

public sealed record RelayIntentReservationRequest(
    RelayIntentReservation Reservation,
    string Proof);

public sealed record RelayIntentReadyClaims(
    string Purpose,
    string Origin,
    string NodeId,
    string Generation,
    string RequestRef,
    string CookieDigest,
    long ExpiresAtMs,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? ServiceExpiresAtMs = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? ApprovedAtMs = null);

/// <summary>
/// Under WhenWritingDefault, false is never written, and a payload without the field reads back as
/// false.
/// </summary>
public sealed record RelayIntentReadyRequest(
    RelayIntentReadyClaims Claims,
    string Proof,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Preparing = false);
