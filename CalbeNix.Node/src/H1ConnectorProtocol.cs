/*
 * Validates connector traffic and derives the values the connector uses to connect: it normalizes
 * the site origin, builds the WebSocket URI and computes reconnect backoff. It also parses two
 * dispatch shapes strictly. For CSV dispatches, ParseDispatch checks the exact key set and then
 * hands the record to Input. Input decodes the base64, requires a canonical round trip and a
 * matching SHA-256 digest, splits records with ReadSingleColumn, and re-encodes the data rows as
 * JSON objects for AggregateServiceDefinition.ValidateInput. Every validation rejection raised
 * here is a NodeFault built by Fault with status 422.
 */
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalbeNix.Fixture;

namespace CalbeNix.Node;

/// <summary>Bounded, deterministic transport primitives for the approved connector scope.</summary>
public static class H1ConnectorProtocol
{
    /// <summary>
    /// Bounds both the decoded CSV bytes and the re-encoded JSON produced by Input.
    /// </summary>
    public const int MaximumInputBytes = 8 * 1024;
    public const int MaximumOutputBytes = 16 * 1024;
    public const int MaximumMessageBytes = 32 * 1024;
    internal const int MaximumLocalReadonlyMessageBytes = 96 * 1024;
    public const string WebSocketPath = "/api/v1/node-connector/ws";
    public static readonly TimeSpan Heartbeat = TimeSpan.FromSeconds(27);

    public static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    /// <summary>
    /// Accepts exactly 43 characters from ASCII letters, digits, '-' and '_'. A null value fails
    /// the pattern.
    /// </summary>
    public static bool Token(string? value) => value is { Length: 43 } && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// Uses the same alphabet as Token, with a length from 8 to 128 inclusive.
    /// </summary>
    public static bool TaskId(string? value) => value is { Length: >= 8 and <= 128 } && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>Normalize exactly to the production site origin.</summary>
    public static Uri SiteOrigin(string? value, bool isolatedDevelopment)
    {
        // The origin must be absolute https, with no user info, query or fragment, and a path of
        // exactly "/". In isolated development the host must be localhost on any port. Otherwise
        // the authority must match the fixed production authority exactly, so a non-default port
        // fails.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var origin) || origin.Scheme != "https" || origin.UserInfo.Length > 0 || origin.AbsolutePath != "/" || origin.Query.Length > 0 || origin.Fragment.Length > 0 || (isolatedDevelopment ? origin.Host != "localhost" : origin.GetLeftPart(UriPartial.Authority) != "https://service-site.example"))
        {
            throw Fault("connector_origin_invalid");
        }
        // Keeps only scheme, host and port, so the result carries no path beyond the root.
        return new(origin.GetLeftPart(UriPartial.Authority));
    }

    /// <summary>
    /// Replaces the scheme with wss and the path with the fixed endpoint; host and port come from
    /// site.
    /// </summary>
    public static Uri WebSocketUri(Uri site) => new UriBuilder(site) { Scheme = "wss", Path = WebSocketPath }.Uri;
    /// <summary>
    /// Failures are clamped to 0..5, so 2^failures is 1, 2, 4, 8, 16 or 32 and is then capped at
    /// 30. For example, 3 failures with jitter 0.25 gives 8.25 s, and 10 failures with jitter 2
    /// gives 30 + 1 = 31 s.
    /// </summary>
    public static TimeSpan ReconnectDelay(int failures, double jitter) => TimeSpan.FromSeconds(Math.Min(30, Math.Pow(2, Math.Clamp(failures, 0, 5))) + Math.Clamp(jitter, 0, 1));

    /// <summary>Reject field, count, duplicate, and digest discrepancies.</summary>
    public static H1Dispatch ParseDispatch(JsonElement value)
    {
        // Runs before any property lookup so that repeated keys fail as JsonException rather than
        // being read.
        NodeJson.CheckDuplicates(value, static () => new JsonException());
        var names = value.EnumerateObject().Select(static p => p.Name).ToArray();
        // Sorting the names makes the check order-independent; together with the count, it
        // requires exactly these five keys.
        if (names.Length != 5 || !names.Order().SequenceEqual(["csv_base64", "header", "input_sha256", "task_id", "type"]))
        {
            throw Fault("connector_dispatch_invalid");
        }
        // A JSON null yields null here, which Input then rejects; a non-string value throws from
        // GetString.
        var dispatch = new H1Dispatch(value.GetProperty("task_id").GetString()!, value.GetProperty("header").GetString()!, value.GetProperty("csv_base64").GetString()!, value.GetProperty("input_sha256").GetString()!);
        // Called only for its validation; the re-encoded rows it returns are discarded here.
        Input(dispatch);
        return dispatch;
    }

