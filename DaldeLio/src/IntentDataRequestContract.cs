/*
 * Defines the response shapes for private data correction and deletion requests and the checks on
 * input for creating, reading, paging and resolving them. Every check reports failure through one
 * 400 fault that names the offending field. Field checks run before the whole body is measured.
 * The resolution checks also require the outcome to fit the description limit once combined with
 * the no-effect prefix.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace DaldeLio;

public sealed record IntentDataRequestReceipt(
    string RequestId,
    string ObjectKind,
    string ObjectId,
    string Action,
    string Status,
    int Version,
    int TargetVersion,
    string Description,
    string Outcome,
    string CreatedAt,
    string UpdatedAt,
    bool TestOnly);

public sealed record IntentDataRequestPage(
    IntentDataRequestReceipt[] Items,
    long Total,
    string? NextAfter,
    bool End,
    bool TestOnly);

public sealed record IntentDataRequestOperatorPreview(
    IntentDataRequestReceipt Request,
    string? OwnerAccountId,
    string? OwnerPrincipalId,
    int? CurrentTargetVersion,
    bool TargetAvailable,
    bool TargetVersionMatches,
    string Effect,
    string Notice);

public static class IntentDataRequestContract
{
    public const string Version = "pelnoro.intent-data-request.v1";
    public const int BodyLimit = 8 * 1024;
    public const int MaximumDescription = 1000;
    public const int MaximumPageSize = 50;
    public const string ReceivedOutcome = "Request received only. No data was corrected, erased or removed from backups.";
    public const string NoEffectOutcomePrefix = "No target data was corrected or erased. Maintenance response only: ";
    public const string Notice = "Private request text is visible only to its owner and necessary local maintenance. Do not include passwords, keys, identity documents, attachments or private file contents. Pending does not mean deletion or correction completed.";

    /// <summary>
    /// The message names the field but never echoes the submitted value, so rejected input is not
    /// reflected back.
    /// </summary>
    private static ApiFault Invalid(string field) => new(
        400,
        "intent_data_request_invalid",
        $"Invalid private data request field: {field}. Use only an owned target and a short description; do not submit secrets or attachments.");

    internal static void Id(string? value, string field)
    {
        // Null fails here too, so callers need no separate null check before using the value as an
        // id.
        if (value is null || !Rules.IdRegex().IsMatch(value))
        {
            throw Invalid(field);
        }
    }

    private static void Text(string? value, string field)
    {
        // Length is counted in UTF-16 chars, not bytes. Newline, carriage return and tab are
        // allowed, but any other control character fails. Null fails, while an empty string passes
        // this check.
        if (value is null || value.Length > MaximumDescription || value.Any(c =>
            char.IsControl(c) && c is not '\n' and not '\r' and not '\t'))
        {
            throw Invalid(field);
        }
    }

    public static void Validate(IntentDataRequestCreate? input)
    {
        if (input is null)
        {
            throw Invalid("request");
        }

        if (input.IdempotencyKey is null)
        {
            throw Invalid("idempotency_key");
        }

        DirectoryPublications.ValidateKey(input.IdempotencyKey);
        if (input.ObjectKind is not "card" and not "research_task" and not "account")
        {
            throw Invalid("object_kind");
        }

        // Only an account request may omit object_id. For kind "account" with a null id the check
        // is skipped, but an account request that does send an id must still match the id pattern.
        if (input.ObjectKind != "account" || input.ObjectId is not null)
        {
            Id(input.ObjectId, "object_id");
        }

        if (input.Action is not "delete" and not "correct")
        {
            throw Invalid("action");
        }

        if (input.ExpectedVersion < 1)
        {
            throw Invalid("expected_version");
        }

        Text(input.Description, "description");
        // The whole input is serialized with the shared options and measured in UTF-8 bytes. A
        // description within 1000 chars can still exceed 8192 bytes once multibyte characters and
        // the other fields are counted.
        if (JsonSerializer.SerializeToUtf8Bytes(input, Json.Options).Length > BodyLimit)
        {
            throw Invalid("body_limit");
        }
    }

    public static void Validate(IntentDataRequestRead? input)
    {
        if (input is null)
        {
            throw Invalid("request");
        }

        Id(input.RequestId, "request_id");
    }

    public static void ValidatePage(string? after, int limit)
    {
        if (after is not null)
        {
            // A null cursor means start from the first page.
            Id(after, "after");
        }

        // Accepts 1 through 50 inclusive, so zero or a negative limit is rejected rather than
        // clamped.
        if (limit is < 1 or > MaximumPageSize)
        {
            throw Invalid("limit");
        }
    }

    internal static void ValidateResolution(string requestId, int expectedVersion, string status, string outcome)
    {
        Id(requestId, "request_id");
        // Accepts 1 through int.MaxValue − 1, and int.MaxValue itself is rejected.
        if (expectedVersion is < 1 or int.MaxValue)
        {
            throw Invalid("expected_version");
        }

        // Only these two statuses can be set through this path.
        if (status is not "needs_info" and not "rejected")
        {
            throw Invalid("status");
        }

        Text(outcome, "outcome");
        // Text has already rejected null, so this adds the rejection of empty or whitespace-only
        // outcomes. It also requires the outcome to fit within 1000 chars minus the prefix length.
        if (string.IsNullOrWhiteSpace(outcome) ||
            NoEffectOutcomePrefix.Length + outcome.Length > MaximumDescription)
        {
            throw Invalid("outcome");
        }
    }
}
