/*
 * Immutable records for the node API's object metadata, quote requests and verification checks;
 * transform parameters serialize through a custom converter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalbeNix.Node;


public sealed record ObjectMetadata(
 string ObjectId,string OwnerRef,string MediaType,
 long SizeBytes,string Sha256,bool Sealed);

[JsonConverter(typeof(ServiceParametersConverter))]
public record TransformParameters(
 string[] Columns,string FormulaPolicy);

/// <summary>
/// Passes no columns and an empty formula policy to the base, so only OutputFormat carries data.
/// </summary>
public sealed record ShortTextParameters(
 string OutputFormat):TransformParameters([],string.Empty);

public sealed record QuoteRequest(
 string ContractVersion,string ServiceId,string ServiceVersion,
 string Action,string InputRef,TransformParameters Parameters,
 NodeMoney RequestedCap,string RequiredProtection);

/// <summary>
/// Options stay a raw JsonElement.
/// </summary>
public sealed record VerificationCheck(
 string CheckId,bool Required,string ImplementedBy,
 string Version,JsonElement Options);
