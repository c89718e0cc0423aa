/*
 * Freezes a legacy SQLite catalog as a baseline and later merges a delivered catalog snapshot back
 * into a target catalog, applying only rows that are unchanged since that baseline. Export backs
 * the source up to baseline.sqlite and saves baseline-map.json, which holds per-table row digests
 * keyed by primary key and per-resource identities with their document URLs. Load checks that map,
 * and Bind records its document URLs in a live catalog. Import checks a normal delivery and
 * ImportRecovery checks a delivery rebuilt from a failed run's archive. Both pass to Merge, which
 * stages artifacts, applies rows in one transaction, replays preserved reviewed deep cards and
 * stores a receipt keyed by the delivery hash, so a replay returns the earlier receipt.
 * PublishWebsite copies a manifest-chosen set of resources from another database using the same
 * Layout, Key and Digest row helpers and the same receipt table.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace DaldeLio;

public static class ProgrammaticLegacy
{
    /// <summary>
    /// Schema string that Export stamps into every map and that Load requires verbatim, so a map of
    /// any other shape is rejected before its tables are used.
    /// </summary>
    public const string Schema = "pelnoro.programmatic-legacy-baseline.v1";
    /// <summary>
    /// Byte ceiling (16 MiB) shared by every read and write of the baseline map: Export saves
    /// within it, Load reads within it, and ImportRecovery holds the map file under the same limit
    /// before loading it.
    /// </summary>
    internal const int MapBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Whitelist and processing order of tables. Export describes only these, Load rejects map
    /// tables outside them, and Merge and PublishWebsite walk them in this order. Foreign keys are
    /// deferred inside those transactions, so the order affects only the order in which rows are
    /// written.
    /// </summary>
    private static readonly string[] Tables =
    [
        "services",
        "catalog_listings",
        "public_contributions",
        "public_capabilities",
        "catalog_revisions",
        "public_capability_revisions",
        "public_capability_observations",
        "public_capability_corrections",
        "library_materials",
        "library_organization",
        "library_material_claims",
        "programmatic_sources",
        "programmatic_identity_keys",
        "programmatic_identity_aliases",
        "programmatic_legacy_documents",
        "changes"
    ];

    /// <summary>
    /// Thin forwarder so every check in this class passes its own failure code, such as
    /// legacy_schema_mismatch, to the shared guard.
    /// </summary>
    private static void Need(bool value, string code) => ProgrammaticBatchContract.Need(value, code);
    /// <summary>
    /// Quotes an identifier for splicing into SQL text. Only names starting with a lowercase ASCII
    /// letter or underscore and then holding lowercase letters, digits or underscores are accepted,
    /// so "Services" or "a-b" fail with legacy_column before any SQL string is built.
    /// </summary>
    private static string Q(string name)
    {
        Need(Regex.IsMatch(name, @"\A[a-z_][a-z0-9_]*\z"), "legacy_column");
        return "\"" + name + "\"";
    }

    /// <summary>
    /// Whole-row hash used to compare one row across baseline, snapshot and target. The input is
    /// the value array from Values in select order, so two rows compare equal only when both were
    /// read with the same column order.
    /// </summary>
    private static string Digest(object value) =>
        ProgrammaticBatchContract.Hash(value);

    /// <summary>
    /// Opens an existing SQLite file read-only after checking its ancestors; pooling is off so
    /// disposing the connection releases the file, which Export relies on when it reopens the
    /// backup it just wrote.
    /// </summary>
    internal static SqliteConnection ReadOnly(string path)
    {
        ServerLandingTrialEnvironment.SafeAncestors(path);
        Need(File.Exists(path), "legacy_existing_database");
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.GetFullPath(path), Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// True when sqlite_master lists a table with this exact name; views and indexes do not count
    /// because of the type='table' filter.
    /// </summary>
    private static bool Exists(SqliteConnection db, string table) =>
        CatalogStore.Scalar(db, null, "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$name", ("$name", table)) is not null;

    private static (string[] Columns, string[] Keys) Layout(SqliteConnection db, string table, SqliteTransaction? tx = null)
    {
        using var command = Store.Cmd(db, "PRAGMA table_info(" + Q(table) + ")");
        // Commands on a connection with an open transaction must carry it, so the optional tx lets
        // the target layout be read inside Merge's and PublishWebsite's transactions.
        command.Transaction = tx;
        using var reader = command.ExecuteReader();
        var columns = new List<string>();
        var keyByPosition = new SortedDictionary<int, string>();
        while (reader.Read())
        {
            columns.Add(reader.GetString(1));
            if (reader.GetInt32(5) > 0)
            {
                keyByPosition.Add(reader.GetInt32(5), reader.GetString(1));
            }
        }
        Need(keyByPosition.Count > 0, "legacy_primary_key");
        return (columns.ToArray(), keyByPosition.Values.ToArray());
    }

    /// <summary>
    /// Copies the current row in select order and maps DBNull to null, so keys, digests and later
    /// parameters all see NULL the same way.
    /// </summary>
    private static object?[] Values(SqliteDataReader row)
    {
        var values = new object?[row.FieldCount];
        for (var i = 0; i < values.Length; i += 1)
        {
            values[i] = row.IsDBNull(i) ? null : row.GetValue(i);
        }
        return values;
    }

    /// <summary>
    /// Picks the key columns' values in primary-key order and serialises them as one JSON string.
    /// That string is the row identity used in the map, in regression reports and in the source key
    /// set.
    /// </summary>
    private static string Key(string[] columns, string[] keys, object?[] values) =>
        Json.String(keys.Select(k => values[Array.IndexOf(columns, k)]).ToArray());

    /// <summary>
    /// Builds the match clause with parameters $k0, $k1 and so on in key order. IS is used instead
    /// of = so a NULL value matches a NULL column: keys [a,b] give "a" IS $k0 AND "b" IS $k1.
    /// </summary>
    private static string Where(string[] keys) =>
        string.Join(" AND ", keys.Select((k, n) => Q(k) + " IS $k" + n));

    /// <summary>
    /// Fetches the target row sharing the given row's key values inside tx, or null. Parameter i is
    /// bound to keys[i] so the numbering lines up with Where.
    /// </summary>
    private static object?[]? Find(SqliteConnection db, SqliteTransaction tx, string table, string[] columns, string[] keys, object?[] values)
    {
        using var command = Store.Cmd(db, "SELECT " + string.Join(',', columns.Select(Q)) + " FROM " + Q(table) + " WHERE " + Where(keys));
        command.Transaction = tx;
        for (var i = 0; i < keys.Length; i += 1)
        {
            command.Parameters.AddWithValue("$k" + i, values[Array.IndexOf(columns, keys[i])] ?? DBNull.Value);
        }
        using var reader = command.ExecuteReader();
        return reader.Read() ? Values(reader) : null;
    }

    /// <summary>
    /// Scans a whole table once and maps each row's key string to its digest. Dictionary.Add throws
    /// if two rows produce the same key string.
    /// </summary>
    private static ProgrammaticLegacyTable Describe(SqliteConnection db, string table)
    {
        var (columns, keys) = Layout(db, table);
        using var select = Store.Cmd(db, "SELECT " + string.Join(',', columns.Select(Q)) + " FROM " + Q(table));
        using var reader = select.ExecuteReader();
        var rows = new Dictionary<string, string>(StringComparer.Ordinal);
        while (reader.Read())
        {
            var row = Values(reader);
            rows.Add(Key(columns, keys, row), Digest(row));
        }
        return new ProgrammaticLegacyTable(table, columns, keys, rows);
    }

    /// <summary>
    /// Requires the output path to be unused and the source to have services and
    /// public_capabilities. It copies the source into output/baseline.sqlite with SQLite's online
    /// backup and reopens that copy read-only, so the identities, digests and recorded file hash
    /// all come from the same frozen bytes.
    /// </summary>
    public static ProgrammaticLegacyMap Export(string oldDatabase, string output)
    {
        ProgrammaticRunConfig.IsolatedPath(oldDatabase);
        ProgrammaticRunConfig.IsolatedPath(output);
        Need(!Directory.Exists(output) && !File.Exists(output), "legacy_fresh_export");
        using var source = ReadOnly(oldDatabase);
        Need(Exists(source, "services") && Exists(source, "public_capabilities"), "legacy_catalog_schema");
        Directory.CreateDirectory(output);
        var baseline = Path.Combine(output, "baseline.sqlite");
        // The backup target is disposed before the snapshot is reopened and hashed, so the written
        // file is closed before anything reads it.
        using (var target = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = baseline, Pooling = false }.ToString()))
        {
            target.Open();
            source.BackupDatabase(target);
        }
        using var snapshot = ReadOnly(baseline);
        var identities = new List<ProgrammaticLegacyIdentity>();
        // The join attaches each capability's service version to it, and ordering by service id
        // makes the identity list, and so the saved map, come out in a stable order.
        using (var selected = Store.Cmd(snapshot, "SELECT p.service_id,s.version,p.source_url,p.body_json FROM public_capabilities p JOIN services s ON s.id=p.service_id ORDER BY p.service_id"))
        using (var row = selected.ExecuteReader())
        {
            while (row.Read())
            {
                var body = JsonNode.Parse(row.GetString(3))!;
                // Gathers at most two URLs per resource: the stored source_url and, when present,
                // source_check.final_url. Nulls are dropped, both are normalised and ordinal
                // duplicates removed, so a page whose final URL normalises to its source URL
                // yields one entry.
                var urls = new[] { row.GetString(2), body["source_check"]?["final_url"]?.GetValue<string>() }
                    .OfType<string>().Select(ProgrammaticUrl.Normalize).Distinct(StringComparer.Ordinal).ToArray();
                identities.Add(new ProgrammaticLegacyIdentity(row.GetString(0), row.GetInt32(1), urls));
            }
        }

        // The map binds the baseline file hash, the identities, and a description of each
        // whitelisted table that exists in the snapshot; absent tables are simply left out of the
        // map.
        var map = new ProgrammaticLegacyMap(Schema, ProgrammaticBatchDelivery.FileHash(baseline), identities.ToArray(), Tables.Where(t => Exists(snapshot, t)).Select(t => Describe(snapshot, t)).ToArray());
        ProgrammaticBatchDelivery.SaveNew(Path.Combine(output, "baseline-map.json"), Json.String(map), MapBytes);
        return map;
    }

    /// <summary>
    /// Parses the map within MapBytes and checks the schema string, a well-formed baseline hash, at
    /// most 10,000 identities and no more tables than the whitelist. Every table name must be
    /// whitelisted and unique. The baseline file hash is compared only when a baseline path is
    /// passed; Import and ImportRecovery pass none and instead bind the map file's own hash.
    /// </summary>
    internal static ProgrammaticLegacyMap Load(string mapPath, string? baseline = null)
    {
        var map = JsonSerializer.Deserialize<ProgrammaticLegacyMap>(ProgrammaticBatchDelivery.ReadText(mapPath, MapBytes), Json.Options)!;
        Need(map.SchemaVersion == Schema && ServerLandingTrialContract.Sha(map.BaselineSha256) && map.Identities.Length <= 10_000 && map.Tables.Length <= Tables.Length, "legacy_map_schema");
        Need(map.Tables.All(t => Tables.Contains(t.Name, StringComparer.Ordinal)) && map.Tables.Select(t => t.Name).Distinct().Count() == map.Tables.Length, "legacy_table_scope");
        if (baseline is not null) { Need(ProgrammaticBatchDelivery.FileHash(baseline) == map.BaselineSha256, "legacy_baseline_hash"); }
        return map;
    }

    /// <summary>
    /// Under the catalog writer lock and in one transaction, each identity's service must still
    /// exist. When first is set its live version must also equal the baseline version, and later
    /// calls accept any version. Each normalised document URL is then recorded against the resource
    /// and its baseline version.
    /// </summary>
    internal static void Bind(ProgrammaticCatalog catalog, ProgrammaticLegacyMap map, bool first)
    {
        using var locked = catalog.Writer.Enter();
        using var db = catalog.Store.Open();
        using var tx = db.BeginTransaction(false);
        foreach (var identity in map.Identities)
        {
            // SQLite integers come back as long, so a missing service (null) fails the pattern and
            // the check in the same way as a version mismatch.
            Need(CatalogStore.Scalar(db, tx, "SELECT version FROM services WHERE id=$id", ("$id", identity.ResourceId)) is long version && (!first || version == identity.Version), "legacy_identity_version");
            foreach (var url in identity.DocumentUrls)
            {
                // INSERT OR IGNORE leaves rows that already exist untouched, so running Bind again
                // with the same map adds nothing new.
                CatalogStore.Run(db, tx, "INSERT OR IGNORE INTO programmatic_legacy_documents(url,resource_id,baseline_version) VALUES($url,$id,$version)", ("$url", ProgrammaticUrl.Normalize(url)), ("$id", identity.ResourceId), ("$version", identity.Version));
            }
        }
        tx.Commit();
    }

    /// <summary>
    /// Admits only catalog-final.sqlite or artifacts/&lt;64 lowercase hex&gt;.txt, which rules out
    /// other names and any path segments that could leave the root. The file's length and hash must
    /// match its delivery entry before its full path is returned.
    /// </summary>
    private static string LocalArtifact(string root, ProgrammaticDeliveryFile file)
    {
        Need(file.RelativePath == "catalog-final.sqlite" || Regex.IsMatch(file.RelativePath, @"\Aartifacts/[a-f0-9]{64}\.txt\z"), "legacy_delivery_path");
        var path = Path.Combine(root, file.RelativePath);
        ServerLandingTrialEnvironment.SafeAncestors(path);
        Need(new FileInfo(path).Length == file.Bytes && ProgrammaticBatchDelivery.FileHash(path) == file.Sha256, "legacy_delivery_hash");
        return path;
    }

    /// <summary>
    /// Legacy rows may be newer than the immutable baseline and already at a
    /// reviewed, complete depth.  That exact freshness handoff can be replayed
    /// in the catalog writer; every other divergence remains immutable.
    /// </summary>
    internal static bool CanPreserveReviewedDepth(JsonObject before, JsonObject captured)
    {
        // Copy of a deep card without card_version, updated_at and review_state; comparing these
        // copies lets exactly those three fields differ between the two cards.
        JsonObject Facts(JsonObject value)
        {
            var clone = value.DeepClone().AsObject();
            foreach (var key in new[] { "card_version", "updated_at", "review_state" }) { clone.Remove(key); }
            return clone;
        }
        // Qualifies only this shape: both bodies carry a deep card; the old card is current and
        // the new one stale; the snapshot's marker says baseline identity, pending, E0 and
        // not_run; and neither side is an alias. Any other shape returns false.
        if (before["deep_card"] is not JsonObject oldCard || captured["deep_card"] is not JsonObject newCard || captured["programmatic"] is not JsonObject marker || oldCard["review_state"]?.GetValue<string>() != "current" || newCard["review_state"]?.GetValue<string>() != "stale" || marker["baseline_identity"]?.GetValue<bool>() != true || marker["identity_status"]?.GetValue<string>() != "pending" || marker["evidence_level"]?.GetValue<string>() != "E0" || marker["execution_test"]?.GetValue<string>() != "not_run" || marker["alias_to"] is not null || before["programmatic"]?["alias_to"] is not null) { return false; }
        // Recipe contracts or scenarios on either side disqualify the row, so bodies carrying
        // recipes always go through the ordinary merge rules.
        if (before["recipe_contracts"] is not null || before["recipe_scenarios"] is not null || captured["recipe_contracts"] is not null || captured["recipe_scenarios"] is not null) { return false; }
        // Each body's version must equal its card's card_version, and the snapshot's must be
        // strictly higher. Before 3/3 with snapshot 4/4 passes; snapshot 3/3 or 4/5 fails.
        if (before["version"]?.GetValue<int>() != oldCard["card_version"]?.GetValue<int>() || captured["version"]?.GetValue<int>() != newCard["card_version"]?.GetValue<int>() || captured["version"]!.GetValue<int>() <= before["version"]!.GetValue<int>()) { return false; }
        // Only mutable presentation metadata may move.  Every executable claim,
        // evidence row, profile fact and recipe contract must remain identical.
        if (!JsonNode.DeepEquals(Facts(oldCard), Facts(newCard))) { return false; }
        // Top-level keys allowed to differ. Every other key present on either side must be
        // deep-equal, and a key absent on both sides compares null with null and passes.
        var mutable = new[] { "version", "updated_at", "last_correction", "programmatic", "library_material", "deep_card", "unknowns" };
        if (before.Select(p => p.Key).Union(captured.Select(p => p.Key)).Except(mutable, StringComparer.Ordinal).Any(key => !JsonNode.DeepEquals(before[key], captured[key]))) { return false; }
        // Both sides need an unknowns array, and every old entry must reappear in the new one. The
        // snapshot may add unknowns but may not drop any.
        if (before["unknowns"] is not JsonArray oldUnknowns || captured["unknowns"] is not JsonArray newUnknowns || oldUnknowns.Any(item => !newUnknowns.Any(next => JsonNode.DeepEquals(item, next)))) { return false; }
        return true;
    }

    /// <summary>
    /// Imports a normal worker delivery: it binds delivery.json and the map to the caller's
    /// expected hashes, checks every delivered file on disk, opens the snapshot read-only and
    /// merges.
    /// </summary>
    public static ProgrammaticLegacyImport Import(string targetRoot, string collectedRoot, string mapPath, string expectedDeliverySha, string expectedMapSha, Action<string>? fixtureFault = null)
    {
        ProgrammaticRunConfig.IsolatedPath(targetRoot); ProgrammaticRunConfig.IsolatedPath(collectedRoot); ProgrammaticRunConfig.IsolatedPath(mapPath);
        var target = Path.Combine(targetRoot, "catalog.sqlite");
        Need(File.Exists(target), "legacy_existing_target_required");
        var receipt = Path.Combine(collectedRoot, "worker-receipt.json");
        // A receipt is optional, but one that reports the run as failed blocks this path; such
        // runs can only come in through ImportRecovery.
        if (File.Exists(receipt) && JsonSerializer.Deserialize<ProgrammaticBatchReceipt>(ProgrammaticBatchDelivery.ReadText(receipt, 1024 * 1024), Json.Options)!.State == "failed") { Need(false, "legacy_failed_not_importable"); }
        // delivery.json is hashed before it is parsed, and this hash later keys the import
        // receipt, which is what makes a repeated import of the same delivery a replay.
        var deliveryPath = Path.Combine(collectedRoot, "delivery.json"); Need(ProgrammaticBatchDelivery.FileHash(deliveryPath) == expectedDeliverySha, "legacy_delivery_binding");
        var delivery = JsonSerializer.Deserialize<ProgrammaticDelivery>(ProgrammaticBatchDelivery.ReadText(deliveryPath, 1024 * 1024), Json.Options)!;
        // Delivery scope: expected schema, a valid run id, at most 2048 files, a total that equals
        // the sum of file sizes, no negative sizes and a non-empty snapshot file.
        Need(delivery.SchemaVersion == "pelnoro.programmatic-delivery.v1" && ProgrammaticBatchContract.IsRunId(delivery.RunId) && delivery.Files.Length <= 2048 && delivery.TotalBytes >= 0 && delivery.TotalBytes == ProgrammaticTransferCapacity.Sum(delivery.Files.Select(f => f.Bytes)) && delivery.Files.All(f => f.Bytes >= 0 && (f.RelativePath != "catalog-final.sqlite" || f.Bytes > 0)), "legacy_delivery_scope");
        // The map file is bound by its own hash and then loaded without a baseline file, since the
        // delivery carries no baseline copy.
        Need(ProgrammaticBatchDelivery.FileHash(mapPath) == expectedMapSha, "legacy_map_binding"); var map = Load(mapPath);
        // Every listed file is length- and hash-checked before any of them is opened or copied.
        foreach (var file in delivery.Files) { LocalArtifact(collectedRoot, file); }
        // Single requires exactly one snapshot entry and throws if the delivery lists none or
        // several.
        var final = delivery.Files.Single(f => f.RelativePath == "catalog-final.sqlite");
        using var source = ReadOnly(LocalArtifact(collectedRoot, final));
        return Merge(targetRoot, collectedRoot, map, delivery.RunId, expectedDeliverySha, final, delivery.Files, source, null, fixtureFault);
    }

    /// <summary>
    /// Returns the stored receipt for a delivery hash already imported, or null when the receipts
    /// table or row is absent. A recovery replay must match the stored run, baseline, snapshot and
    /// provenance. A normal replay must find no provenance, so a delivery first imported through
    /// recovery cannot be replayed as a normal import. The copy is marked duplicate with all
    /// counters zeroed.
    /// </summary>
    private static ProgrammaticLegacyImport? PreviousImport(
        SqliteConnection db,
        string key,
        string runId,
        ProgrammaticLegacyMap map,
        ProgrammaticDeliveryFile snapshot,
        ProgrammaticLegacyRecoveryProvenance? recovery)
    {
        if (!Exists(db, "programmatic_legacy_imports")) { return null; }
        using var exact = Store.Cmd(db, "SELECT run_id,baseline_sha,snapshot_sha,receipt_json FROM programmatic_legacy_imports WHERE delivery_sha=$sha", ("$sha", key));
        using var reader = exact.ExecuteReader();
        if (!reader.Read()) { return null; }
        var previous = JsonSerializer.Deserialize<ProgrammaticLegacyImport>(reader.GetString(3), Json.Options)!;
        if (recovery is not null)
        {
            Need(reader.GetString(0) == runId && reader.GetString(1) == map.BaselineSha256 && reader.GetString(2) == snapshot.Sha256 && previous.RecoveryProvenance == recovery, "legacy_recovery_replay_binding");
        }
        else
        {
            Need(previous.RecoveryProvenance is null, "legacy_recovery_required");
        }
        return previous with { Duplicate = true, ChangedRows = 0, NewResources = 0, ConfirmedNewResources = 0, PendingNewResources = 0, PreservedReviewedResources = 0, PreservedReviewedIds = [] };
    }

    /// <summary>
    /// Applies a validated snapshot to targetRoot/catalog.sqlite: it stages artifacts, merges rows
    /// table by table against the baseline digests, replays preserved reviewed depth and stores a
    /// receipt, all under the catalog writer lock. Row work and receipt share one transaction, so
    /// they commit or roll back together.
    /// </summary>
    private static ProgrammaticLegacyImport Merge(string targetRoot, string collectedRoot, ProgrammaticLegacyMap map, string runId, string expectedDeliverySha, ProgrammaticDeliveryFile snapshot, ProgrammaticDeliveryFile[] artifacts, SqliteConnection source, ProgrammaticLegacyRecoveryProvenance? recovery, Action<string>? fixtureFault)
    {
        var target = Path.Combine(targetRoot, "catalog.sqlite");
        // A first replay check on a read-only connection returns a known receipt without taking
        // the writer lock.
        using (var targetConnection = ReadOnly(target))
        {
            if (PreviousImport(targetConnection, expectedDeliverySha, runId, map, snapshot, recovery) is { } previous) { return previous; }
        }
        var config = new ProgrammaticRunConfig { RunId = "offline-legacy-import", StorageRoot = targetRoot };
        var catalog = new ProgrammaticCatalog(config);
        using var locked = catalog.Writer.Enter();
        using var db = catalog.Store.Open();
        // delivery_sha is the primary key, so a second receipt for the same delivery cannot be
        // inserted; the table is created here because PreviousImport treats its absence as no
        // prior import.
        using (var schema = Store.Cmd(db, "CREATE TABLE IF NOT EXISTS programmatic_legacy_imports(delivery_sha TEXT PRIMARY KEY,run_id TEXT NOT NULL,baseline_sha TEXT NOT NULL,snapshot_sha TEXT NOT NULL,receipt_json TEXT NOT NULL,created_at TEXT NOT NULL)")) { schema.ExecuteNonQuery(); }
        // Checked again under the lock, since another import of the same delivery may have
        // committed between the read-only check and taking the lock.
        if (PreviousImport(db, expectedDeliverySha, runId, map, snapshot, recovery) is { } reserved) { return reserved; }

        // Stage only delivery-controlled artifacts under target-private paths
        // before the database transaction, then import the full catalog snapshot
        // as one immutable merge.
        foreach (var file in artifacts.Where(f => f.RelativePath.StartsWith("artifacts/", StringComparison.Ordinal)))
        {
            // Each artifact is re-verified in the collected root just before copying, not only
            // when Import validated it.
            var sourcePath = LocalArtifact(collectedRoot, file);
            var targetPath = Path.Combine(targetRoot, file.RelativePath);
            ServerLandingTrialEnvironment.SafeAncestors(targetPath);
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
            // A file already at the target path, for example from an earlier attempt, is reused
            // only when its length and hash match the delivery entry.
            if (File.Exists(targetPath))
            {
                Need(new FileInfo(targetPath).Length == file.Bytes && ProgrammaticBatchDelivery.FileHash(targetPath) == file.Sha256, "legacy_retained_artifact_conflict");
            }
            else
            {
                // Copies into a hash-suffixed partial file, flushes it to disk, then renames it
                // into place, so the final path appears only once it holds complete content. A
                // partial left by an interrupted run is reused only if its hash matches.
                var partial = targetPath + ".partial-" + file.Sha256;
                ServerLandingTrialEnvironment.SafeAncestors(partial);
                if (File.Exists(partial))
                {
                    Need(ProgrammaticBatchDelivery.FileHash(partial) == file.Sha256, "legacy_retained_artifact_conflict");
                }
                else
                {
                    using var input = File.OpenRead(sourcePath);
                    using var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    input.CopyTo(output);
                    output.Flush(true);
                }
                // overwrite is false, so the move throws if a file appeared at the target path in
                // the meantime.
                File.Move(partial, targetPath, false);
            }
            // Test hook that fires after each staged artifact, before any row is written.
            if (fixtureFault is not null) { fixtureFault("after_artifact"); }
        }

        // All row changes share one transaction with foreign keys deferred, so rows may be written
        // in table order even when they reference later tables; the references are checked once
        // before commit.
        using var tx = db.BeginTransaction(false);
        CatalogStore.Run(db, tx, "PRAGMA defer_foreign_keys=ON");
        var imported = 0;
        var newServices = 0;
        var newResourceIds = new List<string>();
        var regressions = new List<string>();
        var preservedDepths = new Dictionary<string, DeepCard>(StringComparer.Ordinal);
        // Before any row changes, picks the resources whose target body still sits at the baseline
        // version and whose snapshot body passes CanPreserveReviewedDepth, and keeps the target's
        // reviewed deep card to replay after the merge.
        foreach (var identity in map.Identities)
        {
            var before = CatalogStore.Scalar(db, tx, "SELECT body_json FROM public_capabilities WHERE service_id=$id", ("$id", identity.ResourceId)) as string;
            var captured = CatalogStore.Scalar(source, null, "SELECT body_json FROM public_capabilities WHERE service_id=$id", ("$id", identity.ResourceId)) as string;
            if (before is null || captured is null) { continue; }
            var beforeBody = JsonNode.Parse(before)!.AsObject();
            var capturedBody = JsonNode.Parse(captured)!.AsObject();
            if (beforeBody["version"]?.GetValue<int>() == identity.Version && CanPreserveReviewedDepth(beforeBody, capturedBody))
            {
                preservedDepths[identity.ResourceId] = CatalogStore.ParseDepth(beforeBody)!;
            }
        }
        // Each whitelisted table present in the snapshot must have identical column and key lists
        // in snapshot and target, and in the map when the map describes it.
        foreach (var table in Tables.Where(t => Exists(source, t)))
        {
            var (columns, keys) = Layout(source, table);
            var (targetColumns, targetKeys) = Layout(db, table, tx);
            Need(columns.SequenceEqual(targetColumns, StringComparer.Ordinal) && keys.SequenceEqual(targetKeys, StringComparer.Ordinal), "legacy_schema_mismatch");
            var mapTable = map.Tables.SingleOrDefault(t => t.Name == table);
            if (mapTable is not null) { Need(mapTable.Columns.SequenceEqual(columns, StringComparer.Ordinal) && mapTable.Keys.SequenceEqual(keys, StringComparer.Ordinal), "legacy_map_layout"); }
            using var select = Store.Cmd(source, "SELECT " + string.Join(',', columns.Select(Q)) + " FROM " + Q(table));
            using var rows = select.ExecuteReader();
            var sourceKeys = new HashSet<string>(StringComparer.Ordinal);
            while (rows.Read())
            {
                var values = Values(rows);
                var key = Key(columns, keys, values);
                sourceKeys.Add(key);
                var digest = Digest(values);
                // A null baseline digest means the key did not exist at baseline, or the map does
                // not cover this table. A digest equal to the baseline means the snapshot left the
                // row unchanged, so it is skipped.
                var baselineDigest = mapTable?.Rows.GetValueOrDefault(key);
                if (baselineDigest == digest) { continue; }
                // History tables accept only rows new since baseline; a changed baseline row in
                // any of them fails the whole import.
                Need(baselineDigest is null || table is not ("catalog_revisions" or "public_capability_revisions" or "library_materials" or "public_capability_observations" or "public_capability_corrections" or "library_material_claims"), "legacy_immutable_history");
                if (table == "changes")
                {
                    Need(baselineDigest is null, "legacy_history_mutation");
                    // Change sequence values may differ between independently
                    // built snapshots, so never overwrite local history by
                    // sequence. Use a stable complete-row identity, preserving
                    // every historical write while making replay idempotent.
                    var semanticColumns = columns.Where(c => c != "seq").ToArray();
                    // Where is reused with the non-seq columns in place of keys, so $k parameters
                    // are numbered by position in semanticColumns, and IS lets NULL fields match.
                    using var existingChange = Store.Cmd(db, "SELECT 1 FROM changes WHERE " + Where(semanticColumns));
                    existingChange.Transaction = tx;
                    for (int i = 0; i < semanticColumns.Length; i += 1)
                    {
                        existingChange.Parameters.AddWithValue("$k" + i, values[Array.IndexOf(columns, semanticColumns[i])] ?? DBNull.Value);
                    }
                    if (existingChange.ExecuteScalar() is null)
                    {
                        // The row is inserted without seq so the target keeps its own sequence
                        // numbering.
                        Insert(db, tx, table, semanticColumns, semanticColumns.Select(c => values[Array.IndexOf(columns, c)]).ToArray());
                    }
                    // Counted as imported even when an identical change already existed, so the
                    // counter reflects snapshot rows processed rather than rows inserted.
                    imported += 1;
                    continue;
                }
                // Three-way check. If the target already equals the snapshot, the row is done. If
                // the target differs from the baseline, the row is reported and left alone; that
                // includes a target row that is missing or present when the baseline says
                // otherwise. Example: baseline B, target B, snapshot S gives an update; target T
                // gives a regression.
                var targetRow = Find(db, tx, table, columns, keys, values);
                if (targetRow is not null && Digest(targetRow) == digest) { continue; }
                if ((targetRow is null ? null : Digest(targetRow)) != baselineDigest)
                {
                    // The target moved away from the baseline independently;
                    // such a divergence is left for review.
                    regressions.Add(table + ":" + key);
                    continue;
                }
                if (table == "library_materials")
                {
                    // Material text must be a byte array whose length equals text_utf8_bytes and
                    // whose hash equals text_utf8_sha256; otherwise the import fails with
                    // legacy_material_hash.
                    var text = values[Array.IndexOf(columns, "text_utf8")] as byte[] ?? throw new ProgrammaticPolicyException("legacy_material_hash");
                    Need(Convert.ToInt64(values[Array.IndexOf(columns, "text_utf8_bytes")]) == text.Length && ServerLandingTrialContract.BytesHash(text) == values[Array.IndexOf(columns, "text_utf8_sha256")] as string, "legacy_material_hash");
                }
                if (table == "programmatic_sources")
                {
                    // Each new artifact path must name a delivered file; only
                    // the local storage root is rebased.
                    var position = Array.IndexOf(columns, "artifact_path");
                    var artifactPath = values[position]?.ToString() ?? "";
                    // Only rows new since baseline are rebased. The file name must match a
                    // delivered artifacts/ entry whose hash equals the body's text_utf8_sha256,
                    // and the path is rewritten to the target's own artifacts directory where
                    // Merge staged it.
                    if (baselineDigest is null)
                    {
                        var filename = Path.GetFileName(artifactPath);
                        var artifact = artifacts.SingleOrDefault(f => f.RelativePath == "artifacts/" + filename);
                        Need(artifact is not null, "legacy_source_artifact_missing");
                        Need(JsonNode.Parse((string)values[Array.IndexOf(columns, "body_json")]!)!["text_utf8_sha256"]!.GetValue<string>() == artifact!.Sha256, "legacy_source_artifact_hash");
                        values[position] = Path.Combine(targetRoot, "artifacts", filename);
                    }
                }
                if (targetRow is null)
                {
                    Insert(db, tx, table, columns, values);
                    // New service ids are kept so their identity status can be counted once all
                    // tables are merged.
                    if (table == "services") { newServices += 1; newResourceIds.Add((string)values[Array.IndexOf(columns, "id")]!); }
                }
                else
                {
                    // Rewrites every column, locating the row by its key values, which this path
                    // never changes. Exactly one row must be affected.
                    using var update = Store.Cmd(db, "UPDATE " + Q(table) + " SET " + string.Join(',', columns.Select((c, n) => Q(c) + "=$v" + n)) + " WHERE " + Where(keys));
                    update.Transaction = tx;
                    for (var i = 0; i < columns.Length; i += 1) { update.Parameters.AddWithValue("$v" + i, values[i] ?? DBNull.Value); }
                    for (var i = 0; i < keys.Length; i += 1) { update.Parameters.AddWithValue("$k" + i, values[Array.IndexOf(columns, keys[i])] ?? DBNull.Value); }
                    Need(update.ExecuteNonQuery() == 1, "legacy_cas_update");
                }
                imported += 1;
                if (fixtureFault is not null) { fixtureFault("after_row"); }
            }
            // Every baseline key must still exist in the snapshot; a row deleted since baseline
            // fails with legacy_deleted_history instead of being left behind.
            if (mapTable is not null) { Need(mapTable.Rows.Keys.All(sourceKeys.Contains), "legacy_deleted_history"); }
        }

        // Any regression rolls back every row change and returns needs_review with the regressed
        // keys. Artifacts staged earlier stay on disk, and no receipt is stored, so the same
        // delivery can be imported again.
        if (regressions.Count > 0)
        {
            tx.Rollback();
            return new ProgrammaticLegacyImport("needs_review", runId, 0, 0, regressions.ToArray(), false, 0, 0, 0, null!, recovery);
        }
        // Replay the already-reviewed deepening through the catalog boundary
        // so that its normal updated_at/version invariant is recalculated
        // after the complete baseline transaction has established the row.
        foreach (var (id, depth) in preservedDepths)
        {
            // Reads the service version as it stands after the merge; the preserved card is
            // republished as that version plus one with the card's earlier version passed
            // alongside.
            var version = Convert.ToInt32(CatalogStore.Scalar(db, tx, "SELECT version FROM services WHERE id=$id", ("$id", id)));
            var preservedDelivery = expectedDeliverySha;
            // The operation id is derived from the delivery hash and resource id, so replaying the
            // same delivery produces the same id for each resource.
            var operation = "legacy-depth-" + ProgrammaticBatchContract.Hash(new { delivery = preservedDelivery, id })[..40];
            var published = catalog.Catalog.PublishDeepCardIn(
                db, tx, operation, "pelnoro-deep-maintainer", id, version,
                depth with { CardVersion = version + 1 }, "http://127.0.0.1:18250",
                null, null, depth.CardVersion);
            // The published body must show exactly one version step; any other result fails
            // legacy_preserved_depth_version.
            Need(published.Body["version"]?.GetValue<int>() == version + 1, "legacy_preserved_depth_version");
        }
        // foreign_key_check returns a row for each dangling reference, so any row read fails the
        // import before the receipt is written.
        using (var foreignKeys = Store.Cmd(db, "PRAGMA foreign_key_check")) { foreignKeys.Transaction = tx; using var violation = foreignKeys.ExecuteReader(); Need(!violation.Read(), "legacy_import_foreign_key"); }
        // New services whose capability body does not report identity_status confirmed count as
        // pending; confirmed is new minus pending.
        var newIdentities = newResourceIds.Count(id => CatalogStore.Scalar(db, tx, "SELECT json_extract(body_json,'$.programmatic.identity_status') FROM public_capabilities WHERE service_id=$id", ("$id", id)) as string != "confirmed");
        var result = new ProgrammaticLegacyImport(recovery is null ? "imported_not_executed" : "recovered_imported_not_executed", runId, imported, newServices, [], false, newServices - newIdentities, newIdentities, preservedDepths.Count, preservedDepths.Keys.Order(StringComparer.Ordinal).ToArray(), recovery);
        // The receipt, keyed by the delivery hash, is written inside the same transaction as the
        // rows, so a later replay finds it only if the merge itself committed.
        CatalogStore.Run(db, tx, "INSERT INTO programmatic_legacy_imports VALUES($sha,$run,$baseline,$snapshot,$receipt,$at)", ("$sha", expectedDeliverySha), ("$run", runId), ("$baseline", map.BaselineSha256), ("$snapshot", snapshot.Sha256), ("$receipt", Json.String(result)), ("$at", DateTimeOffset.UtcNow.ToString("O")));
        if (fixtureFault is not null) { fixtureFault("before_commit"); }
        tx.Commit();
        return result;
    }

    /// <summary>
    /// Inserts values positionally as $v0, $v1 and so on, so values must line up with columns; the
    /// changes path passes both lists without seq.
    /// </summary>
    private static void Insert(SqliteConnection db, SqliteTransaction tx, string table, string[] columns, object?[] values)
    {
        using var command = Store.Cmd(db, "INSERT INTO " + Q(table) + "(" + string.Join(',', columns.Select(Q)) + ") VALUES(" + string.Join(',', columns.Select((_, n) => "$v" + n)) + ")");
        command.Transaction = tx;
        for (var i = 0; i < values.Length; i += 1) { command.Parameters.AddWithValue("$v" + i, values[i] ?? DBNull.Value); }
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Imports a snapshot rebuilt from a failed run. A hash-bound proof ties together the failed
    /// wire record, the receipt, the delivery, the recovery manifest, the native exit record, the
    /// ZIP archive and the baseline map. Every file checked is held open until the merge finishes.
    /// </summary>
    public static ProgrammaticLegacyImport ImportRecovery(string targetRoot, string recoveredRoot, string mapPath, string proofPath, string expectedProofSha, Action<string>? fixtureFault = null)
    {
        // Streams opened by Held stay open with FileShare.Read until the finally block, so other
        // writers cannot open the verified files while they are checked and merged.
        var held = new List<FileStream>();
        // Opens a file read-only, requires its length to be at most maximum and, when a hash is
        // given, checks both its format and the file's SHA-256, then rewinds.
        FileStream Held(string path, long maximum, string? expected = null)
        {
            ProgrammaticRunConfig.IsolatedPath(path);
            ServerLandingTrialEnvironment.SafeAncestors(path);
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            held.Add(stream);
            Need(stream.Length >= 0 && stream.Length <= maximum, "legacy_recovery_file_size");
            if (expected is not null)
            {
                Need(ServerLandingTrialContract.Sha(expected) && Convert.ToHexStringLower(SHA256.HashData(stream)) == expected, "legacy_recovery_file_hash");
                stream.Position = 0;
            }
            return stream;
        }
        // Decodes strictly as UTF-8 (invalid bytes throw, no BOM detection) and leaves the held
        // stream open and rewound for any later use.
        string Text(string path, int maximum, string? expected = null)
        {
            var stream = Held(path, maximum, expected);
            using var reader = new StreamReader(stream, new UTF8Encoding(false, true), false, 4096, true);
            var value = reader.ReadToEnd();
            stream.Position = 0;
            return value;
        }
        // Hashes what decompression actually yields. Example: with expected 10, an entry that
        // inflates to 11 bytes fails as soon as the count passes 10, and one yielding 9 fails the
        // final length check.
        string HashBounded(Stream stream, long expected)
        {
            // A valid ZIP header and central directory may lie about their size.
            // Count every byte that decompression actually produces rather than
            // trusting the ZipArchiveEntry.Length metadata.
            using var algorithm = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[64 * 1024];
            long observed = 0;
            int count;
            while ((count = stream.Read(buffer)) > 0)
            {
                observed = checked(observed + count);
                Need(observed <= expected, "legacy_recovery_zip_expansion");
                algorithm.AppendData(buffer, 0, count);
            }
            Need(observed == expected, "legacy_recovery_zip_length");
            return Convert.ToHexStringLower(algorithm.GetHashAndReset());
        }
        ProgrammaticRunConfig.IsolatedPath(targetRoot); ProgrammaticRunConfig.IsolatedPath(recoveredRoot); ProgrammaticRunConfig.IsolatedPath(mapPath); ProgrammaticRunConfig.IsolatedPath(proofPath);
        try
        {
            // The expected proof hash must be well-formed before anything is read.
            Need(ServerLandingTrialContract.Sha(expectedProofSha), "legacy_recovery_proof_hash");
            var proofJson = Text(proofPath, 64 * 1024, expectedProofSha);
            var proof = JsonSerializer.Deserialize<ProgrammaticLegacyRecoveryProof>(proofJson, Json.Options) ?? throw new ProgrammaticPolicyException("legacy_recovery_proof");
            // All proof hashes must be well-formed; the size limits must be positive; the archive
            // must fit the compressed limit and the snapshot the expanded limit.
            Need(proof.SchemaVersion == "pelnoro.programmatic-recovery-import.v1" && ProgrammaticBatchContract.IsRunId(proof.RunId) && new[] { proof.RequestSha256, proof.PolicySha256, proof.FailedWireSha256, proof.ArchiveSha256, proof.NativeProofSha256, proof.DeliverySha256, proof.ManifestSha256, proof.SnapshotSha256, proof.BaselineMapSha256, proof.BaselineSha256 }.All(ServerLandingTrialContract.Sha) && proof.MaximumExpandedBytes > 0 && proof.MaximumCompressedBytes > 0 && proof.ArchiveBytes > 0 && proof.ArchiveBytes <= proof.MaximumCompressedBytes && proof.SnapshotBytes > 0 && proof.SnapshotBytes <= proof.MaximumExpandedBytes, "legacy_recovery_proof");
            var wire = JsonNode.Parse(Text(proof.FailedWirePath, 2 * 1024 * 1024, proof.FailedWireSha256))!;

            var receiptText = Text(Path.Combine(recoveredRoot, "receipt.json"), 1024 * 1024);
            var receipt = JsonSerializer.Deserialize<ProgrammaticBatchReceipt>(receiptText, Json.Options) ?? throw new ProgrammaticPolicyException("legacy_recovery_failed_binding");
            // The receipt must describe a failed, unpublished, unexecuted run that is missing its
            // archive stage and matches the proof's run, request, policy and delivery hashes. The
            // wire must carry no archive and a receipt deep-equal to receipt.json.
            Need(receipt.SchemaVersion == "pelnoro.programmatic-batch-receipt.v1" && receipt.RunId == proof.RunId && receipt.RequestSha256 == proof.RequestSha256 && receipt.PolicySha256 == proof.PolicySha256 && receipt.State == "failed" && receipt.Report?.RunId == proof.RunId && receipt.Missing.Contains("failure_stage_archive") && !receipt.Published && !receipt.CapabilityExecuted && receipt.ArchiveManifestSha256 is null && receipt.DeliveryManifestSha256 == proof.DeliverySha256 && wire["archive_json"] is null && JsonNode.DeepEquals(wire["receipt"], JsonNode.Parse(receiptText)!), "legacy_recovery_failed_binding");
            var deliveryText = Text(Path.Combine(recoveredRoot, "delivery.json"), 1024 * 1024, proof.DeliverySha256);
            // The wire's delivery_json must equal the delivery.json text exactly, not just parse
            // to the same value.
            Need(wire["delivery_json"]?.GetValue<string>() == deliveryText, "legacy_recovery_delivery_binding");
            var delivery = JsonSerializer.Deserialize<ProgrammaticDelivery>(deliveryText, Json.Options)!;
            // Unlike Import, this delivery lists only artifacts/ entries. The snapshot is bound
            // through the manifest and the proof instead.
            Need(delivery.SchemaVersion == "pelnoro.programmatic-delivery.v1" && delivery.RunId == proof.RunId && delivery.Files.Length <= 2048 && delivery.TotalBytes == delivery.Files.Sum(f => f.Bytes) && delivery.Files.All(f => f.RelativePath.StartsWith("artifacts/", StringComparison.Ordinal) && f.Bytes >= 0 && ServerLandingTrialContract.Sha(f.Sha256)), "legacy_recovery_artifacts");
            var recoveredManifestText = Text(Path.Combine(recoveredRoot, "recovery-manifest.json"), 64 * 1024, proof.ManifestSha256);
            var recorded = JsonNode.Parse(recoveredManifestText)!.AsObject();
            // The recovery manifest must name the same run, request, policy and original delivery,
            // a failed original state, the stated snapshot hash scope, and zero remote writes,
            // source requests and task runs.
            Need(recorded["schema"]?.GetValue<string>() == "pelnoro.r5-readonly-recovery.v1" && recorded["run_id"]?.GetValue<string>() == proof.RunId && recorded["request_sha256"]?.GetValue<string>() == proof.RequestSha256 && recorded["policy_sha256"]?.GetValue<string>() == proof.PolicySha256 && recorded["original_delivery_sha256"]?.GetValue<string>() == proof.DeliverySha256 && recorded["original_state"]?.GetValue<string>() == "failed" && recorded["snapshot_hash_scope"]?.GetValue<string>() == "newly_observed_authenticated_read_not_original_worker_seal" && recorded["remote_writes"]?.GetValue<int>() == 0 && recorded["source_requests"]?.GetValue<int>() == 0 && recorded["task_run"]?.GetValue<int>() == 0, "legacy_recovery_manifest");
            var recorded_files = JsonSerializer.Deserialize<ProgrammaticBatchFile[]>(recorded["source_files"]!.ToJsonString(), Json.Options)!;
            // At most 2048 artifacts plus catalog-final.sqlite, receipt.json and delivery.json.
            Need(recorded_files.Length <= 2048 + 3, "legacy_recovery_member_set");
            // Case-insensitive set, so two member names differing only in case count as a
            // duplicate.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The expansion budget starts with the manifest's own size and adds each member, so
            // the total of manifest plus members must stay within MaximumExpandedBytes.
            long expanded = Encoding.UTF8.GetByteCount(recoveredManifestText);
            foreach (var file in recorded_files)
            {
                var valid = seen.Add(file.Path) && (file.Path is "catalog-final.sqlite" or "receipt.json" or "delivery.json" || Regex.IsMatch(file.Path, @"\Aartifacts/[a-f0-9]{64}\.txt\z"));
                Need(valid && file.Bytes >= 0 && ServerLandingTrialContract.Sha(file.Sha256), "legacy_recovery_member");
                expanded = checked(expanded + file.Bytes);
                Need(expanded <= proof.MaximumExpandedBytes, "legacy_recovery_expanded");
                // Each member is held with a size cap equal to its declared bytes and its hash
                // checked; the exact length is then required as well.
                var stream = Held(Path.Combine(recoveredRoot, file.Path), file.Bytes, file.Sha256);
                Need(stream.Length == file.Bytes, "legacy_recovery_file_size");
            }
            // Members must be exactly the delivery's artifacts plus the three fixed files, and the
            // manifest's source_bytes must equal their summed sizes.
            Need(recorded_files.Length == delivery.Files.Length + 3 && seen.SetEquals([.. delivery.Files.Select(f => f.RelativePath), "catalog-final.sqlite", "receipt.json", "delivery.json"]) && recorded["source_bytes"]?.GetValue<long>() == recorded_files.Sum(f => f.Bytes), "legacy_recovery_member_set");
            foreach (var file in delivery.Files)
            {
                // Each delivered artifact must agree in size and hash with its manifest member.
                var member = recorded_files.Single(f => f.Path == file.RelativePath);
                Need(member.Bytes == file.Bytes && member.Sha256 == file.Sha256, "legacy_recovery_artifact_binding");
            }
            var final = recorded_files.Single(f => f.Path == "catalog-final.sqlite");
            // The snapshot member must match the proof's snapshot size and hash.
            Need(final.Bytes == proof.SnapshotBytes && final.Sha256 == proof.SnapshotSha256, "legacy_recovery_snapshot_binding");

            var nativeProofText = Text(proof.NativeProofPath, 64 * 1024, proof.NativeProofSha256);
            var nativeProof = JsonNode.Parse(nativeProofText)!;
            // The native run record must show a confirmed clean exit with code 0, no termination
            // request, no cleanup error or failure code, and stdout bytes equal to the archive
            // size.
            Need(nativeProof["local_exit_confirmed"]?.GetValue<bool>() == true && nativeProof["exit_code"]?.GetValue<int>() == 0 && nativeProof["termination_requested"]?.GetValue<bool>() == false && nativeProof["cleanup_error"] is null && nativeProof["failure_code"] is null && nativeProof["stdout_bytes"]?.GetValue<long>() == proof.ArchiveBytes, "legacy_recovery_native_exit");
            var archive = Held(proof.ArchivePath, proof.MaximumCompressedBytes, proof.ArchiveSha256);
            Need(archive.Length == proof.ArchiveBytes, "legacy_recovery_archive_size");
            // leaveOpen keeps the held archive stream open after the ZipArchive is disposed, so
            // finally still disposes it.
            using (var zip = new ZipArchive(archive, ZipArchiveMode.Read, true))
            {
                // The archive must hold the members plus recovery-manifest.json and nothing else,
                // with no names that differ only in case.
                Need(zip.Entries.Count == recorded_files.Length + 1 && zip.Entries.Select(e => e.FullName).ToHashSet(StringComparer.OrdinalIgnoreCase).Count == zip.Entries.Count && zip.Entries.Select(e => e.FullName).ToHashSet(StringComparer.Ordinal).SetEquals([.. seen, "recovery-manifest.json"]), "legacy_recovery_zip_members");
                foreach (var entry in zip.Entries)
                {
                    // The manifest entry's expected size and hash come from the manifest text
                    // already read and bound by hash.
                    var expected = entry.FullName == "recovery-manifest.json" ? new ProgrammaticBatchFile(entry.FullName, Encoding.UTF8.GetByteCount(recoveredManifestText), proof.ManifestSha256) : recorded_files.Single(f => f.Path == entry.FullName);
                    // The header length must match, and HashBounded then checks the bytes actually
                    // decompressed, since that length can be wrong.
                    Need(entry.Length == expected.Bytes, "legacy_recovery_zip_length");
                    using var stream = entry.Open();
                    Need(HashBounded(stream, expected.Bytes) == expected.Sha256, "legacy_recovery_zip_hash");
                }
            }

            // The map file is held and bound by hash before Load reads it, and its baseline hash
            // must equal the proof's.
            Held(mapPath, MapBytes, proof.BaselineMapSha256);
            var map = Load(mapPath);
            Need(map.BaselineSha256 == proof.BaselineSha256, "legacy_recovery_baseline_binding");
            using var snapshot = ReadOnly(Path.Combine(recoveredRoot, "catalog-final.sqlite"));
            using (var check = Store.Cmd(snapshot, "PRAGMA integrity_check")) { using var reader = check.ExecuteReader(); Need(reader.Read() && reader.GetString(0) == "ok" && !reader.Read(), "legacy_recovery_integrity"); }
            // Every table in the map must exist in the snapshot with the recorded columns and
            // keys.
            foreach (var table in map.Tables)
            {
                Need(Exists(snapshot, table.Name), "legacy_recovery_baseline_table");
                var layout = Layout(snapshot, table.Name);
                Need(layout.Columns.SequenceEqual(table.Columns, StringComparer.Ordinal) && layout.Keys.SequenceEqual(table.Keys, StringComparer.Ordinal), "legacy_map_layout");
            }
            Need(File.Exists(Path.Combine(targetRoot, "catalog.sqlite")), "legacy_existing_target_required");
            // Provenance records the failed origin and every bound hash; Merge stores it in the
            // receipt, and PreviousImport requires it to match on replay.
            var provenance = new ProgrammaticLegacyRecoveryProvenance("failed", "authenticated_read_observation_not_original_worker_seal", expectedProofSha, proof.FailedWireSha256, proof.DeliverySha256, proof.ArchiveSha256, proof.ManifestSha256, proof.SnapshotSha256, proof.SnapshotBytes, proof.BaselineMapSha256, proof.BaselineSha256);
            return Merge(targetRoot, recoveredRoot, map, proof.RunId, proof.DeliverySha256, new ProgrammaticDeliveryFile(proof.SnapshotSha256, "catalog-final.sqlite", proof.SnapshotBytes, proof.SnapshotSha256), delivery.Files, snapshot, provenance, fixtureFault);
        }
        finally
        {
            // All held streams are released here whether the import succeeded, replayed or failed.
            foreach (var stream in held) { stream.Dispose(); }
        }
    }

    /// <summary>
    /// Publishes a manifest-chosen set of resources from a source database into an existing target.
    /// It copies only the rows of resources the target lacks, may add or revise deep cards, and
    /// records a receipt keyed by the manifest hash so a replay returns the earlier result.
    /// </summary>
    internal static WebsitePublicationReceipt PublishWebsite(string database, string sourcePath, string sourceSha, string manifestPath, string manifestSha, string origin, Action<string>? fault = null)
    {
        database = Path.GetFullPath(database); sourcePath = Path.GetFullPath(sourcePath);
        // The target must exist and must not be the source file; the comparison ignores case.
        Need(File.Exists(database) && !database.Equals(sourcePath, StringComparison.OrdinalIgnoreCase), "website_existing_target");
        foreach (var path in new[] { database, sourcePath, manifestPath }) { ServerLandingTrialEnvironment.SafeAncestors(path); }
        // Both files are hashed by path, then opened with FileShare.Read and hashed again through
        // those open handles, which stay open for the rest of the call.
        Need(ProgrammaticBatchDelivery.FileHash(manifestPath) == manifestSha && ProgrammaticBatchDelivery.FileHash(sourcePath) == sourceSha, "website_source_binding");
        using var manifestLock = new FileStream(manifestPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var sourceLock = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        Need(StreamHash(manifestLock) == manifestSha && StreamHash(sourceLock) == sourceSha, "website_locked_binding");
        var manifest = JsonSerializer.Deserialize<WebsiteDataManifest>(File.ReadAllText(manifestPath), Json.Options)!;
        // The manifest must name this source hash and carry a well-formed recovery evidence hash;
        // its resource ids must be unique and disjoint from the excluded ids.
        Need(manifest.Schema == "pelnoro.website-publication-data.v1" && manifest.SourceSha256 == sourceSha && ServerLandingTrialContract.Sha(manifest.RecoveryEvidenceSha256) && manifest.ResourceIds.Length == manifest.ResourceIds.Distinct().Count() && !manifest.ResourceIds.Intersect(manifest.ExcludedIds).Any(), "website_manifest_scope");

        using var source = ReadOnly(sourcePath);
        var owned = manifest.ResourceIds.ToHashSet(StringComparer.Ordinal);
        var admissions = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        // Each owned resource must appear in the source as a public_source capability whose source
        // check returned status 200 and whose source URL passes the public-URL validation.
        using (var admission = Store.Cmd(source, "SELECT service_id,body_json FROM public_capabilities"))
        using (var reader = admission.ExecuteReader())
        {
            while (reader.Read())
            {
                if (!owned.Contains(reader.GetString(0))) { continue; }
                var body = JsonNode.Parse(reader.GetString(1))!.AsObject();
                Need(body["record_kind"]?.GetValue<string>() == "public_source" && body["source_check"]?["status_code"]?.GetValue<int>() == 200, "website_public_source_evidence");
                // The wire-derived source URL must pass the public-origin boundary.
                PublicContributionValidation.PublicUrl(body["source_url"]!.GetValue<string>());
                admissions.Add(reader.GetString(0), body);
            }
        }
        // Equal counts mean every owned id had a capability row in the source.
        Need(admissions.Count == owned.Count, "website_admission_missing");

        var store = new Store(database, 100_000, true);
        var catalog = store.Catalog;
        catalog.InitializeProgrammatic();
        using var db = store.Open();
        using var tx = db.BeginTransaction(false);
        CatalogStore.Run(db, tx, "PRAGMA defer_foreign_keys=ON");
        // Created inside the transaction because this path does not go through Merge, which would
        // otherwise create it.
        CatalogStore.Run(db, tx, "CREATE TABLE IF NOT EXISTS programmatic_legacy_imports(delivery_sha TEXT PRIMARY KEY,run_id TEXT NOT NULL,baseline_sha TEXT NOT NULL,snapshot_sha TEXT NOT NULL,receipt_json TEXT NOT NULL,created_at TEXT NOT NULL)");
        // The manifest hash keys the receipt, so publishing the same manifest again is treated as
        // a replay.
        var websitePreviousText = CatalogStore.Scalar(db, tx, "SELECT receipt_json FROM programmatic_legacy_imports WHERE delivery_sha=$sha", ("$sha", manifestSha)) as string;
        if (websitePreviousText is not null)
        {
            // A replay must name the same source and publication; the earlier
            // receipt is returned without touching the catalog again.
            var previous = JsonSerializer.Deserialize<WebsitePublicationReceipt>(websitePreviousText, Json.Options)!;
            Need(previous.SourceSha256 == sourceSha && previous.PublicationId == manifest.PublicationId, "website_replay_binding");
            tx.Rollback();
            return previous with { State = "duplicate", Imported = 0, Updated = 0, DeepCardsAdded = 0, CloudconvertRevised = 0 };
        }
        // Counts confirmed remote resources at evidence E1 or E2 that are neither baseline
        // identities nor aliases; the receipt records this count before and after the publication.
        int CurrentSelected() => Convert.ToInt32(CatalogStore.Scalar(db, tx, "SELECT count(*) FROM public_capabilities WHERE json_extract(body_json,'$.programmatic.schema_version')='pelnoro.programmatic-resource.v1' AND json_extract(body_json,'$.programmatic.resource_type')='remote_mcp' AND json_extract(body_json,'$.programmatic.identity_status')='confirmed' AND json_extract(body_json,'$.programmatic.evidence_level') IN('E1','E2') AND COALESCE(json_extract(body_json,'$.programmatic.baseline_identity'),0)<>1 AND json_extract(body_json,'$.programmatic.alias_to') IS NULL"));
        var selected = CurrentSelected();
        var existing = new HashSet<string>(StringComparer.Ordinal);
        using (var materialize = Store.Cmd(db, "SELECT id FROM services"))
        {
            materialize.Transaction = tx;
            using var rows = materialize.ExecuteReader();
            while (rows.Read())
            {
                existing.Add(rows.GetString(0));
            }
        }
        // Only owned ids missing from the target get rows copied. With owned {a,b} and target
        // services {b}, current is {a}, and b is reported as already present.
        var current = owned.Except(existing).ToHashSet(StringComparer.Ordinal);
        var materials = new HashSet<string>(StringComparer.Ordinal);
        var contributions = new HashSet<string>(StringComparer.Ordinal);
        // Collects the contribution and material ids referenced by current resources' dependent
        // rows, so those shared rows are copied with them.
        foreach (var table in new[] { "public_capability_revisions", "public_capability_observations", "public_capability_corrections", "library_organization", "programmatic_sources" })
        {
            var key = table == "programmatic_sources" ? "resource_id" : "service_id";
            using var select = Store.Cmd(source, "SELECT * FROM " + Q(table));
            using var rows = select.ExecuteReader();
            while (rows.Read())
            {
                if (!current.Contains(rows.GetString(rows.GetOrdinal(key)))) { continue; }
                if (table == "library_organization" || table == "programmatic_sources") { var mi = rows.GetOrdinal("material_id"); if (!rows.IsDBNull(mi)) { materials.Add(rows.GetString(mi)); } }
                if (table == "public_capability_revisions") { contributions.Add(rows.GetString(rows.GetOrdinal("contribution_id"))); }
                if (table == "public_capability_observations" || table == "public_capability_corrections") { contributions.Add(rows.GetString(rows.GetOrdinal("id"))); }
            }
        }
        // Materials are also gathered for every owned service, including ones the target already
        // has.
        using (var select = Store.Cmd(source, "SELECT material_id,service_id FROM library_materials"))
        using (var rows = select.ExecuteReader())
        {
            while (rows.Read())
            {
                if (owned.Contains(rows.GetString(1))) { materials.Add(rows.GetString(0)); }
            }
        }

        var regressions = new List<string>();
        var added = 0;
        foreach (var table in Tables.Where(t => Exists(source, t)))
        {
            var (columns, keys) = Layout(source, table);
            var (targetColumns, targetKeys) = Layout(db, table, tx);
            Need(columns.SequenceEqual(targetColumns, StringComparer.Ordinal) && keys.SequenceEqual(targetKeys, StringComparer.Ordinal), "website_schema_mismatch");
            using var select = Store.Cmd(source, "SELECT " + string.Join(',', columns.Select(Q)) + " FROM " + Q(table));
            using var rows = select.ExecuteReader();
            while (rows.Read())
            {
                var values = Values(rows);
                string? Field(string field) { var position = Array.IndexOf(columns, field); return position >= 0 ? values[position]?.ToString() : null; }
                // Inclusion per table. Most tables filter on service_id, while services,
                // contributions, materials, aliases, programmatic tables and changes each use
                // their own column. Material claims are never copied. An alias is copied only when
                // its target resource is owned or already in the target.
                var include = table switch
                {
                    "services" => current.Contains(Field("id")!),
                    "public_contributions" => contributions.Contains(Field("id")!),
                    "library_materials" => materials.Contains(Field("material_id")!),
                    "library_material_claims" => false,
                    "programmatic_identity_aliases" => current.Contains(Field("alias_id")!) && (owned.Contains(Field("target_id")!) || existing.Contains(Field("target_id")!)),
                    "programmatic_sources" or "programmatic_legacy_documents" or "programmatic_identity_keys" => current.Contains(Field("resource_id")!),
                    "changes" => current.Contains(Field("service")!),
                    _ => current.Contains(Field("service_id")!)
                };
                if (!include) { continue; }
                if (table == "library_materials")
                {
                    // A copied material must belong to an owned or existing service, and its text
                    // must match its declared size and hash.
                    Need(owned.Contains(Field("service_id")!) || existing.Contains(Field("service_id")!), "website_material_owner");
                    var text = values[Array.IndexOf(columns, "text_utf8")] as byte[] ?? throw new ProgrammaticPolicyException("legacy_material_hash");
                    Need(text.Length == Convert.ToInt64(values[Array.IndexOf(columns, "text_utf8_bytes")]) && ServerLandingTrialContract.BytesHash(text) == Field("text_utf8_sha256"), "legacy_material_hash");
                }
                if (table == "programmatic_sources")
                {
                    var s = JsonNode.Parse(Field("body_json")!)!;
                    var digest = s["text_utf8_sha256"]!.GetValue<string>();
                    Need(ServerLandingTrialContract.Sha(digest), "website_artifact_sha");
                    // The artifact is read from public-artifacts beside the source database and
                    // placed under artifacts beside the target. An existing target copy must hash
                    // to the same digest, and the row's artifact_path is rewritten to the target
                    // location.
                    var sourceArtifact = Path.Combine(Path.GetDirectoryName(sourcePath)!, "public-artifacts", digest + ".txt");
                    ServerLandingTrialEnvironment.SafeAncestors(sourceArtifact);
                    Need(File.Exists(sourceArtifact) && ProgrammaticBatchDelivery.FileHash(sourceArtifact) == digest, "website_artifact_missing");
                    var targetArtifact = Path.Combine(Path.GetDirectoryName(database)!, "artifacts", digest + ".txt");
                    ServerLandingTrialEnvironment.SafeAncestors(targetArtifact);
                    Directory.CreateDirectory(Path.GetDirectoryName(targetArtifact)!);
                    if (File.Exists(targetArtifact)) { Need(ProgrammaticBatchDelivery.FileHash(targetArtifact) == digest, "website_artifact_conflict"); }
                    else { File.Copy(sourceArtifact, targetArtifact, false); }
                    values[Array.IndexOf(columns, "artifact_path")] = targetArtifact;
                }
                if (table == "changes")
                {
                    // Changes are inserted without seq, so the target assigns its own sequence
                    // numbers.
                    Insert(db, tx, table, [.. columns.Where(c => c != "seq")], [.. columns.Where(c => c != "seq").Select(c => values[Array.IndexOf(columns, c)])]); added += 1; continue;
                }
                // Missing rows are inserted; an existing row with a different digest is reported
                // as a regression and left alone; identical rows are skipped.
                var targetRows = Find(db, tx, table, columns, keys, values);
                if (targetRows is null) { Insert(db, tx, table, columns, values); added += 1; fault?.Invoke("after_row"); }
                else if (Digest(targetRows) != Digest(values)) { regressions.Add(table + ":" + Key(columns, keys, values)); }
            }
        }
        // Any regression rolls the whole publication back; the receipt is returned but not stored,
        // so the same manifest can be published again.
        if (regressions.Count > 0)
        {
            tx.Rollback();
            return new WebsitePublicationReceipt("pelnoro.website-data-publication.v1", "needs_review", manifest.PublicationId, sourceSha, manifestSha, 0, 0, owned.Count - current.Count, manifest.ExcludedIds.Length, 0, 0, selected, selected, regressions.ToArray());
        }
        // Deep-card pass over every admitted resource: it adds a card the target lacks, or revises
        // one claim in one specific profile.
        var added_depth = 0; var cloudconvert = 0;
        foreach (var (id, body) in admissions)
        {
            var captured = CatalogStore.Scalar(db, tx, "SELECT body_json FROM public_capabilities WHERE service_id=$id", ("$id", id)) as string; if (captured is null) { continue; }
            var capturedBody = JsonNode.Parse(captured)!.AsObject();
            // Skipped when the target's source URL differs from the admitted body's or its listing
            // is not unclaimed.
            if (body["source_url"]?.GetValue<string>() != capturedBody["source_url"]?.GetValue<string>() || CatalogStore.Scalar(db, tx, "SELECT ownership_state FROM catalog_listings WHERE service_id=$id", ("$id", id)) as string != "unclaimed") { continue; }
            var depth = CatalogStore.ParseDepth(capturedBody);
            DeepCard? capturedDepth;
            bool SameProfile()
            {
                var profile = depth!.Profiles.FirstOrDefault(p => p.ProfileId == "cloudconvert-pdf-png-documentation");
                var candidate = capturedDepth?.Profiles.FirstOrDefault(p => p.ProfileId == "cloudconvert-pdf-png-documentation");
                return profile is not null && candidate is not null && JsonNode.DeepEquals(JsonSerializer.SerializeToNode(profile, Json.Options), JsonSerializer.SerializeToNode(candidate, Json.Options)) && JsonNode.DeepEquals(JsonSerializer.SerializeToNode(depth.Evidence, Json.Options), JsonSerializer.SerializeToNode(capturedDepth!.Evidence, Json.Options));
            }
            // Adds depth only when the target has no deep card and the source has one; in that
            // case the source card is the one published.
            var addDepth = depth is null && CatalogStore.ParseDepth(body) is not null;
            if (addDepth) { depth = CatalogStore.ParseDepth(body); }
            if (depth is null)
            {
                continue;
            }
            // SameProfile compares the named profile and the evidence of the chosen card with
            // those of the source card; both profiles must exist.
            capturedDepth = CatalogStore.ParseDepth(body);
            // The revision applies only to one fixed resource id, and only when its matching
            // profile still claims auth_required true as supported.
            var applyDepth = SameProfile() && id == "cap-b2fe6f6e1b09b503a48c48c6" && depth.Profiles.Any(p => p.ProfileId == "cloudconvert-pdf-png-documentation" && p.Claims.Any(c => c.Key == "auth_required" && c.Value == "true" && c.Conclusion == "supported"));
            if (!addDepth && !applyDepth) { continue; }
            // Rewrites just that claim's conclusion to unknown with the stated reason and leaves
            // all other claims as they are.
            if (applyDepth) { depth = depth with { Profiles = depth.Profiles.Select(p => p.ProfileId == "cloudconvert-pdf-png-documentation" ? p with { Claims = p.Claims.Select(c => c.Key == "auth_required" && c.Value == "true" && c.Conclusion == "supported" ? c with { Conclusion = "unknown", UnknownReason = "The retained documentation demonstrates API-key examples but does not establish that authentication is required for this exact operation." } : c).ToArray() } : p).ToArray() }; }
            var version = Convert.ToInt32(CatalogStore.Scalar(db, tx, "SELECT version FROM services WHERE id=$id", ("$id", id)));
            // Publishes as the current service version plus one, with an operation id built from
            // the first 16 characters of the manifest hash and the resource id.
            store.Catalog.PublishDeepCardIn(db, tx, "website-depth-" + manifestSha[..16] + "-" + id, "pelnoro-deep-maintainer", id, version, depth with { CardVersion = version + 1, UpdatedAt = DateTimeOffset.UtcNow }, origin);
            if (addDepth) { added_depth++; }
            if (applyDepth) { cloudconvert++; }
        }
        using (var foreignKeys = Store.Cmd(db, "PRAGMA foreign_key_check")) { foreignKeys.Transaction = tx; using var violation = foreignKeys.ExecuteReader(); Need(!violation.Read(), "website_foreign_key"); }
        // Already-present resources count as owned minus current; the selected count is measured
        // again after the deep-card pass.
        var result = new WebsitePublicationReceipt("pelnoro.website-data-publication.v1", "published", manifest.PublicationId, sourceSha, manifestSha, current.Count, added_depth + cloudconvert, owned.Count - current.Count, manifest.ExcludedIds.Length, added_depth, cloudconvert, selected, CurrentSelected(), []);
        // The receipt reuses the import table: the publication id goes in the run column, and the
        // source hash fills both the baseline and snapshot columns.
        CatalogStore.Run(db, tx, "INSERT INTO programmatic_legacy_imports VALUES($sha,$run,$baseline,$snapshot,$receipt,$at)", ("$sha", manifestSha), ("$run", manifest.PublicationId), ("$baseline", sourceSha), ("$snapshot", sourceSha), ("$receipt", Json.String(result)), ("$at", DateTimeOffset.UtcNow.ToString("O")));
        if (fault is not null) { fault("before_commit"); }
        tx.Commit();
        return result;
    }

    /// <summary>
    /// Rewinds before and after hashing, so the locked stream can be hashed again or read later
    /// from the start.
    /// </summary>
    private static string StreamHash(FileStream input)
    {
        input.Position = 0;
        var hash = Convert.ToHexString(SHA256.HashData(input)).ToLowerInvariant();
        input.Position = 0;
        return hash;
    }
}