    /// <summary>Reject any upscale dispatch field or value outside the closed scope.</summary>
    public static H2UpscaleDispatch ParseUpscaleDispatch(JsonElement value)
    {
        NodeJson.CheckDuplicates(value, static () => new JsonException());
        // Sorted equality against nine fixed names already pins the key count, because duplicates
        // were excluded above.
        if (!value.EnumerateObject().Select(static p => p.Name).Order().SequenceEqual(["capability_kind", "input_bytes", "input_media_type", "input_sha256", "output_format", "quality_mode", "scale", "task_id", "type"]))
        {
            throw Fault("connector_dispatch_invalid");
        }
        // GetInt32 throws for non-integral or out-of-range numbers before any value check runs.
        var dispatch = new H2UpscaleDispatch(value.GetProperty("task_id").GetString()!, value.GetProperty("input_sha256").GetString()!, value.GetProperty("input_media_type").GetString()!, value.GetProperty("input_bytes").GetInt32(), value.GetProperty("scale").GetInt32(), value.GetProperty("output_format").GetString()!, value.GetProperty("quality_mode").GetString()!);
        // Each field must fall in a closed set. The digest must be 64 lowercase hex characters and
        // the declared size must be 1 to 2,097,152 bytes.
        var ok =
            value.GetProperty("type").GetString() == "dispatch" &&
            value.GetProperty("capability_kind").GetString() == "image_upscale" &&
            TaskId(dispatch.TaskId) &&
            dispatch.InputSha256 is { Length: 64 } &&
            dispatch.InputSha256.All(char.IsAsciiHexDigitLower) &&
            dispatch.InputMediaType is "image/png" or "image/jpeg" &&
            dispatch.InputBytes is >= 1 and <= 2097152 &&
            dispatch.Scale is 2 or 4 &&
            dispatch.OutputFormat is "png" or "jpeg" &&
            dispatch.QualityMode is "standard" or "tta";
        return ok ? dispatch : throw Fault("connector_dispatch_invalid");
    }

    /// <summary>Validate base64, digest, single-column source rules, and up to 1,000 data rows.</summary>
    public static byte[] Input(H1Dispatch value)
    {
        // 10,924 is the base64 length of 8,192 bytes (ceil(8192/3) = 2731 groups × 4), so
        // oversized text is refused before decoding.
        if (!TaskId(value.TaskId) || value.Header is not { Length: >= 1 and <= 64 } || value.Header.Any(char.IsControl) || value.CsvBase64 is null || value.CsvBase64.Length > 10_924)
        {
            throw Fault("connector_input_invalid");
        }
        byte[] bytes;
        try { bytes = Convert.FromBase64String(value.CsvBase64); }
        catch (FormatException) { throw Fault("connector_input_invalid"); }
        // Re-encoding must reproduce the exact text, which rejects non-canonical base64. Hash
        // emits lowercase hex, so an uppercase digest fails as a mismatch.
        if (bytes.Length is < 1 or > MaximumInputBytes || Convert.ToBase64String(bytes) != value.CsvBase64 || Hash(bytes) != value.InputSha256)
        {
            throw Fault("connector_input_digest_mismatch");
        }
        try
        {
            var rows = ReadSingleColumn(bytes);
            // Requires a header plus 1 to 1,000 data rows, and the first record must equal Header
            // exactly.
            if (rows.Count is < 2 or > 1001 || rows[0] != value.Header)
            {
                throw Fault("connector_input_invalid");
            }
            // Each cell becomes one object keyed by the header; for example, header "name" with
            // rows "a" and "b" gives [{"name":"a"},{"name":"b"}]. Escaping can make this larger
            // than the CSV, hence the second size check.
            var reencoded = JsonSerializer.SerializeToUtf8Bytes(rows.Skip(1).Select(cell => new Dictionary<string, string> { [value.Header] = cell }));
            if (reencoded.Length > MaximumInputBytes)
            {
                throw Fault("connector_input_limit");
            }
            // Validates against a single-column definition; a FixtureTableException from here or
            // from the parsing above surfaces as connector_input_invalid.
            AggregateServiceDefinition.ValidateInput(reencoded, new([value.Header], "reject"));
            return reencoded;
        }
        catch (FixtureTableException) { throw Fault("connector_input_invalid"); }
    }

