/*
 * Immutable records for catalog attribute evidence: a submission pairs a target with a source, and
 * a correction names existing evidence by expected revision and hash, optionally carrying a
 * replacement submission.
 */
using System;

namespace DaldeLio;

public sealed record CatalogAttributeEvidenceTarget(
    string CardId,
    int CatalogVersion,
    string ItemId,
    string VariantId,
    string OfferId,
    string Field,
    string ClaimId = null);

/// <summary>
/// As records, two source refs with equal field values compare equal.
/// </summary>
public sealed record CatalogEvidenceSourceRef(
    string Kind,
    string Id,
    int Revision = 1,
    string CardId = null,
    string EvidenceId = null);

public sealed record CatalogAttributeEvidenceSubmission(
    CatalogAttributeEvidenceTarget Target,
    CatalogEvidenceSourceRef Source,
    string Outcome,
    string Method,
    DateTimeOffset ObservedAt,
    DateTimeOffset? ValidUntil,
    string IdempotencyKey,
    bool PublicIntake);

/// <summary>
/// Replacement defaults to null, so a correction can be built without a new submission.
/// </summary>
public sealed record CatalogAttributeEvidenceCorrection(
    string CardId,
    string EvidenceId,
    int ExpectedRevision,
    string ExpectedHash,
    string Action,
    string Reason,
    string IdempotencyKey,
    CatalogAttributeEvidenceSubmission Replacement = null);
