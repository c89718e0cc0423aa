/*
 * Checks and canonicalises resolve queries, rebuilds them as continuation URLs, and splits a
 * serialized task answer into hash-pinned text pages. Validate runs each condition through
 * Normalize before the contract checks, so callers always see lower-case, aliased values. BodyPage
 * calls Url so that each next-page link repeats the same task, candidate page and snapshot, and
 * adds the read offset and body hash.
 */
using System.Text.Json.Nodes;

namespace DaldeLio;

/// <summary>
/// Deterministic agent answer.
/// </summary>
public static class TaskAnswer
{
    /// <summary>Explicit unknown RecipePolicy.</summary>
    public static RecipePolicy UnknownPolicy => new(null, null, null, null, null, null, null, null, null, null, null);
    /// <summary>DeepCard has closed enums; these public aliases belong to the recipe layer.</summary>
    public static DeepCondition Normalize(DeepCondition c)
    {
        // A null condition, or one with no value, is returned unchanged.
        if (c?.Value is null) return c!;
        string v = c.Value.Trim().ToLowerInvariant();
        // For example, key "operation" with " Extract Tables " is trimmed and lower-cased to
        // "extract tables", then mapped to "extract_tables". Keys not listed here are only trimmed
        // and lower-cased.
        v = c.Key switch
        {
            "operation" => v is "文字识别" or "optical character recognition" ? "ocr"
                : v is "表格提取" or "extract tables" ? "extract_tables" : v is "文档转换" ? "convert_document" : v,
            "input_format" or "output_format" => v is "excel" ? "xlsx" : v,
            "invocation_mode" => v is "命令行" ? "cli" : v,
            _ => v
        };
        return c with { Value = v };
    }
    public static DeepQuery Validate(DeepQuery q)
    {
        // An image task gets the image_delivery operation in its All conditions. Distinct keeps a
        // single copy if an equal condition is already there.
        if (q.Task?.Image is not null && q.All is not null) q = q with { All = q.All.Append(new DeepCondition("operation", "image_delivery")).Distinct().ToArray() };
        var normalized = q with
        {
            All = q.All?.Select(Normalize).ToArray(),
            Any = q.Any?.Select(Normalize).ToArray(),
            Q = string.IsNullOrWhiteSpace(q.Q) ? null : q.Q.Trim()
        };
        // The contract check sees the normalized query, so aliases have already been mapped to
        // their canonical values.
        DeepCardContract.Query(normalized);
        q = normalized;
        if (q.Q is { Length: > 200 } || q.Q?.Any(char.IsControl) == true) throw new ApiFault(400, "invalid_task_query", "Public search q must be bounded text.");
        // Because && binds tighter than ||, this rejects any of these: a malformed profile id, an
        // offset outside 0 to 1,000,000, a positive offset with no snapshot, or a snapshot that is
        // not exactly 64 hex characters.
        if (q.ProfileId is not null && !Rules.IdRegex().IsMatch(q.ProfileId) || q.Offset is < 0 or > 1_000_000 || (q.Offset > 0 && q.Snapshot is null) || (q.Snapshot is not null && (q.Snapshot.Length != 64 || !q.Snapshot.All(Uri.IsHexDigit)))) throw new ApiFault(400, "invalid_task_query", "Invalid profile, offset or required snapshot.");
        if (q.Task is { } t)
        {
            if (t.KnownUrls is { } known)
            {
                if (known.Length > 8 || known.Any(u => u is null)) throw new ApiFault(400, "invalid_task_query", "Use at most eight explicit public source URL hints.");
                // Sorting the deduplicated public URLs gives the same query for the same hints in
                // any order. An empty result becomes null.
                var urls = known.Select(CatalogStore.PublicUrl).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
                t = t with { KnownUrls = urls.Length == 0 ? null : urls };
                q = q with { Task = t };
            }
            // Fixed exclusions are current-request, same-service alternative attempts only. The recipe layer persists no session block state.
            if (t.Excluded is { } exclusions)
            {
                if (exclusions.Length > 8) throw new ApiFault(400, "invalid_task_query", "Use at most eight current-request fixed exclusions, matching the bounded recipe alternative contract.");
                foreach (var r in exclusions) RecipeContract.Reference(r);
                // Duplicates are dropped and all six reference fields set the order, so equal
                // exclusion sets always give one canonical array.
                var distinct = exclusions.Distinct().OrderBy(r => r.CardId, StringComparer.Ordinal).ThenBy(r => r.CardVersion).ThenBy(r => r.ProfileId, StringComparer.Ordinal)
                    .ThenBy(r => r.ComponentVersion, StringComparer.Ordinal).ThenBy(r => r.RecipeId, StringComparer.Ordinal).ThenBy(r => r.RecipeRevision).ToArray();
                q = q with { Task = t with { Excluded = distinct.Length == 0 ? null : distinct } };
            }
            if (t.Image is not null) ImageDeliveryContract.Validate(t.Image);
            RecipeContract.Policy(t.Policy); if (t.Input is not null) RecipeContract.Io(t.Input); if (t.Output is not null) RecipeContract.Io(t.Output);
        }
        else if (q.Offset > 0 || q.Snapshot is not null || q.ProfileId is not null) throw new ApiFault(400, "invalid_task_query", "Task constraints required for task continuation/profile.");
        return q;
    }
    /// <summary>
    /// The result repeats the query with the given offset and snapshot. All, Any and Task are sent
    /// as escaped JSON, and optional parameters appear only when set.
    /// </summary>
    public static string Url(DeepQuery q, string snapshot, int offset)
    {
        DeepQuery continued = q with { Offset = offset, Snapshot = snapshot };
        return "/api/v1/resolve?all=" + Uri.EscapeDataString(Json.String(continued.All))
            + "&any=" + Uri.EscapeDataString(Json.String(continued.Any)) + "&task=" + Uri.EscapeDataString(Json.String(continued.Task)) + "&limit=" + q.Limit
            + "&offset=" + offset + "&snapshot=" + snapshot + (q.Q is null ? "" : "&q=" + Uri.EscapeDataString(q.Q)) + (q.CardId is null ? "" : "&card_id=" + Uri.EscapeDataString(q.CardId))
            + (q.CardVersion is null ? "" : "&card_version=" + q.CardVersion) + (q.ProfileId is null ? "" : "&profile_id=" + Uri.EscapeDataString(q.ProfileId));
    }

