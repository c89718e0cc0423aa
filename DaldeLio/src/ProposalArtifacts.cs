using Microsoft.Data.Sqlite;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DaldeLio;

/// <summary>
/// Immutable owner reply exports: one directory per export key holding a JSONL.gz file, a SQLite
/// copy of the same rows and a manifest whose SHA-256 is the export's handle. Every read checks
/// the manifest hash first and then both files against it.
/// </summary>
public static class ProposalArtifacts
{
    public const string Version = "pelnoro.proposal-export.v1";
    private static readonly System.Text.UTF8Encoding Utf8 = new(false, true);
    private static readonly Regex KeyPattern = new("\\Aproposal-export-[a-f0-9]{32}\\z", RegexOptions.CultureInvariant);
    private static readonly Regex ShaPattern = new("\\A[a-fA-F0-9]{64}\\z", RegexOptions.CultureInvariant);
    private const string ManifestName = "manifest.json";
    private const string JsonlName = "messages.jsonl.gz";
    private const string SqliteName = "messages.sqlite";

    /// <summary>
    /// Writes every row the feed yields into a staging directory and moves it into place only once
    /// all files are flushed and hashed; an existing key is never overwritten.
    /// </summary>
    public static ProposalArtifactResult Create(string root, string key, Func<IEnumerable<ProposalInboxItem>> feed)
    {
        var target = ArtifactDirectory(root, key, false);
        var parent = Path.GetDirectoryName(target)!;
        if (File.Exists(target) || Directory.Exists(target)) throw Exists();
        Directory.CreateDirectory(parent);
        SafeAncestors(parent);
        var staging = Path.Combine(parent, ".creating-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            var jsonl = Path.Combine(staging, JsonlName);
            var sqlite = Path.Combine(staging, SqliteName);
            using (var empty = new FileStream(sqlite, FileMode.CreateNew, FileAccess.Write, FileShare.None)) empty.Flush(true);
            long rows = 0;
            using (var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = sqlite, Mode = SqliteOpenMode.ReadWrite, Pooling = false }.ToString()))
            {
                c.Open();
                using (var command = Store.Cmd(c, "PRAGMA journal_mode=DELETE; PRAGMA synchronous=FULL; CREATE TABLE proposal_messages(ordinal INTEGER PRIMARY KEY CHECK(ordinal>0),message_id TEXT NOT NULL,payload_json TEXT NOT NULL CHECK(json_valid(payload_json)));"))
                    command.ExecuteNonQuery();
                using var transaction = c.BeginTransaction();
                using (var output = new FileStream(jsonl, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    using (var gzip = new GZipStream(output, CompressionLevel.Optimal, true))
                    using (var writer = new StreamWriter(gzip, Utf8, 64 * 1024, true))
                    using (var insert = Store.Cmd(c, "INSERT INTO proposal_messages(ordinal,message_id,payload_json) VALUES($ordinal,$id,$payload)"))
                    {
                        writer.NewLine = "\n";
                        insert.Transaction = transaction;
                        var ordinal = insert.Parameters.Add("$ordinal", SqliteType.Integer);
                        var id = insert.Parameters.Add("$id", SqliteType.Text);
                        var payload = insert.Parameters.Add("$payload", SqliteType.Text);
                        foreach (var row in feed())
                        {
                            var json = JsonSerializer.Serialize(row, Json.Options);
                            writer.WriteLine(json);
                            ordinal.Value = ++rows; id.Value = row.Id; payload.Value = json;
                            insert.ExecuteNonQuery();
                        }
                    }
                    output.Flush(true);
                }
                transaction.Commit();
            }
            NoSidecars(sqlite);
            var j = HashFile(jsonl); var s = HashFile(sqlite);
            var manifest = new ProposalArtifactManifest(Version, rows, j.Sha, j.Length, s.Sha, s.Length);
            var manifestBytes = Utf8.GetBytes(JsonSerializer.Serialize(manifest, Json.Options));
            using (var mf = new FileStream(Path.Combine(staging, ManifestName), FileMode.CreateNew, FileAccess.Write, FileShare.None)) { mf.Write(manifestBytes); mf.Flush(true); }
            SafeAncestors(staging);
            if (File.Exists(target) || Directory.Exists(target)) throw Exists();
            Directory.Move(staging, target);
            return new ProposalArtifactResult(key, Convert.ToHexStringLower(SHA256.HashData(manifestBytes)), manifest);
        }
        finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
    }

    public static ProposalArtifactManifest ReadManifest(string root, string key, string expectedSha) => Verify(root, key, expectedSha).Manifest;

    /// <summary>Opens one verified file of the export for reading: jsonl.gz or sqlite.</summary>
    public static FileStream Open(string root, string key, string expectedSha, string format)
    {
        var file = format switch { "jsonl.gz" => JsonlName, "sqlite" => SqliteName, _ => throw Invalid() };
        var (directory, _) = Verify(root, key, expectedSha);
        var path = Path.Combine(directory, file);
        SafeAncestors(path);
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    private static (string Directory, ProposalArtifactManifest Manifest) Verify(string root, string key, string expectedSha)
    {
        if (expectedSha == null || !ShaPattern.IsMatch(expectedSha)) throw Invalid();
        var directory = ArtifactDirectory(root, key, true);
        var manifestPath = Path.Combine(directory, ManifestName);
        SafeAncestors(manifestPath);
        if (!File.Exists(manifestPath)) throw Unavailable();
        var manifestBytes = File.ReadAllBytes(manifestPath);
        if (manifestBytes.Length is 0 or > 16 * 1024 || !Convert.ToHexStringLower(SHA256.HashData(manifestBytes)).Equals(expectedSha, StringComparison.OrdinalIgnoreCase)) throw Integrity();
        ProposalArtifactManifest m;
        try { Json.ValidateBody(manifestBytes); m = JsonSerializer.Deserialize<ProposalArtifactManifest>(manifestBytes, Json.Options) ?? throw Integrity(); }
        catch (JsonException) { throw Integrity(); }
        if (m.SchemaVersion != Version || m.RowCount < 0 || m.JsonlGzipSha256 == null || !ShaPattern.IsMatch(m.JsonlGzipSha256) || m.SqliteSha256 == null || !ShaPattern.IsMatch(m.SqliteSha256)) throw Integrity();
        var gz = HashFile(Path.Combine(directory, JsonlName)); var db = HashFile(Path.Combine(directory, SqliteName));
        if (gz.Length != m.JsonlGzipBytes || !gz.Sha.Equals(m.JsonlGzipSha256, StringComparison.OrdinalIgnoreCase) ||
            db.Length != m.SqliteBytes || !db.Sha.Equals(m.SqliteSha256, StringComparison.OrdinalIgnoreCase)) throw Integrity();
        NoSidecars(Path.Combine(directory, SqliteName));
        return (directory, m);
    }

    private static (string Sha, long Length) HashFile(string path)
    {
        SafeAncestors(path);
        if (!File.Exists(path)) throw Unavailable();
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return (Convert.ToHexStringLower(SHA256.HashData(file)), file.Length);
    }

    private static void NoSidecars(string path)
    {
        foreach (var suffix in new[] { "-wal", "-shm", "-journal" })
            if (File.Exists(path + suffix) || Directory.Exists(path + suffix)) throw Integrity();
    }

    private static string ArtifactDirectory(string root, string key, bool existing)
    {
        if (root == null || !Path.IsPathFullyQualified(root) || key == null || !KeyPattern.IsMatch(key)) throw Invalid();
        var rootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // Exports never sit under a web-served directory.
        if (rootPath.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries).Any(part => part.Equals("wwwroot", StringComparison.OrdinalIgnoreCase)))
            throw new ApiFault(403, "proposal_artifact_path", "Exports require a private root outside web-served directories.");
        SafeAncestors(rootPath);
        var target = Path.GetFullPath(Path.Combine(rootPath, key));
        if (existing && !Directory.Exists(target)) throw Unavailable();
        return target;
    }

    private static void SafeAncestors(string path)
    {
        for (var current = new DirectoryInfo(Path.GetFullPath(path)); current != null; current = current.Parent)
        {
            try
            {
                if ((File.GetAttributes(current.FullName) & FileAttributes.ReparsePoint) != 0)
                    throw new ApiFault(403, "proposal_artifact_path", "Export links and reparse ancestors are not allowed.");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    private static ApiFault Invalid() => new(400, "proposal_artifact_invalid", "Invalid reply export parameters.");
    private static ApiFault Exists() => new(409, "proposal_artifact_exists", "This export key already exists; nothing was overwritten.");
    private static ApiFault Integrity() => new(409, "proposal_artifact_integrity", "The reply export cannot be verified; no substitute data was returned.");
    private static ApiFault Unavailable() => new(404, "proposal_artifact_unavailable", "The requested reply export is unavailable.");
}
