/*
 * Builds JSON Schema trees as System.Text.Json nodes, one for an image conversion task and one for
 * a tool call's arguments. Small private builders compose every level: Scalar and Choices make
 * leaf types, Object wraps a property map with a required list and rejects unknown keys, and Array
 * caps item counts. The public properties build a fresh tree on each access, which matters because
 * a JsonNode can have only one parent and Tool embeds ImageTask and uses Io and Conditions twice.
 */
using System.Linq;
using System.Text.Json.Nodes;

namespace DaldeLio;

internal static class TaskAnswerSchema
{
    /// <summary>
    /// With the default nullable true, Scalar("integer") yields {"type":["integer","null"]};
    /// passing false yields {"type":"integer"}.
    /// </summary>
    static JsonObject Scalar(string type, bool nullable = true) =>
        new()
        {
            ["type"] = nullable ? new JsonArray(type, "null") : JsonValue.Create(type)
        };

    /// <summary>
    /// A property named in required must be present, but if its schema is nullable its value may
    /// still be null; additionalProperties false rejects any key not in properties.
    /// </summary>
    static JsonObject Object(JsonObject properties, params string[] required) =>
        new()
        {
            ["type"] = "object",
            ["properties"] = properties,
            ["required"] = new JsonArray(required.Select(x => (JsonNode)JsonValue.Create(x)!).ToArray()),
            ["additionalProperties"] = false
        };

    /// <summary>
    /// Null is added both to the type union and to the enum, so Choices("srgb","preserve") accepts
    /// "srgb", "preserve" or null and nothing else.
    /// </summary>
    static JsonObject Choices(params string[] values) =>
        new()
        {
            ["type"] = new JsonArray("string", "null"),
            ["enum"] = new JsonArray(values.Select(v => (JsonNode)JsonValue.Create(v)!).Append(null).ToArray())
        };

    /// <summary>
    /// No required names are passed, so every field here may be omitted or null.
    /// </summary>
    static JsonObject ImageSpec() => Object(new()
    {
        ["width"] = Scalar("integer"),
        ["height"] = Scalar("integer"),
        ["fit"] = Choices("contain", "cover", "stretch"),
        ["crop_anchor"] = Choices("center", "top", "bottom", "left", "right"),
        ["padding_color"] = Scalar("string"),
        ["allow_upscale"] = Scalar("boolean"),
        ["transparency"] = Choices("preserve", "opaque", "allow"),
        ["color_space"] = Choices("srgb", "preserve"),
        ["orientation"] = Choices("normalize", "preserve")
    });

    /// <summary>
    /// The input fields and both maximums are non-nullable and required, and output_format has no
    /// null in its enum, so it must be "png" or "jpeg".
    /// </summary>
    public static JsonObject ImageTask => Object(new()
    {
        ["input"] = Object(new()
        {
            ["object_id"] = Scalar("string", false), ["media_type"] = Scalar("string", false), ["bytes"] = Scalar("integer", false), ["sha256"] = Scalar("string", false)
        }, "object_id", "media_type", "bytes", "sha256"),
        ["output_format"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("png", "jpeg") },
        ["target"] = ImageSpec(),
        ["maximum_output_bytes"] = Scalar("integer", false),
        ["maximum_decoded_pixels"] = Scalar("integer", false)
    }, "input", "output_format", "target", "maximum_output_bytes", "maximum_decoded_pixels");

    /// <summary>
    /// The item type is non-nullable and no minItems is set, so an empty array passes but null does
    /// not.
    /// </summary>
    static JsonObject Array(JsonObject item, int max) => new()
    {
        ["type"] = "array", ["items"] = item, ["maxItems"] = max
    };

    /// <summary>
    /// Changes the given schema in place and returns that same instance, widening its type to allow
    /// null.
    /// </summary>
    static JsonObject NullableArray(JsonObject schema)
    {
        schema["type"] = new JsonArray("array", "null");
        return schema;
    }