    /// <summary>
    /// Serializes the answer, hashes its UTF-8 bytes with SHA-256, and returns up to 4096 UTF-16
    /// characters starting at offset.
    /// </summary>
    public static JsonObject BodyPage(TaskAnswerResult answer, int offset = 0, string? expectedHash = null)
    {
        string body = Json.String(answer);
        string hash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(body)));
        // A nonzero offset needs the hash from an earlier page. The hash is compared without
        // regard to case, and a changed answer body yields 409.
        if (offset is < 0 || offset >= body.Length || offset > 0 && expectedHash is null || expectedHash is not null && !string.Equals(hash, expectedHash, StringComparison.OrdinalIgnoreCase)) throw new ApiFault(409, "answer_body_changed", "Continuation needs the same task, candidate page, snapshot and body hash.");
        // Starting on a low surrogate would cut a surrogate pair in half.
        if (char.IsLowSurrogate(body[offset])) throw new ApiFault(400, "invalid_read_offset", "Offset splits Unicode.");
        int take = Math.Min(4096, body.Length - offset);
        // For example, with a 5000-character body and offset 0, take is 4096. If character 4095 is
        // a high surrogate, take drops to 4095 and the next page starts at the whole pair.
        if (offset + take < body.Length && char.IsHighSurrogate(body[offset + take - 1])) take--;
        // Null marks the last page.
        int? next = offset + take >= body.Length ? null : offset + take;
        // The continuation keeps the candidate-page offset in the query and passes the body
        // position separately as read_offset.
        return System.Text.Json.JsonSerializer.SerializeToNode(new
        {
            schema = "pelnoro.task-answer-page.v1",
            task_answer_snapshot = answer.Snapshot,
            body_sha256 = hash,
            format = "json_text_fragment",
            read_offset = offset,
            body_length = body.Length,
            body_fragment_length = take,
            has_more = next.HasValue,
            next_read_offset = next,
            continuation = next is { } n ? Url(answer.Query, answer.Snapshot, answer.Query.Offset) + "&read_offset=" + n + "&body_sha256=" + hash : null,
            body_fragment = body[offset..(offset + take)],
            authority_note = "Explicit full JSON fragment, never a summary; continue identical task/candidate-page/snapshot/hash."
        }, Json.Options)!.AsObject();
    }
}
