/*
 * Immutable records carrying proposal data: a price nests inside a payload, which nests inside a
 * broadcast start request, while a separate record names an existing broadcast to change.
 */
using System;

namespace DaldeLio;

public sealed record ProposalPrice(
    string Status,
    string? Exact = null,
    string? Currency = null,
    string? Unit = null,
    string? MaximumExact = null);

/// <summary>
/// When omitted, Commitment defaults to "exploratory" and the other optional members default to
/// null.
/// </summary>
public sealed record ProposalPayload(
    string Summary,
    string[] Requirements,
    ProposalPrice? Price = null,
    int? DeliveryDays = null,
    string[]? EvidenceRefs = null,
    string Commitment = "exploratory");

/// <summary>
/// ConfirmExternalProposal is false unless set.
/// </summary>
public sealed record ProposalBroadcastStart(
    string IdempotencyKey,
    string TaskId,
    string SnapshotId,
    string ArtifactSha256,
    ProposalPayload Payload,
    DateTimeOffset ExpiresAt,
    string TargetMode,
    bool ConfirmExternalProposal = false,
    string[]? SelectedServiceIds = null);

public sealed record ProposalBroadcastChange(
    string BroadcastId,
    int ExpectedVersion,
    string Action);
