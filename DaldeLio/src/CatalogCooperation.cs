/*
 * Declares immutable records for a detailed cooperation view with its events and confirmations, a
 * single confirmation, and a public summary.
 */
namespace DaldeLio;

/// <summary>
/// ViewerRole is optional and defaults to buyer when omitted.
/// </summary>
public sealed record CooperationView(
    string CooperationId,
    string ServiceId,
    int ServiceRevision,
    string Context,
    string NeedSummary,
    DateTimeOffset CreatedAt,
    int Revision,
    bool ProviderLinked,
    IReadOnlyList<CatalogFact> Events,
    IReadOnlyList<CatalogConfirmation> Confirmations,
    string PublicStatus,
    string ViewerRole = "buyer");

/// <summary>
/// Record equality compares all seven fields, including TargetDigest and Active.
/// </summary>
public sealed record CatalogConfirmation(
    string ConfirmationId,
    string TargetEventId,
    string ReporterRole,
    int TargetRevision,
    string TargetDigest,
    bool Agree,
    bool Active);

/// <summary>
/// DataOrigin and PaymentEvidence take fixed default labels when a caller omits them.
/// </summary>
public sealed record PublicCooperationSummary(
    string PublicId,
    string ServiceId,
    string Context,
    string Month,
    string BuyerOutcome,
    string[] EvidenceCategories,
    bool ProviderConfirmed,
    bool Disputed,
    bool Corrected,
    string DataOrigin = "synthetic_fixture",
    string PaymentEvidence = "not_integrated");
