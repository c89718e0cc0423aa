/*
 * Defines the immutable report for one programmatic run, holding counters, byte totals and
 * optional nested summaries, and serialized with System.Text.Json.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace DaldeLio;

/// <summary>
/// Metrics, EvidenceSummary, Attribution and Sampling each carry a rule that omits them from JSON
/// when null, but DispatchSummary has no such attribute; Mode defaults to offline_fixture.
/// </summary>
public sealed record ProgrammaticRunReport(
    string RunId,
    string Status,
    string StopReason,
    int Processed,
    int RemainingFrontier,
    int Requests,
    long ActualBytes,
    long ReservedBytes,
    long UncertainReservedBytes,
    int ModelCalls = 0,
    int ExternalDispatches = 0,
    string Mode = "offline_fixture",
    ProgrammaticDispatchSummary DispatchSummary = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ProgrammaticRunMetrics Metrics = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ProgrammaticEvidenceSummary EvidenceSummary = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ProgrammaticRunAttribution Attribution = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    JsonObject Sampling = null);
