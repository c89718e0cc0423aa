/*
 * Parses request bodies strictly. ReadWithinLimit enforces a size cap, requires a JSON object,
 * rejects duplicate keys at any depth and missing required properties, and then binds with
 * snake_case names where unknown members fail. The checks in ReadWithinLimit throw NodeFault with
 * status 413 or 422.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalbeNix.Node;

public static class NodeJson
{
    /// <summary>
    /// Default cap used by Read: 16 KiB.
    /// </summary>
    public const int MaximumBodyBytes = 16 * 1024;
    /// <summary>
    /// Highest maximumBytes any caller may pass.
    /// </summary>
    public const int MaximumUploadBodyBytes = 1440000;

    /// <summary>
    /// Property names must match the lower snake_case form exactly, and unknown properties raise
    /// JsonException, which is reported as invalid_json.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 32
    };

    /// <summary>
    /// Copy of Options that accepts numbers only as JSON numbers, not quoted strings, and escapes
    /// fewer characters when writing.
    /// </summary>
    public static readonly JsonSerializerOptions ArchiveOptions = new(Options)
    {
        NumberHandling = JsonNumberHandling.Strict,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public static T Read<T>(byte[] data, params string[] required) =>
        ReadWithinLimit<T>(data, MaximumBodyBytes, required);

    public static T ReadWithinLimit<T>(byte[] data, int maximumBytes, params string[] required)
    {
        // The size check runs before parsing, and a maximumBytes outside 1..1440000 is also
        // treated as body_limit.
        if (maximumBytes is < 1 or > MaximumUploadBodyBytes || data.Length > maximumBytes)
        {
            throw new NodeFault(413, "body_limit", "请求超过本阶段允许的大小。", false, "修正请求后再试。", null);
        }

        try
        {
            // The bytes are parsed once as a document for the structural checks and parsed again
            // by the serializer.
            using var document = JsonDocument.Parse(data, new JsonDocumentOptions { MaxDepth = 32 });
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new NodeFault(422, "invalid_request", "请求必须是 JSON 对象。", false, "修正请求后再试。", null);
            }

            CheckDuplicates(document.RootElement, () => new NodeFault(422, "duplicate_json_key", "请求含重复 JSON 字段。", false, "修正请求后再试。", null));
            foreach (var name in required)
            {
                if (!document.RootElement.TryGetProperty(name, out _))
                {
                    throw new NodeFault(422, "missing_field", "请求缺少必填字段。", false, "修正请求后再试。", null);
                }
            }

            var value = JsonSerializer.Deserialize<T>(data, Options);
            // A null deserialization result is reported as invalid_request.
            return value ?? throw new NodeFault(422, "invalid_request", "请求字段无效。", false, "修正请求后再试。", null);
        }
        catch (JsonException)
        {
            throw new NodeFault(422, "invalid_json", "JSON 格式或字段不符合当前契约。", false, "修正请求后再试。", null);
        }
    }

    /// <summary>
    /// Walks every object and array recursively, comparing names ordinally so "a" and "A" differ;
    /// {"x":{"y":1,"y":2}} throws.
    /// </summary>
    internal static void CheckDuplicates(JsonElement value, Func<Exception> duplicate)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                // Each object gets its own set, so sibling objects may reuse a name.
                HashSet<string> names = new(StringComparer.Ordinal);
                foreach (var prop in value.EnumerateObject())
                {
                    if (!names.Add(prop.Name)) throw duplicate();
                    CheckDuplicates(prop.Value, duplicate);
                }
                break;
            case JsonValueKind.Array:
                foreach (var item in value.EnumerateArray()) CheckDuplicates(item, duplicate);
                break;
        }
    }
}
