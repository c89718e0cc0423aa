using System.Text.Json;
using System.Threading;
using Microsoft.Data.Sqlite;
using CalbeNix.Shared;

namespace CalbeNix.Node;

/// <summary>
/// Scopes all requests carried by one reverse-relay data session to that session's
/// origin; requests outside such a session remain unrestricted. Attempts to cross this
/// boundary return the same 404 error as an unknown local identifier so another
/// operator cannot tell whether the private resource exists.
/// </summary>
internal static class NodeRelayBusinessContext
{
    /// <summary>
    /// AsyncLocal flows to awaited continuations, so the scope follows one request across async
    /// calls without leaking into other requests.
    /// </summary>
    private static readonly AsyncLocal<Link?> active = new();
    internal sealed record Link(string Origin, string BindingId, string? PermissionId);
    internal static string? Origin => active.Value?.Origin;
    internal static IDisposable Enter(EndpointBinding? binding, ClientScopeReview? scope)
    {
        var previous = active.Value;
        // A null binding resets the scope.
        active.Value = binding is null ? null : new Link(NodeRelayOperators.BindingOrigin(binding), binding.BindingId, scope?.PermissionId);
        // Disposing restores the scope that was active before, so nested Enter calls unwind in
        // order.
        return new Restore(previous);
    }
    internal static void Bind(SqliteConnection db, SqliteTransaction tx, string kind, string id, Link? inherited = null)
    {
        var link = inherited ?? active.Value;
        // With no scope, or with the Pelnoro origin, no row is written; Visible treats a resource
        // with no row as belonging to Pelnoro.
        if (link is null || link.Origin == NodeRelayOperators.Pelnoro) return;
        using var c = db.CreateCommand(); c.Transaction = tx;
        // Positional INSERT depends on outbox's column order being event, kind, resource, payload,
        // status, time. The row is written as delivered so it serves only as an ownership record.
        c.CommandText = "INSERT INTO outbox VALUES($event,'relay_resource_origin',$resource,$payload,'delivered',$now)";
        c.Parameters.AddWithValue("$event", Guid.NewGuid().ToString("N"));
        c.Parameters.AddWithValue("$resource", kind + ":" + id);
        c.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(link, NodeJson.Options));
        c.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        c.ExecuteNonQuery();
    }
    internal static Link? Read(SqliteConnection db, SqliteTransaction? tx, string kind, string id)
    {
        using var c = db.CreateCommand(); c.Transaction = tx;
        c.CommandText = "SELECT payload_json FROM outbox WHERE kind='relay_resource_origin' AND resource_id=$id";
        c.Parameters.AddWithValue("$id", kind + ":" + id);
        using var r = c.ExecuteReader();
        if (!r.Read()) return null;
        var link = JsonSerializer.Deserialize<Link>(r.GetString(0), NodeJson.Options) ?? throw Denied();
        // More than one ownership row, or an origin that fails validation, is rejected rather than
        // guessed at.
        if (r.Read() || !RelayAddress.TryValidateOrigin(link.Origin, out _)) throw Denied();
        return link;
    }
    internal static bool Visible(SqliteConnection db, SqliteTransaction? tx, string kind, string id)
    {
        var ambient = active.Value;
        if (ambient is null) return true;
        var link = Read(db, tx, kind, id);
        // A resource with no owner row belongs to Pelnoro, so another relay's session cannot see
        // it.
        return (link?.Origin ?? NodeRelayOperators.Pelnoro) == ambient.Origin;
    }
    internal static void Assert(SqliteConnection db, SqliteTransaction? tx, string kind, string id)
    { if (!Visible(db, tx, kind, id)) throw Denied(); }
    internal static bool TaskVisible(SqliteConnection db, SqliteTransaction tx, string task)
    {
        if (active.Value is null) return true;
        using var c = db.CreateCommand(); c.Transaction = tx;
        c.CommandText = "SELECT o.quote_id FROM tasks t JOIN orders o ON o.order_id=t.order_id WHERE t.task_id=$id";
        c.Parameters.AddWithValue("$id", task);
        // A task with no order or quote is hidden from any scoped session.
        return c.ExecuteScalar() is string quote && Visible(db, tx, "quote", quote);
    }
    internal static void BindOutput(SqliteConnection db, SqliteTransaction tx, string output, string order)
    {
        using var c = db.CreateCommand(); c.Transaction = tx;
        c.CommandText = "SELECT quote_id FROM orders WHERE order_id=$id";
        c.Parameters.AddWithValue("$id", order);
        // The output inherits the quote's owner even when no scope is active; a quote with no
        // owner row leaves the output unbound, so it also falls to Pelnoro.
        if (c.ExecuteScalar() is string quote && Read(db, tx, "quote", quote) is { } link) Bind(db, tx, "object", output, link);
    }
    /// <summary>
    /// Same 404 as an unknown id, so a caller cannot tell whether the resource exists.
    /// </summary>
    private static NodeFault Denied() => new(404, "resource_not_found", "原资源不属于本次经营者连接；保留原任务及未知状态，不改路重派。", false, "修正请求后再试。");
    private sealed class Restore(Link? previous) : IDisposable { public void Dispose() => active.Value = previous; }
}
