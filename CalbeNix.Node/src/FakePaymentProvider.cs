/*
 * Immutable records hold a snapshot of a payment object's state, and an event that pairs one
 * snapshot with an identifier and a signature string.
 */
namespace CalbeNix.Node;

public sealed record FakePaymentSnapshot(string OrderId,
    string ObjectId, string Account, string Mode, string Channel, string Currency,
    long AmountMinor, string State, long CapturedMinor, long RefundedMinor,
    long Revision, long? AuthorizationExpiresMs);

public sealed record FakePaymentEvent(string EventId, FakePaymentSnapshot Object, string Signature);
