/*
 * Records describing a recorded scenario run: per-step results with observed cost and data
 * handling, results for links between steps, and the runtime environment.
 */
namespace DaldeLio;

/// <summary>
/// The nullable cost, upload, retention, recipient and location fields allow each step to leave
/// those observations unknown.
/// </summary>
public sealed record RecipeScenarioStep(
    string StepId,
    RecipeReference Reference,
    string Result,
    RecipeIo Input,
    RecipeIo Output,
    RecipeScenarioCheck[] Checks,
    long? ActualCostMinor,
    string? Currency,
    bool? Uploaded,
    bool? Retained,
    string? Recipient,
    string? ExecutionLocation);

public sealed record RecipeScenarioLink(string From, string To, string Result);

public sealed record RecipeScenarioEnvironment(string RuntimeOs, string RuntimeVersion, string Architecture);

/// <summary>
/// Pairs a declared success check with the result recorded for it.
/// </summary>
public sealed record RecipeScenarioCheck(RecipeSuccessCheck Check, string Result);
