/*
 * Immutable positional records carry backfill selections, job state, batch results and media check
 * outcomes, with no members of their own beyond record value equality.
 */
using Microsoft.Data.Sqlite;

namespace DaldeLio;

/// <summary>
/// Record equality compares Targets by array reference, so two selections holding equal targets in
/// separate arrays are not equal.
/// </summary>
public sealed record ContentBackfillSelection(
    string ParentJobId,
    int ParentVersion,
    int ParentReserved,
    string ParentLedgerHash,
    ContentBackfillTarget[] Targets);

public sealed record ContentBackfillJob(
    string JobId,
    string State,
    int Version,
    ContentBackfillScope Scope,
    string? Cursor,
    string? UpperKey,
    int Reserved,
    int Checked,
    int Restricted,
    int Unknown);

/// <summary>
/// Pairs a job snapshot with Processed and HasMore.
/// </summary>
public sealed record ContentBackfillBatch(
    ContentBackfillJob Job,
    int Processed,
    bool HasMore);

public sealed record LibraryMediaCheck(
    string CheckId,
    string ServiceId,
    int CardRevision,
    string CardHash,
    string MaterialId,
    string ByteHash,
    int ByteLength,
    string PolicyVersion,
    string ByteState,
    string Decision,
    string TechnicalState,
    string ReasonCode,
    bool PubliclyReadable);
