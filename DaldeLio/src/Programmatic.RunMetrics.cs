/*
 * Holds immutable, JSON-serializable summaries of a runner's measured work: invocation counts,
 * known and total wall time, per-phase and per-activity milliseconds, and optional parse CPU and
 * eligible idle figures. The outer record nests the parse CPU and eligible idle records.
 * Attributes make the serializer leave out the optional members while they are null. The default
 * Scope strings travel with the numbers to state what each figure covers.
 */
using System.Collections.Generic;

namespace DaldeLio;

/// <summary>
/// Every parameter after Scope has a default, so callers only need to pass the leading values. The
/// property: target puts JsonIgnore on the generated property, not the constructor parameter, which
/// is what lets a null member drop out of the JSON.
/// </summary>
public sealed record ProgrammaticRunMetrics(
    int ClosedInvocations,
    int UnclosedInvocations,
    bool LegacyHistoryUnmeasured,
    long KnownExecutionWallMs,
    long? TotalExecutionWallMs,
    IReadOnlyDictionary<string,long> KnownPhaseWorkMs,
    int CommittedParseEvents,
    int UnattributedMeasurementEvents,
    string[] UnavailableMetrics,
    string Scope =
        "Runner execution intervals only; restart downtime and caller setup excluded. " +
        "Phase work overlaps and includes gateway/local publication overhead, not pure network or parser CPU. " +
        "Unclosed includes invalid measurement pairs; unreadable unattributed events are separate. Legacy processed/transport counters keep their instance scope; parse events are not N_goal. This is a measured FR16 subset.",
    [property: System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyDictionary<string,long>? KnownActivityWallMs = null,
    int MeasuredActivityInvocations = 0,
    int ActivityObservationFailures = 0,
    string ActivityScope =
        "Union of observed closed intervals per label within each invocation, then summed across persisted invocations; labels overlap and must not be added as wall time. " +
        "Gateway is fresh transport await, writer is outer gate hold, headers is request through response headers only. " +
        "Document eligible idle is an observed lower bound from stable admission gaps minus actual transport/writer/parser intervals; cooldown, E2 and other unobserved idle remain unavailable. These are not pure network wait, parser CPU or isolated SQL time.",
    [property: System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    ProgrammaticParseCpuMetrics? ParseCpu = null
    ,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    ProgrammaticEligibleIdleMetrics? EligibleIdle = null);
/// <summary>
/// TickNanoseconds defaults to 100, which matches the 10,000 ticks per millisecond that KnownMs and
/// TotalMs divide by.
/// </summary>
public sealed record ProgrammaticParseCpuMetrics(
    long KnownTicks,
    long? TotalTicks,
    int Samples,
    int UnavailableSamples,
    int UnmeasuredInvocations,
    int TickNanoseconds = 100,
    string Scope =
        "Same OS thread user plus kernel CPU only around synchronous source-page parsing; " +
        "excludes transport await, publication and other threads. Native resolution may report " +
        "zero for a short parse. Missing clock/old history remains unknown.")
{
    /// <summary>
    /// With 100 ns ticks there are 10,000 ticks per millisecond, so 25,000 ticks gives 2.5 ms.
    /// </summary>
    public double KnownMs => KnownTicks / 10_000.0;
    /// <summary>
    /// A null TotalTicks yields null rather than zero, so an unknown total stays unknown; 5,000
    /// ticks gives 0.5 ms.
    /// </summary>
    public double? TotalMs => TotalTicks is { } t ? t / 10_000.0 : null;
}
