/*
 * Turns a stored capability card JSON body into a read response and then cuts that response into
 * pages. Apply first mirrors programmatic-resource fields onto the top level. It then checks the
 * stored deep card, recipe contracts and scenario records against the card's exact version and can
 * narrow them to one profile. It evaluates each profile's claims and recipe, and adds deep_read,
 * read_url and page_url to the same body. Page needs those three keys, so it must run on a body
 * Apply has returned. It hashes the canonical text and returns one bounded fragment with a
 * hash-pinned continuation offset.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DaldeLio;

/// <summary>
/// Payload stored under deep_read; Apply sets State to "not_checked" when there is no deep card,
/// "documented" when its review state is "current", and "review_required" otherwise.
/// </summary>
public sealed record CapabilityDepthRead(string SchemaVersion, string CardId, int CardVersion, string? SelectedProfileId, string State, string? ReviewState, string ReadUrl, string PageUrl, ReadableDeepProfile[] Profiles, string[] Warnings);

public static class CapabilityReadProjection
{
    /// <summary>
    /// Page size in UTF-16 chars of the serialized text, not in bytes.
    /// </summary>
    public const int PageCharacters = 4096;

    /// <summary>Apply the stable deep-card read contract to a stored card body.</summary>
    public static System.Text.Json.Nodes.JsonObject Apply(System.Text.Json.Nodes.JsonObject body, string origin, string? profileId = null, System.Func<RecipeReference, System.Text.Json.Nodes.JsonObject?>? readReference = null)
    {
        // The body is changed in place here, so the mirrored fields stay on it even if a later
        // check throws.
        Programmatic(body);
        if (profileId is not null && !Rules.IdRegex().IsMatch(profileId)) throw new ApiFault(400, "invalid_profile", "Profile ID is invalid.");
        var id = body["service_id"]!.GetValue<string>(); var version = body["version"]!.GetValue<int>();
        // For version 3 and profile "p1" this gives "?version=3&profile_id=p1"; the profile was
        // matched against the ID pattern above and is also escaped.
        var query = "?version=" + version + (profileId is null ? "" : "&profile_id=" + Uri.EscapeDataString(profileId));
        var readUrl = origin.TrimEnd('/') + "/api/v1/capabilities/" + id + query;
        var pageUrl = origin.TrimEnd('/') + "/capabilities/" + id + query;
        DeepCard? depth;
        try { depth = body["deep_card"]?.Deserialize<DeepCard>(DeepCardContract.Wire); }
        catch (System.Text.Json.JsonException) { throw new ApiFault(409, "deep_scope_invalid", "Stored depth cannot be read under this schema; no capability conclusion returned."); }
        if (depth is not null)
        {
            // A deep card stored for another version is refused, not reinterpreted; Validate's own
            // fault is raised again as 409 because the stored data is at fault, not the request.
            if (depth.CardVersion != version) throw new ApiFault(409, "deep_version_mismatch", "Stored depth does not apply to this exact card version.");
            try { DeepCardContract.Validate(depth); } catch (ApiFault) { throw new ApiFault(409, "deep_scope_invalid", "Stored depth has invalid profile/version/evidence scope; no capability conclusion returned."); }
        }
        // With no profile requested all profiles are kept; with no deep card the list is empty, so
        // the 404 below applies only to a named profile.
        var profiles = depth?.Profiles.Where(p => profileId is null || p.ProfileId == profileId).ToArray() ?? [];
        if (profileId is not null && profiles.Length == 0) throw new ApiFault(404, "profile_not_found", "This exact card version has no such deep profile.");
        RecipeContractSet? recipes = null; var recipeOutdated = false;
        var recipeNode = body["recipe_contracts"];
        if (recipeNode is not null)
        {
            try
            {
                recipes = recipeNode.Deserialize<RecipeContractSet>(DeepCardContract.Wire);
                // This 400 never leaves the method: the handler below turns it into a 409. Recipes
                // are also refused when there is no deep card.
                if (recipes is null || depth is null || recipes.SchemaVersion != "pelnoro.recipe-contracts.v1") throw new ApiFault(400, "invalid_recipe_contract", "Invalid recipe extension.");
                // A recipe set from another card version is not validated or rejected; it is left
                // out of the projection and flagged with a warning.
                recipeOutdated = recipes.CardVersion != version;
                if (!recipeOutdated) RecipeContract.Validate(recipes, id, version, depth);
            }
            catch (Exception e) when (e is System.Text.Json.JsonException or ApiFault) { throw new ApiFault(409, "recipe_scope_invalid", "Stored structured recipe is invalid; no compatibility conclusion returned."); }
        }
        RecipeScenarioSet? scenarios = null; var scenarioOutdated = false;
        var scenarioNode = body["recipe_scenarios"];
        if (scenarioNode is not null)
        {
            // Scenarios are validated against their own card version, so outdated records must
            // still be well formed even though they are kept only as history.
            try { scenarios = scenarioNode.Deserialize<RecipeScenarioSet>(DeepCardContract.Wire) ?? throw new ApiFault(400, "invalid_recipe_scenario", "Missing scenario set."); scenarioOutdated = scenarios.CardVersion != version; RecipeScenarioContract.Validate(scenarios, scenarios.CardVersion); }
            catch (Exception e) when (e is System.Text.Json.JsonException or ApiFault) { throw new ApiFault(409, "scenario_scope_invalid", "Stored scenario extension is invalid; no scenario verification returned."); }
        }
        // Caches each reference's result, including nulls, so a failed lookup is not repeated
        // during one Apply call.
        var resolved = new Dictionary<RecipeReference, RecipeResolvedProfile?>();
        RecipeResolvedProfile? Resolve(RecipeReference reference)
        {
            if (resolved.TryGetValue(reference, out var existing)) return existing;
            // A reference to this same card and version resolves against the body itself; any
            // other reference needs the readReference callback and resolves to null without it.
            var target = reference.CardId == id && reference.CardVersion == version ? body : readReference?.Invoke(reference);
            var value = target is null ? null : RecipeContract.Resolve(reference, target);
            resolved[reference] = value;
            return value;
        }
        // depth! holds because profiles is empty when there is no deep card. Distinct removes
        // duplicate claim conditions before evaluation, and each evidence item is narrowed so that
        // it lists only the current profile.
        var readable = profiles.Select(p => new ReadableDeepProfile(p.ProfileId, p.ComponentVersion, p.Summary, p.Claims.Select(c => new DeepCondition(c.Key, c.Value)).Distinct().Select(c => DeepCardMatcher.Evaluate(depth!, p, c)).ToArray(), p.Connection, p.Recipe, depth!.Evidence.Where(e => e.ProfileIds.Contains(p.ProfileId)).Select(e => e with { ProfileIds = [p.ProfileId] }).ToArray())
        {
            // At most one recipe is expected per profile anchor; outdated scenarios are passed as
            // null, so they cannot verify the current version.
            StructuredRecipe = recipeOutdated ? null : recipes?.Recipes.SingleOrDefault(r => r.Anchor.ProfileId == p.ProfileId) is { } recipe ? new RecipeRead(recipe, RecipeContract.Evaluate(recipe, Resolve, scenarioOutdated ? null : scenarios)) : null
        }).ToArray();
        // The stored extensions are narrowed only when one profile is requested, so the body does
        // not contain other profiles' material.
        if (depth is not null && profileId is not null)
            body["deep_card"] = System.Text.Json.JsonSerializer.SerializeToNode((depth with { Profiles = profiles, Evidence = readable.SelectMany(p => p.Evidence).ToArray() }), Json.Options);
        if (recipes is not null && !recipeOutdated && profileId is not null) body["recipe_contracts"] = System.Text.Json.JsonSerializer.SerializeToNode(recipes with { Recipes = recipes.Recipes.Where(r => r.Anchor.ProfileId == profileId).ToArray() }, Json.Options);
        // Records without a receipt are dropped here because they cannot be tied to a profile.
        if (scenarios is not null && !scenarioOutdated && profileId is not null) body["recipe_scenarios"] = System.Text.Json.JsonSerializer.SerializeToNode(scenarios with { Records = scenarios.Records.Where(r => r.Receipt?.Anchor.ProfileId == profileId).ToArray() }, Json.Options);
        // The two general disclaimers are always present; the version notes below are added only
        // when needed.
        var warnings = new List<string> { "资料与来源声明不等于本站实测；未列出的条件仍未知。", "结构化配方只按公开声明检查约束与接口，不执行任务或授予权限；缺失记录保持未知，接口兼容不证明实际成功。" };
        if (recipeOutdated) warnings.Add("结构化配方版本已过期：旧契约保留原版本，本版本没有适用的结构化配方，兼容性未知。");
        if (scenarioOutdated) warnings.Add("场景执行回执版本已过期，保留历史记录但不证明本版本通过。");
        var depthState = depth is null ? "not_checked" : depth.ReviewState == "current" ? "documented" : "review_required";
        var depthRead = new CapabilityDepthRead("pelnoro.capability-read.v1", id, version, profileId, depthState, depth?.ReviewState, readUrl, pageUrl, readable, warnings.ToArray());
        body["read_url"] = readUrl;
        body["page_url"] = pageUrl;
        body["deep_read"] = System.Text.Json.JsonSerializer.SerializeToNode(depthRead, Json.Options);
        return body;
    }

    internal static JsonObject Programmatic(JsonObject body)
    {
        // Bodies without a programmatic object carrying this exact schema version are returned
        // unchanged.
        if (body["programmatic"] is not JsonObject programmatic || programmatic["schema_version"]?.GetValue<string>() != "pelnoro.programmatic-resource.v1") return body;
        body["resource_id"] = body["service_id"]!.DeepClone(); body["original_title"] = body["source_check"]?["title"]?.DeepClone(); body["current_version"] = body["version"]!.DeepClone();
        body["processing_status"] = body["library_material"]?["organization"]?.GetValue<string>() == "organized" ? "organized" : "unorganized"; body["processing_scope"] = "fixed_card_version";
        // Source fields that are missing become explicit JSON nulls. DeepClone is needed because a
        // JsonNode can belong to only one parent.
        foreach (var field in new[] { "resource_type", "identity_status", "alias_to", "possible_same_as", "profiles", "access_status", "evidence_level", "execution_test", "last_good_version", "claims", "auth_methods", "transport_observations", "protocol_status" }) body[field] = programmatic[field]?.DeepClone();
        body["pricing_status"] = programmatic["pricing"]?.DeepClone(); return body;
    }

    public static System.Text.Json.Nodes.JsonObject Page(System.Text.Json.Nodes.JsonObject body, int offset = 0, string? expectedHash = null)
    {
        // BodySha256 is the digest of this exact canonical serialized body text;
        // clients must not hash an object maintained under another JSON spacing.
        var text = body.ToJsonString(Json.Options);
        var hash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));
        // A first read at offset 0 needs no hash, but any continuation must quote the hash it came
        // from. The offset must fall inside the text.
        if (offset < 0 || offset >= text.Length || (offset > 0 && expectedHash is null)) throw new ApiFault(400, "invalid_read_offset", "Continuation requires its exact body hash and a valid offset.");
        if (expectedHash is not null && (expectedHash.Length != 64 || !expectedHash.All(Uri.IsHexDigit))) throw new ApiFault(400, "invalid_body_hash", "Expected body hash must be SHA256.");
        // Uppercase hex in the expected hash is accepted, and the comparison ignores case.
        if (expectedHash is not null && !string.Equals(hash, expectedHash, StringComparison.OrdinalIgnoreCase))
            throw new ApiFault(409, "body_snapshot_changed", "This body differs from the referenced snapshot; do not concatenate versions or silently restart.");
        // Starting a page on the second half of a surrogate pair would break the character, so
        // such an offset is refused.
        if (offset > 0 && char.IsLowSurrogate(text[offset])) throw new ApiFault(400, "invalid_read_offset", "Offset splits a Unicode character.");
        var count = Math.Min(PageCharacters, text.Length - offset);
        // Example: for text of 5000 chars, offset 0 gives count 4096; if char 4095 is a high
        // surrogate, count drops to 4095 and the next page starts at 4095.
        if (offset + count < text.Length && char.IsHighSurrogate(text[offset + count - 1])) count--;
        var next = offset + count < text.Length ? offset + count : (int?)null;
        // Throws if Apply has not been run on this body, because deep_read would be missing.
        var deep = body["deep_read"]!.AsObject();
        // complete is true only when the whole text fits in one page read from offset 0. The last
        // page of a continuation has both complete and truncated false.
        return System.Text.Json.JsonSerializer.SerializeToNode(new
        {
            schema_version = "pelnoro.capability-page.v1",
            service_id = deep["card_id"]!.GetValue<string>(),
            card_version = deep["card_version"]!.GetValue<int>(),
            selected_profile_id = deep["selected_profile_id"]?.GetValue<string>(),
            state = deep["state"]!.GetValue<string>(),
            read_url = body["read_url"]!.GetValue<string>(),
            page_url = body["page_url"]!.GetValue<string>(),
            body_sha256 = hash,
            reference_type = "json_text_fragment",
            read_offset = offset,
            returned_characters = count,
            total_characters = text.Length,
            complete = offset == 0 && next is null,
            truncated = next is not null,
            next_read_offset = next,
            next_read_url = next is null ? null : body["read_url"]!.GetValue<string>() + "&read_offset=" + next + "&body_sha256=" + hash,
            body_text = text[offset..(offset + count)],
            continuation_step = "This is an explicitly bounded JSON text fragment, not a summary. Follow next_read_url or get_service with the same card_version/profile_id/read_offset/body_sha256; missing text must not be treated as missing restrictions."
        }, Json.Options)!.AsObject();
    }

}
