/*
 * Immutable records holding a verification policy and payment options; they carry data only, and
 * each payment option nests one protection descriptor.
 */
using System.Text.Json.Serialization;

namespace CalbeNix.Node;

/// <summary>
/// Record equality compares the array members by reference, so two policies with equal check lists
/// are unequal unless they share the same array instance.
/// </summary>
public sealed record VerificationPolicy(
    string PolicyId,
    long Revision,
    string Scope,
    string AcceptanceStatement,
    VerificationCheck[] Checks,
    string VerifierParty,
    int DeadlineSeconds,
    string NonResponseAction,
    string DisputeRoute,
    string[] AuthorizedEffects);

public sealed record ProtectionDescriptor(
    string Kind,
    string ProviderId,
    string TermsRef,
    string Scope,
    bool EligibilityVerified);

public sealed record PaymentOption(
    string OptionId,
    string Mode,
    string CapturePolicy,
    ProtectionDescriptor Protection);
