namespace DaldeLio;

/// <summary>Body of a signed request to read one of the caller's requests.</summary>
public sealed record IntentDataRequestRead(string RequestId);
