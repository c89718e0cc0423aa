using System.Text.Json;

namespace CalbeNix.Node;

/// <summary>Directory records for the node's public service cards, signed with the owner's key as publisher.</summary>
public sealed partial class PrivateNodeRoot
{
    public const string DirectoryRecordType = "osn-directory-record+jws";

    public string SignDirectoryCard(NodeServiceOffering offering, string directory, long revision, DateTimeOffset now)
    {
        ValidateDirectoryCardMetadata(offering, offering.Title, offering.Description);
        return Jws(DirectoryRecordType, Identity.OwnerId, JsonSerializer.SerializeToUtf8Bytes(new
        {
            purpose = "service-card", service_id = offering.PublicServiceId, directory, revision,
            signed_at_ms = now.ToUnixTimeMilliseconds(), card = offering
        }, NodeJson.Options));
    }

    public string SignDirectoryAvailability(NodeServiceOffering offering, string epoch, long sequence, string state, long slots,
        long acceptingSlots, DateTimeOffset now) =>
        Jws(DirectoryRecordType, Identity.OwnerId, JsonSerializer.SerializeToUtf8Bytes(new
        {
            purpose = "availability", service_id = offering.PublicServiceId, node_id = Identity.NodeId, epoch, sequence, state,
            slots, accepting_slots = acceptingSlots, signed_at_ms = now.ToUnixTimeMilliseconds(),
            expires_at_ms = now.AddSeconds(180).ToUnixTimeMilliseconds()
        }, NodeJson.Options));

    public string SignDirectoryWithdrawal(string serviceId, long revision, DateTimeOffset now) =>
        Jws(DirectoryRecordType, Identity.OwnerId, JsonSerializer.SerializeToUtf8Bytes(new
        {
            purpose = "withdraw", service_id = serviceId, revision, signed_at_ms = now.ToUnixTimeMilliseconds()
        }, NodeJson.Options));

    /// <summary>
    /// A public card must be this node's own offering, and its title and summary must fit the card:
    /// title 2–80 characters, summary up to 3000, no control characters beyond tab and line breaks.
    /// Both texts are optional for an offering without an approved card.
    /// </summary>
    public void ValidateDirectoryCardMetadata(NodeServiceOffering offering, string? title, string? summary)
    {
        if (offering.NodeId != Identity.NodeId || offering.PublisherId != Identity.OwnerId || offering.PublicKeyPem != Identity.PublicKeyPem ||
            (title is null) != (summary is null) ||
            title is not null && (string.IsNullOrWhiteSpace(title) || title.Length is < 2 or > 80 || title.Any(char.IsControl)) ||
            summary is not null && (string.IsNullOrWhiteSpace(summary) || summary.Length > 3000 ||
                summary.Any(c => char.IsControl(c) && c is not '\t' and not '\n' and not '\r')))
            throw new NodeFault(422, "card_metadata_invalid", "名片身份或公开文字不符合目录规则。");
    }
}
