/*
 * Converts the polymorphic parameter object of a quote to and from JSON, with the concrete type
 * chosen by which property names the JSON object carries. Read parses the value once into a
 * JsonDocument, rejects duplicate names, and then tests three exact shapes in turn. Objects
 * holding "width" become ImageDeliveryParameters, a lone string "output_format" becomes
 * ShortTextParameters, and anything else must be exactly "columns" plus "formula_policy". Write
 * takes the inverse route by runtime type, so each shape Read accepts is emitted with the same
 * property names.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using CalbeNix.Fixture;

namespace CalbeNix.Node;

public sealed class ServiceParametersConverter : JsonConverter<TransformParameters>
{
    public override TransformParameters Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        var item = document.RootElement;
        // The duplicate check runs before the object-kind test, so a repeated name is reported as
        // duplicate_parameters even when the structure is otherwise valid.
        NodeJson.CheckDuplicates(item, () => new JsonException("duplicate_parameters"));
        if (item.ValueKind != JsonValueKind.Object) throw new JsonException("invalid_parameters");
        var names = item.EnumerateObject().Select(p => p.Name).ToArray();
        // Maps a JSON null to a C# null and otherwise calls GetString, which throws if the value
        // is not a string. Callers therefore check kinds before using it.
        string? Text(string n) => item.GetProperty(n).ValueKind == JsonValueKind.Null ? null : item.GetProperty(n).GetString();
        // The presence of "width" commits to the image shape. An object with "width" but a wrong
        // field set throws invalid_image_parameters and never falls through to the other shapes.
        if (names.Contains("width"))
        {
            // Exactly 12 names, and every listed name present, rules out extra and missing keys.
            // Width and height must fit in Int32 and maximum_decoded_pixels in Int64. For example,
            // a width of 3000000000 is a JSON number but fails TryGetInt32.
            if (names.Length != 12 || new[] { "input_media_type", "output_format", "width", "height", "fit", "crop_anchor", "padding_color", "allow_upscale", "transparency", "color_space", "orientation", "maximum_decoded_pixels" }.Any(n => !names.Contains(n)) ||
                new[] { "input_media_type", "output_format", "fit", "transparency", "color_space", "orientation" }.Any(n => item.GetProperty(n).ValueKind != JsonValueKind.String) ||
                new[] { "crop_anchor", "padding_color" }.Any(n => item.GetProperty(n).ValueKind is not (JsonValueKind.String or JsonValueKind.Null)) ||
                new[] { "width", "height", "maximum_decoded_pixels" }.Any(n => item.GetProperty(n).ValueKind != JsonValueKind.Number) || !item.GetProperty("width").TryGetInt32(out _) || !item.GetProperty("height").TryGetInt32(out _) || !item.GetProperty("maximum_decoded_pixels").TryGetInt64(out _) || item.GetProperty("allow_upscale").ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw new JsonException("invalid_image_parameters");
            // The null-forgiving Text calls are backed by the string-kind checks above. Only
            // crop_anchor and padding_color may come through as null.
            return new ImageDeliveryParameters(Text("input_media_type")!, Text("output_format")!, item.GetProperty("width").GetInt32(), item.GetProperty("height").GetInt32(), Text("fit")!, Text("crop_anchor"), Text("padding_color"), item.GetProperty("allow_upscale").GetBoolean(), Text("transparency")!, Text("color_space")!, Text("orientation")!, item.GetProperty("maximum_decoded_pixels").GetInt64());
        }
        // For example, {"output_format":"outline.v1"} matches here. The same key next to "columns"
        // does not, because the name count would be 2.
        if (names.Length == 1 && names[0] == "output_format" && item.GetProperty("output_format").ValueKind == JsonValueKind.String)
            return new ShortTextParameters(item.GetProperty("output_format").GetString()!);
        if (names.Length != 2 || !names.Contains("columns") || !names.Contains("formula_policy") || item.GetProperty("columns").ValueKind != JsonValueKind.Array || item.GetProperty("columns").EnumerateArray().Any(p => p.ValueKind != JsonValueKind.String) || item.GetProperty("formula_policy").ValueKind != JsonValueKind.String)
            throw new JsonException("invalid_parameters");
        // Columns are deserialized with the caller's options, the same options Write uses to
        // serialize them.
        return new TransformParameters(item.GetProperty("columns").Deserialize<string[]>(options)!, item.GetProperty("formula_policy").GetString()!);
    }
    public override void Write(Utf8JsonWriter writer, TransformParameters value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // Subtypes are tested before the base fallback, because ImageDeliveryParameters and
        // ShortTextParameters are both TransformParameters.
        if (value is ImageDeliveryParameters p)
        {
            writer.WriteString("input_media_type", p.InputMediaType);
            writer.WriteString("output_format", p.OutputFormat);
            writer.WriteNumber("width", p.Width);
            writer.WriteNumber("height", p.Height);
            writer.WriteString("fit", p.Fit);
            // CropAnchor and PaddingColor may be null after Read, and are written back through the
            // string-or-null overload.
            writer.WriteString("crop_anchor", p.CropAnchor);
            writer.WriteString("padding_color", p.PaddingColor);
            writer.WriteBoolean("allow_upscale", p.AllowUpscale);
            writer.WriteString("transparency", p.Transparency);
            writer.WriteString("color_space", p.ColorSpace);
            writer.WriteString("orientation", p.Orientation);
            writer.WriteNumber("maximum_decoded_pixels", p.MaximumDecodedPixels);
        }
        else if (value is ShortTextParameters t)
            writer.WriteString("output_format", t.OutputFormat);
        else
        {
            // Columns are written through JsonSerializer with the same options, matching the
            // Deserialize call in Read.
            writer.WritePropertyName("columns");
            JsonSerializer.Serialize(writer, value.Columns, options);
            writer.WriteString("formula_policy", value.FormulaPolicy);
        }
        writer.WriteEndObject();
    }
}
