/*
 * Serves public library materials over HTTP and runs offline command-line steps that capture,
 * list, lease, organise, check and read them. Map registers two GET routes. The material route
 * goes through Read, which confirms that the exact card version lists the material before
 * returning stored bytes or text. TryRun handles arguments that start with "--library-material-".
 * The wait command only watches a directory for one JSON file. Every other command must first pass
 * checks on the fixed database, a loopback origin and a new output path, then writes one JSON
 * result with CreateNew and prints a completion line.
 */
using System.Data.Common;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using System.Net.Http.Headers;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Buffers;
using System.Net.Mail;
using System.Net.Security;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security;
using System.ComponentModel;
using System.Threading.RateLimiting;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using Microsoft.AspNetCore.Antiforgery;
using System.Security.Cryptography;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.RateLimiting;
using System.Text;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.HttpOverrides;
using System.Net.Sockets;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using System.Reflection.Metadata;

namespace DaldeLio;

/// <summary>Narrow read-only exact-card material transport.</summary>
public static class LibraryMaterialApi
{
    public static IResult Read(string id, string materialId, int? version, Store store,
        PublicContributionService service, HttpContext context = null, string byteHash = null)
    {
        // The card id and optional version pick one contract, and the requested material must
        // appear by material_id in its library_material.attachments array.
        var contract = service.MaterialCapabilityScope(id, version);
        var materials = contract["library_material"]?["attachments"] as JsonArray;
        // A missing or non-array attachments node and a list with no matching entry both give the
        // same 404. Entries that are not JSON objects are skipped, and ids are compared as exact
        // ordinal strings.
        if (materials == null || !materials.OfType<JsonObject>().Any(a => a["material_id"]?.GetValue<string>() == materialId))
            throw new ApiFault(404, "material_not_found", "This exact card version does not reference that public material.");
        // Read can be called without a context, and then no response headers are set.
        if (context != null)
        {
            // These four headers make the browser treat the body as a non-cached plain-text
            // download with a fixed filename, with no scripts, no sub-resources and no
            // content-type sniffing.
            context.Response.Headers.ContentSecurityPolicy = "default-src 'none'; sandbox";
            context.Response.Headers.XContentTypeOptions = "nosniff";
            context.Response.Headers.ContentDisposition = "attachment; filename=public-material.txt";
            context.Response.Headers.CacheControl = "no-store";
        }
        // The connection is opened only to ask whether the media policy is ready, and it is
        // disposed before either read happens.
        using (var connection = store.Open())
        {
            // When the policy is ready, the bytes come from the checked reader keyed by card id,
            // material id, version and optional hash. Otherwise the reply falls back to stored
            // text looked up by material id alone.
            if (CatalogStore.LibraryMediaPolicyReady(connection, null))
                return Results.Bytes(store.Catalog.ReadCheckedLibraryMaterial(id, materialId, version, byteHash), "text/plain; charset=utf-8");
        }
        return Results.Text(store.Catalog.LibraryMaterialText(materialId), "text/plain; charset=utf-8");
    }
    public static void Map(WebApplication app, Store store, PublicContributionService service)
    {
        // version and sha256 bind from the query string, and sha256 reaches Read as byteHash.
        app.MapGet("/api/v1/capabilities/{id}/materials/{materialId}",
            (string id, string materialId, int? version, string sha256, HttpContext context) =>
            Read(id, materialId, version, store, service, context, sha256));
        app.MapGet("/api/v1/capabilities/{id}/media-checks", (string id, int? version, HttpContext context) =>
        {
            // The no-store header is set before the catalog check, so the 404 reply also carries
            // it.
            context.Response.Headers.CacheControl = "no-store";
            if (store.Catalog == null) throw new ApiFault(404, "not_found", "Public materials are unavailable.");
            return Results.Json(store.Catalog.ReadPublicLibraryMediaChecks(id, version), Json.Options);
        });
    }
}
/// <summary>Offline, fail-closed library material capture and organisation.</summary>
public static class LibraryMaterialCommand
{
    private const string WorktreeRoot = "D:\\Projects\\CalbeNixYellowPages\\.local\\worktrees\\pelnoro-deep-v1";

