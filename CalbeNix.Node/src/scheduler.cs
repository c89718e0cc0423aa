/*
 * Defines immutable positional records, compared by value, for scheduler data: a slot claim with a
 * fence value, a lease deadline stored as text and quote terms with their digest; an adapter
 * completion report with record counts; and a provider policy check outcome.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;

namespace CalbeNix.Node;

public sealed record ExecutionClaim(
    string TaskId,
    string OrderId,
    string PrincipalId,
    string AttemptId,
    int SlotId,
    long Fence,
    string ControllerInstance,
    string LeaseUntil,
    QuoteTerms Terms,
    string TermsDigest);

public sealed record AdapterMeter(long InputRecords, long OutputRecords);

public sealed record AdapterCompletion(
    string TaskId,
    string AttemptId,
    long FencingToken,
    string ExecutionStatus,
    string ArtifactName,
    string SafeErrorCode,
    AdapterMeter Meter);

public sealed record ProviderCheck(
    string PolicyId,
    long PolicyRevision,
    string VerifierId,
    string VerifierVersion,
    string InputDigest,
    string ResultDigest,
    bool Passed,
    string[] SafeReasons);
