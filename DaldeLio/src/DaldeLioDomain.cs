/*
 * Declares immutable positional records for evidence, an optional execution attached to evidence,
 * connection details and revisioned recipes, each built through its constructor.
 */
namespace DaldeLio;

public sealed record DeepExecution(
    string RecordUrl,
    string InputCategory,
    string Environment,
    string Result,
    string[] Checks);

/// <summary>
/// Record equality compares array members by reference, so two instances with equal but separate
/// ProfileIds or Covers arrays are unequal; Execution is null when omitted.
/// </summary>
public sealed record DeepEvidence(
    string EvidenceId,
    string EvidenceType,
    string SourceUrl,
    string Locator,
    string Excerpt,
    string SourceVersion,
    string ContentSha256,
    DateTimeOffset CollectedAt,
    string[] ProfileIds,
    DeepCondition[] Covers,
    DeepExecution? Execution = null);

public sealed record DeepConnection(
    string Entry,
    string Protocol,
    string Authentication,
    string[] Environment,
    string PricingStatus,
    string QuotaStatus);

public sealed record DeepRecipe(
    string RecipeId,
    int Revision,
    string[] RequiredCapabilities,
    string[] Preconditions,
    string[] Steps,
    string InputContract,
    string OutputContract,
    string Validation,
    string FailureFallback);
