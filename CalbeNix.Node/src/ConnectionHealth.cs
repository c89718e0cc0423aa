using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalbeNix.Node;

/// <summary>
/// Connection state as the owner sees it. State is "closed" (no owned connection process),
/// "starting" (process begun, no address yet), "candidate" (an address waits for its identity
/// check), "connected" (a verified binding is current) or "unknown" (a process whose stop could not
/// be confirmed).
/// </summary>
public sealed record ConnectionHealth(
    string State,
    bool EndpointVerified,
    bool StopRequested,
    string? Mode,
    DateTimeOffset? ExpiresAt,
    bool ConnectionProcessExists);

/// <summary>Reads and writes connection times as UTC ISO 8601 with a trailing Z; any other offset is refused.</summary>
public sealed class ConnectionUtcDateTimeConverter : JsonConverter<DateTimeOffset>
{
    const string Format = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";

    public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var text = reader.GetString();
        if (text is null || !text.EndsWith('Z') || !DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var value) || value.Offset != TimeSpan.Zero)
            throw new JsonException("UTC connection time required.");
        return value;
    }

    public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToUniversalTime().ToString(Format, CultureInfo.InvariantCulture));
}
