/*
 * Records for a match outcome: each profile match carries a state, its recipe and connection, and
 * one result per condition.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using static System.Net.Mime.MediaTypeNames;

namespace DaldeLio;

/// <summary>
/// One condition's key and value with its state, reason and evidence references.
/// </summary>
public sealed record DeepConditionResult(
    string Key,
    string Value,
    string State,
    string Reason,
    string[] EvidenceRefs);

public sealed record DeepProfileMatch(
    string ProfileId,
    string State,
    DeepConditionResult[] Conditions,
    DeepRecipe Recipe,
    DeepConnection Connection);
