/*
 * Defines two immutable positional records with no logic of their own: a batch request carrying
 * run identity, content hashes and a start window, and a policy adding flags, numeric limits,
 * service and input arrays, plus IdentityBaselineReady, which defaults to false when omitted.
 */
using Microsoft.AspNetCore.Http;
using System;

namespace DaldeLio;

/// <summary>
/// Strings are nullable, so a missing field stays null rather than failing construction; both
/// timestamps are required, and record equality holds only when all eight members match.
/// </summary>
public sealed record ProgrammaticBatchRequest(
    string? SchemaVersion,
    string? RunId,
    string? ConfigSha256,
    string? SeedsSha256,
    string? ArtifactManifestSha256,
    string? PolicySha256,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset StartDeadlineUtc);

/// <summary>
/// Complete typed carrier for approved batch policies.
/// </summary>
public sealed record ProgrammaticBatchPolicy(
    string? SchemaVersion,
    bool Enabled,
    bool SyntheticOnly,
    string? ApprovedRunId,
    string? ApprovedRequestSha256,
    string? ApprovalEvidenceRef,
    string? ArtifactManifestSha256,
    string? ConfigSha256,
    string? SeedsSha256,
    int MaximumRequests,
    long MaximumResponseBytes,
    int TaskSeconds,
    int WorkerSeconds,
    int E2Requests,
    long E2Bytes,
    int E2Profiles,
    ProgrammaticBatchService[] Services,
    ProgrammaticBatchFile[] Inputs,
    bool IdentityBaselineReady = false);
