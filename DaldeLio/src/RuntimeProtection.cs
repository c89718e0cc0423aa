namespace DaldeLio;

/// <summary>
/// Record equality compares all six strings, so two scopes built from the same values are equal and
/// hash alike.
/// </summary>
public sealed record RuntimeRequestScope(
    string Target,
    string CapabilityVersion,
    string Channel,
    string Action,
    string Environment,
    string AuthorizationScope);

/// <summary>
/// Arguments left out take the defaults shown: 300 window seconds, 3 minimum samples, 3 failures,
/// 60 cooldown seconds, 30 probe lease seconds.
/// </summary>
public sealed record RuntimeProtectionPolicy(
    int WindowSeconds = 300,
    int MinimumSamples = 3,
    int FailureThreshold = 3,
    int CooldownSeconds = 60,
    int ProbeLeaseSeconds = 30);

public sealed record RuntimeRequestLease(
    bool Allowed,
    string ScopeKey,
    string RequestKey,
    string LeaseId,
    string Reason);

public sealed record RuntimeProtectionSummary(
    string ScopeKey,
    string State,
    string Reason,
    int SampleCount,
    int FailureCount,
    DateTimeOffset? OpenedAt,
    DateTimeOffset? NextProbeAt,
    DateTimeOffset? ProbeLeaseExpiresAt,
    DateTimeOffset? LastCompletedAt);
