using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Data.Sqlite;

namespace CalbeNix.Node;

/// <summary>
/// Refund request for a simulated payment; ContractVersion and TermsDigest identify the agreed
/// terms it is checked against, and AmountMinor is in minor currency units.
/// </summary>
public sealed record SimulationRefundRequest(
    string ContractVersion,
    string TermsDigest,
    long AmountMinor);

public sealed record SimulationPaymentResult(
    string OrderId,
    string Mode,
    string State,
    string PaymentObjectId,
    NodeMoney Amount,
    long CapturedMinor,
    long RefundedMinor,
    string Settlement,
    string VerificationStatus,
    string OperationState,
    bool Replayed);

public sealed record SimulationModeStatus(
    bool TestMode,
    bool Enabled,
    string? ExpiresAt,
    string Mode);

/// <summary>
/// Stored fake operation; Key and BodyDigest allow an idempotent replay of the same request. Body
/// is the exact provider request and ExpectedState the provider state it should leave.
/// </summary>
public sealed record FakePaymentOperation(
    string OrderId,
    string ObjectId,
    string Account,
    string Mode,
    string Channel,
    string Purpose,
    string Key,
    string BodyDigest,
    long AmountMinor,
    byte[] Body,
    string ExpectedState);
