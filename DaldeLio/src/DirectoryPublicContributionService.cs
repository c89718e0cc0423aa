using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DaldeLio;

/// <summary>
/// HttpStatus travels beside the JSON body so one result carries both the reply code and its
/// content.
/// </summary>
public sealed record PublicContributionResult(int HttpStatus, JsonObject Body);

/// <summary>
/// One piece of public text in a contribution sample; it carries no private task or identity.
/// </summary>
public sealed record PublicText(string Text);

/// <summary>
/// FinalUrl can differ from Url when the checked page redirected.
/// </summary>
public sealed record PublicSourceDocument(
    string Url,
    string FinalUrl,
    int StatusCode,
    string Title,
    string Description,
    DateTimeOffset CheckedAt,
    string[] Warnings);
