/*
 * Immutable records hold an email login challenge, with its expiry and resend delay, and a login
 * receipt naming the account, principal and device key.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
namespace DaldeLio;

public sealed record IntentEmailChallenge(string ChallengeId, DateTimeOffset ExpiresAt,
    int ResendAfterSeconds, bool TestOnly);

public sealed record IntentEmailLoginReceipt(string AccountId, string PrincipalId, string Assurance,
    string DeviceKeyId, DateTimeOffset DeviceExpiresAt, bool TestOnly);
