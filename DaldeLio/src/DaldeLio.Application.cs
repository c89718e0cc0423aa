/*
 * Input records for a discovery test fixture: pages with status, redirect, content type, text and
 * addresses, plus flags that hold responses or commits.
 */
namespace DaldeLio;

public sealed record DiscoveryFixturePage(
    string Url,
    int Status,
    string? RedirectUrl,
    string? ContentType,
    string? Text,
    string[] Addresses);

public sealed record DiscoveryEvidenceFixtureInput(
    string SchemaVersion,
    bool Synthetic,
    bool HoldFirstResponse,
    DiscoveryFixturePage[] Pages,
    bool HoldBeforeCommit = false);
