/*
 * Checks untrusted research requests (task start, trace append, state change, trace read, recipe
 * save) and throws a 400 ApiFault that names the first field that fails. Each public Validate
 * checks the top-level fields, then walks nested items through shared private checkers, and calls
 * BoundedBody last. As a result, a field error is reported before a size error. Source URLs go
 * through ValidateSourceUrl, which only allows http(s) URLs with public-looking hosts and no
 * credential-like parameter names. The only shared state is the set of static readonly patterns
 * and lists, so concurrent calls do not interfere.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DaldeLio;

/// <summary>Single validation authority for untrusted intent authority references, writes and execution records.</summary>
public static class IntentResearchContract
{
    public const string Version = "pelnoro.research.v1";
    /// <summary>
    /// Validate(ResearchStart) requires an exact ordinal match with this value, so any other notice
    /// version is rejected.
    /// </summary>
    public const string SharingNoticeVersion = "pelnoro.public-facts.v1";
    /// <summary>
    /// This is a limit in bytes on the UTF-8 JSON serialization of the whole request, not on any
    /// single field.
    /// </summary>
    public const int BodyLimit = 65536;
    /// <summary>
    /// Action types are compared with StringComparer.Ordinal, so "Finding" is rejected while
    /// "finding" passes.
    /// </summary>
    static readonly string[] Actions = ["source_discovered", "source_read_reported", "evidence_submitted", "candidate_included", "candidate_excluded", "finding", "execution_reported", "checkpoint"];
    static readonly string[] Results = ["claimed_by_agent", "evidence_submitted", "unresolved", "stale"];
    /// <summary>
    /// The first character must be a letter or digit, and the rest may also use . _ : or -. For
    /// example, "run-1:a" passes and "-run" fails. Because the pattern uses \z instead of $, a
    /// trailing newline is not accepted.
    /// </summary>
    static readonly Regex KeyShape = new(@"\A[A-Za-z0-9][A-Za-z0-9._:-]*\z", RegexOptions.CultureInvariant);
    static readonly Regex HashShape = new(@"\A[a-fA-F0-9]{64}\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// The decoded parameter name must match this pattern in full, ignoring case. For example,
    /// "API-Key" matches, but "apikeys" does not. Names starting with x-amz- or x-goog- match with
    /// any suffix.
    /// </summary>
    static readonly Regex CredentialKey = new(@"\A(?:token|access_token|refresh_token|id_token|api[_-]?key|password|passwd|pwd|secret|client_secret|signature|sig|authorization|auth|cookie|session|sessionid|session_id|x-amz-.*|x-goog-.*)\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static ApiFault Bad(string field) => new(400, "research_contract_invalid", "Invalid research field: " + field + ". Submit bounded observable reports, not secrets, files or hidden reasoning.");

    static void Text(string? value, int minimum, int maximum, string field)
    {
        // A null value fails even when minimum is 0. Whitespace-only text fails only when minimum
        // is above 0. Tab, LF and CR are the only control characters allowed. Lengths count UTF-16
        // code units.
        if (value is null || value.Length < minimum || value.Length > maximum || (minimum > 0 && string.IsNullOrWhiteSpace(value)) || value.Any(c => char.IsControl(c) && c is not ('\t' or '\n' or '\r'))) throw Bad(field);
    }

    /// <summary>
    /// Null is accepted, but an empty string fails because the minimum becomes 1.
    /// </summary>
    static void OptionalText(string? value, int maximum, string field) { if (value is not null) Text(value, 1, maximum, field); }

    static void Key(string? value, int maximum, string field)
    {
        Text(value, 1, maximum, field);
        // The null-forgiving operator holds here because Text has already thrown on null.
        if (!KeyShape.IsMatch(value!)) throw Bad(field);
    }

    static void Id(string? value, string field) { if (value is null || !Rules.IdRegex().IsMatch(value)) throw Bad(field); }

    static void OptionalId(string? value, string field) { if (value is not null) Id(value, field); }

    static void Positive(int version, string field) { if (version < 1) throw Bad(field); }

    /// <summary>
    /// A null hash is accepted as absent. Any other value must be exactly 64 hex digits in either
    /// case.
    /// </summary>
    static void Hash(string? value, string field) { if (value is not null && !HashShape.IsMatch(value)) throw Bad(field); }

    static void FixedCard(string? id, int? revision, string field)
    {
        // The id and revision must be given together or both left out. For example, an id with a
        // null revision fails with the bare field name, before the id shape is checked.
        if (id is null && revision is null) return;
        if (id is null || revision is null) throw Bad(field);
        Id(id, field + ".service_id");
        Positive(revision.Value, field + ".revision");
    }

    static void References(string[]? values, string field)
    {
        // Null fails, but an empty array passes. There can be up to 128 entries, and each one must
        // be a key of up to 256 characters.
        if (values is null || values.Length > 128) throw Bad(field);
        foreach (var value in values) Key(value, 256, field);
    }

    /// <summary>
    /// This serializes the whole request with Json.Options to measure it, so the limit applies to
    /// the serialized form rather than to the raw request body.
    /// </summary>
    static void BoundedBody<T>(T value) { if (JsonSerializer.SerializeToUtf8Bytes(value, Json.Options).Length > BodyLimit) throw Bad("body_limit"); }

    static void Checkpoint(ResearchCheckpoint? point)
    {
        if (point is null) return;
        Text(point.Summary, 1, 4000, "checkpoint.summary");
        // The normalized URL that is returned is discarded, because only the check matters here.
        if (point.NextSourceUrl is not null) _ = ValidateSourceUrl(point.NextSourceUrl);
        OptionalText(point.Continuation, 2048, "checkpoint.continuation");
        OptionalId(point.LastTraceItemId, "checkpoint.last_trace_item_id");
    }

    public static void Validate(ResearchStart input)
    {
        if (input is null) throw Bad("start");
        Key(input.IdempotencyKey, 128, "idempotency_key");
        Text(input.GoalSummary, 1, 2000, "goal_summary");
        if (input.SharingMode is not ("shared_public_facts" or "private_only")) throw Bad("sharing_mode");
        if (input.SharingNoticeVersion != SharingNoticeVersion) throw Bad("sharing_notice_version");
        // Allowed ranges are 1–10000 trace items, depth 0–32, and 0–10000 reported reads.
        if (input.Budget is not null && (input.Budget.MaxTraceItems is < 1 or > 10000 || input.Budget.MaxDepth is < 0 or > 32 || input.Budget.MaxReportedReads is < 0 or > 10000)) throw Bad("budget");
        OptionalId(input.PrincipalRef, "principal_ref");
        if (input.NeedRef is not null) { Id(input.NeedRef.CardId, "need_ref.card_id"); Positive(input.NeedRef.Version, "need_ref.version"); }
        BoundedBody(input);
    }

    public static void Validate(ResearchAppend input)
    {
        if (input is null) throw Bad("append");
        Id(input.TaskId, "task_id");
        Positive(input.ExpectedVersion, "expected_version");
        // An append carries between 1 and 25 items.
        if (input.Items is null || input.Items.Length is < 1 or > 25) throw Bad("items");
        // Ordinal comparison means that "Key" and "key" count as different client keys.
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in input.Items)
        {
            if (item is null) throw Bad("items");
            Key(item.ClientKey, 128, "client_key");
            if (!keys.Add(item.ClientKey)) throw Bad("duplicate_client_key");
            if (!Actions.Contains(item.ActionType, StringComparer.Ordinal)) throw Bad("action_type");
            // Both source actions need a URL, and only source_read_reported also needs a visit
            // time.
            if (item.ActionType is "source_discovered" or "source_read_reported" && item.SourceUrl is null) throw Bad("source_url");
            if (item.ActionType == "source_read_reported" && item.VisitedAt is null) throw Bad("visited_at");
            if (item.SourceUrl is not null) _ = ValidateSourceUrl(item.SourceUrl);
            OptionalText(item.Title, 500, "title");
            OptionalId(item.ParentTraceItemId, "parent_trace_item_id");
            FixedCard(item.ServiceId, item.ServiceRevision, "service_ref");
            if (item.EvidenceRef is not null) Key(item.EvidenceRef, 256, "evidence_ref");
            OptionalText(item.SourceVersion, 256, "source_version");
            Hash(item.ContentSha256, "content_sha256");
            OptionalText(item.Locator, 2000, "locator");
            OptionalText(item.TechnicalReason, 2000, "technical_reason");
            // A visit time may be up to five minutes ahead of the server's UTC clock, to allow for
            // clock skew. Anything later fails.
            if (item.VisitedAt is { } visitedAt && visitedAt > DateTimeOffset.UtcNow.AddMinutes(5)) throw Bad("visited_at");
            if (item.ResultStatus is not null && !Results.Contains(item.ResultStatus, StringComparer.Ordinal)) throw Bad("result_status");
            if (item.PublicFact is { } fact)
            {
                // Public facts use the stricter URL rule, which requires https with no query and
                // no fragment.
                _ = ValidateSourceUrl(fact.Url, publicFact: true);
                if (fact.State is not ("accessible" or "unavailable" or "version_changed" or "unknown")) throw Bad("public_fact.state");
                OptionalText(fact.SourceVersion, 256, "public_fact.source_version");
                Hash(fact.ContentSha256, "public_fact.content_sha256");
            }
        }
        Checkpoint(input.Checkpoint);
        BoundedBody(input);
    }

    public static void Validate(ResearchChange input)
    {
        if (input is null) throw Bad("change");
        Id(input.TaskId, "task_id");
        Positive(input.ExpectedVersion, "expected_version");
        if (input.Action is not ("checkpoint" or "resume" or "cancel" or "pause" or "archive" or "partial" or "blocked" or "complete")) throw Bad("action");
        // A checkpoint action must carry a checkpoint body, while other actions may carry one
        // optionally.
        if (input.Action == "checkpoint" && input.Checkpoint is null) throw Bad("checkpoint");
        Checkpoint(input.Checkpoint);
        BoundedBody(input);
    }

    public static void Validate(ResearchRead input)
    {
        if (input is null) throw Bad("read");
        Id(input.TaskId, "task_id");
        // The cursor must be 0 or more, and the page limit must be between 1 and 1000.
        if (input.After < 0 || input.Limit is < 1 or > 1000) throw Bad("cursor_or_limit");
        BoundedBody(input);
    }

    public static void Validate(ResearchRecipeSave input)
    {
        if (input is null) throw Bad("recipe");
        Id(input.TaskId, "task_id");
        Positive(input.ExpectedTaskVersion, "expected_task_version");
        Key(input.IdempotencyKey, 128, "idempotency_key");
        Text(input.Problem, 1, 4000, "problem");
        if (input.Status is not ("candidate" or "executed" or "stale")) throw Bad("status");
        // A new recipe (null id) must send ExpectedVersion 0, and an existing recipe must send 1
        // or more.
        if (input.RecipeId is null) { if (input.ExpectedVersion != 0) throw Bad("expected_version"); }
        else { Id(input.RecipeId, "recipe_id"); Positive(input.ExpectedVersion, "expected_version"); }
        // There must be 1–32 steps. Tool versions may be empty but cannot exceed 32.
        if (input.Steps is null || input.Steps.Length is < 1 or > 32 || input.ToolVersions is null || input.ToolVersions.Length > 32) throw Bad("steps_or_tools");
        foreach (var step in input.Steps)
        {
            if (step is null) throw Bad("steps");
            Text(step.Action, 1, 2000, "step.action");
            References(step.EvidenceRefs, "step.evidence_refs");
        }
        foreach (var tool in input.ToolVersions)
        {
            if (tool is null) throw Bad("tool_versions");
            Text(tool.Name, 1, 200, "tool.name");
            Text(tool.Version, 1, 256, "tool.version");
            FixedCard(tool.ServiceId, tool.CardRevision, "tool.card_ref");
            OptionalId(tool.ProfileId, "tool.profile_id");
            // A profile reference is only allowed when a service card is also named.
            if (tool.ProfileId is not null && tool.ServiceId is null) throw Bad("tool.profile_ref");
        }
        References(input.EvidenceRefs, "evidence_refs");
        BoundedBody(input);
    }

    public static string ValidateSourceUrl(string? value, bool publicFact = false)
    {
        // The URL is rejected if it has whitespace anywhere, backslashes, embedded user info, a
        // scheme other than http or https, or a loopback host.
        if (value is null || value.Length is < 1 or > 2048 || value.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)) || value.Contains('\\') || !Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || uri.UserInfo.Length != 0 || uri.IsLoopback || uri.Port is < 1 or > 65535) throw Bad("source_url");
        if (publicFact && (uri.Scheme != Uri.UriSchemeHttps || uri.Query.Length != 0 || uri.Fragment.Length != 0)) throw Bad("public_fact.url");
        // IdnHost gives the punycode form. Brackets are stripped from IPv6 literals, and a
        // trailing dot is removed, so "example.com." is checked as "example.com".
        var host = uri.IdnHost.Trim('[', ']').TrimEnd('.');
        // A '%' in the host, such as an IPv6 zone id, is refused.
        if (host.Length == 0 || host.Contains('%')) throw Bad("source_url.host");
        if (IPAddress.TryParse(host, out var address))
        {
            if (!PublicSourceReader.IsPublicAddress(address)) throw Bad("source_url.address");
        }
        else if (uri.HostNameType != UriHostNameType.Dns || !host.Contains('.') || new[] { "localhost", "local", "localdomain", "internal", "lan", "home", "corp" }.Any(suffix => host.Equals(suffix, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase))) throw Bad("source_url.host");
        try
        {
            // The whole URI is decoded so that escaped control characters such as %0A are caught.
            // Malformed escapes fall to the catch below.
            if (Uri.UnescapeDataString(uri.AbsoluteUri).Any(char.IsControl)) throw Bad("source_url");
            foreach (var segment in new[] { uri.Query.TrimStart('?'), uri.Fragment.TrimStart('#') })
                foreach (var pair in segment.Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    // Only the part before the first '=' is decoded and tested. So "?Token=x"
                    // fails, while "?tokens=x" and "?q=token" pass. Fragment pairs are tested the
                    // same way.
                    var decoded = Uri.UnescapeDataString(pair.Split('=', 2)[0]);
                    if (CredentialKey.IsMatch(decoded)) throw Bad("source_url.credentials");
                }
        }
        catch (UriFormatException) { throw Bad("source_url"); }
        // Callers receive the normalized absolute form, not the original input string.
        return uri.AbsoluteUri;
    }
}

/// <summary>
/// The defaults (status "candidate", no recipe id, ExpectedVersion 0) satisfy the new-recipe
/// version rule in Validate(ResearchRecipeSave) without extra arguments.
/// </summary>
public sealed record ResearchRecipeSave(string TaskId, int ExpectedTaskVersion, string IdempotencyKey, string Problem, ResearchRecipeStep[] Steps, ResearchToolVersion[] ToolVersions, string[] EvidenceRefs, string Status = "candidate", string? RecipeId = null, int ExpectedVersion = 0);
