/*
 * Immutable records for a lease on a service's material, carrying version and expiry, and a
 * submission pairing that lease with a JSON correction.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DaldeLio;

public sealed record LibraryOrganizationLease(
    string ServiceId,
    string MaterialId,
    string Token,
    int Generation,
    int ExpectedVersion,
    DateTimeOffset ExpiresAt,
    string ClaimRequestId,
    string Worker);

public sealed record LibraryOrganizationSubmission(
    LibraryOrganizationLease Lease,
    JsonElement Correction,
    string SemanticCategory);
