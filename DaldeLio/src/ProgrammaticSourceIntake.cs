/*
 * Three records with init-only properties carry intake data: a source given in code, the values
 * parsed for it, and a result holding ids, a version, new and duplicate flags, and a state.
 */
using System.Text.Json.Nodes;

namespace DaldeLio;

public sealed record ProgrammaticSourceInput(
    string SourceId,
    string SourceVersion,
    string Url)
{
    /// <summary>
    /// Only SourceId, SourceVersion and Url are required; the other properties keep these defaults
    /// unless an object initializer sets them.
    /// </summary>
    public string RecordKey { get; init; } = "document";
    public string Family { get; init; } = "repository_chain";
    public string Title { get; init; } = "Public resource";
    public string ResourceType { get; init; } = "unknown";
    public string? StrongIdentityKey { get; init; }
    public bool OwnerVerified { get; init; }
    public string? OwnerEvidenceRef { get; init; }
    public string? Endpoint { get; init; }
    public string? ParentSourceId { get; init; }
    public string? EvidenceSpan { get; init; }
    /// <summary>
    /// IsService starts true, so it must be set false explicitly; the other booleans start false.
    /// </summary>
    public bool IsService { get; init; } = true;
    public bool BaselineIdentity { get; init; }
}

public sealed record ProgrammaticParsedData
{
    public string? Title { get; init; }
    public string? Summary { get; init; }
    public string? Description { get; init; }
    /// <summary>
    /// Defaults apply only when the initializer omits a property; since these members are nullable,
    /// an explicit null replaces the default.
    /// </summary>
    public string? ResourceType { get; init; } = "unknown";
    public string? Endpoint { get; init; }
    public string? EvidenceLevel { get; init; } = "E0";
    public string? AccessStatus { get; init; } = "unknown";
    public string?[]? AuthMethods { get; init; } = ["unknown"];
    public string? Pricing { get; init; } = "unknown";
    public string? SemanticCategory { get; init; } = "unknown";
    public bool Organizable { get; init; }
    public bool MetadataComplete { get; init; }
    /// <summary>
    /// Each instance gets its own empty array, but a with-expression copy shares the same array
    /// object.
    /// </summary>
    public JsonArray? Capabilities { get; init; } = [];
    public JsonArray? Claims { get; init; } = [];
    public string?[]? Warnings { get; init; } = [];
}

/// <summary>
/// State is the only optional positional parameter and defaults to "published".
/// </summary>
public sealed record ProgrammaticPublication(
    string ResourceId,
    string MaterialId,
    int Version,
    bool NewResource,
    bool Duplicate,
    string State = "published");
