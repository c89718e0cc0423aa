/*
 * Validates public contribution payloads by kind and throws an ApiFault with status 400 on the
 * first violation found. "source" and "source_lead" go through Check, a small JSON Schema
 * interpreter, against the embedded schema or a schema built in code. "gap" goes through the gap
 * contract's schema and then its parser, while correction, observation and bundle use hand-written
 * field rules. The schema properties are built once during type initialization in declaration
 * order, so SubmissionSchema can read SourceSchema and SourceLeadSchema, which are declared above
 * it.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace DaldeLio;
public static class PublicContributionValidation
{
    /// <summary>
    /// Check resolves every "$ref" against this element, so any referenced definitions must exist
    /// inside it.
    /// </summary>
    public static JsonElement SourceSchema { get; } = LoadSchema();
    /// <summary>
    /// IsSourceLead compares against this value, and LeadSchema pins it through "const".
    /// </summary>
    public const string SourceLeadVersion = "pelnoro.source-lead.v1";
    public const string SourceLeadChecker = "pelnoro.source-lead-url-check.v1";
    public static JsonElement SourceLeadSchema { get; } = LeadSchema();
    public static JsonElement SourceSubmissionSchema { get; } = SubmissionSchema();
    /// <summary>
    /// Non-objects return false before TryGetProperty, which would throw on them; a missing field,
    /// a non-string value or a different version string also gives false.
    /// </summary>
    public static bool IsSourceLead(JsonElement input)
        => input.ValueKind == JsonValueKind.Object && input.TryGetProperty("schema_version", out var v)
           && v.ValueKind == JsonValueKind.String && v.GetString() == SourceLeadVersion;
    private static JsonElement LeadSchema()
    {
        // Reuses the gap contract's subject definition as the optional parent; the deep clone
        // means the type change below edits a copy, and widening the type to object-or-null lets a
        // lead send "parent": null.
        var parent = PublicGapContract.InputSchema()["properties"]!["subject"]!.DeepClone().AsObject();
        parent["type"] = new JsonArray("object", "null");
        // The request_id rules repeat the 8–128 length and the pattern that ValidateCore enforces
        // later, and the "uri" format makes Check route source_url through PublicUrl.
        return new JsonObject
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["required"] = new JsonArray("schema_version", "request_id", "source_url"),
            ["properties"] = new JsonObject
            {
                ["schema_version"] = new JsonObject { ["const"] = SourceLeadVersion },
                ["request_id"] = new JsonObject { ["type"] = "string", ["minLength"] = 8, ["maxLength"] = 128, ["pattern"] = "^[A-Za-z0-9][A-Za-z0-9._:-]+$" },
                ["source_url"] = new JsonObject { ["type"] = "string", ["format"] = "uri", ["maxLength"] = 2000 },
                ["parent"] = parent
            }
        }.Deserialize<JsonElement>();
    }
    private static JsonElement SubmissionSchema()
    {
        // Re-parses the source schema as a mutable node so it can become one branch of oneOf;
        // $schema and $id are removed and $defs is lifted to the root, so "#/$defs/..." references
        // still resolve against the combined document.
        var common = JsonNode.Parse(SourceSchema.GetRawText())!.AsObject();
        common.Remove("$schema"); common.Remove("$id"); common.Remove("$defs", out var defs);
        var schema = new JsonObject
        {
            ["type"] = "object",
            ["oneOf"] = new JsonArray(common, JsonNode.Parse(SourceLeadSchema.GetRawText())!)
        };
        // Only added back when the source schema actually had $defs.
        if (defs is not null) schema["$defs"] = defs;
        return schema.Deserialize<JsonElement>();
    }
    /// <summary>
    /// A missing or misnamed embedded resource fails during type initialization; Clone is needed
    /// because disposing the JsonDocument invalidates its RootElement.
    /// </summary>
    private static JsonElement LoadSchema()
    { using var s = typeof(PublicContributionValidation).Assembly
          .GetManifestResourceStream("DaldeLio.PublicSourceSchema")!; using var d = JsonDocument.Parse(s); return d.RootElement.Clone(); }
    /// <summary>
    /// Hand-written rules and schema checks all report code contribution_invalid, with a message
    /// shaped like "path: detail".
    /// </summary>
    private static ApiFault Bad(string path, string detail) => new(400, "contribution_invalid", $"{path}: {detail}");
    /// <summary>
    /// The public entry point always uses Strict, which adds the scan for credential-like strings
    /// in Privacy.
    /// </summary>
    public static void Validate(string kind, JsonElement input)
        => Validate(kind, input, PublicContributionPolicy.Strict);
    internal static void Validate(string kind, JsonElement input, PublicContributionPolicy policy)
    {
        // GetProperty on an absent key, or GetString/GetInt32/GetArrayLength on the wrong value
        // kind, throws one of these exception types; each is turned into a single generic 400,
        // which lets the rules below read fields directly.
        try { ValidateCore(kind, input, policy); }
        catch (Exception e) when (e is InvalidOperationException or KeyNotFoundException or FormatException) { throw Bad("request", "missing or malformed field type"); }
    }
    private static void ValidateCore(string kind, JsonElement input, PublicContributionPolicy policy)
    {
        // Source contributions rely on the schema plus the shared checks at the end of this
        // method.
        if (kind == "source") Check(input, SourceSchema, "request");
        else if (kind == "source_lead")
        {
            Check(input, SourceLeadSchema, "request");
            // GetProperty cannot miss here because the schema requires source_url as a string.
            PublicUrl(input.GetProperty("source_url").GetString()!);
        }
        else if (kind == "gap")
        {
            // The schema pass rejects structural errors with field paths first, then Parse applies
            // the contract's own rules.
            Check(input, PublicGapContract.InputSchema().Deserialize<JsonElement>(), "request");
            PublicGapContract.Parse(input);
        }
        else
        {
            // Each list serves both as the set of permitted names and, minus the optional names
            // filtered below, as the required set; an unknown kind throws from inside this
            // expression before the input is inspected.
            string[] allowed = kind == "correction" ? ["request_id", "public_intake", "service_id", "expected_version", "changes", "source_urls", "reason"]
                : kind == "observation" ? ["request_id", "public_intake", "service_id", "service_version", "profile_id", "recipe_id", "recipe_revision", "http_status", "error_code", "ref", "ticket", "occurred_at", "environment", "input_category", "stage", "outcome", "checks_performed", "unknowns", "evidence_urls"]
                : kind == "bundle" ? ["request_id", "public_intake", "title", "items", "connections"]
                : throw Bad("kind", "unsupported");
            // Any property name outside the list rejects the whole request.
            if (input.ValueKind != JsonValueKind.Object || input.EnumerateObject().Any(p => !allowed.Contains(p.Name))) throw Bad("request", "unsupported fields");
            // Only observation fields are exempted here, so every correction and bundle field is
            // required. For example, an observation without "ticket" passes, but one without
            // "stage" fails with "stage: required".
            foreach (string required in allowed.Where(f => f is not ("service_version" or "recipe_revision" or "profile_id" or "error_code" or "recipe_id" or "http_status" or "ref" or "ticket")))
                if (!input.TryGetProperty(required, out _)) throw Bad(required, "required");
            if (kind == "correction")
            {
                // Must fit an Int32 and be at least 1, so 0, 1.5 and "2" all fail.
                if (!input.GetProperty("expected_version").TryGetInt32(out var v) || v < 1) throw Bad("expected_version", "positive integer required");
                if (input.GetProperty("changes").ValueKind != JsonValueKind.Object || !input.GetProperty("changes").EnumerateObject().Any()) throw Bad("changes", "nonempty object required");
                // The reason must have 1–2000 characters, and there must be 1–5 source URLs, each
                // accepted by PublicUrl.
                Text(input, "reason", 1, 2000); Urls(input.GetProperty("source_urls"), 1, 5);
            }
            if (kind == "observation")
            {
                // Nullable identifier attributes stay identifiable and deliberately
                // bounded without becoming an invitation to submit private details.
                foreach (string identifier in new[] { "profile_id", "recipe_id", "error_code", "ref", "ticket" })
                    if (input.TryGetProperty(identifier, out var v) && v.ValueKind != JsonValueKind.Null)
                    { var text = Text(input, identifier, 1, 128); if (!System.Text.RegularExpressions.Regex.IsMatch(text, "^[A-Za-z0-9][A-Za-z0-9._:~-]*$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)) throw Bad(identifier, "public identifier required"); }
                // A non-null revision must be an integer of at least 1 and needs a string
                // recipe_id. For example, revision 3 with a null recipe_id fails, and revision 0
                // fails.
                if (input.TryGetProperty("recipe_revision", out var rv) && rv.ValueKind != JsonValueKind.Null && (!rv.TryGetInt32(out var rev) || rev < 1 || !input.TryGetProperty("recipe_id", out var rid) || rid.ValueKind != JsonValueKind.String)) throw Bad("recipe_revision", "positive revision requires recipe_id");
                // Integer HTTP codes only, e.g. 200, 201, 401 or 409; null is allowed,
                // arbitrary strings are not.
                if (input.TryGetProperty("http_status", out var status) && status.ValueKind != JsonValueKind.Null && (!status.TryGetInt32(out var code) || code is < 100 or > 599)) throw Bad("http_status", "HTTP status required");
                // These fields are checked only for type and length.
                Text(input, "environment", 1, 2000); Text(input, "input_category", 1, 300);
                // The 5-minute allowance absorbs clock skew: a timestamp two minutes ahead passes
                // and one ten minutes ahead fails. With DateTimeStyles.None, a value without an
                // offset is read in the server's local offset.
                if (!DateTimeOffset.TryParse(Text(input, "occurred_at", 1, 100), CultureInfo.InvariantCulture, DateTimeStyles.None, out var occurred) || occurred > DateTimeOffset.UtcNow.AddMinutes(5)) throw Bad("occurred_at", "valid nonfuture time required");
                if (!new[] { "connection", "authentication", "installation", "execution", "output_check", "user_confirmation" }.Contains(Text(input, "stage", 1, 80))) throw Bad("stage", "unsupported stage");
                if (!new[] { "passed", "partial", "failed", "not_tested", "unknown", "task_success" }.Contains(Text(input, "outcome", 1, 80))) throw Bad("outcome", "unsupported outcome");
                // Both lists may be empty but hold at most 30 strings of up to 1500 characters
                // each, and up to 20 evidence URLs are allowed.
                Strings(input.GetProperty("checks_performed"), 0, 30, 1500); Strings(input.GetProperty("unknowns"), 0, 30, 1500); Urls(input.GetProperty("evidence_urls"), 0, 20);
                // A task_success outcome must name at least one check that was actually performed.
                if (input.GetProperty("outcome").GetString() == "task_success" && input.GetProperty("checks_performed").GetArrayLength() == 0) throw Bad("checks_performed", "task_success requires actual check scope");
                // Optional; when present and non-null it must be an integer of at least 1.
                if (input.TryGetProperty("service_version", out var serviceVersion) && serviceVersion.ValueKind != JsonValueKind.Null && (!serviceVersion.TryGetInt32(out var sv) || sv < 1)) throw Bad("service_version", "positive integer or null required");
            }
            if (kind == "bundle")
            {
                Text(input, "title", 2, 200); var items = input.GetProperty("items"); var connections = input.GetProperty("connections");
                // A bundle needs 1–30 items and 0–60 connections.
                if (items.ValueKind != JsonValueKind.Array || items.GetArrayLength() is < 1 or > 30 || connections.ValueKind != JsonValueKind.Array || connections.GetArrayLength() > 60) throw Bad("items/connections", "bounded arrays required");
                // Each item must have exactly service_id, version and role, and version must be a
                // positive Int32.
                foreach (var item in items.EnumerateArray()) { Fields(item, "service_id", "version", "role"); Text(item, "service_id", 1, 100); Text(item, "role", 1, 500); if (!item.GetProperty("version").TryGetInt32(out var versionNumber) || versionNumber < 1) throw Bad("version", "positive integer required"); }
                // Each connection must have exactly from, to, conditions and unknowns, with up to
                // 20 strings per list.
                foreach (var c in connections.EnumerateArray()) { Fields(c, "from", "to", "conditions", "unknowns"); Text(c, "from", 1, 100); Text(c, "to", 1, 100); Strings(c.GetProperty("conditions"), 0, 20, 1500); Strings(c.GetProperty("unknowns"), 0, 20, 1500); }
            }
        }
        // source_lead has no public_intake field, so it is exempt. Every other kind needs the JSON
        // literal true, so "true" or 1 fails, and a missing field surfaces as the generic
        // malformed-field fault.
        if (kind != "source_lead" && input.GetProperty("public_intake").ValueKind is not JsonValueKind.True) throw Bad("public_intake", "explicit true required");
        string id = Text(input, "request_id", 8, 128);
        // The ID must start with a letter or digit, followed by at least one character from the
        // allowed set; the length was already bounded to 8–128 characters above.
        if (!System.Text.RegularExpressions.Regex.IsMatch(id, "^[A-Za-z0-9][A-Za-z0-9._:-]+$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)) throw Bad("request_id", "invalid stable identifier");
        // correction and observation list service_id as allowed and required, so this only bounds
        // its type and length.
        if (kind is "correction" or "observation") Text(input, "service_id", 1, 100);
        // Runs last over the whole tree, so a nested private field name fails even after all
        // structural rules have passed.
        Privacy(input, policy);
    }
    private static void Fields(JsonElement input, params string[] fields)
    {
        // Enforces an exact key set, rejecting both extra and missing keys, with one generic
        // message for either case.
        if (input.ValueKind != JsonValueKind.Object || input.EnumerateObject().Any(p => !fields.Contains(p.Name)) || fields.Any(f => !input.TryGetProperty(f, out _))) throw Bad("object", "required fixed fields");
    }
    /// <summary>
    /// Returns the string so callers can test its content; lengths are counted in UTF-16 code
    /// units.
    /// </summary>
    private static string Text(JsonElement o, string key, int min, int max)
    { if (!o.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.String || v.GetString()!.Length < min || v.GetString()!.Length > max) throw Bad(key, "invalid text size/type"); return v.GetString()!; }
    /// <summary>
    /// The count is bounded on both sides but each element only from above, so empty strings are
    /// accepted.
    /// </summary>
    private static void Strings(JsonElement a, int min, int max, int length) { if (a.ValueKind != JsonValueKind.Array || a.GetArrayLength() < min || a.GetArrayLength() > max || a.EnumerateArray().Any(x => x.ValueKind != JsonValueKind.String || x.GetString()!.Length > length)) throw Bad("list", "invalid text array"); }
    /// <summary>
    /// Strings runs first so every element is known to be a string before GetString.
    /// </summary>
    private static void Urls(JsonElement a, int min, int max) { Strings(a, min, max, 2000); foreach (var x in a.EnumerateArray()) PublicUrl(x.GetString()!); }
    public static Uri PublicUrl(string url)
    {
        if (url.Length > 2000 || url.Any(char.IsControl) || !Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != "https" || u.Port != 443 || u.UserInfo.Length > 0 || u.IsLoopback
            || !u.DnsSafeHost.Contains('.') || u.DnsSafeHost.EndsWith(".local", StringComparison.OrdinalIgnoreCase)
            || u.HostNameType != UriHostNameType.Dns) throw new ApiFault(400, "source_url_invalid", "来源须为不含凭据的公开HTTPS网址（443端口）。");
        // Names are unescaped and matched whole and case-insensitively, and values are never
        // inspected. For example, "?Token=1" and "?X-Amz-Signature=..." are rejected, but
        // "?page=token" is allowed.
        foreach (string part in u.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            string key = Uri.UnescapeDataString(part.Split('=', 2)[0]);
            if (System.Text.RegularExpressions.Regex.IsMatch(key, "^(token|access_token|api[_-]?key|password|secret|signature|sig|authorization|auth|x-amz-.*|x-goog-.*)$", System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase)) throw new ApiFault(400, "source_private_url", "来源链接不可含私人凭据或签名。");
        }
        return u;
    }
    private static void Privacy(JsonElement element, PublicContributionPolicy policy)
    {
        // Recurses through every property and array element. Property names must match a listed
        // name in full, ignoring case, so "API-KEY" fails while longer names like "user_password"
        // are not matched. Under Strict, strings holding a PEM "PRIVATE KEY-----" marker or
        // "Bearer" followed by 12 or more token characters are rejected.
        if (element.ValueKind == JsonValueKind.Object) foreach (var p in element.EnumerateObject()) { if (System.Text.RegularExpressions.Regex.IsMatch(p.Name, "^(password|access_token|api[_-]?key|private_key|cookie|authorization)$", System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase)) throw Bad(p.Name, "private fields must not be submitted"); Privacy(p.Value, policy); }
        else if (element.ValueKind == JsonValueKind.Array) foreach (var x in element.EnumerateArray()) Privacy(x, policy);
        else if (element.ValueKind == JsonValueKind.String && policy == PublicContributionPolicy.Strict && (element.GetString()!.Contains("PRIVATE KEY-----", StringComparison.Ordinal) || System.Text.RegularExpressions.Regex.IsMatch(element.GetString()!, @"\bBearer\s+[A-Za-z0-9._~-]{12,}", System.Text.RegularExpressions.RegexOptions.CultureInvariant))) throw Bad("content", "credential-like content rejected");
    }
    /// <summary>
    /// Supports $ref, anyOf, type, const, enum, required, properties, additionalProperties,
    /// minItems, maxItems, items, minLength, maxLength, pattern and format, and ignores any other
    /// keyword; path accumulates a dotted location for messages such as "request.source_url".
    /// </summary>
    private static void Check(JsonElement value, JsonElement schema, string path)
    {
        if (schema.TryGetProperty("$ref", out var reference))
        {
            var target = SourceSchema;
            // The first two characters ("#/") are dropped and each segment is walked from the
            // SourceSchema root, so "#/$defs/x" resolves to $defs then x; the return below means
            // keywords beside $ref are not applied.
            foreach (string part in reference.GetString()![2..].Split('/'))
                target = target.GetProperty(part);
            Check(value, target, path);
            return;
        }
        if (schema.TryGetProperty("anyOf", out var variants))
        {
            // The first variant that passes wins, and failures of earlier variants are discarded.
            foreach (var variant in variants.EnumerateArray())
            {
                try { Check(value, variant, path); return; }
                catch (ApiFault) { }
            }
            throw Bad(path, "no permitted value type");
        }
        // type may be a single name or an array of names, and the value must match at least one of
        // them.
        if (schema.TryGetProperty("type", out var type) &&
            !(type.ValueKind == JsonValueKind.Array ? type.EnumerateArray().Any(t => Has(value, t.GetString()!)) : Has(value, type.GetString()!)))
            throw Bad(path, "wrong type");
        if (schema.TryGetProperty("const", out var const_) && !JsonElement.DeepEquals(value, const_))
            throw Bad(path, "fixed value required");
        if (schema.TryGetProperty("enum", out var enum_) && !enum_.EnumerateArray().Any(x => JsonElement.DeepEquals(value, x)))
            throw Bad(path, "unsupported value");
        if (value.ValueKind == JsonValueKind.Object)
        {
            if (schema.TryGetProperty("required", out var required))
                foreach (var name in required.EnumerateArray()) if (!value.TryGetProperty(name.GetString()!, out _)) throw Bad($"{path}.{name}", "required");
            // Properties without a schema entry are allowed unless additionalProperties is exactly
            // false.
            foreach (var property in value.EnumerateObject())
            {
                if (schema.TryGetProperty("properties", out var properties) && properties.TryGetProperty(property.Name, out var child))
                    Check(property.Value, child, $"{path}.{property.Name}");
                else if (schema.TryGetProperty("additionalProperties", out var additional) && additional.ValueKind == JsonValueKind.False)
                    throw Bad($"{path}.{property.Name}", "unknown field");
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            int count = value.GetArrayLength();
            if ((schema.TryGetProperty("minItems", out var min) && count < min.GetInt32()) ||
                (schema.TryGetProperty("maxItems", out var max) && count > max.GetInt32())) throw Bad(path, "array size");
            if (schema.TryGetProperty("items", out var items)) foreach (var item in value.EnumerateArray()) Check(item, items, $"{path}[]");
        }
        else if (value.ValueKind == JsonValueKind.String)
        {
            string text = value.GetString()!;
            if ((schema.TryGetProperty("minLength", out var min) && text.Length < min.GetInt32()) ||
                (schema.TryGetProperty("maxLength", out var max) && text.Length > max.GetInt32())) throw Bad(path, "text length");
            // Patterns come from schema data, so each match has a 100 ms time limit.
            if (schema.TryGetProperty("pattern", out var pattern) &&
                !System.Text.RegularExpressions.Regex.IsMatch(text, pattern.GetString()!, System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)))
                throw Bad(path, "text pattern");
            if (schema.TryGetProperty("format", out var format))
            {
                // A uri-format failure comes from PublicUrl, so it uses its source_url_invalid
                // code rather than contribution_invalid.
                if (format.GetString() == "uri") PublicUrl(text);
                if (format.GetString() == "date-time" && !DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                    throw Bad(path, "date-time required");
            }
        }
        // integer requires a value TryGetInt64 accepts, so 3 passes and 3.5 fails; an unknown type
        // name never matches.
        bool Has(JsonElement v, string t) => t switch
        {
            "null" => v.ValueKind == JsonValueKind.Null,
            "string" => v.ValueKind == JsonValueKind.String,
            "object" => v.ValueKind == JsonValueKind.Object,
            "array" => v.ValueKind == JsonValueKind.Array,
            "boolean" => v.ValueKind is JsonValueKind.True or JsonValueKind.False,
            "integer" => v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out _),
            "number" => v.ValueKind == JsonValueKind.Number, _ => false
        };
    }
}
