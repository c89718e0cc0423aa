/*
 * Shared record describing one problem found in an intent draft.
 */
using System.Text.Json;

namespace DaldeLio;

public sealed record IntentDraftIssue(string Field, string Code, string Expected, string Actual, string Message);
