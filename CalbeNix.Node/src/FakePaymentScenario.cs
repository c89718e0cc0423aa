/*
 * Enumerates the outcomes a fake payment flow can simulate, from authorization and decline to lost
 * responses, delayed refunds and failed notifications.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace CalbeNix.Node;

/// <summary>Owner-controlled fake Payment refusal/finality cases.</summary>
public enum FakePaymentScenario
{
    Authorized = 0,
    Declined = 1,
    ActionRequired = 2,
    AuthorizationResponseLost = 3,
    CallbackLost = 4,
    CaptureResponseLost = 5,
    RefundDelayed = 6,
    NotificationFailed = 7,
}
