/*
 * Builds and reads immutable candidate artifacts. Each one is a directory per key holding a gzip
 * JSON-lines file, a SQLite database of the same rows, and a manifest with both files' SHA-256
 * hashes, sizes and the row count. Create writes all three into a hidden staging directory,
 * renames it into place only when complete, and returns the manifest's own hash. Each public
 * reader first calls Verify with that hash. Verify re-hashes every file, checks the SQLite schema
 * and ordinals, and holds the files open as read-shared leases while the reader runs. The same
 * ValidateRow check runs on writing and on reading.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DaldeLio;

public static class CandidateArtifact
{
    /// <summary>
    /// Create always writes this version; Verify accepts this one or LegacyVersion, and rows under
    /// LegacyVersion must carry no attribute evidence.
    /// </summary>
    public const string Version = "pelnoro.candidate-artifact.v2";
    public const string LegacyVersion = "pelnoro.candidate-artifact.v1";
    /// <summary>
    /// UTF-8 without a byte-order mark that throws on invalid bytes, so encoded text hashes the
    /// same way every time and malformed text fails instead of being replaced.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// The key becomes a directory name, so it must be exactly "snap-" plus 32 lowercase hex
    /// characters; \A and \z anchor the whole string, so a trailing newline cannot pass as it could
    /// with $.
    /// </summary>
    private static readonly Regex KeyPattern = new("\\Asnap-[a-f0-9]{32}\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts either letter case; every comparison against a computed hash uses OrdinalIgnoreCase
    /// because Hash returns lowercase.
    /// </summary>
    private static readonly Regex ShaPattern = new("\\A[a-fA-F0-9]{64}\\z", RegexOptions.CultureInvariant);
    private static readonly string[] MatchClasses = ["hard_match", "partial_or_unknown", "not_match"];
    private static readonly string[] FactStates = ["known", "unknown", "not_applicable", "not_supported"];
    private static readonly string[] InquiryPolicies = ["disabled", "manual_mailbox", "agent_auto", "contact_only"];
    /// <summary>
    /// Fixed file names inside an artifact directory; FilePath exposes only the last two.
    /// </summary>
    private const string ManifestName = "manifest.json";
    private const string JsonlName = "candidates.jsonl.gz";
    private const string SqliteName = "candidates.sqlite";

    /// <summary>Creates an immutable replay artifact.</summary>
    public static CandidateArtifactResult Create(
        string root, string key, IReadOnlyList<CandidateRow> rows)
    {
        // A null list is rejected with 400 before anything touches the disk.
        if (rows == null)
            throw Invalid();
        var totalRows = rows.Count;
        if (totalRows < 0)
            throw Invalid();
        var schemaVersion = Version;
        // Passing false lets the target be missing while still validating root and key.
        var target = ArtifactDirectory(root, key, false);
        var parent = Path.GetDirectoryName(target)!;
        // Checked again just before the rename, because another creator can finish the same key
        // meanwhile.
        if (File.Exists(target) || Directory.Exists(target))
            throw new ApiFault(409, "candidate_artifact_exists",
                "This artifact key already exists; nothing was overwritten.");
        Directory.CreateDirectory(parent);
        SafeAncestors(parent);
        // The random staging name cannot match KeyPattern, so readers can never open a half-built
        // artifact, and staging in the same parent keeps Directory.Move a rename.
        var staging = Path.Combine(parent, ".creating-" + Guid.NewGuid().ToString("N"));
        SafeAncestors(staging);
        Directory.CreateDirectory(staging);
        SafeAncestors(staging);
        var jsonl = Path.Combine(staging, JsonlName);
        var sqlite = Path.Combine(staging, SqliteName);
        // SqliteOpenMode.ReadWrite does not create a missing file, so an empty file is made first;
        // CreateNew fails if one already exists.
        using (var empty = new FileStream(sqlite, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            empty.Flush(true);
        // Pooling is off so closing the connection really releases the file before it is checked,
        // hashed and moved.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = sqlite,
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false
        };
        using (var c = new SqliteConnection(builder.ToString()))
        {
            c.Open();
            using (var command = c.CreateCommand())
            {
                // DELETE journal mode leaves a single file after commit, which NoSidecars and
                // Verify's header check require; the CHECK constraints enforce positive ordinals
                // and versions and valid JSON payloads.
                command.CommandText = """
PRAGMA journal_mode=DELETE;
PRAGMA synchronous=FULL;
CREATE TABLE candidate_rows(ordinal INTEGER PRIMARY KEY CHECK(ordinal>0),card_id TEXT NOT NULL,version INTEGER NOT NULL CHECK(version>0),payload_json TEXT NOT NULL CHECK(json_valid(payload_json)));
""";
                command.ExecuteNonQuery();
            }
            // All inserts share one transaction; a row failing validation throws before Commit, so
            // none of the rows are committed.
            using var transaction = c.BeginTransaction();
            using (var output = new FileStream(jsonl, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // leaveOpen keeps the file stream usable after the gzip stream closes, so
                // Flush(true) below covers the gzip footer.
                using (var gzip = new GZipStream(output, CompressionLevel.Optimal, true))
                using (var writer = new StreamWriter(gzip, Utf8, 64 * 1024, true))
                using (var insert = Store.Cmd(c,
                    "INSERT INTO candidate_rows(ordinal,card_id,version,payload_json) VALUES($ordinal,$id,$version,$payload)"))
                {
                    // A fixed "\n" keeps the line format independent of the operating system.
                    writer.NewLine = "\n";
                    insert.Transaction = transaction;
                    var ordinal = insert.Parameters.Add("$ordinal", SqliteType.Integer);
                    var id = insert.Parameters.Add("$id", SqliteType.Text);
                    var version = insert.Parameters.Add("$version", SqliteType.Integer);
                    var payload = insert.Parameters.Add("$payload", SqliteType.Text);
                    // Prepared once; only the bound values change per row.
                    insert.Prepare();
                    for (var i = 0; i < totalRows; i++)
                    {
                        var row = rows[i];
                        ValidateRow(row);
                        var replayRow = schemaVersion == LegacyVersion
                            ? row with { AttributeEvidence = null }
                            : row;
                        // The same JSON text goes to both the gzip file and payload_json, so the
                        // two stores hold identical payloads.
                        var json = JsonSerializer.Serialize(replayRow, Json.Options);
                        writer.WriteLine(json);
                        // Ordinals are 1-based and contiguous, so i = 2 gets ordinal 3; Verify and
                        // the readers depend on this.
                        ordinal.Value = i + 1L;
                        id.Value = row.CardId;
                        version.Value = row.Version;
                        payload.Value = json;
                        insert.ExecuteNonQuery();
                    }
                }
                // For an empty list a fixed byte sequence is written after the gzip stream closes,
                // so the file is not empty; Verify rejects a manifest with JsonlGzipBytes of zero.
                if (totalRows == 0)
                    output.Write([31, 139, 8, 0, 0, 0, 0, 0, 0, 255, 3, 0, 0, 0, 0, 0, 0, 0, 0, 0]);
                // Flush(true) forces the bytes to disk before they are hashed.
                output.Flush(true);
            }
            transaction.Commit();
        }
        // Runs after the connection is disposed; any journal or WAL file left beside the database
        // fails creation.
        NoSidecars(sqlite);
        var j = HashFile(jsonl);
        var s = HashFile(sqlite);
        var manifest = new CandidateArtifactManifest(schemaVersion, totalRows, j.Sha, j.Length, s.Sha, s.Length);
        // The manifest is serialized once, and the same bytes are both written and hashed, so the
        // returned hash matches what Verify computes from the file.
        var manifestBytes = Utf8.GetBytes(JsonSerializer.Serialize(manifest, Json.Options));
        var manifestPath = Path.Combine(staging, ManifestName);
        using (var mf = new FileStream(manifestPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            mf.Write(manifestBytes);
            mf.Flush(true);
        }
        // Callers must pass this value back as expectedSha on every read.
        var manifestSha = Convert.ToHexStringLower(SHA256.HashData(manifestBytes));
        SafeAncestors(parent);
        SafeAncestors(staging);
        SafeAncestors(target);
        // Directory.Move would throw a plain IO error if the target exists; this check reports it
        // as a 409 instead.
        if (File.Exists(target) || Directory.Exists(target))
            throw new ApiFault(409, "candidate_artifact_exists",
                "This artifact key already exists; nothing was overwritten.");
        Directory.Move(staging, target);
        return new CandidateArtifactResult(key, manifestSha, manifest);
    }

    public static CandidateArtifactManifest ReadManifest(
        string root, string key, string expectedSha)
    {
        // Full verification runs even though only the manifest is returned.
        using var artifact = Verify(root, key, expectedSha);
        return artifact.Manifest;
    }

    public static (CandidateRow[] Items, int? NextAfter, bool Exhausted) ReadPage(
        string root, string key, string expectedSha, int after, int limit)
    {
        // after is the last ordinal already seen (0 for the first page), and limit is between 1
        // and 1000.
        if (after < 0 || limit < 1 || limit > 1000)
            throw Invalid();
        using var artifact = Verify(root, key, expectedSha);
        using var conn = OpenDerived(artifact.SqlitePath);
        var rows = new List<CandidateRow>();
        var ordinals = new List<int>();
        // Asking for limit + 1 rows shows whether another page exists without a count: after=0,
        // limit=2 with three rows returns ordinals 1–2, NextAfter 2, Exhausted false.
        using (var command = Store.Cmd(conn,
            "SELECT ordinal,card_id,version,payload_json FROM candidate_rows WHERE ordinal>$after ORDER BY ordinal LIMIT $limit",
            ("$after", after), ("$limit", limit + 1L)))
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                // Reaching the extra row means more data follows; it is not returned, and the next
                // page starts after the last returned ordinal.
                if (rows.Count == limit)
                    return (rows.ToArray(), ordinals[^1], false);
                var ordinal = reader.GetInt32(0);
                // Ordinals must run on from after without gaps: with after=5 the rows must be 6,
                // 7, 8 and so on.
                if (ordinal != after + rows.Count + 1)
                    throw Integrity();
                CandidateRow row;
                try
                {
                    var json = reader.GetString(3);
                    // The stored text goes through the same Json.ValidateBody check that Verify
                    // applies to the manifest before it is deserialized.
                    Json.ValidateBody(Utf8.GetBytes(json));
                    row = JsonSerializer.Deserialize<CandidateRow>(json, Json.Options)
                        ?? throw Integrity();
                }
                catch (JsonException) { throw Integrity(); }
                ValidateRow(row);
                if (artifact.Manifest.SchemaVersion == LegacyVersion && row.AttributeEvidence != null)
                    throw Integrity();
                // The indexed card_id and version columns must agree with the payload they were
                // written from.
                if (row.CardId != reader.GetString(1) || row.Version != reader.GetInt32(2))
                    throw Integrity();
                rows.Add(row);
                ordinals.Add(ordinal);
            }
            // Fewer than limit + 1 rows means this is the last page; exactly limit remaining rows
            // also ends here with Exhausted true.
            return (rows.ToArray(), null, true);
        }
    }

    /// <summary>
    /// Reads only the indexed columns without parsing payloads, but still checks contiguous
    /// ordinals, valid ids and positive versions.
    /// </summary>
    public static IReadOnlyList<(string CardId, int Version)> ReadIdentities(
        string root, string key, string expectedSha)
    {
        using var artifact = Verify(root, key, expectedSha);
        using var conn = OpenDerived(artifact.SqlitePath);
        using var command = Store.Cmd(conn, "SELECT ordinal,card_id,version FROM candidate_rows ORDER BY ordinal");
        using var reader = command.ExecuteReader();
        var identities = new List<(string CardId, int Version)>();
        while (reader.Read())
        {
            var id = reader.GetString(1);
            var version = reader.GetInt32(2);
            if (reader.GetInt32(0) != identities.Count + 1 || !ValidId(id) || version < 1)
                throw Integrity();
            identities.Add((id, version));
        }
        // The ordinal check proves no gaps, and this check proves no rows were cut off at the end.
        if (identities.Count != artifact.Manifest.RowCount)
            throw Integrity();
        return identities;
    }

    /// <summary>Returns immutable candidate/snapshot identities only.</summary>
    public static IEnumerable<(string CardId, string Snapshot)> ReadEvidenceBindings(
        string root, string key, string expectedSha)
    {
        using var artifact = Verify(root, key, expectedSha);
        using var conn = OpenDerived(artifact.SqlitePath);
        // json_type is SQL NULL only when the key is absent, so an explicit JSON null for
        // attribute_evidence is still selected and then fails below.
        using var command = Store.Cmd(conn,
            "SELECT payload_json FROM candidate_rows WHERE json_type(payload_json,'$.attribute_evidence') IS NOT NULL ORDER BY ordinal");
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // A legacy artifact must contain no row with that key at all.
            if (artifact.Manifest.SchemaVersion == LegacyVersion)
                throw Integrity();
            CandidateRow row;
            try
            {
                row = JsonSerializer.Deserialize<CandidateRow>(reader.GetString(0), Json.Options)
                    ?? throw Integrity();
            }
            catch (JsonException) { throw Integrity(); }
            ValidateRow(row);
            var evidence = row.AttributeEvidence ?? throw Integrity();
            yield return (row.CardId, evidence.Snapshot);
        }
    }

    /// <summary>Maps a verified logical file to its private physical location.</summary>
    public static string FilePath(string root, string key, string expectedSha, string format)
    {
        // An unknown format is rejected before any disk access, and the manifest itself cannot be
        // requested.
        string file = format switch
        {
            "jsonl.gz" => JsonlName,
            "sqlite" => SqliteName,
            _ => throw Invalid()
        };
        // The leases close when this method returns, so the path was verified only at call time.
        using var artifact = Verify(root, key, expectedSha);
        return Path.Combine(artifact.Directory, file);
    }

    private static Verified Verify(string root, string key, string expectedSha)
    {
        // The expected hash must be 64 hex characters before any path is built.
        if (expectedSha == null || !ShaPattern.IsMatch(expectedSha))
            throw Invalid();
        // Passing true makes a missing directory a 404.
        var artifact = new Verified(ArtifactDirectory(root, key, true));
        // Each leased stream asks for read-only sharing and is added to the list, so disposing the
        // artifact closes it.
        FileStream Lease(string file)
        {
            var physical = Path.Combine(artifact.Directory, file);
            SafeAncestors(physical);
            if (!File.Exists(physical))
                throw Unavailable();
            var stream = new FileStream(
                physical, FileMode.Open, FileAccess.Read, FileShare.Read);
            artifact.Leases.Add(stream);
            return stream;
        }

        try
        {
            // The manifest must be 1 byte to 16 KiB, and its hash must match the caller's before
            // it is parsed.
            var manifestFile = Lease(ManifestName);
            if (manifestFile.Length <= 0 || manifestFile.Length > 16 * 1024 ||
                !Hash(manifestFile).Equals(expectedSha, StringComparison.OrdinalIgnoreCase))
                throw Integrity();
            // Hash leaves the stream at its end, so it is rewound before reading.
            manifestFile.Position = 0;
            var manifestBytes = new byte[manifestFile.Length];
            manifestFile.ReadExactly(manifestBytes);
            CandidateArtifactManifest m;
            try
            {
                Json.ValidateBody(manifestBytes);
                m = JsonSerializer.Deserialize<CandidateArtifactManifest>(manifestBytes, Json.Options)
                    ?? throw Integrity();
            }
            catch (JsonException) { throw Integrity(); }
            // Checks every manifest field before the data files are opened.
            if ((m.SchemaVersion != Version && m.SchemaVersion != LegacyVersion) || m.RowCount < 0 ||
                m.JsonlGzipSha256 == null || !ShaPattern.IsMatch(m.JsonlGzipSha256) ||
                m.SqliteSha256 == null || !ShaPattern.IsMatch(m.SqliteSha256) ||
                m.JsonlGzipBytes <= 0 || m.SqliteBytes <= 0)
                throw Integrity();
            var gz = Lease(JsonlName);
            var db = Lease(SqliteName);
            // Size and hash must both match the manifest, so the database bytes are confirmed
            // before SQLite opens them.
            if (gz.Length != m.JsonlGzipBytes || !Hash(gz).Equals(m.JsonlGzipSha256, StringComparison.OrdinalIgnoreCase) ||
                db.Length != m.SqliteBytes || !Hash(db).Equals(m.SqliteSha256, StringComparison.OrdinalIgnoreCase))
                throw Integrity();
            // In the SQLite file header, bytes 18 and 19 are the write and read format versions; 1
            // means rollback-journal mode, so a WAL-mode database is refused.
            db.Position = 18;
            if ((db.ReadByte() != 1) || (db.ReadByte() != 1))
                throw Integrity();
            // Any journal or WAL file beside the database is refused, so SQLite opens only the
            // bytes just hashed.
            NoSidecars(artifact.SqlitePath);
            using var conn = OpenDerived(artifact.SqlitePath);
            // No table, view or trigger may exist besides candidate_rows; internal sqlite_ objects
            // are ignored.
            using (var shape = Store.Cmd(conn,
                "SELECT count(*) FROM sqlite_master WHERE type IN('table','view','trigger') AND name NOT LIKE 'sqlite_%' AND NOT(type='table' AND name='candidate_rows')"))
            {
                if (Convert.ToInt64(shape.ExecuteScalar(), CultureInfo.InvariantCulture) != 0)
                    throw Integrity();
            }
            // table_xinfo also lists hidden columns; field 1 is the name and field 6 the hidden
            // flag, so there must be exactly these four visible columns in this order.
            using (var columns = Store.Cmd(conn, "PRAGMA table_xinfo(candidate_rows)"))
            using (var schema = columns.ExecuteReader())
            {
                string[] expected = ["ordinal", "card_id", "version", "payload_json"];
                var index = 0;
                while (schema.Read())
                {
                    // index advances inside the condition, so an extra column fails the bound
                    // check and a missing one fails after the loop.
                    if (index < expected.Length &&
                        schema.GetString(1) == expected[index++] && schema.GetInt32(6) == 0)
                        continue;
                    throw Integrity();
                }
                if (index != expected.Length)
                    throw Integrity();
            }
            // ordinal is the integer primary key and so unique; count = RowCount, min = 1 and max
            // = RowCount therefore prove the ordinals are exactly 1..RowCount, as in count 3, min
            // 1, max 3.
            using (var shape = Store.Cmd(conn,
                "SELECT count(*),COALESCE(min(ordinal),0),COALESCE(max(ordinal),0) FROM candidate_rows"))
            using (var reader = shape.ExecuteReader())
            {
                if (!reader.Read() || reader.GetInt64(0) != m.RowCount ||
                    reader.GetInt64(1) != (m.RowCount == 0 ? 0 : 1) ||
                    reader.GetInt64(2) != m.RowCount)
                    throw Integrity();
            }
            // Manifest is set only after every check has passed.
            artifact.Manifest = m;
            return artifact;
        }
        catch
        {
            // Any failure closes the leases already opened before rethrowing; on success the
            // caller owns the result and must dispose it.
            artifact.Dispose();
            throw;
        }
    }

    private sealed class Verified : IDisposable
    {
        internal readonly string Directory;
        internal readonly string SqlitePath;
        /// <summary>
        /// Stays null until Verify succeeds.
        /// </summary>
        internal CandidateArtifactManifest Manifest = null!;
        internal readonly List<FileStream> Leases = [];
        internal Verified(string directory)
        {
            Directory = directory;
            SqlitePath = Path.Combine(directory, SqliteName);
        }
        public void Dispose()
        {
            foreach (var lease in Leases) lease.Dispose();
        }
    }

    /// <summary>
    /// Read-only and unpooled, so disposing the connection releases the file.
    /// </summary>
    private static SqliteConnection OpenDerived(string path)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
            DefaultTimeout = 10
        };
        var c = new SqliteConnection(builder.ToString());
        try
        {
            c.Open();
            // query_only blocks writes on this connection, and trusted_schema=OFF limits what
            // schema-defined SQL may run.
            using var safety = Store.Cmd(c, "PRAGMA query_only=ON; PRAGMA trusted_schema=OFF;");
            safety.ExecuteNonQuery();
            return c;
        }
        catch { c.Dispose(); throw; }
    }

    private static (string Sha, long Length) HashFile(string path)
    {
        SafeAncestors(path);
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Returns the lowercase hex SHA-256 and the file length, read from the same open stream.
        return (Hash(file), file.Length);
    }

    private static string Hash(FileStream file)
    {
        // Rewinds first, so the result does not depend on the stream's position; the stream is
        // left at its end.
        file.Position = 0;
        return Convert.ToHexStringLower(SHA256.HashData(file));
    }

    private static void NoSidecars(string path)
    {
        // A file or a directory under any of SQLite's journal or WAL names fails the check.
        foreach (var suffix in new[] { "-wal", "-shm", "-journal" })
        {
            SafeAncestors(path + suffix);
            if (File.Exists(path + suffix) || Directory.Exists(path + suffix))
                throw Integrity();
        }
    }

    private static string ArtifactDirectory(string root, string key, bool existing)
    {
        // Root must be an absolute path, and key must match KeyPattern, before any path is
        // combined.
        if (root == null || !Path.IsPathFullyQualified(root) ||
            key == null || !KeyPattern.IsMatch(key))
            throw Invalid();
        var rootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // Any path segment named wwwroot, in any letter case, is refused with 403.
        if (rootPath.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
                StringSplitOptions.RemoveEmptyEntries).Any(
                part => part.Equals("wwwroot", StringComparison.OrdinalIgnoreCase)))
            throw new ApiFault(403, "candidate_artifact_path",
                "Artifacts require a private root outside web-served directories.");
        SafeAncestors(rootPath);
        if (File.Exists(rootPath))
            throw Invalid();
        // KeyPattern already excludes separators and dot segments; the prefix check confirms the
        // result stays under the root.
        var target = Path.GetFullPath(Path.Combine(rootPath, key));
        // A separator is added so that root /data/a cannot match /data/ab/....
        var rootPrefix = Path.EndsInDirectorySeparator(rootPath)
            ? rootPath
            : rootPath + Path.DirectorySeparatorChar;
        if (!target.StartsWith(rootPrefix,
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw Invalid();
        SafeAncestors(target);
        // Only readers pass existing = true, and for them a missing directory is a 404.
        if (existing && !Directory.Exists(target))
            throw Unavailable();
        return target;
    }

    private static void SafeAncestors(string path)
    {
        // Walks from the path up to the filesystem root and refuses any existing component that is
        // a reparse point; missing components are skipped, so it also works before a path is
        // created.
        for (var current = new DirectoryInfo(Path.GetFullPath(path)); current != null; current = current.Parent)
        {
            try
            {
                if ((File.GetAttributes(current.FullName) & FileAttributes.ReparsePoint) != 0)
                    throw new ApiFault(403, "candidate_artifact_path",
                        "Artifact links and reparse ancestors are not allowed.");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    private static bool ValidId(string id) => id != null && Rules.IdRegex().IsMatch(id);

    private static void ValidateRow(CandidateRow row)
    {
        // Covers required fields, allowed MatchClass and InquiryPolicy values, and non-null
        // collection elements; every failure is a 400.
        if (row == null || !ValidId(row.CardId) || row.Version < 1 ||
            row.Title == null || row.CreatedAt == null || row.UpdatedAt == null ||
            row.ReadPath == null || row.ReadPath.Length == 0 ||
            row.Categories == null || row.Categories.Any(c => c == null) ||
            !MatchClasses.Contains(row.MatchClass) ||
            !InquiryPolicies.Contains(row.InquiryPolicy) ||
            row.Profiles == null || row.Facts == null || row.Evidence == null ||
            row.Evidence.Count < 0 || row.Evidence.Types == null ||
            row.Evidence.Types.Any(t => t == null))
            throw Invalid();
        // Inquiry rules are optional; when present, their own contract validates them.
        if (row.InquiryRules != null)
            InquiryReceivingRulesContract.Validate(row.InquiryRules);
        var evidence = row.AttributeEvidence;
        if (evidence != null)
        {
            // The evidence must name the same card, and its read path must equal the exact string
            // built from the card id and snapshot; Items.Length must not exceed Limit or Total, so
            // Limit 10 with 3 items needs Total of at least 3.
            if (evidence.SchemaVersion != "pelnoro.candidate-attribute-evidence.v1" ||
                evidence.CardId != row.CardId || evidence.CatalogVersion < 1 ||
                evidence.CatalogHash == null || !ShaPattern.IsMatch(evidence.CatalogHash) ||
                evidence.Snapshot == null || !ShaPattern.IsMatch(evidence.Snapshot) ||
                string.IsNullOrEmpty(evidence.SourceVersion) ||
                evidence.Total < 0 || evidence.Limit is < 1 or > 100 ||
                evidence.Items == null || evidence.Items.Length > evidence.Limit ||
                evidence.Total < evidence.Items.Length ||
                evidence.ReadPath != $"/api/v1/cards/{row.CardId}/catalog/evidence/current?snapshot={evidence.Snapshot}")
                throw Invalid();
            foreach (var item in evidence.Items)
            {
                // An item reviewed as test-only may only have the assessment "unknown".
                if (item == null || item.Target == null ||
                    item.Target.CardId != row.CardId || item.Target.CatalogVersion < 1 ||
                    item.Revision < 1 || item.Hash == null || !ShaPattern.IsMatch(item.Hash) ||
                    item.Target.Field is not ("color" or "size" or "material" or "claim") ||
                    item.Assessment is not ("unknown" or "supported" or "unsupported") ||
                        (item.Review is { TestOnly: true } && item.Assessment != "unknown"))
                    throw Invalid();
            }
        }
        foreach (var profile in row.Profiles ?? [])
        {
            if (profile == null || string.IsNullOrEmpty(profile.ProfileId) ||
                !MatchClasses.Contains(profile.MatchClass) ||
                profile.EvidenceRefs == null || profile.EvidenceRefs.Any(r => r == null))
                throw Invalid();
        }
        foreach (var fact in row.Facts ?? [])
        {
            if (fact == null || string.IsNullOrEmpty(fact.Key) || fact.Basis == null ||
                !FactStates.Contains(fact.State))
                throw Invalid();
            // A value counts as present when it exists and is not JSON null; it must be present
            // exactly when State is "known", so "unknown" with a value fails, and so does "known"
            // without one.
            var hasValue = fact.Value.HasValue &&
                fact.Value.Value.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null);
            if (hasValue != (fact.State == "known"))
                throw Invalid();
        }
    }

    /// <summary>
    /// Bad parameters or a bad row give 400.
    /// </summary>
    private static ApiFault Invalid() => new(400, "candidate_artifact_invalid",
        "Invalid candidate artifact parameters or public candidate DTO.");
    /// <summary>
    /// A file, schema or row that fails verification gives 409.
    /// </summary>
    private static ApiFault Integrity() => new(409, "candidate_artifact_integrity",
        "The candidate artifact cannot be verified; no substitute data was returned.");
    /// <summary>
    /// A missing artifact directory or file gives 404.
    /// </summary>
    private static ApiFault Unavailable() => new(404, "candidate_artifact_unavailable",
        "The requested candidate artifact is unavailable.");

}
