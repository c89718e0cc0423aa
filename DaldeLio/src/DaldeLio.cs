/*
 * Positional records holding one page of feedback items and a moderation result.
 */
using System;
using System.Collections.Generic;

namespace DaldeLio;
/// <summary>
/// Total is stored separately from Items, so it need not equal Items.Count.
/// </summary>
public sealed record FeedbackPage(long Total, IReadOnlyList<FeedbackItem> Items, int Page, int Limit);
public sealed record FeedbackModeration(string Id, string Status, DateTimeOffset UpdatedAt);
