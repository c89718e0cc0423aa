/*
 * Immutable provider isolation plan record that System.Text.Json serializes by its positional
 * properties.
 */
using System;
using System.Text.Json.Serialization;
namespace CalbeNix.Node
{
    /// <summary>
    /// IdentityDigest is left out of JSON when null, and AllowNullFileConversion when false.
    /// </summary>
    public sealed record ProviderIsolationPlan(int Version, string PlanId, string Digest, string NodeId, string WindowsOwnerSid, string CodexExecutable, string CodexSha256, string AccountName, string RuntimeRoot, string[] ProtectedDirectories, string Scope,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] string IdentityDigest = null,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)] bool AllowNullFileConversion = false);
}
