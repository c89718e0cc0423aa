using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace CalbeNix.Node;

/// <summary>
/// Records that an outcome could not be settled and must be reconciled by the owner. The request
/// stays pending in the outbox, so lifecycle status keeps reporting it until it is resolved.
/// </summary>
internal sealed class NodeRecoveryWorker(NodeAccessStore access)
{
    internal void Request(SqliteConnection db, SqliteTransaction tx, string principal)
    {
        using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "INSERT INTO outbox VALUES($id,'recovery_requested',$resource,$payload,'pending',$now)";
        command.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("N"));
        command.Parameters.AddWithValue("$resource", principal);
        command.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(new { resource_id = principal, kind = "recovery_requested" }, NodeJson.Options));
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        command.ExecuteNonQuery();
    }
}

/// <summary>
/// The transition a simulation payment request says it intends; other fields of the request body
/// are read by the request's own record.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Skip)]
internal sealed record IntendedTransition(string? Action, string? ExpectedState, string? TermsDigest, long? AmountMinor);
