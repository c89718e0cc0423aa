using System.Text.Json;

namespace CalbeNix.Node;

/// <summary>Directory records for the node's public service cards, signed with the owner's key as publisher.</summary>
public sealed partial class PrivateNodeRoot
{
    /// <summary>
    /// The record JWS typ is the directory route's purpose and kid the enrolled publisher; times are UTC with a Z.
    /// The card record carries what the directory and the buyer's journey read, from what the node holds: the offering
    /// (without an approved card, the service id and input summary the owner confirmed on publishing), its free price
    /// at pricing revision 1 as its quotes state it, this node as the only execution provider and data recipient, the
    /// category its receipts report, and the directory's own page for the service.
    /// </summary>
    public string SignDirectoryCard(NodeServiceOffering offering, string directory, long revision, DateTimeOffset now)
    {
        ValidateDirectoryCardMetadata(offering, offering.Title, offering.Description);
        return Jws("service-card", Identity.OwnerId, JsonSerializer.SerializeToUtf8Bytes(new
        {
            issuer = Identity.OwnerId, issued_at = now.UtcDateTime, record = new
            {
                service_id = offering.PublicServiceId, publisher_id = offering.PublisherId, record_revision = revision, updated_at = now.UtcDateTime,
                service_version = offering.ServiceVersion, provider_id = offering.PublisherId, execution_provider_id = offering.NodeId, work_id = (string?)null,
                title = offering.Title ?? offering.ServiceId, description = offering.Description ?? offering.InputSummary,
                input_summary = offering.InputSummary, output_summary = offering.OutputSummary,
                category = offering.ServiceId == "image.delivery.v1" ? "images" : "development", execution_mode = "task_isolated",
                actions = offering.Actions, limitations = Array.Empty<string>(),
                pricing = new { mode = "free", unit = "task", amount = offering.Price, revision = 1, includes = Array.Empty<string>(),
                    excludes = Array.Empty<string>(), valid_until = (string?)null, formula_ref = (string?)null },
                public_page_url = directory + "/services/" + offering.PublicServiceId, data_recipients = new[] { offering.NodeId },
                endpoint_ref = offering.EndpointRef, verification_policy_ref = (string?)null, verification_summary = offering.VerificationSummary,
                test_only = offering.TestOnly
            }
        }, NodeJson.Options));
    }

    public string SignDirectoryAvailability(NodeServiceOffering offering, string epoch, long sequence, string state, long slots,
        long acceptingSlots, DateTimeOffset now) =>
        Jws("availability", Identity.OwnerId, JsonSerializer.SerializeToUtf8Bytes(new
        {
            service_id = offering.PublicServiceId, service_version = offering.ServiceVersion, node_epoch = epoch, seq = sequence, state,
            observed_at = now.UtcDateTime, expires_at = now.AddSeconds(180).UtcDateTime, capacity_total = slots,
            capacity_available = acceptingSlots, queue_min_seconds = (long?)null, queue_max_seconds = (long?)null
        }, NodeJson.Options));

    /// <summary>The withdrawal names the revision it ends and the owner_withdraw reason its request body sends.</summary>
    public string SignDirectoryWithdrawal(string serviceId, long revision, DateTimeOffset now) =>
        Jws("withdraw", Identity.OwnerId, JsonSerializer.SerializeToUtf8Bytes(new
        {
            service_id = serviceId, previous_revision = revision, record_revision = revision + 1, reason_code = "owner_withdraw",
            issued_at = now.UtcDateTime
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
