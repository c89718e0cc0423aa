/*
 * Holds the shared JSON settings and the strict request reader. A body is size-checked, then
 * parsed as a JsonDocument, which must have an object root, no duplicate keys at any depth and
 * every required field. Only then is it deserialized with Options, and every failure surfaces as a
 * NodeFault with status 413 or 422.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalbeNix.Node;

public static class NodeJson
{
    /// <summary>
    /// Read caps bodies at 16 KiB (16384 bytes), while ReadWithinLimit accepts any cap from 1 up to
    /// the upload ceiling.
    /// </summary>
    public const int MaximumBodyBytes = 16 * 1024;
    public const int MaximumUploadBodyBytes = 1_440_000;
    /// <summary>
    /// Property names are snake_case and matched case-sensitively, unknown members are rejected,
    /// and depth is capped at 32 like the document parse.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 32
    };
    /// <summary>
    /// Copies Options and adds strict number handling and relaxed escaping, so non-ASCII text is
    /// written unescaped.
    /// </summary>
    public static readonly JsonSerializerOptions ArchiveOptions = new(Options)
    {
        NumberHandling = JsonNumberHandling.Strict,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public static T Read<T>(byte[] data, params string[] required)
    {
        return ReadWithinLimit<T>(data, MaximumBodyBytes, required);
    }

    public static T ReadWithinLimit<T>(byte[] data, int maximumBytes, params string[] required)
    {
        // A cap outside 1 to 1,440,000 is refused the same way as an oversized body.
        if (maximumBytes is < 1 or > MaximumUploadBodyBytes || data.Length > maximumBytes)
        {
            throw new NodeFault(413, "body_limit", "请求超过本阶段允许的大小。", false, "修正请求后再试。");
        }
        try
        {
            using var document = JsonDocument.Parse(data, new JsonDocumentOptions { MaxDepth = 32 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new NodeFault(422, "invalid_request", "请求必须是 JSON 对象。", false, "修正请求后再试。");
            // The parsed document still holds every property, so duplicates can be found here. The
            // factory builds a fault only when one appears.
            CheckDuplicates(document.RootElement, () => new NodeFault(422, "duplicate_json_key", "请求含重复 JSON 字段。", false, "修正请求后再试。"));
            foreach (var name in required)
                if (!document.RootElement.TryGetProperty(name, out _)) throw new NodeFault(422, "missing_field", "请求缺少必填字段。", false, "修正请求后再试。");
            // The bytes are parsed a second time here. A JSON null result is refused below.
            var value = JsonSerializer.Deserialize<T>(data, Options);
            return value ?? throw new NodeFault(422, "invalid_request", "请求字段无效。", false, "修正请求后再试。");
        }
        catch (JsonException) { throw new NodeFault(422, "invalid_json", "JSON 格式或字段不符合当前契约。", false, "修正请求后再试。"); }
    }

    /// <summary>
    /// Walks objects and arrays recursively and compares names ordinally within each object. So
    /// {"a":1,"A":2} passes, and the same name in two separate objects is allowed.
    /// </summary>
    internal static void CheckDuplicates(JsonElement value, Func<Exception> duplicate)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            HashSet<string> names = new(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw duplicate();
                CheckDuplicates(property.Value, duplicate);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray()) CheckDuplicates(item, duplicate);
        }
    }
}
