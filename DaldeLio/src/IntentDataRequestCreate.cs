namespace DaldeLio;

/// <summary>Body of a signed request to create one data-handling request.</summary>
public sealed record IntentDataRequestCreate(string IdempotencyKey,
    string ObjectKind, string ObjectId, string Action, int ExpectedVersion,
    string Description = "");
