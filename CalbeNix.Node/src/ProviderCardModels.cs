/*
 * Immutable records hold provider card data: a draft with input and result hashes plus a digest,
 * approved metadata with a draft digest and approval time, a generation holding the raw input
 * bytes, and an abandonment with a reason.
 */
namespace CalbeNix.Node;

public sealed record ProviderCardDraft(
    string GenerationId,
    string NodeId,
    string PublisherId,
    string PublicServiceId,
    string ServiceId,
    string ServiceVersion,
    string InputSha256,
    string ResultSha256,
    string OrderId,
    string TaskId,
    string Title,
    string Summary,
    string Digest);

public sealed record ProviderCardMetadata(
    string NodeId,
    string PublisherId,
    string PublicServiceId,
    string ServiceId,
    string ServiceVersion,
    string Title,
    string Summary,
    string DraftDigest,
    DateTimeOffset ApprovedAt);

/// <summary>
/// Record equality compares Input by array reference, so generations with identical bytes are
/// unequal unless they share one array.
/// </summary>
public sealed record ProviderCardGeneration(
    string GenerationId,
    NodeServiceOffering Offering,
    CredentialDelivery Client,
    string PermissionId,
    string InputSha256,
    byte[] Input,
    DateTimeOffset CreatedAt);

public sealed record ProviderCardAbandonment(
    string GenerationId,
    string Reason,
    DateTimeOffset At);
