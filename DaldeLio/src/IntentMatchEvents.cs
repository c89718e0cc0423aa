using System.Text.Json.Serialization;

namespace DaldeLio;

/// <summary>
/// Owner page request: events after a stable ordinal, optionally for one need card only.
/// </summary>
public sealed record IntentMatchList(long After = 0, int Limit = 50, string? NeedServiceId = null);

public sealed record IntentMatchEventChange(string EventId, string Status, int ExpectedVersion);

/// <summary>
/// One match event as its owner sees it. Ordinal is the event's first journal sequence, the page
/// cursor; CurrentPublicVersion tells whether the listed capability revision is still the public
/// one.
/// </summary>
public sealed record IntentMatchEventView(
    long Ordinal,
    string EventId,
    string NeedServiceId,
    string CapabilityServiceId,
    int NeedRevision,
    int CapabilityRevision,
    string MatchClass,
    string MatchedAt,
    string Status,
    int Version,
    bool CurrentPublicVersion)
{
    /// <summary>
    /// Attached only while the listed capability revision is still its current eligible
    /// publication; left out of the output otherwise.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CandidateAttributeEvidence? AttributeEvidence { get; init; }
}

/// <summary>
/// Total counts every event of the owner's scope; Next is the last returned ordinal, null on the
/// final page, where Complete is true.
/// </summary>
public sealed record IntentMatchPage(IntentMatchEventView[] Items, long Total, long? Next, bool Complete);