    /// <summary>
    /// Returns the argument after the first occurrence of the flag. For
    /// ["--x","--material-id","m1"] and "--material-id" it returns "m1". If the flag is absent or
    /// is the last argument, it throws.
    /// </summary>
    private static string Option(string[] args, string name)
    {
        int index = Array.IndexOf(args, name);
        if (index < 0 || index + 1 >= args.Length) throw new ArgumentException("Missing " + name);
        return args[index + 1];
    }
    /// <summary>
    /// Returns the normalised absolute path. The prefix test ignores case, which fits Windows
    /// paths.
    /// </summary>
    private static string Local(string path)
    {
        string prefix = Path.GetFullPath(WorktreeRoot) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(path);
        // Both checks are needed: a relative path could resolve inside the root from the current
        // directory, and GetFullPath collapses ".." so a fully qualified path can still escape;
        // the trailing separator stops a sibling such as "pelnoro-deep-v1x" from matching.
        if (!Path.IsPathFullyQualified(path) || !full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Explicit path inside the current worktree required.");
        // The resolved path is also handed to SafeAncestors before it is returned.
        ServerLandingTrialEnvironment.SafeAncestors(full);
        return full;
    }

    /// <summary>
    /// Returns false for arguments this class does not handle, so the caller can try other
    /// commands. Handled commands return true, and failures surface as exceptions.
    /// </summary>
    public static bool TryRun(string[] args)
    {
        if (args.Length == 0 || !args[0].StartsWith("--library-material-", StringComparison.Ordinal)) return false;
        // The wait command runs before the database, origin and output checks, so it needs only a
        // directory, a filename and a timeout.
        if (args[0] == "--library-material-wait")
        {
            string directory = Local(Option(args, "--directory"));
            string filename = Option(args, "--file");
            // The filename must be a bare name with no directory part and must end in ".json", and
            // seconds must be 1 to 180. For example, "--seconds 0" or "sub/a.json" is rejected.
            if (Path.GetFileName(filename) != filename || !filename.EndsWith(".json", StringComparison.Ordinal)
                || !int.TryParse(Option(args, "--seconds"), out int seconds) || seconds is < 1 or > 180)
                throw new ArgumentException("Bounded single local file wait required.");
            // FileSystemWatcher needs an existing directory, so the directory is created first.
            Directory.CreateDirectory(directory);
            // TrySetResult lets repeated Created, Changed or Renamed events complete the task once
            // without throwing.
            var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var watcher = new FileSystemWatcher(directory, filename)
            { NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite, EnableRaisingEvents = true };
            FileSystemEventHandler opportunity = (_, _) =>
            {
                if (File.Exists(Path.Combine(directory, filename))) ready.TrySetResult(true);
            };
            watcher.Created += opportunity;
            watcher.Changed += opportunity;
            watcher.Renamed += (sender, e) => opportunity(sender, e);
            // This check after subscribing covers a file that already existed before the watcher
            // was enabled.
            if (File.Exists(Path.Combine(directory, filename))) ready.TrySetResult(true);
            // A timeout is reported as a status and not as an exception, so this branch returns
            // true either way.
            Console.WriteLine(Json.String(new { status = ready.Task.Wait(TimeSpan.FromSeconds(seconds)) ? "ready" : "timeout", file = filename, source_requests = 0, capability_executions = 0 }));
            return true;
        }
        string databasePath = Local(Option(args, "--database"));
        // Any existing file is not enough: the database must be the one fixed copy beneath the
        // root, compared without case.
        if (!(File.Exists(databasePath) && Path.GetFullPath(databasePath).Equals(Path.Combine(
            WorktreeRoot, ".local", "deep-cards-v1", "data", "pelnoro.sqlite"), StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException("Use the existing isolated preview/copy database.");
        string origin = Option(args, "--base-url").TrimEnd('/');
        if (!Uri.TryCreate(origin, UriKind.Absolute, out Uri result) || result.Scheme != "http" || !result.IsLoopback
            || result.AbsolutePath != "/" || result.Query.Length != 0 || result.Fragment.Length != 0 || result.UserInfo.Length != 0)
            throw new ArgumentException("Explicit loopback origin required.");
        string output = Local(Option(args, "--output"));
        // Refusing an existing output keeps earlier receipts. CreateNew below enforces the same
        // rule again at write time.
        if (File.Exists(output)) throw new ArgumentException("Preserve the earlier receipt; use a new receipt filename.");
        // Both values stay null for every command except ingest.
        PublicSourceRead captured = null;
        string requestId = null;
        if (args[0] == "--library-material-ingest")
        {
            string receipt = Local(Option(args, "--receipt"));
            byte[] bytes = File.ReadAllBytes(receipt);
            // The size bound is checked after the whole receipt has been read into memory.
            if (bytes.Length > 33_554_432)
                throw new ArgumentException("Receipt bound exceeded.");
            var captureReceipt = NormalCaptureWire.Decode(bytes);
            // The receipt must sit at receipt.json under the request root for the request id
            // decoded from it, which ties the file's location to its content.
            if (!receipt.Equals(Path.Combine(NormalCaptureCommands.LocalRequestRoot(
                captureReceipt.RequestId), "receipt.json"), StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Use the original captured receipt.");
            string budgetPath = Path.Combine(WorktreeRoot, ".local", "deep-cards-v1",
                "research-capture", "budget.sqlite");
            // The budget database is opened read-only, so this check cannot change capture state.
            var builder = new SqliteConnectionStringBuilder { DataSource = budgetPath, Mode = SqliteOpenMode.ReadOnly };
            using (var reader = new SqliteConnection(builder.ToString()))
            {
                reader.Open();
                using var command = reader.CreateCommand();
                // Exactly one row must match the request id, the hash of these exact bytes and the
                // imported_not_tested state.
                command.CommandText = "SELECT count(*) FROM normal_capture_requests WHERE id=$id AND receipt_sha=$sha AND state='imported_not_tested'";
                command.Parameters.AddWithValue("$id", captureReceipt.RequestId);
                command.Parameters.AddWithValue("$sha", ServerLandingTrialContract.BytesHash(bytes));
                // The capture is accepted only if that row exists, the read is present and not
                // truncated, no capability ran and nothing was published. Any other outcome is a
                // 409.
                if (Convert.ToInt64(command.ExecuteScalar()) == 1 && captureReceipt.Read is { Truncated: false }
                    && !captureReceipt.CapabilityExecuted && !captureReceipt.Published)
                {
                    captured = captureReceipt.Read;
                    requestId = captureReceipt.RequestId;
                }
                else throw new ApiFault(409, "library_capture_unverified",
                    "Only the original complete imported public capture may enter the library.");
            }
        }
        var store = new Store(databasePath, 10_000, true);
        var catalog = store.Catalog;
        // Library tables are initialised for every command here, including an unknown one that
        // reaches the default branch.
        catalog.InitializeLibraryMaterials();
        JsonNode data;
        switch (args[0])
        {
            case "--library-material-ingest":
                // The service id is optional and passes as null when its flag is absent.
                data = catalog.IngestLibraryMaterial(requestId, captured, origin, Option(args, "--resource-key"),
                    Array.IndexOf(args, "--service-id") >= 0 ? Option(args, "--service-id") : null);
                break;
            case "--library-material-status":
                string statusUrl = Array.IndexOf(args, "--url") >= 0 ? Option(args, "--url") : null;
                var materials = catalog.LibraryMaterials(statusUrl);
                using (var connection = store.Open())
                using (var command = connection.CreateCommand())
                {
                    // A match on either the stored source URL or the final URL recorded in
                    // body_json counts. LIMIT 1 keeps one service id if several rows match.
                    command.CommandText = "SELECT service_id FROM public_capabilities WHERE source_url=$url OR json_extract(body_json,'$.source_check.final_url')=$url LIMIT 1";
                    // With no --url, the parameter is SQL NULL. Equality with NULL is never true
                    // in SQLite, so known_service_id comes back null.
                    command.Parameters.AddWithValue("$url", statusUrl ?? (object)DBNull.Value);
                    string service = command.ExecuteScalar() as string;
                    data = new JsonObject
                    {
                        ["materials"] = JsonSerializer.SerializeToNode(materials, Json.Options),
                        ["known_service_id"] = service,
                        ["source_requests"] = 0
                    };
                }
                break;
            case "--library-material-claim":
                var lease = catalog.ClaimLibraryOrganization(Option(args, "--request-id"), Option(args, "--worker"),
                    Array.IndexOf(args, "--service-id") >= 0 ? Option(args, "--service-id") : null);
                data = new JsonObject { ["lease"] = JsonSerializer.SerializeToNode(lease, Json.Options), ["source_requests"] = 0 };
                break;
            case "--library-material-organize":
                string organizationPath = Local(Option(args, "--input"));
                // FileInfo throws when the file is missing, and the size bound is checked before
                // any text is read.
                if (new FileInfo(organizationPath).Length > 262144) throw new ArgumentException("Bounded organization batch required.");
                // A file containing JSON null deserialises to null and is turned into a
                // JsonException.
                var submissions = JsonSerializer.Deserialize<LibraryOrganizationSubmission[]>(File.ReadAllText(organizationPath),
                    DeepCardContract.Wire) ?? throw new JsonException("Missing submissions");
                data = new JsonObject
                {
                    ["receipts"] = JsonSerializer.SerializeToNode(catalog.CompleteLibraryOrganization(submissions, origin), Json.Options),
                    ["source_requests"] = 0
                };
                break;
            case "--library-material-validate":
                string validationPath = Local(Option(args, "--input"));
                if (new FileInfo(validationPath).Length > 262144) throw new ArgumentException("Bounded organization batch required.");
                // Checks stay raw JsonElement values, and the catalog alone interprets their
                // shape.
                var checks = JsonSerializer.Deserialize<JsonElement[]>(File.ReadAllText(validationPath),
                    DeepCardContract.Wire) ?? throw new JsonException("Missing submissions");
                data = new JsonObject
                {
                    ["items"] = JsonSerializer.SerializeToNode(catalog.ValidateLibraryOrganization(checks, origin), Json.Options),
                    ["source_requests"] = 0
                };
                break;
            case "--library-material-text":
                data = new JsonObject
                {
                    ["untrusted_source_text"] = catalog.LibraryMaterialText(Option(args, "--material-id")),
                    ["source_requests"] = 0
                };
                break;
            // An unrecognised prefixed command fails only after all the earlier path, origin and
            // output checks have run.
            default: throw new ArgumentException("Unknown library material command.");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(output));
        // CreateNew fails if the output appeared after the earlier check, and FileShare.Read lets
        // readers open it while it is written.
        using (var file = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
        {
            file.Write(Encoding.UTF8.GetBytes(data.ToJsonString(Json.Options)));
            // Flushing to disk before the status line means a "completed" message follows a
            // durable write.
            file.Flush(flushToDisk: true);
        }
        Console.WriteLine(Json.String(new { status = "completed", command = args[0], output, source_requests = 0 }));
        return true;
    }
}
