/*
 * Checks a JSON value against one named definition of a JSON Schema subset, loaded once from an
 * embedded resource. On first use, LoadSchema parses the resource and CheckSchema rejects any
 * keyword, type, format, pattern or reference the validator cannot handle. Validate then applies a
 * byte-size cap, a structural pass (CheckJson) and a recursive rule walk (ValidateRule, which
 * dispatches to the object, array and string helpers). Failures in the value surface as ApiFault
 * 400 "invalid_record" through Invalid. The one exception is a const mismatch on contract_version
 * or extension_id, which raises a 422. Faults in the schema itself surface as
 * InvalidOperationException.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Pipelines;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;

namespace DaldeLio;

/// <summary>Validates directory records against the embedded directory domain schema.</summary>
public static class DirectoryWire
{
    /// <summary>
    /// Caps on the UTF-8 byte length of a value's raw text; Validate picks one per definition.
    /// </summary>
    public const int MaxRecordBytes = 65536;
    public const int MaxSignedBodyBytes = 131072;
    public const int MaxPageBytes = 4194304;
    public const string ContractVersion = "1.1";
    public const string ExtensionId = "urn:osn:extensions:service-exchange:1.1";
    /// <summary>
    /// MaxDepth bounds value nesting in CheckJson, MaxNodes bounds node counts in both CheckJson
    /// and CheckSchema, and MaxChecks bounds ValidateRule calls plus uniqueItems comparisons.
    /// </summary>
    private const int MaxDepth = 32;
    private const int MaxNodes = 200000;
    private const int MaxChecks = 1000000;
    /// <summary>
    /// Built during static initialisation, so a missing or unsupported schema fails the first use
    /// of the class rather than a later request.
    /// </summary>
    private static readonly JsonElement Schema = LoadSchema();
    private static readonly Regex UtcTimestamp = new("^[0-9]{4}-[0-9]{2}-[0-9]{2}[Tt][0-9]{2}:[0-9]{2}:[0-9]{2}(?:\\.[0-9]+)?Z$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    private static readonly Regex UriScheme = new("^[A-Za-z][A-Za-z0-9+.-]*:", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// An unknown definition name raises InvalidOperationException, not a 400, because it comes
    /// from the calling code rather than from the record.
    /// </summary>
    public static void Validate(string definition, JsonElement value)
    {
        if (!Schema.GetProperty("$defs").TryGetProperty(definition, out var rule)) throw new InvalidOperationException("Unknown directory schema definition: " + definition);
        // For example, "SyncResponse" gets the 4 MiB page limit, "ServiceView" gets 128 KiB, and
        // any other definition gets 64 KiB.
        var limit = definition is "SearchResult" or "SyncResponse" ? MaxPageBytes : definition is "SignedUpdate" or "WithdrawRequest" or "SyncChange" or "ServiceView" ? MaxSignedBodyBytes : MaxRecordBytes;
        if (value.ValueKind == JsonValueKind.Undefined || Encoding.UTF8.GetByteCount(value.GetRawText()) > limit) Invalid("Record exceeds its wire size limit.");
        var nodes = 0;
        // The structural pass runs before schema rules, so duplicate names, excessive nesting and
        // non-finite numbers are rejected before any rule sees them.
        CheckJson(value, 0, ref nodes);
        var checks = 0;
        ValidateRule(rule, value, "$", 0, ref checks);
    }

    /// <summary>
    /// Runs only the structural checks, with a fresh node counter, and skips schema rules.
    /// </summary>
    internal static void CheckJson(JsonElement value)
    {
        var nodes = 0;
        CheckJson(value, 0, ref nodes);
    }

    /// <summary>
    /// The regex fixes the shape and requires a trailing Z; the parse then rejects impossible
    /// values such as hour 25, which the regex alone accepts.
    /// </summary>
    public static bool IsUtcTimestamp(string? value)
    {
        if (value == null || !UtcTimestamp.IsMatch(value)) return false;
        var text = value.Replace('t', 'T');
        var fraction = text.IndexOf('.');
        // The parse formats allow at most seven fraction digits, so longer fractions are cut. With
        // nine digits, Length - fraction - 2 is 9, so the code keeps the dot plus seven digits and
        // appends "Z" again.
        if (fraction >= 0 && text.Length - fraction - 2 > 7) text = text[..(fraction + 8)] + "Z";
        return DateTimeOffset.TryParseExact(text, ["yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var instant) && instant.Offset == TimeSpan.Zero;
    }

    private static JsonElement LoadSchema()
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("DaldeLio.DirectoryDomainSchema") ?? throw new InvalidOperationException("The original directory domain schema is not embedded.");
        using var document = JsonDocument.Parse(stream, new JsonDocumentOptions { MaxDepth = 64 });
        // The clone outlives the JsonDocument, which is disposed when the method returns.
        var root = document.RootElement.Clone();
        var nodes = 0;
        // Validating the schema up front means ValidateRule never meets a keyword it would
        // silently ignore.
        CheckSchema(root, root, 0, ref nodes);
        return root;
    }

    private static void CheckSchema(JsonElement rule, JsonElement root, int depth, ref int visited)
    {
        // A boolean schema is valid by itself; any other non-object schema is rejected.
        if (++visited > MaxNodes || depth > 64) throw new InvalidOperationException("Directory schema exceeds its configured bounds.");
        if (rule.ValueKind is JsonValueKind.True or JsonValueKind.False) return;
        if (rule.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("A directory schema must be an object or boolean.");
        foreach (var keyword in rule.EnumerateObject())
            switch (keyword.Name)
            {
                case "type": if (keyword.Value.ValueKind != JsonValueKind.String || keyword.Value.GetString() is not ("object" or "string" or "number" or "array" or "integer" or "boolean" or "null")) throw new InvalidOperationException("Unsupported directory schema type."); break;
                case "format": if (keyword.Value.GetString() is not ("date-time" or "uri")) throw new InvalidOperationException("Unsupported directory schema format."); break;
                // Compiling each pattern here surfaces a malformed regex at load time instead of
                // during a request.
                case "pattern": _ = new Regex(keyword.Value.GetString()!, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)); break;
                // Each reference must resolve now; the $defs targets themselves are walked through
                // the "$defs" case.
                case "$ref": ResolveReference(root, keyword.Value.GetString()!); break;
                case "$defs" or "properties": foreach (var child in keyword.Value.EnumerateObject()) CheckSchema(child.Value, root, depth + 1, ref visited); break;
                case "items" or "additionalProperties": CheckSchema(keyword.Value, root, depth + 1, ref visited); break;
                case "anyOf": if (keyword.Value.ValueKind != JsonValueKind.Array || keyword.Value.GetArrayLength() == 0) throw new InvalidOperationException("An anyOf directory schema must have alternatives.");
                    foreach (var child in keyword.Value.EnumerateArray()) CheckSchema(child, root, depth + 1, ref visited); break;
                // These keywords are permitted without structural checks; ValidateRule reads them
                // when it applies a rule.
                case "$schema" or "$id" or "title" or "description" or "const" or "enum" or "required" or "minimum" or "maximum" or "minLength" or "maxLength" or "minItems" or "maxItems" or "uniqueItems": break;
                default: throw new InvalidOperationException("Unsupported directory schema keyword: " + keyword.Name);
            }
    }

    private static JsonElement ResolveReference(JsonElement root, string reference)
    {
        const string prefix = "#/$defs/";
        // Only one-level local references like "#/$defs/ServiceView" are allowed. Names containing
        // '/' or '~' are refused, so no JSON Pointer path or escape is ever interpreted.
        if (!reference.StartsWith(prefix, StringComparison.Ordinal)) throw new InvalidOperationException("Only local $defs references are allowed.");
        var name = reference[prefix.Length..];
        if (name.Contains('/', StringComparison.Ordinal) || name.Contains('~', StringComparison.Ordinal) || !root.GetProperty("$defs").TryGetProperty(name, out var resolved)) throw new InvalidOperationException("Unresolved directory schema reference: " + reference);
        return resolved;
    }

    private static void CheckJson(JsonElement value, int depth, ref int nodes)
    {
        // The node counter is shared across the whole recursion, so it bounds the total size of
        // the value as well as its depth.
        if (++nodes > MaxNodes || depth > MaxDepth) Invalid("JSON exceeds its structural limit.");
        // Objects are checked for repeated property names under ordinal comparison. Numbers must
        // be readable as finite doubles, and Undefined elements are refused.
        if (value.ValueKind == JsonValueKind.Object)
        {
            var properties = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                if (!properties.Add(property.Name)) Invalid("Duplicate JSON property.");
                CheckJson(property.Value, depth + 1, ref nodes);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (var item in value.EnumerateArray()) CheckJson(item, depth + 1, ref nodes);
        else if (value.ValueKind == JsonValueKind.Number && (!value.TryGetDouble(out var number) || !double.IsFinite(number))) Invalid("Non-finite JSON numbers are not allowed.");
        else if (value.ValueKind == JsonValueKind.Undefined) Invalid("Undefined JSON is not allowed.");
    }

    private static void ValidateRule(JsonElement rule, JsonElement value, string path, int depth, ref int checks)
    {
        // One counter covers the entire walk, including failed anyOf attempts, so retries also
        // consume the MaxChecks budget.
        if (++checks > MaxChecks || depth > 64) Invalid("Schema validation exceeds its structural limit.");
        if (rule.ValueKind == JsonValueKind.True) return;
        if (rule.ValueKind == JsonValueKind.False) Invalid("A forbidden value was supplied at " + path + ".");
        // A $ref is applied in addition to its sibling keywords, not instead of them, and it
        // always resolves against the static Schema.
        if (rule.TryGetProperty("$ref", out var reference)) ValidateRule(ResolveReference(Schema, reference.GetString()!), value, path, depth + 1, ref checks);
        if (rule.TryGetProperty("type", out var type) && !MatchesType(type.GetString()!, value)) Invalid("Incorrect JSON type at " + path + ".");
        if (rule.TryGetProperty("const", out var constant) && !JsonElement.DeepEquals(value, constant))
        {
            // Mismatches on these two fields raise 422 "unsupported_extension" instead of 400,
            // letting callers tell an unsupported version apart from a malformed record.
            if (path.EndsWith(".contract_version", StringComparison.Ordinal) || path.EndsWith(".extension_id", StringComparison.Ordinal)) throw new ApiFault(422, "unsupported_extension", "Unsupported business contract version or extension.");
            Invalid("Incorrect fixed value at " + path + ".");
        }
        if (rule.TryGetProperty("enum", out var allowed) && !allowed.EnumerateArray().Any(candidate => JsonElement.DeepEquals(value, candidate))) Invalid("Unsupported value at " + path + ".");
        if (rule.TryGetProperty("anyOf", out var alternatives))
        {
            var matched = false;
            // Alternatives are tried in order and the first that passes wins. Only 400
            // "invalid_record" faults are swallowed, so a 422 raised inside an alternative
            // propagates at once.
            foreach (var alternative in alternatives.EnumerateArray()) try { ValidateRule(alternative, value, path, depth + 1, ref checks); matched = true; break; } catch (ApiFault fault) when (fault.Status == 400 && fault.Code == "invalid_record") { }
            if (!matched) Invalid("No permitted JSON shape matches " + path + ".");
        }
        // Object, array and string keywords apply according to the value's actual kind, whether or
        // not the rule declares a "type".
        if (value.ValueKind == JsonValueKind.Object) ValidateObject(rule, value, path, depth, ref checks);
        if (value.ValueKind == JsonValueKind.Array) ValidateArray(rule, value, path, depth, ref checks);
        if (value.ValueKind == JsonValueKind.String) ValidateString(rule, value.GetString()!, path);
        // Bounds are compared as decimal. A number that fits a double but not a decimal, such as
        // 1e30, is rejected whenever a minimum or maximum is present.
        if (value.ValueKind == JsonValueKind.Number && (rule.TryGetProperty("minimum", out _) || rule.TryGetProperty("maximum", out _)))
        {
            if (!value.TryGetDecimal(out var number)) Invalid("Number is outside the supported range at " + path + ".");
            if (rule.TryGetProperty("minimum", out var minimum) && number < minimum.GetDecimal()) Invalid("Number is below its minimum at " + path + ".");
            if (rule.TryGetProperty("maximum", out var maximum) && number > maximum.GetDecimal()) Invalid("Number exceeds its maximum at " + path + ".");
        }
    }

    /// <summary>
    /// An integer is any number whose decimal value has no fractional part, so 3.0 passes and 3.5
    /// fails. Numbers outside the decimal range fail too.
    /// </summary>
    private static bool MatchesType(string type, JsonElement value) => type switch
    {
        "object" => value.ValueKind == JsonValueKind.Object,
        "array" => value.ValueKind == JsonValueKind.Array,
        "string" => value.ValueKind == JsonValueKind.String,
        "integer" => value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number) && decimal.Truncate(number) == number,
        "number" => value.ValueKind == JsonValueKind.Number,
        "boolean" => value.ValueKind is JsonValueKind.True or JsonValueKind.False,
        "null" => value.ValueKind == JsonValueKind.Null,
        _ => throw new InvalidOperationException("Unsupported directory schema type.")
    };

    private static void ValidateObject(JsonElement rule, JsonElement value, string path, int depth, ref int checks)
    {
        // Required names are checked only for presence; their values are validated by the
        // properties loop.
        if (rule.TryGetProperty("required", out var required)) foreach (var name in required.EnumerateArray()) if (!value.TryGetProperty(name.GetString()!, out _)) Invalid("Missing required property at " + path + ".");
        var hasProperties = rule.TryGetProperty("properties", out var properties);
        var hasExtra = rule.TryGetProperty("additionalProperties", out var extra);
        // Named properties use their own rules. Other properties are refused when
        // additionalProperties is false, validated when it is an object, and accepted when it is
        // true or absent. Child paths read like "$.service.name".
        foreach (var property in value.EnumerateObject())
            if (hasProperties && properties.TryGetProperty(property.Name, out var child)) ValidateRule(child, property.Value, path + "." + property.Name, depth + 1, ref checks);
            else if (hasExtra)
            {
                if (extra.ValueKind == JsonValueKind.False) Invalid("Unexpected property at " + path + ".");
                if (extra.ValueKind == JsonValueKind.Object) ValidateRule(extra, property.Value, path + "." + property.Name, depth + 1, ref checks);
            }
    }

    private static void ValidateArray(JsonElement rule, JsonElement value, string path, int depth, ref int checks)
    {
        var count = value.GetArrayLength();
        if (rule.TryGetProperty("minItems", out var minimum) && count < minimum.GetInt32()) Invalid("Array is too short at " + path + ".");
        if (rule.TryGetProperty("maxItems", out var maximum) && count > maximum.GetInt32()) Invalid("Array is too long at " + path + ".");
        // Uniqueness is checked pairwise, and every comparison counts against MaxChecks. For
        // example, 1,000 items cost 499,500 comparisons, about half the budget.
        if (rule.TryGetProperty("uniqueItems", out var unique) && unique.GetBoolean())
            for (var left = 0; left < count; left++)
                for (var right = 0; right < left; right++)
                {
                    if (++checks > MaxChecks) Invalid("Array comparison exceeds its structural limit.");
                    if (JsonElement.DeepEquals(value[left], value[right])) Invalid("Array contains a repeated item at " + path + ".");
                }
        // Item paths use "[]" without an index, so a fault names the array but not the element.
        if (rule.TryGetProperty("items", out var itemRule)) foreach (var item in value.EnumerateArray()) ValidateRule(itemRule, item, path + "[]", depth + 1, ref checks);
    }

    private static void ValidateString(JsonElement rule, string value, string path)
    {
        // Lengths count Unicode scalar values, so a character stored as a surrogate pair counts as
        // 1, not 2.
        var runes = value.EnumerateRunes().Count();
        if (rule.TryGetProperty("minLength", out var minimum) && runes < minimum.GetInt32()) Invalid("String is too short at " + path + ".");
        if (rule.TryGetProperty("maxLength", out var maximum) && runes > maximum.GetInt32()) Invalid("String is too long at " + path + ".");
        if (rule.TryGetProperty("pattern", out var pattern))
        {
            // Regex.IsMatch looks for a match anywhere in the string, so a pattern restricts the
            // whole value only if it carries its own anchors. A timeout is reported as an invalid
            // record.
            try { if (!Regex.IsMatch(value, pattern.GetString()!, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))) Invalid("String does not match its pattern at " + path + "."); }
            catch (RegexMatchTimeoutException) { Invalid("String pattern validation exceeded its time limit."); }
        }
        if (rule.TryGetProperty("format", out var format))
        {
            var valid = format.GetString() switch { "date-time" => IsUtcTimestamp(value), "uri" => IsAbsoluteUri(value), _ => throw new InvalidOperationException("Unsupported directory schema format.") };
            if (!valid) Invalid("String has an invalid format at " + path + ".");
        }
    }

    private static bool IsAbsoluteUri(string value)
    {
        // After the scheme and well-formedness checks, every character must be an ASCII letter or
        // digit or one of the listed URI characters.
        if (!UriScheme.IsMatch(value) || !Uri.IsWellFormedUriString(value, UriKind.Absolute)) return false;
        for (var i = 0; i < value.Length; i++)
        {
            var character = value[i];
            if (!char.IsAsciiLetterOrDigit(character) && ":/?#[]@!$&'()*+,;=-._~%".IndexOf(character) < 0) return false;
            // Each '%' must be followed by two hex digits, which are then skipped. For example,
            // "a%2" fails because i + 2 reaches the length.
            if (character == '%') { if (i + 2 >= value.Length || !Uri.IsHexDigit(value[i + 1]) || !Uri.IsHexDigit(value[i + 2])) return false; i += 2; }
        }
        return true;
    }

    /// <summary>
    /// The attribute lets flow analysis treat each call as terminating, for example after a failed
    /// TryGetDecimal leaves the number unassigned.
    /// </summary>
    [DoesNotReturn]
    private static void Invalid(string message) => throw new ApiFault(400, "invalid_record", message);
}
