/*
 * Immutable record carrying one page of public service search results, with paging counts and
 * generation time.
 */
using System.ComponentModel.DataAnnotations;

namespace DaldeLio;

/// <summary>
/// Record equality compares every field, but Items is compared by list reference, not by its
/// contents.
/// </summary>
public sealed record DirectorySearchView(
    string SchemaVersion,
    string Scope,
    IReadOnlyList<PublicServiceView> Items,
    int Total,
    int Page,
    int Limit,
    int? NextPage,
    DateTimeOffset GeneratedAt,
    bool ExecutionSupported);
