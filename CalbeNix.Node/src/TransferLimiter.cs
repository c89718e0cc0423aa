/*
 * Keeps a persistent byte budget for controlled transfers in two SQLite tables. One singleton
 * policy row holds the limits as JSON and a node-wide reserved total. Each scope row holds that
 * scope's reserved total. Every method runs its statements inside the caller's connection and
 * transaction. Initialize creates or checks the schema and seeds default limits. Reserve raises
 * the node total and one scope total in a single command, which keeps the two in agreement as
 * Initialize requires. No statement here ever lowers a reserved total.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.Json;

namespace CalbeNix.Node;

/// <summary>
/// TrackedScopes is the number of rows in node_transfer_scopes at the time Read ran.
/// </summary>
public sealed record NodeTransferUsage(NodeTransferLimits Limits, long ReservedBytes, long TrackedScopes, string Accounting = "conservative pre-I/O payload reservation; not physical network billing; failures are not refunded");
public static class NodeTransferLedger {
    public static void Initialize(SqliteConnection db, SqliteTransaction tx) {
        using var existsCmd = Command(db, tx, "SELECT count(*) FROM sqlite_master WHERE type='table' AND name IN ('node_transfer_policy','node_transfer_scopes')");
        long existing = Convert.ToInt64(existsCmd.ExecuteScalar());
        // Exactly one of the two tables existing counts as damaged storage and is rejected, not
        // repaired.
        if (existing != 0 && existing != 2) throw Invalid();
        using var create = Command(db, tx, """
            CREATE TABLE IF NOT EXISTS node_transfer_policy(
                singleton INTEGER PRIMARY KEY CHECK(singleton=1),schema_version INTEGER NOT NULL CHECK(schema_version=1),
                limits_json TEXT NOT NULL CHECK(json_valid(limits_json)),reserved_bytes INTEGER NOT NULL CHECK(reserved_bytes>=0)) STRICT;
            CREATE TABLE IF NOT EXISTS node_transfer_scopes(
                scope_hash TEXT PRIMARY KEY,reserved_bytes INTEGER NOT NULL CHECK(reserved_bytes>=0)) STRICT;
            """);
        create.ExecuteNonQuery();
        // Checked after CREATE IF NOT EXISTS, so a table that was already there with different
        // columns fails here instead of being used.
        Shape(db, tx, "node_transfer_policy", new[] { "singleton", "schema_version", "limits_json", "reserved_bytes" });
        Shape(db, tx, "node_transfer_scopes", new[] { "scope_hash", "reserved_bytes" });
        // Only a fresh schema gets the seed row, with ControlledLocal limits and zero reserved; an
        // existing row is never overwritten.
        if (existing == 0) {
            using var insert = Command(db, tx, "INSERT INTO node_transfer_policy(singleton,schema_version,limits_json,reserved_bytes) VALUES(1,1,$json,0)");
            insert.Parameters.AddWithValue("$json", JsonSerializer.Serialize(NodeTransferLimits.ControlledLocal));
            insert.ExecuteNonQuery();
        }
        var usage = Read(db, tx);
        using var scopeTotal = Command(db, tx, "SELECT coalesce(sum(reserved_bytes),0) FROM node_transfer_scopes");
        // The per-scope rows must add up to the policy total. Scopes holding 1,000 and 500 bytes
        // require reserved_bytes = 1,500, and an empty scope table requires 0.
        if (Convert.ToInt64(scopeTotal.ExecuteScalar()) != usage.ReservedBytes) throw Invalid();
    }
    public static NodeTransferUsage Read(SqliteConnection db, SqliteTransaction tx) {
        NodeTransferLimits limits;
        long total;
        using (var read = Command(db, tx, "SELECT schema_version,limits_json,reserved_bytes FROM node_transfer_policy WHERE singleton=1")) {
            using var reader = read.ExecuteReader();
            // A missing singleton row or any schema_version other than 1 fails before the limits
            // are parsed.
            if (!reader.Read() || reader.GetInt64(0) != 1) throw Invalid();
            limits = NodeTransferLimits.Validate(JsonSerializer.Deserialize<NodeTransferLimits>(reader.GetString(1)) ?? throw Invalid());
            total = reader.GetInt64(2);
            if (total < 0) throw Invalid();
        }
        using var trackedCmd = Command(db, tx, "SELECT count(*) FROM node_transfer_scopes");
        return new NodeTransferUsage(limits, total, Convert.ToInt64(trackedCmd.ExecuteScalar()));
    }
    public static void Reserve(SqliteConnection db, SqliteTransaction tx, string scopeHash, int bytes) {
        // Accepts 1 to 16,384 bytes per call and a scope key of exactly 64 lowercase hex
        // characters; anything else raises the 409 fault.
        if (bytes is < 1 or > 16_384 || scopeHash.Length != 64 || scopeHash.Any(c => !char.IsAsciiHexDigitLower(c))) throw Invalid();
        var usage = Read(db, tx);
        // A BytesPerSecond of 0 means paused: every reservation is refused while that setting
        // holds.
        if (usage.Limits.BytesPerSecond == 0) throw new NodeFault(429, "transfer_paused", "机主已暂停受控文件传输。", false, "保留原请求；由机主在本机恢复传输范围。");
        using var scope = Command(db, tx, "SELECT reserved_bytes FROM node_transfer_scopes WHERE scope_hash=$scope");
        scope.Parameters.AddWithValue("$scope", scopeHash);
        // A scope with no row yet counts as 0 reserved.
        long scoped = Convert.ToInt64(scope.ExecuteScalar() ?? 0L);
        // Compares by subtraction so the sum is never formed. With MaxTotalBytes 100,000 and
        // 95,000 reserved, a 6,000-byte request fails (6,000 > 5,000). If limits were lowered
        // below the current total, the difference is negative and every request fails.
        if (bytes > usage.Limits.MaxTotalBytes - usage.ReservedBytes) throw new NodeFault(429, "transfer_node_budget_exceeded", "本机累计传输预留已到上限。", false, "保留结果和已用额度；由机主明确调整本机上限。");
        if (bytes > usage.Limits.MaxTaskBytes - scoped) throw new NodeFault(413, "transfer_task_budget_exceeded", "此任务或对象的累计传输已到上限。", false, "保留原任务，不自动重送或退还已预留流量。");
        // Both statements run in one command within the transaction, so the node total and the
        // scope row rise by the same amount.
        using var update = Command(db, tx, """
            UPDATE node_transfer_policy SET reserved_bytes=reserved_bytes+$bytes WHERE singleton=1;
            INSERT INTO node_transfer_scopes(scope_hash,reserved_bytes) VALUES($scope,$bytes)
            ON CONFLICT(scope_hash) DO UPDATE SET reserved_bytes=reserved_bytes+$bytes;
            """);
        update.Parameters.AddWithValue("$bytes", bytes); update.Parameters.AddWithValue("$scope", scopeHash);
        update.ExecuteNonQuery();
    }
    public static void Configure(SqliteConnection db, SqliteTransaction tx, NodeTransferLimits limits) {
        // Read confirms the singleton row exists and is readable before it is changed;
        // reserved_bytes stays as it is.
        NodeTransferLimits.Validate(limits); Read(db, tx);
        using var write = Command(db, tx, "UPDATE node_transfer_policy SET limits_json=$json WHERE singleton=1");
        write.Parameters.AddWithValue("$json", JsonSerializer.Serialize(limits)); write.ExecuteNonQuery();
    }
    private static void Shape(SqliteConnection db, SqliteTransaction tx, string table, string[] expected) {
        using var cmd = Command(db, tx, "PRAGMA table_info(" + table + ")");
        using var reader = cmd.ExecuteReader();
        var names = new List<string>();
        while (reader.Read()) names.Add(reader.GetString(1));
        // Compares column names in their declared order, so a renamed, added or reordered column
        // fails the check.
        if (!names.SequenceEqual(expected)) throw Invalid();
    }
    private static NodeFault Invalid() => new(409, "transfer_policy_unavailable", "本机传输保护资料无法核对；原额度和资料保留。", false, "修正请求后再试。");
    /// <summary>
    /// Binds each command to the caller's transaction; committing or rolling back, and disposing
    /// the command, are left to the caller.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection db, SqliteTransaction tx, string sql) { var c = db.CreateCommand(); c.Transaction = tx; c.CommandText = sql; return c; }
}
