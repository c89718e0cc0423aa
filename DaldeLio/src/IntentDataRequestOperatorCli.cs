/*
 * Runs a command-line maintenance step on one intent data request in an existing SQLite database,
 * either inspecting it read-only or resolving it. TryRun reads a small JSON request file whose
 * schema version and database path must match the arguments, then checks the database's meta
 * markers and schema through Preflight. Resolving first creates a new receipt file and a backup
 * beside it that has passed an integrity check, then writes inside an immediate transaction;
 * inspecting reads inside a deferred one. Each outcome, success or failure, is printed as one JSON
 * object and, when resolving, also written to the receipt file.
 */
using System.Data;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Timeouts;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32.SafeHandles;
namespace DaldeLio;

public static class IntentDataRequestOperatorCli
{
    /// <summary>
    /// Required as schema_version in the request file and echoed in every printed result.
    /// </summary>
    public const string Version = "pelnoro.intent-data-request-maintenance.v1";

    /// <summary>
    /// Requires a fully qualified path not starting with two backslashes, then walks from the
    /// normalized path up to its root and rejects it if any existing component is a reparse point.
    /// For C:\data\app.sqlite it checks C:\data\app.sqlite, C:\data and C:\, and components that do
    /// not exist are skipped.
    /// </summary>
    static string PathBound(string path)
    {
        if (!Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal))
            throw new ArgumentException("absolute_local_path_required");
        string full = Path.GetFullPath(path);
        for (string? current = full; current is not null; current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new ArgumentException("reparse_path_rejected");
        return full;
    }

