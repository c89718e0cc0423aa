/*
 * Holds the shared JSON settings for the publish payload types declared below: snake-case names,
 * case-sensitive matching, unknown members rejected and nesting capped at 20. String serializes
 * one object, or several parts wrapped in one array, with those settings. ValidateBody is a
 * separate check on raw bytes that walks the parsed tree and throws on a repeated property name.
 * It returns nothing, so a body is accepted only if neither parsing nor the walk throws.
 */
namespace DaldeLio;

using System.Text.Json;
using System.Text.Json.Serialization;

public static class Json
{
    /// <summary>
    /// Snake-case names matched case-sensitively, and unknown properties fail deserialization
    /// instead of being ignored. Nesting deeper than 20 levels is rejected.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        WriteIndented = false,
        MaxDepth = 20,
    };

    /// <summary>
    /// A single argument binds to this overload rather than the params form, so it is serialized as
    /// itself and not wrapped in a one-element array.
    /// </summary>
    public static string String(object o) => JsonSerializer.Serialize(o, Options);
    /// <summary>Several parts as one JSON array, so a key built from them cannot be split two ways.</summary>
    public static string String(params object?[] parts) => JsonSerializer.Serialize(parts, Options);

    /// <summary>
    /// Parses with the same depth limit as deserialization and rejects duplicate property names at
    /// any depth, which JsonDocument itself allows.
    /// </summary>
    public static void ValidateBody(byte[] bytes)
    {
        // Parse throws JsonException on malformed input or nesting past the limit, which also
        // bounds how deep the Visit recursion below can go.
        using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = Options.MaxDepth });
        void Visit(JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Object)
            {
                // Ordinal comparison treats names differing only in case as distinct, matching the
                // case-sensitive setting in Options.
                var names = new HashSet<string>(StringComparer.Ordinal);
                foreach (var prop in element.EnumerateObject())
                {
                    // A fresh set per object means the same name in sibling or nested objects is
                    // allowed; {"a":1,"a":2} throws.
                    if (!names.Add(prop.Name)) throw new JsonException("Duplicate JSON property.");
                    Visit(prop.Value);
                }
            }
            else if (element.ValueKind == JsonValueKind.Array)
                foreach (var item in element.EnumerateArray()) Visit(item);
        }
        // Failure is signalled only by an exception.
        Visit(document.RootElement);
    }
}

/// <summary>
/// Under Options, ServiceId maps to "service_id"; keys absent from the input keep the defaults
/// below, while unknown keys fail deserialization.
/// </summary>
public sealed class Card
{
    public string ServiceId { get; set; } = "";
    public string ProviderId { get; set; } = "";
    public string? WorkId { get; set; }
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Description { get; set; } = "";
    public string Category { get; set; } = "development";
    public string RuntimeKind { get; set; } = "remote_service";
    public string ProviderName { get; set; } = "";
    public string? AuthorName { get; set; }
    public string ExecutionProvider { get; set; } = "";
    public string[] Tags { get; set; } = [];
    public string[] RepresentativeQueries { get; set; } = [];
    public string[] Inputs { get; set; } = [];
    public string[] Outputs { get; set; } = [];
    public string[] Limitations { get; set; } = [];
    public string DataPolicy { get; set; } = "未提供，使用前请向提供者确认。";
    public string[] Permissions { get; set; } = [];
    public string EntryKind { get; set; } = "none";
    public string? EntryUrl { get; set; }
    public string? SourceUrl { get; set; }
    public Price Pricing { get; set; } = new();
    public string Availability { get; set; } = "unknown";
    public int? Capacity { get; set; }
    /// <summary>
    /// 180 seconds, i.e. three minutes, when the input doesn't set it.
    /// </summary>
    public int StatusTtlSeconds { get; set; } = 180;
    public int? QueueMinutesMin { get; set; }
    public int? QueueMinutesMax { get; set; }
    public string[] PaymentMethods { get; set; } = [];
    public string Protection { get; set; } = "未包含独立履约保障；本站不收款、不担保。";
    public string AvailabilityNote { get; set; } = "";
    public string OriginKind { get; set; } = "provider_declared";
}

public sealed class Price
{
    public string Mode { get; set; } = "quote";
    /// <summary>
    /// Nullable; Options doesn't skip nulls on write, so an unset amount is written as null.
    /// </summary>
    public long? AmountMinor { get; set; }
    public string Currency { get; set; } = "CNY";
    public string Unit { get; set; } = "次";
    public string Includes { get; set; } = "";
    public string Excludes { get; set; } = "";
    public string? Formula { get; set; }
    public string? ValidUntil { get; set; }
}

public sealed class InventorySnapshot
{
    public long? Available { get; set; }
    public string Unit { get; set; } = "item";
}

public sealed class PublishRequest
{
    public int ExpectedVersion { get; set; }
    /// <summary>
    /// Starts as a default Card, so a request without a "card" key still deserializes.
    /// </summary>
    public Card Card { get; set; } = new();
    public ServiceProfile? Profile { get; set; }
    public InventorySnapshot? Inventory { get; set; }
}
