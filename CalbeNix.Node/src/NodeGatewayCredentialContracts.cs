namespace CalbeNix.Node;

/// <summary>Price and balance value.</summary>
/// <param name="Currency">Currency code.</param>
/// <param name="AmountMinor">Minor-unit amount.</param>
public sealed record NodeMoney(string Currency, long AmountMinor);
/// <summary>Gateway object upload request.</summary>
/// <param name="ContractVersion">Message contract version.</param>
/// <param name="MediaType">Declared media type.</param>
/// <param name="ContentBase64">Complete base64 representation.</param>
/// <param name="Sha256">SHA-256 digest.</param>
public sealed record InputObjectRequest(string ContractVersion, string MediaType, string ContentBase64, string Sha256);