    /// <summary>
    /// Returns false only when the flag is absent, so the caller can run normally; once the flag is
    /// present it always returns true, and failure is signalled through the exit code.
    /// </summary>
    public static bool TryRun(string[] args)
    {
        if (!args.Contains("--intent-data-request", StringComparer.Ordinal))
            return false;
        // These three are declared outside the try so the catch block can report whether a write
        // may have happened and whether a backup path was chosen, and can overwrite the receipt.
        FileStream? receipt = null;
        bool committed = false;
        string? backup = null;
        try
        {
            // Accepted shapes are "--intent-data-request <request> --database <db>" for inspect
            // and the same followed by "--receipt <new file>" for respond.
            if ((args.Length != 4 && args.Length != 6) || args[0] != "--intent-data-request" ||
                args[2] != "--database" || (args.Length == 6 && args[4] != "--receipt"))
                throw new ArgumentException("invalid_arguments");
            string receiptPath = PathBound(args[1]), databasePath = PathBound(args[3]);
            if (!File.Exists(receiptPath) || !File.Exists(databasePath) ||
                receiptPath.Equals(databasePath, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("existing_inputs_required");
            using var source = new FileStream(receiptPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // An empty file or one over 8192 bytes is refused before any bytes are read.
            if (source.Length is <= 0 or > 8192) throw new ArgumentException("bounded_request_required");
            var bytes = new byte[source.Length];
            source.ReadExactly(bytes);
            Json.ValidateBody(bytes);
            var input = JsonSerializer.Deserialize<Input>(bytes, Wire) ?? throw new JsonException();
            // The comparison reads as (Action is "inspect") != (four arguments), so inspect is
            // rejected with a receipt argument and respond without one.
            if (input.SchemaVersion != Version || PathBound(input.DatabasePath) != databasePath ||
                input.Action is not ("inspect" or "respond") || input.Action == "inspect" != (args.Length == 4))
                throw new ArgumentException("bound_request_required");
            IntentDataRequestContract.Validate(new IntentDataRequestRead(input.RequestId));
            // Keeps a read handle on the database file for the rest of the run;
            // FileShare.ReadWrite still lets other readers and writers open it.
            using var storageLock = new FileStream(databasePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            Preflight(databasePath);
            if (input.Action == "respond")
            {
                // Missing optional fields reach the validator as 0 and empty strings rather than
                // nulls.
                IntentDataRequestContract.ValidateResolution(
                    input.RequestId, input.ExpectedVersion.GetValueOrDefault(), input.Status ?? "", input.Outcome ?? "");
                string receiptFile = PathBound(args[5]);
                if (File.Exists(receiptFile) || receiptFile.Equals(receiptPath, StringComparison.OrdinalIgnoreCase) ||
                    receiptFile.Equals(databasePath, StringComparison.OrdinalIgnoreCase) ||
                    !Directory.Exists(Path.GetDirectoryName(receiptFile)))
                    throw new ArgumentException("new_receipt_required");
                // CreateNew throws if the file appeared after the existence check, so an existing
                // receipt is never overwritten.
                receipt = new FileStream(receiptFile, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                backup = Path.Combine(Path.GetDirectoryName(receiptFile)!,
                    "data-request-before-" + Guid.NewGuid().ToString("N") + ".sqlite");
                // The backup is taken through SQLite's online backup from a read-only connection,
                // and the run stops unless quick_check on the copy returns exactly "ok".
                using (var sourceDb = new SqliteConnection(new SqliteConnectionStringBuilder
                { DataSource = databasePath, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()))
                using (var target = new SqliteConnection(new SqliteConnectionStringBuilder
                { DataSource = backup, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false }.ToString()))
                {
                    sourceDb.Open();
                    target.Open();
                    sourceDb.BackupDatabase(target);
                    using var check = Store.Cmd(target, "PRAGMA quick_check");
                    if (check.ExecuteScalar() as string != "ok") throw new InvalidOperationException("backup_check_failed");
                }
            }
            object output;
            if (input.Action == "inspect")
            {
                using var db = Existing(databasePath, false);
                // Passing true begins a deferred transaction, so the preview reads a consistent
                // snapshot without taking a write lock.
                using var tx = db.BeginTransaction(true);
                var preview = CatalogStore.PreviewIntentDataRequestForOperator(db, tx, input.RequestId);
                output = new { schema_version = Version, status = "inspected", preview, replayed = false };
            }
            else
            {
                using var db = Existing(databasePath, true);
                // Passing false begins an immediate transaction, taking the write lock before the
                // preview and resolution run.
                using var tx = db.BeginTransaction(false);
                CatalogStore.PreviewIntentDataRequestForOperator(db, tx, input.RequestId);
                // From here on a failure is reported with status "unknown" and committed true, not
                // "rejected".
                committed = true;
                var response = CatalogStore.ResolveIntentDataRequestForOperator(
                    db, tx, input.RequestId, input.ExpectedVersion!.Value, input.Status!, input.Outcome!);
                tx.Commit();
                output = new { schema_version = Version, status = "responded", request_id = response.RequestId,
                    request_status = response.Status, version = response.Version, outcome = response.Outcome,
                    backup_path = backup, replayed = false, privileged_metadata_read = false };
            }
            var json = JsonSerializer.SerializeToUtf8Bytes(output, Json.Options);
            // The receipt is null when inspecting, so only a respond run writes a file;
            // Flush(true) asks the OS to push the bytes to disk.
            receipt?.Write(json);
            receipt?.Flush(true);
            Console.WriteLine(Encoding.UTF8.GetString(json));
            return true;
        }
        catch (Exception ex)
        {
            // Only ApiFault exceptions contribute their own code; any other exception is reported
            // under a generic code. backup_created is true once a backup path was assigned, even
            // if copying then failed.
            var failure = JsonSerializer.SerializeToUtf8Bytes(new
            {
                schema_version = Version,
                status = committed ? "unknown" : "rejected",
                code = ex is ApiFault fault ? fault.Code : "intent_data_request_maintenance_unconfirmed",
                replayed = false,
                committed = committed,
                privileged_metadata_read = false,
                backup_created = backup is not null
            }, Json.Options);
            if (receipt is not null)
                try
                {
                    // Truncating first replaces any success JSON already written, and a failure
                    // while writing is swallowed so the console line and exit code still follow.
                    receipt.Position = 0;
                    receipt.SetLength(0);
                    receipt.Write(failure);
                    receipt.Flush(true);
                }
                catch { }
            Console.WriteLine(Encoding.UTF8.GetString(failure));
            Environment.ExitCode = 2;
            return true;
        }
        finally
        {
            receipt?.Dispose();
        }
    }

    /// <summary>
    /// Opens its own read-only connection and requires both schema markers to be "1" and the reader
    /// floor to be supported before the deeper schema check runs in the same transaction.
    /// </summary>
    static void Preflight(string path)
    {
        using var db = new SqliteConnection(new SqliteConnectionStringBuilder
        { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        db.Open();
        using var tx = db.BeginTransaction(deferred: true);
        if (Scalar("SELECT v FROM meta WHERE k='intent_data_requests_schema'") as string != "1" ||
            Scalar("SELECT v FROM meta WHERE k='intent_accounts_schema'") as string != "1" ||
            !IntentReaderCompatibility.SupportsFloor(Scalar("SELECT v FROM meta WHERE k='intent_reader_floor'") as string))
            throw new InvalidOperationException("existing_request_domain_required");
        CatalogStore.ValidateIntentDataRequestSchema(db, tx);
        object? Scalar(string sql)
        {
            using var cmd = Store.Cmd(db, sql);
            cmd.Transaction = tx;
            return cmd.ExecuteScalar();
        }
    }

    static SqliteConnection Existing(string path, bool write)
    {
        var db = new SqliteConnection(new SqliteConnectionStringBuilder
        { DataSource = path, Mode = write ? SqliteOpenMode.ReadWrite : SqliteOpenMode.ReadOnly,
          Pooling = false, DefaultTimeout = 10 }.ToString());
        try
        {
            db.Open();
            using var cmd = Store.Cmd(db, "PRAGMA foreign_keys=ON; PRAGMA busy_timeout=10000;");
            cmd.ExecuteNonQuery();
            return db;
        }
        catch
        {
            db.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Derived from the shared options, but unknown properties and numbers written as strings make
    /// deserialization throw.
    /// </summary>
    static readonly JsonSerializerOptions Wire = new(Json.Options)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        NumberHandling = JsonNumberHandling.Strict
    };
    /// <summary>
    /// ExpectedVersion, Status and Outcome are only used by the respond action.
    /// </summary>
    sealed record Input(string SchemaVersion, string DatabasePath, string Action, string RequestId,
        int? ExpectedVersion = null, string? Status = null, string? Outcome = null);
}