    /// <summary>Strictly read CRLF/LF records with only the quote as the explicit cell escape.</summary>
    private static List<string> ReadSingleColumn(byte[] csv)
    {
        string text;
        // The decoder throws on malformed bytes instead of substituting characters. A leading BOM
        // survives decoding as U+FEFF, so it is rejected explicitly.
        try { text = new UTF8Encoding(false, true).GetString(csv); }
        catch (DecoderFallbackException) { throw Fault("connector_input_invalid"); }
        if (text.StartsWith('\uFEFF'))
        {
            throw Fault("connector_input_invalid");
        }

        var rows = new List<string>();
        var index = 0;
        // Each iteration consumes one cell and its terminator. A final record needs no terminator,
        // so "h\nx\n" yields two rows, while "h\n\nx" yields "h", "" and "x".
        while (index < text.Length)
        {
            var cell = new StringBuilder();
            // In a quoted cell, a doubled quote becomes one quote, and commas and line breaks are
            // kept literally.
            if (text[index] == '"')
            {
                index++;
                var closed = false;
                while (index < text.Length)
                {
                    var character = text[index++];
                    if (character != '"')
                    {
                        cell.Append(character);
                    }
                    else if (index < text.Length && text[index] == '"')
                    {
                        cell.Append('"');
                        index++;
                    }
                    else
                    {
                        closed = true;
                        break;
                    }
                }
                // A quote opened but never closed before the end of the text is rejected.
                if (!closed)
                {
                    throw Fault("connector_input_invalid");
                }
            }
            else
            {
                // An unquoted cell runs to CR or LF and may contain no quote or comma, which
                // enforces a single column.
                while (index < text.Length && text[index] is not ('\r' or '\n'))
                {
                    var character = text[index++];
                    if (character is '"' or ',')
                    {
                        throw Fault("connector_input_invalid");
                    }
                    cell.Append(character);
                }
            }
            // After a cell, only CRLF or LF may follow. For example, "a"b fails at the b, and a CR
            // without an LF fails.
            if (index < text.Length)
            {
                if (text[index] == '\r')
                {
                    if (++index == text.Length || text[index] != '\n')
                    {
                        throw Fault("connector_input_invalid");
                    }
                    index++;
                }
                else if (text[index] == '\n')
                {
                    index++;
                }
                else
                {
                    throw Fault("connector_input_invalid");
                }
            }
            rows.Add(cell.ToString());
            // Stops reading once a 1,002nd record appears and reports a limit fault rather than an
            // invalid one.
            if (rows.Count > 1001)
            {
                throw Fault("connector_input_limit");
            }
        }
        return rows;
    }

    /// <summary>
    /// Only the code varies; status, message, flag and hint are the same for every connector fault.
    /// </summary>
    public static NodeFault Fault(string code) => new(
        StatusCodes.Status422UnprocessableEntity,
        code,
        "The fixed connector request is outside its approved scope.",
        false,
        "修正请求后再试。");
}

/// <summary>H1 dispatch message sent through the connector WebSocket.</summary>
public sealed record H1Dispatch(string TaskId, string Header, string CsvBase64, string InputSha256);

/// <summary>H2 dispatch message sent for one supported image-upscale attempt.</summary>
public sealed record H2UpscaleDispatch(string TaskId, string InputSha256, string InputMediaType, int InputBytes, int Scale, string OutputFormat, string QualityMode);

/// <summary>One connector response limited by dispatch type and size.</summary>
public sealed record H1TaskResult(
    string Type,
    string TaskId,
    string State,
    string? CsvBase64 = null,
    string? ResultSha256 = null,
    string? Error = null,
    string? MediaType = null,
    int? Bytes = null,
    int? Width = null,
    int? Height = null);