    /// <summary>
    /// All six fields are required and non-nullable, so an entry must identify a card, profile and
    /// recipe in full.
    /// </summary>
    static JsonObject FixedReference() => Object(new()
    {
        ["card_id"] = Scalar("string", false), ["card_version"] = Scalar("integer", false),
        ["profile_id"] = Scalar("string", false), ["component_version"] = Scalar("string", false),
        ["recipe_id"] = Scalar("string", false), ["recipe_revision"] = Scalar("integer", false)
    }, "card_id", "card_version", "profile_id", "component_version", "recipe_id", "recipe_revision");

    /// <summary>
    /// At the top level only all and any are required; q, when present, is at most 200 characters,
    /// and limit is an integer from 1 to 50.
    /// </summary>
    public static JsonObject Tool => Object(new()
    {
        ["ref"] = Scalar("string"),
        ["ticket"] = Scalar("string"),
        ["q"] = new JsonObject { ["type"] = "string", ["maxLength"] = 200, ["description"] = "Public business keywords; relevance never relaxes hard conditions." },
        ["all"] = Conditions(),
        ["any"] = Conditions(),
        ["limit"] = new JsonObject { ["type"] = "integer", ["minimum"] = 1, ["maximum"] = 50 },
        ["card_id"] = Scalar("string", false), ["card_version"] = Scalar("integer", false), ["profile_id"] = Scalar("string", false),
        ["offset"] = Scalar("integer", false), ["snapshot"] = Scalar("string", false), ["read_offset"] = Scalar("integer", false), ["body_sha256"] = Scalar("string", false),
        ["task"] = Object(new()
        {
            ["policy"] = Object(new()
            {
                ["data_class"] = Scalar("string"), ["region"] = Scalar("string"), ["currency"] = Scalar("string"),
                ["local_only"] = Scalar("boolean"), ["allow_upload"] = Scalar("boolean"), ["allow_retention"] = Scalar("boolean"), ["allow_installation"] = Scalar("boolean"),
                ["maximum_cost_minor"] = Scalar("integer"),
                ["allowed_recipients"] = new JsonObject { ["type"] = new JsonArray("array", "null"), ["items"] = Scalar("string", false), ["maxItems"] = 30 },
                ["available_tools"] = new JsonObject { ["type"] = new JsonArray("array", "null"), ["items"] = Scalar("string", false), ["maxItems"] = 30 },
                ["authorization_kinds"] = new JsonObject { ["type"] = new JsonArray("array", "null"), ["items"] = Scalar("string", false), ["maxItems"] = 30 }
            }),
            ["input"] = Io(),
            ["output"] = Io(),
            ["image"] = ImageTask,
            ["require_scenario_tested"] = Scalar("boolean", false),
            ["excluded"] = NullableArray(Array(FixedReference(), 8)),
            ["known_urls"] = new JsonObject { ["type"] = new JsonArray("array", "null"), ["items"] = new JsonObject { ["type"] = "string", ["format"] = "uri", ["maxLength"] = 2000 }, ["maxItems"] = 8 }
        }, "policy")
    }, "all", "any");

    /// <summary>
    /// Used for both the task's input and output descriptions.
    /// </summary>
    static JsonObject Io()
    {
        JsonObject value = new();
        // Each of these five keys gets a nullable string schema.
        foreach (string key in new[] { "format", "schema_id", "semantics", "version", "encoding" })
            value[key] = Scalar("string");
        value["maximum_bytes"] = Scalar("integer");
        value["fields_complete"] = Scalar("boolean"); value["allow_additional_fields"] = Scalar("boolean");
        value["image"] = ImageSpec();
        // Up to 64 field entries, each of which must have a non-null name.
        value["fields"] = Array(Object(new()
        {
            ["name"] = Scalar("string", false), ["type"] = Scalar("string"), ["unit"] = Scalar("string"), ["required"] = Scalar("boolean")
        }, "name"), 64);
        // When the object is present, only fields is required.
        JsonObject io = Object(value, "fields");
        // Object sets the type to "object", so it is replaced here to let the whole description be
        // null.
        io["type"] = new JsonArray("object", "null");
        return io;
    }

    /// <summary>
    /// At most 32 key/value pairs, both required, non-null strings.
    /// </summary>
    static JsonObject Conditions() =>
        Array(Object(new()
        {
            ["key"] = Scalar("string", false),
            ["value"] = Scalar("string", false)
        }, "key", "value"), 32);
}
