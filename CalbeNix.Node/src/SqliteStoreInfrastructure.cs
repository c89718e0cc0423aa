using Microsoft.Data.Sqlite;
namespace CalbeNix.Node;

internal static class SqliteStoreInfrastructure
{
    /// <summary>
    /// Pooling is off and the cache is private, so each connection keeps its own state. With create
    /// false, a missing file fails to open instead of being created.
    /// </summary>
    internal static SqliteConnection LiveConnection(string path, bool create) =>
        new(new SqliteConnectionStringBuilder {
            DataSource = path,
            Mode = create ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite,
            Cache = SqliteCacheMode.Private,
            Pooling = false,
            DefaultTimeout = 5
        }.ToString());
    internal static void ApplyLivePolicy(SqliteConnection database,
        Func<NodeFault> unavailable)
    {
        using (var policy = database.CreateCommand())
        {
            // synchronous=FULL is read back as 2, which the loop below expects.
            policy.CommandText = "PRAGMA foreign_keys=ON; PRAGMA synchronous=FULL;" +
                " PRAGMA busy_timeout=5000;";
            policy.ExecuteNonQuery();
        }
        foreach (var (pragma, expected) in new[] {
            ("foreign_keys", 1L), ("synchronous", 2L), ("busy_timeout", 5000L) })
        {
            using var command = database.CreateCommand();
            command.CommandText = "PRAGMA " + pragma;
            if (Convert.ToInt64(command.ExecuteScalar(),
                    System.Globalization.CultureInfo.InvariantCulture) != expected)
                throw unavailable();
        }
    }
    internal static T ImmediateTransaction<T>(Func<SqliteConnection> open,
        Func<SqliteConnection, SqliteTransaction, T> operation,
        Func<NodeFault> unavailable)
    {
        // Two sleeps of 25 ms then 50 ms between three attempts.
        const int maxAttempts = 3;
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var database = open();
                // Non-deferred begins with BEGIN IMMEDIATE, taking the write lock up front so busy
                // errors surface here rather than mid-operation.
                using var writer = database.BeginTransaction(deferred: false);
                // If the operation throws a NodeFault, it is rethrown as is rather than remapped.
                var result = operation(database, writer);
                writer.Commit();
                return result;
            }
            catch (NodeFault) { throw; }
            catch (SqliteException error) when ((error.SqliteErrorCode
                is 5 or 6) && attempt < maxAttempts - 1)
            {
                // Codes 5 (busy) and 6 (locked) retry only while attempt is below 2. On the third
                // failure the filter is false and the exception falls to the mapping below.
                Thread.Sleep(TimeSpan.FromMilliseconds(25 * (attempt + 1)));
            }
            catch (Exception error) when (StorageFailure(error))
            {
                // Keeps the mapped fault's fields but attaches the original exception as inner
                // cause.
                var mapped = unavailable();
                throw new NodeFault(mapped.Status, mapped.Code, mapped.SafeMessage,
                    mapped.Retryable, mapped.NextAction, error);
            }
        }
    }
    /// <summary>
    /// Only these exception types are mapped to the unavailable fault, and any other exception
    /// escapes ImmediateTransaction unchanged.
    /// </summary>
    internal static bool StorageFailure(Exception error) => error is
        Microsoft.Data.Sqlite.SqliteException or System.IO.IOException
        or UnauthorizedAccessException or OverflowException;
}
