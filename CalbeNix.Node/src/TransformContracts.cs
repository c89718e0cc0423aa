/*
 * Defines the JSON shapes for a quote exchange. QuoteTerms holds the offered terms. QuoteResponse
 * wraps those terms with a digest, a base64url byte string and a quote_jws string.
 * AcceptQuoteRequest sends back a quote id and terms digest along with grant, budget and payment
 * choices. Each property is bound to a snake_case JSON key through JsonPropertyName, so renaming a
 * C# parameter leaves the wire format unchanged.
 */
using System.Text.Json.Serialization;

namespace CalbeNix.Node;

/// <summary>
/// TotalCap is written as max_total_xgte, so its C# name and JSON key differ. Reservation is typed
/// object, so System.Text.Json writes its runtime value and reads it back as a JsonElement. Record
/// equality compares the array properties by reference, not by contents.
/// </summary>
public sealed record QuoteTerms(
    [property: JsonPropertyName("contract_version")] string ContractVersion,
    [property: JsonPropertyName("quote_id")] string QuoteId,
    [property: JsonPropertyName("service_id")] string ServiceId,
    [property: JsonPropertyName("service_version")] string ServiceVersion,
    [property: JsonPropertyName("provider_id")] string ProviderId,
    [property: JsonPropertyName("execution_provider_id")] string ExecutionProviderId,
    [property: JsonPropertyName("buyer_id")] string BuyerId,
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("input_ref")] string InputRef,
    [property: JsonPropertyName("input_digest")] string InputDigest,
    [property: JsonPropertyName("parameters")] TransformParameters Parameters,
    [property: JsonPropertyName("pricing_revision")] long PricingRevision,
    [property: JsonPropertyName("quoted_total")] NodeMoney QuotedTotal,
    [property: JsonPropertyName("max_total_xgte")] NodeMoney TotalCap,
    [property: JsonPropertyName("includes")] string[] Includes,
    [property: JsonPropertyName("excludes")] string[] Excludes,
    [property: JsonPropertyName("issued_at")] string IssuedAt,
    [property: JsonPropertyName("valid_until")] string ValidUntil,
    [property: JsonPropertyName("estimated_duration_seconds")] int EstimatedDurationSeconds,
    [property: JsonPropertyName("reservation")] object Reservation,
    [property: JsonPropertyName("verification_policy")] VerificationPolicy VerificationPolicy,
    [property: JsonPropertyName("payment_options")] PaymentOption[] PaymentOptions,
    [property: JsonPropertyName("cancellation_terms")] string CancellationTerms);

/// <summary>
/// Nothing in this record ties Terms to TermsBytesBase64url or TermsDigest, so any check that they
/// agree happens outside it.
/// </summary>
public sealed record QuoteResponse(
    [property: JsonPropertyName("terms")] QuoteTerms Terms,
    [property: JsonPropertyName("terms_digest")] string TermsDigest,
    [property: JsonPropertyName("terms_bytes_base64url")] string TermsBytesBase64url,
    [property: JsonPropertyName("quote_jws")] string QuoteJws);

/// <summary>
/// The record does not check that QuoteId or TermsDigest match an earlier QuoteResponse.
/// </summary>
public sealed record AcceptQuoteRequest(
    [property: JsonPropertyName("contract_version")] string ContractVersion,
    [property: JsonPropertyName("quote_id")] string QuoteId,
    [property: JsonPropertyName("terms_digest")] string TermsDigest,
    [property: JsonPropertyName("grant_id")] string GrantId,
    [property: JsonPropertyName("budget_reservation_ref")] string BudgetReservationRef,
    [property: JsonPropertyName("payment_option_id")] string PaymentOptionId);
