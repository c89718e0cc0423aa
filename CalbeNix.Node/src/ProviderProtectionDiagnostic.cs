/*
 * Immutable record of a phase's directory, last entry, entry and ACL-write counts, and elapsed
 * seconds.
 */
namespace CalbeNix.Node
{
    public sealed record ProviderProtectionDiagnostic(string Phase, string Directory, string LastEntry, long EntriesChecked, long AclWrites, double ElapsedSeconds);
}
