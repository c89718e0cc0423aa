/*
 * Records for requesting, viewing and deciding a correction.
 */
using System.Text.Json;
namespace DaldeLio;
public sealed record CorrectionRequest(string IdempotencyKey, string Kind, string Description);
public sealed record CorrectionView(string CorrectionId, string ServiceId, string Kind, string Description, string Status, string DecisionReason);
/// <summary>
/// Status is free text; nothing here limits its values.
/// </summary>
public sealed record CorrectionDecision(string IdempotencyKey, string Status, string Reason);
