/*
 * Pairs a source URL with a free-form kind label.
 */
namespace DaldeLio;

public sealed record DeepInspectionSource(string Url, string Kind);
