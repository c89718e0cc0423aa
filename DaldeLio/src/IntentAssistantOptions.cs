namespace DaldeLio;

/// <summary>Explicit Intent assistance settings. Every option defaults to closed.</summary>
public sealed record IntentAssistantOptions(
    bool Enabled = false,
    string BudgetId = "unapproved",
    int MaximumInterpretations = 0,
    int MaximumImageChecks = 0,
    long MaximumReservedMicroUsd = 0L,
    bool ImageUnderstandingEnabled = false,
    bool ImageContentReviewEnabled = false);
