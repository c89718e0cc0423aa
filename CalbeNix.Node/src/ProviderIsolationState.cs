/*
 * Immutable snapshot of a plan's progress: its stage, worker SID, credential reference, last
 * error, probe result and update time.
 */
using System;
using System.Text.Json.Serialization;
namespace CalbeNix.Node
{
    /// <summary>
    /// ProblemPath and ProtectionDiagnostic are left out of JSON when null.
    /// </summary>
    public sealed record ProviderIsolationState(ProviderIsolationPlan Plan, string Stage, string WorkerSid,string CredentialRef, string LastError, DateTimeOffset UpdatedAt, ProviderIsolationProbe Probe, [property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] string ProblemPath = null, [property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] ProviderProtectionDiagnostic ProtectionDiagnostic = null);
}
