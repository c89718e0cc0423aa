/*
 * Declares the JSON contract for a growth report posted by a client, mapping snake_case wire names
 * onto a positional record.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.RateLimiting;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaldeLio;

/// <summary>
/// event_id, target_version, recipe_revision, root_attempt_id, outcome_stage and outcome are
/// nullable and may be left out. The remaining members are non-nullable only by annotation, which
/// System.Text.Json does not enforce with default options.
/// </summary>
public sealed record GrowthClientReport(
    [property: JsonPropertyName("event_id")] string? EventId,
    [property: JsonPropertyName("layer")] string Layer,
    [property: JsonPropertyName("target_id")] string TargetId,
    [property: JsonPropertyName("target_version")] string? TargetVersion,
    [property: JsonPropertyName("profile")] string ProfileId,
    [property: JsonPropertyName("recipe_id")] string RecipeId,
    [property: JsonPropertyName("recipe_revision")] int? RecipeRevision,
    [property: JsonPropertyName("ref")] string Ref,
    [property: JsonPropertyName("ticket")] string Ticket,
    [property: JsonPropertyName("root_attempt_id")] string? RootAttemptId,
    [property: JsonPropertyName("outcome_stage")] string? OutcomeStage,
    [property: JsonPropertyName("outcome")] string? Outcome);
