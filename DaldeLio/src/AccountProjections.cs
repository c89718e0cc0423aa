/*
 * Immutable records carrying an intent owner's account snapshot and an operator's verification
 * evidence.
 */
namespace DaldeLio;

/// <summary>
/// Record equality compares the Principals array by reference, not by its contents.
/// </summary>
public sealed record IntentOwnerAccountView(string AccountId, string Email, string Status, string ContactStatus, string ContactVerificationSource, DateTimeOffset? ContactVerifiedAt, DateTimeOffset? ContactExpiresAt, int Version, string Assurance, bool TestOnly, IntentPrincipalAccountView[] Principals);

/// <summary>
/// ExpiresAt is null when omitted.
/// </summary>
public sealed record IntentOperatorVerification(string Reviewer, string EvidenceRef, DateTimeOffset CheckedAt, string Source, string Method, DateTimeOffset? ExpiresAt = null);
