/*
 * Serves a line-delimited JSON-RPC 2.0 loop over a pair of streams: each input line is read by
 * LineReader, checked as strict UTF-8, parsed into a JsonDocument and handed to HandleAsync, and
 * any non-null response is written back as one JSON line and flushed. Blank, oversized, non-UTF-8
 * or malformed lines become a -32700 "Parse error" with a null id. The Business table plus the two
 * local capability entries in Tools feed Describe, which derives each tool's input schema from its
 * required field names. ToolData, ToolError and SiteErrorCode shape tool results, and Result and
 * Error build the JSON-RPC envelopes.
 */
using System.Text;
using System.Text.Json;

namespace CalbeNix.Node;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed partial class LocalStdioMcpServer(LocalAccountVault vault, LocalCapabilityGate gate, LocalSiteTransport transport)
{
    /// <summary>
    /// Maximum bytes kept for one input line, excluding the newline; longer lines are drained and
    /// reported as parse errors.
    /// </summary>
    private const int LineLimit = 98304;
    private static readonly string[] Versions = ["2025-11-25", "2025-06-18", "2025-03-26", "2024-11-05"];
    /// <summary>
    /// Throws on invalid bytes, so the GetCharCount call in RunAsync rejects malformed UTF-8 before
    /// parsing.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// A parsed empty JSON object, {}.
    /// </summary>
    private static readonly JsonElement Empty = JsonSerializer.SerializeToElement(new { });
    /// <summary>
    /// Maps the snake_case form of every LocalAccountTool name to its value, e.g. a member named
    /// ListMyCards becomes "list_my_cards"; lookups are case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, LocalAccountTool> Remote = Enum.GetValues<LocalAccountTool>().ToDictionary(
        tool => JsonNamingPolicy.SnakeCaseLower.ConvertName(tool.ToString()), StringComparer.Ordinal);
    /// <summary>
    /// Tool name to description and required argument names; the names also decide argument types
    /// in Describe.
    /// </summary>
    private static readonly Dictionary<string, (string Description, string[] Required)> Business = new(StringComparer.Ordinal)
    {
        ["search_services"] = ("Search the public PELNORO directory or filter for instant read-only trials.", []),
        ["get_service"] = ("Read a public service and its invocation contract.", ["service_id"]),
        ["list_my_cards"] = ("List the signed account's own capability or need cards. Defaults to capability cards.", []),
        ["create_candidate_snapshot"] = ("Create a signed private candidate snapshot.", ["idempotency_key"]),
        ["send_proposal_inquiry"] = ("Send a signed exploratory inquiry with explicit confirmation.", ["idempotency_key", "summary", "confirm_external_proposal"]),
        ["list_sent_inquiries"] = ("Read the authenticated account's sent inquiries.", []),
        ["read_proposal_inbox"] = ("Read the authenticated account's own proposal mailbox.", []),
        ["reply_proposal"] = ("Send a signed exploratory reply with explicit confirmation.", ["idempotency_key", "broadcast_id", "thread_id", "expected_target_version", "message_type", "summary", "confirm_external_proposal"]),
        ["ack_proposal_item"] = ("Acknowledge or change an authorized proposal item.", ["action"]),
        ["export_proposal_replies"] = ("Request a private export of authorized proposal replies.", ["idempotency_key", "query"]),
        ["record_proposal_outcome"] = ("Record a signed outcome for an authorized proposal thread.", ["idempotency_key", "broadcast_id", "thread_id", "service_id", "outcome_kind", "summary", "confirm_external_proposal"]),
        ["start_task"] = ("Start a provider-approved read-only task with the service's input schema.", ["service_id", "request_id"]),
        ["get_task_status"] = ("Read the authenticated buyer's task status.", ["task_id"]),
        ["collect_task_result"] = ("Collect the authenticated buyer's private task result.", ["task_id"])
    };

    private bool negotiated;
    private bool initialized;

    internal async Task RunAsync(Stream input, Stream output, CancellationToken stop)
    {
        LineReader lines = new(input);
        while (true)
        {
            // A null result means end of input with nothing buffered, which ends the loop; an
            // empty array stands for a blank or oversized line.
            byte[]? raw = await lines.NextAsync(stop);
            if (raw is null)
            {
                return;
            }
            object? response;
            try
            {
                if (raw.Length == 0)
                {
                    response = Error(null, -32700, "Parse error");
                }
                else
                {
                    // Only run for its exception: invalid UTF-8 raises DecoderFallbackException,
                    // caught below as a parse error.
                    _ = Utf8.GetCharCount(raw);
                    using JsonDocument document = JsonDocument.Parse(raw, new JsonDocumentOptions { MaxDepth = 24, AllowDuplicateProperties = false });
                    response = await HandleAsync(document.RootElement, stop);
                }
            }
            catch (Exception exception) when (exception is JsonException or DecoderFallbackException)
            {
                response = Error(null, -32700, "Parse error");
            }
            // A null response writes nothing for this line.
            if (response is null)
            {
                continue;
            }
            await output.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(response), stop);
            await output.WriteAsync("\n"u8.ToArray(), stop);
            await output.FlushAsync(stop);
        }
    }

    private static object[] Tools()
    {
        List<object> tools = Business.Select(x => Describe(x.Key, x.Value.Description, x.Value.Required)).ToList();
        tools.Add(Describe("propose_local_capability", "Submit a fixed local capability for owner review. A proposal cannot approve or enable itself.", ["slot_kind", "action_name", "read_only"]));
        tools.Add(Describe("list_local_capabilities", "Read local capability proposals and their approval states.", []));
        return [.. tools];
    }

    private static object Describe(string name, string description, string[] required)
    {
        Dictionary<string, object> properties = [];
        foreach (string field in required)
        {
            // Type rule by name: confirm_* and read_only are boolean, query is object, *_version
            // is integer, anything else is string; e.g. reply_proposal gets
            // expected_target_version as integer and confirm_external_proposal as boolean.
            properties[field] = field.StartsWith("confirm_", StringComparison.Ordinal) || field == "read_only"
                ? new { type = "boolean" } : field == "query" ? new { type = "object" }
                : field.EndsWith("_version", StringComparison.Ordinal) ? new { type = "integer" } : new { type = "string" };
        }
        if (name == "start_task")
        {
            properties["input_json"] = new { type = "object" };
        }
        if (name == "search_services")
        {
            properties["has_instant_trial"] = new { type = "boolean" };
        }
        if (name == "list_my_cards")
        {
            properties["card_type"] = new { type = "string", @enum = new[] { "capability", "need" }, @default = "capability" };
            properties["after"] = new { type = "string", minLength = 2, maxLength = 64 };
            properties["limit"] = new { type = "integer", minimum = 1, maximum = 100, @default = 20 };
            // list_my_cards returns here so its schema alone carries additionalProperties false,
            // rejecting any argument not listed.
            return new { name, description, inputSchema = new { type = "object", properties, required, additionalProperties = false } };
        }
        if (name == "propose_local_capability")
        {
            // These and the fields below are optional extras; only slot_kind, action_name and
            // read_only are required.
            foreach (string field in new[] { "card_id", "title", "description", "target_url", "buyer_account_id" })
            {
                properties[field] = new { type = "string" };
            }
            properties["http_method"] = new { type = "string", @enum = new[] { "GET", "POST" }, @default = "GET" };
            properties["trial_summary"] = new { type = "string", maxLength = 240 };
            properties["input_schema"] = new { type = "object" };
            foreach (string integer in new[] { "max_calls", "timeout_seconds", "task_ttl_seconds" })
            {
                properties[integer] = new { type = "integer" };
            }
        }
        return new { name, description, inputSchema = new { type = "object", properties, required } };
    }

    /// <summary>
    /// Succeeds only for an object whose key holds a non-empty JSON string; on any failure text
    /// stays "".
    /// </summary>
    private static bool TryString(JsonElement value, string key, out string text)
    {
        text = "";
        if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(key, out JsonElement property)
            || property.ValueKind != JsonValueKind.String || property.GetString() is not { Length: > 0 } found)
        {
            return false;
        }
        text = found;
        return true;
    }

    private static object ToolData(object value)
    {
        // The same serialized value fills both the text block, as raw JSON, and structuredContent.
        JsonElement data = JsonSerializer.SerializeToElement(value, NodeJson.Options);
        return new { content = new[] { new { type = "text", text = data.GetRawText() } }, structuredContent = data, isError = false };
    }

    private static object ToolError(string code, int status)
        => new { content = new[] { new { type = "text", text = code } }, structuredContent = new { error = code, status }, isError = true };

    /// <summary>
    /// Accepts either a string "error" or an object "error" with a string "code".
    /// </summary>
    private static string SiteErrorCode(JsonElement value)
    {
        string? found = null;
        if (value.ValueKind == JsonValueKind.Object && value.TryGetProperty("error", out JsonElement error))
        {
            if (error.ValueKind == JsonValueKind.String)
            {
                found = error.GetString();
            }
            else if (error.ValueKind == JsonValueKind.Object && error.TryGetProperty("code", out JsonElement code)
                     && code.ValueKind == JsonValueKind.String)
            {
                found = code.GetString();
            }
        }

        // Keeps the site's code only if it is 1 to 80 characters of lowercase ASCII letters,
        // digits or underscores; e.g. "rate_limited" passes, while "Bad Request" or a missing
        // error becomes "local_site_request_rejected".
        return found is { Length: > 0 and <= 80 }
            && found.All(character => char.IsAsciiLetterLower(character) || char.IsAsciiDigit(character) || character == '_')
            ? found!
            : "local_site_request_rejected";
    }

    private static object Result(JsonElement? id, object result)
        => new { jsonrpc = "2.0", id, result };

    private static object Error(JsonElement? id, int code, string message)
        => new { jsonrpc = "2.0", id, error = new { code, message } };

    /// <summary>
    /// Buffers reads in 4096-byte chunks; offset and count persist between calls, so bytes after
    /// one newline stay queued for the next line.
    /// </summary>
    private sealed class LineReader(Stream stream)
    {
        private readonly byte[] chunk = new byte[4096];
        private int offset;
        private int count;

        internal async Task<byte[]?> NextAsync(CancellationToken stop)
        {
            using MemoryStream line = new();
            bool overflow = false;
            while (true)
            {
                if (offset == count)
                {
                    count = await stream.ReadAsync(chunk, stop);
                    offset = 0;
                    if (count == 0)
                    {
                        // At end of stream a partial final line without a newline is still
                        // returned, and an overflowed one yields an empty array.
                        return overflow ? [] : line.Length == 0 ? null : line.ToArray();
                    }
                }
                // Searches only the unread part of the chunk for the next newline.
                int newline = Array.IndexOf(chunk, (byte)'\n', offset, count - offset);
                int end = newline < 0 ? count : newline;
                // Appends while the running total stays within LineLimit; once it would exceed it,
                // overflow stays set and later segments of the line are skipped but still
                // consumed.
                if (!overflow && line.Length + end - offset <= LineLimit)
                {
                    line.Write(chunk, offset, end - offset);
                }
                else
                {
                    overflow = true;
                }
                offset = end;
                if (newline >= 0)
                {
                    // Steps past the newline so it is not part of this line or the next; a
                    // preceding carriage return stays in the line.
                    offset++;
                    return overflow ? [] : line.ToArray();
                }
            }
        }
    }
}
