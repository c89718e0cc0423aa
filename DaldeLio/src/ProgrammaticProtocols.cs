/*
 * Records describe a protocol outcome, its named steps with response and time budgets, and
 * per-phase timing defaults. The JsonArray members stay mutable even though the record properties
 * cannot be reassigned.
 */
using System.Buffers;
using System.Text.Json.Nodes;

namespace DaldeLio;

public sealed record ProgrammaticProtocolResult(string Status, string EvidenceLevel, string AccessStatus, bool MetadataComplete, JsonArray Capabilities, JsonArray Observations, string[] Warnings);
public sealed record ProgrammaticProtocolStep(string Name, int ResponseAllowance, int TimeBudgetMilliseconds);
public sealed record ProgrammaticProtocolTiming(int Initialize = 3000, int Notification = 1000, int List = 3000, int Cleanup = 1000);
