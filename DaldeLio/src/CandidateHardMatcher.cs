/*
 * Turns one stored capability record into a CandidateRow, classifying it against "all" and "any"
 * request conditions. When the body has an intent_card, each condition is checked against the
 * owner's declared entries as a single "declared-card" profile. Otherwise depth data is read, and
 * each of its profiles is evaluated through DeepCardMatcher while collecting the evidence refs it
 * used. Every condition yields "T", "F" or "U"; Aggregate folds these per profile, Class names the
 * result, and the row's overall state is derived from all profiles.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DaldeLio;

/// <summary>
/// Deterministically projects only live owner-declared cards plus deep's additive
/// verdicts. No peer profile is read or inferred when a card is present.
/// </summary>
public static class CandidateHardMatcher
{
  /// <summary>
  /// Only "T" or "complete_match" give hard_match and only "F" or "conflict" give not_match; any
  /// other string, such as "U", becomes partial_or_unknown.
  /// </summary>
  public static string Class(string state) => state is "T" or "complete_match" ? "hard_match" :
    state is "F" or "conflict" ? "not_match" : "partial_or_unknown";

  static string Text(JsonNode? n, string fallback = "") =>
    n is JsonValue v && v.TryGetValue<string>(out var s) ? s ?? fallback : fallback;
  static JsonElement Element(JsonNode node) => JsonSerializer.SerializeToElement(node, Json.Options);
  static InquiryReceivingRules? ClaimedRules(JsonObject? receiving)
  {
    if (receiving?["inquiry_rules"] is not { } node) return null;
    var rules = JsonSerializer.Deserialize<InquiryReceivingRules>(node.ToJsonString(), Json.Options)
      ?? throw new ApiFault(409, "inquiry_rules_invalid", "The current resource rules are unavailable.");
    InquiryReceivingRulesContract.Validate(rules);
    return rules;
  }
  /// <summary>
  /// Any "F" among the all-conditions, or an any-list made only of "F", gives "F". "T" needs every
  /// all-condition "T" and either no any-conditions or at least one "T" among them. For example,
  /// all [T,T] with any [F,U] gives "U", and two empty lists give "T".
  /// </summary>
  static string Aggregate(IEnumerable<string> all, IEnumerable<string> any)
  {
    var a = all.ToArray(); var o = any.ToArray();
    if (a.Contains("F") || (o.Length > 0 && o.All(v => v == "F"))) return "F";
    return a.All(v => v == "T") && (o.Length == 0 || o.Contains("T")) ? "T" : "U";
  }
  static DeepCondition? Deep(CandidateCondition c)
  {
    // A "format" key is renamed by scope, so inputs/format becomes input_format; other scopes give
    // null, which makes the condition "U".
    string? k = c.Scope switch
    {
      "inputs" when c.Key is "format" or "input_format" => "input_format",
      "outputs" when c.Key is "format" or "output_format" => "output_format",
      null or "hard_constraints" => c.Key,
      _ => null,
    };
    // Booleans pass as their raw text "true" or "false"; numbers, objects and arrays yield null,
    // so only values listed in DeepCardContract.Values for the key are matched.
    var v = c.Value.ValueKind == JsonValueKind.String ? c.Value.GetString()
      : c.Value.ValueKind is JsonValueKind.True or JsonValueKind.False
        ? c.Value.GetRawText() : null;
    return k is not null && v is not null
      && DeepCardContract.Values.TryGetValue(k, out var allowed) && allowed.Contains(v)
      ? new(k, v) : null;
  }
  public static CandidateRow Project(string id, int version, JsonObject? body, JsonObject legacy,
    string updated, CandidateCondition[] all, CandidateCondition[] any)
  {
    var profiles = new List<CandidateProfileState>(); var facts = new List<CandidatePublicFact>();
    string[] refs = []; int count = 0; var present = false;
    string title = Text(body?["title"], Text(legacy["title"], id));
    string created = Text(body?["created_at"], "unknown");
    updated = Text(body?["updated_at"], updated);
    var intent = body?["intent_card"] as JsonObject;
    var card = intent ?? body?["current_inquiry"] as JsonObject;
    // A body with no card gives contact_only, while a card that lacks inquiry_policy gives
    // "disabled".
    string policy = card is null ? "contact_only" : Text(card["inquiry_policy"], "disabled");
    // Empty category strings are dropped; only a missing intent array falls back to the body or
    // legacy category, then to "unknown".
    var categories = (intent?["category"] as JsonArray)?.Select(n => Text(n, "")).Where(s => s.Length > 0).ToArray()
      ?? [Text(body?["category"], Text(legacy["category"], "unknown"))];
    string state;
    if (intent is not null)
    {
      var plan = new[] { "inputs", "outputs", "hard_constraints", "flexible_conditions" };
      var declared = new List<(string group, string key, string state, JsonNode? value)>();
      foreach (var g in plan) if (intent[g] is JsonArray arr)
          foreach (var v in arr.OfType<JsonObject>())
            declared.Add((g, Text(v["key"]), Text(v["state"], "unknown"), v["value"]));
      // These single-object fields use the field name as both group and key.
      foreach (var key in new[] { "location_or_service_region", "availability", "price_or_budget" })
        if (intent[key] is JsonObject o) declared.Add((key, key, Text(o["state"], "unknown"), o["value"]));
      // Every declared entry, flexible ones included, is reported as a fact, but a value is
      // attached only when its state is "known".
      foreach (var d in declared)
        facts.Add(new($"{d.group}:{d.key}", d.state,
          d.state == "known" && d.value is not null ? Element(d.value) : null,
          "owner_declaration_not_tested"));
      string DeclaredState(CandidateCondition c)
      {
        // Flexible conditions are never matched, and a scoped condition sees only its own group.
        var matches = declared.Where(d => d.key == c.Key
          && d.group != "flexible_conditions" && (c.Scope is null || d.group == c.Scope)).ToArray();
        // An unscoped key that is declared in two or more groups is ambiguous and yields "U".
        if (c.Scope is null && matches.Select(v => v.group).Distinct().Skip(1).Any()) return "U";
        var known = matches.Where(v => v.state == "known" && v.value is not null).ToArray();
        // When the contract allows exactly "true" and "false" for the key, a declared string
        // "true" and a JSON true compare as equal after the quotes are trimmed.
        var allowed = DeepCardContract.Values.TryGetValue(c.Key, out var values) && values.Length == 2
          && values.Contains("true") && values.Contains("false");
        var expected = JsonNode.Parse(c.Value.GetRawText())!;
        bool Matches(JsonNode? n)
        {
          if (allowed && n is not null && expected is not null)
          {
            string a = n.ToJsonString().Trim('"'), b = expected.ToJsonString().Trim('"');
            // The "or" belongs to the pattern, so bothBoolean holds only when a and b are both
            // "true" or "false".
            bool aBoolean = a is "true" or "false", bothBoolean = aBoolean && b is "true" or "false";
            if (bothBoolean) return a == b;
          }
          return JsonNode.DeepEquals(n, expected);
        }
        // For typed keys, a known value that differs from the expected one counts against the
        // match.
        bool typed = allowed || c.Value.ValueKind is JsonValueKind.True or JsonValueKind.False
          || c.Key is "operation" or "invocation_mode" or "execution_location" or "text_layer";
        // With known values a and b and expected a, a typed key gives "U" because b differs, while
        // an untyped key gives "T". Any not_supported entry also lowers a hit to "U".
        if (known.Any(v => Matches(v.value)))
          return !matches.Any(v => v.state == "not_supported") && !(typed && known.Any(v => !Matches(v.value))) ? "T" : "U";
        if (matches.Any(v => v.state == "not_supported")) return "F";
        // A typed key whose only known values all differ gives "F"; an untyped key gives "U".
        return typed && known.Length > 0 ? "F" : "U";
      }
      profiles.Add(new("declared-card", Class(Aggregate(all.Select(DeclaredState), any.Select(DeclaredState))), []));
    }
    else
    {
      DeepCard? depth = null;
      // Depth data with an invalid scope is treated as absent, so the row gets no profiles; any
      // other fault propagates.
      try { if (body is not null) depth = CatalogStore.ReadDepthData(body); }
      catch (ApiFault fault) when (fault.Code == "deep_scope_invalid") { }
      if (depth is not null)
      {
        refs = depth.Evidence.Select(e => e.EvidenceType).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        count = depth.Evidence.Length;
        present = refs.Contains("pelnoro_test");
        foreach (var p in depth.Profiles)
        {
          // Refs are collected per profile across all of its conditions, then sorted ordinally.
          var usedRefs = new HashSet<string>(StringComparer.Ordinal);
          string DeepState(CandidateCondition c)
          {
            var dc = Deep(c);
            if (dc is null) return "U";
            var result = DeepCardMatcher.Evaluate(depth, p, dc);
            foreach (var evidence in result.EvidenceRefs) usedRefs.Add(evidence);
            return result.State;
          }
          string aggregate = Aggregate(all.Select(DeepState), any.Select(DeepState));
          profiles.Add(new(p.ProfileId, Class(aggregate), usedRefs.Order(StringComparer.Ordinal).ToArray()));
          foreach (var fact in p.Claims)
            facts.Add(new($"{p.ProfileId}:{fact.Key}",
              fact.Conclusion == "supported" ? "known" : fact.Conclusion == "unsupported" ? "not_supported" : "unknown",
              fact.Conclusion == "supported" ? JsonSerializer.SerializeToElement(fact.Value) : null,
              "scoped_evidence_claim"));
        }
      }
    }
    // One hard_match profile is enough. A request with no conditions is a hard_match even when
    // there are no profiles.
    if (profiles.Any(p => p.MatchClass == "hard_match"))
      state = "hard_match";
    else if (profiles.Count > 0 && profiles.All(p => p.MatchClass == "not_match"))
      state = "not_match";
    else
      state = all.Length == 0 && any.Length == 0 ? "hard_match" : "partial_or_unknown";
    return new(id, version, title, categories, created, updated, state, [.. profiles], new(refs, count, present),
      policy, [.. facts], "/api/v1/capabilities/" + id + "?version=" + version)
    {
      InquiryRules = intent is null ? ClaimedRules(card) : InquiryReceivingRulesContract.FromIntentCard(Element(intent)),
    };
  }
}
