namespace CalbeNix.Node;

/// Representative continuous operation bounds accepted for future calls.
public sealed record AutomaticAdmissionReview(
    string PolicyId,
    string RequestId,
    string ExposureId,
    string? ExposureDigest,
    string ServiceId,
    string ServiceVersion,
    string Action,
    int MaximumCalls,
    long MaximumInputBytes,
    long MaximumOutputBytes,
    DateTimeOffset ExpiresAt,
    int AcceptedCalls,
    bool Revoked,
    string ReviewDigest)
{
    /// <summary>
    /// Reports the call limit under another name, so the client count and the call count are always
    /// the same number and cannot be set apart.
    /// </summary>
    public int MaximumClients => MaximumCalls;
}

/// One exposure accepted under an automatic-admission policy.
public sealed record AutomaticAdmissionChoice(
    string RequestId,
    string ServiceId,
    int MaximumCalls,
    long MaximumInputBytes,
    DateTimeOffset ExpiresAt);
