/*
 * Declares two immutable records whose properties are bound by attribute to fixed camelCase JSON
 * keys, so System.Text.Json reads and writes them under those keys whatever the C# names or the
 * serializer's naming policy.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaldeLio;

/// <summary>
/// The property: target puts each JsonPropertyName on the generated property instead of the
/// constructor parameter, which is where the serializer reads it. Nothing here ties Selected to
/// Seeds.Length or to EligibleBeforeLimit.
/// </summary>
public sealed record ProgrammaticSeedContinuation(
    [property: JsonPropertyName("schemaVersion")] string SchemaVersion,
    [property: JsonPropertyName("sourceDatabaseSha256")] string SourceDatabaseSha256,
    [property: JsonPropertyName("eligibleBeforeLimit")] int EligibleBeforeLimit,
    [property: JsonPropertyName("selected")] int Selected,
    [property: JsonPropertyName("seeds")] ProgrammaticCandidate[] Seeds,
    [property: JsonPropertyName("notes")] string[] Notes);

/// <summary>
/// MaximumResponseBytes is a long while the other limits are ints, so the byte cap can go past int
/// range. Record equality compares the array members by reference, not by their contents.
/// </summary>
public sealed record ProgrammaticEndpointProposal(
    [property: JsonPropertyName("schemaVersion")] string SchemaVersion,
    [property: JsonPropertyName("approved")] bool Approved,
    [property: JsonPropertyName("selectionReason")] string SelectionReason,
    [property: JsonPropertyName("protocolVersion")] string ProtocolVersion,
    [property: JsonPropertyName("metadataPlan")] ProgrammaticEndpointTarget[] MetadataPlan,
    [property: JsonPropertyName("minimumPlan")] ProgrammaticProtocolStep[] MinimumPlan,
    [property: JsonPropertyName("localSequenceMarginSeconds")] int LocalSequenceMarginSeconds,
    [property: JsonPropertyName("staticPartitions")] ProgrammaticStaticPartitions StaticPartitions,
    [property: JsonPropertyName("maximumRequests")] int MaximumRequests,
    [property: JsonPropertyName("maximumResponseBytes")] long MaximumResponseBytes,
    [property: JsonPropertyName("workerSeconds")] int WorkerSeconds,
    [property: JsonPropertyName("taskSettleSeconds")] int TaskSettleSeconds,
    [property: JsonPropertyName("stopConditions")] string[] StopConditions);
