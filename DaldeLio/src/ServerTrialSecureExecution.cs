namespace DaldeLio;

/// <summary>Clock proof over a fresh protocol binding. Ordinary self-JRV clock readings are evidence only, never boundary stimuli.</summary>
public sealed record ServerTrialClock(DateTimeOffset LocalSentUtc,DateTimeOffset RemoteUtc,DateTimeOffset LocalReceivedUtc,string EnvironmentSha256,string ManagementReceiptSha256);

/// <summary>Envelope constructed before user-secret access and before any mint boundary.</summary>
public sealed record ServerTrialPreparation(string RequestId,string ParentReceiptSha256,string DiagnosticReceiptSha256,string ArtifactManifestSha256,string EnvironmentSha256,string ExpectedSid,string ExpectedMachine,ServerTrialClock Clock);
