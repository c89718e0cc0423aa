/*
 * Checks the JSON of an intent-assist exchange: an inbound submission that carries a task packet,
 * an explicit outbound confirmation and an optional image, and the reply that answers it, whether
 * given in full or as a flatter model reply that is rebuilt into the full shape. Each rule that
 * fails throws the same 400 fault, so callers cannot tell which rule failed. A reply is checked
 * against an already validated packet: its request_id must equal the packet's and its origin must
 * equal the server origin. InputHash fingerprints a submission from the packet text and the image
 * hash.
 */
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Data.Sqlite;
using System.Buffers.Binary;
using System.Buffers;
using System.Collections.Concurrent;
using System.Formats.Asn1;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Metadata.Ecma335;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Authentication;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.RateLimiting;

namespace DaldeLio;

internal static class IntentAssistContract
{
    /// <summary>
    /// 32 * 1024 = 32768 bytes, compared in Packet against the UTF-8 byte count of the packet's raw
    /// JSON text.
    /// </summary>
    internal const int MaximumPacketBytes = 32 * 1024;
    private static ApiFault Invalid() => new(400, "intent_assist_contract_invalid", "Use the current bounded task packet and explicit outbound confirmation. No action was executed.");
    /// <summary>
    /// JsonDocument keeps repeated property names, and TryGetProperty would see only one of them.
    /// This walk rejects a repeat at any depth. Names compare ordinally, so "a" and "A" are
    /// distinct.
    /// </summary>
    internal static void Duplicates(JsonElement v)
    {
        if (v.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var p in v.EnumerateObject())
            {
                if (!names.Add(p.Name)) throw Invalid();
                Duplicates(p.Value);
            }
        }
        else if (v.ValueKind == JsonValueKind.Array)
            foreach (var item in v.EnumerateArray()) Duplicates(item);
    }
    /// <summary>
    /// "unknown" passes here, but Reply accepts it only with status "unsupported" and empty
    /// parameters.
    /// </summary>
    internal static readonly string[] Actions = ["discover", "draft_capability", "draft_need", "manage_card", "research", "matches", "metrics", "unknown"];
    /// <summary>
    /// Requires an object with distinct names, all drawn from allowed. When required is null, every
    /// allowed name must be present; an empty array makes all of them optional. For example,
    /// Shape(p, []) accepts only {}.
    /// </summary>
    internal static void Shape(JsonElement v, string[] allowed, string[]? required = null)
    {
        if (v.ValueKind != JsonValueKind.Object) throw Invalid();
        var names = v.EnumerateObject().Select(p => p.Name).ToArray();
        if (names.Distinct().Count() != names.Length || names.Any(n => !allowed.Contains(n)) || (required ?? allowed).Any(n => !v.TryGetProperty(n, out _))) throw Invalid();
    }
    /// <summary>
    /// Max counts UTF-16 chars, not bytes. A missing or non-string property throws, and with
    /// nonempty set a whitespace-only value throws too.
    /// </summary>
    internal static string Text(JsonElement v, string name, int max, bool nonempty = false)
    {
        if (!v.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.String) throw Invalid();
        var s = p.GetString()!;
        if (s.Length > max || (nonempty && string.IsNullOrWhiteSpace(s))) throw Invalid();
        return s;
    }
    /// <summary>
    /// A match that exceeds the 100 ms timeout throws RegexMatchTimeoutException instead of the
    /// contract fault.
    /// </summary>
    static bool Match(string s, string pattern) =>
        Regex.IsMatch(s, pattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    internal static string RequestId(JsonElement p)
    {
        var s = Text(p, "request_id", 100, true);
        // Total length is 8 to 100 chars and the first is alphanumeric: "req-1234" passes, while
        // "req-123" (7 chars) fails.
        if (!Match(s, "^[A-Za-z0-9][A-Za-z0-9._:-]{7,99}$")) throw Invalid();
        return s;
    }
    static void Question(JsonElement q)
    {
        Shape(q, ["id", "text", "choices"], ["id", "text"]);
        if (!Match(Text(q, "id", 40, true), "^[A-Za-z0-9][A-Za-z0-9._:-]{0,39}$")) throw Invalid();
        Text(q, "text", 300, true);
        if (!q.TryGetProperty("choices", out var c)) return;
        // Choices may be absent. If given, the array holds 2 to 6 strings, each 1 to 120 chars and
        // not blank.
        if (c.ValueKind != JsonValueKind.Array || c.GetArrayLength() is < 2 or > 6) throw Invalid();
        var choices = c.EnumerateArray().ToArray();
        if (choices.Any(i =>
            i.ValueKind != JsonValueKind.String ||
            i.GetString()!.Length is < 1 or > 120 ||
            string.IsNullOrWhiteSpace(i.GetString())))
            throw Invalid();
    }
    internal static void Packet(JsonElement p, string origin)
    {
        Duplicates(p);
        Shape(p, ["schema_version", "request_id", "origin", "input", "answers", "reply_schema_url", "instructions"]);
        // Origin must match exactly, and reply_schema_url must be that origin with
        // "/assets/intent-task.schema.json" appended.
        if (Text(p, "schema_version", 64) != "pelnoro.intent-task.request.v1" || Text(p, "origin", 2048) != origin || Text(p, "reply_schema_url", 2200) != origin + "/assets/intent-task.schema.json") throw Invalid();
        RequestId(p);
        Text(p, "input", 4000, true);
        Text(p, "instructions", 4000, true);
        // The text limits above count chars, so multibyte input can pass them and still exceed the
        // byte limit here.
        if (Encoding.UTF8.GetByteCount(p.GetRawText()) > MaximumPacketBytes) throw Invalid();
        var answers = p.GetProperty("answers");
        // Zero answers is allowed; more than 12 is rejected.
        if (answers.ValueKind != JsonValueKind.Array || answers.GetArrayLength() > 12) throw Invalid();
        foreach (var row in answers.EnumerateArray())
        {
            Shape(row, ["question", "answer"]);
            Question(row.GetProperty("question"));
            Text(row, "answer", 1000, true);
        }
    }
    internal static IntentAssistSubmission Submission(byte[] raw, string origin)
    {
        // Malformed JSON throws JsonException from Parse, not the contract fault. The document is
        // disposed on return, which is why the packet is cloned below.
        using var doc = JsonDocument.Parse(raw);
        var r = doc.RootElement;
        Duplicates(r);
        Shape(r, ["packet", "confirm_outbound", "image"], ["packet", "confirm_outbound"]);
        // Only the JSON literal true passes; "true" or 1 is rejected.
        if (r.GetProperty("confirm_outbound").ValueKind != JsonValueKind.True) throw Invalid();
        var p = r.GetProperty("packet");
        Packet(p, origin);
        IntentAssistImage? image = null;
        // An explicit null image is treated the same as an absent one.
        if (r.TryGetProperty("image", out var imageValue) && imageValue.ValueKind != JsonValueKind.Null)
        {
            Shape(imageValue, ["mime", "base64", "sha256"]);
            // Only lengths are checked here. Mime may be empty, while base64 (at most 1,398,104
            // chars) and sha256 (at most 64) must not be blank.
            image = new(Text(imageValue, "mime", 32), Text(imageValue, "base64", 1_398_104, true), Text(imageValue, "sha256", 64, true));
        }
        return new(p.Clone(), true, image);
    }
    static void Conditions(JsonElement list)
    {
        // Up to 64 conditions, each exactly {key, value}.
        if (list.ValueKind != JsonValueKind.Array || list.GetArrayLength() > 64) throw Invalid();
        foreach (var c in list.EnumerateArray())
        {
            Shape(c, ["key", "value"]);
            string[] keys = ["input_format", "output_format", "execution_location", "runtime_os", "cpu_only", "gpu_required", "runtime_network_required", "setup_network_required", "operation"];
            if (!keys.Contains(Text(c, "key", 64))) throw Invalid();
            var v = c.GetProperty("value");
            // The value must be a scalar. Strings may have at most 4000 chars, and a number must
            // convert to a finite double, so 1e400 is rejected.
            if (v.ValueKind is not (JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False) || (v.ValueKind == JsonValueKind.String && v.GetString()!.Length > 4000) || (v.ValueKind == JsonValueKind.Number && (!v.TryGetDouble(out var n) || !double.IsFinite(n)))) throw Invalid();
        }
    }
    static void Budget(JsonElement b)
    {
        Shape(b, ["max_trace_items", "max_depth", "max_reported_reads"]);
        // All three fields are required and must be whole Int32 values in range; 2.5 fails
        // TryGetInt32.
        foreach (var (n, min, max) in new[] { ("max_trace_items", 1, 10000), ("max_depth", 0, 32), ("max_reported_reads", 0, 10000) })
            if (!b.GetProperty(n).TryGetInt32(out var v) || v < min || v > max) throw Invalid();
    }
    static void Parameters(string action, JsonElement p)
    {
        switch (action)
        {
            case "discover":
                Shape(p, ["query", "all", "any"]);
                Text(p, "query", 1000, true);
                Conditions(p.GetProperty("all"));
                Conditions(p.GetProperty("any"));
                // Each list alone may hold 64, but together they are capped too: 40 + 30 = 70 is
                // rejected.
                if (p.GetProperty("all").GetArrayLength() + p.GetProperty("any").GetArrayLength() > 64) throw Invalid();
                break;
            case "draft_capability" or "draft_need":
                Shape(p, ["title", "description", "all"]);
                Text(p, "title", 200, true);
                Text(p, "description", 4000, true);
                Conditions(p.GetProperty("all"));
                break;
            case "manage_card":
                Shape(p, ["operation", "card_type", "target_hint", "patch"], ["operation", "card_type"]);
                // A patch is allowed only with the "edit" operation.
                if (!string.Equals(Text(p, "operation", 16), "edit", StringComparison.Ordinal) && p.TryGetProperty("patch", out _)) throw Invalid();
                if (!new[] { "list", "edit", "pause", "archive" }.Contains(Text(p, "operation", 16)) || !new[] { "capability", "need" }.Contains(Text(p, "card_type", 16))) throw Invalid();
                // A patch is an object with an optional title and description, and {} passes. Its
                // texts may be empty.
                if (p.TryGetProperty("patch", out var patch)) { Shape(patch, ["title", "description"], []); if (patch.TryGetProperty("title", out _)) Text(patch, "title", 200); if (patch.TryGetProperty("description", out _)) Text(patch, "description", 4000); }
                break;
            case "research":
                {
                    // The operation is read before Shape, so a missing or non-string operation
                    // fails here. Its value then picks which shape applies.
                    var operation = Text(p, "operation", 16);
                    if (operation == "create")
                    {
                        Shape(p, ["operation", "goal_summary", "sharing_mode", "budget", "target_hint"], ["operation", "goal_summary", "sharing_mode", "budget"]);
                        Text(p, "goal_summary", 2000, true);
                        if (!new[] { "private_only", "shared_public_facts" }.Contains(Text(p, "sharing_mode", 32))) throw Invalid();
                        Budget(p.GetProperty("budget"));
                    }
                    else if (operation is "list" or "resume")
                        Shape(p, ["operation", "target_hint"], ["operation"]);
                    else throw Invalid();
                    break;
                }
            case "matches":
                Shape(p, []);
                break;
            case "metrics":
                Shape(p, ["target_hint"], []);
                break;
            default:
                throw Invalid();
        }
        // Runs after the switch, so any action whose shape allows target_hint gets the same
        // 200-char check.
        if (p.TryGetProperty("target_hint", out _)) Text(p, "target_hint", 200);
    }
    internal static JsonElement Reply(JsonElement reply, JsonElement packet, string origin)
    {
        Duplicates(reply);
        Shape(reply, ["schema_version", "request_id", "origin", "status", "action", "summary", "parameters", "questions"]);
        // RequestId checks the format of both sides before comparing them.
        if (Text(reply, "schema_version", 64) != "pelnoro.intent-task.reply.v1" || RequestId(reply) != RequestId(packet) || Text(reply, "origin", 2048) != origin) throw Invalid();
        var status = Text(reply, "status", 20);
        var action = Text(reply, "action", 32);
        if (!Actions.Contains(action)) throw Invalid();
        Text(reply, "summary", 1000);
        var p = reply.GetProperty("parameters");
        var q = reply.GetProperty("questions");
        if (q.ValueKind != JsonValueKind.Array) throw Invalid();
        // A clarify reply must have empty parameters and 1 to 3 questions with distinct ids.
        if (status == "clarify")
        {
            Shape(p, []);
            if (q.GetArrayLength() is < 1 or > 3) throw Invalid();
            var ids = new HashSet<string>();
            foreach (var item in q.EnumerateArray()) { Question(item); if (!ids.Add(item.GetProperty("id").GetString()!)) throw Invalid(); }
        }
        else
        {
            if (q.GetArrayLength() != 0) throw Invalid();
            // With "ready", the action picks the parameter rules, and "unknown" reaches
            // Parameters' default and throws. Any status other than clarify, ready or unsupported
            // throws.
            if (status == "ready") Parameters(action, p);
            else if (status == "unsupported" && action == "unknown") Shape(p, []);
            else throw Invalid();
        }
        // Cloned so the result outlives the caller's document.
        return reply.Clone();
    }
    /// <summary>
    /// The model's flat form carries parameters as a JSON string and a single question string. It
    /// is expanded into the full reply and then checked by Reply.
    /// </summary>
    internal static JsonElement ModelReply(JsonElement v, JsonElement packet, string origin)
    {
        Duplicates(v);
        Shape(v, ["status", "action", "summary", "parameters_json", "question"]);
        var parametersText = Text(v, "parameters_json", 24_000, true);
        // A non-JSON string throws JsonException rather than the contract fault.
        using var parameters = JsonDocument.Parse(parametersText);
        var status = Text(v, "status", 20);
        var question = Text(v, "question", 300);
        // Clarify needs a non-blank question. Every other status needs it to be exactly "", so a
        // lone space fails.
        if (status == "clarify" ? string.IsNullOrWhiteSpace(question) : question.Length != 0) throw Invalid();
        // request_id and origin come from the packet and the server rather than the model. The one
        // clarify question gets the fixed id "clarify".
        var reply = JsonSerializer.SerializeToElement(new
        {
            schema_version = "pelnoro.intent-task.reply.v1",
            request_id = RequestId(packet),
            origin,
            status,
            action = Text(v, "action", 32),
            summary = Text(v, "summary", 1000),
            parameters = parameters.RootElement.Clone(),
            questions = status == "clarify"
                ? new object[] { new { id = "clarify", text = question } }
                : []
        });
        return Reply(reply, packet, origin);
    }
    /// <summary>
    /// Hashes the packet's raw text, a newline and the image hash, and returns lowercase hex of 64
    /// chars. With no image the null suffix becomes empty. Reformatting the same packet changes the
    /// hash.
    /// </summary>
    internal static string InputHash(IntentAssistSubmission s) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s.Packet.GetRawText() + "\n" + s.Image?.Sha256)));
}

/// <summary>
/// Values are kept as received; only their lengths were checked by Submission.
/// </summary>
public sealed record IntentAssistImage(string Mime, string Base64, string Sha256);
public sealed record ImageContentPreview(string State, string ImageHash, string Provider, string Model, IReadOnlyDictionary<string, string> Categories, bool IsPublicationDecision = false);
