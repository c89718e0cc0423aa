/*
 * Immutable data records describe a discovery request, its search queries, the leads found, canned
 * fixture results and a lease, and records compare field by field.
 */
using System.Text.Json;

namespace DaldeLio;

public sealed record UnknownDiscoveryRequest(
    string SchemaVersion,
    string RequestId,
    string TaskKind,
    string Trigger,
    string GapId,
    string TopicId,
    string KnownUrl);

public sealed record UnknownDiscoveryQuery(
    string QueryId,
    string SourceContract,
    string Language,
    string Terms,
    int MaximumRawLeads);

public sealed record DiscoveryLead(
    string Url,
    string SupplierUrl,
    string Capability,
    string Component,
    string SourceVersion);

/// <summary>
/// Leads is an array, so record equality compares it by reference, not element by element.
/// </summary>
public sealed record DiscoveryFixtureQuery(
    string QueryId,
    string Outcome,
    JsonElement[] Leads);

public sealed record DiscoveryFixture(
    string SchemaVersion,
    DiscoveryFixtureQuery[] Queries);

public sealed record DiscoveryLease(
    string TaskId,
    string Token,
    int Generation);
