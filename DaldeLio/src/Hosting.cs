/*
 * Immutable records model scenario receipts: an evidence entry wraps one receipt with its
 * identifiers and a hash string, and a set groups evidence entries with version numbers and an
 * environment.
 */
using System;

namespace DaldeLio;

/// <summary>
/// Generated equality compares Steps and Links by array reference, so receipts holding equal
/// elements in separate arrays are unequal.
/// </summary>
public sealed record RecipeScenarioReceipt(
    RecipeReference Anchor,
    string ContractSha256,
    string RecordUrl,
    string Scope,
    string InputCategory,
    RecipeScenarioEnvironment Environment,
    RecipePolicy Policy,
    DateTimeOffset? ExecutedAt,
    DateTimeOffset? ValidUntil,
    string Result,
    RecipeScenarioStep[] Steps,
    RecipeScenarioLink[] Links);

public sealed record RecipeScenarioTrust(
    string Kind,
    string AuditId,
    string ReceiptSha256,
    string Scope,
    DateTimeOffset VerifiedAt);

public sealed record RecipeScenarioEvidence(
    string RecordId,
    string EvidenceId,
    string ReceiptSha256,
    RecipeScenarioReceipt Receipt);

public sealed record RecipeScenarioSet(
    string SchemaVersion,
    int CardVersion,
    RecipeScenarioEnvironment Environment,
    RecipeScenarioEvidence[] Records);
