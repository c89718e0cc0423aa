/*
 * Positional records for a legacy map and an import result, with the import result's JSON output
 * shaped by System.Text.Json attributes.
 */
using System.Text.Json;

namespace DaldeLio;

public sealed record ProgrammaticLegacyMap(string SchemaVersion, string BaselineSha256, ProgrammaticLegacyIdentity[] Identities, ProgrammaticLegacyTable[] Tables);
/// <summary>
/// Only the first five values are required, and RecoveryProvenance is left out of written JSON when
/// it is null.
/// </summary>
public sealed record ProgrammaticLegacyImport(string State, string RunId, int ChangedRows, int NewResources, string[] Conflicts,
    bool Duplicate = false, int ConfirmedNewResources = 0, int PendingNewResources = 0,
    int PreservedReviewedResources = 0, string[]? PreservedReviewedIds = null,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    ProgrammaticLegacyRecoveryProvenance? RecoveryProvenance = null);
