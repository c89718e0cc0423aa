/*
 * Validates incoming proposal requests (broadcast start and cancel, replies, target acks, message
 * status changes, inbox reads and exports) before any other use, throwing an ApiFault with status
 * 400 that names the first failing field. Each public Validate overload checks its own fields,
 * runs the shared ValidatePayload on any nested payload, and finishes with Bound, which measures
 * the whole record re-serialized with Json.Options. Checks run in a fixed order, so a request with
 * several faults reports only the earliest. ProposalBroadcastView is a separate output record.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;

namespace DaldeLio;

/// <summary>
/// An export reuses a full inbox query, so it is held to every inbox-read rule plus its own
/// idempotency key and scope rule.
/// </summary>
public sealed record ProposalExportCreate(string IdempotencyKey, ProposalInboxRead Query);

public static class ProposalContract
{
    public const string Version = "pelnoro.proposals.v1";
    /// <summary>
    /// Byte caps on the serialized record. They are not applied to the raw request.
    /// </summary>
    public const int BodyLimit = 64 * 1024;
    public const int PayloadLimit = 16 * 1024;
    /// <summary>
    /// Used as the upper bound, in days from now, for a broadcast's expiry.
    /// </summary>
    public const int UnansweredRetentionDays = 7;
    /// <summary>
    /// Used as the upper bound, in days from now, for an optional reply expiry.
    /// </summary>
    public const int MessageAuditRetentionDays = 30;
    static readonly Regex KeyPattern = new("\\A[A-Za-z0-9][A-Za-z0-9._:-]*\\z", RegexOptions.CultureInvariant);
    static readonly Regex HashPattern = new("\\A[a-fA-F0-9]{64}\\z", RegexOptions.CultureInvariant);
    static readonly Regex CurrencyPattern = new("\\A[A-Z]{3}\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Up to 24 whole digits with no leading zeros unless the value is exactly 0, and up to 9
    /// fraction digits. That totals at most 34 characters, which ParseExact checks up front.
    /// </summary>
    static readonly Regex ExactPattern = new("\\A(?<whole>0|[1-9][0-9]{0,23})(?:\\.(?<fraction>[0-9]{1,9}))?\\z", RegexOptions.CultureInvariant);
    static readonly string[] PriceStatuses = ["fixed", "range", "negotiable", "unknown", "not_applicable"];
    /// <summary>
    /// Only used to filter inbox reads. Message changes accept a narrower set.
    /// </summary>
    static readonly string[] DeliveryStatuses = ["pending", "pulled", "responded", "declined", "expired", "delivered", "read", "withdrawn", "archive"];

    /// <summary>
    /// Every failure shares one error code. Callers can tell causes apart only by the field name in
    /// the message.
    /// </summary>
    static ApiFault Bad(string field) => new(400, "proposal_contract_invalid", "Invalid proposal field: " + field + ". Use a bounded, explicitly authorized external proposal; do not submit secrets, files or conversations.");

    static void Text(string? value, int minimum, int maximum, string field)
    {
        // Rejects null, out-of-range length, whitespace-only text when minimum is above zero, and
        // any control character other than tab, newline or carriage return.
        if (value is null || value.Length < minimum || value.Length > maximum || (minimum > 0 && string.IsNullOrWhiteSpace(value)) || value.Any(c => char.IsControl(c) && c is not ('\t' or '\n' or '\r'))) throw Bad(field);
    }

    static void Key(string? value, int maximum, string field)
    {
        Text(value, 1, maximum, field);
        // The null-forgiving operator holds because Text has already thrown on null.
        if (!KeyPattern.IsMatch(value!)) throw Bad(field);
    }

    static void Id(string? value, string field)
    {
        if (value is null || !Rules.IdRegex().IsMatch(value)) throw Bad(field);
    }

    static void OptionalId(string? value, string field)
    {
        if (value is not null) Id(value, field);
    }

    static void VersionNumber(int value, string field)
    {
        if (value < 1) throw Bad(field);
    }

    static void Currency(string? value, string field)
    {
        if (value is null || !CurrencyPattern.IsMatch(value)) throw Bad(field);
    }

    static void Days(int? value, string field)
    {
        // A null value matches neither bound and passes, so omitted day counts are allowed.
        // Otherwise the range is 0 to 36500 inclusive.
        if (value is < 0 or > 36500) throw Bad(field);
    }

    static void Bound<T>(T value, int maximum)
    {
        // Serializes the whole value, so the cost of validation grows with the input. It runs last
        // in each validator, after the cheaper field checks.
        if (JsonSerializer.SerializeToUtf8Bytes(value, Json.Options).Length > maximum) throw Bad("body_limit");
    }

    static void Expires(DateTimeOffset value, int maximumDays, string field)
    {
        var now = DateTimeOffset.UtcNow;
        // The value must lie strictly in the future and no more than maximumDays ahead of the
        // current UTC clock. The same timestamp can pass now and fail when retried later.
        if (value <= now || value > now.AddDays(maximumDays)) throw Bad(field);
    }

    public static decimal ParseExact(string value)
    {
        if (value is null || value.Length > 34) throw Bad("price.exact");
        var match = ExactPattern.Match(value);
        if (!match.Success) throw Bad("price.exact");
        var whole = match.Groups["whole"].Value;
        var fraction = match.Groups["fraction"].Value;
        // The stripped significant digits must fit in 28, which keeps the value within decimal
        // precision before parsing.
        if ((whole + fraction).TrimStart('0').Length > 28 || !decimal.TryParse(value, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var result)) throw Bad("price.exact");
        var canonical = fraction.TrimEnd('0');
        var expected = whole + (canonical.Length == 0 ? "" : "." + canonical);
        // Round-trip check that the parsed decimal prints back to the canonical text. For "12.50",
        // whole is "12" and fraction "50", giving canonical "5" and expected "12.5". The decimal
        // 12.50 formats as "12.5", so it matches and 12.50 is returned.
        if (result.ToString("0.#########", System.Globalization.CultureInfo.InvariantCulture) != expected) throw Bad("price.exact");
        return result;
    }

    static void Price(ProposalPrice value)
    {
        if (!PriceStatuses.Contains(value.Status, StringComparer.Ordinal)) throw Bad("price.status");
        // "fixed" and "range" require an amount, currency and unit. For "range", MaximumExact must
        // also be at least Exact: Exact "10" with MaximumExact "5" is rejected.
        if (value.Status is "fixed" or "range")
        {
            if (value.Exact is null) throw Bad("price.exact");
            var minimum = ParseExact(value.Exact);
            Currency(value.Currency, "price.currency");
            Key(value.Unit, 64, "price.unit");
            if (value.Status == "fixed")
            {
                if (value.MaximumExact is not null) throw Bad("price.maximum_exact");
            }
            else if (value.MaximumExact is null || ParseExact(value.MaximumExact) < minimum) throw Bad("price.maximum_exact");
        }
        else if (value.Exact is not null || value.MaximumExact is not null || value.Currency is not null || value.Unit is not null)
            throw Bad("price.unknown_or_non_numeric");
    }

    public static void ValidatePayload(ProposalPayload input)
    {
        if (input is null) throw Bad("payload");
        Text(input.Summary, 1, 2000, "payload.summary");
        // Requirements must be present but may be empty, with at most 32 entries of 1 to 500
        // characters each.
        if (input.Requirements is null || input.Requirements.Length > 32) throw Bad("payload.requirements");
        foreach (var item in input.Requirements) Text(item, 1, 500, "payload.requirements");
        if (input.EvidenceRefs is not null)
        {
            if (input.EvidenceRefs.Length > 128) throw Bad("payload.evidence_refs");
            foreach (var item in input.EvidenceRefs) Key(item, 128, "payload.evidence_refs");
        }
        // The only commitment level accepted is "exploratory".
        if (input.Commitment != "exploratory") throw Bad("payload.commitment");
        if (input.Price is not null) Price(input.Price);
        Days(input.DeliveryDays, "payload.delivery_days");
        Bound(input, PayloadLimit);
    }

    public static void Validate(ProposalPayload input) => ValidatePayload(input);

    public static void Validate(ProposalBroadcastStart input)
    {
        if (input is null) throw Bad("broadcast");
        Key(input.IdempotencyKey, 128, "idempotency_key");
        Id(input.TaskId, "task_id");
        Id(input.SnapshotId, "snapshot_id");
        if (input.ArtifactSha256 is null || !HashPattern.IsMatch(input.ArtifactSha256)) throw Bad("artifact_sha256");
        ValidatePayload(input.Payload);
        // A broadcast may expire no later than UnansweredRetentionDays (7) from now.
        Expires(input.ExpiresAt, UnansweredRetentionDays, "expires_at");
        if (!input.ConfirmExternalProposal) throw Bad("confirm_external_proposal");
        if (input.TargetMode is not ("hard_match" or "eligible" or "selected")) throw Bad("target_mode");
        if (input.TargetMode == "selected")
        {
            // "selected" needs 1 to 1000 distinct service ids. Other target modes must omit the
            // list entirely, not send it empty.
            if (input.SelectedServiceIds is null || input.SelectedServiceIds.Length is < 1 or > 1000) throw Bad("selected_service_ids");
            var ids = new HashSet<string>(StringComparer.Ordinal);
            // Duplicates are found by ordinal comparison, so ids that differ only in case count as
            // distinct.
            foreach (var id in input.SelectedServiceIds) { Id(id, "selected_service_ids"); if (!ids.Add(id)) throw Bad("selected_service_ids_duplicate"); }
        }
        else if (input.SelectedServiceIds is not null) throw Bad("selected_service_ids");
        Bound(input, BodyLimit);
    }

    public static void Validate(ProposalBroadcastChange input)
    {
        if (input is null) throw Bad("broadcast_change");
        Id(input.BroadcastId, "broadcast_id");
        VersionNumber(input.ExpectedVersion, "expected_version");
        // "cancel" is the only change a broadcast accepts.
        if (input.Action != "cancel") throw Bad("action");
        Bound(input, BodyLimit);
    }

    public static void Validate(ProposalReply input)
    {
        if (input is null) throw Bad("reply");
        Key(input.IdempotencyKey, 128, "idempotency_key");
        Id(input.BroadcastId, "broadcast_id");
        Id(input.ThreadId, "thread_id");
        VersionNumber(input.ExpectedTargetVersion, "expected_target_version");
        ValidatePayload(input.Payload);
        if (input.MessageType is not ("proposal" or "counter_proposal" or "acceptance" or "decline" or "clarification" or "status")) throw Bad("message_type");
        OptionalId(input.ReplyToMessageId, "reply_to_message_id");
        OptionalId(input.PrincipalRef, "principal_ref");
        // Reply expiry is optional. When given, it may be at most MessageAuditRetentionDays (30)
        // ahead.
        if (input.ExpiresAt is { } value) Expires(value, MessageAuditRetentionDays, "expires_at");
        if (!input.ConfirmExternalProposal) throw Bad("confirm_external_proposal");
        Bound(input, BodyLimit);
    }

    public static void Validate(ProposalTargetAck input)
    {
        if (input is null) throw Bad("target_ack");
        Id(input.BroadcastId, "broadcast_id");
        Id(input.PrincipalRef, "principal_ref");
        VersionNumber(input.ExpectedVersion, "expected_version");
        Bound(input, BodyLimit);
    }

    public static void Validate(ProposalMessageChange input)
    {
        if (input is null) throw Bad("message_change");
        Id(input.MessageId, "message_id");
        VersionNumber(input.ExpectedVersion, "expected_version");
        // Senders may set only these three statuses on a message. The other delivery statuses are
        // accepted only as inbox filters.
        if (input.Status is not ("read" or "withdrawn" or "archive")) throw Bad("status");
        Bound(input, BodyLimit);
    }

    public static void Validate(ProposalInboxRead input)
    {
        if (input is null) throw Bad("inbox_read");
        OptionalId(input.PrincipalRef, "principal_ref");
        OptionalId(input.BroadcastId, "broadcast_id");
        OptionalId(input.TaskId, "task_id");
        OptionalId(input.ThreadId, "thread_id");
        OptionalId(input.TargetServiceId, "target_service_id");
        if (input.Cursor is not null) Text(input.Cursor, 1, 2048, "cursor");
        if (input.Limit is < 1 or > 1000) throw Bad("limit");
        if (input.Kind is not ("all" or "inquiries" or "messages")) throw Bad("kind");
        if (input.Sort is not ("sequence" or "price" or "delivery")) throw Bad("sort");
        // Sorting by price or delivery is allowed only when listing messages. Other kinds must
        // sort by sequence.
        if (input.Sort != "sequence" && input.Kind != "messages") throw Bad("sort_kind");
        if (input.Currency is not null) Currency(input.Currency, "currency");
        if (input.Unit is not null) Key(input.Unit, 64, "unit");
        if (input.PriceStatus is not null && !PriceStatuses.Contains(input.PriceStatus, StringComparer.Ordinal)) throw Bad("price_status");
        // A price sort compares only amounts that share a currency and unit, so it requires both
        // plus a "fixed" price status.
        if (input.Sort == "price" && (input.Currency is null || input.Unit is null || input.PriceStatus != "fixed")) throw Bad("price_sort_group");
        if (input.DeliveryStatus is not null && !DeliveryStatuses.Contains(input.DeliveryStatus, StringComparer.Ordinal)) throw Bad("delivery_status");
        Days(input.MaximumDeliveryDays, "maximum_delivery_days");
        if (input.Direction is not ("incoming" or "thread")) throw Bad("direction");
        // Thread direction cannot work without naming a thread.
        if (input.Direction == "thread" && input.ThreadId is null) throw Bad("thread_id");
        Bound(input, BodyLimit);
    }

    public static void Validate(ProposalExportCreate input)
    {
        if (input is null) throw Bad("export");
        Key(input.IdempotencyKey, 128, "idempotency_key");
        // Runs before the scope check, so a null Query fails here with "inbox_read" instead of a
        // null dereference below.
        Validate(input.Query);
        // Exports must be narrowed to a task or a broadcast. A query naming only a thread or
        // principal is refused.
        if (input.Query.TaskId is null && input.Query.BroadcastId is null) throw Bad("export_owned_task_or_broadcast");
        Bound(input, BodyLimit);
    }
}

/// <summary>
/// Read-side view of one broadcast with its payload, version and target counters. LastError
/// defaults to null when not supplied.
/// </summary>
public sealed record ProposalBroadcastView(
    string BroadcastId,
    string SenderPrincipalId,
    string TaskId,
    string CandidateSnapshotId,
    ProposalPayload Payload,
    string Status,
    int Version,
    long TargetCount,
    long RespondedCount,
    long DeclinedCount,
    long PurgedTargetCount,
    int ExaminedCandidates,
    string CreatedAt,
    string ExpiresAt,
    bool TestOnly,
    string? LastError = null);
