/*
 * Turns a model's suggested reply text into a reviewable task draft without adopting it. Prepare
 * builds a Preparation, which checks the request packet, bounds and decodes the raw text, removes
 * one outer wrapper, renames known aliases and checks each field against the task-v1 shape. Each
 * problem becomes an issue, each tolerated rewrite an adaptation and each unrecognized field an
 * unknown entry, all held in lists on that one instance. Prose, undecodable JSON and JSON strings
 * holding prose fall back to an editable description draft. A reply is generated through
 * IntentAssistContract only when no issue was recorded; otherwise the draft is returned marked
 * needs_correction.
 */
namespace DaldeLio;

public static class IntentSuggestionAdapter
{
    /// <summary>
    /// Cap on the raw suggestion, measured in UTF-8 bytes rather than characters. Run checks it
    /// before any parsing, so a 70,000-byte reply yields a too_large issue and an empty retained
    /// text.
    /// </summary>
    public const int MaximumBytes = 65_536;
    /// <summary>
    /// Nesting limit passed to every JsonDocument.Parse here. Deeper input throws, and Run turns
    /// that into an invalid_json issue.
    /// </summary>
    public const int MaximumDepth = 20;
    /// <summary>
    /// UTF-8 without a BOM and with throwOnInvalidBytes set. GetByteCount therefore throws
    /// EncoderFallbackException on an unpaired surrogate instead of substituting, and Run reports
    /// that as encoding_invalid.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8 =
        new(false, true);

    private static readonly string[] ParameterKeys =
    {
        "query", "all", "any", "title", "description", "operation",
        "card_type", "target_hint", "patch", "goal_summary", "sharing_mode",
        "budget"
    };

