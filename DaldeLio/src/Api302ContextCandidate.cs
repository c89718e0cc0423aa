/*
 * Holds one immutable candidate: hashes, provider and model names, coverage, context, risk code,
 * evidence and unknowns, plus optional error, publication flag and usage.
 */
using System.Collections.Generic;

namespace DaldeLio;

/// <summary>
/// Callers may omit the last three arguments, which then default to null, false and null.
/// </summary>
public sealed record Api302ContextCandidate(
    string State,
    string InputHash,
    string ImageHash,
    string Provider,
    string RequestedModel,
    string ActualModel,
    IReadOnlyList<string> Coverage,
    string Context,
    string RiskCode,
    IReadOnlyList<Api302ContextEvidence> Evidence,
    IReadOnlyList<string> Unknown,
    string? ErrorCode = null,
    bool IsPublicationDecision = false,
    Api302ContextUsage? Usage = null);
