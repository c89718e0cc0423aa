/*
 * Simulates a payment provider inside the node's SQLite store, and only when explicit test mode is
 * requested. Prepare turns a node-side action into an operation with a deterministic key and body
 * digest. Apply records each key once per account, mode, channel and key; a repeat returns the
 * object's current state, while a first application changes the provider object under the scenario
 * stored at authorization. Time-based transitions (authorization expiry, delayed refund
 * completion) are applied lazily whenever an object is touched. State changes write HMAC-signed
 * events, which Events reads back and ValidEvent checks.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace CalbeNix.Node;
/// <summary>付款适配器（仅明确测试模式使用）。固件结果对象，保持真实机构资金语义：同键重放；授权有截止；捕获一次；退款不超；回调可补查且签名有效。</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class FakePaymentAdapter
{
    /// <summary>
    /// Validate rejects any operation whose account or channel differs from these constants.
    /// </summary>
    public const string Account = "fixture-account";
    public const string Channel = "fixture-manual";
    private readonly NodeAccessStore access;
    private readonly PrivateNodeRoot root;
    private readonly TimeProvider clock;
    /// <summary>
    /// Authorize stores this scenario on the new object, and later operations on that object follow
    /// the stored value rather than this field.
    /// </summary>
    private readonly FakePaymentScenario scenario;
    public FakePaymentAdapter(PrivateNodeRoot root, bool explicitTestMode, TimeProvider? clock = null, FakePaymentScenario scenario = FakePaymentScenario.Authorized)
    {
        // Without explicit test mode the constructor throws before any table is created.
        if (!explicitTestMode) throw Fault("simulation_disabled");
        this.root = root; this.clock = clock ?? TimeProvider.System;
        this.scenario = scenario;
        access = new NodeAccessStore(root);
        access.Transaction((d, t) =>
        {
            // The schema fixes the money rules: every object is exactly 200 USD minor units,
            // captured stays between 0 and 200, and refunded never exceeds captured. Each order
            // has at most one object, and each operation key is unique per account, mode and
            // channel.
            Run(d, t, """
CREATE TABLE IF NOT EXISTS simulation_provider_objects(
 object_id TEXT PRIMARY KEY,order_id TEXT NOT NULL UNIQUE REFERENCES orders(order_id),account TEXT NOT NULL,
 mode TEXT NOT NULL CHECK(mode='simulation'),channel TEXT NOT NULL,currency TEXT NOT NULL CHECK(currency='USD'),
 amount_minor INTEGER NOT NULL CHECK(amount_minor=200),state TEXT NOT NULL,
 captured_minor INTEGER NOT NULL CHECK(captured_minor BETWEEN 0 AND 200),
 refunded_minor INTEGER NOT NULL CHECK(refunded_minor>=0 AND refunded_minor<=captured_minor),
 revision INTEGER NOT NULL CHECK(revision>=1),authorization_expires_ms INTEGER,pending_refund_minor INTEGER NOT NULL DEFAULT 0,
 refund_ready_ms INTEGER,scenario TEXT NOT NULL) STRICT;
CREATE TABLE IF NOT EXISTS simulation_provider_operations(
 account TEXT NOT NULL,mode TEXT NOT NULL,channel TEXT NOT NULL,operation_key TEXT NOT NULL,
 order_id TEXT NOT NULL REFERENCES orders(order_id),object_id TEXT NOT NULL,purpose TEXT NOT NULL,
 body_digest TEXT NOT NULL CHECK(length(body_digest)=64),amount_minor INTEGER NOT NULL,
 PRIMARY KEY(account,mode,channel,operation_key)) STRICT;
CREATE TABLE IF NOT EXISTS simulation_provider_events(
 event_id TEXT PRIMARY KEY,object_id TEXT NOT NULL REFERENCES simulation_provider_objects(object_id),
 payload TEXT NOT NULL,signature TEXT NOT NULL) STRICT;
""");
            return true;
        });
        var key = root.ReadSimulationEventKey(); CryptographicOperations.ZeroMemory(key);
    }
    /// <summary>
    /// Builds the provider request for one node-side payment action without touching storage.
    /// The key is derived from the order, object, purpose and the buyer's request bytes, so the
    /// same request always reaches the provider under the same key and is replayed, never repeated.
    /// </summary>
    public FakePaymentOperation Prepare(string orderId, string objectId, string purpose, byte[] requestBody, long amountMinor)
    {
        // Any change to the buyer's request bytes changes this digest, and with it both the body
        // digest and the key.
        var requestDigest = Convert.ToHexStringLower(SHA256.HashData(requestBody));
        var body = JsonSerializer.SerializeToUtf8Bytes(new { order_id = orderId, object_id = objectId, purpose, amount_minor = amountMinor, request_digest = requestDigest }, NodeJson.Options);
        // For example, purpose "capture" yields "capture-" followed by the first 32 hex characters
        // of SHA-256 over the four newline-joined fields. That is 40 characters of letters, digits
        // and '-', which fits Identifier's 128 limit.
        var key = purpose + "-" + Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(orderId + "\n" + objectId + "\n" + purpose + "\n" + requestDigest)))[..32];
        // For refunds, a 200 amount expects "refunded" and any smaller amount expects
        // "partially_refunded", unless the delayed-refund scenario is active, in which case the
        // expectation is "refund_pending".
        var expected = purpose switch
        {
            "authorize" => scenario == FakePaymentScenario.Declined ? "declined" : scenario == FakePaymentScenario.ActionRequired ? "action_required" : "authorized",
            "capture" => "captured",
            "void" => "voided",
            "refund" => scenario == FakePaymentScenario.RefundDelayed ? "refund_pending" : amountMinor == 200 ? "refunded" : "partially_refunded",
            "query" => "query",
            _ => throw Fault("simulation_purpose_invalid")
        };
        var operation = new FakePaymentOperation(orderId, objectId, Account, "simulation", Channel, purpose, key,
            Convert.ToHexStringLower(SHA256.HashData(body)), amountMinor, body, expected);
        // Query operations skip the scope check here; Apply still validates every operation it
        // receives.
        if (purpose != "query") Validate(operation);
        return operation;
    }
    /// <summary>True when the provider's answer is for the prepared object and order and left the expected state.</summary>
    public bool AppliedMatchesRequest(FakePaymentOperation op, FakePaymentSnapshot snapshot) =>
        snapshot.ObjectId == op.ObjectId && snapshot.OrderId == op.OrderId && snapshot.State == op.ExpectedState;
    /// <summary>
    /// Runs in a single store transaction. A new key is recorded and then applied. A repeated key
    /// whose stored order, object, purpose, digest and amount all match returns the current
    /// snapshot without change. A repeated key with any field different throws.
    /// </summary>
    public FakePaymentSnapshot Apply(FakePaymentOperation op)
    {
        Validate(op);
        var (snapshot, changed, effectiveScenario) = access.Transaction(
            (d, t) =>
        {
            using (var c = Sql(d, t, "SELECT order_id,object_id,purpose,body_digest,amount_minor FROM simulation_provider_operations WHERE account=$a AND mode=$m AND channel=$c AND operation_key=$key", ("$a", op.Account), ("$m", op.Mode), ("$c", op.Channel), ("$key", op.Key)))
            using (var r = c.ExecuteReader()) if (r.Read())
            { if (r.GetString(0) != op.OrderId || r.GetString(1) != op.ObjectId || r.GetString(2) != op.Purpose || r.GetString(3) != op.BodyDigest || r.GetInt64(4) != op.AmountMinor) throw Fault("simulation_provider_replay_mismatch"); r.Close(); return (Snapshot(d, t, op.ObjectId), false, scenario); }
            // The operation row is written in the same transaction as the state change that
            // follows it.
            Run(d, t, "INSERT INTO simulation_provider_operations VALUES($a,$m,$c,$key,$order,$object,$purpose,$digest,$amount)", ("$a", op.Account), ("$m", op.Mode), ("$c", op.Channel), ("$key", op.Key), ("$order", op.OrderId), ("$object", op.ObjectId), ("$purpose", op.Purpose), ("$digest", op.BodyDigest), ("$amount", op.AmountMinor));
            var now = clock.GetUtcNow().ToUnixTimeMilliseconds(); var effective = scenario;
            if (op.Purpose == "authorize")
            {
                if (op.AmountMinor != 200) throw Fault("simulation_amount_mismatch");
                var state = scenario == FakePaymentScenario.Declined ? "declined" : scenario == FakePaymentScenario.ActionRequired ? "action_required" : "authorized";
                // Authorization expires 120 000 ms after now; for example, now = 1 000 000 gives 1
                // 120 000. The insert also fails if the order or object already has a provider
                // object.
                Run(d, t, "INSERT INTO simulation_provider_objects(object_id,order_id,account,mode,channel,currency,amount_minor,state,captured_minor,refunded_minor,revision,authorization_expires_ms,scenario) VALUES($object,$order,$a,'simulation',$c,'USD',200,$state,0,0,1,$expires,$scenario)", ("$object", op.ObjectId), ("$order", op.OrderId), ("$a", op.Account), ("$c", op.Channel), ("$state", state), ("$expires", now + 120_000), ("$scenario", scenario.ToString()));
            }
            else
            {
                // Expiry runs first, so a capture after the deadline sees "expired" and is
                // refused.
                Expire(d, t, op.ObjectId, now);
                var before = Snapshot(d, t, op.ObjectId);
                // The scenario comes from the object's stored value, so an adapter built with a
                // different scenario still follows the one set at authorization.
                using (var c = Sql(d, t, "SELECT scenario FROM simulation_provider_objects WHERE object_id=$id", ("$id", op.ObjectId))) effective = Enum.Parse<FakePaymentScenario>((string)c.ExecuteScalar()!);
                if (before.OrderId != op.OrderId) throw Fault("simulation_provider_object_mismatch");
                if (op.Purpose == "capture")
                {
                    // Capture requires a live authorization, the full 200, and nothing captured
                    // yet, so a second capture under a new key is refused.
                    if (before.State != "authorized" || before.AuthorizationExpiresMs <= now || op.AmountMinor != 200 || before.CapturedMinor != 0) throw Fault("simulation_capture_not_authorized");
                    Run(d, t, "UPDATE simulation_provider_objects SET state='captured',captured_minor=200,revision=revision+1 WHERE object_id=$id", ("$id", op.ObjectId));
                }
                else if (op.Purpose == "void")
                {
                    // Voiding an already voided object leaves the row unchanged, but it still
                    // reaches the event step below.
                    var canVoid = before.CapturedMinor == 0 && before.State is "authorized" or "action_required" or "declined" or "expired" or "voided";
                    if (!canVoid) throw Fault("simulation_void_not_allowed");
                    if (before.State != "voided") Run(d, t, "UPDATE simulation_provider_objects SET state='voided',revision=revision+1 WHERE object_id=$id", ("$id", op.ObjectId));
                }
                else if (op.Purpose == "refund")
                {
                    var validState = before.State is "captured" or "partially_refunded" or "refunded";
                    // The limit reads refunded + amount ≤ captured. With 200 captured and 150
                    // refunded, an amount of 50 passes and 60 fails. A refund is not accepted
                    // while the object is in refund_pending.
                    if (!validState || op.AmountMinor is < 1 or > 200 || before.RefundedMinor > before.CapturedMinor - op.AmountMinor) throw Fault("simulation_refund_limit");
                    // A delayed refund only parks the amount in pending_refund_minor; Expire moves
                    // it into refunded_minor once refund_ready_ms, 30 000 ms later, has passed.
                    if (effective == FakePaymentScenario.RefundDelayed) Run(d, t, "UPDATE simulation_provider_objects SET state='refund_pending',pending_refund_minor=$amount,refund_ready_ms=$ready,revision=revision+1 WHERE object_id=$id", ("$id", op.ObjectId), ("$amount", op.AmountMinor), ("$ready", now + 30_000));
                    else Run(d, t, "UPDATE simulation_provider_objects SET refunded_minor=refunded_minor+$amount,state=CASE WHEN refunded_minor+$amount=captured_minor THEN 'refunded' ELSE 'partially_refunded' END,revision=revision+1 WHERE object_id=$id", ("$id", op.ObjectId), ("$amount", op.AmountMinor));
                }
                else throw Fault("simulation_purpose_invalid");
            }
            // Under CallbackLost no event is written, so the change can only be seen through
            // Query.
            var value = Snapshot(d, t, op.ObjectId); if (effective != FakePaymentScenario.CallbackLost) AddEvent(d, t, value);
            return (value, true, effective);
        });
        // The exception is raised after the transaction has returned, so the change persists. A
        // retry with the same key takes the replay path and returns normally.
        if (changed && ((op.Purpose == "authorize" && effectiveScenario == FakePaymentScenario.AuthorizationResponseLost) || (op.Purpose == "capture" && effectiveScenario == FakePaymentScenario.CaptureResponseLost))) throw new IOException("Explicit simulation response lost after durable provider change.");
        return snapshot;
    }
    /// <summary>
    /// Reading can itself apply due transitions and write an event. An unknown object throws the
    /// 409 unknown fault.
    /// </summary>
    public FakePaymentSnapshot Query(string objectId) => access.Transaction((d, t) => { Expire(d, t, objectId, clock.GetUtcNow().ToUnixTimeMilliseconds()); return Snapshot(d, t, objectId); });
    public IReadOnlyList<FakePaymentEvent> Events(string objectId)
    {
        return access.Transaction((d, t) =>
        {
            var list = new List<FakePaymentEvent>();
            // Returns at most 100 events, in insertion order.
            using var c = Sql(d, t, "SELECT event_id,payload,signature FROM simulation_provider_events WHERE object_id=$id ORDER BY rowid LIMIT 100", ("$id", objectId)); using var r = c.ExecuteReader(); while (r.Read()) list.Add(new(r.GetString(0), JsonSerializer.Deserialize<FakePaymentSnapshot>(r.GetString(1), NodeJson.Options)!, r.GetString(2))); return list;
        });
    }
    public bool ValidEvent(FakePaymentEvent? value)
    {
        // 32 characters matches the Guid "N" ids from AddEvent; 64 is the hex length of an
        // HMAC-SHA256.
        if (value?.Object is null || value.EventId?.Length != 32 || value.Signature?.Length != 64) return false;
        byte[] signature; try { signature = Convert.FromHexString(value.Signature); } catch (FormatException) { return false; }
        // The HMAC is recomputed over the event id and the deserialized object, then compared in
        // constant time, and the key copy is wiped on every path.
        var key = root.ReadSimulationEventKey(); try { return CryptographicOperations.FixedTimeEquals(signature, HMACSHA256.HashData(key, EventBody(value.EventId, value.Object))); } finally { CryptographicOperations.ZeroMemory(key); }
    }
    private void Expire(SqliteConnection d, SqliteTransaction t, string id, long now)
    {
        // Reading first makes an unknown object throw before either update runs.
        Snapshot(d, t, id);
        var changed = Run(d, t, "UPDATE simulation_provider_objects SET state='expired',revision=revision+1 WHERE object_id=$id AND state='authorized' AND authorization_expires_ms<=$now", ("$id", id), ("$now", now));
        // As in Apply, the CASE uses pre-update values: refunded 0 plus pending 200 against 200
        // captured gives "refunded".
        changed += Run(d, t, "UPDATE simulation_provider_objects SET refunded_minor=refunded_minor+pending_refund_minor,pending_refund_minor=0,state=CASE WHEN refunded_minor+pending_refund_minor=captured_minor THEN 'refunded' ELSE 'partially_refunded' END,revision=revision+1 WHERE object_id=$id AND state='refund_pending' AND refund_ready_ms<=$now", ("$id", id), ("$now", now));
        if (changed > 0) AddEvent(d, t, Snapshot(d, t, id));
    }
    private void AddEvent(SqliteConnection d, SqliteTransaction t, FakePaymentSnapshot value)
    {
        // Each event gets a fresh id. The key copy is read per event and zeroed after signing.
        var id = Guid.NewGuid().ToString("N"); var key = root.ReadSimulationEventKey(); string sig;
        try { sig = Convert.ToHexString(HMACSHA256.HashData(key, EventBody(id, value))).ToLowerInvariant(); } finally { CryptographicOperations.ZeroMemory(key); }
        Run(d, t, "INSERT INTO simulation_provider_events VALUES($id,$object,$body,$sig)", ("$id", id), ("$object", value.ObjectId), ("$body", JsonSerializer.Serialize(value, NodeJson.Options)), ("$sig", sig));
    }
    private static byte[] EventBody(string id, FakePaymentSnapshot value) => JsonSerializer.SerializeToUtf8Bytes(new { event_id = id, @object = value }, NodeJson.Options);
    /// <summary>
    /// pending_refund_minor, refund_ready_ms and scenario are not part of the snapshot, so events
    /// and Query do not expose them.
    /// </summary>
    private static FakePaymentSnapshot Snapshot(SqliteConnection d, SqliteTransaction t, string id)
    { using var c = Sql(d, t, "SELECT order_id,object_id,account,mode,channel,currency,amount_minor,state,captured_minor,refunded_minor,revision,authorization_expires_ms FROM simulation_provider_objects WHERE object_id=$id", ("$id", id)); using var r = c.ExecuteReader(); if (!r.Read()) throw new NodeFault(409, "simulation_provider_unknown", "模拟机构对象尚未查到；不能换键重付。", false, "修正请求后再试。"); return new(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5), r.GetInt64(6), r.GetString(7), r.GetInt64(8), r.GetInt64(9), r.GetInt64(10), r.IsDBNull(11) ? null : r.GetInt64(11)); }
    private static void Validate(FakePaymentOperation op)
    {
        // Amount is only bounded to 0–200 here. Apply adds the stricter rules: exactly 200 for
        // authorize and capture, at least 1 for refund.
        if (op is null || !Identifier(op.OrderId, 100) || !Identifier(op.ObjectId, 100) || op.Account != Account || op.Channel != Channel || op.Mode != "simulation" || !Identifier(op.Key, 128) || op.BodyDigest?.Length != 64 || !op.BodyDigest.All(c => char.IsAsciiHexDigitLower(c)) || op.AmountMinor is < 0 or > 200) throw Fault("simulation_provider_scope_invalid");
    }
    /// <summary>
    /// Accepts non-empty strings of at most max characters drawn from ASCII letters, digits, '-',
    /// '.' and '_'.
    /// </summary>
    private static bool Identifier(string? value, int max) => value is { Length: > 0 } && value.Length <= max && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');
    /// <summary>
    /// Every command is bound to the caller's transaction, with values passed as named parameters.
    /// </summary>
    private static SqliteCommand Sql(SqliteConnection d, SqliteTransaction t, string sql, params (string, object)[] values) { var c = d.CreateCommand(); c.Transaction = t; c.CommandText = sql; foreach (var (n, v) in values) c.Parameters.AddWithValue(n, v); return c; }
    private static int Run(SqliteConnection d, SqliteTransaction t, string sql, params (string, object)[] values) { using var c = Sql(d, t, sql, values); return c.ExecuteNonQuery(); }
    /// <summary>
    /// Every adapter fault uses status 409 and the same message pair; only the code distinguishes
    /// them.
    /// </summary>
    private static NodeFault Fault(string code) => new(409, code, "模拟付款条件不匹配；没有真实资金操作。", false, "保留原模拟对象和幂等键，查询原对象核对。");
}
