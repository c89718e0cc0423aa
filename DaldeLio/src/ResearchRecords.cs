/*
 * Immutable records that describe research output: trace pages with task, statistics and
 * exclusions, versioned recipes, and fact pages.
 */
namespace DaldeLio;

public sealed record ResearchExclusion(
    string SourceCode,
    string ServiceId,
    string TechnicalReason,
    string Verification);

/// <summary>
/// The NextAfter cursor is a nullable long here but a string in ResearchFactPage; End flags the
/// last page.
/// </summary>
public sealed record ResearchTracePage(
    ResearchTaskView Task,
    ResearchTraceView[] Items,
    long? NextAfter,
    bool End,
    ResearchStatistics Statistics,
    ResearchExclusion[] Exclusions);

public sealed record ResearchRecipeView(
    string RecipeId,
    int Version,
    string? TaskId,
    string Visibility,
    string Status,
    string Problem,
    ResearchRecipeStep[] Steps,
    ResearchToolVersion[] ToolVersions,
    string[] EvidenceRefs,
    string Verification,
    string CreatedAt);

/// <summary>
/// Unless a caller passes other values, the defaults label each fact as agent-submitted evidence.
/// </summary>
public sealed record ResearchFactView(
    string FactId,
    ResearchPublicFact Fact,
    string Verification = "evidence_submitted",
    string EvidenceBoundary = "Agent-submitted source observation; not site-verified");

public sealed record ResearchFactPage(
    ResearchFactView[] Items,
    string? NextAfter,
    bool End);