    /// <summary>
    /// Names that would grant identity, permission, pricing or execution. They are matched
    /// case-insensitively, so "Token" or "API_KEY" is flagged authority_not_adopted even though
    /// declared-key checks elsewhere are ordinal.
    /// </summary>
    private static readonly HashSet<string> Authority = new(new[]
    {
        "owner", "owner_id", "principal", "principal_id", "account",
        "account_id", "verified", "status", "visibility", "id", "version",
        "authorization", "execute", "tools", "price", "price_unit",
        "endpoint", "token", "password", "api_key"
    }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each call gets a fresh Preparation, so the issue, adaptation and unknown lists and the layer
    /// counters never carry over from one suggestion to the next.
    /// </summary>
    public static IntentSuggestionDraft Prepare(
        string raw,
        System.Text.Json.JsonElement packet,
        string origin) => new Preparation(raw, packet, origin).Run();

    /// <summary>
    /// Holds all state for one suggestion. The lists and counters only grow during Run, and Done
    /// exposes read-only views over these same lists.
    /// </summary>
    private sealed class Preparation
    {
        private readonly string raw;
        private readonly string origin;
        private readonly System.Text.Json.JsonElement packet;
        /// <summary>
        /// Counts JSON string layers decoded so far and is shared by Decode and Unwrap.
        /// Incrementing past two throws FormatException, so a third string layer is rejected.
        /// </summary>
        private int stringLayers;
        /// <summary>
        /// Counts stripped code fences across every Decode call. Only one fence is accepted per
        /// suggestion, even when a second appears inside a decoded string.
        /// </summary>
        private int fences;
        private readonly List<IntentDraftIssue> issues = [];
        private readonly List<string> adaptations = [];
        private readonly List<string> unknown = [];
        /// <summary>
        /// The user's own task input, taken from packet.input. It stays empty if the packet has no
        /// string input, and it is passed into every draft.
        /// </summary>
        private string original = "";
        /// <summary>
        /// Set from the packet by IntentAssistContract.RequestId. Empty and Unresolved stamp it
        /// into their output; on the invalid-packet path it is still "".
        /// </summary>
        private string requestId = "";

        internal Preparation(
            string raw,
            System.Text.Json.JsonElement packet,
            string origin)
        {
            // A null raw becomes "" so the byte count and the blank check in Run always have a
            // string to work on.
            this.raw = raw ?? "";
            this.packet = packet;
            this.origin = origin;
        }

        /// <summary>
        /// Lowercased JSON kind name used as an issue's actual value, e.g. "object", "string" or
        /// "true". A missing node or a JSON null node gives "null".
        /// </summary>
        private static string Kind(System.Text.Json.Nodes.JsonNode? n) =>
            n?.GetValueKind().ToString().ToLowerInvariant() ?? "null";

        private static string Type(System.Text.Json.JsonElement v) =>
            v.ValueKind.ToString().ToLowerInvariant();

        /// <summary>
        /// True only when the property exists and carries content. Null, empty arrays, empty
        /// objects and blank strings count as absent; any number or boolean, even false or 0,
        /// counts as present. Unwrap relies on this so an empty tool_calls list does not block a
        /// text reply.
        /// </summary>
        private static bool Active(
            System.Text.Json.JsonElement p,
            string key)
        {
            return p.TryGetProperty(key, out var candidate) &&
                candidate.ValueKind switch
                {
                    System.Text.Json.JsonValueKind.Undefined or
                      System.Text.Json.JsonValueKind.Null => false,
                    System.Text.Json.JsonValueKind.Array =>
                        candidate.GetArrayLength() > 0,
                    System.Text.Json.JsonValueKind.Object =>
                        candidate.EnumerateObject().Any(),
                    System.Text.Json.JsonValueKind.String =>
                        !string.IsNullOrWhiteSpace(candidate.GetString()),
                    _ => true
                };
        }

        /// <summary>
        /// Issues are never de-duplicated, so one field can collect several, such as too_long and
        /// required.
        /// </summary>
        private void Issue(
            string field,
            string code,
            string expected,
            string actual,
            string message)
        {
            issues.Add(new IntentDraftIssue(
                field, code, expected, actual, message));
        }

        /// <summary>
        /// Ordinal de-duplication keeps each unknown field path once, even when several checks
        /// reach it.
        /// </summary>
        private void Unknown(string field)
        {
            if (!unknown.Contains(field, StringComparer.Ordinal))
                unknown.Add(field);
        }

        /// <summary>
        /// Adaptation codes are kept once each, in first-seen order.
        /// </summary>
        private void Adapt(string code)
        {
            if (!adaptations.Contains(code, StringComparer.Ordinal))
                adaptations.Add(code);
        }

        /// <summary>
        /// Round-trips a mutable node into an immutable JsonElement, for the draft and for the
        /// contract call.
        /// </summary>
        private static System.Text.Json.JsonElement Element(
            System.Text.Json.Nodes.JsonNode n) =>
            System.Text.Json.JsonSerializer.SerializeToElement(n);

        /// <summary>
        /// The draft is ready_for_review only when a generated reply is supplied; every other path
        /// gives needs_correction. retained defaults to the raw text, and the size and encoding
        /// failures pass "" so that text is not carried.
        /// </summary>
        private IntentSuggestionDraft Done(
            System.Text.Json.JsonElement fields,
            System.Text.Json.JsonElement? reply = null,
            string? retained = null) =>
            new(reply is null ? "needs_correction" : "ready_for_review",
                original,
                retained ?? raw,
                fields,
                reply,
                issues.AsReadOnly(),
                adaptations.AsReadOnly(),
                unknown.AsReadOnly(),
                true, false, false);

        /// <summary>
        /// Skeleton reply with the current request binding filled in and status, action and summary
        /// set to JSON null. Run copies suggestion values over it, so any field the suggestion
        /// omits stays null.
        /// </summary>
        private System.Text.Json.Nodes.JsonObject Empty() =>
            new()
            {
                ["schema_version"] = "pelnoro.intent-task.reply.v1",
                ["request_id"] = requestId,
                ["origin"] = origin,
                ["status"] = null,
                ["action"] = null,
                ["summary"] = null,
                ["parameters"] = new System.Text.Json.Nodes.JsonObject(),
                ["questions"] = new System.Text.Json.Nodes.JsonArray()
            };

        /// <summary>
        /// Used when the decoded value cannot be mapped to fields. It is the same skeleton plus the
        /// whole value under source_payload, which is recorded as unknown so a reviewer sees it was
        /// not adopted.
        /// </summary>
        private System.Text.Json.JsonElement Unresolved(
            System.Text.Json.JsonElement source)
        {
            Unknown("source_payload");
            var design = new
            {
                schema_version = "pelnoro.intent-task.reply.v1",
                request_id = requestId,
                origin,
                status = (string?)null,
                action = (string?)null,
                summary = (string?)null,
                parameters = new { },
                questions = Array.Empty<object>(),
                source_payload = source.Clone()
            };
            return System.Text.Json.JsonSerializer.SerializeToElement(design);
        }

        /// <summary>
        /// Fallback for prose: the whole text becomes parameters.description. action and title
        /// always get required issues, so this path can never produce a generated reply.
        /// </summary>
        private IntentSuggestionDraft Natural(string text)
        {
            var fields = Empty();
            var parameters = fields["parameters"]!.AsObject();
            parameters["description"] = text;
            Unknown("action");
            Unknown("parameters.title");
            Issue("action", "required",
                "choose an existing task action", "missing",
                "请选择这份文字要形成哪种草稿或任务。");
            Issue("parameters.title", "required",
                "a title for a card draft", "missing",
                "若要生成名片或需求，请补充标题。");
            // Text longer than 4,000 characters is still kept; only an issue is added.
            if (text.Length > 4_000)
            {
                Issue("parameters.description", "too_long",
                    "at most4000 characters", "string_too_long",
                    "正文保留在草稿中，请缩短后再审阅。");
            }
            Adapt("natural_text_kept_as_editable_description");
            return Done(Element(fields));
        }

        /// <summary>
        /// Walks the element recursively and adds one duplicate_field issue per repeated property
        /// name, using paths such as "parameters.all[2].key". Returns false if a duplicate was
        /// found at any depth; scalars return true.
        /// </summary>
        private bool Duplicates(
            System.Text.Json.JsonElement value,
            string path = "")
        {
            var valid = true;
            switch (value.ValueKind)
            {
                case System.Text.Json.JsonValueKind.Object:
                    var properties = new HashSet<string>(
                        StringComparer.Ordinal);
                    foreach (var property in value.EnumerateObject())
                    {
                        var full = path.Length == 0
                            ? property.Name
                            : $"{path}.{property.Name}";
                        // Names are compared ordinally, so "Title" and "title" are distinct and
                        // not duplicates.
                        if (!properties.Add(property.Name))
                        {
                            Issue(full, "duplicate_field",
                                "one unambiguous field", "duplicate",
                                "同一字段出现多次，请保留一个明确值。");
                            valid = false;
                        }
                        // Recursion continues after a duplicate, so every repeat in the tree gets
                        // its own issue.
                        valid &= Duplicates(property.Value, full);
                    }
                    break;
                case System.Text.Json.JsonValueKind.Array:
                    var index = 0;
                    foreach (var item in value.EnumerateArray())
                        valid &= Duplicates(item, $"{path}[{index++}]");
                    break;
            }
            return valid;
        }

        /// <summary>
        /// Cheap shape test on trimmed text. Only a leading brace, bracket, quote or code fence, or
        /// the exact literals null, true and false, count as JSON. A bare number such as "42" is
        /// treated as prose and goes to Natural.
        /// </summary>
        private static bool LooksJson(string value) =>
            value.StartsWith('{') || value.StartsWith('[') ||
            value.StartsWith('"') ||
            value.StartsWith("```", StringComparison.Ordinal) ||
            value is "null" or "true" or "false";

        /// <summary>
        /// Strips at most one code fence and up to two JSON string layers, then parses what is
        /// left. Structural problems throw FormatException or a JSON exception, which Run catches.
        /// </summary>
        private System.Text.Json.JsonElement Decode(string text)
        {
            while (true)
            {
                text = text.Trim();
                // Example: "```json\n{\"a\":1}\n```" has label "json" and inner text {"a":1}. A
                // label such as "yaml", a missing closing fence, a missing newline or a second
                // fence inside all throw.
                if (text.StartsWith("```", StringComparison.Ordinal))
                {
                    if (++fences > 1) throw new FormatException();
                    var newline = text.IndexOf('\n');
                    if (newline < 0 ||
                        !text.EndsWith("```", StringComparison.Ordinal))
                        throw new FormatException();
                    var label = text[3..newline].Trim();
                    if (label.Length > 0 &&
                        !label.Equals("json",
                            StringComparison.OrdinalIgnoreCase))
                        throw new FormatException();
                    // Slices from just after the first newline to just before the closing three
                    // backticks.
                    text = text[(newline + 1)..^3].Trim();
                    if (text.Contains("\n```", StringComparison.Ordinal))
                        throw new FormatException();
                    Adapt("complete_json_fence_removed");
                }

                // Text that is not JSON-like at this point, e.g. a decoded string layer holding
                // prose, is returned as a JSON string element. Run later routes that to Natural.
                if (!LooksJson(text))
                {
                    return System.Text.Json.JsonSerializer
                        .SerializeToElement(text);
                }

                using var document = System.Text.Json.JsonDocument.Parse(
                    text, new System.Text.Json.JsonDocumentOptions
                    {
                        MaxDepth = MaximumDepth
                    });
                var root = document.RootElement;
                // On duplicates the root is still returned. The issues Duplicates added make Run
                // stop with an Unresolved draft.
                if (!Duplicates(root)) return root.Clone();
                // Clone is required because the document is disposed at the end of this loop
                // iteration.
                if (root.ValueKind != System.Text.Json.JsonValueKind.String)
                    return root.Clone();
                // A JSON string root is decoded once more. Example: "\"{\\\"a\\\":1}\"" parses to
                // the string {"a":1}, which the next iteration parses as an object.
                if (++stringLayers > 2) throw new FormatException();
                text = root.GetString()!;
                Adapt("json_string_decoded");
            }
        }

        /// <summary>
        /// Removes one outer envelope keyed chat, response, result, suggestion or choices, but only
        /// when it is the single non-metadata key. Ambiguous or unsupported envelopes are reported,
        /// and the value is returned unchanged for the later checks.
        /// </summary>
        private System.Text.Json.JsonElement Unwrap(
            System.Text.Json.JsonElement value)
        {
            if (value.ValueKind != System.Text.Json.JsonValueKind.Object)
                return value;
            var wrappers = value.EnumerateObject()
                .Where(x => x.Name is "chat" or "response" or "result" or
                    "suggestion" or "choices")
                .ToArray();
            if (wrappers.Length == 0) return value;

            // A model can create multiple items or batch data at a site
            // boundary; do not guess which one contains the correct draft.
            string[] outerMetadata =
            {
                "model", "id", "object", "created", "usage",
                "system_fingerprint", "service_tier"
            };
            // Example: {"model":"m","result":{...}} is unwrapped. {"result":{...},"note":"x"}, or
            // an object with two wrapper keys, is reported as ambiguous.
            if (wrappers.Length != 1 ||
                value.EnumerateObject().Any(p =>
                    p.Name != wrappers[0].Name &&
                    !outerMetadata.Contains(p.Name, StringComparer.Ordinal)))
            {
                Issue("raw", "ambiguous_wrapper",
                    "one clear suggestion wrapper", "multiple_candidates",
                    "发现多个候选或混合字段，请选择一份建议。");
                return value;
            }
            var wrapped = wrappers[0].Value;
            // A choices envelope must hold exactly one entry whose message.content is a string. On
            // success, the out parameter rebinds wrapped to that content.
            if (wrappers[0].Name == "choices")
            {
                if (wrapped.ValueKind !=
                        System.Text.Json.JsonValueKind.Array ||
                    wrapped.GetArrayLength() != 1 ||
                    !wrapped[0].TryGetProperty("message",
                        out var message) ||
                    message.ValueKind !=
                        System.Text.Json.JsonValueKind.Object ||
                    !message.TryGetProperty("content", out wrapped) ||
                    wrapped.ValueKind !=
                        System.Text.Json.JsonValueKind.String)
                {
                    Issue("raw.choices", "ambiguous_wrapper",
                        "one text assistant suggestion",
                        "unsupported_shape",
                        "请保留唯一的文字建议。");
                    return value;
                }
                // A role other than assistant, or any non-empty tool_calls or function_call,
                // rejects the choice even when content text is present.
                if ((message.TryGetProperty("role", out var role) &&
                     role.GetString() != "assistant") ||
                    Active(message, "tool_calls") ||
                    Active(message, "function_call"))
                {
                    Issue("raw.choices", "unsupported_wrapper",
                        "a text suggestion without tool actions",
                        "unsupported_shape",
                        "工具调用不能作为任务草稿采用。");
                    return value;
                }
            }
            if (wrapped.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                // A string payload counts against the same two-layer budget as Decode. Decode may
                // then use further layers or the single fence allowance.
                if (++stringLayers > 2) throw new FormatException();
                wrapped = Decode(wrapped.GetString()!);
            }
            else if (wrapped.ValueKind !=
                     System.Text.Json.JsonValueKind.Object)
            {
                Issue("raw", "unsupported_wrapper",
                    "one suggestion object or JSON string", Type(wrapped),
                    "请保留可编辑的建议对象。");
                return value;
            }
            // A second wrapper level is reported, but the inner object is still returned; its
            // issue then blocks a generated reply.
            if (wrapped.ValueKind == System.Text.Json.JsonValueKind.Object &&
                wrapped.EnumerateObject()
                .Any(p => p.Name is "chat" or "response" or "result" or
                    "suggestion" or "choices"))
            {
                Issue("raw", "nested_wrapper",
                    "at most one explicit wrapper", "multiple_wrappers",
                    "外壳已保留，请只选一层明确建议。");
            }
            Adapt("single_explicit_wrapper_removed");
            return wrapped;
        }

        /// <summary>
        /// Renames a single alias to its canonical key. If the canonical key and an alias, or two
        /// aliases, are present together, nothing is renamed and an alias_conflict issue is added.
        /// Example: with path "parameters." and only "name" present, name becomes title and
        /// "parameters.name_to_title" is recorded.
        /// </summary>
        private void Alias(
            System.Text.Json.Nodes.JsonObject value,
            string canonical,
            string path,
            params string[] aliases)
        {
            var candidates = aliases.Prepend(canonical)
                .Where(value.ContainsKey).ToArray();
            if (candidates.Length < 1) return;
            if (candidates.Length > 1)
            {
                Issue(path + canonical, "alias_conflict",
                    "one unambiguous field", "multiple_candidates",
                    "字段及其别名同时存在，请保留一个明确字段。");
                return;
            }
            var name = candidates[0];
            // Key is already canonical: no rename and no adaptation.
            if (name == canonical) return;
            var child = value[name];
            value.Remove(name);
            value[canonical] = child;
            Adapt($"{path}{name}_to_{canonical}");
        }

        /// <summary>
        /// Reads one string field and records issues instead of throwing. It returns the text even
        /// when too long or blank, so callers can still compare it, and returns null only when the
        /// field is missing or not a string. A present JSON null fails as type_invalid with actual
        /// "null".
        /// </summary>
        private string? String(
            System.Text.Json.Nodes.JsonObject obj,
            string name,
            string path,
            int max,
            bool required = true,
            bool nonempty = false)
        {
            if (!obj.TryGetPropertyValue(name, out var node))
            {
                if (required)
                    Issue(path + name, "required", "string", "missing",
                        "请补充这个字段。");
                return null;
            }
            if (node is not System.Text.Json.Nodes.JsonValue value ||
                !value.TryGetValue<string>(out var text))
            {
                Issue(path + name, "type_invalid", "string", Kind(node),
                    "请将这个字段改为文字。");
                return null;
            }
            if (text.Length > max)
            {
                Issue(path + name, "too_long", "bounded string",
                    "string_too_long",
                    "请缩短这个字段，原文仍保留在草稿。");
            }
            if (nonempty && string.IsNullOrWhiteSpace(text))
            {
                Issue(path + name, "required", "nonempty string",
                    "empty_string", "请补充这个字段。");
            }
            return text;
        }

        /// <summary>
        /// Checks for a nonempty string of at most 100 characters that is in a fixed value list,
        /// compared ordinally with no case folding, so "Edit" is rejected.
        /// </summary>
        private void Enum(
            System.Text.Json.Nodes.JsonObject obj,
            string name,
            string path,
            string[] values,
            bool required = true)
        {
            var text = String(obj, name, path, 100, required, true);
            if (text is not null && !values.Contains(text, StringComparer.Ordinal))
            {
                Issue(path + name, "unsupported_value", "one declared task value",
                    "value_not_allowed",
                    "请使用本站已有操作选项，不会自动转换或执行。");
            }
        }

        /// <summary>
        /// Each key outside allowed is recorded as unknown and also gets an issue, whose code
        /// separates authority names from other extras. The keys stay in place for review; nothing
        /// is removed.
        /// </summary>
        private void Keys(
            System.Text.Json.Nodes.JsonObject obj,
            string path,
            params string[] allowed)
        {
            foreach (var pair in obj)
            {
                if (!allowed.Contains(pair.Key, StringComparer.Ordinal))
                {
                    Unknown(path + pair.Key);
                    Issue(path + pair.Key,
                        Authority.Contains(pair.Key)
                            ? "authority_not_adopted"
                            : "unsupported_field",
                        "a declared task-v1 field", Kind(pair.Value),
                        "这个字段保留供本人修改，不能直接作为权限、报价或任务参数采用。");
                }
            }
        }

        /// <summary>
        /// Checks the condition list under p[key]. A missing list is inserted as an empty array, so
        /// the draft always carries it, and is recorded as unknown rather than treated as
        /// satisfied.
        /// </summary>
        private void Conditions(
            System.Text.Json.Nodes.JsonObject p,
            string key)
        {
            if (!p.ContainsKey(key))
            {
                p[key] = new System.Text.Json.Nodes.JsonArray();
                Unknown("parameters." + key);
                Adapt($"parameters.{key}_missing_conditions_undeclared");
                return;
            }
            if (p[key] is not System.Text.Json.Nodes.JsonArray array)
            {
                Issue("parameters." + key, "type_invalid",
                    "condition array", Kind(p[key]),
                    "请使用条件列表；未声明不代表已经符合。");
                return;
            }
            // More than 64 entries is reported, but every entry is still checked.
            if (array.Count > 64)
            {
                Issue("parameters." + key, "too_many",
                    "at most64 conditions", "array_too_long",
                    "请减少条件数量。");
            }
            for (var i = 0; i < array.Count; i++)
            {
                var prefix = $"parameters.{key}[{i}].";
                if (array[i] is not System.Text.Json.Nodes.JsonObject item)
                {
                    Issue(prefix.TrimEnd('.'), "type_invalid",
                        "condition object", Kind(array[i]),
                        "请修正这条条件。");
                    continue;
                }
                // Each condition needs a declared key name and a scalar value. Objects, arrays and
                // nulls are rejected as values.
                Keys(item, prefix, "key", "value");
                Enum(item, "key", prefix, new[]
                {
                    "input_format", "output_format", "execution_location",
                    "runtime_os", "cpu_only", "gpu_required",
                    "runtime_network_required", "setup_network_required",
                    "operation"
                });
                // value is null both for a missing property and for an explicit JSON null; both
                // fail the kind check below.
                item.TryGetPropertyValue("value", out var value);
                if (value is null || value.GetValueKind()
                    is not (System.Text.Json.JsonValueKind.String
                        or System.Text.Json.JsonValueKind.Number
                        or System.Text.Json.JsonValueKind.True
                        or System.Text.Json.JsonValueKind.False))
                {
                    Issue(prefix + "value", "type_invalid",
                        "string,finite number or boolean", Kind(value),
                        "条件值不能包含账号、工具或执行对象。");
                }
                else if (
                    value.GetValueKind() == System.Text.Json.JsonValueKind.String &&
                    value.GetValue<string>().Length > 4_000)
                {
                    Issue(prefix + "value", "too_long",
                        "at most4000 characters", "string_too_long",
                        "请缩短条件值。");
                }
                else if (
                    value.GetValueKind() == System.Text.Json.JsonValueKind.Number &&
                    ((value as System.Text.Json.Nodes.JsonValue)!
                        .TryGetValue<double>(out var number) == false ||
                     !double.IsFinite(number)))
                {
                    // Reached when a number cannot be read as a double or reads as a non-finite
                    // value.
                    Issue(prefix + "value", "number_invalid",
                        "finite number", "number_out_of_range",
                        "请填写有限数值。");
                }
            }
        }

        /// <summary>
        /// Checks parameters according to the action, and the allowed keys differ per action.
        /// Unrecognized actions, and a null action, fall through to the last branch, which only
        /// flags authority names.
        /// </summary>
        private void Parameters(
            System.Text.Json.Nodes.JsonObject p,
            string action)
        {
            if (action is "draft_capability" or "draft_need")
            {
                // Aliases run before Keys, so "name" or "details" is accepted as title or
                // description instead of being flagged unknown.
                Alias(p, "title", "parameters.", "name", "标题");
                Alias(p, "description", "parameters.", "details", "描述");
                Keys(p, "parameters.", "title", "description", "all");
                String(p, "title", "parameters.", 200, true, true);
                String(p, "description", "parameters.", 4_000, true, true);
                Conditions(p, "all");
            }
            else if (action == "discover")
            {
                Keys(p, "parameters.", "query", "all", "any");
                String(p, "query", "parameters.", 1_000, true, true);
                Conditions(p, "all");
                Conditions(p, "any");
                // Conditions has already inserted any missing list, so both are arrays unless one
                // was given with a wrong type. Example: 40 all plus 30 any makes 70, over the
                // combined limit even though each list alone is within 64.
                if (p["all"] is System.Text.Json.Nodes.JsonArray all &&
                    p["any"] is System.Text.Json.Nodes.JsonArray any &&
                    all.Count + any.Count > 64)
                {
                    Issue("parameters", "too_many",
                        "at most64 total conditions", "array_too_long",
                        "请减少条件数量。");
                }
            }
            else if (action == "manage_card")
            {
                Keys(p, "parameters.", "operation", "card_type",
                    "target_hint", "patch");
                Enum(p, "operation", "parameters.",
                    new[] { "list", "edit", "pause", "archive" });
                Enum(p, "card_type", "parameters.",
                    new[] { "capability", "need" });
                // A patch fits only the edit operation. It is still checked for shape when the
                // operation differs.
                if (p.ContainsKey("patch"))
                {
                    // ToString on a string node gives its text, so only a literal "edit" passes; a
                    // missing operation gives null and fails.
                    if (p["operation"]?.ToString() != "edit")
                    {
                        Issue("parameters.patch", "operation_mismatch",
                            "patch only for edit", "value_not_allowed",
                            "请选择修改操作后再填写修改内容。");
                    }
                    if (p["patch"] is System.Text.Json.Nodes.JsonObject patch)
                    {
                        Alias(patch, "title", "parameters.patch.", "name", "标题");
                        Alias(patch, "description", "parameters.patch.",
                            "details", "描述");
                        Keys(patch, "parameters.patch.", "title", "description");
                        String(patch, "title", "parameters.patch.", 200,
                            false, false);
                        String(patch, "description", "parameters.patch.",
                            4_000, false, false);
                    }
                    else
                    {
                        Issue("parameters.patch", "type_invalid", "object",
                            Kind(p["patch"]), "请修正修改字段。");
                    }
                }
            }
            else if (action == "research")
            {
                // operation is checked first because the allowed keys depend on it. create needs a
                // goal, a sharing mode and an explicit budget; other operations allow only
                // target_hint.
                Enum(p, "operation", "parameters.",
                    new[] { "create", "list", "resume" });
                if (p["operation"]?.ToString() == "create")
                {
                    Keys(p, "parameters.", "operation", "goal_summary",
                        "sharing_mode", "budget", "target_hint");
                    String(p, "goal_summary", "parameters.", 2_000, true, true);
                    Enum(p, "sharing_mode", "parameters.",
                        new[] { "private_only", "shared_public_facts" });
                    if (p["budget"] is System.Text.Json.Nodes.JsonObject budget)
                    {
                        Keys(budget, "parameters.budget.",
                            "max_trace_items", "max_depth",
                            "max_reported_reads");
                        // Tuples are (field, minimum, maximum). Example: max_depth 40, or a
                        // missing max_trace_items, each yields budget_invalid with the node kind
                        // or "missing" as actual. Nothing is filled in or clamped.
                        foreach (var field in new[]
                        {
                            ("max_trace_items", 1, 10_000),
                            ("max_depth", 0, 32),
                            ("max_reported_reads", 0, 10_000)
                        })
                        {
                            if (budget[field.Item1] is not
                                    System.Text.Json.Nodes.JsonValue limit ||
                                !limit.TryGetValue<int>(out var amount) ||
                                amount < field.Item2 || amount > field.Item3)
                            {
                                Issue($"parameters.budget.{field.Item1}",
                                    "budget_invalid",
                                    "explicit integer within existing limits",
                                    budget.ContainsKey(field.Item1)
                                        ? Kind(budget[field.Item1])
                                        : "missing",
                                    "请按现有预算范围填写，不会自动增加额度。");
                            }
                        }
                    }
                    else
                    {
                        Issue("parameters.budget", "required",
                            "explicit bounded budget",
                            p.ContainsKey("budget") ? Kind(p["budget"])
                                : "missing",
                            "研究预算必须由本人明确填写，不自动补齐或扩大。");
                    }
                }
                else
                {
                    Keys(p, "parameters.", "operation", "target_hint");
                }
            }
            else if (action is "matches" or "metrics")
            {
                // matches takes no parameters at all; metrics takes only target_hint.
                Keys(p, "parameters.", action == "matches"
                    ? Array.Empty<string>()
                    : ["target_hint"]);
            }
            else
            {
                foreach (var pair in p)
                {
                    if (Authority.Contains(pair.Key))
                    {
                        Unknown("parameters." + pair.Key);
                        Issue("parameters." + pair.Key, "authority_not_adopted",
                            "a declared task field", Kind(pair.Value),
                            "权限、身份、报价和执行字段不能由建议赋予。");
                    }
                }
            }
            // target_hint is limited to 200 characters wherever it appears, including actions that
            // report it as unsupported. An empty value is allowed.
            if (p.ContainsKey("target_hint"))
                String(p, "target_hint", "parameters.", 200, true, false);
        }

        /// <summary>
        /// Questions are allowed only for clarify. Any other status, including a null one, requires
        /// an empty list.
        /// </summary>
        private void Questions(
            System.Text.Json.Nodes.JsonArray list,
            string status)
        {
            if (status != "clarify")
            {
                if (list.Count > 0)
                {
                    Issue("questions", "status_mismatch",
                        "no questions for this status",
                        "unexpected_questions",
                        "请确认当前是补充问题还是成稿建议。");
                }
                return;
            }
            // The count issue is added, but each question is still checked.
            if (list.Count is < 1 or > 3)
            {
                Issue("questions", "question_count_invalid",
                    "one to three questions", "array_count_invalid",
                    "请保留一至三个明确问题。");
            }
            // The default string comparer is ordinal, so ids that differ only in case are
            // distinct.
            var identifiers = new HashSet<string>();
            for (var i = 0; i < list.Count; i++)
            {
                var prefix = $"questions[{i}].";
                if (list[i] is not System.Text.Json.Nodes.JsonObject q)
                {
                    Issue(prefix.TrimEnd('.'), "type_invalid", "question object",
                        Kind(list[i]), "请修正这条问题。");
                    continue;
                }
                Keys(q, prefix, "id", "text", "choices");
                var id = String(q, "id", prefix, 40, true, true);
                // The pattern allows 1 to 40 characters starting with a letter or digit:
                // "budget.max" passes, "_x" fails. A repeated id also fails here, and the 100 ms
                // timeout bounds matching time.
                if (id is not null && (!System.Text.RegularExpressions.Regex
                        .IsMatch(id, "^[A-Za-z0-9][A-Za-z0-9._:-]{0,39}$",
                            System.Text.RegularExpressions.RegexOptions
                                .CultureInvariant,
                            TimeSpan.FromMilliseconds(100)) ||
                        !identifiers.Add(id)))
                {
                    Issue(prefix + "id",
                        "question_id_invalid",
                        "unique bounded question identifier",
                        "invalid_identifier",
                        "请使用一个明确且不重复的问题编号。");
                }
                String(q, "text", prefix, 300, true, true);
                if (q.ContainsKey("choices"))
                {
                    // choices is optional. When present it must be an array of 2 to 6 entries,
                    // each a nonblank string of at most 120 characters.
                    if (q["choices"] is not System.Text.Json.Nodes.JsonArray
                            choices ||
                        choices.Count is < 2 or > 6)
                    {
                        Issue(prefix + "choices", "choices_invalid",
                            "two to six text choices", Kind(q["choices"]),
                            "请修正可选答案。");
                    }
                    else
                    {
                        for (var c = 0; c < choices.Count; c++)
                        {
                            if (choices[c] is not System.Text.Json.Nodes.JsonValue
                                    value ||
                                !value.TryGetValue<string>(out var choice) ||
                                string.IsNullOrWhiteSpace(choice) ||
                                choice.Length > 120)
                            {
                                Issue($"{prefix}choices[{c}]",
                                    "choice_invalid", "nonempty bounded string",
                                    Kind(choices[c]), "请修正这项答案。");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Steps run in a fixed order: packet binding, size and encoding, blank and prose
        /// detection, decoding, unwrapping, alias renaming, field copying, per-field checks, and
        /// contract generation only when there are no issues. Early failures return a draft built
        /// from Empty or Unresolved.
        /// </summary>
        internal IntentSuggestionDraft Run()
        {
            try
            {
                if (packet.ValueKind ==
                        System.Text.Json.JsonValueKind.Object &&
                    packet.TryGetProperty("input", out var input) &&
                    input.ValueKind ==
                        System.Text.Json.JsonValueKind.String)
                {
                    // original is captured before the packet is checked, so even an invalid
                    // packet's draft keeps the user's input.
                    original = input.GetString()!;
                }
                IntentAssistContract.Packet(packet, origin);
                requestId = IntentAssistContract.RequestId(packet);
            }
            catch
            {
                // Any failure in the packet check or the request-id lookup yields an empty
                // skeleton whose request_id is still "".
                Issue("packet", "packet_invalid", "current request packet",
                    "invalid_packet", "请保留原输入并重新准备本站请求。");
                return Done(Element(Empty()));
            }

            try
            {
                // The byte check runs before the blank check, so oversize text is never trimmed or
                // scanned.
                if (Utf8.GetByteCount(raw) > MaximumBytes)
                {
                    Issue("raw", "too_large", "at most65536 UTF8 bytes",
                        "too_large",
                        "建议超过准备上限；原文须保留在调用端，未截断为完整建议。");
                    return Done(Element(Empty()), retained: "");
                }
            }
            catch (System.Text.EncoderFallbackException)
            {
                Issue("raw", "encoding_invalid", "valid UTF8 text",
                    "invalid_encoding",
                    "原文须保留在调用端，修正编码后再准备。");
                return Done(Element(Empty()), retained: "");
            }
            if (string.IsNullOrWhiteSpace(raw))
            {
                Issue("raw", "required", "suggestion text or JSON", "missing",
                    "请填写建议；原任务输入仍保留。");
                return Done(Element(Empty()));
            }
            // Prose goes to Natural without any parse attempt.
            if (!LooksJson(raw.Trim())) return Natural(raw);

            System.Text.Json.JsonElement value;
            try
            {
                value = Decode(raw);
                // At this point issues can only come from duplicates found during Decode; the
                // duplicated value is kept as source_payload.
                if (issues.Count > 0) return Done(Unresolved(value));
                value = Unwrap(value);
                // The unwrapped value is checked for duplicates, and a hit returns an Unresolved
                // draft.
                if (!Duplicates(value)) return Done(Unresolved(value));
            }
            catch
            {
                // Any parse, depth, fence or layer failure keeps the raw text as an editable
                // description alongside this issue.
                Issue("raw", "invalid_json",
                    "one bounded unambiguous JSON value", "invalid_or_ambiguous_json",
                    "原文已保留，请修正JSON、层数或深度；不会猜选候选。");
                return Natural(raw);
            }
            // A JSON string that decoded to prose is handled like plain text.
            if (value.ValueKind == System.Text.Json.JsonValueKind.String)
                return Natural(value.GetString()!);
            if (value.ValueKind !=
                System.Text.Json.JsonValueKind.Object)
            {
                Issue("raw", "type_invalid", "suggestion object", Type(value),
                    "请选择一份建议对象，原文仍保留。");
                return Done(Unresolved(value));
            }

            // Reparsed into a mutable JsonObject so aliases can be renamed in place while value
            // itself is left untouched.
            var context = value.GetRawText();
            var obj = System.Text.Json.Nodes.JsonNode.Parse(context)!
                .AsObject();
            // schema_version or questions selects the reply shape, with a parameters object and a
            // questions array. Otherwise the compact shape, with parameters_json and a single
            // question string, is assumed. Example:
            // {"status":"ready","action":"discover","parameters":{...}} has neither key, so
            // parameters is renamed to parameters_json.
            var reply = obj.ContainsKey("schema_version") ||
                        obj.ContainsKey("questions");
            Alias(obj, "status", "", "state");
            Alias(obj, "action", "", "task_action");
            Alias(obj, "summary", "", "message");
            if (!reply) Alias(obj, "parameters_json", "", "parameters");
            else Alias(obj, "parameters", "", "parameters_json");
            var fields = Empty();
            var declared = reply
                ? new[] { "schema_version", "request_id", "origin", "status",
                    "action", "summary", "parameters", "questions" }
                : new[] { "schema_version", "request_id", "origin", "status",
                    "action", "summary", "parameters_json", "question" };
            // Undeclared top-level keys are copied into the draft for review and marked unknown.
            // Authority names also add an issue; other keys add only an adaptation.
            foreach (var pair in obj)
            {
                if (!declared.Contains(pair.Key, StringComparer.Ordinal))
                {
                    fields[pair.Key] = pair.Value?.DeepClone();
                    Unknown(pair.Key);
                    if (Authority.Contains(pair.Key))
                    {
                        Issue(pair.Key, "authority_not_adopted",
                            "current request binding or declared field",
                            Kind(pair.Value),
                            "身份、权限、报价或执行字段不能由建议赋予。");
                    }
                    else
                    {
                        Adapt("extra_top_level_kept_for_review");
                    }
                }
            }
            // The suggestion may omit the binding fields, but any it includes must equal the
            // current values exactly. The draft keeps the current binding from Empty either way.
            foreach (var name in new[] { "schema_version", "request_id", "origin" })
            {
                if (!obj.TryGetPropertyValue(name, out var node)) continue;
                var expected = name == "schema_version"
                    ? "pelnoro.intent-task.reply.v1"
                    : name == "request_id" ? requestId : origin;
                if (node is not System.Text.Json.Nodes.JsonValue actual ||
                    !actual.TryGetValue<string>(out var actualText) ||
                    actualText != expected)
                {
                    Issue(name, "binding_mismatch",
                        "the current request binding",
                        Kind(node) == "string" ? "value_mismatch" : Kind(node),
                        "本次请求绑定不一致，请在原输入基础上修正，不会采用外部身份或请求。");
                }
            }
            Adapt("current_request_binding_applied");
            // Present values replace the null placeholders; absent ones stay JSON null.
            foreach (var name in new[] { "status", "action", "summary" })
            {
                if (obj.ContainsKey(name))
                    fields[name] = obj[name]?.DeepClone();
            }
            // These checks read from fields, where absent keys are JSON null, so a missing status
            // or action is reported as type_invalid with actual "null".
            var status = String(fields, "status", "", 20, true, true);
            var action = String(fields, "action", "", 32, true, true);
            String(fields, "summary", "", 1_000, true, false);
            if (status is not null &&
                !new[] { "ready", "clarify", "unsupported" }.Contains(status,
                    StringComparer.Ordinal))
            {
                Issue("status", "unsupported_value",
                    "ready,clarify or unsupported", "value_not_allowed",
                    "请选择本站已有建议状态。");
            }
            if (action is not null && !IntentAssistContract.Actions.Contains(
                    action, StringComparer.Ordinal))
            {
                Issue("action", "unsupported_value",
                    "an existing task action", "value_not_allowed",
                    "请选择本站已有任务类型；不会自动发布或执行。");
            }

            // Example: the compact shape with parameters_json "{\"query\":\"x\"}" is parsed into
            // an object. An object already in place is copied as it is.
            var parameterField = reply ? "parameters" : "parameters_json";
            if (!obj.TryGetPropertyValue(parameterField, out var parameters))
            {
                Issue("parameters", "required",
                    "parameter object or encoded JSON object",
                    "missing", "请补充已知参数；不自动补研究预算、身份或价格。");
                fields["parameters"] =
                    new System.Text.Json.Nodes.JsonObject();
            }
            else if (parameters is System.Text.Json.Nodes.JsonValue textvalue &&
                     textvalue.TryGetValue<string>(out var text))
            {
                try
                {
                    using var decoded = System.Text.Json.JsonDocument.Parse(
                        text, new System.Text.Json.JsonDocumentOptions
                        {
                            MaxDepth = MaximumDepth
                        });
                    // On duplicates the issues are recorded and the original string is kept; it
                    // then also fails the object type check further down.
                    if (Duplicates(decoded.RootElement, "parameters"))
                    {
                        fields["parameters"] =
                            System.Text.Json.Nodes.JsonNode.Parse(
                                decoded.RootElement.GetRawText());
                        Adapt("parameter_JSON_string_decoded");
                    }
                    else
                    {
                        fields["parameters"] = parameters.DeepClone();
                    }
                }
                catch
                {
                    // Unparseable text is kept verbatim, so nothing is lost.
                    fields["parameters"] = parameters.DeepClone();
                    Issue("parameters", "invalid_json", "encoded JSON object",
                        "invalid_json", "参数原文仍保留，请修正JSON。");
                }
            }
            else
            {
                // Any other value, including arrays or null, is copied unchanged; the object check
                // further down reports the wrong type.
                fields["parameters"] = parameters?.DeepClone();
                if (!reply) Adapt("parameter_object_kept_without_coercion");
            }

            if (reply)
            {
                // A questions value given in the reply shape is copied unchanged and checked
                // later; only a missing one is recorded as undeclared.
                if (obj.TryGetPropertyValue("questions", out var questions))
                    fields["questions"] = questions?.DeepClone();
                else
                {
                    Unknown("questions");
                    Adapt("empty_questions_undeclared");
                }
            }
            else
            {
                if (obj.TryGetPropertyValue("question", out var question))
                {
                    if (question is System.Text.Json.Nodes.JsonValue
                            textQuestion &&
                        textQuestion.TryGetValue<string>(out var questionText))
                    {
                        // A compact question string maps to an empty list when empty, and
                        // otherwise to a single question with id "clarify".
                        fields["questions"] = questionText.Length == 0
                            ? []
                            : new System.Text.Json.Nodes.JsonArray([
                                new System.Text.Json.Nodes.JsonObject
                                {
                                    ["id"] = "clarify",
                                    ["text"] = questionText
                                }
                              ]);
                        if (questionText.Length > 0) Adapt("single_question_mapped");
                    }
                    else
                    {
                        fields["questions"] = question?.DeepClone();
                        Issue("question", "type_invalid", "string",
                            Kind(question), "请将补充问题改为文字。");
                    }
                }
                else
                {
                    Unknown("questions");
                    Adapt("empty_questions_undeclared");
                }
            }

            // Parameters are checked against the action only when status is ready; clarify,
            // unsupported or a bad status must carry an empty object. With ready and a null
            // action, Parameters takes its last branch.
            if (fields["parameters"] is System.Text.Json.Nodes.JsonObject p)
            {
                if (status == "ready") Parameters(p, action!);
                else if (p.Count > 0)
                {
                    Issue("parameters", "status_mismatch",
                        "empty parameters for this status", "nonempty_object",
                        "请确认当前需要补充问题，还是已经形成可审阅参数。");
                }
            }
            else
            {
                Issue("parameters", "type_invalid", "parameter object",
                    Kind(fields["parameters"]), "参数已保留，请修正为对象。");
            }
            if (fields["questions"] is System.Text.Json.Nodes.JsonArray qs)
                Questions(qs, status!);
            else
            {
                Issue("questions", "type_invalid", "question array",
                    Kind(fields["questions"]), "问题已保留，请修正为列表。");
            }
            // unsupported must pair with action "unknown"; a missing action counts as a mismatch
            // too.
            if (status == "unsupported" && action != "unknown")
            {
                Issue("action", "status_mismatch", "unknown for unsupported status",
                    "value_not_allowed",
                    "不支持的任务应保留为未知，不会自动转换为其他操作。");
            }

            // Only when no issue exists, the eight declared fields are rebuilt in fixed order,
            // leaving out extra top-level keys kept for review, and passed to the contract. A
            // contract exception becomes an issue and leaves the reply null.
            System.Text.Json.JsonElement? generatedReply = null;
            if (issues.Count == 0)
            {
                var semantic = new System.Text.Json.Nodes.JsonObject();
                foreach (var name in new[]
                {
                    "schema_version", "request_id", "origin", "status",
                    "action", "summary", "parameters", "questions"
                })
                {
                    semantic[name] = fields[name]?.DeepClone();
                }
                try
                {
                    generatedReply = IntentAssistContract.Reply(
                        Element(semantic), packet, origin);
                }
                catch
                {
                    Issue("reply", "contract_invalid",
                        "the existing task-v1 field contract",
                        "field_contract_mismatch",
                        "已知字段仍保留，请按现有任务字段修正后再审阅。");
                }
            }
            // Done chooses needs_correction or ready_for_review from whether generatedReply was
            // set.
            return Done(Element(fields), generatedReply);
        }
    }
}
