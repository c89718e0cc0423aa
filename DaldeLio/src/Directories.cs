namespace DaldeLio;

/// <summary>Purpose-stage mutation for source/profile progression.</summary>
public sealed record ProgrammaticResourceMutation(
  string Stage,
  ProgrammaticResourceMark Before,
  ProgrammaticResourceMark After,
  bool ResourceCreated = false,
  string? SourceKey = null,
  bool? SourceKnownBefore = null,
  bool Duplicate = false,
  string? PublicationState = null);

/// <summary>Per-run baseline of known resources and source keys.</summary>
public sealed record ProgrammaticRunBaseline(
  string SchemaVersion,
  ProgrammaticResourceMark[] Resources,
  string[] SourceKeys);

/// <summary>Stable projection of source/profile knowledge fields.</summary>
public sealed record ProgrammaticResourceMark(
  string ResourceId,
  int Version,
  bool? QualifiesGoal,
  string? ResourceType,
  string? EvidenceLevel,
  string? AliasTo,
  string[] SourceKeys,
  string[] ProfileKeys,
  string[] CapabilityKeys,
  bool CapabilityKeysKnown = true,
  bool ProfileKeysKnown = true);
