/*
 * Feedback shapes: a mutable request carrying content, plus immutable records for submission
 * receipts and stored items.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace DaldeLio;

public sealed class FeedbackRequest
{
    public string Content { get; set; } = "";
}

public sealed record FeedbackSubmission(string Id, string Status, DateTimeOffset CreatedAt);

public sealed record FeedbackItem(string Id, string Content, DateTimeOffset CreatedAt);
