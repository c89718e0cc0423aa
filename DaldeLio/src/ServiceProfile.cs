using System.Text.Json;

namespace DaldeLio;

/// <summary>
/// Optional machine-facing details of a legacy listing. The input and output contracts and the
/// verification policy are stored in their own tables and attached after the profile is read.
/// English copies are null unless a fixed public profile supplies them.
/// </summary>
public sealed class ServiceProfile
{
    public string? TitleEn { get; set; }
    public string? SummaryEn { get; set; }
    public string? DescriptionEn { get; set; }
    public string? ServiceVersion { get; set; }
    public string[] Platforms { get; set; } = [];
    public string? Protocol { get; set; }
    public string? Endpoint { get; set; }
    public string? Authentication { get; set; }
    public string[] RequiredCapabilities { get; set; } = [];
    public string? CancellationPolicy { get; set; }
    public string? DataRetention { get; set; }
    public ServiceTest[] Tests { get; set; } = [];
    public ServiceIoContract? InputContract { get; set; }
    public ServiceIoContract? OutputContract { get; set; }
    public PublicVerificationPolicy? VerificationPolicy { get; set; }
}

/// <summary>
/// Declared shape of one side of a call. MaxBytes and MaxItems are null when no limit is stated;
/// SchemaUrl and InlineSchema are declarations the site does not fetch or check data against.
/// </summary>
public sealed class ServiceIoContract
{
    public string Format { get; set; } = "json";
    public string[] MediaTypes { get; set; } = [];
    public string[] Languages { get; set; } = [];
    public long? MaxBytes { get; set; }
    public int? MaxItems { get; set; }
    public string? SchemaUrl { get; set; }
    public JsonElement? InlineSchema { get; set; }
}

/// <summary>A provider-declared test of one software version; EvidenceUrl is optional.</summary>
public sealed class ServiceTest
{
    public string Name { get; set; } = "";
    public string Outcome { get; set; } = "";
    public string TestedVersion { get; set; } = "";
    public string Scope { get; set; } = "";
    public string? EvidenceUrl { get; set; }
}

/// <summary>
/// Provider-declared acceptance checks for one policy revision. The site shows the declaration and
/// runs none of the checks.
/// </summary>
public sealed record PublicVerificationPolicy(
    string PolicyId,
    long Revision,
    string Scope,
    string AcceptanceStatement,
    string[] Checks,
    string VerifierParty,
    int DeadlineSeconds,
    string NonResponseAction);
